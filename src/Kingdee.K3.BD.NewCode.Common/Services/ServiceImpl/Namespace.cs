// The product's namespace of new-code service implementations; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.NewCode.Common.Services.ServiceImpl
{
}

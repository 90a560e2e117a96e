// The product's namespace of new-code base services; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.NewCode.Core.BaseService
{
}

// The product's namespace of new-code extension data models; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.NewCode.Extension.DataModel
{
}

// The product's namespace of the new barcode models; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.NewCode.Core.Model_NEW
{
}

// The product's namespace of server-side barcode generation; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.BarCode.App.Core.GenerateBarCode
{
}

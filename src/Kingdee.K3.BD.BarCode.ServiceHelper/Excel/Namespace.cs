// The product's namespace of barcode Excel services; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.BarCode.ServiceHelper.Excel
{
}

// The product's namespace of service helpers for bills made from barcodes; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.BarCode.ServiceHelper.BarCodeBill
{
}

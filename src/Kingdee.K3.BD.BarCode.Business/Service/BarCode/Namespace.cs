// The product's namespace of barcode business services; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.BarCode.Business.Service.BarCode
{
}

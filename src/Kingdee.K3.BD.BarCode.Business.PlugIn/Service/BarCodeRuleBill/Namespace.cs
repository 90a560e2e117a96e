// The product's namespace of barcode-rule bill services; UN_BillBarCodeListEdit names it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.BarCode.Business.PlugIn.Service.BarCodeRuleBill
{
}

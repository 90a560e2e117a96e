// The product's namespace of bill plug-ins; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.BarCode.Business.PlugIn.BillPlugIn
{
}

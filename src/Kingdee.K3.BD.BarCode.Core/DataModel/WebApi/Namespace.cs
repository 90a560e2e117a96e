// The product's namespace of the web API's data model; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.BarCode.Core.DataModel.WebApi
{
}

// The product's namespace of net-code service helpers; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.NetCode.ServiceHelper
{
}

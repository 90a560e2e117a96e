// The product's namespace of Excel export extensions; files name it in a using before any of its classes is in the build.
namespace Kingdee.K3.BD.NewCode.Extension.ExportExcelPubExtension
{
}

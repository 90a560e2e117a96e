using Kingdee.BOS;

namespace Kingdee.K3.BD.BarCode.App.Core.Versions
{
    /// <summary>
    /// 产品版本差异
    /// </summary>
    public interface IVersionChanged
    {
        /// <summary>
        /// 是否标准版（单组织）
        /// </summary>
        bool IsStandardEdition(Context ctx);
    }
}

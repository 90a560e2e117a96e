/*
 * Holds static lookup tables keyed by bill form identifier. KEY2INVTYPE sorts each listed form
 * into inbound ("1"), outbound ("2") or transfer and conversion ("3"). It uses the default ordinal
 * comparer, so "STK_InStock" and "STK_INSTOCK" are different keys. The two main-field maps start
 * empty, and only their contents can change, not the references.
 */
using System.Collections.Generic;

namespace Kingdee.K3.BD.BarCode.Core
{
    /// <summary>
    /// 条码常量
    /// </summary>
    public static class BarCodeConst
    {
        /// <summary>
        /// 单据的库存类型：1 入库类，2 出库类，3 调拨、转换类（不做备货检查）
        /// </summary>
        public static readonly Dictionary<string, string> KEY2INVTYPE = new Dictionary<string, string>
        {
            { "STK_InStock", "1" },
            { "STK_MISCELLANEOUS", "1" },
            { "PRD_INSTOCK", "1" },
            { "PRD_ReturnMtrl", "1" },
            { "SAL_RETURNSTOCK", "1" },
            { "SP_InStock", "1" },
            { "SAL_OUTSTOCK", "2" },
            { "STK_MisDelivery", "2" },
            { "PRD_PickMtrl", "2" },
            { "PRD_FeedMtrl", "2" },
            { "PUR_MRB", "2" },
            { "SP_PickMtrl", "2" },
            { "STK_TransferDirect", "3" },
            { "STK_TRANSFERIN", "3" },
            { "STK_TRANSFEROUT", "3" },
            { "STK_StockConvert", "3" },
            { "STK_LOTADJUST", "3" }
        };

        /// <summary>
        /// 分录主字段不是物料的单据：其主字段的条码项（两种写法）；其余单据取物料条码项
        /// </summary>
        public static readonly Dictionary<string, string> FORMIDTOENTRYMAINFIELD = new Dictionary<string, string>();

        /// <summary>
        /// This second spelling of the main-field map also starts empty, so any lookup fails until
        /// something adds entries.
        /// </summary>
        public static readonly Dictionary<string, string> FORMIDTOENTRYMAINFIELD2 = new Dictionary<string, string>();
    }
}

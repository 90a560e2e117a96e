using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 条码解析服务
    /// </summary>
    public static class BarCodeExplainServiceHelper
    {
        /// <summary>
        /// 获取辅助属性前缀设置：辅助属性内码 → 前缀（前缀为空的不取）
        /// </summary>
        public static Dictionary<string, string> GetAuxPrefixs(Context ctx)
        {
            string sql = "SELECT FAUXPROPERTYID, FPREFIX FROM T_UN_AUXPREFIXSETTINGENTRY WHERE FPREFIX IS NOT NULL AND FPREFIX <> '' ORDER BY FSEQ";
            Dictionary<string, string> prefixs = new Dictionary<string, string>();
            foreach (var row in DBUtils.ExecuteDynamicObject(ctx, sql))
            {
                prefixs[Convert.ToString(row["FAUXPROPERTYID"])] = Convert.ToString(row["FPREFIX"]);
            }
            return prefixs;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 条码扫描服务
    /// </summary>
    public static class BarCodeScanServiceHelper
    {
        /// <summary>
        /// 获取单据的单据类型内码
        /// </summary>
        public static List<string> GetBillTypesByBillName(Context ctx, string formId)
        {
            string sql = "SELECT FBILLTYPEID FROM T_BAS_BILLTYPE WHERE FBILLFORMID=@FBILLFORMID ORDER BY FBILLTYPEID";
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam("@FBILLFORMID", KDDbType.String, formId))
                .Select(t => Convert.ToString(t["FBILLTYPEID"])).ToList();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 备货：由整理好的条码属性行生成扫描配置的目标单
    /// </summary>
    public class BarCodeStockUpService
    {
        /// <summary>
        /// 生成目标单：每个条目一行（条码属性标识 → 值）；返回首位 "1" 为成功、"0" 为失败，其后为提示
        /// </summary>
        public string CreateDataByBill(Context ctx, JObject billInfo, JArray entries, CreateBillModel args, out string err)
        {
            var rows = entries.OfType<JObject>().Select(entry => entry.Properties().Where(p => p.Value is JValue)
                .ToDictionary(p => p.Name, p => ((JValue)p.Value).Value, StringComparer.OrdinalIgnoreCase)).ToList();
            rows.ForEach(row => row["FBILLCODE"] = Convert.ToString(billInfo["FBILLCODE"]));
            err = BarCodeBillServiceHelper.SaveTargetBill(ctx, args, rows);
            return err == "" ? "1生成单据执行成功!" : "0" + err;
        }
    }
}

/*
 * Turns collected stock-up data into bills. CreateDataByBill turns each JSON entry into a
 * field-to-value row, tags it with the bill code and has the helper save the scan configuration's
 * target bill. SumStockUpList groups the stock-up lines not yet summarized into
 * UN_BarCodeStockUpSum records and marks those lines as summarized in T_UN_BARCODESTOCKUPLIST.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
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
            // Only plain values become row values; nested objects and arrays are dropped. Keys
            // ignore case, so two properties that differ only in case make ToDictionary throw.
            var rows = entries.OfType<JObject>().Select(entry => entry.Properties().Where(p => p.Value is JValue)
                .ToDictionary(p => p.Name, p => ((JValue)p.Value).Value, StringComparer.OrdinalIgnoreCase)).ToList();
            // Every row gets the bill's FBILLCODE, replacing any entry value with that name.
            rows.ForEach(row => row["FBILLCODE"] = Convert.ToString(billInfo["FBILLCODE"]));
            err = BarCodeBillServiceHelper.SaveTargetBill(ctx, args, rows);
            // Only an empty err means success. Example: err "x" returns "0x"; a null err returns
            // just "0".
            return err == "" ? "1生成单据执行成功!" : "0" + err;
        }
    

        /// <summary>
        /// 汇总备货清单（UN_BarCodeStockUpSum）：未参与汇总的行按扫描配置的采集字段（数量除外）分组，每组一行，
        /// FStockUpId 为其备货清单内码、数量为合计，这些行标记为已汇总；ignored 为忽略的已汇总行数
        /// </summary>
        public void SumStockUpList(Context ctx, CreateBillModel args, DynamicObject[] stockUps, ref int ignored)
        {
            string tips = string.Empty;
            // Decimal fields, which hold the quantities, are kept out of the grouping key because
            // they are summed.
            List<Field> fields = BarCodeStockUpServiceHelper.GetFieldList(ctx, args, ref tips).Select(f => f.Field).Where(f => !(f is DecimalField)).ToList();
            BusinessInfo sumInfo = MetaDataServiceHelper.Load(ctx, "UN_BarCodeStockUpSum").BusinessInfo;
            // The value passed in is overwritten, not added to.
            ignored = stockUps.Count(s => Convert.ToBoolean(s["FIsSummarized"]));
            // The group key joins each field's text with |, using _Id for base data. Example:
            // material 5 and lot A give "5|A". Null values become empty text, so null and empty
            // values fall in the same group.
            foreach (var group in stockUps.Where(s => !Convert.ToBoolean(s["FIsSummarized"]))
                .GroupBy(s => string.Join("|", fields.Select(f => Convert.ToString(f is BaseDataField ? s[f.PropertyName + "_Id"] : s[f.PropertyName])))))
            {
                DynamicObject sum = new DynamicObject(sumInfo.GetDynamicObjectType());
                sum["Id"] = 0L;
                // Only fields the sum form also has are copied, from the group's first line; the
                // key makes these the same for every line in the group.
                foreach (Field field in fields.Where(f => sumInfo.GetField(f.Key) != null))
                {
                    BarCodeBillServiceHelper.SetValue(ctx, sum, sumInfo.GetField(field.Key), field is BaseDataField ? group.First()[field.PropertyName + "_Id"] : group.First()[field.PropertyName]);
                }
                // The same comma-separated ids go into FStockUpId and into the UPDATE's IN list.
                string ids = string.Join(",", group.Select(s => Convert.ToInt64(s["Id"])));
                BarCodeBillServiceHelper.Set(ctx, sumInfo, sum, "FStockUpId", ids);
                BarCodeBillServiceHelper.Set(ctx, sumInfo, sum, "FQty", group.Sum(s => Convert.ToDecimal(s["FQty"])));
                BarCodeBillServiceHelper.Set(ctx, sumInfo, sum, "FScanConfigId", args.Id);
                BarCodeBillServiceHelper.Set(ctx, sumInfo, sum, "FOrgId", group.First()["FOrgId"]);
                BarCodeBillServiceHelper.Set(ctx, sumInfo, sum, "FCreateStatus", "0");
                // Each group is saved and its lines marked before the next group starts. A failure
                // part way through leaves the earlier groups saved and marked.
                BusinessDataServiceHelper.Save(ctx, sumInfo, sum);
                DBUtils.Execute(ctx, "UPDATE T_UN_BARCODESTOCKUPLIST SET FISSUMMARIZED='1' WHERE FID IN (" + ids + ")");
            }
        }
    }
}

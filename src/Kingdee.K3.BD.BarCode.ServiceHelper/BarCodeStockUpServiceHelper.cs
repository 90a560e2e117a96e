/*
 * Turns barcode data into stock-up list rows, and stock-up rows into target bills. RunAsync hands
 * queued scan submissions to a thread-pool worker, where CreateStockUps writes one stock-up row
 * per scanned barcode with status 0. CreateBillByGeneralStockUp later groups such rows by scan
 * configuration and source number. For each group it uses GetFieldList to map the stock-up fields
 * to the configuration's barcode keys, asks BarCodeBillServiceHelper.SaveTargetBill for one bill,
 * and writes 1 or -1 back to every row of the group. Its overload then rolls the rows' status up
 * into the summary rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.Core.DataModel.WebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 条码备货清单（UN_BarCodeStockUpList，T_UN_BARCODESTOCKUPLIST）：每行一个条码及其条码属性；
    /// 生成状态 FCreateStatus：0 未生成，1 已生成，-1 生成失败
    /// </summary>
    public static class BarCodeStockUpServiceHelper
    {
        /// <summary>
        /// Form id of the stock-up list; BarCodeTaskServiceHelper also loads the rows through it.
        /// </summary>
        public const string StockUpFormId = "UN_BarCodeStockUpList";

        /// <summary>
        /// 扫描配置的采集字段在备货清单上的字段（条码属性标识同名；源单编号 FBILLCODE 为 FSourceNo）；备货清单上没有的字段名记入 tips
        /// </summary>
        public static List<ScanConfigFieldModel> GetFieldList(Context ctx, CreateBillModel model, ref string tips)
        {
            BusinessInfo stockUp = MetaDataServiceHelper.Load(ctx, StockUpFormId).BusinessInfo;
            BusinessInfo target = MetaDataServiceHelper.Load(ctx, model.TargetBillFormId).BusinessInfo;
            List<ScanConfigFieldModel> fields = new List<ScanConfigFieldModel>();
            foreach (DynamicObject entry in model.ScanConfigEntryObjs)
            {
                Field targetField = target.GetField(Convert.ToString(entry["FFieldKey"]));
                // An entry is skipped silently when its field key is not on the target bill or the
                // model has no barcode key for that field; only fields missing from the stock-up
                // list are reported in tips.
                if (targetField == null || !model.BarCodeFieldKeys.TryGetValue(targetField.Key, out string itemKey)) continue;
                // Stock-up fields carry the barcode key as their own key, except the source bill
                // number: a key FBILLCODE, in any case, reads FSourceNo.
                Field field = stockUp.GetField(StringUtils.EqualsIgnoreCase(itemKey, "FBILLCODE") ? "FSourceNo" : itemKey);
                if (field == null)
                {
                    // Appends the target field's caption and a comma, so two misses read "A,B,".
                    tips += targetField.Name + ",";
                    continue;
                }
                // FieldIsEntry tells whether the target field sits in an entry rather than the
                // head. The list keeps the order of the scan configuration entries.
                fields.Add(new ScanConfigFieldModel { Field = field, BarcodeFieldKey = itemKey, IsMatch = Convert.ToBoolean(entry["IsMatch"]), FieldIsEntry = targetField.Entity is EntryEntity });
            }
            return fields;
        }

        /// <summary>
        /// 由备货清单生成单据：按扫描配置与源单编号分组，每组一张目标单、每个条码一行；回写生成状态，返回失败的提示
        /// </summary>
        public static string CreateBillByGeneralStockUp(Context ctx, DynamicObject[] stockUps)
        {
            string tips = string.Empty;
            // Null rows are dropped. The key joins the configuration id and the source number, so
            // rows of source SO001 under configurations 8 and 9 make two groups and two bills.
            foreach (var group in stockUps.Where(s => s != null).GroupBy(s => Convert.ToString(s["FScanConfigId"]) + "|" + Convert.ToString(s["FSourceNo"])))
            {
                string error;
                try
                {
                    // Every row of a group has the same configuration, so the first row's id
                    // serves for all of them.
                    CreateBillModel model = BarCodeBillServiceHelper.InitCreateBillArgs(ctx, Convert.ToInt64(group.First()["FScanConfigId"]));
                    // Missing stock-up fields are not reported here; they are simply left out of
                    // the rows.
                    string unused = string.Empty;
                    List<ScanConfigFieldModel> fields = GetFieldList(ctx, model, ref unused);
                    // Builds one dictionary per barcode row, keyed case-insensitively by barcode
                    // key. A base-data field gives its id (the "_Id" property) rather than the
                    // referenced object. Two configuration entries with the same barcode key make
                    // ToDictionary throw, and the catch below records that as the group's error.
                    List<Dictionary<string, object>> rows = group.Select(s => fields.ToDictionary(f => f.BarcodeFieldKey,
                        f => f.Field is BaseDataField ? s[f.Field.PropertyName + "_Id"] : s[f.Field.PropertyName], StringComparer.OrdinalIgnoreCase)).ToList();
                    // Only an empty string counts as success below; any other value, null
                    // included, fails the whole group.
                    error = BarCodeBillServiceHelper.SaveTargetBill(ctx, model, rows);
                }
                catch (Exception ex)
                {
                    // A failure to load the configuration or build the rows is treated like a
                    // failed save, so the rows still get a status.
                    error = ex.Message;
                }
                // Every row of the group gets the same status. For ids 5 and 7 this runs with FID
                // IN (5,7), writing 1 on success and -1 on failure. Rows at -1 are loaded again by
                // StockUpListCreateBill, which selects every status but 1.
                DBUtils.Execute(ctx, string.Format("UPDATE T_UN_BARCODESTOCKUPLIST SET FCREATESTATUS='{0}' WHERE FID IN ({1})", error == "" ? "1" : "-1", string.Join(",", group.Select(s => Convert.ToInt64(s["Id"])))));
                if (error != "") tips += string.Format("源单【{0}】：{1}；", group.First()["FSourceNo"], error);
            }
            // Empty when all groups succeeded; otherwise it holds one message per failed source
            // number.
            return tips;
        }

        /// <summary>
        /// 由汇总的备货清单生成单据：汇总行的生成状态随其备货清单（都已生成为 1，否则 -1）
        /// </summary>
        public static string CreateBillByGeneralStockUp(Context ctx, DynamicObject[] stockUps, Dictionary<long, List<string>> sumStockUpIds)
        {
            // Bills are made first, so the counts below see the statuses just written.
            string tips = CreateBillByGeneralStockUp(ctx, stockUps);
            foreach (var sum in sumStockUpIds)
            {
                // The value holds the summary row's stock-up ids as text. Any listed row still at
                // 0 or -1 makes the summary fail, whether or not it was in stockUps. For ids "5"
                // and "7" with 7 at -1, the count is 1 and the summary gets -1.
                int failed = DBUtils.ExecuteScalar<int>(ctx, string.Format("SELECT COUNT(1) FROM T_UN_BARCODESTOCKUPLIST WHERE FCREATESTATUS<>'1' AND FID IN ({0})",
                    string.Join(",", sum.Value.Select(id => Convert.ToInt64(id)))), 0);
                DBUtils.Execute(ctx, string.Format("UPDATE T_UN_BARCODESTOCKUPSUM SET FCREATESTATUS='{0}' WHERE FID={1}", failed == 0 ? "1" : "-1", sum.Key));
            }
            return tips;
        }

        /// <summary>
        /// 后台由异步扫描数据生成备货清单：每个条码一行（数量、源单编号、扫描配置、组织及数据行的条码属性；主档没有的条码为异常条码）
        /// </summary>
        public static void RunAsync(Context ctx, List<DynamicObject> datas)
        {
            // Returns at once. One pool thread works through the submissions in order, and callers
            // see the results only through the status columns of T_BD_ASYNCBILLSCANDATA.
            ThreadPool.QueueUserWorkItem(state =>
            {
                foreach (DynamicObject data in datas)
                {
                    long id = Convert.ToInt64(data["Id"]);
                    // Each submission has its own try, so a failure marks only that row -1 and the
                    // loop goes on.
                    try
                    {
                        // SubmitData holds the JSON of a CreateBillImportArgs.
                        CreateStockUps(ctx, JsonConvert.DeserializeObject<CreateBillImportArgs>(Convert.ToString(data["SubmitData"])));
                        DBUtils.Execute(ctx, "UPDATE T_BD_ASYNCBILLSCANDATA SET FSTATUS=1, FEXEINFO='生成备货清单成功!' WHERE FID=" + id);
                    }
                    catch (Exception ex)
                    {
                        UNWLogger.Error(ctx, "BarCodeStockUpServiceHelper", "RunAsync " + id, ex);
                        // The exception message goes in as a parameter, while the id is appended
                        // as a number.
                        DBUtils.Execute(ctx, "UPDATE T_BD_ASYNCBILLSCANDATA SET FSTATUS=-1, FEXEINFO=@info WHERE FID=" + id, new List<SqlParam> { new SqlParam("@info", KDDbType.String, ex.Message) });
                    }
                }
            });
        }

        /// <summary>
        /// Writes a new stock-up row for each barcode of each entry in the submission, saving each
        /// row on its own.
        /// </summary>
        private static void CreateStockUps(Context ctx, CreateBillImportArgs args)
        {
            BusinessInfo info = MetaDataServiceHelper.Load(ctx, StockUpFormId).BusinessInfo;
            foreach (JObject entry in args._Info.EntryProperties.OfType<JObject>())
            {
                // An entry without a barcodeList array adds no rows.
                foreach (JObject barcode in (entry["barcodeList"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string code = Convert.ToString(barcode["value"]);
                    // The barcode master decides whether a code is known. With no master row, the
                    // stock-up row is flagged as an error barcode and its material stays empty,
                    // and StockUpListCreateBill never builds bills from it.
                    DynamicObject master = DBUtils.ExecuteDynamicObject(ctx, "SELECT FMATERIALID FROM T_BD_BARCODEMAIN WHERE FBARCODE=@code", null, null, System.Data.CommandType.Text,
                        new SqlParam("@code", KDDbType.String, code)).FirstOrDefault();
                    DynamicObject row = new DynamicObject(info.GetDynamicObjectType());
                    // Id 0 marks the row as new, so the save inserts it.
                    row["Id"] = 0L;
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FStockUpType", "Scan");
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FBarCode", code);
                    // A missing or empty barcodeQ counts as 0. The text is parsed with the
                    // invariant culture, so "12.5" means twelve and a half.
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FQty", Convert.ToDecimal(Convert.ToString(barcode["barcodeQ"]) == "" ? "0" : Convert.ToString(barcode["barcodeQ"]), System.Globalization.CultureInfo.InvariantCulture));
                    // All rows of one submission share the head's FBILLCODE as source number,
                    // which is what CreateBillByGeneralStockUp groups on.
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FSourceNo", Convert.ToString(args._Info.ParentProperties["FBILLCODE"]));
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FScanConfigId", args._DefaultSolutionId);
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FOrgId", ctx.CurrentOrganizationInfo.ID);
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FCreateStatus", "0");
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FIsErrorBarcode", master == null);
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FIsSummarized", false);
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FMaterialId", master?["FMATERIALID"]);
                    // The entry's other properties are written after the fixed values, so a
                    // property named like one of them, such as FQty, overrides it. Names that are
                    // not stock-up fields are ignored.
                    foreach (JProperty property in entry.Properties().Where(p => p.Name != "barcodeList"))
                    {
                        // A "_number" suffix of seven characters is cut off to find the field, so
                        // FStockId_number targets FStockId.
                        Field field = info.GetField(property.Name.EndsWith("_number") ? property.Name.Substring(0, property.Name.Length - 7) : property.Name);
                        // The cast needs scalar JSON values; an object or array here throws, and
                        // RunAsync marks the submission failed.
                        object value = ((JValue)property.Value).Value;
                        if (field is BaseDataField baseField && property.Name.EndsWith("_number"))
                        {
                            // A base-data number is looked up in the referenced form by FNUMBER,
                            // with quotes doubled, and replaced by that object's Id; no match
                            // gives null. A base-data property without the suffix is written as
                            // given.
                            value = BusinessDataServiceHelper.Load(ctx, baseField.LookUpObject.FormId, null, OQLFilter.CreateHeadEntityFilter("FNUMBER='" + Convert.ToString(value).Replace("'", "''") + "'")).FirstOrDefault()?["Id"];
                        }
                        if (field != null) BarCodeBillServiceHelper.SetValue(ctx, row, field, value);
                    }
                    BusinessDataServiceHelper.Save(ctx, info, row);
                }
            }
        }
    }
}

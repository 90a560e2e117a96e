/*
 * Registers barcode scan submissions in T_BD_ASYNCBILLSCANDATA and processes them later on a
 * thread-pool thread. RunAsync hands a list of data rows to Run, one after another. Run
 * deserializes the submitted JSON and loads the scan configuration named by its
 * _DefaultSolutionId. It then either updates an existing bill (stock count input or check mode) or
 * creates a target bill, logs each barcode as a detail row, and writes status 1 or -1 with a
 * message. ValuesOf and RowsOf turn the JSON rows into value dictionaries keyed by barcode
 * attribute, grouped by material with summed barcode quantities. All state lives in the database
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Metadata;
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
    /// 异步扫描数据（BD_AsyncBillScanData，T_BD_ASYNCBILLSCANDATA）：登记并在后台处理。
    /// 状态 FSTATUS：0 待处理，1 已处理，-1 失败
    /// </summary>
    public static class BarCodeAsyncServiceHelper
    {
        /// <summary>
        /// 登记一条异步扫描数据，返回其内码
        /// </summary>
        /// <param name="flag">数据类型：StockBill/Inventroy/NoSource/Source</param>
        /// <param name="sourceType">来源类型</param>
        public static long SetAsyncScanData(Context ctx, string flag, string ctxJson, string json, string srcBillNo, string md5, string guid, string sourceType)
        {
            // One new id is taken from the table's sequence and returned, so the caller can refer
            // to the row before it is processed.
            long id = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IDBService>().GetSequenceInt64(ctx, "T_BD_ASYNCBILLSCANDATA", 1)[0];
            // A new row always starts with FSTATUS 0 (pending) and the current organization.
            DBUtils.Execute(ctx, @"INSERT INTO T_BD_ASYNCBILLSCANDATA (FID, FFLAG, FCONTEXT, FSUBMITDATA, FSRCBILLNO, FMD5, FGUID, FSOURCETYPE, FSTATUS, FORGID)
                VALUES (@id, @flag, @context, @data, @billNo, @md5, @guid, @sourceType, 0, @org)", new List<SqlParam>
            {
                new SqlParam("@id", KDDbType.Int64, id), new SqlParam("@flag", KDDbType.String, flag), new SqlParam("@context", KDDbType.String, ctxJson),
                new SqlParam("@data", KDDbType.String, json), new SqlParam("@billNo", KDDbType.String, srcBillNo), new SqlParam("@md5", KDDbType.String, md5),
                new SqlParam("@guid", KDDbType.String, guid), new SqlParam("@sourceType", KDDbType.String, sourceType),
                new SqlParam("@org", KDDbType.Int64, ctx.CurrentOrganizationInfo.ID)
            });
            return id;
        }

        /// <summary>
        /// 设置该盘点作业表的条码盘点清单的数据状态
        /// </summary>
        public static void UpdateInventoryDataStatus(Context ctx, string stockCountId, string status)
        {
            // Matches by stock count id, so every inventory data row of that count gets the same
            // status.
            DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEINVENTORYDATA SET FDATASTATUS=@status WHERE FSTOCKCOUNTID=@id", new List<SqlParam>
            {
                new SqlParam("@status", KDDbType.String, status), new SqlParam("@id", KDDbType.String, stockCountId)
            });
        }

        /// <summary>
        /// 设置异步扫描数据的状态
        /// </summary>
        public static void UpdateAsyncScanDataStatusById(Context ctx, long id, int status)
        {
            // Changes only the status and leaves FEXEINFO as it is, unlike SetResult.
            DBUtils.Execute(ctx, "UPDATE T_BD_ASYNCBILLSCANDATA SET FSTATUS=@status WHERE FID=@id", new List<SqlParam>
            {
                new SqlParam("@status", KDDbType.Int32, status), new SqlParam("@id", KDDbType.Int64, id)
            });
        }

        /// <summary>
        /// 重新组装：删除该数据已生成的条码明细
        /// </summary>
        public static void ReAssemblyData(Context ctx, long id)
        {
            // Only the detail rows go; the scan data row and its status stay, so Run can log the
            // barcodes again.
            DBUtils.Execute(ctx, "DELETE FROM T_BD_ASYNCBILLSCANBARCODE WHERE FSCANDATAID=@id", new List<SqlParam> { new SqlParam("@id", KDDbType.Int64, id) });
        }

        /// <summary>
        /// 后台依次处理异步扫描数据
        /// </summary>
        public static void RunAsync(Context ctx, List<DynamicObject> datas)
        {
            // One work item processes the whole list in order while the caller returns at once.
            // Run catches the exceptions raised while it processes, so one failing item is marked
            // -1 and the later items still run.
            ThreadPool.QueueUserWorkItem(state =>
            {
                foreach (DynamicObject data in datas)
                {
                    Run(ctx, Convert.ToInt64(data["Id"]), Convert.ToString(data["Flag"]), Convert.ToString(data["SubmitData"]));
                }
            });
        }

        /// <summary>
        /// 扫描配置的数据类型：校验（反写）为 StockBill；源单与目标单相同时盘点作业为 Inventroy、其余为 NoSource；否则 Source
        /// </summary>
        internal static string FlagOf(BarCodeScanConfigModel config)
        {
            // Check mode wins regardless of forms. Otherwise, equal source and target forms give
            // "Inventroy" for STK_StockCountInput and "NoSource" for any other form. Different
            // forms give "Source".
            if (config.IsCheck) return "StockBill";
            if (config.SourceBillFormId == config.TargetBillFormId) return config.TargetBillFormId == "STK_StockCountInput" ? "Inventroy" : "NoSource";
            return "Source";
        }

        /// <summary>
        /// 处理一条异步扫描数据：盘点（Inventroy）、校验（StockBill）更新表头 FBILLCODE 单号的单据，其余生成目标单；
        /// 记下条码明细，成功状态 1，失败 -1 及原因
        /// </summary>
        internal static void Run(Context ctx, long id, string flag, string submitData)
        {
            // Declared outside the try so the catch can tell whether deserialization succeeded
            // before it writes the inventory result, which needs _Billno.
            CreateBillImportArgs args = null;
            try
            {
                args = JsonConvert.DeserializeObject<CreateBillImportArgs>(submitData);
                CreateBillModel model = BarCodeBillServiceHelper.InitCreateBillArgs(ctx, args._DefaultSolutionId);
                // "Inventroy" always updates a STK_StockCountInput bill, and "StockBill" updates
                // the configured target form. "NoSource" and "Source" both create a new target
                // bill.
                string billNo = flag == "Inventroy" || flag == "StockBill" ? UpdateBill(ctx, flag == "Inventroy" ? "STK_StockCountInput" : model.TargetBillFormId, args) : CreateBill(ctx, model, args);
                // Reached only after the bill was saved. Every barcode of every row gets one
                // detail row with commit status 1, and a row without barcodeList adds none.
                foreach (JObject barcode in args._Info.EntryProperties.OfType<JObject>().SelectMany(e => (e["barcodeList"] as JArray ?? new JArray()).OfType<JObject>()))
                {
                    long detailId = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IDBService>().GetSequenceInt64(ctx, "T_BD_ASYNCBILLSCANBARCODE", 1)[0];
                    DBUtils.Execute(ctx, "INSERT INTO T_BD_ASYNCBILLSCANBARCODE (FID, FSCANDATAID, FBARCODE, FCOMMITSTATUS, FISINVENTORY) VALUES (@id, @data, @code, 1, @inv)", new List<SqlParam>
                    {
                        new SqlParam("@id", KDDbType.Int64, detailId), new SqlParam("@data", KDDbType.Int64, id),
                        new SqlParam("@code", KDDbType.String, Convert.ToString(barcode["value"])), new SqlParam("@inv", KDDbType.String, flag == "Inventroy" ? "1" : "0")
                    });
                }
                // The bill number is appended to the success message.
                SetResult(ctx, id, 1, "保存单据成功!" + billNo);
                // Only stock count submissions report back to their inventory data row, with
                // status "F".
                if (flag == "Inventroy") UpdateInventoryDataResult(ctx, args._Billno, "保存单据成功!", "F");
            }
            catch (Exception ex)
            {
                // Any failure is logged and the data row gets -1 with the exception message; the
                // inventory data row gets "E" only when the arguments were read.
                UNWLogger.Error(ctx, "BarCodeAsyncServiceHelper", "Run " + id, ex);
                SetResult(ctx, id, -1, ex.Message);
                if (flag == "Inventroy" && args != null) UpdateInventoryDataResult(ctx, args._Billno, ex.Message, "E");
            }
        }

        private static void SetResult(Context ctx, long id, int status, string info)
        {
            DBUtils.Execute(ctx, "UPDATE T_BD_ASYNCBILLSCANDATA SET FSTATUS=@status, FEXEINFO=@info WHERE FID=@id", new List<SqlParam>
            {
                new SqlParam("@status", KDDbType.Int32, status), new SqlParam("@info", KDDbType.String, info), new SqlParam("@id", KDDbType.Int64, id)
            });
        }

        private static void UpdateInventoryDataResult(Context ctx, string inventoryDataId, string info, string status)
        {
            // Matches the inventory data row by its own FID, while UpdateInventoryDataStatus
            // matches by stock count id.
            DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEINVENTORYDATA SET FEXEINFO=@info, FDATASTATUS=@status WHERE FID=@id", new List<SqlParam>
            {
                new SqlParam("@info", KDDbType.String, info), new SqlParam("@status", KDDbType.String, status), new SqlParam("@id", KDDbType.String, inventoryDataId)
            });
        }

        /// <summary>
        /// 数据行的条码属性值（条码属性标识 → 值）：基础资料按编码（_number）取内码，批号为文本（_Text）
        /// </summary>
        private static Dictionary<string, object> ValuesOf(Context ctx, BusinessInfo info, Dictionary<string, string> items, JObject entry)
        {
            // Case-insensitive keys let later lookups such as "FMaterialId" match whatever casing
            // the JSON used.
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (JProperty property in entry.Properties().Where(p => p.Name != "barcodeList"))
            {
                // The suffixes are 7 and 5 characters long: "FMaterialId_number" becomes
                // "FMaterialId", "FLot_Text" becomes "FLot", and other names stay as they are.
                string key = property.Name.EndsWith("_number") ? property.Name.Substring(0, property.Name.Length - 7) : property.Name.EndsWith("_Text") ? property.Name.Substring(0, property.Name.Length - 5) : property.Name;
                // items maps bill field key to barcode attribute key, so the field is found by
                // matching the value. When nothing matches, Key is null and "" is looked up
                // instead.
                Field field = info.GetField(items.FirstOrDefault(i => StringUtils.EqualsIgnoreCase(i.Value, key)).Key ?? "");
                // Every property other than barcodeList must hold a scalar, because a nested
                // object or array fails this cast.
                object value = ((JValue)property.Value).Value;
                if (property.Name.EndsWith("_number") && field is BaseDataField baseField)
                {
                    // A "_number" value on a base data field is swapped for the internal id of the
                    // record whose FNUMBER matches, with single quotes doubled. When no record
                    // matches, an exception names the field and number, which Run records as
                    // status -1.
                    value = BusinessDataServiceHelper.Load(ctx, baseField.LookUpObject.FormId, null, OQLFilter.CreateHeadEntityFilter("FNUMBER='" + Convert.ToString(value).Replace("'", "''") + "'")).FirstOrDefault()?["Id"]
                        ?? throw new Exception(string.Format("{0}【{1}】不存在！", field.Name, value));
                }
                // Keyed by barcode attribute, not by bill field, so a repeated name overwrites the
                // earlier value.
                values[key] = value;
            }
            return values;
        }

        /// <summary>
        /// 数据行按物料分开：行上给了物料时为一组，否则按条码主档的物料分组；每组的条码属性值（含物料）及条码数量之和
        /// </summary>
        private static IEnumerable<Tuple<Dictionary<string, object>, decimal>> RowsOf(Context ctx, BusinessInfo info, Dictionary<string, string> items, JObject entry)
        {
            Dictionary<string, object> values = ValuesOf(ctx, info, items, entry);
            // When the row names a material, all its barcodes form one group. Otherwise each
            // barcode's material is read from T_BD_BARCODEMAIN, and 0 is used when none is found.
            // For example, A(M1, 2), B(M1, 3) and C(M2, 1) give two tuples: M1 with 5 and M2 with
            // 1. An empty barcodeQ counts as 0 and is parsed with the invariant culture.
            return (entry["barcodeList"] as JArray ?? new JArray()).OfType<JObject>()
                .GroupBy(b => values.ContainsKey("FMaterialId") ? values["FMaterialId"] : DBUtils.ExecuteScalar<long>(ctx, "SELECT FMATERIALID FROM T_BD_BARCODEMAIN WHERE FBARCODE=@code", 0,
                    new SqlParam("@code", KDDbType.String, Convert.ToString(b["value"]))))
                .Select(g => Tuple.Create(new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase) { ["FMaterialId"] = g.Key },
                    g.Sum(b => Convert.ToString(b["barcodeQ"]) == "" ? 0m : Convert.ToDecimal(Convert.ToString(b["barcodeQ"]), System.Globalization.CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// 生成目标单：每个数据行一行，数量（条码项目“数量”）为其条码数量之和；表头取 FBILLCODE 与表头属性
        /// </summary>
        private static string CreateBill(Context ctx, CreateBillModel model, CreateBillImportArgs args)
        {
            BusinessInfo info = MetaDataServiceHelper.Load(ctx, model.TargetBillFormId).BusinessInfo;
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            Dictionary<string, object> head = ValuesOf(ctx, info, model.BarCodeFieldKeys, args._Info.ParentProperties);
            // A row without barcodes yields no tuples, so it adds no bill row.
            foreach (var row in args._Info.EntryProperties.OfType<JObject>().SelectMany(e => RowsOf(ctx, info, model.BarCodeFieldKeys, e)))
            {
                // Header values fill only keys the row lacks, so row values win. For example, a
                // header FStockId of 5 is not copied onto a row that has 7.
                foreach (var item in head.Where(h => !row.Item1.ContainsKey(h.Key))) row.Item1[item.Key] = item.Value;
                // FQty is keyed as a barcode attribute, so it reaches a bill field only if some
                // mapped field has the attribute FQty.
                row.Item1["FQty"] = row.Item2;
                rows.Add(row.Item1);
            }
            string error = BarCodeBillServiceHelper.SaveTargetBill(ctx, model, rows);
            // A save error becomes an exception so Run marks the data failed.
            if (error != "") throw new Exception(error);
            return Convert.ToString(args._Info.ParentProperties["FBILLCODE"]);
        }

        /// <summary>
        /// 更新单据（表头 FBILLCODE 为其单号）：每行按条码的物料及其余条码属性值匹配分录（无则新增一行），
        /// 实盘数量（条码项目“数量”对应的字段）为该行条码数量之和，其余数量属性按值写入；返回单号
        /// </summary>
        private static string UpdateBill(Context ctx, string formId, CreateBillImportArgs args)
        {
            string billNo = Convert.ToString(args._Info.ParentProperties["FBILLCODE"]);
            FormMetadata meta = MetaDataServiceHelper.Load(ctx, formId);
            BusinessInfo info = meta.BusinessInfo;
            // The bill is found by number in the header table, and 0 means no such bill.
            long billId = DBUtils.ExecuteScalar<long>(ctx, string.Format("SELECT {0} FROM {1} WHERE FBILLNO=@no", info.Entrys[0].EntryPkFieldName, info.Entrys[0].TableName), 0,
                new SqlParam("@no", KDDbType.String, billNo));
            if (billId == 0)
            {
                throw new Exception(info.GetForm().Id + "【" + billNo + "】不存在！");
            }
            Dictionary<string, string> items = BarCodeBillServiceHelper.BarCodeFieldKeys(ctx, formId);
            // The count field is the bill field mapped to attribute "FQty", falling back to
            // "FCountQty". Its entity decides which entry rows are matched.
            Field qtyField = info.GetField(items.FirstOrDefault(i => StringUtils.EqualsIgnoreCase(i.Value, "FQty")).Key ?? "FCountQty");
            IBillView view = (IBillView)BarCodeBillServiceHelper.CreateEditFormObject(ctx, billId, formId, meta, info.GetForm());
            string entryKey = qtyField.Entity.Key;
            // This is the view model's own collection, so a row added by CreateNewEntryRow shows
            // up in it at index Count - 1.
            DynamicObjectCollection rows = view.Model.GetEntityDataObject(qtyField.Entity);
            Dictionary<int, decimal> counts = new Dictionary<int, decimal>();
            foreach (var entry in args._Info.EntryProperties.OfType<JObject>().SelectMany(e => RowsOf(ctx, info, items, e)))
            {
                // 匹配的属性值：字段 → 值（基础资料为内码，批号为文本）
                List<Tuple<Field, string>> values = entry.Item1
                    .Select(v => Tuple.Create(info.GetField(items.FirstOrDefault(i => StringUtils.EqualsIgnoreCase(i.Value, v.Key)).Key ?? ""), Convert.ToString(v.Value)))
                    .Where(t => t.Item1 != null && t.Item1.Entity == qtyField.Entity).ToList();
                // Non-decimal values (material, lot, stock and so on) identify the row, while
                // decimal values are plain data. An empty key list matches the first existing row.
                List<Tuple<Field, string>> keys = values.Where(t => !(t.Item1 is DecimalField)).ToList();
                int row = rows.ToList().FindIndex(r => keys.All(k => ValueOf(r, k.Item1) == k.Item2));
                if (row < 0)
                {
                    view.Model.CreateNewEntryRow(entryKey);
                    row = rows.Count - 1;
                    foreach (var key in keys)
                    {
                        view.Model.SetValue(key.Item1.Key, key.Item2, row);
                    }
                }
                foreach (var qty in values.Where(t => t.Item1 is DecimalField))
                {
                    view.Model.SetValue(qty.Item1.Key, Convert.ToDecimal(qty.Item2), row);
                }
                // Quantities add up per row. For example, two groups matching the row of material
                // M1 and lot L1 with 3 and 4 give 7.
                counts[row] = (counts.TryGetValue(row, out decimal count) ? count : 0) + entry.Item2;
            }
            // Written after all matching, so the summed count replaces any decimal value set for
            // the same field inside the loop.
            foreach (var count in counts)
            {
                view.Model.SetValue(qtyField.Key, count.Value, count.Key);
            }
            BusinessDataServiceHelper.Save(ctx, info, view.Model.DataObject);
            return billNo;
        }

        /// <summary>
        /// 分录字段的值：基础资料为内码，批号为文本
        /// </summary>
        private static string ValueOf(DynamicObject row, Field field)
        {
            // Lots compare by their text, base data and flex groups by their _Id, and anything
            // else by its own property, all as strings, the same form ValuesOf produced.
            if (field is LotField lot)
            {
                return Convert.ToString(row[lot.TextPropertyName]);
            }
            return Convert.ToString(field is BaseDataField || field is RelatedFlexGroupField ? row[field.PropertyName + "_Id"] : row[field.PropertyName]);
        }
    }
}

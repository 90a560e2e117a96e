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
using Kingdee.K3.BD.BarCode.App.Core;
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
            long id = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IDBService>().GetSequenceInt64(ctx, "T_BD_ASYNCBILLSCANDATA", 1)[0];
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
            DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEINVENTORYDATA SET FDATASTATUS=@status WHERE FSTOCKCOUNTID=@id", new List<SqlParam>
            {
                new SqlParam("@status", KDDbType.String, status), new SqlParam("@id", KDDbType.String, stockCountId)
            });
        }

        /// <summary>
        /// 后台依次处理异步扫描数据
        /// </summary>
        public static void RunAsync(Context ctx, List<DynamicObject> datas)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                foreach (DynamicObject data in datas)
                {
                    Run(ctx, data);
                }
            });
        }

        private static void Run(Context ctx, DynamicObject data)
        {
            long id = Convert.ToInt64(data["Id"]);
            CreateBillImportArgs args = JsonConvert.DeserializeObject<CreateBillImportArgs>(Convert.ToString(data["SubmitData"]));
            if (Convert.ToString(data["Flag"]) != "Inventroy")
            {
                return;
            }
            try
            {
                string billNo = UpdateStockCountInput(ctx, args);
                SetResult(ctx, id, 1, "保存单据成功!" + billNo);
                UpdateInventoryDataResult(ctx, args._Billno, "保存单据成功!", "F");
            }
            catch (Exception ex)
            {
                UNWLogger.Error(ctx, "BarCodeAsyncServiceHelper", "RunAsync " + id, ex);
                SetResult(ctx, id, -1, ex.Message);
                UpdateInventoryDataResult(ctx, args._Billno, ex.Message, "E");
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
            DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEINVENTORYDATA SET FEXEINFO=@info, FDATASTATUS=@status WHERE FID=@id", new List<SqlParam>
            {
                new SqlParam("@info", KDDbType.String, info), new SqlParam("@status", KDDbType.String, status), new SqlParam("@id", KDDbType.String, inventoryDataId)
            });
        }

        /// <summary>
        /// 盘点数据写入物料盘点作业表（表头 FBILLCODE 为其单号）：每行按条码的物料及其余条码属性值匹配分录（无则新增一行），
        /// 实盘数量（条码项目“数量”对应的字段）为该行条码数量之和，其余数量属性按值写入；返回单号
        /// </summary>
        private static string UpdateStockCountInput(Context ctx, CreateBillImportArgs args)
        {
            const string formId = "STK_StockCountInput";
            string billNo = Convert.ToString(args._Info.ParentProperties["FBILLCODE"]);
            FormMetadata meta = MetaDataServiceHelper.Load(ctx, formId);
            BusinessInfo info = meta.BusinessInfo;
            long billId = DBUtils.ExecuteScalar<long>(ctx, string.Format("SELECT {0} FROM {1} WHERE FBILLNO=@no", info.Entrys[0].EntryPkFieldName, info.Entrys[0].TableName), 0,
                new SqlParam("@no", KDDbType.String, billNo));
            if (billId == 0)
            {
                throw new Exception("物料盘点作业表【" + billNo + "】不存在！");
            }
            // 条码主档字段 → 盘点作业表字段
            Dictionary<string, Field> fields = DBUtils.ExecuteDynamicObject(ctx, @"SELECT T.FBARCODEFIELDKEY, E.FFIELDKEY FROM T_BD_BARCODEITEM T
                    INNER JOIN T_BD_BARCODEITEMENTRY E ON E.FID=T.FID WHERE E.FBILLFORMID=@form", null, null, CommandType.Text, new SqlParam("@form", KDDbType.String, formId))
                .Where(t => info.GetField(Convert.ToString(t["FFIELDKEY"])) != null)
                .GroupBy(t => Convert.ToString(t["FBARCODEFIELDKEY"]), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => info.GetField(Convert.ToString(g.First()["FFIELDKEY"])), StringComparer.OrdinalIgnoreCase);
            Field qtyField = fields.TryGetValue("FQty", out Field q) ? q : info.GetField("FCountQty");
            Field materialField = info.GetField("FMaterialId");
            IBillView view = (IBillView)BarCodeBillServiceHelper.CreateEditFormObject(ctx, billId, formId, meta, info.GetForm());
            string entryKey = qtyField.Entity.Key;
            DynamicObjectCollection rows = view.Model.GetEntityDataObject(qtyField.Entity);
            Dictionary<int, decimal> counts = new Dictionary<int, decimal>();
            foreach (JObject entry in args._Info.EntryProperties)
            {
                JArray barcodes = entry["barcodeList"] as JArray ?? new JArray();
                long materialId = DBUtils.ExecuteScalar<long>(ctx, "SELECT FMATERIALID FROM T_BD_BARCODEMAIN WHERE FBARCODE=@code", 0,
                    new SqlParam("@code", KDDbType.String, Convert.ToString(barcodes.FirstOrDefault()?["value"])));
                // 匹配的属性值：字段 → 值（基础资料为内码，批号为文本）
                List<Tuple<Field, string>> values = entry.Properties().Where(p => p.Name != "barcodeList")
                    .Select(p => Tuple.Create(fields.TryGetValue(p.Name.EndsWith("_Text") ? p.Name.Substring(0, p.Name.Length - 5) : p.Name, out Field f) ? f : null, Convert.ToString(p.Value)))
                    .Where(t => t.Item1 != null && t.Item1.Entity == qtyField.Entity).ToList();
                List<Tuple<Field, string>> keys = values.Where(t => !(t.Item1 is DecimalField)).ToList();
                int row = rows.ToList().FindIndex(r => Convert.ToInt64(r[materialField.PropertyName + "_Id"] ?? 0L) == materialId && keys.All(k => ValueOf(r, k.Item1) == k.Item2));
                if (row < 0)
                {
                    view.Model.CreateNewEntryRow(entryKey);
                    row = rows.Count - 1;
                    view.Model.SetValue(materialField.Key, materialId, row);
                    foreach (var key in keys)
                    {
                        view.Model.SetValue(key.Item1.Key, key.Item2, row);
                    }
                }
                foreach (var qty in values.Where(t => t.Item1 is DecimalField))
                {
                    view.Model.SetValue(qty.Item1.Key, Convert.ToDecimal(qty.Item2), row);
                }
                counts[row] = (counts.TryGetValue(row, out decimal count) ? count : 0) + barcodes.Sum(b => Convert.ToDecimal(Convert.ToString(b["barcodeQ"]) == "" ? "0" : b["barcodeQ"]));
            }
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
            if (field is LotField lot)
            {
                return Convert.ToString(row[lot.TextPropertyName]);
            }
            return Convert.ToString(field is BaseDataField || field is RelatedFlexGroupField ? row[field.PropertyName + "_Id"] : row[field.PropertyName]);
        }
    }
}

/*
 * Builds bills from scan configurations (UN_SCAN). Fill reads the configuration's forms, check
 * flag and field mappings, ordered by index, and InitCreateBillArgs adds the target fields and the
 * field-to-barcode-attribute map. CreateBill and SaveTargetBill turn dictionaries keyed by barcode
 * attribute into one saved target bill. CreatePushDraftBill builds unsaved target drafts from
 * selected source rows through Copy and SetValue, matching fields by key or by shared barcode
 * attribute. packTaskEntry and packSumEntry fill the scan task and summary entries of an open
 * view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 按扫描配置生成单据的服务
    /// </summary>
    public static class BarCodeBillServiceHelper
    {
        /// <summary>
        /// 服务端打开单据（不经客户端）：按内码加载数据的单据视图（IBillView）
        /// </summary>
        public static object CreateEditFormObject(Context ctx, long pk, string formId, FormMetadata formMetadata, Kingdee.BOS.Core.Metadata.Form form)
        {
            // Opens the bill on the server through a client session, using form.Id or formId when
            // that is null. UpdateBill casts the result to IBillView.
            return new Kingdee.BOS.Core.Engine.ClientSession(ctx).Open(form.Id ?? formId, Convert.ToString(pk));
        }

        /// <summary>
        /// 获取扫描配置，字段映射行按顺序号排列
        /// </summary>
        public static BarCodeScanConfigModel GetScanConfig(Context ctx, long configId)
        {
            return Fill(ctx, new BarCodeScanConfigModel(), configId);
        }

        /// <summary>
        /// 按扫描配置初始化生成目标单的参数：目标单字段及其条码属性
        /// </summary>
        public static CreateBillModel InitCreateBillArgs(Context ctx, long configId)
        {
            CreateBillModel model = Fill(ctx, new CreateBillModel(), configId);
            model.TargetFieldList = MetaDataServiceHelper.Load(ctx, model.TargetBillFormId).BusinessInfo.GetFieldList();
            // A source exists in check mode or when the source form differs from the target form.
            model.IsHavingSource = model.IsCheck || model.SourceBillFormId != model.TargetBillFormId;
            model.BarCodeFieldKeys = BarCodeFieldKeys(ctx, model.TargetBillFormId);
            return model;
        }

        /// <summary>
        /// 由条码行生成目标单：扫描配置映射的目标字段取条码行上对应条码属性的值（条码明细字段为属性标识 + "ToBar"），
        /// 表头字段取第一行的值，单据体每个条码一行；成功返回空，否则为错误信息
        /// </summary>
        public static string CreateBill(Context ctx, CreateBillArgs args)
        {
            // A null list is treated as empty, so SaveTargetBill returns its "no barcode" message.
            // Each barcode line always carries FBARCODE under that key.
            List<Dictionary<string, object>> rows = (args.BarcodeInfoList ?? new List<DynamicObject>()).Select(bar =>
            {
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "FBARCODE", bar["BarCode"] } };
                foreach (var property in bar.DynamicObjectType.Properties.Where(p => p.Name.EndsWith("ToBar")))
                {
                    string name = property.Name;
                    // A property "MaterialIdToBar" becomes key "FMaterialId", using
                    // "MaterialIdToBar_Id" when it exists, which is how base data values arrive as
                    // ids.
                    values["F" + name.Substring(0, name.Length - 5)] = bar.DynamicObjectType.Properties.Contains(name + "_Id") ? bar[name + "_Id"] : bar[name];
                }
                return values;
            }).ToList();
            // The cast succeeds only if args was built as a CreateBillModel, for example by
            // InitCreateBillArgs.
            return SaveTargetBill(ctx, (CreateBillModel)args, rows);
        }

        /// <summary>
        /// 按条码属性值生成并保存目标单，每组值一行单据体
        /// </summary>
        public static string SaveTargetBill(Context ctx, CreateBillModel model, List<Dictionary<string, object>> rows)
        {
            // With no rows, nothing is saved and the message is returned instead of "".
            if (rows.Count == 0) return "无可生成单据的条码!";
            BusinessInfo info = MetaDataServiceHelper.Load(ctx, model.TargetBillFormId).BusinessInfo;
            // Config rows keep their order. Only target fields that exist and have a barcode
            // attribute mapping are filled.
            var fields = model.ScanConfigEntryObjs.Select(e => info.GetField(Convert.ToString(e["FFieldKey"]))).Where(f => f != null && model.BarCodeFieldKeys.ContainsKey(f.Key)).ToList();
            DynamicObject bill = new DynamicObject(info.GetDynamicObjectType());
            // Rows go into the entry of the first mapped entry field, or else the form's first
            // entry. Fields on any other entry are skipped.
            Entity entry = fields.Select(f => f.Entity).FirstOrDefault(e => e is EntryEntity) ?? info.Entrys.OfType<EntryEntity>().FirstOrDefault();
            foreach (Dictionary<string, object> values in rows)
            {
                DynamicObject entryRow = entry == null ? null : new DynamicObject(entry.DynamicObjectType);
                if (entryRow != null) ((DynamicObjectCollection)bill[entry.EntryName]).Add(entryRow);
                foreach (Field field in fields)
                {
                    // A row lacking the field's attribute leaves that field at its default.
                    if (!values.TryGetValue(model.BarCodeFieldKeys[field.Key], out object value)) continue;
                    DynamicObject target = field.Entity == entry ? entryRow : field.Entity is HeadEntity ? bill : null;
                    // Header fields are taken from the first row only. For example, if rows[0] has
                    // stock 5 and rows[1] has 6, the header gets 5.
                    if (target == null || (target == bill && values != rows[0])) continue;
                    // Base data gets only its _Id here, while SetValue also loads the referenced
                    // object.
                    target[field is BaseDataField ? field.PropertyName + "_Id" : field.PropertyName] = value;
                }
            }
            var result = BusinessDataServiceHelper.Save(ctx, info, new[] { bill }, null, "");
            // On failure, all operation messages are joined with ";", or "保存失败" is returned when
            // there are none.
            return result.IsSuccess ? "" : string.Join(";", result.OperateResult.Select(e => e.Message).DefaultIfEmpty("保存失败"));
        }

        /// <summary>
        /// 源单的条码是否已装箱（生成单据后要回写包装）
        /// </summary>
        public static bool IsPackingMaterial(Context ctx, string formId, string billNo)
        {
            // True when at least one barcode of this bill number has a package barcode; a null
            // number is matched as "".
            return DBUtils.ExecuteScalar<int>(ctx, "SELECT COUNT(1) FROM T_BD_BARCODEMAIN WHERE FBILLCODE=@billNo AND COALESCE(FPACKAGEBARCODE,'')<>''", 0,
                new SqlParam("@billNo", KDDbType.String, billNo ?? "")) > 0;
        }

        /// <summary>单据字段标识 → 其条码属性的字段标识</summary>
        internal static Dictionary<string, string> BarCodeFieldKeys(Context ctx, string formId)
        {
            string sql = @"SELECT E.FFIELDKEY, I.FBARCODEFIELDKEY FROM T_BD_BARCODEITEMENTRY E INNER JOIN T_BD_BARCODEITEM I ON E.FID=I.FID WHERE E.FBILLFORMID=@FBILLFORMID";
            Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DynamicObject row in DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam("@FBILLFORMID", KDDbType.String, formId)))
            {
                // Keys compare case-insensitively, and a later row for the same field key replaces
                // the earlier one.
                keys[Convert.ToString(row["FFIELDKEY"])] = Convert.ToString(row["FBARCODEFIELDKEY"]);
            }
            return keys;
        }

        private static T Fill<T>(Context ctx, T model, long configId) where T : BarCodeScanConfigModel
        {
            // An unknown configuration id raises KeyNotFoundException naming the id.
            DynamicObject config = BusinessDataServiceHelper.Load(ctx, "UN_SCAN", null, OQLFilter.CreateHeadEntityFilter("FID=" + configId)).FirstOrDefault()
                ?? throw new KeyNotFoundException(string.Format("扫描配置{0}不存在", configId));
            model.Id = configId;
            model.SourceBillFormId = Convert.ToString(config["FSOURCEEBILL_Id"]);
            model.TargetBillFormId = Convert.ToString(config["FTARGETBILL_Id"]);
            model.IsCheck = Convert.ToBoolean(config["FCHECK"]);
            // Entries are sorted ascending by UNIndex, and the stable sort keeps equal indexes in
            // loaded order.
            model.ScanConfigEntryObjs = ((DynamicObjectCollection)config["ScanConfigurationEntry"]).OrderBy(row => Convert.ToInt32(row["UNIndex"])).ToList();
            return model;
        }

        /// <summary>
        /// 源单的单据类型
        /// </summary>
        public static string GetSourceBillTypes(Context ctx, string headId, string srcFormId)
        {
            BusinessInfo info = MetaDataServiceHelper.Load(ctx, srcFormId).BusinessInfo;
            Field billType = info.GetField("FBillTypeID");
            // A form without a bill type field yields "".
            if (billType == null) return "";
            string sql = string.Format("SELECT {0} FROM {1} WHERE {2}=@id", billType.FieldName, info.Entrys[0].TableName, info.Entrys[0].EntryPkFieldName);
            // headId must parse as a number; when no row is found the result is "".
            return Convert.ToString(DBUtils.ExecuteScalar<object>(ctx, sql, "", new SqlParam("@id", KDDbType.Int64, Convert.ToInt64(headId))));
        }

        /// <summary>
        /// 扫描配置单据类型映射中源单类型对应的目标单类型；未映射时为空串
        /// </summary>
        public static string GetBillTypesByScanConfig(Context ctx, string configId, string srcBillType)
        {
            string sql = "SELECT FTARGETBILLTYPE FROM T_SCANCONFIGBILLTYPE WHERE FID=@FID AND FSOURCEBILLTYPE=@FSOURCEBILLTYPE";
            // When no mapping exists for the source type, the default "" is returned.
            return Convert.ToString(DBUtils.ExecuteScalar<object>(ctx, sql, "", new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(configId)),
                new SqlParam("@FSOURCEBILLTYPE", KDDbType.String, srcBillType)));
        }

        /// <summary>
        /// 下推生成目标单草稿（不保存）：每张源单一张目标单，选中的源单分录各生成一行；同标识或映射同一条码属性的字段携带源单值，
        /// 目标单有 FSrcBillId、FSrcEntryId、FSrcBillNo 字段时记下来源
        /// </summary>
        public static DynamicObject[] CreatePushDraftBill(Context ctx, string tgtBillType, Dictionary<string, List<string>> entryIdsByHead, string srcFormId, string tgtFormId,
            string srcEntityKey, object convertOption, bool ignoreLotPicking)
        {
            BusinessInfo src = MetaDataServiceHelper.Load(ctx, srcFormId).BusinessInfo;
            BusinessInfo tgt = MetaDataServiceHelper.Load(ctx, tgtFormId).BusinessInfo;
            Entity srcEntry = src.GetEntity(srcEntityKey);
            Entity tgtEntry = tgt.Entrys.OfType<EntryEntity>().First();
            // Fields can be linked across forms by their barcode attribute. sourceKey gives, for a
            // target field, the first source field mapped to the same attribute, or null.
            Dictionary<string, string> srcItems = BarCodeFieldKeys(ctx, srcFormId), tgtItems = BarCodeFieldKeys(ctx, tgtFormId);
            Func<Field, string> sourceKey = f => tgtItems.TryGetValue(f.Key, out string item) ? srcItems.Where(p => StringComparer.OrdinalIgnoreCase.Equals(p.Value, item)).Select(p => p.Key).FirstOrDefault() : null;
            List<DynamicObject> bills = new List<DynamicObject>();
            foreach (var pair in entryIdsByHead)
            {
                // Each head key must name an existing source bill, because First fails otherwise.
                DynamicObject srcBill = BusinessDataServiceHelper.Load(ctx, srcFormId, null, OQLFilter.CreateHeadEntityFilter(src.Entrys[0].EntryPkFieldName + "=" + Convert.ToInt64(pair.Key))).First();
                DynamicObject bill = new DynamicObject(tgt.Entrys[0].DynamicObjectType);
                // Id 0 marks the draft and each of its rows as new records.
                bill["Id"] = 0L;
                Copy(ctx, src.Entrys[0], srcBill, tgt.Entrys[0], bill, sourceKey);
                Field billType = tgt.GetField("FBillTypeID");
                if (billType != null) SetValue(ctx, bill, billType, tgtBillType);
                var rows = (DynamicObjectCollection)bill[tgtEntry.EntryName];
                // Only entries whose Id, as a string, appears in that bill's selected list become
                // target rows, in source order.
                foreach (DynamicObject srcRow in ((DynamicObjectCollection)srcBill[srcEntry.EntryName]).Where(r => pair.Value.Contains(Convert.ToString(r["Id"]))))
                {
                    DynamicObject row = new DynamicObject(tgtEntry.DynamicObjectType);
                    row["Id"] = 0L;
                    Copy(ctx, srcEntry, srcRow, tgtEntry, row, sourceKey);
                    Set(ctx, tgt, row, "FSrcBillId", srcBill["Id"]);
                    Set(ctx, tgt, row, "FSrcEntryId", srcRow["Id"]);
                    // The number comes from the source's bill number field when it has one, or
                    // else null. Set ignores any of these three fields that the target lacks.
                    Set(ctx, tgt, row, "FSrcBillNo", src.GetBillNoField() == null ? null : srcBill[src.GetBillNoField().PropertyName]);
                    rows.Add(row);
                }
                bills.Add(bill);
            }
            return bills.ToArray();
        }

        private static void Copy(Context ctx, Entity from, DynamicObject source, Entity to, DynamicObject target, Func<Field, string> sourceKey)
        {
            foreach (Field field in to.Fields.Where(f => !(f is BillNoField)))
            {
                // A source field with the same key comes first, then one sharing the barcode
                // attribute. Example: target FPrdMaterial and source FMaterial, both mapped to one
                // attribute, copy across.
                Field same = from.Fields.FirstOrDefault(f => StringComparer.OrdinalIgnoreCase.Equals(f.Key, field.Key))
                    ?? from.Fields.FirstOrDefault(f => StringComparer.OrdinalIgnoreCase.Equals(f.Key, sourceKey(field)));
                object value = same == null ? null : same is BaseDataField ? source[same.PropertyName + "_Id"] : source[same.PropertyName];
                // Target fields without a counterpart are still written as null, and base data
                // becomes 0.
                SetValue(ctx, target, field, value);
            }
        }

        internal static void Set(Context ctx, BusinessInfo info, DynamicObject row, string key, object value)
        {
            Field field = info.GetField(key);
            if (field != null) SetValue(ctx, row, field, value);
        }

        /// <summary>基础资料字段存引用对象及其内码</summary>
        internal static void SetValue(Context ctx, DynamicObject obj, Field field, object value)
        {
            if (field is BaseDataField baseField)
            {
                // Null, "" and "0" all mean empty, so the reference is cleared and _Id set to 0.
                // Otherwise the record is loaded and stored with its id.
                bool empty = value == null || Convert.ToString(value) == "" || Convert.ToString(value) == "0";
                obj[field.PropertyName] = empty ? null : BusinessDataServiceHelper.LoadSingle(ctx, value, baseField.RefFormDynamicObjectType);
                obj[field.PropertyName + "_Id"] = empty ? 0L : value;
                return;
            }
            obj[field.PropertyName] = value;
        }

        /// <summary>
        /// 由目标单（校验模式为源单）的一行生成扫描任务行：任务字段取目标单同标识字段，
        /// 或映射到同名条码属性的目标字段；来源字段 FSrcBillId、FSrcEntryId、FSourceBillNo
        /// </summary>
        public static void packTaskEntry(Context ctx, IBillView view, CreateBillModel args, List<Field> taskFields, Dictionary<long, string> srcNos,
            Dictionary<long, DynamicObject> srcBills, DynamicObject tgtBill, DynamicObject tgtEntry, long orgId)
        {
            // Target fields are keyed case-insensitively, and duplicates keep their first field.
            Dictionary<string, Field> targetFields = args.TargetFieldList.GroupBy(f => f.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // In check mode the scanned bill is itself the source, so its own ids are used.
            // Otherwise they come from the bill's FSrcBillId and FSrcEntryId fields, with 0 or
            // null when those are missing.
            long srcBillId = args.IsCheck ? Convert.ToInt64(tgtBill["Id"]) : Convert.ToInt64(Value(targetFields, "FSrcBillId", tgtBill, tgtEntry) ?? 0L);
            object srcEntryId = args.IsCheck ? tgtEntry["Id"] : Value(targetFields, "FSrcEntryId", tgtBill, tgtEntry);
            view.Model.CreateNewEntryRow("FScanTaskEntity");
            // The new row is the last one, so its index is the count minus 1.
            int row = view.Model.GetEntryRowCount("FScanTaskEntity") - 1;
            foreach (Field field in taskFields)
            {
                object value;
                switch (field.Key.ToUpperInvariant())
                {
                    case "FSRCBILLID": value = srcBillId; break;
                    case "FSRCENTRYID": value = srcEntryId; break;
                    case "FSOURCEBILLNO": value = srcNos.TryGetValue(srcBillId, out string no) ? no : null; break;
                    default:
                        // Used when the target has no field with the task field's key. It takes a
                        // configured target field whose barcode attribute equals the task key; for
                        // example, task FLot can read target FLotNo when FLotNo maps to attribute
                        // FLot.
                        string mapped = args.BarCodeFieldKeys.Where(p => StringComparer.OrdinalIgnoreCase.Equals(p.Value, field.Key)).Select(p => p.Key)
                            .FirstOrDefault(k => args.ScanConfigEntryObjs.Any(e => StringComparer.OrdinalIgnoreCase.Equals(Convert.ToString(e["FFieldKey"]), k)));
                        value = Value(targetFields, targetFields.ContainsKey(field.Key) ? field.Key : mapped, tgtBill, tgtEntry);
                        break;
                }
                // A null value is not written, so the row keeps its default.
                if (value != null) view.Model.SetValue(field.Key, value, row);
            }
        }

        private static object Value(Dictionary<string, Field> fields, string key, DynamicObject bill, DynamicObject entry)
        {
            if (key == null || !fields.TryGetValue(key, out Field field)) return null;
            // Header fields are read from the bill and all others from the given entry row.
            DynamicObject data = field.Entity is HeadEntity ? bill : entry;
            return field is BaseDataField ? data[field.PropertyName + "_Id"] : data[field.PropertyName];
        }

        /// <summary>
        /// 按物料汇总扫描任务行的数量到汇总分录
        /// </summary>
        public static void packSumEntry(Context ctx, IBillView view)
        {
            // The summary is rebuilt from scratch on every call.
            view.Model.DeleteEntryData("FScanTaskSumEntity");
            var rows = (DynamicObjectCollection)view.Model.DataObject["SCANTASKENTRY"];
            // Rows without a material are left out. For example, M1 with 2, M1 with 3 and M2 with
            // 1 give M1 5 and M2 1.
            foreach (var group in rows.Where(r => Convert.ToInt64(r["MaterialId_Id"] ?? 0L) != 0).GroupBy(r => Convert.ToInt64(r["MaterialId_Id"])))
            {
                view.Model.CreateNewEntryRow("FScanTaskSumEntity");
                int row = view.Model.GetEntryRowCount("FScanTaskSumEntity") - 1;
                view.Model.SetValue("FSumMaterialId", group.Key, row);
                view.Model.SetValue("FSumQty", group.Sum(r => Convert.ToDecimal(r["Qty"])), row);
            }
        }
    }
}

/*
 * Database helpers for barcode scanning. They cover bill-type lookups, the barcode master's
 * status, lot and box membership, updates to inventory status, forbid status and stock, per-user
 * scan defaults, and building a target bill from scan summary rows. Lists of barcodes travel as
 * one table-valued parameter that fn_StrSplit expands. CreateNewBillBySource takes its field
 * mapping from BarCodeBillServiceHelper, saves the new bill and then calls UpdateBarCodeInvStatus
 * for the scanned codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.Core;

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
            // Returns an empty list when the form has no bill types.
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam("@FBILLFORMID", KDDbType.String, formId))
                .Select(t => Convert.ToString(t["FBILLTYPEID"])).ToList();
        }

        /// <summary>
        /// 单据类型编码所属的单据（表单标识）
        /// </summary>
        public static string GetBillNameByBillTypeNumber(Context ctx, string billTypeNumber)
        {
            // Returns "" when no bill type has this number.
            return DBUtils.ExecuteScalar<string>(ctx, "SELECT FBILLFORMID FROM T_BAS_BILLTYPE WHERE FNUMBER=@FNUMBER", "", new SqlParam("@FNUMBER", KDDbType.String, billTypeNumber));
        }

        /// <summary>
        /// 条码的禁用状态和库存状态（FFORBIDSTATUS、FBARCODEINVSTATUS），条码不存在时为 null
        /// </summary>
        public static DynamicObject GetBarCodeForbidAndInvStatus(Context ctx, string barcode)
        {
            // COALESCE replaces nulls with 'A' and '', so callers get non-null status strings
            // whenever the row exists.
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT COALESCE(FFORBIDSTATUS,'A') FFORBIDSTATUS, COALESCE(FBARCODEINVSTATUS,'') FBARCODEINVSTATUS FROM T_BD_BARCODEMAIN WHERE FBARCODE=@FBARCODE",
                null, null, CommandType.Text, new SqlParam("@FBARCODE", KDDbType.String, barcode)).FirstOrDefault();
        }

        /// <summary>
        /// 生产入库单的领料单（同一生产订单的生产领料单）单号 FBILLNO；没有时为 null
        /// </summary>
        public static DynamicObjectCollection GetPrdPickMtrlBillNo(Context ctx, string prdInstockFid)
        {
            DynamicObjectCollection bills = DBUtils.ExecuteDynamicObject(ctx, @"SELECT DISTINCT P.FBILLNO FROM T_PRD_PICKMTRL P INNER JOIN T_PRD_PICKMTRLDATA D ON D.FID=P.FID
                WHERE D.FMOBILLNO IN (SELECT FMOBILLNO FROM T_PRD_INSTOCKENTRY WHERE FID=@id) ORDER BY P.FBILLNO", null, null, CommandType.Text,
                new SqlParam("@id", KDDbType.Int64, Convert.ToInt64(string.IsNullOrWhiteSpace(prdInstockFid) ? "0" : prdInstockFid)));
            // An empty result is returned as null rather than as an empty collection.
            return bills.Count == 0 ? null : bills;
        }

        /// <summary>
        /// 条码所在的包装条码：条码 → 包装条码（不在包装中的条码不在结果中）
        /// </summary>
        public static Dictionary<string, string> GetPackingBarcode(Context ctx, List<string> barcodes)
        {
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT E.FENTRYBARCODE, P.FPACKAGING FROM T_UN_PACKAGINGENTRY E INNER JOIN T_UN_PACKAGING P ON P.FID=E.FID WHERE E.FENTRYBARCODE IN (SELECT FID FROM TABLE(fn_StrSplit(@codes,',',3)) SS)",
                null, null, CommandType.Text, new SqlParam("@codes", KDDbType.udt_nvarchartable, barcodes.ToArray()))
                .GroupBy(t => Convert.ToString(t["FENTRYBARCODE"])).ToDictionary(g => g.Key, g => Convert.ToString(g.First()["FPACKAGING"]));
        }

        /// <summary>
        /// 条码主档上的批号文本：条码 → 批号
        /// </summary>
        public static Dictionary<string, string> GetBarcodeLotDic(Context ctx, List<string> barcodes)
        {
            // Codes missing from the master are absent from the dictionary, and a null lot becomes
            // "".
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT FBARCODE, COALESCE(FLOT_TEXT,'') FLOT FROM T_BD_BARCODEMAIN WHERE FBARCODE IN (SELECT FID FROM TABLE(fn_StrSplit(@codes,',',3)) SS)",
                null, null, CommandType.Text, new SqlParam("@codes", KDDbType.udt_nvarchartable, barcodes.ToArray()))
                .GroupBy(t => Convert.ToString(t["FBARCODE"])).ToDictionary(g => g.Key, g => Convert.ToString(g.First()["FLOT"]));
        }

        /// <summary>
        /// 设置条码的库存状态（1 在库，2 出库）；清除累计扣减量时 FOUTQTY 归零
        /// </summary>
        public static void UpdateBarCodeInvStatus(Context ctx, List<string> barcodes, string invStatus, bool clearOutQty)
        {
            if (barcodes == null || barcodes.Count == 0) return;
            // invStatus is written as given. clearOutQty adds FOUTQTY=0 to the same statement.
            DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEMAIN SET FBARCODEINVSTATUS=@status" + (clearOutQty ? ", FOUTQTY=0" : "") + " WHERE FBARCODE IN (SELECT FID FROM TABLE(fn_StrSplit(@codes,',',3)) SS)",
                new SqlParam("@status", KDDbType.String, invStatus), new SqlParam("@codes", KDDbType.udt_nvarchartable, barcodes.ToArray()));
        }

        /// <summary>
        /// 盘点明细行确认在库：条码置为在库
        /// </summary>
        /// <param name="rowId">盘点条码明细行内码（记入日志）</param>
        public static void UpdateBarCodeInvStatus(Context ctx, long rowId, string barcode, bool clearOutQty)
        {
            // The status is always "1".
            UpdateBarCodeInvStatus(ctx, new List<string> { barcode }, "1", clearOutQty);
            Kingdee.K3.BD.BarCode.App.Core.UNWLogger.Info(ctx, "UpdateBarCodeInvStatus", string.Format("row {0}: {1} in stock", rowId, barcode));
        }

        /// <summary>
        /// 禁用条码（FFORBIDSTATUS 置为 B）
        /// </summary>
        public static void UpdateBarCodeForbidStatus(Context ctx, List<string> barcodes)
        {
            if (barcodes == null || barcodes.Count == 0) return;
            // Records the current user and the server's local time.
            DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEMAIN SET FFORBIDSTATUS='B', FFORBIDUSERID=@user, FFORBIDDATE=@date WHERE FBARCODE IN (SELECT FID FROM TABLE(fn_StrSplit(@codes,',',3)) SS)",
                new SqlParam("@user", KDDbType.Int64, ctx.UserId), new SqlParam("@date", KDDbType.DateTime, DateTime.Now), new SqlParam("@codes", KDDbType.udt_nvarchartable, barcodes.ToArray()));
        }

        /// <summary>
        /// 盘点明细行确认在库：解除条码的禁用
        /// </summary>
        /// <param name="rowId">盘点条码明细行内码（记入日志）</param>
        public static void UpdateBarCodeForbidStatus(Context ctx, long rowId, string barcode)
        {
            // Reverses the forbid: FFORBIDUSERID goes back to 0 and FFORBIDDATE to NULL.
            DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEMAIN SET FFORBIDSTATUS='A', FFORBIDUSERID=0, FFORBIDDATE=NULL WHERE FBARCODE=@FBARCODE", new SqlParam("@FBARCODE", KDDbType.String, barcode));
            Kingdee.K3.BD.BarCode.App.Core.UNWLogger.Info(ctx, "UpdateBarCodeForbidStatus", string.Format("row {0}: {1} enabled", rowId, barcode));
        }

        /// <summary>
        /// 按条码更新条码主档的仓库、仓位：条码 → { StockId, StockLocId }（只更新给出的项）
        /// </summary>
        public static void UpdateBarCodeStock(Context ctx, Dictionary<string, Dictionary<string, long>> stocks)
        {
            foreach (var item in stocks)
            {
                List<string> sets = new List<string>();
                List<SqlParam> ps = new List<SqlParam> { new SqlParam("@FBARCODE", KDDbType.String, item.Key) };
                // Only the StockId and StockLocId keys are read. A missing key leaves that column
                // unchanged, and a code with neither key runs no statement.
                if (item.Value.TryGetValue("StockId", out long stockId))
                {
                    sets.Add("FSTOCKID=@stock");
                    ps.Add(new SqlParam("@stock", KDDbType.Int64, stockId));
                }
                if (item.Value.TryGetValue("StockLocId", out long locId))
                {
                    sets.Add("FSTOCKLOCID=@loc");
                    ps.Add(new SqlParam("@loc", KDDbType.Int64, locId));
                }
                if (sets.Count > 0) DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEMAIN SET " + string.Join(",", sets) + " WHERE FBARCODE=@FBARCODE", ps);
            }
        }

        /// <summary>
        /// 记下用户在扫描界面上次的选择：条码规则、源单、生成单据及其单据类型
        /// </summary>
        public static void SaveDefaultToDB(Context ctx, long userId, string formId, long ruleId, string srcFormId, string tgtFormId, string tgtBillType)
        {
            List<SqlParam> ps = new List<SqlParam> { new SqlParam("@FUSERID", KDDbType.Int64, userId), new SqlParam("@FFORMID", KDDbType.String, formId),
                new SqlParam("@FBARCODERULEID", KDDbType.Int64, ruleId), new SqlParam("@FSOURCEBILLID", KDDbType.String, srcFormId ?? ""),
                new SqlParam("@FCREATEDBILLID", KDDbType.String, tgtFormId ?? ""), new SqlParam("@FCREATEDBILLTYPE", KDDbType.String, tgtBillType ?? "") };
            // Delete followed by insert keeps at most one row per user and form. Both statements
            // share the same parameter list, with null ids stored as "".
            DBUtils.Execute(ctx, "DELETE FROM T_BD_BARCODESCANDEFAULT WHERE FUSERID=@FUSERID AND FFORMID=@FFORMID", ps);
            DBUtils.Execute(ctx, @"INSERT INTO T_BD_BARCODESCANDEFAULT (FUSERID, FFORMID, FBARCODERULEID, FSOURCEBILLID, FCREATEDBILLID, FCREATEDBILLTYPE)
                VALUES (@FUSERID, @FFORMID, @FBARCODERULEID, @FSOURCEBILLID, @FCREATEDBILLID, @FCREATEDBILLTYPE)", ps);
        }

        /// <summary>
        /// 用户在扫描界面上次的选择（FBarCodeRuleID、FSOURCEBILLID、FCREATEDBILLID、FCREATEDBILLTYPE），没有时为空
        /// </summary>
        public static Dictionary<string, string> GetDefaultFromDB(Context ctx, long userId, string formId)
        {
            DynamicObject row = DBUtils.ExecuteDynamicObject(ctx, "SELECT * FROM T_BD_BARCODESCANDEFAULT WHERE FUSERID=@FUSERID AND FFORMID=@FFORMID", null, null, CommandType.Text,
                new SqlParam("@FUSERID", KDDbType.Int64, userId), new SqlParam("@FFORMID", KDDbType.String, formId)).FirstOrDefault();
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (row == null) return values;
            // The rule id is returned under the mixed-case key FBarCodeRuleID. The other three
            // keys keep their column names.
            values["FBarCodeRuleID"] = Convert.ToString(row["FBARCODERULEID"]);
            foreach (string key in new[] { "FSOURCEBILLID", "FCREATEDBILLID", "FCREATEDBILLTYPE" }) values[key] = Convert.ToString(row[key]);
            return values;
        }

        /// <summary>
        /// 由扫描汇总生成目标单：每个汇总行一行单据体，目标字段取同一条码属性的汇总字段（FSum + 条码属性字段标识去掉 F），
        /// 匹配了源单的行记下来源（FSrcBillId、FSrcEntryId、FSrcBillNo）；单据状态按“审核 / 保存”为 C / A，否则暂存 Z；
        /// 汇总行的条码按目标单的库存类型回写库存状态（入库 1，出库 2）。返回每张单据的提示、内码（billid）与编号（billno）
        /// </summary>
        /// <param name="isFromPda">PDA 端生成（桌面扫描为 false，生成方式相同）</param>
        public static List<Dictionary<string, string>> CreateNewBillBySource(Context ctx, string tgtFormId, string tgtBillType, string srcFormId, string srcBillId,
            long ruleId, long scanId, BusinessInfo scanInfo, DynamicObjectCollection sumRows, Dictionary<int, Dictionary<string, decimal>> rowCodeQtys,
            Dictionary<int, Dictionary<string, string>> rowCodeSerials, bool isFromPda, bool isSave, bool isAudit)
        {
            BusinessInfo info = MetaDataServiceHelper.Load(ctx, tgtFormId).BusinessInfo;
            Dictionary<string, string> items = BarCodeBillServiceHelper.BarCodeFieldKeys(ctx, tgtFormId);
            // The first EntryEntity receives the rows. The bill object itself uses the type of
            // entity 0.
            Entity entry = info.Entrys.OfType<EntryEntity>().First();
            DynamicObject bill = new DynamicObject(info.Entrys[0].DynamicObjectType);
            bill["Id"] = 0L;
            BarCodeBillServiceHelper.Set(ctx, info, bill, "FBillTypeID", tgtBillType);
            if (info.MainOrgField != null) BarCodeBillServiceHelper.SetValue(ctx, bill, info.MainOrgField, ctx.CurrentOrganizationInfo.ID);
            // isAudit takes precedence over isSave. Neither flag set gives Z.
            BarCodeBillServiceHelper.Set(ctx, info, bill, "FDocumentStatus", isAudit ? "C" : isSave ? "A" : "Z");
            string srcBillNo = null;
            // The source bill number is read only when a source id is given and the source form
            // differs from the target. The bill is loaded by its primary key field.
            if (!string.IsNullOrWhiteSpace(srcBillId) && srcFormId != tgtFormId)
            {
                BusinessInfo src = MetaDataServiceHelper.Load(ctx, srcFormId).BusinessInfo;
                DynamicObject srcBill = BusinessDataServiceHelper.Load(ctx, srcFormId, null, OQLFilter.CreateHeadEntityFilter(src.Entrys[0].EntryPkFieldName + "=" + Convert.ToInt64(srcBillId))).FirstOrDefault();
                srcBillNo = srcBill == null || src.GetBillNoField() == null ? null : Convert.ToString(srcBill[src.GetBillNoField().PropertyName]);
            }
            DynamicObjectCollection rows = (DynamicObjectCollection)bill[entry.EntryName];
            foreach (DynamicObject sum in sumRows)
            {
                DynamicObject row = new DynamicObject(entry.DynamicObjectType);
                row["Id"] = 0L;
                // Detail fields are filled on every row. Head fields are filled only while rows is
                // still empty, that is, from the first summary row.
                foreach (Field field in info.GetFieldList().Where(f => items.ContainsKey(f.Key) && (f.Entity == entry || rows.Count == 0 && f.Entity is HeadEntity)))
                {
                    // The summary field name is "FSum" plus the property key without its first
                    // character. Example: key "FLot" gives "FSumLot". A missing summary field
                    // leaves the target field unset.
                    Field sumField = scanInfo.GetField("FSum" + items[field.Key].Substring(1));
                    if (sumField == null) continue;
                    // A lot passes its text, base data passes its _Id, and any other field passes
                    // its raw value.
                    object value = sumField is LotField lot ? sum[lot.TextPropertyName] : sumField is BaseDataField ? sum[sumField.PropertyName + "_Id"] : sum[sumField.PropertyName];
                    BarCodeBillServiceHelper.SetValue(ctx, field.Entity == entry ? row : bill, field, value);
                }
                // The source link is written only for rows matched to a source entry (nonzero
                // SUMBILLENTRYID) and only when a source bill number was found.
                if (Convert.ToInt64(sum["SUMBILLENTRYID"]) != 0 && srcBillNo != null)
                {
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FSrcBillId", sum["SUMBILLID"]);
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FSrcEntryId", sum["SUMBILLENTRYID"]);
                    BarCodeBillServiceHelper.Set(ctx, info, row, "FSrcBillNo", srcBillNo);
                }
                rows.Add(row);
            }
            BusinessDataServiceHelper.Save(ctx, info, bill);
            // The bill number is read from the bill object after Save.
            string billNo = info.GetBillNoField() == null ? "" : Convert.ToString(bill[info.GetBillNoField().PropertyName]);
            if (BarCodeConst.KEY2INVTYPE.TryGetValue(tgtFormId, out string invType) && (invType == "1" || invType == "2"))
            {
                // Only targets mapped to "1" or "2" in KEY2INVTYPE update the status. The codes
                // are deduplicated across all rows of rowCodeQtys, and FOUTQTY is left unchanged.
                UpdateBarCodeInvStatus(ctx, rowCodeQtys.Values.SelectMany(p => p.Keys).Distinct().ToList(), invType, false);
            }
            string message = string.Format(ResManager.LoadKDString("生成单据【{0}】成功，共{1}行。", "7c2e9a4d1b6f4e83", "APP_ISVPAAC2016062210550"), billNo, rows.Count);
            // The result always holds one dictionary, for the single bill built here.
            return new List<Dictionary<string, string>> { new Dictionary<string, string> { { "message", message }, { "billid", Convert.ToString(bill["Id"]) }, { "billno", billNo } } };
        }
    }
}

/*
 * Provides static database and metadata helpers for the barcode module. All template lookups share
 * one path: GetValidNoteTemplatesByBillId reads a form's non-forbidden templates as dropdown
 * items. The organisation, assistant-data and customer policy variants narrow that list to the
 * templates named in the policy. Other members read rules and their field mappings, check outbound
 * scans and FIFO dates against the barcode master, advance the master's id sequence and hash text.
 * One builds a BarCodeSysParamsModel by copying parameter fields by property name, with a
 * bill-specific row taking precedence over the header.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 条码公共服务
    /// </summary>
    public static class BarCodeCommonServiceHelper
    {
        /// <summary>
        /// 条码系统参数表单标识
        /// </summary>
        public const string BarCodeParameterFormId = "BD_BarCodeParameter";

        /// <summary>
        /// 获取单据有效（未禁用）的套打模板，作为下拉列表项
        /// </summary>
        public static List<EnumItem> GetValidNoteTemplatesByBillId(Context ctx, string formId)
        {
            // FFORBIDSTATUS 'A' keeps non-forbidden templates, and ordering by FID fixes the
            // dropdown order.
            string sql = "SELECT FID, FNAME FROM T_META_NOTETEMPLATE WHERE FFORMID=@FFORMID AND FFORBIDSTATUS='A' ORDER BY FID";
            // FID serves as both EnumId and Value, and the caption uses the user's locale; policy
            // filtering later compares against Value.
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam("@FFORMID", KDDbType.String, formId))
                .Select(t => new EnumItem { EnumId = Convert.ToString(t["FID"]), Value = Convert.ToString(t["FID"]), Caption = new LocaleValue(Convert.ToString(t["FNAME"]), ctx.UserLocale.LCID) })
                .ToList();
        }

        /// <summary>
        /// 获取子系统（如 BARCODE）有效的套打模板，作为下拉列表项
        /// </summary>
        public static List<EnumItem> GetValidNoteTemplatesBySubSys(Context ctx, string subSystemId)
        {
            // Same projection as the form lookup, but matched on subsystem instead of form.
            string sql = "SELECT FID, FNAME FROM T_META_NOTETEMPLATE WHERE FSUBSYSID=@FSUBSYSID AND FFORBIDSTATUS='A' ORDER BY FID";
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam("@FSUBSYSID", KDDbType.String, subSystemId))
                .Select(t => new EnumItem { EnumId = Convert.ToString(t["FID"]), Value = Convert.ToString(t["FID"]), Caption = new LocaleValue(Convert.ToString(t["FNAME"]), ctx.UserLocale.LCID) })
                .ToList();
        }

        /// <summary>
        /// 修复条码主档的内码序列：取号前保证新内码大于主档已有的最大内码
        /// </summary>
        public static void RepairBarCodeSeq(Context ctx)
        {
            // COALESCE makes an empty table yield 100, so the sequence is still compared against a
            // floor.
            long max = DBUtils.ExecuteScalar<long>(ctx, "SELECT COALESCE(MAX(FID), 100) FROM T_BD_BARCODEMAIN", 100L);
            IDBService service = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            // Drawing one id reads where the sequence stands; that id is consumed and not used
            // further.
            long next = service.GetSequenceInt64(ctx, "T_BD_BARCODEMAIN", 1)[0];
            // If the sequence lags, drawing max - next more ids moves it past the maximum. With
            // max 500 and next 480, 20 ids (481–500) are drawn, so the next draw returns 501.
            if (next < max) service.GetSequenceInt64(ctx, "T_BD_BARCODEMAIN", (int)(max - next));
        }

        /// <summary>
        /// 单据名称只能选择设置了条码属性的单据
        /// </summary>
        /// <summary>
        /// 组织策略（BD_BarCodeTemplateOrgPolicy）中当前组织的标签模板；无策略时为空
        /// </summary>
        public static List<EnumItem> GetValidNoteTemplatesByBillId_Org(Context ctx, string formId)
        {
            // Policy header rows are matched on the current organisation's id.
            return GetPolicyTemplates(ctx, formId, "FBARCODEMODEL", "T_BD_TEMPLORGPOLICYENTRY", "T_BD_TEMPLATEORGPOLICY", "FORGID",
                new SqlParam("@key", KDDbType.Int64, ctx.CurrentOrganizationInfo.ID));
        }

        /// <summary>
        /// 用户策略下的标签模板：未另设此策略时即单据的全部有效模板
        /// </summary>
        public static List<EnumItem> GetValidNoteTemplatesByBillId_User(Context ctx, string formId) { return GetValidNoteTemplatesByBillId(ctx, formId); }

        /// <summary>
        /// 组织策略中当前组织的自定义打印模板（FBarCodeModelDefine）；无策略时为空
        /// </summary>
        public static List<EnumItem> GetValidNoteTemplatesByBillIdDefine_Org(Context ctx, string formId)
        {
            // Same organisation policy, but reads the custom-template column instead of
            // FBARCODEMODEL.
            return GetPolicyTemplates(ctx, formId, "FBARCODEMODELDEFINE", "T_BD_TEMPLORGPOLICYENTRY", "T_BD_TEMPLATEORGPOLICY", "FORGID",
                new SqlParam("@key", KDDbType.Int64, ctx.CurrentOrganizationInfo.ID));
        }

        /// <summary>
        /// 辅助资料策略（BD_BarCodeTemplateAssisPolicy）中该辅助资料的标签模板；无策略时为空
        /// </summary>
        public static List<EnumItem> GetValidNoteTemplatesByBillId_Assist(Context ctx, string formId, string assistId)
        {
            // A null assistant id is sent as an empty string, so it matches only policy headers
            // whose FASSISTANT is empty.
            return GetPolicyTemplates(ctx, formId, "FBARCODEMODEL", "T_BD_TEMPLASSISPOLICYENTRY", "T_BD_TEMPLATEASSISPOLICY", "FASSISTANT",
                new SqlParam("@key", KDDbType.String, assistId ?? ""));
        }

        /// <summary>
        /// 客户策略（BD_BarCodeTemplateCustPolicy）中该客户的有效标签模板
        /// </summary>
        public static List<EnumItem> GetValidNoteTemplatesByBillId_Customer(Context ctx, string formId, long custId)
        {
            // Customer policy headers are matched on the customer id.
            return GetPolicyTemplates(ctx, formId, "FBARCODEMODEL", "T_BD_TEMPLCUSTPOLICYENTRY", "T_BD_TEMPLATECUSTPOLICY", "FCUSTOMER",
                new SqlParam("@key", KDDbType.Int64, custId));
        }

        /// <summary>
        /// 策略表头键值下分录所列模板中单据的有效模板
        /// </summary>
        private static List<EnumItem> GetPolicyTemplates(Context ctx, string formId, string column, string entryTable, string headTable, string keyColumn, SqlParam key)
        {
            // Column and table names come from the callers' fixed strings, and only the key is a
            // parameter; entry rows are read in FSEQ order.
            string sql = string.Format("SELECT E.{0} FROM {1} E INNER JOIN {2} H ON H.FID=E.FID WHERE H.{3}=@key ORDER BY E.FSEQ", column, entryTable, headTable, keyColumn);
            // Template ids are compared as text, matching the FID text stored in EnumItem.Value.
            var templates = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, key).Select(t => Convert.ToString(t[column])).ToList();
            // The result follows the base list's FID order, not the policy's FSEQ order. A policy
            // id that is no longer a valid template for the form is dropped, and a missing policy
            // yields an empty list.
            return GetValidNoteTemplatesByBillId(ctx, formId).Where(t => templates.Contains(t.Value)).ToList();
        }

        /// <summary>
        /// 条码规则中条码项对应到源单的字段：条码字段 → 源单字段（基础资料子属性为 "字段^子字段"）
        /// </summary>
        public static Dictionary<string, string> GetBarCodeItemFieldDic(Context ctx, string formId, long ruleId)
        {
            // Joins rule entries to their barcode items and to each item's field mapping for this
            // form. Items with an empty mapped field are skipped, and rule FSEQ order decides
            // which mapping comes first.
            string sql = @"SELECT T.FBARCODEFIELDKEY, E.FFIELDKEY FROM T_BD_BARCODERULEENTRY R
                INNER JOIN T_BD_BARCODEITEM T ON T.FID=R.FBARCODEPROPERTYID
                INNER JOIN T_BD_BARCODEITEMENTRY E ON E.FID=T.FID AND E.FBILLFORMID=@formId
                WHERE R.FID=@ruleId AND E.FFIELDKEY<>'' ORDER BY R.FSEQ";
            // Keys compare case-insensitively, so "FLOT" and "FLot" are one entry.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@formId", KDDbType.String, formId), new SqlParam("@ruleId", KDDbType.Int64, ruleId)))
            {
                string key = Convert.ToString(row["FBARCODEFIELDKEY"]);
                // Only the first row per key is kept, which is the mapping from the earliest rule
                // entry; later duplicates are ignored.
                if (!map.ContainsKey(key)) map[key] = Convert.ToString(row["FFIELDKEY"]);
            }
            return map;
        }

        /// <summary>
        /// 字段取值规则：其编码 → 内码（其条码项的字段对应并入条码规则的）
        /// </summary>
        public static Dictionary<string, long> GetFieldRules(Context ctx, long fieldRuleId)
        {
            // Only the rule whose FID equals the id becomes an entry, so an unknown id gives an
            // empty dictionary.
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT FID, FNUMBER FROM T_BD_BARCODERULE WHERE FID=@id", null, null, CommandType.Text,
                new SqlParam("@id", KDDbType.Int64, fieldRuleId)).ToDictionary(r => Convert.ToString(r["FNUMBER"]), r => Convert.ToInt64(r["FID"]));
        }

        /// <summary>
        /// 源单默认的条码规则：适用该单据的第一个规则（0 为无）
        /// </summary>
        public static long GetDefRuleIdbyFormId(Context ctx, string formId)
        {
            // The lowest FID among the rule-to-bill rows for this form is taken as the form's
            // default.
            return DBUtils.ExecuteScalar<long>(ctx, "SELECT MIN(FID) FROM T_BD_BARCODERULETOBILL WHERE FBILLID=@formId", 0L, new SqlParam("@formId", KDDbType.String, formId));
        }

        /// <summary>
        /// 默认的包装条码规则（0 为无）
        /// </summary>
        public static long GetDefaultPackageRule(Context ctx)
        {
            // When several rules are flagged as the default packaging rule, the lowest FID wins.
            return DBUtils.ExecuteScalar<long>(ctx, "SELECT MIN(FID) FROM T_BD_BARCODERULE WHERE FISDEFAULTPACKRULE=1", 0L);
        }

        /// <summary>
        /// 即时库存行作为条码打印的源单数据包
        /// </summary>
        public static DynamicObject[] GetInventoryDatas(Context ctx, DynamicObject[] inventoryRows)
        {
            // Rows are returned unchanged as the same array instance.
            return inventoryRows;
        }

        /// <summary>
        /// Replaces the field's filter so its lookup offers only forms that appear as FBILLFORMID
        /// in some barcode item entry.
        /// </summary>
        public static void GetBarCodeBillFilter(Context ctx, BaseDataField field)
        {
            field.Filter = "FID IN (SELECT FBILLFORMID FROM T_BD_BARCODEITEMENTRY)";
        }

        /// <summary>
        /// 按内码加载单据（含分录）
        /// </summary>
        public static IEnumerable<DynamicObject> LoadBillData(Context ctx, string formId, long id)
        {
            // The key name comes from the form's first entity, the header, and is compared with
            // the id inside the filter text.
            string pk = MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo.Entrys[0].EntryPkFieldName;
            return BusinessDataServiceHelper.Load(ctx, formId, null, OQLFilter.CreateHeadEntityFilter(string.Format("{0}={1}", pk, id)));
        }

        /// <summary>
        /// 按内码取条码规则（含规则内容与适用单据）
        /// </summary>
        public static DynamicObject[] GetBarCodeRuleById(Context ctx, long ruleId)
        {
            // Loads through the BD_BarCodeRule form, so rule entries and applicable bills come
            // back with the header.
            return BusinessDataServiceHelper.Load(ctx, "BD_BarCodeRule", null, OQLFilter.CreateHeadEntityFilter("FID=" + ruleId));
        }

        /// <summary>
        /// 条码能否出库扫描：出库类单据（BarCodeConst.KEY2INVTYPE 为 2）不能再扫已出库（库存状态 2）的条码
        /// </summary>
        public static bool IsCanOutScan(Context ctx, string barcode, string formId)
        {
            // A null form, an unlisted form, or an inbound or transfer form returns true without a
            // query; only outbound forms such as SAL_OUTSTOCK reach the database.
            if (!BarCodeConst.KEY2INVTYPE.TryGetValue(formId ?? "", out string invType) || invType != "2") return true;
            // Only status "2" blocks the scan; any other status passes, and so does a barcode
            // missing from the master, which reads the empty default.
            return DBUtils.ExecuteScalar<string>(ctx, "SELECT FBARCODEINVSTATUS FROM T_BD_BARCODEMAIN WHERE FBARCODE=@FBARCODE", "",
                new SqlParam("@FBARCODE", KDDbType.String, barcode)) != "2";
        }

        /// <summary>
        /// 先进先出：物料在仓库中处于该库存状态的其他条码里最早的收货日期，没有时为空
        /// </summary>
        public static string GetBillDateByMaterial(Context ctx, string materialNo, string stockNo, string barcode, string invStatus)
        {
            // The scanned barcode is excluded so it does not count against itself. Material and
            // stock are matched by number through their own tables.
            string sql = @"SELECT MIN(B.FBILLDATE) FBILLDATE FROM T_BD_BARCODEMAIN B INNER JOIN T_BD_MATERIAL M ON B.FMATERIALID=M.FMATERIALID
                INNER JOIN T_BD_STOCK S ON B.FSTOCKID=S.FSTOCKID WHERE M.FNUMBER=@MATERIAL AND S.FNUMBER=@STOCK AND B.FBARCODEINVSTATUS=@STATUS AND B.FBARCODE<>@FBARCODE";
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam("@MATERIAL", KDDbType.String, materialNo),
                new SqlParam("@STOCK", KDDbType.String, stockNo), new SqlParam("@STATUS", KDDbType.String, invStatus), new SqlParam("@FBARCODE", KDDbType.String, barcode));
            // An aggregate query returns one row whose value is DBNull when nothing matches; both
            // that case and an empty result give "".
            object date = rows.Count == 0 ? null : rows[0]["FBILLDATE"];
            // The date text uses Convert.ToString's current-culture format.
            return date == null || date is DBNull ? "" : Convert.ToString(date);
        }

        /// <summary>
        /// 弹性域的字段：1 辅助属性（T_BD_FLEXAUXPROPERTY，未禁用的），键为其在弹性域值表上的字段标识（FF + 内码），值为名称
        /// </summary>
        public static Dictionary<string, string> GetFlexValues(Context ctx, int flexType)
        {
            // Only flex type 1 is handled; any other type returns an empty map.
            if (flexType != 1) return new Dictionary<string, string>();
            // Only audited ("C"), non-forbidden properties are included, and a missing name falls
            // back to the number; FID 1001 becomes key "FF1001".
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT FID, COALESCE(FNAME, FNUMBER) FNAME FROM T_BD_FLEXAUXPROPERTY WHERE FDOCUMENTSTATUS='C' AND FFORBIDDERID=0 ORDER BY FID")
                .ToDictionary(row => "FF" + row["FID"], row => Convert.ToString(row["FNAME"]));
        }

        /// <summary>
        /// 文本的 MD5（UTF-8，32 位小写十六进制）
        /// </summary>
        public static string GetMD5(Context ctx, string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // Null text is hashed as empty; MD5's 16 bytes become two hex digits each, always
                // 32 characters.
                return string.Concat(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text ?? "")).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// 获取组织的条码系统参数：单据参数分录中该单据的行优先，其余取表头
        /// </summary>
        public static BarCodeSysParamsModel GetBarCodeBillSystemParameters(Context ctx, long orgId, string formId)
        {
            // Loads the organisation's BD_BarCodeParameter object, which holds both header fields
            // and the per-bill rows.
            DynamicObject parameter = SystemParameterServiceHelper.Load(ctx, orgId, 0, BarCodeParameterFormId);
            // A null or empty formId never matches a row, so every property then falls back to the
            // header value.
            DynamicObject billParameter = ((DynamicObjectCollection)parameter["BillParameterEntity"])
                .FirstOrDefault(row => !string.IsNullOrEmpty(formId) && Convert.ToString(row["BillName_Id"]) == formId);
            BarCodeSysParamsModel model = new BarCodeSysParamsModel();
            foreach (var property in typeof(BarCodeSysParamsModel).GetProperties())
            {
                // For each property, the bill row's value is used unless it is null; otherwise the
                // header field with the same name is read.
                object value = billParameter?[property.Name] ?? parameter[property.Name];
                // Bool properties treat null as false, and string properties receive
                // Convert.ToString, so a null FFIFO becomes "".
                property.SetValue(model, property.PropertyType == typeof(bool) ? (object)Convert.ToBoolean(value ?? false) : Convert.ToString(value));
            }
            return model;
        }
    }
}

/*
 * Turns scanned barcode strings back into barcode master records, and for packing scans into JSON
 * items that describe boxes and their contents. ExplainBatchBarCode first looks each code up in
 * the BD_BarCodeMainFile master. When the code is not there, it hands the code to ExplainByRules,
 * which tries rules in turn, uses Split to cut the code into per-property texts and uses SetText
 * to turn each text into the matching master field. PackingBarcodeExplain checks T_UN_PACKAGING
 * first and falls back to ExplainBatchBarCode only for codes that are not boxes. GetAuxPrefixs is
 * a separate lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Newtonsoft.Json.Linq;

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
            // Rows are read in FSEQ order and stored by key assignment, so when one aux property
            // id appears on several rows, the prefix from the highest FSEQ row is the one kept.
            string sql = "SELECT FAUXPROPERTYID, FPREFIX FROM T_UN_AUXPREFIXSETTINGENTRY WHERE FPREFIX IS NOT NULL AND FPREFIX <> '' ORDER BY FSEQ";
            Dictionary<string, string> prefixs = new Dictionary<string, string>();
            foreach (var row in DBUtils.ExecuteDynamicObject(ctx, sql))
            {
                prefixs[Convert.ToString(row["FAUXPROPERTYID"])] = Convert.ToString(row["FPREFIX"]);
            }
            return prefixs;
        }

        /// <summary>
        /// 批量解析条码：条码主档中有的取主档行的内容；没有的按条码规则（指定的规则，否则按级次逐个已审核未禁用的规则）
        /// 把条码逆向拆回各条码属性的值。结果为条码主档的数据包（属性同主档字段：MaterialId、Qty、Lot、StockId、BarCodeRule…）；
        /// 解析不了时抛出 BarCodeExplainException
        /// </summary>
        public static List<DynamicObject> ExplainBatchBarCode(BarcodeExplainArgs args)
        {
            Context ctx = args.Context;
            // The metadata is loaded once per call. ExplainByRules uses its first entity type to
            // build unsaved master objects and uses its fields to resolve the split keys.
            BusinessInfo info = MetaDataServiceHelper.Load(ctx, "BD_BarCodeMainFile").BusinessInfo;
            List<DynamicObject> results = new List<DynamicObject>();
            // When Barcodes is null, the single Barcode is treated as a one-item list. An empty
            // Barcodes list gives an empty result and no exception.
            foreach (string barcode in args.Barcodes ?? new List<string> { args.Barcode })
            {
                // Quotes are doubled so the code can sit inside the OQL string literal. Only the
                // first matching master row is used.
                DynamicObject main = BusinessDataServiceHelper.Load(ctx, "BD_BarCodeMainFile", null,
                    OQLFilter.CreateHeadEntityFilter(string.Format("FBARCODE='{0}'", barcode.Replace("'", "''")))).FirstOrDefault();
                if (main == null)
                {
                    // A registered master row takes priority. Rule parsing runs only for codes not
                    // found there, and what it returns is a new object that has not been saved.
                    main = ExplainByRules(ctx, info, barcode, args.BarcodeRule);
                }
                if (main == null)
                {
                    // A single code that cannot be resolved aborts the whole batch, and the
                    // results gathered for earlier codes are lost with the exception.
                    throw new BarCodeExplainException(string.Format(ResManager.LoadKDString("条码【{0}】在条码主档中不存在，也不符合条码规则！", "5d0e8b7a3c1f4a62", "APP_ISVPAAC2016062210550"), barcode));
                }
                // Results keep the input order, one entry per code, and duplicate codes give
                // duplicate entries.
                results.Add(main);
            }
            return results;
        }

        /// <summary>
        /// 装箱扫描的解析：包装条码（T_UN_PACKAGING）先给出 {type: packagebarcode, value}，IsDetail 非 0 时再列出箱中的子条码，
        /// 否则给出箱本身；其余条码按 ExplainBatchBarCode 解析。每项 {type, value, barcodeQty, materialNumber, isPackageBarCode}
        /// </summary>
        public static JArray PackingBarcodeExplain(BarcodeExplainArgs args)
        {
            Context ctx = args.Context;
            JArray result = new JArray();
            foreach (string barcode in args.Barcodes ?? new List<string> { args.Barcode })
            {
                DynamicObject package = DBUtils.ExecuteDynamicObject(ctx, "SELECT FID, FSUMQTY FROM T_UN_PACKAGING WHERE FPACKAGING=@code", null, null, System.Data.CommandType.Text,
                    new SqlParam("@code", KDDbType.String, barcode)).FirstOrDefault();
                if (package == null)
                {
                    // A code that is not a box is explained on its own, so a code that cannot be
                    // explained throws here and the remaining codes are not processed. A null Qty
                    // is reported as 0.
                    DynamicObject main = ExplainBatchBarCode(new BarcodeExplainArgs { Context = ctx, Barcode = barcode, BarcodeRule = args.BarcodeRule }).First();
                    result.Add(PackingItem("barcode", barcode, Convert.ToDecimal(main["Qty"] ?? 0m), Convert.ToString((main["MaterialId"] as DynamicObject)?["Number"]), false));
                    continue;
                }
                // For a box, the packagebarcode marker item always comes first. It is followed by
                // either one summary item or one item per child.
                result.Add(new JObject { ["type"] = "packagebarcode", ["value"] = barcode });
                if (args.IsDetail == 0)
                {
                    // With IsDetail 0, the box itself is reported with its stored FSUMQTY, an
                    // empty material number and isPackageBarCode "1".
                    result.Add(PackingItem("barcode", barcode, Convert.ToDecimal(package["FSUMQTY"] ?? 0m), "", true));
                    continue;
                }
                // The correlated COUNT marks children that are themselves boxes. Such boxes are
                // flagged "1" but not expanded. The LEFT JOIN leaves the material number empty
                // when FITEMID matches no material, and children come in FSEQ order.
                string sql = @"SELECT E.FENTRYBARCODE, E.FQTY, M.FNUMBER, (SELECT COUNT(1) FROM T_UN_PACKAGING C WHERE C.FPACKAGING=E.FENTRYBARCODE) FISPACKAGE
                    FROM T_UN_PACKAGINGENTRY E LEFT JOIN T_BD_MATERIAL M ON M.FMATERIALID=E.FITEMID WHERE E.FID=@id ORDER BY E.FSEQ";
                foreach (DynamicObject child in DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text, new SqlParam("@id", KDDbType.Int64, package["FID"])))
                {
                    result.Add(PackingItem("barcode", Convert.ToString(child["FENTRYBARCODE"]), Convert.ToDecimal(child["FQTY"] ?? 0m), Convert.ToString(child["FNUMBER"]), Convert.ToInt32(child["FISPACKAGE"]) > 0));
                }
            }
            return result;
        }

        private static JObject PackingItem(string type, string barcode, decimal qty, string materialNumber, bool isPackage)
        {
            // isPackageBarCode is written as the string "1" or "0", not as a JSON boolean.
            return new JObject { ["type"] = type, ["value"] = barcode, ["barcodeQty"] = qty, ["materialNumber"] = materialNumber, ["isPackageBarCode"] = isPackage ? "1" : "0" };
        }

        /// <summary>
        /// Tries rules in ascending Level, then Id, and the first rule whose Split succeeds wins,
        /// so this order settles codes that several rules could fit. The result holds the barcode,
        /// the rule object and its Id, plus every split value whose key resolves to a master field;
        /// keys that resolve to no field are dropped. Returns null when no rule fits.
        /// </summary>
        private static DynamicObject ExplainByRules(Context ctx, BusinessInfo info, string barcode, long ruleId)
        {
            // A positive ruleId loads only that rule, whatever its status. Otherwise every audited
            // (C), non-forbidden (A) rule is a candidate.
            string filter = ruleId > 0 ? "FID=" + ruleId : "FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A'";
            foreach (DynamicObject rule in BusinessDataServiceHelper.Load(ctx, "BD_BarCodeRule", null, OQLFilter.CreateHeadEntityFilter(filter))
                .OrderBy(r => Convert.ToInt32(r["Level"])).ThenBy(r => Convert.ToInt64(r["Id"])))
            {
                Dictionary<string, string> values = Split(rule, barcode);
                if (values == null) continue;
                DynamicObject result = new DynamicObject(info.Entrys[0].DynamicObjectType);
                result["BarCode"] = barcode;
                result["BarCodeRule"] = rule;
                result["BarCodeRule_Id"] = rule["Id"];
                foreach (var value in values)
                {
                    Field field = info.GetField(value.Key);
                    if (field != null) SetText(ctx, result, field, value.Value);
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// 按规则中参与编码的内容依次拆分条码（生成的逆过程）：常量须一致，有分隔符的取到分隔符，定长的取长度，末项取余下；
        /// 返回条码属性字段标识 → 去掉补位后的文本，不符合规则时为 null
        /// </summary>
        private static Dictionary<string, string> Split(DynamicObject rule, string barcode)
        {
            // Rules flagged IsRuleCode end each code with "<rule number>". That suffix must match
            // exactly and is removed before splitting. For other rules the suffix is "", and
            // EndsWith("") is true for any code.
            string suffix = Convert.ToBoolean(rule["IsRuleCode"]) ? "<" + Convert.ToString(rule["Number"]) + ">" : "";
            if (!barcode.EndsWith(suffix, StringComparison.Ordinal)) return null;
            string code = barcode.Substring(0, barcode.Length - suffix.Length);
            List<DynamicObject> items = ((DynamicObjectCollection)rule["BD_BARCODERULEENTRY"])
                .Where(p => Convert.ToBoolean(p["CodeItem"]) && p["BarCodePropertyId"] is DynamicObject).OrderBy(p => Convert.ToInt32(p["Seq"])).ToList();
            if (items.Count == 0) return null;
            // SubAnalytic chooses the separator column: SeperatorStr when set, otherwise
            // Seperator.
            bool analytic = Convert.ToBoolean(rule["SubAnalytic"]);
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int pos = 0;
            for (int j = 0; j < items.Count; j++)
            {
                DynamicObject item = items[j], property = (DynamicObject)item["BarCodePropertyId"];
                string type = Convert.ToString(property["Type"]).ToUpperInvariant();
                string separator = Convert.ToString(item[analytic ? "SeperatorStr" : "Seperator"]);
                int length = Convert.ToInt32(item["Length"] ?? 0);
                string text;
                if (type == "REGCHAR")
                {
                    string format = item["Format"] is DynamicObject f ? Convert.ToString(f["FormatValue"]) : "";
                    // A constant item is rebuilt with the same formatting and padding used when
                    // codes are created. It must appear verbatim at pos, it consumes characters
                    // and it contributes no value.
                    text = BarCodeCreateServiceHelper.Pad(BarCodeCreateServiceHelper.TextFormat(format, Convert.ToString(item["ProjectValue"])), item);
                    if (string.CompareOrdinal(code, pos, text, 0, text.Length) != 0) return null;
                }
                else if (separator != "")
                {
                    // A separated item runs up to the next occurrence of its separator, so the
                    // value itself cannot contain that separator. Example: code "A01-B2" with
                    // separator "-" at pos 0 gives end 3 and text "A01", then pos 4 after the
                    // separator.
                    int end = code.IndexOf(separator, pos, StringComparison.Ordinal);
                    if (end < 0) return null;
                    text = code.Substring(pos, end - pos);
                }
                else if (length > 0 && j < items.Count - 1)
                {
                    if (pos + length > code.Length) return null;
                    text = code.Substring(pos, length);
                }
                else if (j == items.Count - 1)
                {
                    text = code.Substring(pos);
                }
                else
                {
                    // A non-last item with neither a separator nor a length cannot be delimited,
                    // so the rule is rejected.
                    return null;
                }
                pos += text.Length;
                // This is where the separator must directly follow constant and fixed-length
                // items. With an empty separator the zero-length compare always passes.
                if (string.CompareOrdinal(code, pos, separator, 0, separator.Length) != 0) return null;
                pos += separator.Length;
                // The key is BarCodeFieldKey up to its first '^'. The dictionary ignores case, so
                // a later item with the same key overwrites an earlier one.
                if (type != "REGCHAR") values[Convert.ToString(property["BarCodeFieldKey"]).Split('^')[0]] = Unpad(text, item);
            }
            // Every character must be consumed. Example: items of length 3 and then a last item,
            // applied to "ABC123", give "ABC" and "123" with pos 6, which equals the length, so
            // the rule is accepted; any leftover text rejects it.
            return pos == code.Length ? values : null;
        }

        /// <summary>去掉生成时补的补位字符</summary>
        private static string Unpad(string text, DynamicObject item)
        {
            string addChar = Convert.ToString(item["AddChar"]);
            // Only the first character of AddChar is used as the pad character.
            if (string.IsNullOrEmpty(addChar)) return text;
            // AlignType "L" means padding was added on the right, so trailing pad characters are
            // trimmed; any other value trims leading ones. Example: "00042" with pad "0" and right
            // alignment gives "42", and "0000" becomes "".
            return StringUtils.EqualsIgnoreCase(Convert.ToString(item["AlignType"]), "L") ? text.TrimEnd(addChar[0]) : text.TrimStart(addChar[0]);
        }

        /// <summary>主档字段取拆出的文本：基础资料按编码取，数量、日期按类型转换</summary>
        private static void SetText(Context ctx, DynamicObject result, Field field, string text)
        {
            if (field is LotField lot)
            {
                // A lot keeps only its text. No lot record is looked up.
                result[lot.TextPropertyName] = text;
                return;
            }
            if (field is BaseDataField baseField)
            {
                // Base data is matched by exact FNUMBER. When none is found, the object is null
                // and its _Id is 0.
                DynamicObject data = BusinessDataServiceHelper.Load(ctx, baseField.LookUpObject.FormId, null,
                    OQLFilter.CreateHeadEntityFilter(string.Format("FNUMBER='{0}'", text.Replace("'", "''")))).FirstOrDefault();
                result[field.PropertyName] = data;
                result[field.PropertyName + "_Id"] = data == null ? 0L : data["Id"];
                return;
            }
            if (field is DecimalField)
            {
                // Parsed with the invariant culture and NumberStyles.Any. Unparseable text becomes
                // 0.
                result[field.PropertyName] = decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal qty) ? qty : 0m;
                return;
            }
            if (field is DateTimeField)
            {
                // Parsed with the current culture. Unparseable text becomes null.
                result[field.PropertyName] = DateTime.TryParse(text, out DateTime date) ? (object)date : null;
                return;
            }
            result[field.PropertyName] = text;
        }
    }
}

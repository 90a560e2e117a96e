using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 按条码规则生成条码的服务
    /// </summary>
    public static class BarCodeCreateServiceHelper
    {
        private static readonly Random random = new Random();

        /// <summary>取自单据行的条码属性类型（值按条码属性的字段标识取行上的同名属性）</summary>
        private static readonly string[] rowTypes = { "BILLTEXT", "CONST", "DATETIME", "NUMBER", "SEQ", "BASEDATA", "ASSISTANTDATA", "BASEDATAITEM", "OTHER" };

        /// <summary>流水号类型 → T_BD_BARCODEFLOWNUM.FTYPE 及其计数周期的日期格式</summary>
        private static readonly Dictionary<string, string[]> flowTypes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "FLOWYEAR", new[] { "YEAR", "yyyy" } }, { "FLOWMONTH", new[] { "MONTH", "yyyyMM" } },
            { "FLOWDATE", new[] { "DAY", "yyyyMMdd" } }, { "FLOWNO", new[] { "LOWNO", "" } }
        };

        /// <summary>
        /// 按条码规则为条码打印的源单明细行生成条码（来源单据为打印单本身）
        /// </summary>
        public static BarCodeCreateResult BarCodeCreateByRule(Context ctx, BusinessInfo info, long ruleId, ExtendedDataEntity[] rows)
        {
            return BarCodeCreateByRule(ctx, info, ruleId, rows, info.GetForm().Id);
        }

        /// <summary>
        /// 按条码规则为条码打印单（BD_BarCodePrint）的明细行生成条码，如库位条码
        /// </summary>
        public static BarCodeCreateResult BarCodeCreateByRule(Context ctx, long ruleId, ExtendedDataEntity[] rows)
        {
            return BarCodeCreateByRule(ctx, MetaDataServiceHelper.Load(ctx, "BD_BarCodePrint").BusinessInfo, ruleId, rows);
        }

        /// <summary>
        /// 称重打印：一次称重每行生成一个条码，数量为行上称得的净重；行上要装箱（装箱数 1）时，
        /// 未装箱的条码（barcodeList）与新条码按行的包装规则装成一箱，箱码在前、新条码为其明细
        /// </summary>
        public static BarCodeCreateResult BarCodeCreateByRule(Context ctx, BusinessInfo info, long ruleId, ExtendedDataEntity[] rows, string formId,
            Dictionary<string, decimal> barcodeList, bool isWeighing)
        {
            // In weighing mode each row is cloned with one code holding the whole net weight, so
            // the caller's rows stay unchanged.
            ExtendedDataEntity[] weighed = !isWeighing ? rows : rows.Select(row =>
            {
                DynamicObject copy = (DynamicObject)OrmUtils.Clone(row.DataEntity, false, false);
                copy["CreateNumber"] = 1;
                copy["MinPackCount"] = copy["Qty"];
                return new ExtendedDataEntity(copy, row.DataEntityIndex, row.RowIndex);
            }).ToArray();
            BarCodeCreateResult result = BarCodeCreateByRule(ctx, info, ruleId, weighed, formId);
            // Boxing runs only for weighing with an unpacked list and a successful first pass.
            for (int i = 0; isWeighing && barcodeList != null && result.AllDataRight && i < rows.Length; i++)
            {
                if (ToInt(Value(info, rows[i].DataEntity, "FCreateBoxNumber")) < 1) continue;
                // Codes from the first pass are stored under the "" key until boxed.
                List<string> codes = result.BoxContrastNumbers[i].Value[""];
                // Each boxed row gets its own copy of the unpacked list plus its new codes.
                // barcodeList itself is never changed.
                Dictionary<string, decimal> children = new Dictionary<string, decimal>(barcodeList);
                codes.ForEach(code => children[code] = result.CodeQtyDic[code]);
                BarCodeCreateResult box = CreatePackageBarCode(ctx, info, rows[i], formId, children);
                if (!box.AllDataRight) return box;
                string boxCode = box.BoxContrastNumbers[0].Value[""][0];
                // The row's entry is re-keyed from "" to the box code, with the row's codes as its
                // children.
                result.BoxContrastNumbers[i] = new KeyValuePair<int, Dictionary<string, List<string>>>(i, new Dictionary<string, List<string>> { { boxCode, codes } });
                result.CodeQtyDic[boxCode] = box.CodeQtyDic[boxCode];
                result.BarCodeCorrespondings[i].Value.AddRange(box.BarCodeCorrespondings[0].Value);
                result.FieldCodes[i].Value[boxCode] = box.FieldCodes[0].Value[boxCode];
            }
            return result;
        }

        /// <summary>
        /// 为一组条码生成一个箱码：按行的箱码规则（没有时为默认包装规则）生成，箱中数量为各条码数量之和，
        /// 子条码记到该箱下（T_BD_BARCODEMAIN.FPACKAGEBARCODE）；结果中只有箱码一行
        /// </summary>
        public static BarCodeCreateResult CreatePackageBarCode(Context ctx, BusinessInfo info, ExtendedDataEntity row, string formId, Dictionary<string, decimal> children)
        {
            DynamicObject box = (DynamicObject)OrmUtils.Clone(row.DataEntity, false, true);
            // The row's box rule is used if set. Otherwise the default package rule applies.
            long ruleId = Value(info, box, "FBARCODEBOXRULEToBill") is DynamicObject rule ? Convert.ToInt64(rule["Id"]) : BarCodeCommonServiceHelper.GetDefaultPackageRule(ctx);
            decimal qty = children.Values.Sum();
            box["CreateNumber"] = 1;
            box["Qty"] = qty;
            box["MinPackCount"] = qty;
            BarCodeCreateResult result = BarCodeCreateByRule(ctx, info, ruleId, new[] { new ExtendedDataEntity(box, 0, 0) }, formId);
            if (!result.AllDataRight) return result;
            string boxCode = result.BoxContrastNumbers[0].Value[""][0];
            // Child quantities are added to the result so callers can show the box contents.
            foreach (var child in children) result.CodeQtyDic[child.Key] = child.Value;
            DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEMAIN SET FPACKAGEBARCODE=@box WHERE FBARCODE IN (SELECT FID FROM TABLE(fn_StrSplit(@codes,',',3)) SS)",
                new List<SqlParam> { new SqlParam("@box", KDDbType.String, boxCode), new SqlParam("@codes", KDDbType.udt_nvarchartable, children.Keys.ToArray()) });
            return result;
        }

        /// <summary>
        /// 按条码规则为条码打印的源单明细行生成条码：每行按最小包装数生成“生成数量”个条码（末箱为余数），
        /// 条码由规则中参与编码的内容依次拼接（同规则表单的样例），流水号按计数表续号并回写，新条码写入条码主档
        /// </summary>
        /// <param name="formId">源单表单标识</param>
        public static BarCodeCreateResult BarCodeCreateByRule(Context ctx, BusinessInfo info, long ruleId, ExtendedDataEntity[] rows, string formId)
        {
            BarCodeCreateResult result = new BarCodeCreateResult();
            // A rule id of 0 is never loaded and fails as "rule does not exist".
            DynamicObject rule = ruleId == 0 ? null : BusinessDataServiceHelper.Load(ctx, "BD_BarCodeRule", null, OQLFilter.CreateHeadEntityFilter("FID=" + ruleId)).FirstOrDefault();
            if (rule == null)
            {
                return Fail(result, ResManager.LoadKDString("条码规则不存在，请先选择条码规则！", "3f1c0b6e2d7a4c51", "APP_ISVPAAC2016062210550"));
            }
            // Only items that take part in coding and have a barcode property are used, in Seq
            // order.
            List<DynamicObject> items = ((DynamicObjectCollection)rule["BD_BARCODERULEENTRY"])
                .Where(p => Convert.ToBoolean(p["CodeItem"]) && p["BarCodePropertyId"] is DynamicObject).OrderBy(p => Convert.ToInt32(p["Seq"])).ToList();
            if (items.Count == 0)
            {
                return Fail(result, string.Format(ResManager.LoadKDString("条码规则【{0}】没有参与编码的规则内容！", "8a2d4e6f1b3c4d75", "APP_ISVPAAC2016062210550"), rule["Number"]));
            }
            // All rows are checked before any code or counter is produced, so one bad row fails
            // the whole call.
            for (int i = 0; i < rows.Length; i++)
            {
                if (ToInt(Value(info, rows[i].DataEntity, "FCreateNumber")) <= 0)
                {
                    return Fail(result, string.Format(ResManager.LoadKDString("第{0}行没有生成数量，不能生成条码！", "c5e7a9b1d3f54e86", "APP_ISVPAAC2016062210550"), i + 1));
                }
            }

            bool analytic = Convert.ToBoolean(rule["SubAnalytic"]);
            bool securityCode = Convert.ToBoolean(rule["CreateSecurityCode"]);
            // When set, "<rule number>" is appended after the last separator.
            string ruleSuffix = Convert.ToBoolean(rule["IsRuleCode"]) ? "<" + Convert.ToString(rule["Number"]) + ">" : "";
            DateTime now = TimeServiceHelper.GetUserDateTime(ctx);
            Dictionary<string, int?> counters = new Dictionary<string, int?>();
            List<object[]> created = new List<object[]>();
            for (int i = 0; i < rows.Length; i++)
            {
                DynamicObject row = rows[i].DataEntity;
                int count = ToInt(Value(info, row, "FCreateNumber"));
                decimal qty = ToDecimal(Value(info, row, "FQty")), minPack = ToDecimal(Value(info, row, "FMinPackCount"));
                // This is the remainder for the last code. Example: qty 25, min pack 10, count 3
                // gives rest 5, so the codes hold 10, 10 and 5.
                decimal rest = qty - minPack * (count - 1);
                List<string> codes = new List<string>();
                Dictionary<string, string> securitys = new Dictionary<string, string>();
                Dictionary<string, Dictionary<string, string>> fieldCodes = new Dictionary<string, Dictionary<string, string>>();
                List<BarCodeCorrespondingValue> correspondings = new List<BarCodeCorrespondingValue>();
                for (int n = 0; n < count; n++)
                {
                    // If the remainder is 0 or negative, the last code keeps the full min pack.
                    // Example: qty 20, count 3 gives 10, 10, 10.
                    decimal codeQty = n == count - 1 && rest > 0 ? rest : minPack;
                    BarCodeCorrespondingValue corresponding = new BarCodeCorrespondingValue { RandomCode = "", FlowNo = "", ShortFlowNo = "", GuidCode = Guid.NewGuid().ToString() };
                    Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string code = BuildCode(ctx, info, rule, items, row, codeQty, now, analytic, counters, corresponding, fields) + ruleSuffix;
                    CarryRowValues(info, rule, row, fields);
                    corresponding.BarCode = code;
                    codes.Add(code);
                    // If the same code text is built twice, its quantities are added together.
                    result.CodeQtyDic[code] = (result.CodeQtyDic.TryGetValue(code, out decimal summed) ? summed : 0m) + codeQty;
                    fieldCodes[code] = fields;
                    correspondings.Add(corresponding);
                    if (securityCode)
                    {
                        securitys[code] = RandomText(12, true);
                    }
                    created.Add(new object[] { code, row, codeQty });
                }
                result.BoxContrastNumbers.Add(new KeyValuePair<int, Dictionary<string, List<string>>>(i, new Dictionary<string, List<string>> { { "", codes } }));
                result.CodeNumbers.Add(new KeyValuePair<int, string[]>(i, codes.ToArray()));
                result.SecurityCodes.Add(new KeyValuePair<int, Dictionary<string, string>>(i, securitys));
                result.FieldCodes.Add(new KeyValuePair<int, Dictionary<string, Dictionary<string, string>>>(i, fieldCodes));
                result.BarCodeCorrespondings.Add(new KeyValuePair<int, List<BarCodeCorrespondingValue>>(i, correspondings));
            }
            // Counters are written back only after every row is built, so a failure before this
            // point leaves the counter table unchanged.
            SaveCounters(ctx, ruleId, counters);
            SaveBarCodes(ctx, info, ruleId, created, result);
            result.AllDataRight = true;
            return result;
        }

        /// <summary>
        /// 由单据生成条码打印的源单明细行：单据体中最小包装数大于 0 的每行一行（物料、数量取条码项目“物料”“数量”对应的字段，
        /// 最小包装数、中箱数、大箱数取行上的 MinPackCount、FCenterBoxQty、FBigBoxQty），生成数量为数量按最小包装数分的个数
        /// </summary>
        public static ExtendedDataEntity[] BarCodeCreatePrintByRule(Context ctx, BarCodeCreateArgs args, List<DynamicObject> bills)
        {
            BusinessInfo print = MetaDataServiceHelper.Load(ctx, "BD_BarCodePrint").BusinessInfo;
            BusinessInfo source = MetaDataServiceHelper.Load(ctx, args.BillFormId).BusinessInfo;
            Dictionary<string, string> items = BarCodeBillServiceHelper.BarCodeFieldKeys(ctx, args.BillFormId);
            // The source field tied to barcode item FMaterialId is used; without a mapping,
            // FMaterialId itself.
            Field material = source.GetField(items.FirstOrDefault(i => StringUtils.EqualsIgnoreCase(i.Value, "FMaterialId")).Key ?? "FMaterialId");
            Field qty = source.GetField(items.FirstOrDefault(i => StringUtils.EqualsIgnoreCase(i.Value, "FQty")).Key ?? "FQty");
            List<ExtendedDataEntity> rows = new List<ExtendedDataEntity>();
            foreach (DynamicObject bill in bills)
            {
                foreach (DynamicObject entry in (DynamicObjectCollection)bill[material.Entity.EntryName])
                {
                    decimal minPack = ToDecimal(entry["MinPackCount"]), total = ToDecimal(entry[qty.PropertyName]);
                    // Rows without a positive min pack or quantity produce no print row. This also
                    // avoids dividing by zero.
                    if (minPack <= 0 || total <= 0) continue;
                    DynamicObject row = new DynamicObject(print.GetEntity("FEntityToBill").DynamicObjectType);
                    BarCodeBillServiceHelper.Set(ctx, print, row, "FMaterialId", entry[material.PropertyName + "_Id"]);
                    BarCodeBillServiceHelper.Set(ctx, print, row, "FQty", total);
                    BarCodeBillServiceHelper.Set(ctx, print, row, "FMinPackCount", minPack);
                    // Example: quantity 25 with min pack 10 gives 3 codes.
                    BarCodeBillServiceHelper.Set(ctx, print, row, "FCreateNumber", (int)Math.Ceiling(total / minPack));
                    BarCodeBillServiceHelper.Set(ctx, print, row, "FCenterBoxQty", ToDecimal(entry["FCenterBoxQty"]));
                    BarCodeBillServiceHelper.Set(ctx, print, row, "FBigBoxQty", ToDecimal(entry["FBigBoxQty"]));
                    BarCodeBillServiceHelper.Set(ctx, print, row, "FBILLCODE", source.GetBillNoField() == null ? "" : Convert.ToString(bill[source.GetBillNoField().PropertyName]));
                    BarCodeBillServiceHelper.Set(ctx, print, row, "FBILLSEQ", Convert.ToString(entry["Seq"]));
                    row["FBillTypeId"] = Convert.ToString(bill["BillTypeID_Id"]);
                    // Data and row indexes both equal the position in the output.
                    rows.Add(new ExtendedDataEntity(row, rows.Count, rows.Count));
                }
            }
            return rows.ToArray();
        }

        /// <summary>
        /// 按三层规则生成条码：第 1 层按行的最小包装数生成；有第 2 层规则时每“中箱数”个条码装一中箱，有第 3 层规则时每“大箱数”个
        /// 中箱（无中箱时为条码）装一大箱；各层条码记来源渠道、单据类型与该层标签模板，箱中条码记所在包装
        /// </summary>
        public static BarCodeCreateResult BarCodeCreateByRule(Context ctx, BarCodeCreateArgs args, ExtendedDataEntity[] rows)
        {
            BusinessInfo print = MetaDataServiceHelper.Load(ctx, "BD_BarCodePrint").BusinessInfo;
            BarCodeCreateResult result = BarCodeCreateByRule(ctx, print, args.BarCodeRuleId1st, rows, args.BillFormId);
            if (!result.AllDataRight) return result;
            for (int i = 0; i < rows.Length; i++)
            {
                DynamicObject row = rows[i].DataEntity;
                string[] codes = result.CodeNumbers.First(c => c.Key == i).Value;
                Mark(ctx, args, codes, args.BarCodeTemplate1st, row);
                // Distinct is needed because a repeated code would make ToDictionary throw.
                Dictionary<string, decimal> level = codes.Distinct().ToDictionary(c => c, c => result.CodeQtyDic[c]);
                foreach (var box in new[] { Tuple.Create(args.BarCodeRuleId2nd, "FCenterBoxQty", args.BarCodeTemplate2nd), Tuple.Create(args.BarCodeRuleId3rd, "FBigBoxQty", args.BarCodeTemplate3rd) })
                {
                    // The box size is truncated to an integer. A missing rule or a size of 0 or
                    // less skips that layer.
                    int size = (int)ToDecimal(Value(print, row, box.Item2));
                    if (box.Item1 == 0 || size <= 0) continue;
                    Dictionary<string, decimal> boxes = new Dictionary<string, decimal>();
                    // Codes are chunked in order. Example: 10 codes with size 4 give boxes of 4, 4
                    // and 2.
                    foreach (var chunk in level.Select((c, n) => new { c, n }).GroupBy(x => x.n / size, x => x.c))
                    {
                        Dictionary<string, decimal> children = chunk.ToDictionary(c => c.Key, c => c.Value);
                        // Each box is built from a clone, so the source row keeps its quantities
                        // for the next layer.
                        DynamicObject boxRow = (DynamicObject)OrmUtils.Clone(row, false, true);
                        BarCodeBillServiceHelper.Set(ctx, print, boxRow, "FQty", children.Values.Sum());
                        BarCodeBillServiceHelper.Set(ctx, print, boxRow, "FMinPackCount", children.Values.Sum());
                        BarCodeBillServiceHelper.Set(ctx, print, boxRow, "FCreateNumber", 1);
                        BarCodeCreateResult created = BarCodeCreateByRule(ctx, print, box.Item1, new[] { new ExtendedDataEntity(boxRow, 0, 0) }, args.BillFormId);
                        if (!created.AllDataRight) return created;
                        string code = created.CodeNumbers[0].Value[0];
                        Mark(ctx, args, new[] { code }, box.Item3, row);
                        Pack(ctx, code, children);
                        boxes[code] = children.Values.Sum();
                    }
                    // The next layer packs these boxes. If layer 2 was skipped, layer 3 packs the
                    // layer-1 codes directly.
                    level = boxes;
                }
            }
            return result;
        }

        /// <summary>条码记来源渠道、来源单据类型与标签模板</summary>
        private static void Mark(Context ctx, BarCodeCreateArgs args, string[] codes, string template, DynamicObject row)
        {
            DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEMAIN SET FSRCCHANNEL=@channel, FBILLTYPE=@type, FBARCODEMODEL=@template WHERE FBARCODE IN (SELECT FID FROM TABLE(fn_StrSplit(@codes,',',3)) SS)",
                new SqlParam("@channel", KDDbType.String, args.SourceChannel), new SqlParam("@type", KDDbType.String, Convert.ToString(row["FBillTypeId"])),
                new SqlParam("@template", KDDbType.String, template ?? ""), new SqlParam("@codes", KDDbType.udt_nvarchartable, codes));
        }

        /// <summary>建包装单：箱码下的子条码，合计数量，子条码记所在包装</summary>
        internal static void Pack(Context ctx, string box, Dictionary<string, decimal> children)
        {
            List<string> ids = new List<string>();
            List<DataTable> tables = new List<DataTable> { new DataTable(), new DataTable() };
            tables[0].Columns.Add("FPACKAGING");
            tables[1].Columns.Add("FID", typeof(int));
            tables[1].Columns.Add("FENTRYID", typeof(int));
            tables[1].Columns.Add("FBARCODE");
            BarCodeBoxUpArgs boxUp = new BarCodeBoxUpArgs { PackageBarCode = box, ListChilds = children.Keys.ToList(), ListChildsQty = children.Values.ToList() };
            DBUtils.Execute(ctx, BarCodePackingServiceHelper.GetPackInfoSQL(ctx, new List<BarCodeBoxUpArgs> { boxUp }, ref ids, ref tables).ToString());
            // The first id returned by GetPackInfoSQL is taken as the packaging record to total.
            DBUtils.Execute(ctx, "UPDATE T_UN_PACKAGING SET FSUMQTY=@qty, FENTRYCOUNT=@count WHERE FID=@id", new SqlParam("@qty", KDDbType.String, children.Values.Sum()),
                new SqlParam("@count", KDDbType.Int32, children.Count), new SqlParam("@id", KDDbType.Int64, Convert.ToInt64(ids[0])));
            DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEMAIN SET FPACKAGEBARCODE=@box WHERE FBARCODE IN (SELECT FID FROM TABLE(fn_StrSplit(@codes,',',3)) SS)",
                new SqlParam("@box", KDDbType.String, box), new SqlParam("@codes", KDDbType.udt_nvarchartable, children.Keys.ToArray()));
        }

        /// <summary>
        /// 条码带出的源单行内容：规则中取自单据行的条码项（参与编码与否），按条码明细中对应字段（字段标识 + "ToBar"）的属性名带出
        /// </summary>
        private static void CarryRowValues(BusinessInfo info, DynamicObject rule, DynamicObject row, Dictionary<string, string> fields)
        {
            foreach (DynamicObject item in (DynamicObjectCollection)rule["BD_BARCODERULEENTRY"])
            {
                // Only item types read from the bill row are carried, whether or not they take
                // part in coding.
                if (!(item["BarCodePropertyId"] is DynamicObject property) || Array.IndexOf(rowTypes, Convert.ToString(property["Type"]).ToUpperInvariant()) < 0) continue;
                string key = Convert.ToString(property["BarCodeFieldKey"]);
                Field target = info.GetFieldList().FirstOrDefault(f => StringUtils.EqualsIgnoreCase(f.Key, key + "ToBar"));
                // A value already set while building the code is not overwritten.
                if (target == null || fields.ContainsKey(target.PropertyName)) continue;
                // Base data values carry their Id. Empty values are not carried.
                string value = Convert.ToString(Value(info, row, key) is DynamicObject data ? data["Id"] : Value(info, row, key));
                if (value != "") fields[target.PropertyName] = value;
            }
        }

        private static BarCodeCreateResult Fail(BarCodeCreateResult result, string message)
        {
            result.AllDataRight = false;
            result.ErrInfo = message;
            return result;
        }

        /// <summary>
        /// 拼接一个条码：参与分组的内容先算出，流水号按“周期 + 分组值”计数；每项后接分隔符（分段解析时取解析分隔符）
        /// </summary>
        private static string BuildCode(Context ctx, BusinessInfo info, DynamicObject rule, List<DynamicObject> items, DynamicObject row, decimal qty, DateTime now,
            bool analytic, Dictionary<string, int?> counters, BarCodeCorrespondingValue corresponding, Dictionary<string, string> fields)
        {
            string[] texts = new string[items.Count];
            StringBuilder group = new StringBuilder();
            for (int j = 0; j < items.Count; j++)
            {
                DynamicObject item = items[j], property = (DynamicObject)item["BarCodePropertyId"];
                string type = Convert.ToString(property["Type"]).ToUpperInvariant();
                // Flow numbers are filled in the second pass, after the group text they depend on
                // is known.
                if (flowTypes.ContainsKey(type)) continue;
                texts[j] = ItemText(info, item, type, Convert.ToString(property["BarCodeFieldKey"]), row, qty, now, corresponding);
                if (texts[j] == null) continue;
                // The item is cut first and then padded. Padding applies to the cut text.
                texts[j] = Pad(Split(texts[j], item), item);
                if (type == "RANDOMCODE") corresponding.RandomCode = texts[j];
                if (type == "GUIDCODE") corresponding.GuidCode = texts[j];
                // Random and GUID texts are never grouped. They would give every code its own
                // counter.
                if (Convert.ToBoolean(item["SumItem"]) && type != "RANDOMCODE" && type != "GUIDCODE") group.Append(texts[j]);
                // These generated values are handed back for the barcode detail fields.
                if (Array.IndexOf(new[] { "REGCHAR", "NOWDATE", "DAYOFYEAR", "RANDOMCODE", "GUIDCODE" }, type) >= 0) fields[Convert.ToString(property["BarCodeFieldKey"])] = texts[j];
            }
            StringBuilder code = new StringBuilder();
            for (int j = 0; j < items.Count; j++)
            {
                DynamicObject item = items[j], property = (DynamicObject)item["BarCodePropertyId"];
                if (flowTypes.TryGetValue(Convert.ToString(property["Type"]), out string[] flow))
                {
                    string key = flow[0] + "\u0001" + (flow[1] == "" ? "" : now.ToString(flow[1])) + group;
                    // Each key is read from the database once per call. Later codes and rows keep
                    // counting in memory.
                    if (!counters.ContainsKey(key)) counters[key] = LoadCounter(ctx, Convert.ToInt64(rule["Id"]), key);
                    // A new key starts at StartValue, never below 1. A known key continues from
                    // its stored maximum plus one.
                    int number = counters[key].HasValue ? counters[key].Value + 1 : Math.Max(ToInt(item["StartValue"]), 1);
                    counters[key] = number;
                    texts[j] = Pad(number.ToString(), item);
                    fields[Convert.ToString(property["BarCodeFieldKey"])] = texts[j];
                    // Only the first flow item is recorded as the code's flow number.
                    if (corresponding.ShortFlowNo == "")
                    {
                        corresponding.FlowNo = texts[j];
                        corresponding.ShortFlowNo = number.ToString();
                    }
                }
                if (texts[j] == null) continue;
                // Every item, including the last, is followed by its separator. Analytic rules use
                // the parse separator.
                code.Append(texts[j]).Append(Convert.ToString(item[analytic ? "SeperatorStr" : "Seperator"]));
            }
            return code.ToString();
        }

        /// <summary>
        /// 一项规则内容的文本（不含流水号）；不支持的类型为 null，不参与编码
        /// </summary>
        private static string ItemText(BusinessInfo info, DynamicObject item, string type, string fieldKey, DynamicObject row, decimal qty, DateTime now, BarCodeCorrespondingValue corresponding)
        {
            string format = item["Format"] is DynamicObject f ? Convert.ToString(f["FormatValue"]) : "";
            switch (type)
            {
                case "REGCHAR":
                    return TextFormat(format, Convert.ToString(item["ProjectValue"]));
                case "NOWDATE":
                    return now.ToString(string.IsNullOrWhiteSpace(format) ? "yyyy-MM-dd" : format);
                case "DAYOFYEAR":
                    return now.DayOfYear.ToString();
                case "RANDOMCODE":
                    // An empty or "Numbers" format gives digits only. A length below 1 becomes 1.
                    return RandomText(Math.Max(ToInt(item["Length"]), 1), format == "" || StringUtils.EqualsIgnoreCase(format, "Numbers"));
                case "GUIDCODE":
                    return corresponding.GuidCode;
            }
            if (Array.IndexOf(rowTypes, type) < 0) return null;
            // "FKey^Sub" reads FKey on the row, then Sub on the referenced object.
            string[] keys = fieldKey.Split('^');
            object value = StringUtils.EqualsIgnoreCase(keys[0], "FQty") ? qty : Value(info, row, keys[0]);
            if (value is DynamicObject data)
            {
                // Without a sub key, the object's Number is used, or its Id if Number is null.
                value = keys.Length > 1 ? Value(null, data, keys[1]) : data["Number"] ?? data["Id"];
                value = value is DynamicObject sub ? sub["Number"] ?? sub["Id"] : value;
            }
            // Missing values add nothing to the code.
            if (value == null || value is DBNull) return "";
            if (value is DateTime || (type == "DATETIME" && DateTime.TryParse(Convert.ToString(value), out _)))
            {
                return Convert.ToDateTime(value).ToString(type == "DATETIME" && !string.IsNullOrWhiteSpace(format) ? format : "yyyy-MM-dd");
            }
            if (type == "CONST" && decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal number))
            {
                // "0.00" gives 2 decimals, so 3.14159 becomes "3.14". "1" gives 0 decimals. Any
                // other format keeps up to 10 decimals, with trailing zeros removed.
                int decimals = format.Contains(".") ? format.Length - format.IndexOf('.') - 1 : format == "1" ? 0 : -1;
                return decimals < 0 ? number.ToString("0.##########", CultureInfo.InvariantCulture) : Math.Round(number, decimals).ToString("F" + decimals, CultureInfo.InvariantCulture);
            }
            return TextFormat(format, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// 行上的值：条码属性字段标识（不分大小写）对应的字段属性、同名属性或去掉前缀 F 的属性；批号等取不到对象时取其 _Text
        /// </summary>
        private static object Value(BusinessInfo info, DynamicObject row, string key)
        {
            Field field = info?.GetField(key);
            // Tried in order: the field's property name, the key itself, then the key without a
            // leading F.
            string name = new[] { field?.PropertyName, key, key.StartsWith("F", StringComparison.OrdinalIgnoreCase) ? key.Substring(1) : null }
                .FirstOrDefault(p => p != null && row.DynamicObjectType.Properties.Contains(p));
            if (name == null) return null;
            // When the object is null, the _Text property is used if the row has one.
            return row[name] ?? (row.DynamicObjectType.Properties.Contains(name + "_Text") ? row[name + "_Text"] : null);
        }

        internal static string TextFormat(string format, string value)
        {
            if (StringUtils.EqualsIgnoreCase(format, "AllUpperCase")) return value.ToUpper();
            if (StringUtils.EqualsIgnoreCase(format, "AllLowerCase")) return value.ToLower();
            return value;
        }

        /// <summary>截取起始位到截止位（从 1 起，含截止位）</summary>
        private static string Split(string value, DynamicObject item)
        {
            // Example: "ABCDEF" with start 2 and end 4 gives "BCD". A start and end of 0 keep the
            // whole value, and an end of 0 means up to the end.
            int start = ToInt(item["StartSplit"]), end = ToInt(item["EndSplit"]);
            if (start == 0 && end == 0) return value;
            start = Math.Max(start, 1);
            end = end == 0 ? value.Length : Math.Min(end, value.Length);
            return start > end ? "" : value.Substring(start - 1, end - start + 1);
        }

        /// <summary>不足长度时按对齐方式用补位字符补足：右对齐补在左边，左对齐补在右边</summary>
        internal static string Pad(string value, DynamicObject item)
        {
            string addChar = Convert.ToString(item["AddChar"]);
            int length = ToInt(item["Length"]);
            // Example: "42" with length 5 and pad "0", right aligned, gives "00042". Longer values
            // are never cut.
            if (string.IsNullOrEmpty(addChar) || value.Length >= length) return value;
            return StringUtils.EqualsIgnoreCase(Convert.ToString(item["AlignType"]), "L") ? value.PadRight(length, addChar[0]) : value.PadLeft(length, addChar[0]);
        }

        private static string RandomText(int length, bool digitsOnly)
        {
            const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            // System.Random is not thread-safe, so calls are serialized on the shared instance.
            lock (random)
            {
                return new string(Enumerable.Range(0, length).Select(i => chars[random.Next(digitsOnly ? 10 : chars.Length)]).ToArray());
            }
        }

        /// <summary>计数表中的最大流水号；没有计数时为 null</summary>
        private static int? LoadCounter(Context ctx, long ruleId, string key)
        {
            string[] parts = key.Split('\u0001');
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, "SELECT FNUMMAX FROM T_BD_BARCODEFLOWNUM WHERE FBARCODERULEID=@FBARCODERULEID AND FTYPE=@FTYPE AND FBYVALUE=@FBYVALUE",
                null, null, CommandType.Text, CounterParams(ruleId, parts[0], parts[1], 0).ToArray());
            return rows.Count == 0 ? (int?)null : ToInt(rows[0]["FNUMMAX"]);
        }

        /// <summary>回写用到的流水号计数</summary>
        private static void SaveCounters(Context ctx, long ruleId, Dictionary<string, int?> counters)
        {
            foreach (var counter in counters.Where(p => p.Value.HasValue))
            {
                string[] parts = counter.Key.Split('\u0001');
                List<SqlParam> ps = CounterParams(ruleId, parts[0], parts[1], counter.Value.Value);
                // The update runs first. When it touches no row, the counter is inserted.
                if (DBUtils.Execute(ctx, "UPDATE T_BD_BARCODEFLOWNUM SET FNUMMAX=@FNUMMAX WHERE FBARCODERULEID=@FBARCODERULEID AND FTYPE=@FTYPE AND FBYVALUE=@FBYVALUE", ps) == 0)
                {
                    DBUtils.Execute(ctx, "INSERT INTO T_BD_BARCODEFLOWNUM (FBARCODERULEID, FTYPE, FBYVALUE, FNUMMAX) VALUES (@FBARCODERULEID, @FTYPE, @FBYVALUE, @FNUMMAX)", ps);
                }
            }
        }

        private static List<SqlParam> CounterParams(long ruleId, string type, string byValue, int max)
        {
            return new List<SqlParam> { new SqlParam("@FBARCODERULEID", KDDbType.Int64, ruleId), new SqlParam("@FTYPE", KDDbType.String, type),
                new SqlParam("@FBYVALUE", KDDbType.String, byValue), new SqlParam("@FNUMMAX", KDDbType.Int64, (long)max) };
        }

        /// <summary>
        /// 写入条码主档：已存在的条码记入 ExistedNumbers，不再写入；同一条码只写一次
        /// </summary>
        private static void SaveBarCodes(Context ctx, BusinessInfo info, long ruleId, List<object[]> created, BarCodeCreateResult result)
        {
            string[] codes = created.Select(p => (string)p[0]).Distinct().ToArray();
            if (codes.Length == 0) return;
            result.ExistedNumbers = DBUtils.ExecuteDynamicObject(ctx, "SELECT FBARCODE FROM T_BD_BARCODEMAIN WHERE FBARCODE IN (SELECT FID FROM TABLE(fn_StrSplit(@codes,',',3)) SS)",
                null, null, CommandType.Text, new SqlParam("@codes", KDDbType.udt_nvarchartable, codes)).Select(p => Convert.ToString(p["FBARCODE"])).Distinct().ToList();
            HashSet<string> skip = new HashSet<string>(result.ExistedNumbers);
            // HashSet.Add returns false for codes already stored or already queued, so each code
            // is inserted once.
            List<object[]> rows = created.Where(p => skip.Add((string)p[0])).ToList();
            if (rows.Count == 0) return;
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            long[] ids = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IDBService>().GetSequenceInt64(ctx, "T_BD_BARCODEMAIN", rows.Count);
            // Each INSERT takes up to 200 rows. With 12 parameters per row that is at most 2400
            // parameters.
            for (int start = 0; start < rows.Count; start += 200)
            {
                List<SqlParam> ps = new List<SqlParam>();
                List<string> values = new List<string>();
                for (int i = start; i < Math.Min(start + 200, rows.Count); i++)
                {
                    DynamicObject row = (DynamicObject)rows[i][1];
                    // The material id on the row is preferred. Otherwise the id of the material
                    // object is used, and 0 when there is none.
                    object material = row["MaterialId_Id"] ?? (Value(info, row, "FMaterialId") as DynamicObject)?["Id"];
                    string seq = Convert.ToString(Value(info, row, "FBILLSEQ"));
                    object[] columns = { ids[i], rows[i][0], Convert.ToString(Value(info, row, "FBILLCODE")), string.IsNullOrWhiteSpace(seq) ? null : seq,
                        material == null || Convert.ToString(material) == "" ? 0L : material, result.CodeQtyDic[(string)rows[i][0]], ruleId, ctx.CurrentOrganizationInfo.ID, ctx.UserId, now,
                        IdOf(info, row, "FStockId"), IdOf(info, row, "FSTOCKLOCID") };
                    // Parameter names use the global row index, so they stay unique within a
                    // batch.
                    values.Add("(" + string.Join(",", columns.Select((c, k) => "@p" + i + "_" + k)) + ")");
                    ps.AddRange(columns.Select((c, k) => new SqlParam("@p" + i + "_" + k, KDDbType.String, c)));
                }
                DBUtils.Execute(ctx, "INSERT INTO T_BD_BARCODEMAIN (FID, FBARCODE, FBILLCODE, FBILLSEQ, FMATERIALID, FQTY, FBARCODERULE, FCREATEORGID, FCREATORID, FCREATEDATE, FSTOCKID, FSTOCKLOCID) VALUES " + string.Join(",", values), ps);
            }
        }

        /// <summary>
        /// 行上基础资料（仓库、仓位）的内码，没有为 0
        /// </summary>
        private static long IdOf(BusinessInfo info, DynamicObject row, string key)
        {
            return Value(info, row, key) is DynamicObject data ? Convert.ToInt64(data["Id"]) : 0L;
        }

        private static int ToInt(object value)
        {
            // null, DBNull and "" count as 0. Other values must convert to an integer or this
            // throws.
            return value == null || value is DBNull || Convert.ToString(value) == "" ? 0 : Convert.ToInt32(value);
        }

        private static decimal ToDecimal(object value)
        {
            return value == null || value is DBNull || Convert.ToString(value) == "" ? 0m : Convert.ToDecimal(value);
        }
    }
}

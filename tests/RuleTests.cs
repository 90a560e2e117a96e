/*
 * Covers the barcode rule form and the forms around it: barcode items, serial resets, GS1 parsing,
 * function parse rules, aux-property prefixes and the batch forms of the barcode-material list.
 * NewRule builds a common four-row rule through the form model. Later tests change single cells of
 * it before Save so that one check at a time is hit. AddRow supplies the index of each new entry
 * row. Outcomes are read from the client log, the form model, or queries on the tables a save
 * writes.
 */
using System;
using System.Linq;
using Kingdee.BOS.Core.Engine;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class RuleTests : K3Test
    {
        /// <summary>A new rule: fixed "ab" then "-", the system date then "-", the bill number, a 4-digit serial.</summary>
        private FormView NewRule(string number)
        {
            // ON CONFLICT DO NOTHING lets every test that builds a rule insert barcode item 6201
            // again without failing.
            Sql("INSERT INTO T_BD_BARCODEITEM VALUES (6201,'单据编号','FBILLCODE','Number','C','0','BCI6201','1') ON CONFLICT DO NOTHING");
            var view = Client.Open("BD_BarCodeRule");
            view.Model.SetValue("FNumber", number);
            view.Model.SetValue("FBarCodeType", "MaterialBarCode");
            // Rows 0 to 3 get properties 41, 42, 6201 and 47 in that order. The cell settings
            // below address those row indexes.
            foreach (var prop in new[] { 41, 42, 6201, 47 }) view.Model.SetItemValueByID("FBarCodePropertyId", prop, AddRow(view, "FBarCodeRuleEntity"));
            view.Model.SetValue("FProjectValue", "ab", 0);
            view.Model.SetValue("FSeperator", "-", 0);
            view.Model.SetValue("FSeperator", "-", 1);
            // Only the serial row, row 3, gets a length; it pads the serial to four digits.
            view.Model.SetValue("FLength", 4, 3);
            return view;
        }

        private static int AddRow(FormView view, string entity)
        {
            view.Model.CreateNewEntryRow(entity);
            // Assumes CreateNewEntryRow appends, so the new row is the last one: count minus one.
            return view.Model.GetEntryRowCount(entity) - 1;
        }

        /// <summary>
        /// FFormat holds a base-data object, and its Number is the format code, such as "Normal" or
        /// "yyyy-MM-dd".
        /// </summary>
        private static string Format(FormView view, int row) { return Convert.ToString(((DynamicObject)view.Model.GetValue("FFormat", row))["Number"]); }

        [Fact]
        public void NewRuleOffersTypesDefaultsItsRowsAndShowsTheSampleOnSave()
        {
            var view = NewRule("R6201");
            // The type combo starts with an empty entry before the six barcode types.
            AssertLogged("combo FBarCodeType = [ , MaterialBarCode 物品条码, PackageBarCode 包装条码, SNBarCode 序列号条码, StockBarCode 库位条码, LotBarCode 批号条码, ContainerBarCode 容器条码]");
            Assert.Equal(new[] { "Normal", "yyyy-MM-dd", "Normal" }, Enumerable.Range(0, 3).Select(r => Format(view, r)));
            // Lengths 2 and 10 equal the lengths of "ab" and "yyyy-MM-dd". The bill-number row
            // stays 0 and the serial row holds the 4 set in NewRule.
            Assert.Equal(new object[] { 2, 10, 0, 4 }, Enumerable.Range(0, 4).Select(r => view.Model.GetValue("FLength", r)));
            Assert.Equal("0", view.Model.GetValue("FAddChar", 3));
            // The format lookup on the date row, row 1, is filtered to DateTime formats.
            view.F7("FFormat", 1, null);
            AssertLogged("showform BD_BarCodeFormat list lookup filter=FItemType = 'DateTime'");
            view.Model.SetValue("FIsRuleCode", true);
            view.DoOperation("Save");
            // Sample traced: "ab", "-", the date format, "-", item 6201's name, then serial 1
            // padded to 4 digits with the fill char "0". FIsRuleCode then appends the rule number
            // in angle brackets.
            Assert.Equal("ab-yyyy-MM-dd-单据编号0001<R6201>", view.Model.GetValue("FBarCodeEx"));
            Assert.Equal(4L, Scalar("SELECT COUNT(1) FROM T_BD_BARCODERULEENTRY WHERE FID=" + view.Model.GetPKValue()));
        }

        [Fact]
        public void SaveRefusesWhatTheRuleChecksRefuse()
        {
            // A rule that already holds the default package-rule flag, so the new rule's claim to
            // it is refused further down.
            Sql("INSERT INTO T_BD_BARCODERULE (FID, FNUMBER, FISDEFAULTPACKRULE) VALUES (6210,'R6210',1)");
            var view = NewRule("R6211");
            view.Model.SetValue("FIsAutoFillFlot", true);
            view.DoOperation("Save");
            // Auto-filling the lot needs material-number and lot properties in the rule; the four
            // rows have neither.
            AssertLogged("error: 启用自动填充批号，规则必须包含【物料编码】和【批号】属性字段");
            view.Model.SetValue("FIsAutoFillFlot", false);
            view.Model.SetValue("FStartSplit", 5, 0);
            view.Model.SetValue("FEndSplit", 2, 0);
            view.DoOperation("Save");
            // End position 2 before start 5 is refused. Row numbers in the message count from 1.
            AssertLogged("error: 第【1】行的截取截止位不允许小于截取起始位");
            // Both split positions go back to 0 so that the split check passes before the
            // package-rule checks are reached.
            view.Model.SetValue("FEndSplit", 0, 0);
            view.Model.SetValue("FStartSplit", 0, 0);
            view.Model.SetValue("FBarCodeType", "PackageBarCode");
            view.Model.SetValue("FIsDefaultPackRule", true);
            view.DoOperation("Save");
            AssertLogged("message: 已经存在默认的包装条码规则！");
            // With rule 6210's flag cleared, the duplicate-default check passes. The save then
            // fails on content: a default package rule may hold only fixed text, system date and
            // serial properties.
            Sql("UPDATE T_BD_BARCODERULE SET FISDEFAULTPACKRULE=0 WHERE FID=6210");
            view.DoOperation("Save");
            AssertLogged("message: 默认的包装条码规则只能包含【固定字符】【系统日期】【计数流水号】属性！");
            // None of the four failed saves wrote the rule.
            AssertNotLogged("saved");
            // Deleting row 2, the bill-number property, leaves only allowed properties, and the
            // rule saves with the default flag.
            view.Model.DeleteEntryRow("FBarCodeRuleEntity", 2);
            view.DoOperation("Save");
            Assert.Equal(1L, Scalar("SELECT COUNT(1) FROM T_BD_BARCODERULE WHERE FNUMBER='R6211' AND FISDEFAULTPACKRULE=1"));
        }

        [Fact]
        public void DynamicRulesNeedALevelUniqueForTheirLengthAndSeparatorsApartFromAuxPrefixes()
        {
            // Clears the aux prefixes and leaves "C-" for aux property 301. It also adds aux
            // barcode item 6222 and a dynamic rule of length 18 at level 1 for the new rule to
            // clash with.
            Sql("DELETE FROM T_UN_AUXPREFIXSETTINGENTRY; INSERT INTO T_UN_AUXPREFIXSETTINGENTRY VALUES (6221,6221,1,301,'C-');"
                + "INSERT INTO T_BD_BARCODEITEM VALUES (6222,'辅助属性','FAUXPROPID','BaseData','C','0','BCI6222','1');"
                + "INSERT INTO T_BD_BARCODERULE (FID, FNUMBER, FRULETYPE, FBARCODELENGTH, FLEVEL) VALUES (6220,'R6220','DynamicExp',18,1)");
            var view = NewRule("R6221");
            view.Model.SetValue("FRULETYPE", "DynamicExp");
            view.DoOperation("Save");
            AssertLogged("error: 条码规则类型为动态解析，请设置条码解析优先级！");
            view.Model.SetValue("FLevel", 1);
            // Without the bill-number row the rule's length is 2 + 1 + 10 + 1 + 4 = 18. That
            // matches rule 6220, and level 1 is then refused as a duplicate for that length.
            view.Model.DeleteEntryRow("FBarCodeRuleEntity", 2);
            view.DoOperation("Save");
            AssertLogged("error: 条码规则类型为动态解析，相同条码长度时不允许存在重复的优先级！");
            view.Model.SetValue("FLevel", 2);
            view.DoOperation("Save");
            // Level 2 is accepted, and the saved length is the 18 traced above.
            Assert.Equal(18L, Convert.ToInt64(Scalar("SELECT FBARCODELENGTH FROM T_BD_BARCODERULE WHERE FNUMBER='R6221'")));
            view.Model.SetValue("FSubAnalytic", true);
            view.DoOperation("Save");
            // With sub-parsing on, every row needs its own separator; row 1 (message row 1, model
            // row 0) has none.
            AssertLogged("error: 请设置第【1】行的分隔符");
            view.Model.SetValue("FSeperatorStr", "|", 0);
            view.Model.SetItemValueByID("FBarCodePropertyId", 6222, 1);
            view.Model.SetValue("FSeperatorStr", "-", 1);
            view.DoOperation("Save");
            // Row 1 now holds the aux property with separator "-". That character is contained in
            // prefix "C-", so the save is refused.
            AssertLogged("error: 规则内容中，辅助属性的分隔符不允许与【辅助属性前缀设置】的前缀一致或包含在前缀中");
        }

        [Fact]
        public void ChangingTheTypeOfARuleInUseAsksFirst()
        {
            var view = NewRule("R6231");
            view.DoOperation("Save");
            var id = view.Model.GetPKValue();
            // Points an auto-create barcode setting at the saved rule, so the rule now counts as
            // in use.
            Sql("INSERT INTO T_UN_AUTOCREBARCODESET (FID, FBARCODERULE1ST) VALUES (6231, " + id + ")");
            view = Client.Open("BD_BarCodeRule", id.ToString());
            view.Model.SetValue("FBarCodeType", "PackageBarCode");
            // The new type is held back until the user answers, so the old value is still read
            // here.
            Assert.Equal("MaterialBarCode", view.Model.GetValue("FBarCodeType"));
            AssertLogged("message: 更改条码类型将会影响条码扫描时的相关处理，请确认是否继续？ [YesNo]");
            // Answering Yes applies the pending type change.
            Client.Reply(true);
            Assert.Equal("PackageBarCode", view.Model.GetValue("FBarCodeType"));
        }

        [Fact]
        public void WriteBackBillsComeFromThePropertiesAndTheFieldPickerFillsTheField()
        {
            // Maps item 6201, the bill-number property in NewRule, to PUR_PurchaseOrder. That
            // gives the bill-id button a form to offer.
            Sql("INSERT INTO T_META_OBJECTTYPE VALUES ('PUR_PurchaseOrder'),('STK_InStock') ON CONFLICT DO NOTHING;"
                + "INSERT INTO T_BD_BARCODEITEMENTRY (FENTRYID, FID, FSEQ, FBILLFORMID) VALUES (6241,6201,1,'PUR_PurchaseOrder') ON CONFLICT DO NOTHING");
            var view = NewRule("R6241");
            // The button fills FBillId from the bill forms mapped to the rule's properties, which
            // puts PUR_PurchaseOrder on row 0.
            view.ClickEntryBarItem("TBGETBILLID");
            Assert.Equal("PUR_PurchaseOrder", ((DynamicObject)view.Model.GetValue("FBillId", 0))["Id"]);
            view.F7("FField", 0, null);
            // The field picker gets the row's bill form along with fixed type and field-type
            // values, and an empty current key.
            AssertLogged("showform BarCodeField params={\"BillFormID\":\"PUR_PurchaseOrder\",\"TypeValue\":\"BillText\",\"FieldType\":\"1\",\"FieldKey\":\"\"}");
            var picker = Client.OpenShown();
            // Combo entries pair each field key with its entity-qualified name.
            AssertLogged("combo FField = [ , FBillNo FBillHead.FBillNo, FDocumentStatus FBillHead.FDocumentStatus, FBarCode FPOOrderEntry.FBarCode]");
            picker.Model.SetValue("FField", "FBillNo");
            picker.ClickButton("FBTNOK");
            picker.Close();
            // OK writes the picked field back to three cells: the qualified name to FField and
            // FFieldName, the bare key to FFieldKey.
            Assert.Equal(new object[] { "FBillHead.FBillNo", "FBillNo", "FBillHead.FBillNo" }, new[] { "FField", "FFieldKey", "FFieldName" }.Select(k => view.Model.GetValue(k, 0)));
            // Typed text is rejected and FField keeps the picked value, so the field can only be
            // set through the picker.
            view.Model.SetValue("FField", "typed", 0);
            Assert.Equal("FBillHead.FBillNo", view.Model.GetValue("FField", 0));
            // Opened with no parent rule, OK just closes the picker and logs no error.
            var unbound = Client.Open("BarCodeField");
            unbound.Model.SetValue("FField", "FBillNo");
            unbound.ClickButton("FBTNOK");
            Assert.True(unbound.IsClosed);
            AssertNotLogged("error:");
        }

        [Fact]
        public void BarCodeItemRefusesAFieldMappedElsewhereAndARepeatedBill()
        {
            // Item 6251 already maps the purchase order's FBillNo. The 2052 name row supplies the
            // bill's display name to messages, and the last line deletes it again.
            Sql("INSERT INTO T_META_OBJECTTYPE VALUES ('PUR_PurchaseOrder') ON CONFLICT DO NOTHING; INSERT INTO T_BD_BARCODEITEM (FID, FNAME) VALUES (6251,'采购单号');"
                + "INSERT INTO T_BD_BARCODEITEMENTRY (FENTRYID, FID, FSEQ, FBILLFORMID, FFIELDKEY) VALUES (6252,6251,1,'PUR_PurchaseOrder','FBillNo')");
            Sql("DELETE FROM T_META_OBJECTTYPE_L WHERE FID='PUR_PurchaseOrder'; INSERT INTO T_META_OBJECTTYPE_L VALUES ('PUR_PurchaseOrder',2052,'采购订单')");
            var view = Client.Open("BD_BarCodeItem");
            view.Model.SetValue("FName", "单号");
            view.Model.CreateNewEntryRow("FEntity");
            view.F7("FField", 0, null);
            // The field picker needs a business object on the row first.
            AssertLogged("message: 请先选择业务对象！");
            view.Model.SetItemValueByID("FBILLFORMID", "PUR_PurchaseOrder", 0);
            view.F7("FField", 0, null);
            // Returns FBillNo, which item 6251 already maps. The pick is refused and FFieldKey
            // stays empty.
            Client.Return("{\"billFormID\":\"PUR_PurchaseOrder\",\"field\":\"表头.单据编号\",\"fieldKey\":\"FBillNo\",\"fieldName\":\"表头.单据编号\"}");
            AssertLogged("error: 当前选中字段【表头.单据编号】已经存在条码属性【采购单号】,不允许重复维护");
            Assert.Equal("", Convert.ToString(view.Model.GetValue("FFieldKey", 0)));
            view.F7("FField", 0, null);
            Client.Return("{\"billFormID\":\"PUR_PurchaseOrder\",\"field\":\"表头.备注\",\"fieldKey\":\"FNote\",\"fieldName\":\"表头.备注\"}");
            Assert.Equal("FNote", view.Model.GetValue("FFieldKey", 0));
            // A second row with the same business object is refused on save and named by its
            // 1-based row number.
            view.Model.SetItemValueByID("FBILLFORMID", "PUR_PurchaseOrder", AddRow(view, "FEntity"));
            view.DoOperation("Save");
            AssertLogged("error: 当前条码属性第【2】行存在重复的业务对象【采购订单】，不允许保存");
            view.Model.DeleteEntryRow("FEntity", 1);
            view.DoOperation("Save");
            // FField stores the display text returned by the picker, not the key.
            Assert.Equal("表头.备注", Scalar("SELECT FFIELD FROM T_BD_BARCODEITEMENTRY WHERE FFIELDKEY='FNote'"));
            Sql("DELETE FROM T_META_OBJECTTYPE_L WHERE FID='PUR_PurchaseOrder'");
        }

        [Fact]
        public void ResetFormListsTheSerialCountersOfARule()
        {
            // Rule 6261 has properties 41 and 46, and 6262 has no rows. Rule 6261 gets two DAY
            // counters and one LOWNO counter.
            Sql("INSERT INTO T_BD_BARCODERULE (FID, FNUMBER) VALUES (6261,'R6261'),(6262,'R6262');"
                + "INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID) VALUES (6261,6261,1,41),(6262,6261,2,46);"
                + "INSERT INTO T_BD_BARCODEFLOWNUM VALUES (6261,'DAY','20261210',12),(6261,'DAY','20261209',30),(6261,'LOWNO','',5)");
            var view = Client.Open("UN_ResetCodeFlow");
            view.ClickEntryBarItem("tbLoad");
            // Loading needs a rule.
            AssertLogged("error: 请输入条码规则！");
            view.Model.SetItemValueByID("FRULEID", 6262, -1);
            view.ClickEntryBarItem("tbLoad");
            // Rule 6262 has no serial property, so loading is refused.
            AssertLogged("error: 当前条码规则没有配置流水号！");
            view.Model.SetItemValueByID("FRULEID", 6261, -1);
            view.ClickEntryBarItem("tbLoad");
            // Only the two DAY counters are listed, ascending by key. The LOWNO counter of 5 is
            // not shown.
            Assert.Equal(new[] { "FEntity[0] FKEY=20261209 FNUM=30", "FEntity[1] FKEY=20261210 FNUM=12" }, view.Show("FEntity"));
        }

        [Fact]
        public void GS1ConfigDefaultsTheFormatAndFiltersItsLookup()
        {
            var view = Client.Open("UN_BarAnalyzingRule");
            view.Model.CreateNewEntryRow("FEntity");
            // Choosing property 42 defaults the format to yyyy-MM-dd; switching to 41 resets it to
            // Normal.
            view.Model.SetItemValueByID("FBarCodePropertyId", 42, 0);
            Assert.Equal("yyyy-MM-dd", Format(view, 0));
            view.Model.SetItemValueByID("FBarCodePropertyId", 41, 0);
            Assert.Equal("Normal", Format(view, 0));
            // After 41, the format lookup offers only Text formats.
            view.F7("FFormat", 0, null);
            AssertLogged("showform BD_BarCodeFormat list lookup filter=FItemType = 'Text'");
        }

        [Fact]
        public void FunctionParseRuleBuildsCutScriptsThatItsTestFormRuns()
        {
            var rule = Client.Open("UNW_FunctionParseRule");
            // Row 0 takes split piece 1, skips a 2-char prefix and keeps 3 chars. Row 1 takes
            // piece 2 and drops a 1-char suffix.
            rule.Model.SetValue("FDataSplitChar", "|");
            rule.Model.SetItemValueByID("FQrcodeRuleField", 4, AddRow(rule, "FQrcodeParseRuleEntity"));
            rule.Model.SetValue("FArrayIndex", 1, 0);
            rule.Model.SetValue("FQrcodePrefixLength", 2, 0);
            rule.Model.SetValue("FInterceptLength", 3, 0);
            rule.Model.SetItemValueByID("FQrcodeRuleField", 41, AddRow(rule, "FQrcodeParseRuleEntity"));
            rule.Model.SetValue("FArrayIndex", 2, 1);
            rule.Model.SetValue("FQrcodeSuffixLength", 1, 1);
            // Each row's settings become a script: the prefix as substring(2), the length as
            // substring(0,3), the suffix as substring(0,length()-1).
            Assert.Equal(new object[] { "v.substring(2).substring(0,3)", "v.substring(0,length()-1)" }, new[] { 0, 1 }.Select(r => rule.Model.GetValue("FQrcodeProcessFunction", r)));
            // Field-parse rows: property 4 skips 1 and keeps 4, property 42 skips 5 and keeps the
            // rest (length 0), and property 41 skips 0 and keeps 2. Only 41 is left out of joint
            // parsing.
            foreach (var (prop, prefix, length) in new[] { (4, 1, 4), (42, 5, 0), (41, 0, 2) })
            {
                int row = AddRow(rule, "FFieldParseRuleEntity");
                rule.Model.SetItemValueByID("FFieldField", prop, row);
                rule.Model.SetValue("FFieldPrefixLength", prefix, row);
                rule.Model.SetValue("FFieldInterceptLength", length, row);
                rule.Model.SetValue("FIsAnalyseTogether", prop != 41, row);
                rule.Model.SetValue("FGroupNo", 1, row);
            }
            rule.ClickBarItem("TBTEST");
            var test = Client.OpenShown();
            test.Model.SetValue("FBarcode", "XXM0012345|LOT99Z");
            test.ClickButton("FBTNTEST");
            // Split on "|": piece 1 "XXM0012345" loses "XX" and keeps "M00", and piece 2 "LOT99Z"
            // loses "Z". So the array index counts from 1.
            Assert.Equal(new object[] { "M00", "LOT99" }, new[] { 0, 1 }.Select(r => test.Model.GetValue("FResult", r)));
            test.Model.SetValue("FRadioGroup", "2");
            test.Model.SetValue("FBarcode", "A1234B5678");
            test.ClickCell("FField", 0);
            test.RaiseCustomEvent("FBarcode", "ENTERKEYPRESSED");
            // Field mode on "A1234B5678": row 0 skips "A" and keeps "1234", and row 1 skips five
            // chars and keeps "B5678" to the end. Row 2 is not parsed together, so its result
            // stays null.
            Assert.Equal(new object[] { "1234", "B5678", null }, new[] { 0, 1, 2 }.Select(r => test.Model.GetValue("FResult", r)));
        }

        [Fact]
        public void AuxPrefixSettingLoadsTheAuxPropertiesAndKeepsOneRecordWithAPrefix()
        {
            // Clears existing prefix settings, since only one such record may exist.
            Sql("DELETE FROM T_UN_AUXPREFIXSETTING; INSERT INTO T_BD_FLEXAUXPROPERTY VALUES (6271,'COLOR'),(6272,'SIZE') ON CONFLICT DO NOTHING");
            var view = Client.Open("UN_AuxPrefixSetting");
            // Loading fills one row per aux property, each with an empty prefix.
            view.ClickEntryBarItem("TBGETAUX");
            Assert.Contains("FEntity[0] FAuxPropertyId=COLOR FPrefix=", view.Show("FEntity"));
            view.DoOperation("Save");
            // At least one row must carry a prefix.
            AssertLogged("error: 至少填写一个辅助属性前缀");
            view.Model.SetValue("FPrefix", "C:", 0);
            view.DoOperation("Save");
            AssertLogged("saved UN_AuxPrefixSetting " + view.Model.GetPKValue());
            var other = Client.Open("UN_AuxPrefixSetting");
            other.Model.SetItemValueByID("FAuxPropertyId", 6272, AddRow(other, "FEntity"));
            other.Model.SetValue("FPrefix", "S:", 0);
            other.DoOperation("Save");
            // A second record is refused, and the count query confirms one record remains.
            AssertLogged("error: 仅允许存在一个“辅助属性前缀设置”数据");
            Assert.Equal(1L, Scalar("SELECT COUNT(1) FROM T_UN_AUXPREFIXSETTING"));
        }

        [Fact]
        public void BatchFormsWriteTheGS1RuleAndPickStrategiesOfTheChosenMaterials()
        {
            // Org 6281 has groups G1, its child G1.1 (path under .6281) and G2. Materials 6281 to
            // 6283 sit in those groups in org 6281, and 6284 sits in G1 under org 1. Material 6282
            // already has an attribute row with FISKEYPARTS '1'.
            Sql("INSERT INTO T_ORG_ORGANIZATIONS VALUES (6281); INSERT INTO T_BD_MATERIALGROUP VALUES (6281,'G1','.6281',0),(6282,'G1.1','.6281.6282',6281),(6283,'G2','.6283',0);"
                + "INSERT INTO T_BD_MATERIAL VALUES (6281,'M6281',6281,6281),(6282,'M6282',6281,6282),(6283,'M6283',6281,6283),(6284,'M6284',1,6281);"
                + "INSERT INTO T_UN_MATERIAL_ATTR VALUES (6282,6282,'1',0); INSERT INTO T_UN_BARANALYZINGRULE VALUES (6281,'GS6281'); INSERT INTO T_UN_PICKPLOT VALUES (6281,'FIFO'),(6282,'NEAR')");
            var list = Client.OpenList("UN_BarcodeMaterial");
            list.ClickBarItem("tbSetRule");
            var batch = Client.OpenShown();
            batch.Model.SetValue("FDistributionMode", "2");
            batch.Model.SetItemValueByID("FOrgId", 6281, -1);
            // Distribution mode 2 with group 6281 selects by material group.
            batch.Model.SetItemValueByID("FMaterialGroup", 6281, AddRow(batch, "FEntity"));
            batch.ClickBarItem("TBBUTTONADD");
            // Adding needs a GS1 rule.
            AssertLogged("error: 请选择GS1条码解析规则。");
            batch.Model.SetItemValueByID("FGSRule", 6281, -1);
            batch.ClickBarItem("TBBUTTONADD");
            Assert.True(batch.IsClosed);
            AssertLogged("message: 更新成功，可在条码物料中查看。");
            // Group 6281 takes in material 6281 and, through its child group, 6282. It leaves out
            // 6283 in G2 and 6284 in another org.
            Assert.Equal("6281,6282", Scalar("SELECT string_agg(FMATERIALID::text, ',' ORDER BY FMATERIALID) FROM T_UN_MATERIAL_ATTR WHERE FGSBARCODERULE=6281"));
            // 6282's existing row is updated, and its key-parts flag is kept.
            Assert.Equal("1", Scalar("SELECT FISKEYPARTS FROM T_UN_MATERIAL_ATTR WHERE FMATERIALID=6282"));

            list.ClickBarItem("tbBatchSetPickPlot");
            var picks = Client.OpenShown();
            picks.Model.SetItemValueByID("FOrgId", 6281, -1);
            picks.Model.SetItemValueByID("FPickPlot", 6282, AddRow(picks, "FEntity1"));
            picks.Model.SetItemValueByID("FPickPlot", 6281, AddRow(picks, "FEntity1"));
            // Pick strategies go to every material of org 6281, including G2's 6283. Seq 1 gets
            // 6282 and seq 2 gets 6281, in the order the rows were added.
            picks.ClickBarItem("TBBUTTONADD");
            Assert.Equal("6281:1:6282,6281:2:6281,6282:1:6282,6282:2:6281,6283:1:6282,6283:2:6281",
                Scalar("SELECT string_agg(FMATERIALID || ':' || FSEQ || ':' || FPICKPLOT, ',' ORDER BY FMATERIALID, FSEQ) FROM T_UN_MATERIAL_E WHERE FMATERIALID > 6280"));
        }
    }
}

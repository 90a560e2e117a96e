/*
 * Tests the barcode print bill against purchase orders. SourceTest seeds order PO{id} with its
 * field map and rule R{id}, and each test passes its own id so the per-id rows do not collide.
 * Picked and Generated build the usual bill state. The tests cover generation and write-back,
 * repeats, customer templates, copied and split rows, lots, packing, printing, the pool and the
 * remembered printer.
 */
using System;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Engine;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>Purchase orders and rules that the print and weighing bills take their rows from.</summary>
    public abstract class SourceTest : K3Test, IDisposable
    {
        /// <summary>The order's field map and the default pack rule would make other forms' checks see a second one; a saved print bill gives new ones its source form.</summary>
        public void Dispose()
        {
            // Only the entries of items 4 and 8890 to 8892 that fall in the 88000 to 89999 range
            // are removed, and rule 8870 stops being the default pack rule.
            Sql("DELETE FROM T_BD_BARCODEITEMENTRY WHERE FID IN (4,8890,8891,8892) AND FENTRYID BETWEEN 88000 AND 89999; UPDATE T_BD_BARCODERULE SET FISDEFAULTPACKRULE='0' WHERE FID=8870;"
                + "DELETE FROM T_BD_BARCODEPRINT;"
                + "DELETE FROM T_BAS_SYSPARAMETER WHERE FPARAMETEROBJID='BD_BarCodeParameter' AND FKEY IN ('FAutoCreateBarCode','FAllowScanCreate','FIsPrintNoCanPrint')");
        }

        /// <summary>Purchase order PO{id} with one row of 25 of material M{id}; rule R{id}: "B{id}-" + 4-digit flow number, material, qty, bill no and row no, written back to the order row's FBarCode.</summary>
        protected static void Source(long id, decimal qty = 25)
        {
            // ON CONFLICT DO NOTHING lets several tests share the fixed rows, while the other keys
            // are built from the id, for example entry {0}1 becomes 88011 for id 8801. Only the
            // prefix and the four-digit flow number are code items, so codes look like B8801-0001.
            // T_BD_BARCODERULETOBILL makes generation write the code into the order row's
            // FBarCode.
            Sql(string.Format(@"INSERT INTO T_META_NOTETEMPLATE VALUES ('TPL8','BD_BarCodePrint','物料标签','A') ON CONFLICT DO NOTHING;
INSERT INTO T_META_OBJECTTYPE VALUES ('PUR_PurchaseOrder') ON CONFLICT DO NOTHING;
INSERT INTO T_BD_BARCODEITEM VALUES (8890,'数量','FQty','Other','C','1','BCI8890','1'),(8891,'单据编号','FBILLCODE','BillText','C','1','BCI8891','1'),(8892,'行号','FBILLSEQ','BillText','C','1','BCI8892','1') ON CONFLICT DO NOTHING;
INSERT INTO T_BD_MATERIAL VALUES ({0},'M{0}',1,0,'N{0}');
INSERT INTO T_PUR_POORDER VALUES ({0},'PO{0}','',1,'C');
INSERT INTO T_PUR_POORDERENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FQTY) VALUES ({0}1,{0},1,{0},{1});
INSERT INTO T_BD_BARCODEITEMENTRY VALUES ({0}1,4,1,'PUR_PurchaseOrder','','FMaterialId','物料'),({0}2,8890,1,'PUR_PurchaseOrder','','FQty','数量'),
 ({0}3,8891,1,'PUR_PurchaseOrder','','FBillNo','单据编号'),({0}4,8892,1,'PUR_PurchaseOrder','','POOrderEntryFSEQ','行号');
INSERT INTO T_BD_BARCODERULE (FID, FNUMBER, FBARCODETYPE, FRULETYPE, FWIRTEBACKBARCODESIGN) VALUES ({0},'R{0}','MaterialBarCode','Normal','1');
INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FALIGNTYPE, FADDCHAR, FPROJECTVALUE, FCODEITEM) VALUES
 ({0}1,{0},1,41,0,'R','','B{0}-','1'),({0}2,{0},2,47,4,'R','0','','1'),({0}3,{0},3,4,0,'R','','','0'),({0}4,{0},4,8890,0,'R','','','0'),({0}5,{0},5,8891,0,'R','','','0'),({0}6,{0},6,8892,0,'R','','','0');
INSERT INTO T_BD_BARCODERULETOBILL (FENTRYID, FID, FSEQ, FBILLID, FFIELDKEY) VALUES ({0}1,{0},1,'PUR_PurchaseOrder','FBarCode')", id, qty));
        }
    }

    /// <summary>The barcode print bill (BD_BarCodePrint): source rows from a purchase order, barcodes by rule.</summary>
    public class PrintBillTests : SourceTest
    {
        /// <summary>A print bill with the order's row picked from the order list under rule R{id}.</summary>
        private FormView Picked(long id)
        {
            // Source form and rule are set on the header (row -1). The list opened by the choose
            // button is then answered with "id:entryid", which picks only row {id}1.
            var view = Client.Open("BD_BarCodePrint");
            view.Model.SetItemValueByID("FBillId", "PUR_PurchaseOrder", -1);
            view.Model.SetItemValueByID("FBarCodeRule", id.ToString(), -1);
            view.ClickBarItem("tbChooseBill");
            Client.Return("[\"" + id + ":" + id + "1\"]");
            return view;
        }

        /// <summary>The picked row ticked, in packs of {pack}, with its barcodes generated.</summary>
        private FormView Generated(long id, decimal pack, string template = null)
        {
            var view = Picked(id);
            // The template is set only when one is given, before the pack size, the tick and row
            // generation.
            if (template != null) view.Model.SetValue("FBarCodeModel", template);
            view.Model.SetValue("FMinPackCount", pack, 0);
            view.Model.SetValue("FBillCheckBox", true, 0);
            view.ClickEntryBarItem("tbCreBarCodeRow");
            return view;
        }

        [Fact]
        public void GeneratesTheTickedRowsBarcodesAndWritesThemBackToTheSourceRow()
        {
            Source(8801);
            // A second order row of 7 exists, but Picked returns only row 1, so the bill gets one
            // source row.
            Sql("INSERT INTO T_PUR_POORDERENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FQTY) VALUES (88012,8801,2,8801,7)");
            var view = Picked(8801);
            Assert.Equal(1, view.Model.GetEntryRowCount("FEntityToBill"));
            Assert.Equal("PO8801", view.Model.GetValue("FBILLCODE", 0));
            view.Model.SetValue("FBillCheckBox", true, 0);
            view.ClickEntryBarItem("tbCreBarCodeRow");
            AssertLogged("message: 条码生成成功");
            Assert.Equal(1, view.Model.GetEntryRowCount("FEntityToBar"));
            string code = (string)view.Model.GetValue("FBARCODE", 0);
            // No pack size is set, so all 25 go to one code, B8801- plus four digits.
            Assert.Matches("^B8801-\\d{4}$", code);
            Assert.Equal(25m, view.Model.GetValue("FQtyToBar", 0));
            // The main record holds the bill number, row number, material and quantity. The order
            // row is flagged and given the code.
            Assert.Equal("PO8801|1|8801|25", Scalar("SELECT FBILLCODE||'|'||FBILLSEQ||'|'||FMATERIALID||'|'||FQTY::int FROM T_BD_BARCODEMAIN WHERE FBARCODE='" + code + "'"));
            Assert.Equal("1|" + code, Scalar("SELECT FISCREBARCODE||'|'||FBARCODE FROM T_PUR_POORDERENTRY WHERE FENTRYID=88011"));
        }
    
        [Fact]
        public void OpenedFromTheSourceBillItFillsAndGeneratesWhenTheParameterSays()
        {
            Source(8812);
            Sql("INSERT INTO T_BAS_SYSPARAMETER (FORGID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (1,'BD_BarCodeParameter','FAutoCreateBarCode','True')");
            var rows = new Kingdee.BOS.Core.List.ListSelectedRowCollection { new Kingdee.BOS.Core.List.ListSelectedRow { PrimaryKeyValue = "8812", EntryPrimaryKeyValue = "88121", Selected = true } };
            // The bill is opened as if from the order, with the selected row and the rule in
            // custom parameters. Because FAutoCreateBarCode is True, it fills and generates at
            // once and flags the order row.
            var view = Client.Open("BD_BarCodePrint", null, new System.Collections.Generic.Dictionary<string, object> {
                { "isFromBill", "1" }, { "SourceFormId", "PUR_PurchaseOrder" }, { "SourceId", "8812" }, { "RuleId", "8812" }, { "SelectedRows", rows } });
            Assert.Equal("PO8812", view.Model.GetValue("FBILLCODE", 0));
            Assert.Equal(1, view.Model.GetEntryRowCount("FEntityToBar"));
            Assert.Equal("1", Scalar("SELECT FISCREBARCODE FROM T_PUR_POORDERENTRY WHERE FENTRYID=88121"));
        }

        [Fact]
        public void RepeatedGenerationIsAskedOrBlockedAsTheParameterSays()
        {
            Source(8813);
            // The first generation runs with no parameter set. FAllowScanCreate '2' then turns a
            // repeat for the same bill and material into a Yes/No question, and Yes makes a second
            // code.
            Generated(8813, 25);
            Sql("INSERT INTO T_BAS_SYSPARAMETER (FORGID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (1,'BD_BarCodeParameter','FAllowScanCreate','2')");
            Generated(8813, 25);
            AssertLogged("message: 当前行【1】对应的单据和物料已经生成过条码！ [YesNo]");
            Client.Reply(true);
            Assert.Equal(2L, Scalar("SELECT COUNT(1) FROM T_BD_BARCODEMAIN WHERE FBILLCODE='PO8813'"));
            // the order saved with the new barcode keeps the flag written by SQL
            Assert.Equal("1", Scalar("SELECT FISCREBARCODE FROM T_PUR_POORDERENTRY WHERE FENTRYID=88131"));
            // With '3' the repeat is refused outright: no question, no new row, and still two
            // codes.
            Sql("UPDATE T_BAS_SYSPARAMETER SET FVALUE='3' WHERE FKEY='FAllowScanCreate'");
            var view = Generated(8813, 25);
            AssertLogged("message: 当前行【1】对应的单据和物料已经生成过条码！");
            Assert.Equal(0, view.Model.GetEntryRowCount("FEntityToBar"));
            Assert.Equal(2L, Scalar("SELECT COUNT(1) FROM T_BD_BARCODEMAIN WHERE FBILLCODE='PO8813'"));
        }

        [Fact]
        public void RowsCollectedInTheSourceListComeBackByItsEvent()
        {
            Source(8814);
            var view = Client.Open("BD_BarCodePrint");
            view.Model.SetItemValueByID("FBillId", "PUR_PurchaseOrder", -1);
            view.ClickBarItem("tbChooseBill");
            // tbChooseBill shows the order list. The row picked there comes back only when
            // RETURNANDCLEARDATACOLLECTION is raised, which also closes the list.
            var list = (ListFormView)Client.OpenShown();
            list.Select(list.Data.FindIndex(r => Convert.ToInt64(r["Id"]) == 8814));
            view.RaiseCustomEvent("FBillHead", "RETURNANDCLEARDATACOLLECTION");
            Assert.Equal("PO8814", view.Model.GetValue("FBILLCODE", 0));
            Assert.True(list.IsClosed);
        }

        [Fact]
        public void ACustomersTemplatesAndRulesReplaceTheOthers()
        {
            Source(8815);
            Sql(@"INSERT INTO T_BD_CUSTOMER VALUES (8815,'C8815',8815); INSERT INTO T_META_NOTETEMPLATE VALUES ('TPC8815','BD_BarCodePrint','客户标签','A');
INSERT INTO T_BD_TEMPLATECUSTPOLICY VALUES (8815,8815); INSERT INTO T_BD_TEMPLCUSTPOLICYENTRY VALUES (8815,8815,1,'TPC8815','',8815)");
            var view = Generated(8815, 25, "TPL8");
            // Customer mode "1" with customer 8815 narrows the template combo to that customer's
            // template and switches the header and row 0 to it.
            view.Model.SetValue("FTempRadioGroup", "1");
            view.Model.SetItemValueByID("FCustomer", "8815", -1);
            AssertLogged("combo FBarCodeModel = [TPC8815 客户标签]");
            AssertLogged("changed FBarCodeModel = TPC8815");
            Assert.Equal("TPC8815", view.Model.GetValue("FBarCodeModelToBar", 0));
            // The rule stays R8815, and its lookup is limited to the rule in the customer's
            // policy, 8815.
            Assert.Equal("R8815", ((Kingdee.BOS.Orm.DataEntity.DynamicObject)view.Model.GetValue("FBarCodeRule"))["Number"]);
            view.F7("FBarCodeRule", -1, null);
            Assert.Equal("showform BD_BarCodeRule list lookup filter=FID IN (8815)", Last("showform"));
        }

        [Fact]
        public void NewStartsAnEmptyBillWithoutTheSourceForm()
        {
            Source(8817);
            var view = Picked(8817);
            // New clears the source rows and the source form, so choosing bills then warns that a
            // source object is needed.
            view.ClickBarItem("tbNew");
            Assert.Equal(0, view.Model.GetEntryRowCount("FEntityToBill"));
            Assert.Null(view.Model.GetValue("FBillId"));
            view.ClickBarItem("tbChooseBill");
            AssertLogged("warning: 请先录入源业务对象！");
        }

        [Fact]
        public void SummedGenerationGivesRowsOfTheSameCodeOneBarcodeOfTheirTotal()
        {
            Source(8818);
            // Drops the flow number, bill number and row number items, makes the material a code
            // item and clears the write-back field. Rows of the same material then share the code
            // B8818-M8818.
            Sql("DELETE FROM T_BD_BARCODERULEENTRY WHERE FID=8818 AND FSEQ IN (2,5,6); UPDATE T_BD_BARCODERULEENTRY SET FCODEITEM='1' WHERE FID=8818 AND FSEQ=3; UPDATE T_BD_BARCODERULETOBILL SET FFIELDKEY='' WHERE FID=8818");
            var view = Picked(8818);
            view.GetControl<EntryGrid>("FEntityToBill").SelectedRows = new[] { 0 };
            view.ClickEntryBarItem("COPYROW");
            view.Model.SetValue("FBillCheckBox", true, 0);
            view.Model.SetValue("FBillCheckBox", true, 1);
            // Two ticked rows of 25 are summed into one code of 50, in the bill and in
            // T_BD_BARCODEMAIN alike.
            view.ClickEntryBarItem("tbCreBarCodeSum");
            Assert.Equal(1, view.Model.GetEntryRowCount("FEntityToBar"));
            Assert.Equal("B8818-M8818", view.Model.GetValue("FBARCODE", 0));
            Assert.Equal(50m, view.Model.GetValue("FQtyToBar", 0));
            Assert.Equal(50, Convert.ToInt32(Scalar("SELECT FQTY FROM T_BD_BARCODEMAIN WHERE FBARCODE='B8818-M8818'")));
        }

        [Fact]
        public void GenerationRefusesWithoutATickedRow()
        {
            Source(8802);
            var view = Picked(8802);
            // Nothing is ticked, so nothing is generated or saved.
            view.ClickEntryBarItem("tbCreBarCodeRow");
            Assert.Equal(0, view.Model.GetEntryRowCount("FEntityToBar"));
            Assert.Equal(0L, Scalar("SELECT COUNT(1) FROM T_BD_BARCODEMAIN WHERE FBILLCODE='PO8802'"));
        }

        [Fact]
        public void OneCodePerPackTheLastHoldingTheRest()
        {
            Source(8803);
            // 25 in packs of 10 gives 10, 10 and the remaining 5. The last row is flagged as the
            // last box, and each row has its own code.
            var view = Generated(8803, 10);
            Assert.Equal(new object[] { 10m, 10m, 5m }, Enumerable.Range(0, 3).Select(r => view.Model.GetValue("FQtyToBar", r)));
            Assert.Equal(true, view.Model.GetValue("FIsLastBox", 2));
            Assert.Equal(3L, Scalar("SELECT COUNT(DISTINCT FBARCODE) FROM T_BD_BARCODEMAIN WHERE FBILLCODE='PO8803'"));
        }

        [Fact]
        public void SplitMovesPacksIntoACopiedRow()
        {
            Source(8804);
            var view = Picked(8804);
            view.Model.SetValue("FBillCheckBox", true, 0);
            // The split form moves FPackCount packs of FMinPackCount into a copied row: 2 × 5 =
            // 10, leaving 15 on row 0. The copy keeps the order number and gets pack 5 and create
            // number 2.
            view.ClickEntryBarItem("tbSplitCopyRow");
            var split = Client.OpenShown();
            split.Model.SetValue("FMinPackCount", 5);
            split.Model.SetValue("FPackCount", 2);
            split.ClickButton("FBTNOK");
            Assert.Equal(new object[] { 15m, 10m }, new[] { view.Model.GetValue("FQty", 0), view.Model.GetValue("FQty", 1) });
            Assert.Equal(5m, view.Model.GetValue("FMinPackCount", 1));
            Assert.Equal(2m, Convert.ToDecimal(view.Model.GetValue("FCreateNumber", 1)));
            Assert.Equal("PO8804", view.Model.GetValue("FBILLCODE", 1));
        }

        [Fact]
        public void CopyRowAppendsTheSelectedRowsAndRefusesWithoutOne()
        {
            Source(8805);
            var view = Picked(8805);
            // COPYROW needs selected rows; with row 0 selected it appends a copy that keeps the
            // order number.
            view.ClickEntryBarItem("COPYROW");
            AssertLogged("warning: 请先选择需要复制的源单明细行！");
            view.GetControl<EntryGrid>("FEntityToBill").SelectedRows = new[] { 0 };
            view.ClickEntryBarItem("COPYROW");
            Assert.Equal(2, view.Model.GetEntryRowCount("FEntityToBill"));
            Assert.Equal("PO8805", view.Model.GetValue("FBILLCODE", 1));
        }

        [Fact]
        public void EachLotClickGivesAllRowsTheNextLot()
        {
            Source(8806);
            var view = Picked(8806);
            // Each click gives every row the next lot number, six digits padded with zeros, and
            // that number is the highest in T_UN_BARCODELOT.
            view.ClickEntryBarItem("tbCreateBarcodeLot");
            string first = (string)view.Model.GetValue("FBCLOT", 0);
            view.ClickEntryBarItem("tbCreateBarcodeLot");
            Assert.Equal((int.Parse(first) + 1).ToString("000000"), view.Model.GetValue("FBCLOT", 0));
            Assert.Equal(int.Parse(first) + 1, Convert.ToInt32(Scalar("SELECT MAX(FBCLOT) FROM T_UN_BARCODELOT")));
        }

        [Fact]
        public void PackingBoxesTheTickedBarcodesUnderTheDefaultPackRule()
        {
            Source(8807);
            // Makes R8870 the only default pack rule, with codes of PK plus a three-digit flow
            // number.
            Sql(@"UPDATE T_BD_BARCODERULE SET FISDEFAULTPACKRULE='0';
INSERT INTO T_BD_BARCODERULE (FID, FNUMBER, FBARCODETYPE, FRULETYPE, FISDEFAULTPACKRULE) VALUES (8870,'R8870','BoxBarCode','Normal','1');
INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FALIGNTYPE, FADDCHAR, FPROJECTVALUE, FCODEITEM) VALUES (88701,8870,1,41,0,'R','','PK','1'),(88702,8870,2,47,3,'R','0','','1')");
            var view = Generated(8807, 10);
            view.Model.SetValue("FBarCodeCheck", true, 0);
            view.Model.SetValue("FBarCodeCheck", true, 1);
            // Packing two of the three codes (10 and 10) gives a package with sum 20 and two
            // entries. Both codes are stamped with the package code, and the package opens in view
            // mode. The newest PK package is taken by FID.
            view.ClickEntryBarItem("tbBarcodePacking");
            string package = (string)Scalar("SELECT FPACKAGING FROM T_UN_PACKAGING WHERE FPACKAGING LIKE 'PK%' ORDER BY FID DESC LIMIT 1");
            Assert.Equal("20|2", Scalar("SELECT FSUMQTY::int||'|'||FENTRYCOUNT FROM T_UN_PACKAGING WHERE FPACKAGING='" + package + "'"));
            Assert.Equal(2L, Scalar("SELECT COUNT(1) FROM T_BD_BARCODEMAIN WHERE FPACKAGEBARCODE='" + package + "' AND FBILLCODE='PO8807'"));
            Assert.StartsWith("showform UN_Packaging bill status=VIEW pk=", Last("showform"));
        }

        [Fact]
        public void PrintGivesEachLabelItsDataInTheMaterialsCopiesAndCountsThem()
        {
            Source(8808);
            // The material's purchase setting of two prints per label becomes the row's
            // FPrintNumber.
            Sql("INSERT INTO T_BD_MATERIALPURCHASE (FMATERIALID, FENTRYID, FMINPACKCOUNT, FPRINTCOUNT) VALUES (8808, 88080, 10, 2)");
            var view = Generated(8808, 10);
            Assert.Equal(2, Convert.ToInt32(view.Model.GetValue("FPrintNumber", 0)));
            view.Model.SetValue("FBarCodeCheck", true, 0);
            view.Model.SetValue("FPrintAddress", "Zebra");
            view.ClickEntryBarItem("tbPrintBarCode");
            // The printer name is sent in lower case in the print action.
            Assert.Contains("\"printerAddress\":\"zebra\"", Last("action print"));
            string code = (string)view.Model.GetValue("FBARCODE", 0);
            view.Print(false);
            // Two labels for the code, each carrying its bill fields, and FPRINTCOUNT counts both.
            Assert.Equal(2, Client.Log.Count(l => l.StartsWith("label TPL8 ") && l.Contains("FBARCODE=" + code + " FMaterialIdToBar=N8808 FQtyToBar=10 ")));
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT FPRINTCOUNT FROM T_BD_BARCODEMAIN WHERE FBARCODE='" + code + "'")));
        }

        [Fact]
        public void PrintedLabelsAreMarkedAndNotPrintedAgainWhenTheParameterSays()
        {
            Source(8816);
            // With FIsPrintNoCanPrint on, a printed row is marked FISPRINTED in the saved bill,
            // and the next print finds no row to print.
            Sql("INSERT INTO T_BAS_SYSPARAMETER (FORGID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (1,'BD_BarCodeParameter','FIsPrintNoCanPrint','True')");
            var view = Generated(8816, 25);
            view.Model.SetValue("FBarCodeCheck", true, 0);
            view.Model.SetValue("FPrintAddress", "Zebra");
            view.ClickEntryBarItem("tbPrintBarCode");
            view.Print(false);
            Assert.Equal("1", Scalar("SELECT E.FISPRINTED FROM T_BD_BARCODEPRINTENTRYBAR E WHERE E.FBARCODE='" + view.Model.GetValue("FBARCODE", 0) + "'"));
            view.ClickEntryBarItem("tbPrintBarCode");
            AssertLogged("warning: 请先选择打印数据行！");
        }

        [Fact]
        public void LabelsPrintedAreCountedAndTheReopenedBillMarksItsOwnPrintedRows()
        {
            Source(8819);
            Sql("INSERT INTO T_BAS_SYSPARAMETER (FORGID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (1,'BD_BarCodeParameter','FIsPrintNoCanPrint','True')");
            // Rows 0 and 2 are ticked, and row 0 gets one print. Afterwards only row 0's code has
            // a print count, and rows 1 and 2 stay at 0.
            var view = Generated(8819, 10);
            view.Model.SetValue("FBarCodeCheck", true, 0);
            view.Model.SetValue("FBarCodeCheck", true, 2);
            view.Model.SetValue("FPrintNumber", 1, 0);
            view.Model.SetValue("FPrintAddress", "Zebra");
            view.ClickEntryBarItem("tbPrintBarCode");
            view.Print(false);
            Assert.Equal("B8819-0001:1 B8819-0002:0 B8819-0003:0", Scalar("SELECT string_agg(FBARCODE||':'||FPRINTCOUNT, ' ' ORDER BY FBARCODE) FROM T_BD_BARCODEMAIN WHERE FBILLCODE='PO8819'"));
            Sql("UPDATE T_BAS_SYSPARAMETER SET FVALUE='False' WHERE FKEY='FIsPrintNoCanPrint'");
            // Printing saved the bill, so it is reopened by the FID of its first code's row. With
            // the parameter now False, the reopened bill still marks rows 0 and 2 printed, and row
            // 1 not.
            var reopened = Client.Open("BD_BarCodePrint", Scalar("SELECT FID FROM T_BD_BARCODEPRINTENTRYBAR WHERE FBARCODE='B8819-0001'").ToString());
            Assert.Equal(new object[] { true, false, true }, Enumerable.Range(0, 3).Select(i => reopened.Model.GetValue("IsPrinted", i)).ToArray());
        }

        [Fact]
        public void PoolHoldsTheTickedBarcodesUnderOnePrintKey()
        {
            Source(8810);
            var view = Generated(8810, 10);
            // Only row 2 is ticked, with one print, so the pool list opened by tbButtonSaving
            // holds just its code.
            view.Model.SetValue("FBarCodeCheck", true, 2);
            view.Model.SetValue("FPrintNumber", 1, 2);
            view.ClickEntryBarItem("tbButtonSaving");
            var pool = Client.OpenShown();
            Assert.Equal("opened BD_BarCodePool (list)", Last("opened"));
            Assert.Equal(view.Model.GetValue("FBARCODE", 2), Assert.Single(((ListFormView)pool).Data)["BARCODE"]);
        }

        [Fact]
        public void ChosenPrinterIsRememberedForTheNextBill()
        {
            var view = Client.Open("BD_BarCodePrint");
            view.ClickButton("FBTNSELECTPRINTER");
            AssertLogged("action SelectPrinterExt [0]");
            // Here the printer reply is raised on FPrintAddress, and a new print bill then opens
            // with the same printer.
            view.RaiseCustomEvent("FPrintAddress", "SELECTPRINTER", false, "{\"Data\":\"{\\\"Selected\\\":true,\\\"PrinterName\\\":\\\"TSC 244\\\"}\"}");
            Assert.Equal("TSC 244", view.Model.GetValue("FPrintAddress"));
            Assert.Equal("TSC 244", Client.Open("BD_BarCodePrint").Model.GetValue("FPrintAddress"));
        }

        [Fact]
        public void BatchFillCopiesTheFocusedFieldRuleDown()
        {
            Source(8811);
            var view = Picked(8811);
            view.GetControl<EntryGrid>("FEntityToBill").SelectedRows = new[] { 0 };
            view.ClickEntryBarItem("COPYROW");
            // Row 1, a copy of row 0, gets rule 8811 and the focus; batch fill then gives row 0
            // the same rule.
            view.Model.SetItemValueByID("FBARCODEFIELDRULEToBill", "8811", 1);
            view.ClickCell("FBARCODEFIELDRULEToBill", 1);
            view.ClickEntryBarItem("tbBatchFill");
            Assert.Equal(8811L, Convert.ToInt64(((Kingdee.BOS.Orm.DataEntity.DynamicObject)view.Model.GetValue("FBARCODEFIELDRULEToBill", 0))["Id"]));
        }
    }
}

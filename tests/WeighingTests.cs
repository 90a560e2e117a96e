/*
 * Checks the weighing print form from end to end: reading weights from scale frames, creating and
 * printing barcodes of the net weight against an order, boxing them, deleting them, turning them
 * into receipts, and remembering printers and templates. Scales seeds the scale models and the
 * weighing scan configuration. Weighing builds on Scales and on Source, sets the rule, order, pack
 * size and label printer, then opens the port. WeighedTwice feeds two frames and weighs after
 * each, so tests start with two barcode rows. Frames go in as hex through PortData, and results
 * are checked through the client log and the database.
 */
using System;
using System.Linq;
using Kingdee.BOS.Core.Engine;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>The weighing print bill (UN_BarCodeWeighingPrint) and the electronic scale.</summary>
    public class WeighingTests : SourceTest
    {
        /// <summary>IND570 frames of 10.00 and 8.00, in hex as the port gives them.</summary>
        private const string Ind570Ten = "02242020203030313030303030303030300D", Ind570Eight = "02242020203030303830303030303030300D";

        /// <summary>Three scale models (8901 the default), a scan configuration for weighing orders into receipts.</summary>
        private static void Scales()
        {
            // Each scale row carries start and end characters and two more numbers that the form
            // passes to the port control; 8901's values reappear as 02,0D,36,1 in the open-port
            // call. The UPDATE makes 8901 the only default whatever rows existed before, and
            // configuration 8960 is the one the open test expects the form to pick.
            Sql(@"INSERT INTO T_UN_ElectronicScale VALUES (8901,'METTLERIND570','IND570','02','0D',36,1,1,1),(8902,'YAOHUAXK3190A9','XK3190','02','03',24,1,1,0),
 (8903,'NAIKESITDP-A','TDP-A','2B','0D0A',24,1,1,0) ON CONFLICT DO NOTHING;
UPDATE T_UN_ElectronicScale SET FISDEFAULT=CASE WHEN FID=8901 THEN 1 ELSE 0 END;
INSERT INTO T_META_OBJECTTYPE VALUES ('STK_InStock') ON CONFLICT DO NOTHING;
INSERT INTO T_SCANCONFIGURATION (FID, FNAME, FSOURCEEBILL, FTARGETBILL, FBARCODEWEIGHINGPRINTRULE) VALUES (8960,'称重入库','PUR_PurchaseOrder','STK_InStock','1') ON CONFLICT DO NOTHING");
        }

        /// <summary>A weighing bill on order PO{id} under rule R{id}, packs of 10, with the scale's port open.</summary>
        private FormView Weighing(long id, string boxRule = null)
        {
            Scales();
            Source(id);
            var view = Client.Open("UN_BarCodeWeighingPrint");
            // Index -1 addresses a header field, while the pack size below is set on row 0 of the
            // loaded order.
            view.Model.SetItemValueByID("FBarCodeRule", id.ToString(), -1);
            if (boxRule != null) view.Model.SetItemValueByID("FBarCodeBoxRule", boxRule, -1);
            view.Model.SetValue("FSrcBillNo", "PO" + id);
            view.Model.SetValue("FMinPackCount", 10, 0);
            view.Model.SetValue("FPrintAddress", "Zebra");
            // The client reports its ports as a pipe-separated list; the first, COM1, becomes the
            // selected port before the open button sends the scale settings to the control.
            view.RaiseCustomEvent("FCustomCtl", "CLIENTPORTLIST", false, "COM1|COM3");
            view.ClickBarItem("tbOpenCustPort");
            return view;
        }

        [Fact]
        public void OpenTakesTheWeighingScanConfigAndTheDefaultScale()
        {
            Scales();
            var view = Client.Open("UN_BarCodeWeighingPrint");
            // Opening with nothing chosen takes configuration 8960, which also fills in the source
            // bill, and selects the default scale.
            Assert.Equal(8960, Convert.ToInt32(view.Model.GetValue("FScanConfigId")));
            AssertLogged("changed FSourceeBill = PUR_PurchaseOrder");
            AssertLogged("changed FElectronicScale = METTLERIND570");
            Sql("INSERT INTO T_SCANCONFIGURATION (FID, FNAME, FSOURCEEBILL, FTARGETBILL) VALUES (8961,'称重入库2','PUR_PurchaseOrder','STK_InStock') ON CONFLICT DO NOTHING");
            // Picking another configuration through the lookup replaces it, and the rule lookup
            // that follows is filtered to the configuration's source bill.
            view.F7("FScanConfig", -1, null);
            Client.Return("[\"8961\"]");
            Assert.Equal(8961, Convert.ToInt32(view.Model.GetValue("FScanConfigId")));
            view.F7("FBarCodeRule", -1, null);
            Assert.Contains("WHERE FBILLID = 'PUR_PurchaseOrder'", Last("showform BD_BarCodeRule"));
        }

        [Fact]
        public void EachScaleModelsFrameGivesTheWeight()
        {
            var view = Weighing(8921);
            AssertLogged("changed FComList = COM1");
            // Opening the port passes the default scale's start and end characters and its two
            // numeric settings to the control as one comma-separated string.
            Assert.Contains("\"RecDataEndingChars\":\"02,0D,36,1\"", Last("invoke FCustomCtl DoCustomMethod"));
            view.PortData(Ind570Ten);
            Assert.Equal(10m, view.Model.GetValue("FWeighQty"));
            // After each scale change the port is opened again, so the frames that follow are read
            // in that model's format.
            view.Model.SetItemValueByID("FElectronicScale", "8902", -1);
            view.ClickBarItem("tbOpenCustPort");
            view.PortData("022B30303132333432414203");
            Assert.Equal(12.34m, view.Model.GetValue("FWeighQty"));
            view.Model.SetItemValueByID("FElectronicScale", "8903", -1);
            view.ClickBarItem("tbOpenCustPort");
            view.PortData("2B303031322E333435200D0A");
            Assert.Equal(12.345m, view.Model.GetValue("FWeighQty"));
            // A fresh form opened through tbOpenPort instead of the custom port button also reads
            // a frame into FWeighQty.
            var serial = Client.Open("UN_BarCodeWeighingPrint");
            serial.ClickBarItem("tbOpenPort");
            serial.PortData("2B30303031322E3334356B670D0A");
            Assert.Equal(12.345m, serial.Model.GetValue("FWeighQty"));
        }

        [Fact]
        public void WeighingGeneratesAndPrintsABarcodeOfTheNetWeight()
        {
            var view = Weighing(8922);
            Assert.Equal(25m, view.Model.GetValue("FCanCreateQty", 0));
            view.PortData(Ind570Ten);
            // With a tare of 0.5, a gross weight of 10 gives a net of 9.5, which becomes the
            // barcode's quantity and comes off the creatable amount: 25 - 9.5 = 15.5.
            view.Model.SetValue("FTare", 0.5m);
            view.ClickButton("FBTNWEIGHTING");
            string code = (string)view.Model.GetValue("FBARCODE", 0);
            // The double TRIM strips trailing zeros and then a bare point, so the stored decimal
            // reads 9.5 whatever its scale.
            Assert.Equal("9.5|PO8922", Scalar("SELECT TRIM(TRAILING '.' FROM TRIM(TRAILING '0' FROM FQTY::text))||'|'||FBILLCODE FROM T_BD_BARCODEMAIN WHERE FBARCODE='" + code + "'"));
            Assert.Equal(15.5m, view.Model.GetValue("FCanCreateQty", 0));
            // The print action carries the printer address in lower case, although it was set with
            // a capital letter.
            Assert.Contains("\"printerAddress\":\"zebra\"", Last("action print"));
            // The new code is written back to the order entry.
            Assert.Equal(code, Scalar("SELECT FBARCODE FROM T_PUR_POORDERENTRY WHERE FENTRYID=89221"));
            // asked before a second barcode of the order's material: yes creates and prints it
            Sql("INSERT INTO T_BAS_SYSPARAMETER (FORGID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (1,'BD_BarCodeParameter','FAllowScanCreate','2')");
            view.PortData(Ind570Eight);
            view.ClickButton("FBTNWEIGHTING");
            // The second weighing of the same order and material asks a Yes/No question first, and
            // answering yes creates and prints a second label.
            AssertLogged("message: 当前行【1】对应的单据和物料已经生成过条码！ [YesNo]");
            Client.Reply(true);
            Assert.Equal(2, Client.Log.Count(l => l.StartsWith("action print")));
        }

        [Fact]
        public void NegativeWeightTareAndCartonAreRefused()
        {
            Scales();
            var view = Client.Open("UN_BarCodeWeighingPrint");
            // Gross weight, tare and carton count are each checked on entry and refused with their
            // own error when below zero.
            view.Model.SetValue("FWeighQty", -1m);
            AssertLogged("error: 毛重不可小于0");
            view.Model.SetValue("FTare", -2m);
            AssertLogged("error: 皮重不可小于0");
            view.Model.SetValue("FCartonSize", -1);
            AssertLogged("error: 装箱件数不可小于0");
        }

        [Fact]
        public void WeighingMoreThanCanStillBeCreatedIsRefused()
        {
            var view = Weighing(8923);
            // This frame's weight exceeds what the order row can still create, so weighing is
            // refused and no barcode row is added.
            view.PortData("02242020203031303030303030303030300D");
            view.ClickButton("FBTNWEIGHTING");
            AssertLogged("error: 已超过可生成数！");
            Assert.Equal(0, view.Model.GetEntryRowCount("FEntityToBar"));
        }

        [Fact]
        public void AFullCartonIsBoxedUnderTheBoxRule()
        {
            // Box rule 8925 builds X8925- plus a three-character number padded with 0.
            Sql(@"INSERT INTO T_BD_BARCODERULE (FID, FNUMBER, FBARCODETYPE, FRULETYPE) VALUES (8925,'R8925','BoxBarCode','Normal');
INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FALIGNTYPE, FADDCHAR, FPROJECTVALUE, FCODEITEM) VALUES (89251,8925,1,41,0,'R','','X8925-','1'),(89252,8925,2,47,3,'R','0','','1')");
            var view = Weighing(8924, "8925");
            // Carton size 2 closes a box after the second barcode. Nets of 9.5 and 7.5 make row 2
            // a box of 17 whose detail lists both weights with two decimals, and both main records
            // point to X8925-001.
            view.Model.SetValue("FCartonSize", 2);
            view.Model.SetValue("FTare", 0.5m);
            view.PortData(Ind570Ten);
            view.ClickButton("FBTNWEIGHTING");
            view.PortData(Ind570Eight);
            view.ClickButton("FBTNWEIGHTING");
            Assert.Equal("X8925-001", view.Model.GetValue("FBARCODE", 2));
            Assert.Equal(17m, view.Model.GetValue("FBoxQtyToBar", 2));
            Assert.Equal("9.50;7.50", view.Model.GetValue("FDetailQty", 2));
            Assert.Equal(2L, Scalar("SELECT COUNT(1) FROM T_BD_BARCODEMAIN WHERE FPACKAGEBARCODE='X8925-001'"));
        }
    
        /// <summary>Two weighings (10 and 8) on the order's row.</summary>
        private FormView WeighedTwice(long id, string boxRule = null)
        {
            // No tare is set here, so the two barcodes hold the gross weights 10 and 8.
            var view = Weighing(id, boxRule);
            view.PortData(Ind570Ten);
            view.ClickButton("FBTNWEIGHTING");
            view.PortData(Ind570Eight);
            view.ClickButton("FBTNWEIGHTING");
            return view;
        }

        [Fact]
        public void PackagingBoxesTheUnpackedBarcodes()
        {
            Sql(@"INSERT INTO T_BD_BARCODERULE (FID, FNUMBER, FBARCODETYPE, FRULETYPE) VALUES (8927,'R8927','BoxBarCode','Normal');
INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FALIGNTYPE, FADDCHAR, FPROJECTVALUE, FCODEITEM) VALUES (89271,8927,1,41,0,'R','','X8927-','1'),(89272,8927,2,47,3,'R','0','','1')");
            var view = WeighedTwice(8926, "8927");
            // With auto packing on, CreatePackaging boxes the two loose barcodes: a third row
            // holds box X8927-001 with 10 + 8 = 18, and row 0 now names that box as its packaging.
            view.Model.SetValue("FAutoPacking", true);
            view.DoOperation("CreatePackaging");
            Assert.Equal(3, view.Model.GetEntryRowCount("FEntityToBar"));
            Assert.Equal("X8927-001", view.Model.GetValue("FBARCODE", 2));
            Assert.Equal("X8927-001", view.Model.GetValue("FPackaging", 0));
            Assert.Equal("18|2", Scalar("SELECT (SELECT FQTY::int FROM T_BD_BARCODEMAIN WHERE FBARCODE='X8927-001')||'|'||COUNT(1) FROM T_BD_BARCODEMAIN WHERE FPACKAGEBARCODE='X8927-001'"));
        }

        [Fact]
        public void DeletingABarcodeGivesItsQtyBack()
        {
            var view = WeighedTwice(8928);
            // Row 1 is the second weighing. Checking it and confirming the delete removes the row
            // and its main record and gives its 8 back to the creatable quantity.
            string code = (string)view.Model.GetValue("FBARCODE", 1);
            view.Model.SetValue("FBarCodeCheck", true, 1);
            view.ClickEntryBarItem("tbDeleteBarCode");
            Client.Reply(true);
            Assert.Equal(1, view.Model.GetEntryRowCount("FEntityToBar"));
            Assert.Equal(15m, view.Model.GetValue("FCanCreateQty", 0));
            Assert.Equal(0L, Scalar("SELECT COUNT(1) FROM T_BD_BARCODEMAIN WHERE FBARCODE='" + code + "'"));
        }

        [Fact]
        public void CreateBillMakesTheScanConfigurationsTargetFromTheBarcodes()
        {
            // Maps the receipt's material and real quantity fields as barcode items and adds them
            // to configuration 8960, with material as a match field and quantity not, so each
            // barcode yields its own receipt row.
            Sql(@"INSERT INTO T_BD_BARCODEITEMENTRY VALUES (88990,4,2,'STK_InStock','','FMaterialId','物料'),(88991,8890,2,'STK_InStock','','FRealQty','实收数量') ON CONFLICT DO NOTHING;
INSERT INTO T_SCANCONFIGURATIONENTRY (FENTRYID, FID, FSEQ, FFIELDKEY, FFIELDNAME, FUNINDEX, FISMATCH) VALUES (89601,8960,1,'FMaterialId','物料',1,'1'),(89602,8960,2,'FRealQty','实收数量',2,'0') ON CONFLICT DO NOTHING");
            var view = WeighedTwice(8929);
            // The bill is saved before CreateBill, which asks for confirmation; the receipt rows
            // then carry 10 and 8 in sequence.
            view.DoOperation("Save");
            view.DoOperation("CreateBill");
            Client.Reply(true);
            Assert.Equal("10,8", Scalar("SELECT STRING_AGG(FREALQTY::int::text, ',' ORDER BY FSEQ) FROM T_STK_INSTOCKENTRY WHERE FMATERIALID=8929"));
        }

        [Fact]
        public void EachPrinterIsRememberedByItsKind()
        {
            Scales();
            var view = Client.Open("UN_BarCodeWeighingPrint");
            // Button 1 asks for a printer at index 1, and the reply with RetType 1 sets the box
            // printer, while the label printer is typed in directly. A newly opened form shows
            // both, each kept by its kind.
            view.ClickButton("FBTNSELECTPRINTER1");
            AssertLogged("action SelectPrinterExt [1]");
            view.RaiseCustomEvent("FPrintAddress", "SELECTPRINTER", false, "{\"RetType\":\"1\",\"Data\":\"{\\\"Selected\\\":true,\\\"PrinterName\\\":\\\"Box 8930\\\"}\"}");
            view.Model.SetValue("FPrintAddress", "Label 8930");
            var again = Client.Open("UN_BarCodeWeighingPrint");
            Assert.Equal("Box 8930", again.Model.GetValue("FBoxPrintAddress"));
            Assert.Equal("Label 8930", again.Model.GetValue("FPrintAddress"));
        }
    
        [Fact]
        public void ClearReloadAndNewStartFromTheLastSavedSettings()
        {
            var view = Weighing(8931);
            // Saving first stores the settings that New falls back to.
            view.DoOperation("Save");
            // Deleting the list empties the order rows, and entering the order number and fetching
            // new data reloads them.
            view.ClickEntryBarItem("tbDeleteList");
            Assert.Equal(0, view.Model.GetEntryRowCount("FEntityToBill"));
            view.Model.SetValue("FSrcBillNo", "PO8931");
            view.ClickEntryBarItem("tbGetNewData");
            Assert.Equal("PO8931", view.Model.GetValue("FBILLCODE", 0));
            // New clears the rows but restores rule R8931 from the saved settings.
            view.ClickBarItem("tbNew");
            Assert.Equal(0, view.Model.GetEntryRowCount("FEntityToBill"));
            Assert.Equal("R8931", ((Kingdee.BOS.Orm.DataEntity.DynamicObject)view.Model.GetValue("FBarCodeRule"))["Number"]);
        }

        [Fact]
        public void ACustomersTemplatesReplaceTheOthers()
        {
            // Customer 8932's template policy lists TPC8932 as a template for BD_BarCodePrint.
            Sql(@"INSERT INTO T_BD_CUSTOMER VALUES (8932,'C8932',8932); INSERT INTO T_META_NOTETEMPLATE VALUES ('TPC8932','BD_BarCodePrint','客户8932','A');
INSERT INTO T_BD_TEMPLATECUSTPOLICY VALUES (8932,8932); INSERT INTO T_BD_TEMPLCUSTPOLICYENTRY VALUES (8932,8932,1,'TPC8932','',0)");
            var view = Weighing(8932);
            view.Model.SetValue("FBarCodeModel", "TPL8");
            view.Model.SetValue("FBarCodeCustModel", "TPL8");
            view.PortData(Ind570Ten);
            view.ClickButton("FBTNWEIGHTING");
            // Switching the template choice to 1 and picking the customer narrows the customer
            // template list to TPC8932 and moves the main template to it. It also rewrites both
            // template columns of the existing barcode row.
            view.Model.SetValue("FTempRadioGroup", "1");
            view.Model.SetItemValueByID("FCustomer", "8932", -1);
            AssertLogged("combo FBarCodeCustModel = [TPC8932 客户8932]");
            AssertLogged("changed FBarCodeModel = TPC8932");
            Assert.Equal("TPC8932", view.Model.GetValue("FBarCodeModelToBar", 0));
            Assert.Equal("TPC8932", view.Model.GetValue("FBarCodeCustModelToBar", 0));
        }
    }
}

/*
 * Exercises the barcode scan form and the SN barcode list of a bill row against seeded master
 * data. The constructor writes materials, a stock, barcode items, two barcode rules, five master
 * barcodes and a purchase order. Dispose removes them, along with the bills, scan records and
 * parameters the tests produce. xUnit builds a new instance for each test, so each test starts
 * from this state. Params writes the scan's bill parameters, OpenScan opens a scan with an
 * optional target bill, and Row renders a detail row as one string for comparison. Most tests type
 * codes into FScanCode and then check the detail rows, the client log and the database.
 */
using System;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Engine;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>The barcode scan (BD_BarCodeScan) and the SN barcode list of a bill row (UN_BillBarcodeList).</summary>
    public class BarCodeScanTests : K3Test, IDisposable
    {
        public BarCodeScanTests()
        {
            // Rule 10141 splits a code at '/' separators into material number, lot and quantity,
            // and it is linked to three target bills. Rule 10142 is the SN rule used by SN10-1 and
            // SN10-2. Master barcodes B10-1 to B10-3 differ in inventory status (empty, '1', '2')
            // and in bill date, which the stock-status and FIFO tests depend on.
            Sql(@"INSERT INTO T_BD_MATERIAL VALUES (10101,'M10101',1,0,'螺丝',10101),(10102,'M10102',1,0,'螺母',10102),(10103,'M10103',1,0,'垫片',10103);
INSERT INTO T_BD_STOCK VALUES (10111,'CK10111',1);
INSERT INTO T_META_OBJECTTYPE VALUES ('PUR_PurchaseOrder',100),('STK_InStock',100),('SAL_OUTSTOCK',100) ON CONFLICT (FID) DO UPDATE SET FMODELTYPEID=100;
INSERT INTO T_BAS_BILLTYPE VALUES ('BT10_IN','RK10','STK_InStock');
INSERT INTO T_BD_BARCODEITEM VALUES (10121,'批号','FLot','BillText','C','0','BCI10121','1');
INSERT INTO T_BD_BARCODEITEMENTRY VALUES (10131,4,1,'STK_InStock','','FMaterialId','物料'),(10132,19,1,'STK_InStock','','FRealQty','实收数量'),
 (10133,10121,1,'STK_InStock','','FLot','批号'),(10134,4,2,'PUR_PurchaseOrder','','FMaterialId','物料'),(10135,19,2,'PUR_PurchaseOrder','','FQty','数量');
INSERT INTO T_BD_BARCODERULE (FID,FNUMBER,FBARCODETYPE,FRULETYPE) VALUES (10141,'R10141','MaterialBarCode','Normal'),(10142,'R10142','SNBarCode','Normal');
INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID,FID,FSEQ,FBARCODEPROPERTYID,FLENGTH,FALIGNTYPE,FADDCHAR,FSEPERATOR,FCODEITEM,FISPCMATCH) VALUES
 (101411,10141,1,4,0,'R','','/','1','1'),(101412,10141,2,10121,0,'R','','/','1','0'),(101413,10141,3,19,0,'R','','','1','0');
INSERT INTO T_BD_BARCODERULETOBILL (FENTRYID,FID,FSEQ,FBILLID) VALUES (101414,10141,1,'STK_InStock'),(101415,10141,2,'PUR_PurchaseOrder'),(101416,10141,3,'SAL_OUTSTOCK');
INSERT INTO T_BD_BARCODEMAIN (FID,FBARCODE,FMATERIALID,FQTY,FLOT_TEXT,FSTOCKID,FBILLDATE,FBARCODERULE,FBARCODEINVSTATUS) VALUES
 (10191,'B10-1',10101,5,'L1',10111,'2026-03-01',10141,''),(10192,'B10-2',10101,3,'L1',10111,'2026-01-01',10141,'1'),
 (10193,'B10-3',10102,2,'L2',10111,'2026-02-01',10141,'2'),(10194,'SN10-1',10101,1,NULL,NULL,NULL,10142,NULL),(10195,'SN10-2',10102,1,NULL,NULL,NULL,10142,NULL);
INSERT INTO T_PUR_POORDER VALUES (10151,'PO10151','',1,'C');
INSERT INTO T_PUR_POORDERENTRY VALUES (101511,10151,1,10101,10),(101512,10151,2,10102,4);
DELETE FROM T_BD_BARCODESCANDEFAULT;");
        }

        public void Dispose()
        {
            // Created bills are found by bill type or by bill number prefix rather than by id,
            // because the tests learn their numbers only at run time. The scan tables are emptied
            // completely.
            Sql(@"DELETE FROM T_BD_MATERIAL WHERE FMATERIALID IN (10101,10102,10103); DELETE FROM T_BD_STOCK WHERE FSTOCKID=10111;
DELETE FROM T_BAS_BILLTYPE WHERE FBILLTYPEID IN ('BT10_IN','BT10_OUT','BT10_PICK','BT10_STK'); DELETE FROM T_BD_BARCODEITEM WHERE FID=10121; DELETE FROM T_BD_BARCODEITEMENTRY WHERE FENTRYID BETWEEN 10131 AND 10143;
DELETE FROM T_BD_BARCODERULE WHERE FID IN (10141,10142); DELETE FROM T_BD_BARCODERULEENTRY WHERE FID=10141; DELETE FROM T_BD_BARCODERULETOBILL WHERE FID=10141;
DELETE FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 10191 AND 10195; DELETE FROM T_PUR_POORDER WHERE FID=10151; DELETE FROM T_PUR_POORDERENTRY WHERE FID=10151;
DELETE FROM T_STK_INSTOCKENTRY WHERE FID IN (SELECT FID FROM T_STK_INSTOCK WHERE FBILLTYPEID='BT10_IN'); DELETE FROM T_STK_INSTOCK WHERE FBILLTYPEID='BT10_IN';
DELETE FROM T_SAL_OUTSTOCKENTRY WHERE FMATERIALID=10101; DELETE FROM T_SAL_OUTSTOCK WHERE FBILLNO LIKE 'SAL_OUTSTOCK%';
DELETE FROM T_PRD_PICKMTRLDATA WHERE FMATERIALID=10101; DELETE FROM T_PRD_PICKMTRL WHERE FBILLNO LIKE 'PRD_PickMtrl%';
DELETE FROM T_BD_BARCODESCAN; DELETE FROM T_BD_BARCODESCANENTRY; DELETE FROM T_BD_BARCODESCANSUM; DELETE FROM T_BD_BARCODESCANDEFAULT;
DELETE FROM T_BAS_SYSPARAMETER WHERE FKEY='FBillParameterEntity';
DELETE FROM T_UN_BILLBARCODELISTENTITY WHERE FID IN (SELECT FID FROM T_UN_BILLBARCODELIST WHERE FBILLID='10161'); DELETE FROM T_UN_BILLBARCODELIST WHERE FBILLID='10161';
DELETE FROM T_SCANCONFIGURATION WHERE FID=10171; DELETE FROM T_SCANCONFIGURATIONENTRY WHERE FID=10171;");
        }

        /// <summary>The bill parameters of the scan: one row per form, as the parameter form stores them.</summary>
        private static void Params(string rowsJson)
        {
            // Replaces the single stored parameter value, whose JSON rows are keyed by FBillName.
            // The scan reads this value again on later scans, so a test can change it between two
            // scans of the same view. An empty array leaves no row for any bill.
            Sql("DELETE FROM T_BAS_SYSPARAMETER WHERE FKEY='FBillParameterEntity'; INSERT INTO T_BAS_SYSPARAMETER (FORGID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (1,'BD_BarCodeParameter','FBillParameterEntity','"
                + rowsJson + "')");
        }

        private FormView OpenScan(string target)
        {
            var view = Client.Open("BD_BarCodeScan");
            // With a null target, the generated bill name stays empty, which the lookup and
            // stock-status tests rely on.
            if (target != null) view.Model.SetItemValueByID("FCreatedBillName", target);
            return view;
        }

        private static string Row(FormView view, int row)
        {
            // The lot is read from the row's Lot_Text property instead of through GetValue. An
            // empty value leaves a double space, as in "M10102/L7/6 M10102 L7  6 true", where the
            // rule gave no stock.
            return string.Join(" ", new[] { "FBarCode", "FMaterialId", "FLot", "FStockId", "FQty", "FIsValidCode" }.Select(k => ClientSession.Display(k == "FLot"
                ? ((DynamicObjectCollection)view.Model.DataObject["FScanDetailEntity"])[row]["Lot_Text"] : view.Model.GetValue(k, row))));
        }

        [Fact]
        public void ScanningParsesByMasterFileOrRuleAndMarksUnknownCodesRed()
        {
            var view = OpenScan("STK_InStock");
            view.Model.SetValue("FCKBarCodeRule", true);
            view.Model.SetItemValueByID("FBarCodeRule", 10141);
            // B10-1 is found in the master file, so its row takes that barcode's material, lot,
            // stock and quantity 5.
            view.Model.SetValue("FScanCode", "B10-1");
            // This code is not in the master file, so rule 10141 splits it at '/' into material
            // M10102, lot L7 and quantity 6. The rule has no stock item, so the stock stays empty.
            view.Model.SetValue("FScanCode", "M10102/L7/6");
            // This code is neither a master barcode nor splittable by the rule. The row is kept
            // with quantity 0, marked invalid and painted red.
            view.Model.SetValue("FScanCode", "M10102-L7");
            Assert.Equal("B10-1 M10101 L1 CK10111 5 true", Row(view, 0));
            Assert.Equal("M10102/L7/6 M10102 L7  6 true", Row(view, 1));
            Assert.Equal("M10102-L7    0 false", Row(view, 2));
            AssertLogged("forecolor FBarCode[2] = #FF0000");
            AssertLogged("notification: 条码【M10102-L7】在条码主档中不存在，也不符合条码规则！");
            // Each scan clears the input field so the next code can be entered.
            Assert.Equal("", view.Model.GetValue("FScanCode") ?? "");
        }

        [Fact]
        public void RepeatScanMergesSubtractsCopiesOrIsRefused()
        {
            // Parameters are looked up by the source bill name set below, not by the target bill.
            Params("[{\"FBillName\":\"PUR_PurchaseOrder\",\"FIsAllowScanRepeat\":\"1\",\"FIsMergeSameCode\":\"1\"}]");
            var view = OpenScan("STK_InStock");
            view.Model.SetItemValueByID("FSourceBillName", "PUR_PurchaseOrder");
            view.Model.SetValue("FScanCode", "B10-1");
            // With merging on, the second scan adds to the first row: 5 + 5 = 10.
            view.Model.SetValue("FScanCode", "B10-1");
            Assert.Equal(10m, view.Model.GetValue("FQty", 0));
            view.Model.SetValue("FAllowDelete", true);
            // FAllowDelete turns a repeat scan into a subtraction: 10 - 5 = 5. The next scan
            // brings the quantity to 0 and removes the row.
            view.Model.SetValue("FScanCode", "B10-1");
            Assert.Equal(5m, view.Model.GetValue("FQty", 0));
            view.Model.SetValue("FScanCode", "B10-1");
            Assert.Equal(0, view.Model.GetEntryRowCount("FScanDetailEntity"));
            view.Model.SetValue("FAllowDelete", false);
            Params("[{\"FBillName\":\"PUR_PurchaseOrder\",\"FIsAllowScanRepeat\":\"1\"}]");
            view.Model.SetValue("FSameCopy", true);
            // Without merging, FSameCopy makes each repeat scan a new, identical row.
            view.Model.SetValue("FScanCode", "B10-1");
            view.Model.SetValue("FScanCode", "B10-1");
            Assert.Equal(2, view.Model.GetEntryRowCount("FScanDetailEntity"));
            Assert.Equal(Row(view, 0), Row(view, 1));
            Params("[]");
            // With no parameter row for the source bill, a repeat scan is refused and the two rows
            // stay as they were.
            view.Model.SetValue("FScanCode", "B10-1");
            AssertLogged("notification: 不允许条码重复扫描！");
            Assert.Equal(2, view.Model.GetEntryRowCount("FScanDetailEntity"));
        }

        [Fact]
        public void LookupsKeepToBarcodeBillsTheRuleBillsAndTheTargetBillTypes()
        {
            var view = OpenScan(null);
            // The source bill lookup lists only forms that appear in the barcode item entries.
            view.F7("FSourceBillName", -1, null);
            AssertLogged("showform BOS_ObjectType list lookup filter=FID IN (SELECT FBILLFORMID FROM T_BD_BARCODEITEMENTRY)");
            view.Model.SetValue("FCKBarCodeRule", true);
            view.F7("FCreatedBillName", -1, null);
            // With FCKBarCodeRule checked, the target lookup needs a rule first. Once a rule is
            // chosen, the list is narrowed further to the bills linked to that rule.
            AssertLogged("notification: 请先选择条码规则！");
            view.Model.SetItemValueByID("FBarCodeRule", 10141);
            view.F7("FCreatedBillName", -1, null);
            AssertLogged("showform BOS_ObjectType list lookup filter=FID IN (SELECT FBILLFORMID FROM T_BD_BARCODEITEMENTRY) AND FID IN ('STK_InStock','PUR_PurchaseOrder','SAL_OUTSTOCK')");
            view.F7("FCreatedBillType", -1, null);
            AssertLogged("message: 请先选择生成单据名称！");
            view.Model.SetItemValueByID("FCreatedBillName", "STK_InStock");
            // The bill type lookup needs a target bill, then offers that form's bill types, here
            // BT10_IN.
            view.F7("FCreatedBillType", -1, null);
            Assert.Contains(Client.Log, l => l.StartsWith("showform BOS_BillType list lookup filter=FBILLTYPEID IN (") && l.Contains("'BT10_IN'"));
            view.Model.SetValue("FDefaultScanNumber", 0);
            // A default scan number of 0 is raised to 1.
            Assert.Equal(1, view.Model.GetValue("FDefaultScanNumber"));
            view.Model.SetValue("FCKBarCodeRule", false);
            // Unchecking the rule flag clears the chosen rule.
            Assert.Null(view.Model.GetValue("FBarCodeRule"));
        }

        [Fact]
        public void StockStatusBlocksBarcodesAlreadyInOrOut()
        {
            var view = OpenScan(null);
            // Without a target bill, no code is accepted.
            view.Model.SetValue("FScanCode", "B10-1");
            AssertLogged("message: 请先选择生成单据名称！");
            view.Model.SetItemValueByID("FCreatedBillName", "STK_InStock");
            // Inventory status '1' blocks B10-2 for an inbound target, and status '2' blocks B10-3
            // for an outbound one. Neither scan adds a row.
            view.Model.SetValue("FScanCode", "B10-2");
            AssertLogged("error: 当前条码【B10-2】已经入库，不允许扫描！");
            view.Model.SetItemValueByID("FCreatedBillName", "SAL_OUTSTOCK");
            view.Model.SetValue("FScanCode", "B10-3");
            AssertLogged("message: 当前条码【B10-3】已经出库，不允许扫描！");
            Assert.Equal(0, view.Model.GetEntryRowCount("FScanDetailEntity"));
        }

        [Fact]
        public void FifoBlocksOrWarnsWhenAnEarlierBarcodeIsInStock()
        {
            // FFIFO 3 refuses B10-1 outright. B10-2 carries the same material M10101, has an
            // earlier bill date and has inventory status '1'.
            Params("[{\"FBillName\":\"SAL_OUTSTOCK\",\"FFIFO\":\"3\"}]");
            var view = OpenScan("SAL_OUTSTOCK");
            view.Model.SetValue("FScanCode", "B10-1");
            AssertLogged("message: 当前条码【B10-1】对应的日期不是最早日期！");
            Assert.Equal(0, view.Model.GetEntryRowCount("FScanDetailEntity"));
            Params("[{\"FBillName\":\"SAL_OUTSTOCK\",\"FFIFO\":\"2\"}]");
            // FFIFO 2 asks a yes/no question instead, and the row is added only after a yes, as
            // the following assertions show.
            view.Model.SetValue("FScanCode", "B10-1");
            AssertLogged("message: 当前条码【B10-1】对应的日期不是最早日期！ [YesNo]");
            Assert.Equal(0, view.Model.GetEntryRowCount("FScanDetailEntity"));
            Client.Reply(true);
            Assert.Equal(1, view.Model.GetEntryRowCount("FScanDetailEntity"));
            view.Model.SetValue("FScanCode", "B10-1");
            // A no to the question leaves the single existing row.
            Client.Reply(false);
            Assert.Equal(1, view.Model.GetEntryRowCount("FScanDetailEntity"));
        }

        [Fact]
        public void MatchedScanCreatesTheTargetBillLinkedToTheSourceRows()
        {
            var view = OpenScan("STK_InStock");
            view.Model.SetItemValueByID("FCreatedBillType", "BT10_IN");
            view.Model.SetValue("FCKBarCodeRule", true);
            view.Model.SetItemValueByID("FBarCodeRule", 10141);
            view.Model.SetItemValueByID("FSourceBillName", "PUR_PurchaseOrder");
            // Matching needs both the source bill name and a chosen source bill, so this first
            // attempt only shows a message.
            view.Model.SetValue("FIsMapToSourceBill", true);
            AssertLogged("message: 匹配源单，请先输入源单单据类型和源单单据编号。");
            view.F7("FSourceBillId", -1, null);
            AssertLogged("showform PUR_PurchaseOrder list lookup");
            // Returning the bill id from the lookup fills the field with its number, PO10151, and
            // the flag is then set again.
            Client.Return("[\"10151\"]");
            Assert.Equal("PO10151", view.Model.GetValue("FSourceBillId"));
            view.Model.SetValue("FIsMapToSourceBill", true);
            // B10-1 is matched to PO row 101511 and M10102/L2/4 to row 101512. The order has no
            // row for M10103, so that code is refused.
            view.Model.SetValue("FScanCode", "B10-1");
            view.Model.SetValue("FScanCode", "M10103/L1/2");
            AssertLogged("error: 条码【M10103/L1/2】未找到匹配的行！");
            view.Model.SetValue("FScanCode", "M10102/L2/4");
            Assert.Equal(true, view.Model.GetValue("FIsMatched", 1));
            view.DoOperation("Save");
            view.ClickBarItem("tbSplitSubmit");
            var billNo = (string)view.Model.GetValue("FCreatedBillId");
            // The created inbound rows keep the scanned quantities and point back to the source
            // bill number and its entry ids.
            Assert.Equal("10101 5 PO10151 101511,10102 4 PO10151 101512", Scalar("SELECT string_agg(E.FMATERIALID || ' ' || round(E.FREALQTY) || ' ' || E.FSRCBILLNO || ' ' || E.FSRCENTRYID, ',' ORDER BY E.FSEQ) "
                + "FROM T_STK_INSTOCKENTRY E JOIN T_STK_INSTOCK H ON E.FID=H.FID WHERE H.FBILLNO='" + billNo + "'"));
        }

        [Fact]
        public void SplitSubmitCreatesTheBillFromTheSummaryAndPrefillsTheNextScan()
        {
            var view = OpenScan("STK_InStock");
            view.Model.SetValue("FCKBarCodeRule", true);
            view.Model.SetItemValueByID("FBarCodeRule", 10141);
            // With FIsSave on, splitting an unsaved scan is refused until the scan is saved.
            view.Model.SetValue("FIsSave", true);
            view.Model.SetValue("FScanCode", "B10-1");
            view.Model.SetValue("FScanCode", "M10101/L1/4");
            view.ClickBarItem("tbSplitSubmit");
            AssertLogged("error: 数据已更改,请先保存！");
            view.DoOperation("Save");
            // Both codes carry M10101 and lot L1, so Save builds one summary row with 5 + 4 = 9.
            Assert.Equal(1, view.Model.GetEntryRowCount("FScanSummaryEntity"));
            Assert.Equal(9m, view.Model.GetValue("FSumQty", 0));
            view.ClickBarItem("tbSplitSubmit");
            AssertLogged("message: 请录入生成单据类型以提交单据！");
            view.Model.SetItemValueByID("FCreatedBillType", "BT10_IN");
            view.DoOperation("Save");
            view.ClickBarItem("tbSplitSubmit");
            var billNo = (string)view.Model.GetValue("FCreatedBillId");
            // On success, the created bill number is stored in FCreatedBillId and the scan moves
            // to status B. The new bill itself is saved with status A and quantity 9.
            Assert.Contains("message: 生成单据【" + billNo + "】成功，共1行。" + Environment.NewLine, Client.Log);
            Assert.Equal("B", view.Model.GetValue("FDocumentStatus"));
            Assert.Equal("A 9", Scalar("SELECT H.FDOCUMENTSTATUS || ' ' || round(E.FREALQTY) FROM T_STK_INSTOCK H JOIN T_STK_INSTOCKENTRY E ON E.FID=H.FID WHERE H.FBILLNO='" + billNo + "'"));
            // The inbound bill sets B10-1's inventory status to '1'.
            Assert.Equal("1", Scalar("SELECT FBARCODEINVSTATUS FROM T_BD_BARCODEMAIN WHERE FBARCODE='B10-1'"));
            Assert.Equal("B", Scalar("SELECT FDOCUMENTSTATUS FROM T_BD_BARCODESCAN WHERE FID=" + view.Model.GetPKValue()));
            // A fresh scan is opened, and a second split on this scan is refused because it
            // already produced a bill.
            AssertLogged("showform BD_BarCodeScan bill status=ADDNEW");
            view.ClickBarItem("tbSplitSubmit");
            AssertLogged("error: 已经生成单据，不能重复生成。");
            var next = Client.OpenShown();
            // The fresh scan starts with this scan's rule, target bill and bill type.
            Assert.Equal("R10141 STK_InStock BT10_IN", ClientSession.Display(next.Model.GetValue("FBarCodeRule")) + " " + ClientSession.Display(next.Model.GetValue("FCreatedBillName"))
                + " " + ((DynamicObject)next.Model.GetValue("FCreatedBillType"))["Id"]);
        }

        [Fact]
        public void OutboundScansCreateTheOutStockAndPickingBillRows()
        {
            // The outbound targets need their own item entries. Property 28 maps the barcode's
            // stock to FStockId, and the quantity goes to FRealQty or FActualQty.
            Sql(@"INSERT INTO T_BAS_BILLTYPE VALUES ('BT10_OUT','CK10','SAL_OUTSTOCK'),('BT10_PICK','LL10','PRD_PickMtrl');
INSERT INTO T_META_OBJECTTYPE VALUES ('PRD_PickMtrl',100) ON CONFLICT (FID) DO UPDATE SET FMODELTYPEID=100;
INSERT INTO T_BD_BARCODERULETOBILL (FENTRYID,FID,FSEQ,FBILLID) VALUES (101417,10141,4,'PRD_PickMtrl');
INSERT INTO T_BD_BARCODEITEMENTRY VALUES (10136,4,3,'SAL_OUTSTOCK','','FMaterialId','物料'),(10137,19,3,'SAL_OUTSTOCK','','FRealQty','实发数量'),
 (10138,10121,3,'SAL_OUTSTOCK','','FLot','批号'),(10139,28,3,'SAL_OUTSTOCK','','FStockId','仓库'),(10140,4,4,'PRD_PickMtrl','','FMaterialId','物料'),
 (10141,19,4,'PRD_PickMtrl','','FActualQty','实发数量'),(10142,10121,4,'PRD_PickMtrl','','FLot','批号'),(10143,28,4,'PRD_PickMtrl','','FStockId','仓库');");
            // Scans one code into a fresh scan of the given target, saves, splits, and returns the
            // created bill number.
            string Create(string target, string billType, string code)
            {
                var view = OpenScan(target);
                view.Model.SetItemValueByID("FCreatedBillType", billType);
                view.Model.SetValue("FScanCode", code);
                view.DoOperation("Save");
                view.ClickBarItem("tbSplitSubmit");
                return (string)view.Model.GetValue("FCreatedBillId");
            }
            // The outbound row takes the master barcode's material, lot, stock and quantity, so
            // B10-1 gives 5.
            Assert.Equal("10101 L1 10111 5", Scalar("SELECT E.FMATERIALID || ' ' || E.FLOT || ' ' || E.FSTOCKID || ' ' || round(E.FREALQTY) FROM T_SAL_OUTSTOCKENTRY E "
                + "JOIN T_SAL_OUTSTOCK H ON E.FID=H.FID WHERE H.FBILLNO='" + Create("SAL_OUTSTOCK", "BT10_OUT", "B10-1") + "'"));
            Assert.Equal("10101 L1 10111 3", Scalar("SELECT E.FMATERIALID || ' ' || E.FLOT || ' ' || E.FSTOCKID || ' ' || round(E.FACTUALQTY) FROM T_PRD_PICKMTRLDATA E "
                + "JOIN T_PRD_PICKMTRL H ON E.FID=H.FID WHERE H.FBILLNO='" + Create("PRD_PickMtrl", "BT10_PICK", "B10-2") + "'"));
            // Both outbound bills set inventory status '2' on their barcodes.
            Assert.Equal("2 2", Scalar("SELECT string_agg(FBARCODEINVSTATUS, ' ') FROM T_BD_BARCODEMAIN WHERE FBARCODE IN ('B10-1','B10-2')"));
        }

        [Fact]
        public void AFailedGenerationClosesTheScanAsFailed()
        {
            // a target form without an entry (base data) cannot take the scan's rows
            Sql(@"INSERT INTO T_BAS_BILLTYPE VALUES ('BT10_STK','ST10','BD_STOCK'); INSERT INTO T_META_OBJECTTYPE VALUES ('BD_STOCK',100) ON CONFLICT (FID) DO UPDATE SET FMODELTYPEID=100;
INSERT INTO T_BD_BARCODERULETOBILL (FENTRYID,FID,FSEQ,FBILLID) VALUES (101417,10141,4,'BD_STOCK');");
            // Generation into a form that has no entry fails with an error.
            var view = OpenScan("BD_STOCK");
            view.Model.SetItemValueByID("FCreatedBillType", "BT10_STK");
            view.Model.SetValue("FScanCode", "B10-1");
            view.DoOperation("Save");
            view.ClickBarItem("tbSplitSubmit");
            Assert.StartsWith("error: 生成单据失败！", Last("error:"));
            // Closing after the failure saves the scan with status C.
            view.DoOperation("Close");
            Assert.Equal("C", Scalar("SELECT FDOCUMENTSTATUS FROM T_BD_BARCODESCAN WHERE FID=" + view.Model.GetPKValue()));
        }

        [Fact]
        public void ClearEmptiesTheScanAndCloseSavesItIntoTheScanLog()
        {
            // The auto-save parameter is stored for the purchase order, so it applies only once
            // that source bill name is set below.
            Params("[{\"FBillName\":\"PUR_PurchaseOrder\",\"FAutoSaveScanRecord\":\"1\"}]");
            var view = OpenScan("STK_InStock");
            view.Model.SetValue("FScanCode", "B10-1");
            view.DoOperation("Save");
            view.ClickEntryBarItem("tbBtnClear");
            // Clear empties both the detail entry and the summary entry.
            Assert.Equal(0, view.Model.GetEntryRowCount("FScanDetailEntity") + view.Model.GetEntryRowCount("FScanSummaryEntity"));
            view.Model.SetItemValueByID("FSourceBillName", "PUR_PurchaseOrder");
            view.Model.SetValue("FScanCode", "B10-1");
            view.ClickBarItem("tbBtnScanLog");
            AssertLogged("showform BD_BarCodeScanLog list");
            view.DoOperation("Close");
            Assert.True(view.IsClosed);
            // The log file lives under K3_LOG, or under the temp K3Cloud/Log folder, and is named
            // UNW plus today's date. Its last line is the scan's timing entry.
            var log = System.IO.Path.Combine(Environment.GetEnvironmentVariable("K3_LOG") ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "K3Cloud", "Log"), "UNW" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Matches("ScanEdit\\[[-0-9a-f]+\\] end, \\d+ ms", System.IO.File.ReadAllLines(log).Last());
            // Close kept the unsaved B10-1 scan in the scan entry table, and the scan log list
            // shows it with status Z.
            Assert.Equal("B10-1", Scalar("SELECT FBARCODE FROM T_BD_BARCODESCANENTRY WHERE FID=" + view.Model.GetPKValue()));
            Assert.Contains(Client.OpenShown().Show(), l => l.Contains("Id=" + view.Model.GetPKValue() + " FDocumentStatus=Z FCreatedBillName=STK_InStock"));
        }

        [Fact]
        public void BillSnListChecksEachSnBarcodeAgainstTheBillRow()
        {
            // The scan configuration matches on FMaterialId, so an SN fits a row only if it has
            // the same material. Both bill rows carry material 10101.
            Sql(@"INSERT INTO T_STK_INSTOCK VALUES (10161,'RK10161','BT10_IN',1,'A'); INSERT INTO T_STK_INSTOCKENTRY (FENTRYID,FID,FSEQ,FMATERIALID,FREALQTY) VALUES (101611,10161,1,10101,2),(101612,10161,2,10101,1);
INSERT INTO T_SCANCONFIGURATION (FID,FBILLNO,FSOURCEEBILL,FTARGETBILL) VALUES (10171,'SC10171','STK_InStock','STK_InStock');
INSERT INTO T_SCANCONFIGURATIONENTRY (FENTRYID,FID,FSEQ,FFIELDKEY,FISMATCH) VALUES (101711,10171,1,'FMaterialId','1');");
            var bill = Client.Open("STK_InStock", "10161");
            bill.ClickEntryBarItem("EditBillBarcodeList");
            // The first open passes the bill, its first row and isedit 0 as parameters, so it
            // opens as a new list.
            AssertLogged("showform UN_BillBarcodeList bill status=ADDNEW pk=0 params={\"_src_isedit\":\"0\",\"_src_pkId\":\"10161\",\"_src_rowId\":\"101611\",\"_src_formId\":\"STK_InStock\"}");
            var list = Client.OpenShown();
            list.Model.SetValue("FBarCodeBillBarList", "SN10-1");
            // Scanning or saving without a scan configuration is refused.
            AssertLogged("error: 请选择扫描配置！");
            list.ClickBarItem("tbSaveBillBarList");
            AssertLogged("error: 扫描配置不能为空！");
            list.F7("FSCANCONFIG", -1, null);
            Client.Return("[\"10171\"]");
            list.Model.SetValue("FBarCodeBillBarList", "B10-1");
            // B10-1 belongs to the material rule and is not an SN, so it is treated as unknown.
            // SN10-2 exists, but its material 10102 differs from the row's 10101.
            AssertLogged("error: SN条码不存在，请核实！");
            list.Model.SetValue("FBarCodeBillBarList", "SN10-2");
            AssertLogged("error: 当前SN和原单单据不匹配，请核实！");
            list.Model.SetValue("FBarCodeBillBarList", "SN10-1");
            list.DoOperation("Save");
            // The saved list records the bill id and entry id, the SN's material, and the
            // configuration number.
            Assert.Equal("10101 SN10-1 SC10171", Scalar("SELECT E.FMATERIALID || ' ' || E.FBARCODE || ' ' || H.FSCANCONFIG FROM T_UN_BILLBARCODELISTENTITY E JOIN T_UN_BILLBARCODELIST H ON E.FID=H.FID WHERE H.FBILLID='10161' AND H.FBILLENTRYID='101611'"));
            bill.ClickEntryBarItem("EditBillBarcodeList");
            // Once a list exists for the row, it reopens in edit mode by its primary key.
            AssertLogged("showform UN_BillBarcodeList bill status=EDIT pk=" + list.Model.GetPKValue() + " params={\"_src_isedit\":\"1\"}");
            bill.ClickBarItem("SelectBillBarcodeList");
            // The select button lists every barcode list of the bill.
            AssertLogged("showform UN_BillBarcodeList list lookup filter= FBILLID='10161' ");
            var second = Client.Open("UN_BillBarcodeList", null, new System.Collections.Generic.Dictionary<string, object> {
                { "_src_isedit", "0" }, { "_src_pkId", "10161" }, { "_src_rowId", "101612" }, { "_src_formId", "STK_InStock" } });
            second.F7("FSCANCONFIG", -1, null);
            Client.Return("[\"10171\"]");
            // An SN already listed on one row of the bill is refused on another row of the same
            // bill.
            second.Model.SetValue("FBarCodeBillBarList", "SN10-1");
            AssertLogged("error: 当前单据已存在该SN条码，请核实！");
        }
    }
}

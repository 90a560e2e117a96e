/*
 * Integration tests drive the barcode count list form through a test client and check its effects
 * in the database. The constructor seeds every row and Dispose deletes them, including rows the
 * tests create themselves; xUnit builds a new instance around each test. The seed ties count list
 * BI13671 to count bill PD13661 and scan configuration 13681. Its three entries are C2 counted, C1
 * not counted, and C3 counted in stock 13611 though its master row holds 13612. Tests press
 * buttons, answer prompts with Client.Reply and read results through Codes, CountRows and Rows,
 * waiting with Done for background updates.
 */
using System;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>The barcode count list (BD_BarcodeInventoryData): its stock-count bill, its barcodes, and the updates it makes.</summary>
    public class StockCountTests : K3Test, IDisposable
    {
        public StockCountTests()
        {
            // The import test expects C4, C5 and C6 to be left out, and each differs from the
            // imported barcodes in one way: C4 uses rule 13622, C5 lies in stock 13613, which
            // scheme 13651 does not name, and C6 has stock status 2. C1 carries lot L1 and out
            // quantity 1 and is packed in PK13641. The count bill starts with one row, material
            // 13601 in stock 13611. The scan configuration targets STK_StockCountInput, has its
            // update-barcode-quantity flag set, and matches on material and stock but not on count
            // quantity.
            Sql(@"INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FUSEORGID, FMASTERID) VALUES (13601,'M13601',1,13601),(13602,'M13602',1,13602);
INSERT INTO T_BD_MATERIALSTOCK VALUES (13601,'0','0','0'),(13602,'0','0','0');
INSERT INTO T_BD_STOCK VALUES (13611,'CK13611',1),(13612,'CK13612',1),(13613,'CK13613',1);
INSERT INTO T_BD_BARCODERULE (FID, FNUMBER, FBARCODETYPE) VALUES (13621,'R13621','MaterialBarCode'),(13622,'R13622','Outer');
INSERT INTO T_BD_BARCODEMAIN (FID, FBARCODE, FMATERIALID, FQTY, FOUTQTY, FSTOCKID, FBARCODEINVSTATUS, FFORBIDSTATUS, FBARCODERULE, FLOT_TEXT) VALUES
 (13631,'C1',13601,5,1,13611,'1','A',13621,'L1'),(13632,'C2',13601,3,0,13611,'1','A',13621,''),(13633,'C3',13602,4,0,13612,'1','A',13621,''),
 (13634,'C4',13602,1,0,13612,'1','A',13622,''),(13635,'C5',13602,2,0,13613,'1','A',13621,''),(13636,'C6',13601,2,0,13611,'2','A',13621,'');
INSERT INTO T_UN_PACKAGING (FID, FPACKAGING) VALUES (13641,'PK13641'); INSERT INTO T_UN_PACKAGINGENTRY (FENTRYID, FID, FSEQ, FENTRYBARCODE) VALUES (136411,13641,1,'C1');
INSERT INTO T_STK_STKCOUNTSCHEME VALUES (13651,1,13611,13612,0,0);
INSERT INTO T_STK_STKCOUNTINPUT VALUES (13661,'PD13661','1',13651);
INSERT INTO T_STK_STKCOUNTINPUTENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FSTOCKID) VALUES (136611,13661,1,13601,13611);
INSERT INTO T_BD_BARCODEINVENTORYDATA VALUES (13671,'BI13671','PD13661','13661',13681);
INSERT INTO T_BD_BARCODEINVENTORYDATAENTRY (FENTRYID, FID, FSEQ, FBARCODE, FISINVENTORY, FMATERIALID, FSTOCKID, FQTY, FINVENTORYSTOCKID, FLOT_TEXT) VALUES
 (136711,13671,1,'C2','1',13601,13611,3,0,' '),(136712,13671,2,'C1','0',13601,13611,5,0,'L1'),(136713,13671,3,'C3','1',13602,13612,6,13611,' ');
INSERT INTO T_META_OBJECTTYPE VALUES ('STK_StockCountInput',100);
INSERT INTO T_SCANCONFIGURATION (FID, FNAME, FTARGETBILL, FUPDATEBARCODEQTY) VALUES (13681,'盘点13681','STK_StockCountInput','1');
INSERT INTO T_SCANCONFIGURATIONENTRY (FENTRYID, FID, FSEQ, FFIELDKEY, FUNINDEX, FISMATCH, FISENABLE) VALUES (136811,13681,1,'FMaterialId',1,'1','1'),(136812,13681,2,'FStockId',2,'1','1'),(136813,13681,3,'FCountQty',3,'0','1');
INSERT INTO T_BD_BARCODEITEM (FID, FNAME, FBARCODEFIELDKEY, FTYPE, FDOCUMENTSTATUS) VALUES (13691,'仓库','FStockId','BaseData','C');
INSERT INTO T_BD_BARCODEITEMENTRY (FENTRYID, FID, FSEQ, FBILLFORMID, FFIELDKEY) VALUES (136911,4,9,'STK_StockCountInput','FMaterialId'),(136912,13691,1,'STK_StockCountInput','FStockId'),(136913,19,9,'STK_StockCountInput','FCountQty');");
        }

        public void Dispose()
        {
            // Besides the seeded rows, it removes what the tests add: serials of count entry
            // 136612, any count list saved against count bill 13661, entries whose barcode is C
            // followed by one character, the async scan record of PD13661, the USERDEFINE
            // parameters, and the lot and inventory rows of the production-date test.
            Sql(@"DELETE FROM T_BD_MATERIAL WHERE FMATERIALID IN (13601,13602); DELETE FROM T_BD_MATERIALSTOCK WHERE FMATERIALID IN (13601,13602); DELETE FROM T_BD_STOCK WHERE FSTOCKID BETWEEN 13611 AND 13613;
DELETE FROM T_BD_BARCODERULE WHERE FID IN (13621,13622); DELETE FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 13631 AND 13636; DELETE FROM T_UN_PACKAGING WHERE FID=13641; DELETE FROM T_UN_PACKAGINGENTRY WHERE FID=13641;
DELETE FROM T_STK_STKCOUNTSCHEME WHERE FID=13651; DELETE FROM T_STK_STKCOUNTINPUT WHERE FID=13661; DELETE FROM T_STK_STKCOUNTINPUTSERIAL WHERE FENTRYID=136612; DELETE FROM T_STK_STKCOUNTINPUTENTRY WHERE FID=13661;
DELETE FROM T_BD_BARCODEINVENTORYDATA WHERE FID=13671 OR FSTOCKCOUNTID='13661'; DELETE FROM T_BD_BARCODEINVENTORYDATAENTRY WHERE FID=13671 OR FBARCODE LIKE 'C_';
DELETE FROM T_META_OBJECTTYPE WHERE FID='STK_StockCountInput'; DELETE FROM T_SCANCONFIGURATION WHERE FID=13681; DELETE FROM T_SCANCONFIGURATIONENTRY WHERE FID=13681;
DELETE FROM T_BD_BARCODEITEM WHERE FID=13691; DELETE FROM T_BD_BARCODEITEMENTRY WHERE FENTRYID BETWEEN 136911 AND 136913; DELETE FROM T_BD_ASYNCBILLSCANDATA WHERE FSRCBILLNO='PD13661';
DELETE FROM T_BAS_SYSPARAMETER WHERE FPARAMETEROBJID='USERDEFINE'; DELETE FROM T_BD_LOTMASTER WHERE FLOTID=13601; DELETE FROM T_STK_INVENTORY WHERE FID='INV13601';");
        }

        /// <summary>
        /// Gives one 'barcode stock-status forbid-status qty out-qty stock' group per master row C1
        /// to C3, in FID order and joined by commas. The seeded C1, for example, gives 'C1 1 A 5 1
        /// 13611'. Quantities are rounded so that decimal columns compare as whole numbers.
        /// </summary>
        private static string Codes()
        {
            return Convert.ToString(Scalar(@"SELECT string_agg(FBARCODE || ' ' || FBARCODEINVSTATUS || ' ' || FFORBIDSTATUS || ' ' || round(FQTY) || ' ' || round(FOUTQTY) || ' ' || FSTOCKID, ',' ORDER BY FID)
FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 13631 AND 13633"));
        }

        /// <summary>Waits for the background update to write its result on the count list.</summary>
        private static void Done()
        {
            // Polls the list's FDATASTATUS every 100 ms, at most 300 times, while it is blank or
            // P, and returns on any other value such as F. It does not fail on timeout; the
            // assertions that follow then see the unfinished state.
            for (int i = 0; i < 300 && Convert.ToString(Scalar("SELECT FDATASTATUS FROM T_BD_BARCODEINVENTORYDATA WHERE FID=13671")).Trim() is string s && (s == "" || s == "P"); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Lists the count bill's rows as 'material stock count-qty' in FSEQ order, e.g. '13601
        /// 13611 3' once C2's quantity of 3 is written into the seeded row.
        /// </summary>
        private static string CountRows()
        {
            return Convert.ToString(Scalar("SELECT string_agg(FMATERIALID || ' ' || FSTOCKID || ' ' || round(FCOUNTQTY), ',' ORDER BY FSEQ) FROM T_STK_STKCOUNTINPUTENTRY WHERE FID=13661"));
        }

        [Fact]
        public void CountListTakesTheCountBillAndBarcodesFromTheMasterFileAndTheScheme()
        {
            // On a new, empty list, importing barcodes before a count bill is chosen only logs an
            // error.
            var view = Client.Open("BD_BarcodeInventoryData");
            view.ClickBarItem("TBIMPORTBARCODE");
            AssertLogged("error: 请先选择盘点单号!");
            // F7 on the count bill number opens the count-bill list as a lookup; returning id
            // 13661 fills in its number PD13661.
            view.F7("FStockCountNumber", -1, null);
            AssertLogged("showform STK_StockCountInput list lookup");
            Client.Return("[\"13661\"]");
            Assert.Equal("PD13661", view.Model.GetValue("FStockCountNumber"));
            // The list is saved before any barcode is imported, so updating the count bill is
            // refused.
            view.DoOperation("Save");
            view.ClickBarItem("TBUPDATEINVENTORY");
            AssertLogged("error: 未更新盘点清单，不允许更新盘点作业表！");
            // Picks C2, C1 and C4 by their master ids. The import then yields C2 and C1 in that
            // order, plus C3, which was not picked but lies in stock 13612 of the scheme, while C4
            // stays out.
            view.F7("FBarCode", -1, null);
            Client.Return("[\"13632\",\"13631\",\"13634\"]");
            view.ClickBarItem("TBIMPORTBARCODE");
            Assert.Equal(new[] { "C2 M13601  CK13611 3", "C1 M13601 L1 CK13611 5", "C3 M13602  CK13612 4" }, Rows(view));
            // Row 1 is C1, so its pack barcode is PK13641, whose packaging entry holds C1.
            Assert.Equal("PK13641", view.Model.GetValue("FPackBarCode", 1));
        }

        /// <summary>
        /// Renders each FEntity row as 'barcode material lot stock qty', reading the lot from the
        /// entry's Lot_Text in the data object. A blank lot leaves two spaces, as in 'C2 M13601
        /// CK13611 3', and the quantity is printed without decimals.
        /// </summary>
        private static string[] Rows(Kingdee.BOS.Core.Engine.FormView view)
        {
            var rows = new string[view.Model.GetEntryRowCount("FEntity")];
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = string.Join(" ", view.Model.GetValue("FBarCode", i), (view.Model.GetValue("FMaterialId", i) as Kingdee.BOS.Orm.DataEntity.DynamicObject)?["Number"],
                    view.Model.DataObject["FEntity"] is Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection c ? c[i]["Lot_Text"] : null,
                    (view.Model.GetValue("FStockId", i) as Kingdee.BOS.Orm.DataEntity.DynamicObject)?["Number"], Convert.ToDecimal(view.Model.GetValue("FQty", i)).ToString("0"));
            }
            return rows;
        }

        [Fact]
        public void UpdateInventoryQueuesTheCountedBarcodesIntoTheCountBill()
        {
            // Updating from the seeded list runs in the background once the prompt is confirmed,
            // so Done waits for the data status to leave blank or P.
            var view = Client.Open("BD_BarcodeInventoryData", "13671");
            view.ClickBarItem("TBUPDATEINVENTORY");
            Client.Reply(true);
            Done();
            // C2's count of 3 goes into the existing row for material 13601 in stock 13611. C3
            // adds a row for material 13602 in its counted stock 13611 with 6, and uncounted C1
            // adds nothing.
            Assert.Equal("13601 13611 3,13602 13611 6", CountRows());
            // The scanned data is also recorded as an async scan row keyed by source bill number
            // PD13661, with status 1.
            Assert.Equal("1", Convert.ToString(Scalar("SELECT FSTATUS FROM T_BD_ASYNCBILLSCANDATA WHERE FSRCBILLNO='PD13661'")));
            // After a refresh the list shows F, and a second update is refused.
            view.Refresh();
            Assert.Equal("F", view.Model.GetValue("FDataStatus"));
            view.ClickBarItem("TBUPDATEINVENTORY");
            AssertLogged("error: 已更新盘点作业表，不允许再次更新!");
        }

        [Fact]
        public void UpdateInventoryDirectlyMatchesTheCountRowsAndSetsTheBarcodeQuantities()
        {
            // STOCKTAKING_UPDATESTYLE 1 under USERDEFINE selects the direct update. Material 13602
            // becomes serial managed, and C3's list entry gets serial S3. The count bill gets a
            // second row for 13602 in stock 13611 that already lists serial S9.
            Sql(@"INSERT INTO T_BAS_SYSPARAMETER (FORGID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (0,'USERDEFINE','STOCKTAKING_UPDATESTYLE','1');
UPDATE T_BD_MATERIALSTOCK SET FISSNMANAGE='1' WHERE FMATERIALID=13602; UPDATE T_BD_BARCODEINVENTORYDATAENTRY SET FSERIALNO='S3' WHERE FENTRYID=136713;
INSERT INTO T_STK_STKCOUNTINPUTENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FSTOCKID) VALUES (136612,13661,2,13602,13611);
INSERT INTO T_STK_STKCOUNTINPUTSERIAL (FDETAILID, FENTRYID, FSEQ, FSERIALNO) VALUES (136613,136612,1,'S9');");
            var view = Client.Open("BD_BarcodeInventoryData", "13671");
            view.ClickBarItem("TBUPDATEINVENTORY");
            Client.Reply(true);
            Done();
            // The count rows match the queued test: C2 fills row 1 with 3, C3 fills row 2 with 6.
            Assert.Equal("13601 13611 3,13602 13611 6", CountRows());
            // In entry 136612 the listed serial S9, which was not counted, gets status 0 and the
            // loss flag, and the counted S3 is added with status 1 and the gain flag.
            Assert.Equal("S9 0 1 0,S3 1 0 1", Scalar("SELECT string_agg(FSERIALNO || ' ' || FSTATUS || ' ' || FISLOSS || ' ' || FISGAIN, ',' ORDER BY FSEQ) FROM T_STK_STKCOUNTINPUTSERIAL WHERE FENTRYID=136612"));
            // The list's execution info holds the count bill's save message.
            Assert.Equal("保存单据成功!", Scalar("SELECT FEXEINFO FROM T_BD_BARCODEINVENTORYDATA WHERE FID=13671"));
            // the barcode quantities are written after the result
            const string codes = "C1 1 A 5 1 13611,C2 1 A 3 0 13611,C3 1 A 6 0 13612";
            // Polls at most 100 times, 100 ms apart. Only C3 changes: its quantity 4 becomes the
            // counted 6, while its stock stays 13612.
            for (int i = 0; i < 100 && Codes() != codes; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(codes, Codes());
        }

        [Fact]
        public void LossOutProfitInAndMoveSetTheMasterFile()
        {
            // Loss-out, profit-in and the stock move each ask for confirmation, answered yes in
            // turn.
            var view = Client.Open("BD_BarcodeInventoryData", "13671");
            view.ClickBarItem("TBINVENTORYLOSSOUT");
            Client.Reply(true);
            view.ClickBarItem("TBINVENTORYPROFITIN");
            Client.Reply(true);
            view.ClickBarItem("TBUPDATEBARCODESTOCK");
            Client.Reply(true);
            AssertLogged("message: 更新条码仓库仓位成功！");
            // Uncounted C1 ends with stock status 2, C2 is unchanged, and C3 moves to its counted
            // stock 13611 keeping quantity 4.
            Assert.Equal("C1 2 A 5 1 13611,C2 1 A 3 0 13611,C3 1 A 4 0 13611", Codes());
        }

        [Fact]
        public void EntryButtonsSpareTheCountedBarcodesAndAskBeforeDeletingThem()
        {
            var view = Client.Open("BD_BarcodeInventoryData", "13671");
            // Selects C2, counted, and C1, not counted; forbidding names C2 as counted.
            view.GetControl<EntryGrid>("FEntity").SelectedRows = new[] { 0, 1 };
            view.ClickEntryBarItem("TBFORBIDBARCODE");
            AssertLogged("message: 条码【C2】为已盘！");
            view.ClickEntryBarItem("TBRENEWSTATUS");
            // After forbidding and restoring status only C1 has changed, to stock status 2 and
            // forbid status B.
            Assert.Equal("C1 2 B 5 1 13611,C2 1 A 3 0 13611,C3 1 A 4 0 13612", Codes());
            view.GetControl<EntryGrid>("FEntity").SelectedRows = new[] { 1 };
            // Deleting uncounted C1 at index 1 needs no prompt and leaves C2 and C3.
            view.ClickEntryBarItem("TBDELETEENTRY");
            Assert.Equal("C2,C3", view.Model.GetValue("FBarCode", 0) + "," + view.Model.GetValue("FBarCode", 1));
            view.GetControl<EntryGrid>("FEntity").SelectedRows = new[] { 0 };
            // Deleting counted C2 asks a yes/no question first; answering yes removes it and
            // leaves only C3.
            view.ClickEntryBarItem("TBDELETEENTRY");
            AssertLogged("message: 选择的条码包含已盘点的条码，确认是否需要删除。 [YesNo]");
            Client.Reply(true);
            Assert.Equal(1, view.Model.GetEntryRowCount("FEntity"));
        }

        [Fact]
        public void ReportsOpenForTheListAndProductionDatesComeFromTheLotStock()
        {
            // Material 13601 gets the FISKFPERIOD flag, lot L1 gets lot master id 13601, and stock
            // 13611 gets an inventory row for that lot carrying a production date.
            Sql("UPDATE T_BD_MATERIALSTOCK SET FISKFPERIOD='1' WHERE FMATERIALID=13601; INSERT INTO T_BD_LOTMASTER (FLOTID, FNUMBER, FMATERIALID, FCREATEORGID) VALUES (13601,'L1',13601,1); INSERT INTO T_STK_INVENTORY VALUES (13601,13601,'2026-01-05',5,'INV13601',0,13611,0,'2027-01-05')");
            var view = Client.Open("BD_BarcodeInventoryData", "13671");
            // The location-difference report opens with the list's bill number and type WZYC as
            // its parameters.
            view.ClickBarItem("TBVIEWDIFFLOCREPORT");
            AssertLogged("showform UNW_BarcodeInventoryAbPosReport params={\"FBarcodeInventoryNumber\":\"BI13671\",\"Type\":\"WZYC\"}");
            // Updating production dates fills row 1, C1 with lot L1, from that inventory row; row
            // 0, C2 with a blank lot, stays null.
            view.ClickBarItem("TBBTNUPDATEPRODUCTIONDATE");
            Assert.Equal(new DateTime(2026, 1, 5), view.Model.GetValue("FInventoryProductionDate", 1));
            Assert.Null(view.Model.GetValue("FInventoryProductionDate", 0));
        }

        [Fact]
        public void ResultReportsListTheNormalMovedUncountedAndSurplusCodes()
        {
            // C7 is counted in stock 13613 but has stock 0 on the list, so it has no book stock.
            Sql("INSERT INTO T_BD_BARCODEINVENTORYDATAENTRY (FENTRYID, FID, FSEQ, FBARCODE, FISINVENTORY, FMATERIALID, FSTOCKID, FQTY, FINVENTORYSTOCKID) VALUES (136714,13671,4,'C7','1',13601,0,1,13613)");
            var view = Client.Open("BD_BarcodeInventoryData", "13671");
            // Each report button opens a report, fetched through Client.OpenShown, whose rows are
            // joined as 'barcode stock counted-stock'.
            var reports = new[] { "TBVIEWNORMALREPORT", "TBVIEWDIFFLOCREPORT", "TBVIEWNOORLESSREPORT", "TBVIEWSURPLUSREPORT" }.Select(key =>
            {
                view.ClickBarItem(key);
                var report = (Kingdee.BOS.Core.Engine.ReportView)Client.OpenShown();
                return string.Join(",", report.Model.DataSource.Rows.Cast<DataRow>().Select(r => r["FBARCODE"] + " " + r["FSTOCKNAME"] + " " + r["FINVENTORYSTOCKNAME"]));
            }).ToArray();
            // The normal report lists C2, location difference lists C3 (book CK13612, counted
            // CK13611), not-counted lists C1, and surplus lists C7 with an empty book stock.
            Assert.Equal(new[] { "C2 CK13611 ", "C3 CK13612 CK13611", "C1 CK13611 ", "C7  CK13613" }, reports);
        }
    }
}

/*
 * Exercises five reports against rows that the constructor seeds and Dispose deletes: the product
 * and raw-material barcode traces, barcode stock, stock-count status and scan records. Most tests
 * open a report's filter form through the shared Client, set filter values, press FBTNOK and read
 * the view from Client.LastReport. Run and ByLookup wrap that sequence. Column and Rows flatten a
 * report's data rows into strings so one Assert.Equal can compare them. Other checks read messages
 * and opened forms from the client log. All seeded ids fall in the 15000s, so Dispose can remove
 * them by id, range or prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.Engine;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>The reports: product and raw-material trace, barcode stock, stock-count status and scan records.</summary>
    public class ReportTests : K3Test, IDisposable
    {
        /// <summary>
        /// Seeds two materials: 15001 is batch-managed, and its barcode R1 carries a lot, location,
        /// unit and aux value; 15002 has barcode R2 with none of these. It also seeds their
        /// inventory, four scans with the bills behind them, and a stock count with its barcode
        /// count entries. Inventory for 15002 also has a zero-quantity row, I15-3.
        /// </summary>
        public ReportTests()
        {
            Sql(@"INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FUSEORGID, FNAME, FMASTERID, FSPECIFICATION) VALUES (15001,'M15001',1,'螺栓',15001,'M8'),(15002,'M15002',1,'螺母',15002,'M6');
INSERT INTO T_BD_MATERIALSTOCK (FMATERIALID, FISSNMANAGE, FISBATCHMANAGE, FISKFPERIOD) VALUES (15001,'0','1','0'),(15002,'0','0','0');
INSERT INTO T_BD_STOCK (FSTOCKID, FNUMBER, FUSEORGID, FNAME) VALUES (15011,'CK15011',1,'原料仓');
INSERT INTO T_BAS_FLEXVALUESDETAIL (FID, FNUMBER) VALUES (15021,'A-15021'),(15022,'A-15022');
INSERT INTO T_BD_LOTMASTER (FLOTID, FNUMBER, FMATERIALID) VALUES (15031,'L15',15001);
INSERT INTO T_BD_UNIT VALUES (15041,'Pcs','个');
INSERT INTO T_BD_FLEXAUXPROPERTY (FID, FNUMBER, FNAME) VALUES (100001,'COLOR','颜色') ON CONFLICT DO NOTHING;
INSERT INTO T_BD_FLEXSITEMDETAILV (FID, FF100001) VALUES (15051,'红');
INSERT INTO T_BD_BARCODEMAIN (FID, FBARCODE, FMATERIALID, FQTY, FSTOCKID, FSTOCKLOCID, FLOT, FLOT_TEXT, FBARCODEINVSTATUS, FCHECKSTATUS, FUNITID, FAUXPROPID) VALUES
 (15061,'R1',15001,5,15011,15021,15031,'L15','1','A',15041,15051),(15062,'R2',15002,3,15011,0,0,'','1','A',0,0);
INSERT INTO T_STK_INVENTORY (FMATERIALID, FLOT, FBASEQTY, FID, FSTOCKID, FSTOCKLOCID, FSTOCKORGID) VALUES (15001,15031,5,'I15-1',15011,15021,1),(15002,0,3,'I15-2',15011,0,1),(15002,0,0,'I15-3',15011,0,1);
INSERT INTO T_PRD_INSTOCK VALUES (15071,'SCRK15','2026-12-05'); INSERT INTO T_PRD_INSTOCKENTRY VALUES (150711,15071,1,'MO15');
INSERT INTO T_PRD_PICKMTRL VALUES (15072,'SCLL15','2026-12-03'); INSERT INTO T_PRD_PICKMTRLDATA VALUES (150721,15072,1,'MO15');
INSERT INTO T_SAL_OUTSTOCK VALUES (15073,'XSCK15','2026-12-08'); INSERT INTO T_STK_INSTOCK (FID, FBILLNO, FDATE) VALUES (15074,'CGRK15','2026-12-01');
INSERT INTO T_UN_SCANRSHEAD (FID, FBARCODE, FBILLFORMID, FBARCODEQTY, FBIZDATE, FBILLNUM, FBILLNUMBER, FSCANUSERID, FCREATEORGID, FITEMID) VALUES
 (15081,'R1','PRD_INSTOCK',5,'2026-12-05','SCRK15',15071,1,1,'15001'),(15082,'R1','SAL_OUTSTOCK',5,'2026-12-08','XSCK15',15073,1,1,'15001'),
 (15083,'R2','PRD_PickMtrl',3,'2026-12-03','SCLL15',15072,1,1,'15002'),(15084,'R2','STK_InStock',3,'2026-12-01','CGRK15',15074,1,1,'15002');
INSERT INTO T_STK_STKCOUNTSCHEME (FID, FSTOCKORGID, FCREATEDATE) VALUES (15091,1,'2026-12-01');
INSERT INTO T_STK_STKCOUNTINPUT VALUES (15092,'PD15092','1',15091);
INSERT INTO T_STK_STKCOUNTINPUTENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FSTOCKID, FSTOCKLOCID, FLOT_TEXT, FACCTQTY, FCOUNTQTY) VALUES
 (150921,15092,1,15001,15011,15021,'L15',10,5),(150922,15092,2,15002,15011,0,' ',3,3),(150923,15092,3,15002,15011,15022,' ',4,0);
INSERT INTO T_BD_BARCODEINVENTORYDATA (FID, FBILLNO, FSTOCKCOUNTNUMBER, FSTOCKCOUNTID, FORGID) VALUES (15093,'BI15093','PD15092',15092,1);
INSERT INTO T_BD_BARCODEINVENTORYDATAENTRY (FENTRYID, FID, FSEQ, FBARCODE, FISINVENTORY, FMATERIALID, FINVENTORYSTOCKID, FINVENTORYSTOCKLOCID, FINVENTORYLOT_TEXT, FQTY) VALUES
 (150931,15093,1,'R1','1',15001,15011,15021,'L15',5),(150932,15093,2,'R2','1',15002,15011,0,' ',3);");
        }

        public void Dispose()
        {
            // Also deletes supplier 15101, which only the product-trace test inserts. That
            // supplier row is removed even when that test fails partway.
            Sql(@"DELETE FROM T_BD_MATERIAL WHERE FMATERIALID IN (15001,15002); DELETE FROM T_BD_SUPPLIER WHERE FSUPPLIERID=15101; DELETE FROM T_BD_MATERIALSTOCK WHERE FMATERIALID IN (15001,15002); DELETE FROM T_BD_STOCK WHERE FSTOCKID=15011;
DELETE FROM T_BAS_FLEXVALUESDETAIL WHERE FID IN (15021,15022); DELETE FROM T_BD_LOTMASTER WHERE FLOTID=15031; DELETE FROM T_BD_UNIT WHERE FUNITID=15041; DELETE FROM T_BD_FLEXSITEMDETAILV WHERE FID=15051;
DELETE FROM T_BD_BARCODEMAIN WHERE FID IN (15061,15062); DELETE FROM T_STK_INVENTORY WHERE FID LIKE 'I15-%'; DELETE FROM T_PRD_INSTOCK WHERE FID=15071; DELETE FROM T_PRD_INSTOCKENTRY WHERE FID=15071;
DELETE FROM T_PRD_PICKMTRL WHERE FID=15072; DELETE FROM T_PRD_PICKMTRLDATA WHERE FID=15072; DELETE FROM T_SAL_OUTSTOCK WHERE FID=15073; DELETE FROM T_STK_INSTOCK WHERE FID=15074;
DELETE FROM T_UN_SCANRSHEAD WHERE FID BETWEEN 15081 AND 15084; DELETE FROM T_STK_STKCOUNTSCHEME WHERE FID=15091; DELETE FROM T_STK_STKCOUNTINPUT WHERE FID=15092;
DELETE FROM T_STK_STKCOUNTINPUTENTRY WHERE FID=15092; DELETE FROM T_BD_BARCODEINVENTORYDATA WHERE FID=15093; DELETE FROM T_BD_BARCODEINVENTORYDATAENTRY WHERE FID=15093;");
        }

        /// <summary>Runs a report through its filter form with the values set.</summary>
        private ReportView Run(string formId, Dictionary<string, object> values)
        {
            var filter = Client.OpenReport(formId);
            foreach (var v in values) filter.Model.SetValue(v.Key, v.Value);
            // When the filter is refused no report opens, and Client.LastReport stays null, as the
            // empty-filter test asserts.
            filter.ClickButton("FBTNOK");
            return Client.LastReport;
        }

        private static string Column(ReportView report, string column)
        {
            // Convert.ToString turns a DBNull cell into an empty string. So ",SCRK15" means row 0
            // has no value in the column and row 1 holds SCRK15.
            return string.Join(",", report.Model.DataSource.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[column])));
        }

        [Fact]
        public void ProductTraceRefusesAnEmptyFilterAndListsTheBillsOfEachScanWithTheAuxText()
        {
            var filter = Client.OpenReport("ProductBarcodeTrackRpt");
            // With no filter values set, OK is refused with a message that date, barcode, bill
            // number, material, customer and supplier may not all be empty. No report opens.
            filter.ClickButton("FBTNOK");
            AssertLogged("message: 业务日期、条码、单号、物料、客户、供应商不允许同时为空！");
            Assert.Null(Client.LastReport);
            // R1 has two scans, a production receipt and a sales out-stock. The report gives each
            // scan its own row and fills only the bill-number column of that scan's form. That is
            // why each column has one empty cell.
            var report = Run("ProductBarcodeTrackRpt", new Dictionary<string, object> { { "FBarcode", "R1" } });
            Assert.Equal("XSCK15,", Column(report, "FSALOUTSTOCKBILLNO"));
            Assert.Equal(",SCRK15", Column(report, "FPRDINSTOCKBILLNO"));
            // The aux text joins the aux property's name and the value in column FF100001 of aux
            // row 15051. The seed gives that column the same number as property 100001, and ON
            // CONFLICT keeps an existing property row.
            Assert.Equal("颜色:红,颜色:红", Column(report, "FAUXPROP"));
            // Row 1 is the production-receipt row, so clicking its bill cell opens receipt 15071
            // in view mode.
            report.ClickCell("FPRDINSTOCKBILLNO", 1);
            AssertLogged("showform PRD_INSTOCK bill status=VIEW pk=15071");
            // Ties R2's purchase-receipt scan, 15084, to the new supplier. A supplier lookup on
            // 15101 then returns R2 alone.
            Sql("INSERT INTO T_BD_SUPPLIER (FSUPPLIERID, FMASTERID) VALUES (15101,15101); UPDATE T_UN_SCANRSHEAD SET FSUPPLY='15101' WHERE FID=15084");
            Assert.Equal("R2", Column(ByLookup("ProductBarcodeTrackRpt", "FSupply", "15101"), "FBARCODE"));
        }

        [Fact]
        public void RawMaterialTraceOpensFromAProductRowAndByItsOwnFilter()
        {
            var product = Run("ProductBarcodeTrackRpt", new Dictionary<string, object> { { "FBarcode", "R1" } });
            // Selects row 1, R1's production-receipt row. The raw-material trace then reaches R2
            // through its picking bill SCLL15; the seeded receipt entry and picking row both carry
            // MO15.
            product.SelectedDataRows = new[] { product.Model.DataSource.Rows[1] };
            product.ClickBarItem("TBRAWMATTRACK");
            var raw = Client.OpenShown();
            Assert.Equal("R2", Column((ReportView)raw, "FBARCODE"));
            Assert.Equal("SCLL15", Column((ReportView)raw, "FPRDPICKMTRLBILLNO"));
            var filter = Client.OpenReport("RawMatBarCodeTrackRpt");
            // The raw-material trace has its own empty-filter rule, which asks for at least a
            // date, barcode or picking bill number.
            filter.ClickButton("FBTNOK");
            AssertLogged("message: 业务日期、条码、生产领料单号不允许同时为空！！");
            var report = Run("RawMatBarCodeTrackRpt", new Dictionary<string, object> { { "FBarcode", "R2" } });
            // R2's second row is its purchase-receipt scan, and clicking it opens STK_InStock
            // 15074 in view mode.
            Assert.Equal(",CGRK15", Column(report, "FSTKINSTOCKBILLNO"));
            report.ClickCell("FSTKINSTOCKBILLNO", 1);
            AssertLogged("showform STK_InStock bill status=VIEW pk=15074");
        }

        [Fact]
        public void BarcodeStockShowsACodeOfEachStockRowWithItsNames()
        {
            // A filter of "R" returns both R1 and R2, so the barcode filter does not need an exact
            // match. 15002's zero-quantity inventory row adds no third row.
            var report = Run("BarcodeInventoryRpt", new Dictionary<string, object> { { "FBarcode", "R" } });
            // R2 has no lot or location, so those cells are empty and leave two spaces in the
            // joined row. The quantity is formatted with "0", so 5 reads as "5".
            Assert.Equal("R1 M15001 L15 原料仓 A-15021 5,R2 M15002  原料仓  3", string.Join(",", report.Model.DataSource.Rows.Cast<DataRow>()
                .Select(r => string.Join(" ", r["FBARCODE"], r["FMATERIALID"], r["FLOT"], r["FSTOCKNAME"], r["FSTOCKLOCID"], Convert.ToDecimal(r["FBASEAVBQTY"]).ToString("0")))));
            Assert.Equal("R1", Column(ByLookup("BarcodeInventoryRpt", "FLOT", "15031"), "FBARCODE"));
        }

        /// <summary>Runs a report through its filter form with a lookup field chosen.</summary>
        private ReportView ByLookup(string formId, string field, string id)
        {
            var filter = Client.OpenReport(formId);
            // Row -1 sets a header field rather than an entry row; the id is the lookup's primary
            // key.
            filter.Model.SetItemValueByID(field, id, -1);
            filter.ClickButton("FBTNOK");
            return Client.LastReport;
        }

        [Fact]
        public void StockCountStatusHasTitlesTotalsPagesAndLocationNames()
        {
            // The count is picked by organization 1 and the barcode-count bill BI15093, which
            // points at count bill 15092.
            var report = Run("InventoryReportRpt", new Dictionary<string, object> { { "FOrgId", 1L }, { "FBillNo", "BI15093" } });
            AssertLogged("title FBillNo = BI15093");
            // Totals over the three count rows: book 10+3+4=17, and barcode-counted 5+3=8 from R1
            // and R2.
            AssertLogged("total FACCTQTY=17 FQTY=8");
            var rows = Rows(report);
            // The first page holds two rows, and page 2 holds the third. Rows are sorted before
            // comparing because their order across pages is not fixed.
            Assert.Equal(2, rows.Count);
            report.ShowPage(2);
            rows.AddRange(Rows(report));
            // Each row shows book, uncounted and difference quantities. At location 15021, book 10
            // with R1 counting 5 leaves 5. At location 0, book 3 fully counted by R2 leaves 0 and
            // shows no location name. At 15022, book 4 with no barcode leaves 4.
            Assert.Equal(new[] { "M15001 A-15021 10 5 5", "M15002  3 0 0", "M15002 A-15022 4 4 4" }, rows.OrderBy(r => r));
            // Filtering by the count number plus one material returns that material's count rows:
            // one for 15001 and two for 15002.
            foreach (var material in new[] { 15001L, 15002L })
            {
                var filter = Client.OpenReport("InventoryReportRpt");
                filter.Model.SetValue("FStockCountNumber", "PD15092");
                filter.Model.SetItemValueByID("FMaterialNumber", material.ToString(), -1);
                filter.ClickButton("FBTNOK");
                Assert.Equal(material == 15001 ? 1 : 2, Rows(Client.LastReport).Count);
            }
        }

        /// <summary>The page's rows: material, location name, book, uncounted and difference quantities.</summary>
        private static List<string> Rows(ReportView report)
        {
            // Quantities are converted to decimal and printed with "0", so stored values such as
            // 10 compare as whole-number text.
            return report.Model.DataSource.Rows.Cast<DataRow>().Select(r => string.Join(" ", r["FMATERIALNUMBER"], r["FSTOCKLOCNAME"],
                Convert.ToDecimal(r["FACCTQTY"]).ToString("0"), Convert.ToDecimal(r["FUNQTY"]).ToString("0"), Convert.ToDecimal(r["FDIFFQTY"]).ToString("0"))).ToList();
        }

        [Fact]
        public void ScanRecordsAreThoseOfTheGivenBillsAndForm()
        {
            // Opens the report with parameters and no filter form. Bills 15071 and 15073 with
            // SourceFormId SAL_OUTSTOCK keep only the sales out-stock scan.
            var report = Client.OpenReport("BarCodeScanRecordRpt", new Dictionary<string, object> { { "FBillNumber", "15071,15073" }, { "SourceFormId", "SAL_OUTSTOCK" } });
            Assert.Equal("XSCK15", Column((ReportView)report, "FBILLNUM"));
            // Without the form id, both scans of those bills come back, and both show the name of
            // R1's unit 15041.
            report = Client.OpenReport("BarCodeScanRecordRpt", new Dictionary<string, object> { { "FBillNumber", "15071,15073" } });
            Assert.Equal("个,个", Column((ReportView)report, "FUNITID"));
        }
    }
}

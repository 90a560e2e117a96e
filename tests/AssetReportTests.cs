/*
 * Drives the asset report forms through the test client against rows seeded with ids in the
 * 17000s. xUnit runs the constructor and Dispose around each test, so every test starts from the
 * same barcodes, counting report PD17 with entries K17A and K17B, report bills, a batch and two
 * summaries. The tests pick barcodes through lookups, post summaries with btnDataUp, and check
 * form values, logged client messages and, through Counted, what was written into the counting
 * report entries.
 */
using System;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>Asset report bills (single and batch) filled from the master file, and their summary posted into the counting report.</summary>
    public class AssetReportTests : K3Test, IDisposable
    {
        public AssetReportTests()
        {
            // ZB17A and batch PL17 are in status C and feed the posting, while ZB17B (status A,
            // quantity 5) does not. Counting entry K17B already has position 17007 and department
            // 17003, and K17A has zeros. Summary HB17B starts in status A.
            Sql(@"INSERT INTO T_SEC_USER VALUES (17001,'1','',0,'U17');
INSERT INTO T_BD_UNIT VALUES (17002,'U17','个'); INSERT INTO T_BD_DEPARTMENT VALUES (17003,'D17A'),(17004,'D17B');
INSERT INTO T_FA_ASSETTYPE VALUES (17005,'T17'); INSERT INTO T_FA_ASSETSTATUS VALUES (17006,'S17'); INSERT INTO T_FA_POSITION VALUES (17007,'P17A'),(17008,'P17B');
INSERT INTO T_BD_BARCODEMAIN (FID,FBARCODE,FQTY,FUNITID,FSTOCKORGID,FDEPTID,FWTCARDNUMBER,FWTASSETNUMBER,FASSETNAME,FASTSPECIFICATION,FASSETTYPEID,FASSETSTATUSID,FWTPLACE,FWTINITCHECKER)
 VALUES (17011,'A17A',1,17002,1,17003,'K17A','ZC17A','笔记本','X1',17005,17006,17007,17001),(17012,'A17B',2,17002,1,17004,'K17B','ZC17B','显示器','24',17005,17006,17008,17001);
INSERT INTO T_FA_INVENTSCHEME VALUES (17021,'PDFA17');
INSERT INTO T_FA_COUNTINGREPORT VALUES (17022,'PD17','A',17021);
INSERT INTO T_FA_COUNTINGREPORTENTRY VALUES (170221,17022,1,'K17A',0,0,0,0),(170222,17022,2,'K17B',0,17007,17003,17001);
INSERT INTO T_UN_ASSETSREPORTBILL (FID,FBILLNO,FBILLSTATUS,FREPORTDATE,FREPORTUSER,FCARDCODING,FREPORTNUM,FREPORTPOSITION,FUSEDEPART,FUSER) VALUES
 (17031,'ZB17A','C','2026-12-01',17001,'K17A',1,17008,17004,17001),(17032,'ZB17B','A','2026-12-01',17001,'K17A',5,17008,17004,17001);
INSERT INTO T_UN_AREPORTBATCH VALUES (17033,'PL17','C','2026-12-02',17001);
INSERT INTO T_UN_AREPORTBATCHLIST (FENTRYID,FID,FSEQ,FCARDCODING,FREPORTNUM,FREPORTPOSITION,FUSEDEPART,FUSER) VALUES
 (170331,17033,1,'K17A',1,17008,17004,0),(170332,17033,2,'K17B',2,17008,17004,17001);
INSERT INTO T_UN_AREPORTBILLSUMMARY VALUES (17041,'HB17','PD17','2026-12-01','2026-12-02',0,'C','N'),(17042,'HB17B','PD17','2026-12-01','2026-12-02',17001,'A','N');");
        }

        public void Dispose()
        {
            // Report bills and batch rows are also matched by card code or barcode prefix, and
            // batches by reporting user, so rows with other ids that carry these codes or this
            // user are removed too.
            Sql(@"DELETE FROM T_SEC_USER WHERE FUSERID=17001; DELETE FROM T_BD_UNIT WHERE FUNITID=17002; DELETE FROM T_BD_DEPARTMENT WHERE FDEPTID IN (17003,17004);
DELETE FROM T_FA_ASSETTYPE WHERE FID=17005; DELETE FROM T_FA_ASSETSTATUS WHERE FID=17006; DELETE FROM T_FA_POSITION WHERE FID IN (17007,17008); DELETE FROM T_BD_BARCODEMAIN WHERE FID IN (17011,17012);
DELETE FROM T_FA_INVENTSCHEME WHERE FID=17021; DELETE FROM T_FA_COUNTINGREPORT WHERE FID=17022; DELETE FROM T_FA_COUNTINGREPORTENTRY WHERE FID=17022;
DELETE FROM T_UN_ASSETSREPORTBILL WHERE FCARDCODING LIKE 'K17%' OR FBARCODE LIKE 'A17%'; DELETE FROM T_UN_AREPORTBATCH WHERE FID=17033 OR FREPORTUSER=17001;
DELETE FROM T_UN_AREPORTBATCHLIST WHERE FCARDCODING LIKE 'K17%'; DELETE FROM T_UN_AREPORTBILLSUMMARY WHERE FID IN (17041,17042);");
        }

        /// <summary>
        /// One text per entry of counting report 17022, in sequence order: card code, counted
        /// quantity rounded, initial position id and department id, joined with PostgreSQL's
        /// string_agg.
        /// </summary>
        private static string Counted()
        {
            return Convert.ToString(Scalar("SELECT string_agg(FCARDCODE || ' ' || round(FCOUNTQTY) || ' ' || FINITPOSITIONID || ' ' || FINITUSEDEPTID, ',' ORDER BY FSEQ) FROM T_FA_COUNTINGREPORTENTRY WHERE FID=17022"));
        }

        /// <summary>
        /// The null-conditional access gives null for an empty or non-object value, and
        /// Convert.ToString turns that into an empty string.
        /// </summary>
        private static string Number(object value) { return Convert.ToString((value as DynamicObject)?["Number"]); }

        /// <summary>
        /// Row -1 addresses the head field. Returning id 17011 copies barcode A17A's card number,
        /// asset number, name, specification and quantity 1, and its unit, type, status, position
        /// 17007 (P17A) and department 17003 (D17A) as base data.
        /// </summary>
        [Fact]
        public void ReportBillBarcodeLookupCopiesTheAssetData()
        {
            var view = Client.Open("UN_AssetsReportBill");
            view.F7("FBarCode", -1, null);
            AssertLogged("showform BD_BarCodeMainFile list lookup");
            Client.Return("[\"17011\"]");
            Assert.Equal("A17A K17A ZC17A 笔记本 X1 1", string.Join(" ", view.Model.GetValue("FBarCode"), view.Model.GetValue("FCardCoding"), view.Model.GetValue("FReportCode"),
                view.Model.GetValue("FReportName"), view.Model.GetValue("FReportModel"), Convert.ToDecimal(view.Model.GetValue("FReportNum")).ToString("0")));
            Assert.Equal("U17 T17 S17 P17A D17A", string.Join(" ", Number(view.Model.GetValue("FReportUnit")), Number(view.Model.GetValue("FReportType")),
                Number(view.Model.GetValue("FReportStatus")), Number(view.Model.GetValue("FReportPosition")), Number(view.Model.GetValue("FUseDepart"))));
        }

        /// <summary>
        /// Picking two barcodes from row 0 leaves two rows, so the current row is replaced, not
        /// kept. Row 1 takes A17B's place 17008, which is P17B.
        /// </summary>
        [Fact]
        public void BatchReportReplacesTheCurrentRowWithARowPerBarcode()
        {
            var view = Client.Open("UN_AReportBatch");
            view.F7("FBarCode", 0, null);
            Client.Return("[\"17011\",\"17012\"]");
            Assert.Equal(2, view.Model.GetEntryRowCount("FEntityDetail"));
            Assert.Equal("K17A K17B", view.Model.GetValue("FCardCoding", 0) + " " + view.Model.GetValue("FCardCoding", 1));
            Assert.Equal("P17B", Number(view.Model.GetValue("FReportPosition", 1)));
        }

        [Fact]
        public void SummaryPostsTheAuditedReportsIntoTheCountingReport()
        {
            // Summary 17042 is in status A, so the first post is refused before any confirmation.
            var view = Client.Open("UN_AReportBillSummary", "17042");
            view.ClickBarItem("btnDataUp");
            AssertLogged("error: 只能已审核且未汇报的数据才可以汇报！");
            view.Model.SetValue("FBillStatus", "C");
            // a counting bill number that matches no counting report leaves the bill unreported
            view.Model.SetValue("FBILLNOPD", "PD17X");
            view.ClickBarItem("btnDataUp");
            // Client.Reply(true) answers the confirmation that each post asks for.
            Client.Reply(true);
            AssertLogged("message: 执行结果：  单据：HB17B  没有汇报数据");
            Assert.Equal("N", view.Model.GetValue("FReportStatus"));
            view.Model.SetValue("FBILLNOPD", "PD17");
            view.ClickBarItem("btnDataUp");
            Client.Reply(true);
            AssertLogged("message: 执行结果：  单据：HB17B 上报成功！");
            Assert.Equal("Y", view.Model.GetValue("FReportStatus"));
            // audited bills of the user in the period only, K17A's two groups (other user) summed; a row with counted data keeps its position and department
            Assert.Equal("K17A 2 17008 17004,K17B 2 17007 17003", Counted());
            Assert.Equal("Y", Scalar("SELECT FREPORTSTATUS FROM T_UN_AREPORTBILLSUMMARY WHERE FID=17042"));
        }

        /// <summary>
        /// Summary 17041 is already audited, so one post from the list writes the same counts as
        /// the bill does. A second post from a newly opened list is refused because the bill is now
        /// reported.
        /// </summary>
        [Fact]
        public void SummaryListPostsTheSelectedBillsOnce()
        {
            var list = Client.OpenList("UN_AReportBillSummary", "FID=17041");
            list.Select(0);
            list.ClickBarItem("BTNDATAUP");
            Client.Reply(true);
            AssertLogged("message: 执行结果：  单据：HB17 上报成功！");
            Assert.Equal("K17A 2 17008 17004,K17B 2 17007 17003", Counted());
            list = Client.OpenList("UN_AReportBillSummary", "FID=17041");
            list.Select(0);
            list.ClickBarItem("BTNDATAUP");
            AssertLogged("error: 没有通过审核或者已上报的数据,不允许上报！  单据编码：HB17");
        }
    }
}

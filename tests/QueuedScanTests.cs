/*
 * Exercises queued scan data rows, their import form and schedule, and the stock-up lists and
 * summaries made from them, checking results in the database. The constructor seeds materials,
 * barcodes, scan configuration 14041 targeting STK_InStock, three queued rows and three stock-up
 * rows. Dispose deletes these rows and the in-stock bills made for the two materials, so each test
 * starts from the same data. Background work is awaited by polling row status, and bills are
 * compared as material and rounded quantity pairs.
 */
using System;
using System.IO;
using Kingdee.BOS.Util;
using NPOI.HSSF.UserModel;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>Queued scan data (BD_AsyncBillScanData), its import form and schedule, and the stock-up lists made from it.</summary>
    public class QueuedScanTests : K3Test, IDisposable
    {
        /// <summary>
        /// Format template for a quoted FSUBMITDATA literal: {0} is the bill code and {1} the
        /// barcode objects, and doubled braces are string.Format escapes. Solution id 14041 links
        /// rows to the seeded configuration and lets Dispose find them with LIKE.
        /// </summary>
        private const string Data = "'{{\"_DefaultSolutionId\":14041,\"_Guid\":\"g\",\"_Info\":{{\"ParentProperties\":{{\"FBILLCODE\":\"{0}\"}},\"EntryProperties\":[{{\"barcodeList\":[{1}]}}]}}}}'";

        public QueuedScanTests()
        {
            // 14051 has status 0, source type 3 and a stored context. 14052 has source type 4 and
            // status 0. 14053 has status −1 and barcode ZZ14, which has no T_BD_BARCODEMAIN row.
            Sql(@"INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FUSEORGID, FMASTERID) VALUES (14001,'M14001',1,14001),(14002,'M14002',1,14002);
INSERT INTO T_BD_BARCODEMAIN (FID, FBARCODE, FMATERIALID, FQTY) VALUES (14021,'Q1',14001,5),(14022,'Q2',14001,3),(14023,'Q3',14002,4);
INSERT INTO T_META_OBJECTTYPE VALUES ('STK_InStock',100) ON CONFLICT DO NOTHING;
INSERT INTO T_SCANCONFIGURATION (FID, FNAME, FTARGETBILL, FSOURCEEBILL) VALUES (14041,'入库14041','STK_InStock','STK_InStock');
INSERT INTO T_SCANCONFIGURATIONENTRY (FENTRYID, FID, FSEQ, FFIELDKEY, FUNINDEX, FISMATCH, FISENABLE) VALUES (140411,14041,1,'FMaterialId',1,'1','1'),(140412,14041,2,'FRealQty',2,'0','1');
INSERT INTO T_BD_BARCODEITEMENTRY (FENTRYID, FID, FSEQ, FBILLFORMID, FFIELDKEY) VALUES (140421,4,10,'STK_InStock','FMaterialId'),(140422,19,10,'STK_InStock','FRealQty');
INSERT INTO T_BD_ASYNCBILLSCANDATA (FID, FFLAG, FCONTEXT, FSUBMITDATA, FSRCBILLNO, FSOURCETYPE, FSTATUS) VALUES
 (14051,'NoSource','{""DBId"":""OLD""}'," + string.Format(Data, "", "{\"value\":\"Q1\",\"barcodeQ\":5},{\"value\":\"Q3\",\"barcodeQ\":4}") + @",'','3',0),
 (14052,'NoSource',NULL," + string.Format(Data, "PDA14052", "{\"value\":\"Q2\",\"barcodeQ\":3}") + @",'PDA14052','4',0),
 (14053,'NoSource',NULL," + string.Format(Data, "SU14053", "{\"value\":\"Q2\",\"barcodeQ\":3},{\"value\":\"ZZ14\",\"barcodeQ\":1}") + @",'SU14053','3',-1);
INSERT INTO T_BD_ASYNCBILLSCANBARCODE (FID, FSCANDATAID, FBARCODE, FCOMMITSTATUS) VALUES (14061,14053,'Q2',0);
INSERT INTO T_UN_BARCODESTOCKUPLIST (FID, FSTOCKUPTYPE, FBARCODE, FMATERIALID, FQTY, FSOURCENO, FSCANCONFIGID, FORGID) VALUES
 (14071,'Task','Q3',14002,4,'T14',14041,1),(14072,'Scan','Q1',14001,5,'SU14',14041,1),(14073,'Scan','Q2',14001,3,'SU14',14041,1);");
        }

        public void Dispose()
        {
            // In-stock bills are deleted by material because their ids are unknown beforehand.
            // Configuration 14042 is cleared because one test inserts a summary under it.
            Sql(@"DELETE FROM T_STK_INSTOCKENTRY WHERE FID IN (SELECT FID FROM T_STK_INSTOCKENTRY WHERE FMATERIALID IN (14001,14002)); DELETE FROM T_STK_INSTOCK WHERE FID NOT IN (SELECT FID FROM T_STK_INSTOCKENTRY);
DELETE FROM T_BD_MATERIAL WHERE FMATERIALID IN (14001,14002); DELETE FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 14021 AND 14023;
DELETE FROM T_SCANCONFIGURATION WHERE FID=14041; DELETE FROM T_SCANCONFIGURATIONENTRY WHERE FID=14041; DELETE FROM T_BD_BARCODEITEMENTRY WHERE FENTRYID IN (140421,140422);
DELETE FROM T_BD_ASYNCBILLSCANDATA WHERE FSUBMITDATA LIKE '%14041%'; DELETE FROM T_BD_ASYNCBILLSCANBARCODE WHERE FBARCODE LIKE 'Q_' OR FBARCODE='ZZ14';
DELETE FROM T_UN_BARCODESTOCKUPLIST WHERE FSCANCONFIGID=14041; DELETE FROM T_UN_BARCODESTOCKUPSUM WHERE FSCANCONFIGID IN (14041,14042);");
        }

        private static string Bills()
        {
            // Gives entries in entry id order, e.g. "14001 5,14002 4".
            return Convert.ToString(Scalar("SELECT string_agg(FMATERIALID || ' ' || round(FREALQTY), ',' ORDER BY FENTRYID) FROM T_STK_INSTOCKENTRY WHERE FMATERIALID IN (14001,14002)"));
        }

        /// <summary>Waits for the background work to set the data row's status.</summary>
        private static void Done(long id)
        {
            // Polls every 100 ms while FSTATUS is 0, giving up after 300 tries (about 30 seconds)
            // without failing.
            for (int i = 0; i < 300 && Convert.ToInt32(Scalar("SELECT FSTATUS FROM T_BD_ASYNCBILLSCANDATA WHERE FID=" + id)) == 0; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        [Fact]
        public void ExecuteNowCreatesTheTargetBillAndListsTheBarcodes()
        {
            var list = Client.OpenList("BD_AsyncBillScanData", "FID=14051");
            list.Select(0);
            // After the confirmation, the row's barcodes Q1 and Q3 become one bill with an entry
            // for each material.
            list.DoOperation("ExecuteNow");
            Client.Reply(true);
            Done(14051);
            Assert.Equal("14001 5,14002 4", Bills());
            Assert.Equal("保存单据成功!", Scalar("SELECT FEXEINFO FROM T_BD_ASYNCBILLSCANDATA WHERE FID=14051"));
            list.Select(0);
            list.DoOperation("tbQueryDetail");
            AssertLogged("showform BD_AsyncBillScanBarCode list lookup filter=FSCANDATAID='14051' ");
            Assert.Equal(2, ((Kingdee.BOS.Core.Engine.ListFormView)Client.OpenShown()).CurrentPageRowsInfo.Count);
        }

        [Fact]
        public void FailedRowsAreResetReassembledAndTakeTheCurrentContext()
        {
            var list = Client.OpenList("BD_AsyncBillScanData", "FID IN (14051,14053)");
            list.Select(0, 1);
            // Of the two rows, 14051 at status 0 is refused and 14053 at −1 is reset to pending.
            list.DoOperation("UpdateStatus");
            AssertLogged("result 修改状态为待处理：2: 已执行成功或未执行，不可以修改状态为待处理！");
            AssertLogged("result 修改状态为待处理：3: 已修改状态为待处理，等待服务器运行！");
            // Status goes back to −1 so ReAssemblyData acts on 14053, which is expected to clear
            // its barcode rows and leave it at 0.
            Sql("UPDATE T_BD_ASYNCBILLSCANDATA SET FSTATUS=-1 WHERE FID=14053");
            list.Select(1);
            list.DoOperation("ReAssemblyData");
            Assert.Equal(0L, Scalar("SELECT COUNT(1) FROM T_BD_ASYNCBILLSCANBARCODE WHERE FSCANDATAID=14053"));
            Assert.Equal("0,0", Scalar("SELECT string_agg(FSTATUS || '', ',' ORDER BY FID) FROM T_BD_ASYNCBILLSCANDATA WHERE FID IN (14051,14053)"));
            list.Select(0);
            // UpdateContext replaces the OLD context of 14051 with the current one.
            list.DoOperation("UpdateContext");
            Assert.Contains("\"DBId\":\"K3\"", Convert.ToString(Scalar("SELECT FCONTEXT FROM T_BD_ASYNCBILLSCANDATA WHERE FID=14051")));
        }

        [Fact]
        public void ScheduleProcessesThePdaRows()
        {
            // Only row 14052 is expected to be processed (Q2, quantity 3, status 1); 14051 stays
            // at 0.
            new Kingdee.K3.BD.BarCode.Business.PlugIn.TimingProcessingSchedule().Run(Client.Context, new Kingdee.BOS.Core.Schedule());
            Assert.Equal("14001 3", Bills());
            Assert.Equal(1, Scalar("SELECT FSTATUS FROM T_BD_ASYNCBILLSCANDATA WHERE FID=14052"));
            Assert.Equal(0, Scalar("SELECT FSTATUS FROM T_BD_ASYNCBILLSCANDATA WHERE FID=14051"));
        }

        [Fact]
        public void ImportFormWritesTheTemplateAndQueuesTheUploadedRows()
        {
            var view = Client.Open("BD_AsyncScanBillDataImport");
            view.ClickButton("FIMPORTDATA");
            AssertLogged("error: 请先选择对应的扫描配置！");
            view.F7("FScanConfig", -1, null);
            Client.Return("[\"14041\"]");
            view.ClickButton("FDOWNLOADTEMPLATE");
            // The fourth piece of the logged line, split on double quotes, is the file URL
            // relative to the site root.
            string url = Last("showform BOS_FileDownLoad").Split('"')[3];
            var template = new HSSFWorkbook(File.OpenRead(Path.Combine(PathUtils.SiteRoot, url.TrimStart('/')))).GetSheetAt(0);
            Assert.Equal("FBarCode FRealQty", template.GetRow(0).GetCell(0) + " " + template.GetRow(0).GetCell(1));
            var upload = PathUtils.GetPhysicalPath("FileUpLoadServices/UploadFiles", "q14.xls");
            Directory.CreateDirectory(Path.GetDirectoryName(upload));
            foreach (var code in new[] { "Q1", "Q3" })
            {
                // Data rows are added under the downloaded header and saved under the name the
                // file-change event then reports.
                var row = template.CreateRow(template.LastRowNum + 1);
                row.CreateCell(0).SetCellValue(code);
                row.CreateCell(1).SetCellValue(code == "Q1" ? "5" : "4");
            }
            using (var file = File.Create(upload)) template.Workbook.Write(file);
            view.RaiseCustomEvent("FFileUpdate", "FILECHANGED", false, "{\"NewValue\":\"[{\\\"ServerFileName\\\":\\\"q14.xls\\\"}]\"}");
            view.ClickButton("FIMPORTDATA");
            AssertLogged("message: 本次导入数据完毕！");
            // The import queues a row with an unknown id, so the highest id for 14041 is awaited.
            Done(Convert.ToInt64(Scalar("SELECT MAX(FID) FROM T_BD_ASYNCBILLSCANDATA WHERE FSUBMITDATA LIKE '%14041%'")));
            Assert.Equal("14001 5,14002 4", Bills());
        }

        [Fact]
        public void CreateStockUpMakesARowPerBarcode()
        {
            var list = Client.OpenList("BD_AsyncBillScanData", "FID=14053");
            list.Select(0);
            list.DoOperation("CreateStockUp");
            Client.Reply(true);
            Done(14053);
            // One Scan row per barcode: Q2 gets material 14001, quantity 3 and error flag 0. ZZ14,
            // which has no barcode master row, gets material 0, quantity 1 and error flag 1.
            Assert.Equal("Q2 14001 3 SU14053 0,ZZ14 0 1 SU14053 1", Scalar(@"SELECT string_agg(FBARCODE || ' ' || COALESCE(FMATERIALID || '', '') || ' ' || round(FQTY) || ' ' || FSOURCENO || ' ' || FISERRORBARCODE, ',' ORDER BY FID)
FROM T_UN_BARCODESTOCKUPLIST WHERE FSTOCKUPTYPE='Scan' AND FSOURCENO='SU14053'"));
        }

        [Fact]
        public void ScanStockUpsSummarizeGuardEditAndRollBackOnDelete()
        {
            // Id string 140720 begins with 14072, so its survival after the delete shows ids are
            // matched whole.
            Sql("INSERT INTO T_UN_BARCODESTOCKUPSUM (FID, FSTOCKUPID, FMATERIALID, FQTY, FSCANCONFIGID, FCREATESTATUS) VALUES (14080,'140720',14001,1,14042,'0')");
            var list = Client.OpenList("UN_BarCodeStockUpList", "FSCANCONFIGID=14041", new System.Collections.Generic.Dictionary<string, object> { { "FStockUpType", "Scan" } });
            list.Select(0, 1);
            list.DoOperation("CreateSummarized");
            AssertLogged("message:  汇总操作完成，共选中2行数据，忽略其中0行已参与汇总的数据！");
            // Summing the two Scan rows gives 5 + 3 = 8, with their ids joined by a comma.
            Assert.Equal("14072,14073 8", Scalar("SELECT FSTOCKUPID || ' ' || round(FQTY) FROM T_UN_BARCODESTOCKUPSUM WHERE FSCANCONFIGID=14041"));
            list.Select(0);
            list.DoOperation("Edit");
            AssertLogged("error: 当前记录已生成条码备货汇总，如需修改，请先到【条码备货汇总】中取消汇总");
            // Deleting 14072 takes its id and quantity out of the summary, 8 − 5 = 3.
            list.DoOperation("Delete");
            Client.Reply(true);
            Assert.Equal("14073 3", Scalar("SELECT FSTOCKUPID || ' ' || round(FQTY) FROM T_UN_BARCODESTOCKUPSUM WHERE FSCANCONFIGID=14041"));
            Assert.Equal(0L, Scalar("SELECT COUNT(1) FROM T_UN_BARCODESTOCKUPLIST WHERE FID=14072"));
            Assert.Equal("140720", Scalar("SELECT FSTOCKUPID FROM T_UN_BARCODESTOCKUPSUM WHERE FID=14080"));
            Sql("UPDATE T_UN_BARCODESTOCKUPLIST SET FCREATESTATUS='1' WHERE FID=14073");
            list.Refresh();
            list.Select(0);
            list.DoOperation("Delete");
            Client.Reply(true);
            AssertLogged("error: 不允许删除生成状态为“已生成”的记录！");
            Assert.Equal(1L, Scalar("SELECT COUNT(1) FROM T_UN_BARCODESTOCKUPLIST WHERE FID=14073"));
        }

        [Fact]
        public void SummaryOpensItsRowsCreatesTheBillAndCancels()
        {
            // All stock-up rows are flagged summarized so that cancelling can be seen to reset the
            // flag.
            Sql("INSERT INTO T_UN_BARCODESTOCKUPSUM (FID, FSTOCKUPID, FMATERIALID, FQTY, FSCANCONFIGID, FCREATESTATUS) VALUES (14081,'14072,14073',14001,8,14041,'0'),(14082,'14071',14002,4,14041,'0'); UPDATE T_UN_BARCODESTOCKUPLIST SET FISSUMMARIZED='1'");
            var list = Client.OpenList("UN_BarCodeStockUpSum", "FSCANCONFIGID=14041");
            list.Select(0);
            list.DoOperation("OpenStockUpList");
            AssertLogged("showform UN_BarCodeStockUpList list lookup filter= FID in ('14072','14073')  params={\"FStockUpType\":\"Scan\"}");
            Client.OpenShown();
            AssertLogged("opened UN_BarCodeStockUpList (list)");
            AssertNotLogged("error:");
            list.DoOperation("CreateBill");
            Client.Reply(true);
            // One entry per stock-up row, 5 and 3, not a single entry of 8.
            Assert.Equal("14001 5,14001 3", Bills());
            Assert.Equal("1", Scalar("SELECT FCREATESTATUS FROM T_UN_BARCODESTOCKUPSUM WHERE FID=14081"));
            list.Select(0, 1);
            // 14081 is created and stays, while 14082 is deleted and its row's flag is reset to 0.
            list.DoOperation("CancelSummarized");
            AssertLogged("message: 取消汇总操作完成！共选中2行数据,其中1行数据已生成单据不允许取消汇总！");
            Assert.Equal(0L, Scalar("SELECT COUNT(1) FROM T_UN_BARCODESTOCKUPSUM WHERE FID=14082"));
            Assert.Equal("0", Scalar("SELECT FISSUMMARIZED FROM T_UN_BARCODESTOCKUPLIST WHERE FID=14071"));
        }

        [Fact]
        public void TaskStockUpsAllCreateBills()
        {
            // The Task parameter narrows the list to row 14071, and CreateBill runs with no
            // selection.
            var list = Client.OpenList("UN_BarCodeStockUpList", "FSCANCONFIGID=14041", new System.Collections.Generic.Dictionary<string, object> { { "FStockUpType", "Task" } });
            Assert.Single(list.CurrentPageRowsInfo);
            list.DoOperation("CreateBill");
            Client.Reply(true);
            Assert.Equal("14002 4", Bills());
            Assert.Equal("1", Scalar("SELECT FCREATESTATUS FROM T_UN_BARCODESTOCKUPLIST WHERE FID=14071"));
        }
    }
}

/*
 * Drives the barcode print forms through the test client and checks the log lines and returned
 * data: the list opening a record, the archive list, the copy-row split dialog and the preview
 * print job. Logged strings, including JSON key order, are matched exactly.
 */
using System.Collections.Generic;
using Kingdee.BOS.Core.Engine;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.K3.BD.BarCode.Business.PlugIn;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class PrintTests : K3Test
    {
        [Fact]
        public void PrintListOpensTheRecordFromARowOrItsBillCodeCell()
        {
            // Rows 0 and 1 of the list filtered below map to FID 1101 and 1102, the pk values
            // expected in the logged showform lines.
            Sql("INSERT INTO T_BD_BARCODEPRINT VALUES (1101,'TM1101'),(1102,'TM1102')");
            var list = Client.OpenList("BD_BarCodePrint", "FID IN (1101,1102)");
            // Double-clicking row 1 opens 1102, and clicking the bill code cell on row 0 opens
            // 1101, both in VIEW status.
            list.DoubleClick(1);
            AssertLogged("showform BD_BarCodePrint bill status=VIEW pk=1102 params={\"isFromPrintList\":\"1\"}");
            list.ClickCell("FBILLCODEHEAD", 0);
            AssertLogged("showform BD_BarCodePrint bill status=VIEW pk=1101 params={\"isFromPrintList\":\"1\"}");
        }

        [Fact]
        public void PrintListArchiveOperationOpensTheArchivedPrints()
        {
            // The filter 1=0 opens an empty list, so the operation does not depend on any print
            // rows.
            Client.OpenList("BD_BarCodePrint", "1=0").DoOperation("ArchiveList");
            AssertLogged("showform BD_ArchiveBarCodePrint list");
            // The archive row is inserted after the list was shown, so the data read on OpenShown
            // must come from the table at that point.
            Sql("INSERT INTO T_UN_ARCHIVEBARCODELOG (FID, FFORMID, FBILLNO, FBEGINTIME) VALUES (7101,'BD_BarCodePrint','TM7101','2026-01-02')");
            Assert.Contains(((ListFormView)Client.OpenShown()).Data, r => (string)r["BillNo"] == "TM7101");
        }

        [Fact]
        public void CopyRowShowsSplitAndRemainderAndReturnsTheSplit()
        {
            var view = Client.Open("BarCodePrintCopyRow", null, new Dictionary<string, object> { { "srcQty", "10" }, { "srcIndex", "2" } });
            AssertLogged("text FOverEntryQty = 10");
            view.Model.SetValue("FMinPackCount", 3);
            view.Model.SetValue("FPackCount", 2);
            // The split is min pack count times pack count: 3 × 2 = 6, leaving 10 − 6 = 4.
            AssertLogged("text FSplitQty = 6");
            AssertLogged("text FOverEntryQty = 4");
            view.ClickButton("FBTNOK");
            // The returned remainder is srcQty and the split is newQty.
            Assert.Equal("return {\"srcQty\":4.0,\"srcIndex\":\"2\",\"minPackCount\":3.0,\"createNum\":2.0,\"newQty\":6.0,\"copyLoc\":\"\"}", Last("return"));
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void CopyRowRefusesASplitNotBelowTheSourceQty()
        {
            var view = Client.Open("BarCodePrintCopyRow", null, new Dictionary<string, object> { { "srcQty", "10" }, { "srcIndex", "0" } });
            // Here 5 × 2 = 10 is not below 10, so the split is refused and FPackCount is reset to
            // 0.
            view.Model.SetValue("FMinPackCount", 5);
            view.Model.SetValue("FPackCount", 2);
            AssertLogged("error: 本次拆分数量不允许大于等于原分录数量");
            Assert.Equal(0m, view.Model.GetValue("FPackCount"));
            // Writing PackCount straight to the data object skips the value-change check, which
            // shows that OK checks again and keeps the dialog open.
            view.Model.DataObject["PackCount"] = 2m;
            view.ClickButton("FBTNOK");
            Assert.False(view.IsClosed);
            AssertNotLogged("return");
        }

        [Fact]
        public void PrintOperationSendsThePreviewJobWithTheParameterPageCount()
        {
            var parameters = Client.Open("BD_BarCodeParameter");
            parameters.Model.SetValue("FPrintPageCount", 20);
            parameters.DoOperation("Save");
            var view = Client.Open("BD_BarCodeStatusUpdate");
            // The job is expected in the view's session as one list holding one PrintJob, with the
            // saved page count and one item per template.
            new BarCodePrintOperation().BarCodePrintDoAction(null, view.PlugIns[0], new List<string> { "B1", "B2" }, new List<string> { "T1", "T2" }, "preview", "");
            Assert.StartsWith("action printPreview {\"pageID\":\"" + view.PageId + "\",\"printJobId\":", Last("action"));
            var job = Assert.Single(Assert.IsType<List<PrintJob>>(Assert.Single(view.Session).Value));
            Assert.Equal(20, job.BatchPrintPageCount);
            Assert.Equal("T2", job.PrintJobItems[1].TemplateId);
        }
    }
}

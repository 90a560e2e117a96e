/*
 * Drives scan-related forms and lists through Client, seeding rows with Sql first. Each test then
 * checks the outcome in two places: the logged client output through AssertLogged, and database
 * reads through Scalar.
 */
using System.Collections.Generic;
using Kingdee.K3.BD.BarCode.Business.PlugIn;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class ScanTests : K3Test
    {
        [Fact]
        public void ScanTaskListMarksTheSelectedTasksFinished()
        {
            Sql("INSERT INTO T_UN_SCANTASK VALUES (4101,'1'),(4102,'1'),(4103,'1')");
            var list = Client.OpenList("UN_ScanTask", "FID IN (4101,4102,4103)");
            // With no row selected, the operation stops at the selection prompt and changes
            // nothing, so all three statuses are still '1' before the second call.
            list.DoOperation("UpdateExeStatus");
            AssertLogged("error: 请选择需要完成的数据！");
            list.Select(0, 2);
            list.DoOperation("UpdateExeStatus");
            AssertLogged("message: 已完成更新！");
            // Only the selected rows 0 and 2 (FID 4101 and 4103) go from '1' to '3'. FID 4102
            // keeps '1', which gives "3,1,3" in FID order.
            Assert.Equal("3,1,3", Scalar("SELECT string_agg(FEXESTATUS, ',' ORDER BY FID) FROM T_UN_SCANTASK WHERE FID IN (4101,4102,4103)"));
        }

        [Fact]
        public void TaskScanSchemeTakesTheChosenScanConfigNumber()
        {
            Sql("INSERT INTO T_SCANCONFIGURATION (FID, FBILLNO) VALUES (4201,'SC4201')");
            var view = Client.Open("UN_TaskScanScheme");
            view.F7("FSCANCONFIG", -1, null);
            AssertLogged("showform UN_SCAN list lookup");
            // The lookup hands back key 4201, but the field ends up holding that record's FBILLNO,
            // SC4201, rather than the key.
            Client.Return("[\"4201\"]");
            Assert.Equal("SC4201", view.Model.GetValue("FSCANCONFIG"));
        }

        [Fact]
        public void DeleteZeroScanRowsKeepsTheScannedRows()
        {
            var view = Client.Open("STK_InStock");
            for (int i = 0; i < 4; i++) view.Model.CreateNewEntryRow("FEntity");
            view.Model.SetValue("FScanQty", 5, 1);
            view.Model.SetValue("FScanQty", 2, 3);
            // Rows 0 and 2 never got a scan quantity, so only rows 1 and 3 survive. They move up
            // to indexes 0 and 1 and keep their order.
            view.ClickEntryBarItem("DELETEZEROSCANENTRY");
            Assert.Equal(2, view.Model.GetEntryRowCount("FEntity"));
            Assert.Equal(5m, view.Model.GetValue("FScanQty", 0));
            Assert.Equal(2m, view.Model.GetValue("FScanQty", 1));
        }

        [Fact]
        public void BillPickerEmbedsTheListAndReturnsTheChosenKeys()
        {
            Sql("INSERT INTO T_PUR_POORDER VALUES (4301,'PO4301'),(4302,'PO4302')");
            var view = Client.Open("BD_BarCodeGetBill", null, new Dictionary<string, object> { { "FormId", "PUR_PurchaseOrder" } });
            AssertLogged("showform PUR_PurchaseOrder list lookup");
            // Both chosen keys come back as one comma-joined string, and then the picker closes
            // itself.
            Client.Return("[\"4301\",\"4302\"]");
            AssertLogged("return \"4301,4302\"");
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void ScanLogListTitleFilterRowGridAndPermissionCheck()
        {
            Client.OpenList("BD_BarCodeScanLog");
            AssertLogged("title 条码扫描日志");
            Client.Open("UN_ScanConfigFiledsInfo");
            AssertLogged("control FFieldInfo {\"key\":\"FFieldInfo\",\"showFilterRow\":true}");
            Assert.True(BarCodeCommon.CheckPermission(Client.Context, "BD_BarCodePrint", "570756a559fbbd"));
        }
    }
}

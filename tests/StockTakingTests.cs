/*
 * Integration tests cover barcode stock-taking beyond the count list form: the count list's list
 * view, async scan details, master-file updates started from stock and scan-record lists, the
 * profit-and-loss table, and two settings forms. The constructor seeds barcodes B13-1 to B13-3 of
 * material 13001, count list 13041 in which only B13-1 is counted, and three async scan rows.
 * Dispose removes these along with the tables the tests fill. Master returns the barcode master
 * rows that most tests compare against.
 */
using System;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>Barcode stock-taking: count lists, async count details, master-file updates from stock and scan records.</summary>
    public class StockTakingTests : K3Test, IDisposable
    {
        public StockTakingTests()
        {
            // B13-1 starts with stock status 2, forbid status B and out quantity 2. B13-2 starts
            // with status 1, and B13-3 with a blank status in stock 13012. Each async scan row
            // names one of the three barcodes; row 13051 ends with stock 13012 and location 13021.
            Sql(@"INSERT INTO T_BD_MATERIAL VALUES (13001,'M13001',1,0,'螺丝',13001); INSERT INTO T_BD_STOCK VALUES (13011,'CK13011',1),(13012,'CK13012',1);
INSERT INTO T_BAS_FLEXVALUESDETAIL (FID, FNUMBER) VALUES (13021,'LOC13021');
INSERT INTO T_BD_BARCODEMAIN (FID,FBARCODE,FMATERIALID,FQTY,FOUTQTY,FLOT_TEXT,FSTOCKID,FBARCODEINVSTATUS,FFORBIDSTATUS) VALUES
 (13031,'B13-1',13001,5,2,'L1',13011,'2','B'),(13032,'B13-2',13001,3,0,'L2',13011,'1','A'),(13033,'B13-3',13001,2,0,'L3',13012,'','A');
INSERT INTO T_BD_BARCODEINVENTORYDATA VALUES (13041,'PD13041');
INSERT INTO T_BD_BARCODEINVENTORYDATAENTRY VALUES (130411,13041,1,'B13-1','1'),(130412,13041,2,'B13-2','0'),(130413,13041,3,'B13-3','0');
INSERT INTO T_BD_ASYNCBILLSCANBARCODE VALUES (13051,'B13-1','',0,'1','J',13011,NULL,13012,13021),(13052,'B13-2','',1,'1','',13011,13021,13011,13021),(13053,'B13-3','',0,'0','',13012,NULL,NULL,NULL);");
        }

        public void Dispose()
        {
            // T_UN_UPDATEMAINSET, T_UN_PICKCONDITION and T_UN_CREATEINVENTORYLOSS are emptied
            // whole, so every row there is gone after each test, not only the rows the tests
            // wrote.
            Sql(@"DELETE FROM T_BD_MATERIAL WHERE FMATERIALID=13001; DELETE FROM T_BD_STOCK WHERE FSTOCKID IN (13011,13012); DELETE FROM T_BAS_FLEXVALUESDETAIL WHERE FID=13021;
DELETE FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 13031 AND 13039; DELETE FROM T_BD_BARCODEINVENTORYDATA WHERE FID=13041; DELETE FROM T_BD_BARCODEINVENTORYDATAENTRY WHERE FID=13041;
DELETE FROM T_BD_ASYNCBILLSCANBARCODE WHERE FID BETWEEN 13051 AND 13053; DELETE FROM T_STK_INVENTORY WHERE FID='INV13'; DELETE FROM T_UN_SCANRSHEAD WHERE FID=13061;
DELETE FROM T_UN_UPDATEMAINSET; DELETE FROM T_UN_BARCODESTOCKTAKING WHERE FID=13081; DELETE FROM T_UN_BARCODESTOCKTAKING_ME WHERE FID=13081;
DELETE FROM T_UN_BARCODESTOCKTAKING_CE WHERE FID=13081; DELETE FROM T_UN_PICKCONDITION; DELETE FROM T_UN_INVERTYLOSS WHERE FMATHID IN ('13081','13082'); DELETE FROM T_UN_CREATEINVENTORYLOSS; DELETE FROM T_BAS_SYSPARAMETER WHERE FPARAMETEROBJID='BD_BarCodeParameter' AND FKEY IN ('FCheckStore','FUpdateClearOutQty');");
        }

        /// <summary>
        /// Gives one 'barcode status forbid out-qty stock location' group per master row 13031 to
        /// 13039, in FID order. A null status or location becomes empty, which leaves the trailing
        /// space in values such as 'B13-2 1 A 0 13011 '.
        /// </summary>
        private static string Master()
        {
            return Convert.ToString(Scalar(@"SELECT string_agg(FBARCODE || ' ' || COALESCE(FBARCODEINVSTATUS,'') || ' ' || FFORBIDSTATUS || ' ' || round(FOUTQTY) || ' ' || FSTOCKID || ' ' || COALESCE(FSTOCKLOCID || '',''), ',' ORDER BY FID)
FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 13031 AND 13039"));
        }

        [Fact]
        public void CountListRestoresAndForbidsOnlyTheUncountedBarcodes()
        {
            // With nothing selected, restoring status is refused. With B13-1 in the selection it
            // is refused because B13-1 is counted.
            var list = Client.OpenList("BD_BarcodeInventoryData", "FID=13041");
            list.ClickBarItem("TBRENEWSTATUSLIST");
            AssertLogged("error: 请选择需要执行的数据！");
            list.Select(0, 1);
            list.ClickBarItem("TBRENEWSTATUSLIST");
            AssertLogged("error: 条码【B13-1】为已盘！");
            // Forbidding rows 1 and 2 succeeds. The expected master keeps B13-1 as seeded, shows
            // B13-2 with status 2, and shows both B13-2 and B13-3 forbidden.
            list.Select(1, 2);
            list.ClickBarItem("TBFORBIDBARCODELIST");
            AssertLogged("message: 条码状态更新成功");
            Assert.Equal("B13-1 2 B 2 13011 ,B13-2 2 B 0 13011 ,B13-3  B 0 13012 ", Master());
        }

        [Fact]
        public void AsyncDetailDeletesUncommittedRowsAndConfirmsInStock()
        {
            // Both parameters are deleted first, so the insert leaves exactly one True value of
            // each for org 1.
            Sql("DELETE FROM T_BAS_SYSPARAMETER WHERE FPARAMETEROBJID='BD_BarCodeParameter' AND FKEY IN ('FCheckStore','FUpdateClearOutQty'); INSERT INTO T_BAS_SYSPARAMETER (FORGID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (1,'BD_BarCodeParameter','FCheckStore','True'),(1,'BD_BarCodeParameter','FUpdateClearOutQty','True')");
            var list = Client.OpenList("BD_AsyncBillScanBarCode", "FID BETWEEN 13051 AND 13053");
            // Deleting rows 1 and 2 is refused for B13-2 only; the remaining ids show that 13053
            // was deleted.
            list.Select(1, 2);
            list.DoOperation("Delete");
            AssertLogged("result 条码：B13-2: 已执行成功或未执行，不可删除条码！");
            Assert.Equal("13051,13052", Scalar("SELECT string_agg(FID || '', ',' ORDER BY FID) FROM T_BD_ASYNCBILLSCANBARCODE WHERE FID BETWEEN 13051 AND 13053"));
            // Confirming stock for rows 0 and 1 changes only B13-1. It gets status 1, forbid A and
            // a cleared out quantity, and takes stock 13012 and location 13021, the values in its
            // scan row.
            list.Select(0, 1);
            list.DoOperation("ComfrimInv");
            AssertLogged("result 条码库存状态：B13-1: 成功修改库存状态为入库！");
            Assert.Equal("B13-1 1 A 0 13012 13021,B13-2 1 A 0 13011 ,B13-3  A 0 13012 ", Master());
            // Batch edit opens with the selected scan row's id as its parameter.
            list.Select(0);
            list.DoOperation("BatchEdit");
            AssertLogged("showform BarcodeBatchEdit params={\"ids\":\"13051\"}");
        }

        [Fact]
        public void StockAndScanRecordListsUpdateTheMasterFileThroughTheirPickers()
        {
            // The inventory row places material 13001 in stock 13012 at location 13021, and the
            // scan record names B13-3.
            Sql("INSERT INTO T_STK_INVENTORY VALUES (13001,0,'2026-01-01',5,'INV13',0,13012,13021); INSERT INTO T_UN_SCANRSHEAD VALUES (13061,'B13-3','2026-12-01','STK_InStock',2,NULL)");
            var stock = Client.OpenList("STK_Inventory", "FID='INV13'");
            stock.Select(0);
            // Updating the master from stock opens a picker. Ticking storehouse and stock status,
            // submitting and confirming moves all three barcodes to 13012/13021 with status 1,
            // while B13-1 keeps forbid B and out quantity 2.
            stock.DoOperation("InvUpdateMain");
            var picker = Client.OpenShown();
            picker.Model.SetValue("FStorehouse", true);
            picker.Model.SetValue("FStockStatus", true);
            picker.ClickButton("FSUBMIT");
            Client.Reply(true);
            Assert.Equal("B13-1 1 B 2 13012 13021,B13-2 1 A 0 13012 13021,B13-3 1 A 0 13012 13021", Master());
            var records = Client.OpenList("UN_ScanRecord", "FID=13061");
            records.Select(0);
            // From the scan record, the status form sets B13-3 to status 2 and stamps its modify
            // date.
            records.DoOperation("UpdateStockStates");
            Client.Reply(true);
            var status = Client.OpenShown();
            status.Model.SetValue("FComboStatus", "2");
            status.ClickButton("FSUBMIT");
            Client.Reply(true);
            Assert.Equal("2 true", Scalar("SELECT FBARCODEINVSTATUS || ' ' || (FMODIFYDATE IS NOT NULL) FROM T_BD_BARCODEMAIN WHERE FID=13033"));
        }

        [Fact]
        public void ProfitLossTableComparesBooksWithTheCountAndItsListUpdatesTheMasterFile()
        {
            // PK13 is a package barcode without stock. Run 13081 has one material row, 13001 at
            // 13012/13021, and counts B13-1 as 6 and B13-9, which has no master row, as 1.
            // Emptying the update settings leaves the user without any.
            Sql(@"UPDATE T_BD_BARCODEMAIN SET FBARCODETYPE='MaterialBarCode' WHERE FID BETWEEN 13031 AND 13033;
INSERT INTO T_BD_BARCODEMAIN (FID,FBARCODE,FMATERIALID,FQTY,FBARCODETYPE) VALUES (13034,'PK13',13001,8,'PackageBarCode');
INSERT INTO T_UN_BARCODESTOCKTAKING VALUES (13081,'PDZX13','STK13');
INSERT INTO T_UN_BARCODESTOCKTAKING_ME VALUES (130811,13081,13001,13012,13021);
INSERT INTO T_UN_BARCODESTOCKTAKING_CE VALUES (130821,13081,1,'B13-1',6,130811),(130822,13081,2,'B13-9',1,130811);
DELETE FROM T_UN_UPDATEMAINSET;");
            // Opening with ID 13081 embeds a BusinessFilter in add-new status, and the filter is
            // set on the form it shows.
            var create = Client.Open("UN_CreateInventoryLoss", null, new System.Collections.Generic.Dictionary<string, object> { { "ID", "13081" } });
            Assert.Contains(Client.Log, l => l.StartsWith("showform BusinessFilter bill status=ADDNEW"));
            // the filter typed into the embedded BusinessFilter is saved with the table's scheme id and narrows the book codes (the default leaves out PK13)
            Client.OpenShown().Model.SetValue("FFilterString", "FMATERIALID=13001");
            create.DoOperation("Save");
            Client.Reply(true);
            AssertLogged("message: 创建成功！");
            // There is one loss row per barcode. B13-1 and B13-9 have FISBOOK 1, and B13-9 alone
            // is a gain.
            Assert.Equal("B13-1 1 0,B13-2 0 0,B13-3 0 0,B13-9 1 1,PK13 0 0", Scalar("SELECT string_agg(FBARCODE || ' ' || FISBOOK || ' ' || FISGAIN, ',' ORDER BY FBARCODE) FROM T_UN_INVERTYLOSS WHERE FMATHID='13081'"));
            Assert.Equal(create.Model.GetValue("FSchemaId") + " BD_BarCodeMainFile", Scalar("SELECT FSCHEMAID || ' ' || FFORMID FROM T_UN_PICKCONDITION"));
            // Updating selected rows first fails for lack of user settings; saving the settings
            // form with its defaults lets the same update succeed.
            var list = Client.OpenList("UN_TMPDPKB", "FMATHID='13081'", new System.Collections.Generic.Dictionary<string, object> { { "ID", "13081" } });
            list.Select(1);
            list.DoOperation("UpdateFilter");
            Assert.Contains(Client.Log, l => l.StartsWith("error: 当前用户没有设置对应的更新主档设置"));
            list.DoOperation("UpdateMainSet");
            var settings = Client.OpenShown();
            settings.DoOperation("Save");
            list.Select(1);
            list.DoOperation("UpdateFilter");
            AssertLogged("message: 所选条码更新主档成功！");
            // B13-5, counted in this run but a loss row of another run only, is left alone by update all
            Sql(@"INSERT INTO T_BD_BARCODEMAIN (FID,FBARCODE,FMATERIALID,FQTY,FSTOCKID) VALUES (13035,'B13-5',13001,5,13011);
INSERT INTO T_UN_BARCODESTOCKTAKING_ME VALUES (130812,13081,13001,13012,13021); INSERT INTO T_UN_BARCODESTOCKTAKING_CE VALUES (130823,13081,3,'B13-5',4,130812); INSERT INTO T_UN_INVERTYLOSS (FID,FBARCODE,FISBOOK,FMATHID) VALUES (13091,'B13-5',1,'13082');");
            // Update all gives B13-1 its counted 6 and the run's stock and location with status 1.
            // It sets B13-2, B13-3 and PK13 to status 2, keeping their quantities and stock.
            list.DoOperation("UpdateAll");
            AssertLogged("message: 全部条码更新主档成功！");
            Assert.Equal("B13-1 1 6 0 13012 13021,B13-2 2 3 0 13011 ,B13-3 2 2 0 13012 ,PK13 2 8 0 - ,B13-5 - 5 0 13011 ", Scalar(@"SELECT string_agg(FBARCODE || ' ' || COALESCE(FBARCODEINVSTATUS,'-') || ' ' || round(FQTY) || ' ' || round(COALESCE(FOUTQTY,0)) || ' ' || COALESCE(FSTOCKID || '','-') || ' ' || COALESCE(FSTOCKLOCID || '',''), ',' ORDER BY FID)
FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 13031 AND 13039"));
        }

        [Fact]
        public void UpdateMainSettingsLoadTheUsersLastRowAndSnManagementKeepsToTheObjectsBillTypes()
        {
            // The seeded settings row is read back as stock status on, stock-and-location off,
            // repeat-code type 2 and user 1.
            Sql("INSERT INTO T_UN_UPDATEMAINSET VALUES (13071,'1','1','0','1','0','0','1','0','0','2')");
            var settings = Client.Open("UN_GXZDSZ");
            Assert.Equal("True False 2 1", string.Join(" ", settings.Model.GetValue("FStockStatus"), settings.Model.GetValue("FStockAndStockLocaid"), settings.Model.GetValue("FTypeOfRepeatCode"), settings.Model.GetValue("FUserID")));
            // Bill type BT13_IN belongs to STK_InStock, and the object-type insert tolerates an
            // existing row.
            Sql("INSERT INTO T_META_OBJECTTYPE VALUES ('STK_InStock',100) ON CONFLICT DO NOTHING; INSERT INTO T_BAS_BILLTYPE VALUES ('BT13_IN','RK13','STK_InStock')");
            var sn = Client.Open("UN_BillSnBarcodeManage");
            sn.Model.CreateNewEntryRow("FEntity");
            // Looking up a bill type with no business object only gives a message. Once
            // STK_InStock is set, the lookup filter lists its bill types, BT13_IN among them.
            sn.F7("FBillType", 0, null);
            AssertLogged("message: 请先选择业务对象！");
            sn.Model.SetItemValueByID("FBusinessObject", "STK_InStock", 0);
            sn.F7("FBillType", 0, null);
            Assert.Contains(Client.Log, l => l.StartsWith("showform BOS_BillType list lookup filter=FBILLTYPEID IN (") && l.Contains("'BT13_IN'"));
            // Dispose does not touch T_BAS_BILLTYPE, so the test deletes its bill type itself.
            Sql("DELETE FROM T_BAS_BILLTYPE WHERE FBILLTYPEID='BT13_IN'");
        }
    }
}

/*
 * Covers the scan configuration form UN_SCAN, its check list, scan tasks and task schemes. Items
 * seeds the shared materials, bill types and barcode items with ON CONFLICT, so each helper may
 * call it again. Config writes a saved configuration straight into the tables for tests that only
 * look one up. NewConfig builds one through the form and its field picker for tests that save it.
 * Results come from the form model, the client log and queries on the saved tables.
 */
using System.Linq;
using Kingdee.BOS.Core.Engine;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>Scan configurations (UN_SCAN), their check list, scan tasks and task schemes.</summary>
    public class ScanConfigTests : K3Test
    {
        /// <summary>Materials, bill types and the barcode items of the purchase order and the purchase receipt.</summary>
        private static void Items()
        {
            // Items 4 and 19 are reused ids, given mappings here to FMaterialId and STK_InStock's
            // FRealQty; 7211 to 7213 are new. No item maps FScanQty, and the check-list test
            // depends on that.
            Sql(@"INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FUSEORGID) VALUES (7201,'M7201',1),(7202,'M7202',1) ON CONFLICT DO NOTHING;
INSERT INTO T_META_OBJECTTYPE VALUES ('PUR_PurchaseOrder'),('STK_InStock') ON CONFLICT DO NOTHING;
INSERT INTO T_BAS_BILLTYPE VALUES ('BT72_PO','PO72','PUR_PurchaseOrder'),('BT72_IN','IN72','STK_InStock') ON CONFLICT DO NOTHING;
INSERT INTO T_BD_BARCODEITEM (FID, FNAME, FBARCODEFIELDKEY, FTYPE, FDOCUMENTSTATUS) VALUES (7211,'单据编号','FBILLCODE','BillText','C'),(7212,'数量','FQTY','BillText','C'),(7213,'批号','FLOT','BillText','C') ON CONFLICT DO NOTHING;
INSERT INTO T_BD_BARCODEITEMENTRY (FENTRYID, FID, FSEQ, FBILLFORMID, FFIELDKEY, FFIELDNAME) VALUES (7221,4,1,'PUR_PurchaseOrder','FMaterialId','物料编码'),
 (7222,4,2,'STK_InStock','FMaterialId','物料编码'),(7223,7211,1,'PUR_PurchaseOrder','FBillNo','单据编号'),(7224,7211,2,'STK_InStock','FBillNo','单据编号'),
 (7225,7212,1,'PUR_PurchaseOrder','FQty','数量'),(7226,19,2,'STK_InStock','FRealQty','实收数量'),(7227,7213,1,'STK_InStock','FLot','批号') ON CONFLICT DO NOTHING");
        }

        /// <summary>A saved configuration with its field mapping (key:UNIndex:IsMatch).</summary>
        private static void Config(long id, string source, string target, bool check, params string[] fields)
        {
            Items();
            // FCHECK is stored as 1 or 0; every other text goes in as given.
            Sql(string.Format("INSERT INTO T_SCANCONFIGURATION (FID, FBILLNO, FNAME, FMODULEID, FMODULE, FSOURCEEBILL, FTARGETBILL, FCHECK) VALUES ({0},'SC{0}','配置{0}','M{0}','M{0}','{1}','{2}','{3}')",
                id, source, target, check ? 1 : 0));
            for (int i = 0; i < fields.Length; i++)
            {
                // Each field must be "key:UNIndex:IsMatch". For example, "FMaterialId:2:1" under
                // id 7301 becomes entry 73011 with seq 2, index 2, match '1', and its key as the
                // name.
                var f = fields[i].Split(':');
                Sql(string.Format("INSERT INTO T_SCANCONFIGURATIONENTRY (FENTRYID, FID, FSEQ, FFIELDKEY, FFIELDNAME, FUNINDEX, FISMATCH) VALUES ({0},{1},{2},'{3}','{3}',{4},'{5}')",
                    id * 10 + i, id, i + 1, f[0], f[1], f[2]));
            }
        }

        /// <summary>A new configuration with source, target and the chosen target fields mapped in order.</summary>
        private FormView NewConfig(string number, string source, string target, params string[] keys)
        {
            Items();
            var view = Client.Open("UN_SCAN");
            view.Model.SetValue("FBillNo", number);
            view.Model.SetValue("FNAME", number);
            view.Model.SetValue("FMODULEID", number);
            view.Model.SetValue("FMODULE", number);
            view.Model.SetValue("FSOURCEEBILL", source);
            view.Model.SetValue("FTARGETBILL", target);
            // The F7 on FIELD opens the target-field picker, read back through Client.OpenShown.
            view.F7("FIELD", 0, null);
            var picker = Client.OpenShown();
            foreach (var key in keys)
            {
                // Finds the picker row offering each key; First throws if the target form does not
                // offer it.
                picker.Model.SetValue("FIsSelect", true, Enumerable.Range(0, picker.Model.GetEntryRowCount("FFieldInfo")).First(r => (string)picker.Model.GetValue("FFieldKey", r) == key));
            }
            // OK adds one mapping row per selected field, in the order the keys were given.
            picker.ClickBarItem("tbButton_OK");
            for (int i = 0; i < keys.Length; i++)
            {
                // Row i gets scan index and list index i+1, so the indexes are distinct and rows
                // are numbered from 1.
                view.Model.SetValue("FUNIndex", i + 1, i);
                view.Model.SetValue("FListIndex", i + 1, i);
                view.Model.SetValue("FIsShow", true, i);
            }
            return view;
        }

        [Fact]
        public void ScanConfigurationOpensWithTemplateCombosAndFilteredBills()
        {
            Sql("INSERT INTO T_META_NOTETEMPLATE (FID, FFORMID, FNAME) VALUES ('T7231','UN_Packaging','装箱模板')");
            var view = Client.Open("UN_SCAN");
            // Note templates of UN_Packaging fill the package-print combo. SN management starts
            // disabled.
            AssertLogged("combo FPackagePrintTemplete = [T7231 装箱模板]");
            AssertLogged("enabled FSNManage = false");
            view.F7("FTARGETBILL", -1, null);
            // The target lookup offers only bills that have barcode-item mappings.
            AssertLogged("showform BOS_ObjectType list lookup filter=FID IN (SELECT FBILLFORMID FROM T_BD_BARCODEITEMENTRY)");
        }

        [Fact]
        public void SourceAndTargetChangesResetTheMappingAndOptions()
        {
            Items();
            var view = Client.Open("UN_SCAN");
            view.Model.SetValue("FSOURCEEBILL", "STK_InStock");
            // Choosing a source fills the first source-field row with FBillNo at index 1.
            Assert.Equal("FBillNo", view.Model.GetValue("FSrcFieldKey", 0));
            Assert.Equal(1, view.Model.GetValue("FSrcIndex", 0));
            view.Model.SetValue("FIsLotFIFO", true);
            view.Model.SetValue("FTARGETBILL", "STK_InStock");
            // A STK_InStock target disables lot FIFO and clears it, and enables SN management.
            AssertLogged("enabled FIsLotFIFO = false");
            AssertLogged("enabled FSNManage = true");
            Assert.False((bool)view.Model.GetValue("FIsLotFIFO"));
        }

        [Fact]
        public void OptionsStayConsistent()
        {
            var view = Client.Open("UN_SCAN");
            view.Model.SetValue("FOutStockFIFOScan", "1");
            // Out-stock FIFO scanning and the barcode execution list exclude each other. Setting
            // one disables or clears the other.
            AssertLogged("enabled FBarcodeExecutionList = false");
            view.Model.SetValue("FBarcodeExecutionList", true);
            Assert.Equal("", view.Model.GetValue("FOutStockFIFOScan"));
            view.Model.SetValue("FRANGSETTYPE", "1");
            view.Model.SetValue("FRANGSETTYPE", "2");
            // Last reads the latest enabled line, so the state after switching the range type to 2
            // is checked.
            Assert.Equal("enabled FEntityOrg = false", Last("enabled FEntityOrg"));
            Assert.Equal("enabled tbAddLineU = true", Last("enabled tbAddLineU"));
        }

        [Fact]
        public void FieldPickersFillTheMappingAndTheSourceList()
        {
            var view = NewConfig("SC7241", "PUR_PurchaseOrder", "STK_InStock", "FBillNo", "FMaterialId");
            Assert.Equal("FBillNo,FMaterialId", string.Join(",", Enumerable.Range(0, 2).Select(r => view.Model.GetValue("FFieldKey", r))));
            Assert.Equal("FBillNo", view.Model.GetValue("Field", 0));
            // The show-name cell of row 1, the material row, is enabled.
            AssertLogged("enabled FShowName[1] = true");
            view.F7("FSRCFIELDKEY", 0, null);
            // The source-field picker gets the source form and its head entity.
            AssertLogged("showform UN_ScanConfigFiledsInfo params={\"FORMID\":\"PUR_PurchaseOrder\",\"HEADENTITY\":\"FBillHead\"}");
            Client.Return("{\"FieldKey\":[]}");
            // An empty returned key list leaves the two mapping rows untouched.
            Assert.Equal(2, view.Model.GetEntryRowCount("FEntity"));
        }

        [Fact]
        public void BillTypeLookupsOnlyOfferTheBillsTypes()
        {
            Items();
            var view = Client.Open("UN_SCAN");
            view.F7("FSOURCEBILLTYPE", 0, null);
            // The source bill-type lookup needs a source bill first.
            AssertLogged("message: 请先选择源单！");
            view.Model.SetValue("FSOURCEEBILL", "PUR_PurchaseOrder");
            view.Model.CreateNewEntryRow("FScanConfigBillType");
            view.F7("FSOURCEBILLTYPE", 0, null);
            // The lookup is filtered to the bill types seeded for the source form, here only
            // BT72_PO.
            AssertLogged("showform BOS_BillType list lookup filter=FBILLTYPEID IN ('BT72_PO')");
            view.F7("FDOCUMENTTYPE", -1, null);
            // The document-type lookup needs a preceding business object.
            AssertLogged("error: 请先选择前置业务对象！");
        }

        [Fact]
        public void InventoryScanConfigLookupTakesTheChosenConfig()
        {
            Config(7251, "STK_Inventory", "STK_Inventory", false);
            var view = Client.Open("UN_SCAN");
            view.F7("FINVSCANCONFIG", -1, null);
            // The lookup offers only configurations whose target is STK_Inventory.
            AssertLogged("showform UN_SCAN list lookup filter=FTARGETBILL='STK_Inventory' ");
            Client.Return("[\"7251\"]");
            Assert.Equal("配置7251", view.Model.GetValue("FInvScanConfig"));
            // The returned id fills both the config name and its id text.
            Assert.Equal("7251", view.Model.GetValue("FInvScanConfigId"));
        }

        [Fact]
        public void SaveRefusesWithoutTargetAndSavesACheckModeConfig()
        {
            var view = Client.Open("UN_SCAN");
            view.DoOperation("Save");
            // Saving needs a source and a target.
            AssertLogged("message: 请选择源单和目标单！");
            view = NewConfig("SC7261", "STK_InStock", "STK_InStock", "FBillNo", "FMaterialId", "FRealQty");
            // Check mode with the same source and target, material marked as a match, saves.
            view.Model.SetValue("FCHECK", true);
            view.Model.SetValue("FIsMatch", true, 1);
            view.DoOperation("Save");
            AssertLogged("saved UN_SCAN " + view.Model.GetPKValue());
            // Entries are read back ordered by FUNINDEX and come out in the picker order.
            Assert.Equal("FBillNo,FMaterialId,FRealQty", Scalar("SELECT string_agg(E.FFIELDKEY, ',' ORDER BY E.FUNINDEX) FROM T_SCANCONFIGURATION H JOIN T_SCANCONFIGURATIONENTRY E ON E.FID=H.FID WHERE H.FBILLNO='SC7261'"));
            // The source-field row saved is the FBillNo default that choosing the source filled
            // in.
            Assert.Equal("FBillNo", Scalar("SELECT FSRCFIELDKEY FROM T_SCANCONFIGSRCFIELD S JOIN T_SCANCONFIGURATION H ON S.FID=H.FID WHERE H.FBILLNO='SC7261'"));
        }

        [Fact]
        public void SaveRulesOnTheMapping()
        {
            var view = NewConfig("SC7271", "PUR_PurchaseOrder", "STK_InStock", "FBillNo", "FMaterialId", "FRealQty");
            view.Model.SetValue("FCHECK", true);
            view.DoOperation("Save");
            // Check mode needs the source and the target to be the same bill.
            AssertLogged("message: 勾选校验模式，源单和目标单必须一致！");
            view.Model.SetValue("FCHECK", false);
            view.DoOperation("Save");
            // A configuration with a source needs a bill-type mapping row; an empty row gets past
            // this check.
            AssertLogged("message: 有源单模式，单据类型映射关系必须录入！");
            view.Model.CreateNewEntryRow("FScanConfigBillType");
            // Row 2 now repeats row 0's index 1, so the indexes are no longer unique.
            view.Model.SetValue("FUNIndex", 1, 2);
            view.DoOperation("Save");
            AssertLogged("message: 顺序号不能重复!");
            view.Model.SetValue("FUNIndex", 3, 2);
            view.DoOperation("Save");
            // The material mapping row must be a match item.
            AssertLogged("message: 字段映射中【物料】必须为匹配项！");
            view.Model.SetValue("FAuthCode", "码1");
            view.Model.SetValue("FIsMatch", true, 1);
            view.DoOperation("Save");
            // The auth code allows letters and digits only; "码1" contains a non-ASCII character.
            AssertLogged("error: 【授权码】只允许输入字母和数字！");
            view.Model.SetValue("FAuthCode", "");
            // Clears the auth code and sets the source-field row before the save that succeeds.
            view.Model.SetValue("FSrcFieldKey", "FBillNo", 0);
            view.DoOperation("Save");
            AssertLogged("saved UN_SCAN " + view.Model.GetPKValue());
        }

        [Fact]
        public void SaveButtonWarnsOfAQtyMatchItem()
        {
            var view = NewConfig("SC7281", "STK_InStock", "STK_InStock", "FBillNo", "FMaterialId", "FRealQty");
            view.Model.SetValue("FCHECK", true);
            view.Model.SetValue("FIsMatch", true, 1);
            view.Model.SetValue("FIsMatch", true, 2);
            view.ClickBarItem("tbSave");
            // Marking the quantity as a match only warns. The save is already logged before the
            // reply.
            AssertLogged("message: FRealQty字段不建议设置为【匹配项】或【建议匹配项】,请确认是否继续？ [YesNo]");
            AssertLogged("saved UN_SCAN " + view.Model.GetPKValue());
            Client.Reply(true);
            // Answering Yes saves a second time, so the saved line appears twice.
            Assert.Equal(2, Client.Log.Count(l => l == "saved UN_SCAN " + view.Model.GetPKValue()));
        }

        [Fact]
        public void CheckListReportsMappingMistakesAndOpensAConfig()
        {
            // Maps FScanQty, which has no barcode item, as the second field.
            Config(7291, "STK_InStock", "STK_InStock", false, "FBillNo:1:0", "FScanQty:2:0");
            var view = Client.Open("UN_ScanCheck");
            // The check list shows every stored configuration, so the seeded one is found by its
            // id.
            int row = Enumerable.Range(0, view.Model.GetEntryRowCount("FEntity")).First(r => (string)view.Model.GetValue("FScanConfigId", r) == "7291");
            Assert.Equal("M7291", view.Model.GetValue("FModuleID", row));
            view.ClickBarItem("tbCheck");
            // Checking needs at least one chosen row.
            AssertLogged("warning: 请选择需要检查的数据!");
            view.Model.SetValue("FChoose", true, row);
            view.ClickBarItem("tbCheck");
            // FErrorMsg holds both findings in one string: the unmapped FScanQty, and the
            // bill-number field that no-source mode does not need.
            Assert.Equal("字段映射中维护的目标字段【FScanQty】，不存在对应的条码属性无源单生成单据模式,字段映射页签不需设置单据编号字段;", view.Model.GetValue("FErrorMsg", row));
            // Double-clicking opens the configuration in view mode.
            view.DoubleClickRow("FEntity", row);
            AssertLogged("showform UN_SCAN bill status=VIEW pk=7291");
        }

        [Fact]
        public void ScanTaskTakesAConfigAndBuildsRowsFromCheckedBills()
        {
            // Check-mode configuration with lot FIFO on. Receipt 7302 has three entries over lots
            // L1 to L3, and inventory lists L1 ahead of L2 for 7201 and L3 alone for 7202.
            Config(7301, "STK_InStock", "STK_InStock", true, "FBillNo:1:0", "FMaterialId:2:1", "FLot:3:0", "FRealQty:4:0");
            Sql(@"UPDATE T_SCANCONFIGURATION SET FISLOTFIFO='1' WHERE FID=7301;
INSERT INTO T_STK_INSTOCK VALUES (7302,'IN7302','BT72_IN',1,'A');
INSERT INTO T_STK_INSTOCKENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FLOT, FREALQTY) VALUES (73021,7302,1,7201,'L2',4),(73022,7302,2,7202,'L3',6),(73023,7302,3,7201,'L1',2);
INSERT INTO T_BD_LOTMASTER (FLOTID, FNUMBER, FMATERIALID) VALUES (7211,'L1',7201),(7212,'L2',7201),(7213,'L3',7202);
INSERT INTO T_STK_INVENTORY VALUES (7201,7211,'2026-01-01',5),(7201,7212,'2026-02-01',3),(7202,7213,'2026-01-15',8)");
            var view = Client.Open("UN_ScanTask");
            view.F7("FSOURCEEBILL", -1, null);
            AssertLogged("showform BOS_ObjectType list lookup filter=FID IN (SELECT FBILLFORMID FROM T_BD_BARCODEITEMENTRY)");
            view.F7("FSCANCONFIG", -1, null);
            Client.Return("[\"7301\"]");
            Assert.Equal("配置7301", view.Model.GetValue("FScanConfig"));
            Assert.True((bool)view.Model.GetValue("FCHECK"));
            view.F7("FSRCBILLNO", -1, null);
            // The source-bill lookup offers only bills with status A or D.
            AssertLogged("showform STK_InStock list lookup filter=FDOCUMENTSTATUS='A' OR FDOCUMENTSTATUS='D'");
            // Each id is "FID:FENTRYID". Entries 73021 (7201, L2, qty 4) and 73022 (7202, L3, qty
            // 6) become rows 0 and 1.
            Client.Return("[\"7302:73021\", \"7302:73022\"]");
            Assert.Equal("L2", view.Model.GetValue("FLot", 0));
            Assert.Equal(73022, view.Model.GetValue("FSrcEntryId", 1));
            // L2 is not 7201's first-in lot, since L1 is, so row 0 is not FIFO. L3 is 7202's only
            // lot, so row 1 is.
            Assert.False((bool)view.Model.GetValue("FIsLotFIFO", 0));
            Assert.True((bool)view.Model.GetValue("FIsLotFIFO", 1));
            Assert.Equal("IN7302", view.Model.GetValue("FSRCBILLNO"));
            // Row 1's summed quantity is entry 73022's 6.
            Assert.Equal(6m, view.Model.GetValue("FSumQty", 1));
        }

        [Fact]
        public void ScanTaskPushesDraftTargetsFromSourceRows()
        {
            Config(7311, "PUR_PurchaseOrder", "STK_InStock", false, "FBillNo:1:0", "FMaterialId:2:1", "FRealQty:3:0");
            Sql(@"INSERT INTO T_PUR_POORDER VALUES (7312,'PO7312','BT72_PO',1,'C');
INSERT INTO T_PUR_POORDERENTRY VALUES (73121,7312,1,7201,10),(73122,7312,2,7202,5)");
            var view = Client.Open("UN_ScanTask");
            view.F7("FSCANCONFIG", -1, null);
            Client.Return("[\"7311\"]");
            view.F7("FSRCBILLNO", -1, null);
            Client.Return("[\"7312:73122\"]");
            // A source configuration needs a bill-type mapping for the chosen bill's type, or no
            // rows are pushed.
            AssertLogged("error: 请在扫描配置维护【单据类型映射关系】");
            // Maps the purchase-order type BT72_PO to BT72_IN for this configuration.
            Sql("INSERT INTO T_SCANCONFIGBILLTYPE VALUES (73111,7311,1,'BT72_PO','BT72_IN')");
            view.F7("FSRCBILLNO", -1, null);
            Client.Return("[\"7312:73122\"]");
            // Only the chosen entry 73122 becomes a row: material 7202, quantity 5, with its bill
            // number and entry id.
            Assert.Equal(1, view.Model.GetEntryRowCount("FScanTaskEntity"));
            Assert.Equal(7202L, ((DynamicObject)view.Model.GetValue("FMaterialId", 0))["Id"]);
            Assert.Equal(5m, view.Model.GetValue("FQty", 0));
            Assert.Equal("PO7312", view.Model.GetValue("FSourceBillNo", 0));
            Assert.Equal(73122, view.Model.GetValue("FSrcEntryId", 0));
            view.DoOperation("Save");
            // Saving writes a summary row for the task carrying that quantity of 5.
            Assert.Equal(1L, Scalar("SELECT COUNT(1) FROM T_UN_SCANTASKSUM S JOIN T_UN_SCANTASK T ON S.FID=T.FID WHERE T.FSRCBILLNO='PO7312' AND S.FSUMQTY=5"));
        }

        [Fact]
        public void TaskSchemeCopiesAllocationToRowsAndChecksThemOnSave()
        {
            Config(7321, "PUR_PurchaseOrder", "STK_InStock", false);
            var view = Client.Open("UN_ScanTaskScheme");
            view.Model.CreateNewEntryRow("FEntity");
            view.Model.CreateNewEntryRow("FEntity");
            // Header fixed allocation and executor are copied into each existing row.
            view.Model.SetValue("FFixedAllot", true);
            view.Model.SetValue("FTaskExecObject", "张三");
            Assert.Equal("张三", view.Model.GetValue("FTaskExecObjectEntry", 1));
            for (int row = 0; row < 2; row++)
            {
                view.F7("FScanConfig", row, null);
                Client.Return("[\"7321\"]");
                view.Model.SetItemValueByID("FBase", "STK_InStock", row);
            }
            // Picking the configuration fills the row's source bill from it.
            Assert.Equal("PUR_PurchaseOrder", ((DynamicObject)view.Model.GetValue("FSOURCEEBILL", 1))["Id"]);
            view.DoOperation("Save");
            // Two rows with the same source and target are refused, naming both 1-based rows.
            AssertLogged("error: 分录的第1行和第2行同时存在相同的源单和目标单,不允许保存！");
            view.Model.SetItemValueByID("FBase", "PUR_PurchaseOrder", 1);
            view.Model.SetValue("FFixedAllotEntry", false, 1);
            view.DoOperation("Save");
            // Once fixed allocation is cleared, row 2 needs some allocation mode.
            AssertLogged("error: 分录的第2行，必须选择分配方式！");
            view.Model.SetValue("FAutoAllotEntry", true, 1);
            view.DoOperation("Save");
            AssertLogged("saved UN_ScanTaskScheme " + view.Model.GetPKValue());
        }

        [Fact]
        public void TaskSchemeRefusesAnAsyncConfig()
        {
            // Marks the configuration as asynchronous, which task schemes refuse.
            Config(7331, "PUR_PurchaseOrder", "STK_InStock", false);
            Sql("UPDATE T_SCANCONFIGURATION SET FISASYNC='1' WHERE FID=7331");
            var view = Client.Open("UN_ScanTaskScheme");
            view.Model.CreateNewEntryRow("FEntity");
            view.F7("FScanConfig", 0, null);
            Client.Return("[\"7331\"]");
            AssertLogged("error: 不允许选择已勾选【异步生成】的扫描配置!");
            // The refused pick leaves the cell empty; ?? treats null as empty too.
            Assert.Equal("", view.Model.GetValue("FScanConfig", 0) ?? "");
        }
    }
}

/*
 * Checks the toolbar actions and save rules of barcode setting forms. The rules cover return
 * values from pop-up set forms, single-record configurations, single-row entries, empty and
 * repeated entries for the chosen dimension, and overlap between a material group and its parent.
 * Each test opens a form through Client, edits its model, runs Save, and reads either the logged
 * message or row counts.
 */
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class SettingsTests : K3Test
    {
        [Fact]
        public void MaterialListReportsSuccessWhenTheSetFormReturns()
        {
            var list = Client.OpenList("UN_BarcodeMaterial");
            list.ClickBarItem("tbSetRule");
            // The set form opens as a new bill with the _src_rowId parameter shown.
            AssertLogged("showform BatchSetBarAnalyzRule bill status=ADDNEW params={\"_src_rowId\":\"xiaoxiaoxiao\"}");
            // A null return closes the form without any message.
            Client.Return("null");
            AssertNotLogged("message");
            list.ClickBarItem("tbBatchSetPickPlot");
            AssertLogged("showform MaterialPicksSet bill status=ADDNEW params={\"_src_rowId\":\"xiaoxiaoxiao\"}");
            // A non-null return brings up the success message.
            Client.Return("{\"done\":1}");
            AssertLogged("message: 更新成功，可在条码物料中查看。");
        }

        [Fact]
        public void MaterialBillRefusesMoreThanOnePickStrategyRow()
        {
            var view = Client.Open("UN_BarcodeMaterial");
            view.Model.CreateNewEntryRow("FEntity");
            view.Model.CreateNewEntryRow("FEntity");
            // Two entry rows are refused on save, and nothing is stored.
            view.DoOperation("Save");
            AssertLogged("message: 仅支持维护一种拣货策略！");
            AssertNotLogged("saved");
            // With one row left the save goes through, and the entry table holds exactly one row
            // for this bill's id.
            view.Model.DeleteEntryRow("FEntity", 1);
            view.DoOperation("Save");
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM T_UN_BARCODEMATERIALENTRY WHERE FID=" + view.Model.DataObject["Id"]));
        }

        [Fact]
        public void AnticounterfeitConfigShowsItsHintAndKeepsOneRecord()
        {
            // The table starts empty, so the first save creates the only record.
            Sql("DELETE FROM T_UN_ANTICOUNTERFEITINGORG");
            var first = Client.Open("UN_AnticounterfeitConfig");
            Assert.StartsWith("为确保终端消费者通过防伪查询时", (string)first.Model.GetValue("FNotes"));
            first.DoOperation("Save");
            // Saving the same form again adds no record. Only a second, newly opened form is
            // refused, which leaves the count at 1.
            first.DoOperation("Save");
            Client.Open("UN_AnticounterfeitConfig").DoOperation("Save");
            AssertLogged("error: 已存在配置信息，不允许新增！");
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM T_UN_ANTICOUNTERFEITINGORG"));
        }

        [Fact]
        public void PdaPackSetKeepsOneRecord()
        {
            Sql("DELETE FROM T_UN_PDAPACKSET");
            Client.Open("UN_PDAPackSet").DoOperation("Save");
            // The first form's save created the record, and this second new form's save is
            // refused.
            Client.Open("UN_PDAPackSet").DoOperation("Save");
            AssertLogged("error: 仅允许存在一个【PDA装箱配置】");
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM T_UN_PDAPACKSET"));
        }

        [Fact]
        public void ScanMaterialSaveRefusesEmptyAndRepeatedMaterials()
        {
            Sql("INSERT INTO T_BD_MATERIAL VALUES (3101,'M3101'),(3102,'M3102')");
            var view = Client.Open("UN_ScanMatManagement");
            view.Model.SetValue("FDimensionality", "1");
            // With dimension "1" and no entry row, the save fails on the empty-material check.
            view.DoOperation("Save");
            AssertLogged("error: 物料不可以为空，请核实");
            view.Model.CreateNewEntryRow("FEntity");
            view.Model.CreateNewEntryRow("FEntity");
            view.Model.SetItemValueByID("FMaterialId", 3101, 0);
            // Both rows hold material 3101, so the duplicate check fires and nothing is saved.
            view.Model.SetItemValueByID("FMaterialId", 3101, 1);
            view.DoOperation("Save");
            AssertLogged("error: 同一表单中不允许选择相同的物料");
            AssertNotLogged("saved");
            // Setting row 1 to M3102 by number clears the clash, and both materials are then
            // stored.
            view.Model.SetItemValueByNumber("FMaterialId", "M3102", 1);
            view.DoOperation("Save");
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM T_UN_SCANMATMATERIAL WHERE FMATERIALID IN (3101,3102)"));
        }

        [Fact]
        public void ScanMaterialSaveChecksTheListOfTheChosenDimension()
        {
            Sql("INSERT INTO T_BD_MATERIALGROUP VALUES (3201,'G3201','.3201')");
            var view = Client.Open("UN_ScanMatManagement");
            // Dimension "2" checks the attribute entry, where one blank row counts as empty.
            view.Model.SetValue("FDimensionality", "2");
            view.Model.CreateNewEntryRow("FEntityattribute");
            view.DoOperation("Save");
            AssertLogged("error: 物料属性不可以为空，请核实");
            // Switching to "3" moves the check to the group entry, where two rows with group 3201
            // are reported as repeated.
            view.Model.SetValue("FDimensionality", "3");
            view.Model.CreateNewEntryRow("FEntityGroup");
            view.Model.CreateNewEntryRow("FEntityGroup");
            view.Model.SetItemValueByID("FMaterialGroup", 3201, 0);
            view.Model.SetItemValueByID("FMaterialGroup", 3201, 1);
            view.DoOperation("Save");
            AssertLogged("error: 同一表单中不允许选择相同的物料分组");
        }

        [Fact]
        public void MaterialGroupMappingsShowTheOverlapOfAGroupAndItsParent()
        {
            // The third value is each group's path: .3301.3302 puts G3302 under G3301, while G3303
            // stands alone.
            Sql("INSERT INTO T_BD_MATERIALGROUP VALUES (3301,'G3301','.3301'),(3302,'G3302','.3301.3302'),(3303,'G3303','.3303')");
            var view = Client.Open("UN_MaterialGroupUser");
            view.Model.CreateNewEntryRow("FMaterialGroupUserEntry");
            view.Model.CreateNewEntryRow("FMaterialGroupUserEntry");
            view.Model.SetItemValueByID("FMaterialGroup", 3301, 0);
            view.Model.SetItemValueByID("FMaterialGroup", 3303, 1);
            view.DoOperation("Save");
            // Groups 3301 and 3303 share no path, so the user mapping saves without error.
            AssertNotLogged("error");
            var stock = Client.Open("UN_MaterialGroupStockGroup");
            stock.Model.CreateNewEntryRow("FEntity");
            stock.Model.CreateNewEntryRow("FEntity");
            stock.Model.SetItemValueByID("FMaterialGroup", 3302, 0);
            stock.Model.SetItemValueByID("FMaterialGroup", 3301, 1);
            stock.DoOperation("Save");
            // 3302 sits under 3301 by path, so listing both is an overlap, and the message names
            // the child G3302.
            AssertLogged("error: 对应关系中已存在物料分组G3302的上级分组,设置重叠");
        }

        [Fact]
        public void ChainRequestTurnsOnSequentialClientRequestsOnOpen()
        {
            // Just opening the form turns on sequential requests: it logs both a client event and
            // a SetClientParams action with SeqReqEnabled true.
            Client.Open("UN_MaterialGroupUser");
            AssertLogged("client event SetClientParams Custom.SetClientParams.SeqReqEnabled");
            AssertLogged("action SetClientParams [{\"SeqReqEnabled\":true}]");
        }
    }
}

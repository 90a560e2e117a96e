/*
 * Integration tests cover the template policy forms (customer, organisation and assistant), the
 * PDA template settings, the automatic barcode creation setting and the field-list picker.
 * Templates replaces one form's note templates before a test. AssertCombo checks the client log
 * for the items a combo was filled with, so combos are judged by what was logged. Each test seeds
 * the rows it needs.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class TemplateTests : K3Test
    {
        /// <summary>
        /// Expects a log line 'combo KEY = [ITEMS]', where ITEMS lists each template as 'id name',
        /// e.g. 'T6101 物料标签'.
        /// </summary>
        private void AssertCombo(string key, string items) { AssertLogged("combo " + key + " = [" + items + "]"); }

        private static void Templates(string formId, params string[] idsAndNames)
        {
            // Deletes every template of the form, then inserts the arguments two at a time as id
            // and name, so ('T1','A','T2','B') makes two rows.
            Sql("DELETE FROM T_META_NOTETEMPLATE WHERE FFORMID='" + formId + "'");
            for (int i = 0; i < idsAndNames.Length; i += 2) Sql("INSERT INTO T_META_NOTETEMPLATE (FID, FFORMID, FNAME) VALUES ('" + idsAndNames[i] + "','" + formId + "','" + idsAndNames[i + 1] + "')");
        }

        [Fact]
        public void CustomerPolicyListsValidTemplatesAndRefusesRepeats()
        {
            // T6102 is forbidden, so the print combo lists only T6101.
            Templates("BD_BarCodePrint", "T6101", "物料标签", "T6102", "旧标签");
            Sql("UPDATE T_META_NOTETEMPLATE SET FFORBIDSTATUS='B' WHERE FID='T6102'");
            Templates("BD_BarCodeMainFile", "T6103", "主档标签");
            Sql("INSERT INTO T_BD_CUSTOMER VALUES (6101,'C6101'); INSERT INTO T_BD_BARCODERULE VALUES (6101,'R6101'),(6102,'R6102')");
            var view = Client.Open("BD_BarCodeTemplateCustPolicy");
            AssertCombo("FBarCodeModel", "T6101 物料标签");
            AssertCombo("FMainFileModel", "T6103 主档标签");
            // Two empty rows without a customer are not saved.
            view.Model.CreateNewEntryRow("FEntity");
            view.Model.CreateNewEntryRow("FEntity");
            view.DoOperation("Save");
            AssertNotLogged("saved");
            // Duplicates are checked one field at a time: barcode template, then main-file
            // template, then barcode rule. Each is cleared on row 1 before the next check, and
            // none of these saves goes through.
            view.Model.SetItemValueByNumber("FCustomer", "C6101", -1);
            view.Model.SetValue("FBarCodeModel", "T6101", 0);
            view.Model.SetValue("FBarCodeModel", "T6101", 1);
            view.DoOperation("Save");
            AssertLogged("error: 条码模板不可重复");
            view.Model.SetValue("FBarCodeModel", "", 1);
            view.Model.SetValue("FMainFileModel", "T6103", 0);
            view.Model.SetValue("FMainFileModel", "T6103", 1);
            view.DoOperation("Save");
            AssertLogged("error: 主档标签模板不可重复");
            view.Model.SetValue("FMainFileModel", "", 1);
            view.Model.SetItemValueByNumber("FBarcodeRuleId", "R6101", 0);
            view.Model.SetItemValueByNumber("FBarcodeRuleId", "R6101", 1);
            view.DoOperation("Save");
            AssertLogged("error: 条码规则不可重复");
            AssertNotLogged("saved");
            view.Model.SetItemValueByNumber("FBarcodeRuleId", "R6102", 1);
            view.DoOperation("Save");
            // With different rules, the two rows are saved under the customer's one header.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM T_BD_TEMPLCUSTPOLICYENTRY E JOIN T_BD_TEMPLATECUSTPOLICY H ON H.FID=E.FID WHERE H.FCUSTOMER=6101"));
            // A second policy for the same customer is refused and adds no header.
            var second = Client.Open("BD_BarCodeTemplateCustPolicy");
            second.Model.SetItemValueByNumber("FCustomer", "C6101", -1);
            second.DoOperation("Save");
            AssertLogged("error: 一个客户只能存在一个对应关系");
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM T_BD_TEMPLATECUSTPOLICY WHERE FCUSTOMER=6101"));
        }

        [Fact]
        public void OrganisationAndAssistantPoliciesListTheirTemplatesOnEachNewRow()
        {
            Templates("BD_BarCodePrint", "T6201", "物料标签");
            Templates("BD_BarCodePrintDefined", "T6202", "自定义标签");
            var org = Client.Open("BD_BarCodeTemplateOrgPolicy");
            // The barcode combo line appears twice after one new organisation row, and a third
            // time once the assistant form opens.
            AssertCombo("FBarCodeModelDefine", "T6202 自定义标签");
            org.Model.CreateNewEntryRow("FEntity");
            Assert.Equal(2, Client.Log.Count(l => l == "combo FBarCodeModel = [T6201 物料标签]"));
            var assist = Client.Open("BD_BarCodeTemplateAssisPolicy");
            Assert.Equal(3, Client.Log.Count(l => l == "combo FBarCodeModel = [T6201 物料标签]"));
            // New templates are added before the policies pick them: org 1 takes T6203 and T6205,
            // and the assistant value takes T6204.
            Templates("BD_BarCodePrint", "T6201", "物料标签", "T6203", "组织标签", "T6204", "红色标签");
            Templates("BD_BarCodePrintDefined", "T6202", "自定义标签", "T6205", "组织自定义");
            org.Model.SetItemValueByID("FOrgId", "1", -1);
            org.Model.SetValue("FBarCodeModel", "T6203", 0);
            org.Model.SetValue("FBarCodeModelDefine", "T6205", 0);
            org.DoOperation("Save");
            assist.Model.SetValue("FAssistant", "红色");
            assist.Model.CreateNewEntryRow("FEntity");
            assist.Model.SetValue("FBarCodeModel", "T6204", 0);
            assist.DoOperation("Save");
            // With FTemplatePolicyType 1 for org 1, the print forms list and preselect only the
            // organisation's templates. The finally block removes the parameter even when an
            // assertion fails.
            Sql("DELETE FROM T_BAS_SYSPARAMETER WHERE FKEY IN ('FTemplatePolicyType','FTemplatepercon'); INSERT INTO T_BAS_SYSPARAMETER (FORGID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (1,'BD_BarCodeParameter','FTemplatePolicyType','1')");
            try
            {
                var print = Client.Open("BD_BarCodePrint");
                AssertCombo("FBarCodeModel", "T6203 组织标签");
                AssertLogged("changed FBarCodeModel = T6203");
                Client.Open("BD_BarCodePrintDefined");
                AssertCombo("FBarCodeModelDefined", "T6205 组织自定义");
                // Switching the radio group to 2 and entering the assistant value selects the
                // assistant policy's T6204.
                print.Model.SetValue("FTempRadioGroup", "2");
                print.Model.SetValue("FAssistant", "红色");
                Assert.Equal("changed FBarCodeModel = T6204", Last("changed FBarCodeModel"));
            }
            finally
            {
                Sql("DELETE FROM T_BAS_SYSPARAMETER WHERE FKEY='FTemplatePolicyType'");
            }
        }

        [Theory]
        [InlineData("UN_PDATemplateSetting", "T_UN_PDATEMPLATESETTING", "FBarCodeModel", "BD_BarCodeMainFile")]
        [InlineData("UN_PDAPackagingTemp", "T_UN_PDAPACKAGINGTEMP", "FPackagingModel", "UN_Packaging")]
        public void PdaTemplateSettingsListTemplatesAndKeepOneRecord(string formId, string table, string combo, string templateForm)
        {
            // The template id is T plus the table name, and the combo key is also the column read
            // from the entry table.
            Templates(templateForm, "T" + table, "PDA标签");
            Sql("DELETE FROM " + table);
            var view = Client.Open(formId);
            view.Model.CreateNewEntryRow("FEntity");
            view.Model.SetValue(combo, "T" + table, 0);
            view.DoOperation("Save");
            AssertCombo(combo, "T" + table + " PDA标签");
            Assert.Equal("T" + table, Scalar("SELECT " + combo + " FROM " + table + "ENTRY"));
            // A second new form cannot be saved while a record exists, so the table keeps one row.
            Client.Open(formId).DoOperation("Save");
            AssertLogged("error: 已存在配置信息，不允许新增！");
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM " + table));
        }

        [Fact]
        public void AutoCreateSettingChecksTheRulesOfTheThreeLevels()
        {
            Templates("BD_BarCodeMainFile", "T6301", "主档标签");
            // Rule R6301 holds items FQty and FBILLCODE, while R6302 also holds item 6303,
            // FBillType.
            Sql(@"INSERT INTO T_BD_BARCODERULE VALUES (6301,'R6301'),(6302,'R6302'); INSERT INTO T_META_OBJECTTYPE VALUES ('STK_InStock') ON CONFLICT DO NOTHING;
                  INSERT INTO T_BD_BARCODEITEM (FID, FBARCODEFIELDKEY) VALUES (6301,'FQty'),(6302,'FBILLCODE'),(6303,'FBillType');
                  INSERT INTO T_BD_BARCODERULEENTRY VALUES (6301,6301,1,6301),(6302,6301,2,6302),(6303,6302,1,6301),(6304,6302,2,6302),(6305,6302,3,6303)");
            var view = Client.Open("UN_AutoCreBarCodeSet");
            AssertCombo("FBarCodeModel3rd", "T6301 主档标签");
            // The save checks run in turn: the first-level rule is required, it must include bill
            // type, and the second and third levels must differ.
            view.DoOperation("Save");
            AssertLogged("error: 一层条码规则不允许为空！");
            view.Model.SetItemValueByNumber("FBarCodeRule1st", "R6301", -1);
            view.DoOperation("Save");
            AssertLogged("error: 一层条码规则必须包含条码属性【单据类型】!");
            view.Model.SetItemValueByNumber("FBarCodeRule1st", "R6302", -1);
            view.Model.SetItemValueByNumber("FBarCodeRule2nd", "R6301", -1);
            view.Model.SetItemValueByNumber("FBarCodeRule3rd", "R6301", -1);
            view.DoOperation("Save");
            AssertLogged("error: 二层、三层的条码规则不允许一致!");
            AssertNotLogged("saved");
            // With distinct rules and the template, object type, date and org set, the save stores
            // the row with enable status 1.
            view.Model.SetItemValueByNumber("FBarCodeRule3rd", "R6302", -1);
            view.Model.SetValue("FBarCodeModel1st", "T6301");
            view.Model.SetItemValueByID("FObjectType", "STK_InStock", -1);
            view.Model.SetValue("FBillDate", new System.DateTime(2026, 12, 1));
            view.Model.SetItemValueByID("FOrgId", "1", -1);
            view.DoOperation("Save");
            Assert.Equal("T6301 STK_InStock 2026-12-01 1 1", Scalar("SELECT FBARCODEMODEL1ST||' '||FOBJECTTYPE||' '||FBILLDATE::date||' '||FENABLESTATUS||' '||FORGID FROM T_UN_AUTOCREBARCODESET WHERE FBARCODERULE1ST=6302 AND FBARCODERULE3RD=6302"));
        }

        [Fact]
        public void MainFilePrintConfigTakesTheFieldsPickedInTheFieldList()
        {
            Sql("INSERT INTO T_ORG_ORGANIZATIONS VALUES (6401)");
            var view = Client.Open("UN_PDABarcodeMainPrintConfig");
            view.Model.CreateNewEntryRow("FFilterFieldEntity");
            // F7 on the filter field opens the field list for the master file.
            view.F7("FFilterField", 0, null);
            AssertLogged("showform UN_ScanConfigFiledsInfo params={\"FORMID\":\"BD_BarCodeMainFile\"}");
            var picker = Client.OpenShown();
            var keys = Enumerable.Range(0, picker.Model.GetEntryRowCount("FFieldInfo")).Select(i => picker.Model.GetValue("FFieldKey", i)).ToList();
            Assert.Equal(new object[] { "FBILLCODE", "FBarCode", "FMaterialId", "FQty", "FLot", "FStockId", "FSerialNo", "FProductionDate", "FExpirationDate", "FBillDate", "FBarCodeRule", "FCreateOrgId", "FBarCodeModel", "FLastPrintUserId", "FLastPrintDate", "FForbidUserId", "FForbidDate", "FCreateDate", "FBarCodeType",
                "FUnitId", "FStockOrgId", "FDeptId", "FWtCardNumber", "FWtAssetNumber", "FASSETNAME", "FASTSPECIFICATION", "FASSETTYPEID", "FASSETSTATUSID", "FWtPlace", "FWTINITCHECKER" }, keys);
            // Confirming with nothing ticked is refused. Ticking two fields returns their keys,
            // closes the picker and writes them into rows 0 and 1, with the caption of
            // FCreateOrgId shown in row 1.
            picker.ClickBarItem("tbButton_OK");
            AssertLogged("message: 字段选择错误，请重新选择！");
            picker.Model.SetValue("FIsSelect", true, keys.IndexOf("FBarCode"));
            picker.Model.SetValue("FIsSelect", true, keys.IndexOf("FCreateOrgId"));
            picker.ClickBarItem("tbButton_OK");
            AssertLogged("return {\"FieldKey\":[\"FBarCode\",\"FCreateOrgId\"]}");
            Assert.True(picker.IsClosed);
            Assert.Equal(new object[] { "FBarCode", "FCreateOrgId" }, new[] { 0, 1 }.Select(i => view.Model.GetValue("FFilterFieldKey", i)));
            Assert.Equal("创建组织", view.Model.GetValue("FFilterField", 1));
        }

        [Fact]
        public void FieldListLeavesOutTheIgnoredFieldTypes()
        {
            // Ignoring BaseDataField and QtyField drops keys such as FMaterialId, FQty, FStockId
            // and FUnitId. FStockLocId and FAuxPropID, absent from the default list of the
            // previous test, appear here.
            var picker = Client.Open("UN_ScanConfigFiledsInfo", null, new Dictionary<string, object>
                { { "FORMID", "BD_BarCodeMainFile" }, { "IgnoreFieldType", new List<string> { "BaseDataField", "QtyField" } } });
            var keys = Enumerable.Range(0, picker.Model.GetEntryRowCount("FFieldInfo")).Select(i => picker.Model.GetValue("FFieldKey", i));
            Assert.Equal(new object[] { "FBILLCODE", "FBarCode", "FLot", "FStockLocId", "FAuxPropID", "FProductionDate", "FExpirationDate", "FBillDate", "FCreateOrgId", "FBarCodeModel", "FLastPrintDate", "FForbidDate", "FCreateDate", "FBarCodeType",
                "FStockOrgId", "FWtCardNumber", "FWtAssetNumber", "FASSETNAME", "FASTSPECIFICATION" }, keys);
        }
    }
}

/*
 * Tests the barcode parameter form, which is opened per organization. It covers the default
 * values, per-bill rows read back through BarCodeCommonServiceHelper, options that enable and
 * clear one another, PDA menu ordering and the setup wizard's field check.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class ParameterTests : K3Test
    {
        /// <summary>
        /// The form reads its organization from the OrgId custom parameter, passed as a string.
        /// </summary>
        private static Dictionary<string, object> Org(long orgId) { return new Dictionary<string, object> { { "OrgId", orgId.ToString() } }; }

        [Fact]
        public void ParametersOpenWithDefaultsAndComeBackPerBillAfterSave()
        {
            Sql("INSERT INTO T_ORG_ORGANIZATIONS VALUES (5101); INSERT INTO T_META_OBJECTTYPE VALUES ('SAL_5101')");
            var view = Client.Open("BD_BarCodeParameter", null, Org(5101));
            // Defaults on open: 100 pages, and FAllowInQty disabled until FAllowOutQty is set.
            Assert.Equal(100, view.Model.GetValue("FPrintPageCount"));
            AssertLogged("enabled FAllowInQty = false");
            view.Model.CreateNewEntryRow("FBillParameterEntity");
            // A new bill row takes the form's organization, 5101.
            Assert.Equal(5101L, view.Model.DataObject["BillParameterEntity"] is DynamicObjectCollection rows ? rows[0]["OrgId_Id"] : null);
            // The bill lookup lists only forms that have entries in T_BD_BARCODEITEMENTRY;
            // Client.Return answers it with SAL_5101.
            view.F7("FBillName", 0, null);
            AssertLogged("showform BOS_ObjectType list lookup filter=FID IN (SELECT FBILLFORMID FROM T_BD_BARCODEITEMENTRY)");
            Client.Return("[\"SAL_5101\"]");
            view.Model.SetValue("FIsAllowScanRepeat", true, 0);
            view.Model.SetValue("FAllowOutQty", true);
            view.Model.SetValue("FPrintPageCount", 30);
            view.DoOperation("Save");

            // Values are kept per organization and bill. The row's scan-repeat flag is seen only
            // for SAL_5101, and FAllowOutQty, saved under 5101, is false for organization 1.
            var param = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(view.Context, 5101, "SAL_5101");
            Assert.True(param.IsAllowScanRepeat);
            Assert.True(param.AllowOutQty);
            Assert.False(BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(view.Context, 5101, "SAL_OTHER").IsAllowScanRepeat);
            Assert.False(BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(view.Context, 1, "SAL_5101").AllowOutQty);
            // Reopening for 5101 reloads both the page count and the saved bill row.
            var again = Client.Open("BD_BarCodeParameter", null, Org(5101));
            Assert.Equal(30, again.Model.GetValue("FPrintPageCount"));
            Assert.Equal("SAL_5101", again.Model.DataObject["BillParameterEntity"] is DynamicObjectCollection saved ? saved[0]["BillName_Id"] : null);
        }

        [Fact]
        public void OutQtyOptionsEnableAndClearTheirDependents()
        {
            Sql("INSERT INTO T_ORG_ORGANIZATIONS VALUES (5102)");
            var view = Client.Open("BD_BarCodeParameter", null, Org(5102));
            // FAllowOutQty enables both of its dependants. Last is used because the log keeps
            // every enable line.
            view.Model.SetValue("FAllowOutQty", true);
            Assert.Equal("enabled FPackAllowOutQty = true", Last("enabled FPackAllowOutQty"));
            Assert.Equal("enabled FAllowInQty = true", Last("enabled FAllowInQty"));
            view.Model.SetValue("FAllowInQty", true);
            view.Model.SetValue("FPackAllowOutQty", true);
            // Setting the default inventory status to "1" disables FAllowInQty and clears it.
            view.Model.SetValue("FDefaultInvStatus", "1");
            Assert.Equal("enabled FAllowInQty = false", Last("enabled FAllowInQty"));
            Assert.Equal(false, view.Model.GetValue("FAllowInQty"));
            // Turning FAllowOutQty off disables FPackAllowOutQty and clears it.
            view.Model.SetValue("FAllowOutQty", false);
            Assert.Equal("enabled FPackAllowOutQty = false", Last("enabled FPackAllowOutQty"));
            Assert.Equal(false, view.Model.GetValue("FPackAllowOutQty"));
        }

        [Fact]
        public void PdaMenusAreRenumberedWithUnorderedOnesLast()
        {
            Sql("INSERT INTO T_ORG_ORGANIZATIONS VALUES (5103)");
            var view = Client.Open("BD_BarCodeParameter", null, Org(5103));
            // Three menus in rows 0 to 2, each name set on the newest row.
            foreach (var menu in new[] { "装箱", "扫描", "盘点" }) { view.Model.CreateNewEntryRow("FEntityOfMenuSet"); view.Model.SetValue("FMenuName", menu, view.Model.GetEntryRowCount("FEntityOfMenuSet") - 1); }
            // Row 1 gets 7, row 2 gets 3 and row 0 gets none. After saving, the rows order as 3,
            // 7, unset and are renumbered 1, 2, 3.
            view.Model.SetValue("FMenuSeq", 7, 1);
            view.Model.SetValue("FMenuSeq", 3, 2);
            view.DoOperation("Save");
            var rows = (DynamicObjectCollection)Client.Open("BD_BarCodeParameter", null, Org(5103)).Model.DataObject["EntityOfMenuSet"];
            Assert.Equal(new[] { "盘点", "扫描", "装箱" }, rows.OrderBy(r => (int)r["MenuSeq"]).Select(r => (string)r["MenuName"]));
            Assert.Equal(new[] { 1, 2, 3 }, rows.Select(r => (int)r["MenuSeq"]).OrderBy(s => s));
        }

        [Fact]
        public void WizardOpensTheSetupFormsAndReportsItemsTheFormsLack()
        {
            // Replaces every item above FID 100 with four items for the wizard to check against
            // the print and scan forms.
            Sql("DELETE FROM T_BD_BARCODEITEM WHERE FID > 100; INSERT INTO T_BD_BARCODEITEM VALUES (5201,'物料','FMATERIALID','BaseData','C','0'),(5202,'批号','FLOT','BillText','C','0'),(5203,'数量','FQTY','DateTime','A','0'),(5204,'预置','FBILLNO','BillText','C','1')");
            var view = Client.Open("BD_BarcodeConfigWizard");
            // The create-rule button opens a new rule bill, and the check button shows
            // UN_ScanCheck, which OpenShown then opens.
            view.ClickButton("FBTNCREATERULE");
            view.ClickButton("FBTNCHECKSCANCONFIG");
            AssertLogged("showform BD_BarCodeRule bill status=ADDNEW");
            AssertLogged("showform UN_ScanCheck");
            Client.OpenShown();
            AssertLogged("opened UN_ScanCheck (dynamic, new)");
            view.DoOperation("FieldCheck");
            // Each item with a problem gives one result line, listing per entry what is missing or
            // has a different element type. Only FLOT and FQTY report, so FMATERIALID and FBILLNO,
            // the one with '1' in its last column, produce none.
            var results = Client.Log.Where(l => l.StartsWith("result ")).ToList();
            Assert.Equal(2, results.Count);
            Assert.Equal("result 条码属性FLOT-批号: 【条码打印-源单明细】缺少此字段;【条码打印-条码明细】缺少此字段;【条码扫描-扫描明细】此字段元素类型不一致;【条码扫描-扫描汇总】此字段元素类型不一致;", results[0]);
            Assert.StartsWith("result 条码属性FQTY-数量:  条码属性未审核。【条码打印-源单明细】此字段元素类型不一致;", results[1]);
        }
    }
}

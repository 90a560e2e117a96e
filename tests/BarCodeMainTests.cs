/*
 * Drives the barcode forms through the test client and checks what each one hands back to its
 * caller or opens. The status pickers and the batch edit form return a JSON payload, which the
 * client logs as a "return ..." line. The barcode query button on purchase orders opens
 * BD_BarCodeMainFile filtered by bill number. Each test seeds the rows it needs with Sql before it
 * opens a view.
 */
using System.Collections.Generic;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class BarCodeMainTests : K3Test
    {
        [Fact]
        public void StatusPickerReturnsTheChosenStatusOrStateZeroOnCancel()
        {
            var view = Client.Open("BD_BarCodeStatusUpdate");
            view.Model.SetValue("FComboStatus", "B");
            view.ClickButton("FSUBMIT");
            // Submitting returns the chosen combo value with State 1 and closes the picker.
            AssertLogged("return {\"ComboStatus\":\"B\",\"State\":1}");
            Assert.True(view.IsClosed);
            // Cancel on a fresh picker returns no status and State 0, so a caller tells a cancel
            // from a choice by State.
            Client.Open("BD_BarCodeStatusUpdate").ClickButton("FCANCEL");
            Assert.Equal("return {\"ComboStatus\":null,\"State\":0}", Last("return"));
        }

        [Fact]
        public void StatusCheckPickerReturnsTheStatusOnlyAfterYes()
        {
            var view = Client.Open("BD_BarCodeStatusUpdateCheck");
            view.Model.SetValue("FComboStatus", "C");
            view.ClickButton("FSUBMIT");
            // Submit only asks for confirmation here, and nothing is returned until the reply
            // comes.
            AssertNotLogged("return");
            Assert.True(Client.Reply(true));
            AssertLogged("return {\"ComboStatus\":\"C\",\"State\":1}");
            view = Client.Open("BD_BarCodeStatusUpdateCheck");
            view.Model.SetValue("FComboStatus", "C");
            view.ClickButton("FSUBMIT");
            // Answering no returns the same empty payload as a cancel and still closes the form.
            Client.Reply(false);
            Assert.Equal("return {\"ComboStatus\":null,\"State\":0}", Last("return"));
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void BatchEditReturnsTheChosenStockAndLocation()
        {
            Sql("INSERT INTO T_BD_STOCK VALUES (2101,'CK2101'); INSERT INTO T_BAS_FLEXVALUESDETAIL VALUES (2102,'CW2102')");
            var view = Client.Open("BarcodeBatchEdit", null, new Dictionary<string, object> { { "ids", "7,8" } });
            view.Model.SetItemValueByNumber("FStock", "CK2101", -1);
            view.Model.SetItemValueByID("FStockLocId", 2102, -1);
            view.ClickButton("FBTNOK");
            // The ids passed in the open parameters come back unchanged beside the chosen stock id
            // and location id.
            AssertLogged("return {\"FSTOCKID\":2101,\"FSTOCKLODID\":2102,\"Ids\":\"7,8\"}");
        }

        [Fact]
        public void BarcodeQueryFromAListOpensTheBarcodesOfTheSelectedBills()
        {
            Sql("INSERT INTO T_PUR_POORDER VALUES (2201,'PO2201'),(2202,'PO''2202')");
            var list = Client.OpenList("PUR_PurchaseOrder", "FID IN (2201,2202)");
            list.ClickBarItem("QueryBarCodeMain");
            // With no row selected, the query is refused with an error.
            AssertLogged("error: 请选择需要查询的单据");
            list.Select(0, 1);
            list.ClickBarItem("QueryBarCodeMain");
            // Bill numbers are quoted in the IN list and an embedded apostrophe is doubled, as
            // PO'2202 shows.
            AssertLogged("showform BD_BarCodeMainFile list filter=FBILLCODE IN ('PO2201','PO''2202')");
        }

        [Fact]
        public void BarcodeQueryFromABillOpensItsBarcodes()
        {
            Sql("INSERT INTO T_PUR_POORDER VALUES (2301,'PO2301')");
            Client.Open("PUR_PurchaseOrder", "2301").ClickBarItem("QueryBarCodeMain");
            // From a single bill, the filter holds only that bill's own number.
            AssertLogged("showform BD_BarCodeMainFile list filter=FBILLCODE IN ('PO2301')");
        }
    }
}

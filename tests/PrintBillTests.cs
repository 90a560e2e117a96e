using System;
using Kingdee.BOS.Core.Engine;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>The barcode print bill (BD_BarCodePrint): source rows from a purchase order, barcodes by rule.</summary>
    public class PrintBillTests : K3Test, IDisposable
    {
        /// <summary>The order's field map would make other forms' checks see a second item on FBillNo.</summary>
        public void Dispose() { Sql("DELETE FROM T_BD_BARCODEITEMENTRY WHERE FID IN (4,8890,8891,8892) AND FENTRYID BETWEEN 88000 AND 89999"); }

        /// <summary>Purchase order PO{id} with one row of 25 of material M{id}; rule R{id}: "PO" + 4-digit flow number, material, qty, bill no and row no.</summary>
        private static void Source(long id, decimal qty = 25)
        {
            Sql(string.Format(@"INSERT INTO T_META_NOTETEMPLATE VALUES ('TPL8','BD_BarCodePrint','物料标签','A') ON CONFLICT DO NOTHING;
INSERT INTO T_META_OBJECTTYPE VALUES ('PUR_PurchaseOrder') ON CONFLICT DO NOTHING;
INSERT INTO T_BD_BARCODEITEM VALUES (8890,'数量','FQty','Other','C','1','BCI8890','1'),(8891,'单据编号','FBILLCODE','BillText','C','1','BCI8891','1'),(8892,'行号','FBILLSEQ','BillText','C','1','BCI8892','1') ON CONFLICT DO NOTHING;
INSERT INTO T_BD_MATERIAL VALUES ({0},'M{0}',1,0);
INSERT INTO T_PUR_POORDER VALUES ({0},'PO{0}','',1,'C');
INSERT INTO T_PUR_POORDERENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FQTY) VALUES ({0}1,{0},1,{0},{1});
INSERT INTO T_BD_BARCODEITEMENTRY VALUES ({0}1,4,1,'PUR_PurchaseOrder','','FMaterialId','物料'),({0}2,8890,1,'PUR_PurchaseOrder','','FQty','数量'),
 ({0}3,8891,1,'PUR_PurchaseOrder','','FBillNo','单据编号'),({0}4,8892,1,'PUR_PurchaseOrder','','POOrderEntryFSEQ','行号');
INSERT INTO T_BD_BARCODERULE (FID, FNUMBER, FBARCODETYPE, FRULETYPE, FWIRTEBACKBARCODESIGN) VALUES ({0},'R{0}','MaterialBarCode','Normal','1');
INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FALIGNTYPE, FADDCHAR, FPROJECTVALUE, FCODEITEM) VALUES
 ({0}1,{0},1,41,0,'R','','PO','1'),({0}2,{0},2,47,4,'R','0','','1'),({0}3,{0},3,4,0,'R','','','0'),({0}4,{0},4,8890,0,'R','','','0'),({0}5,{0},5,8891,0,'R','','','0'),({0}6,{0},6,8892,0,'R','','','0');
INSERT INTO T_BD_BARCODERULETOBILL (FENTRYID, FID, FSEQ, FBILLID) VALUES ({0}1,{0},1,'PUR_PurchaseOrder')", id, qty));
        }

        /// <summary>A print bill with the order's row picked from the order list under rule R{id}.</summary>
        private FormView Picked(long id)
        {
            var view = Client.Open("BD_BarCodePrint");
            view.Model.SetItemValueByID("FBillId", "PUR_PurchaseOrder", -1);
            view.Model.SetItemValueByID("FBarCodeRule", id.ToString(), -1);
            view.ClickBarItem("tbChooseBill");
            Client.Return("[\"" + id + ":" + id + "1\"]");
            return view;
        }

        [Fact]
        public void GeneratesTheTickedRowsBarcodesAndMarksTheSourceRow()
        {
            Source(8801);
            var view = Picked(8801);
            Assert.Equal("PO8801", view.Model.GetValue("FBILLCODE", 0));
            view.Model.SetValue("FBillCheckBox", true, 0);
            view.ClickEntryBarItem("tbCreBarCodeRow");
            AssertLogged("message: 条码生成成功");
            Assert.Equal(1, view.Model.GetEntryRowCount("FEntityToBar"));
            string code = (string)view.Model.GetValue("FBARCODE", 0);
            Assert.Matches("^PO\\d{4}$", code);
            Assert.Equal(25m, view.Model.GetValue("FQtyToBar", 0));
            Assert.Equal("PO8801|1|8801|25", Scalar("SELECT FBILLCODE||'|'||FBILLSEQ||'|'||FMATERIALID||'|'||FQTY::int FROM T_BD_BARCODEMAIN WHERE FBARCODE='" + code + "'"));
            Assert.Equal("1", Scalar("SELECT FISCREBARCODE FROM T_PUR_POORDERENTRY WHERE FENTRYID=88011"));
        }
    }
}

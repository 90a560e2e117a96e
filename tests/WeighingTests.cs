using System;
using Kingdee.BOS.Core.Engine;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>The weighing print bill (UN_BarCodeWeighingPrint) and the electronic scale.</summary>
    public class WeighingTests : SourceTest
    {
        /// <summary>Frames of 10.00 (IND570), 12.34 (XK3190-A9) and 12.345 (TDP-A), in hex as the port gives them.</summary>
        private const string Ind570Ten = "02242020203030313030303030303030300D", Ind570Eight = "02242020203030303830303030303030300D";

        /// <summary>Three scale models (8901 the default), a scan configuration for weighing orders into receipts.</summary>
        private static void Scales()
        {
            Sql(@"INSERT INTO T_UN_ElectronicScale VALUES (8901,'METTLERIND570','IND570','02','0D',36,1,1,1),(8902,'YAOHUAXK3190A9','XK3190','02','03',24,1,1,0),
 (8903,'NAIKESITDP-A','TDP-A','2B','0D0A',24,1,1,0) ON CONFLICT DO NOTHING;
UPDATE T_UN_ElectronicScale SET FISDEFAULT=CASE WHEN FID=8901 THEN 1 ELSE 0 END;
INSERT INTO T_META_OBJECTTYPE VALUES ('STK_InStock') ON CONFLICT DO NOTHING;
INSERT INTO T_SCANCONFIGURATION (FID, FNAME, FSOURCEEBILL, FTARGETBILL, FBARCODEWEIGHINGPRINTRULE) VALUES (8960,'称重入库','PUR_PurchaseOrder','STK_InStock','1') ON CONFLICT DO NOTHING");
        }

        /// <summary>A weighing bill on order PO{id} under rule R{id}, packs of 10, with the scale's port open.</summary>
        private FormView Weighing(long id, string boxRule = null)
        {
            Scales();
            Source(id);
            var view = Client.Open("UN_BarCodeWeighingPrint");
            view.Model.SetItemValueByID("FBarCodeRule", id.ToString(), -1);
            if (boxRule != null) view.Model.SetItemValueByID("FBarCodeBoxRule", boxRule, -1);
            view.Model.SetValue("FSrcBillNo", "PO" + id);
            view.Model.SetValue("FMinPackCount", 10, 0);
            view.Model.SetValue("FPrintAddress", "Zebra");
            view.RaiseCustomEvent("FCustomCtl", "CLIENTPORTLIST", false, "COM1|COM3");
            view.ClickBarItem("tbOpenCustPort");
            return view;
        }

        [Fact]
        public void OpenTakesTheWeighingScanConfigAndTheDefaultScale()
        {
            Scales();
            var view = Client.Open("UN_BarCodeWeighingPrint");
            Assert.Equal(8960, Convert.ToInt32(view.Model.GetValue("FScanConfigId")));
            AssertLogged("changed FSourceeBill = PUR_PurchaseOrder");
            AssertLogged("changed FElectronicScale = METTLERIND570");
        }

        [Fact]
        public void EachScaleModelsFrameGivesTheWeight()
        {
            var view = Weighing(8921);
            AssertLogged("changed FComList = COM1");
            Assert.Contains("\"RecDataEndingChars\":\"02,0D,36,1\"", Last("invoke FCustomCtl DoCustomMethod"));
            view.PortData(Ind570Ten);
            Assert.Equal(10m, view.Model.GetValue("FWeighQty"));
            view.Model.SetItemValueByID("FElectronicScale", "8902", -1);
            view.ClickBarItem("tbOpenCustPort");
            view.PortData("022B30303132333432414203");
            Assert.Equal(12.34m, view.Model.GetValue("FWeighQty"));
            view.Model.SetItemValueByID("FElectronicScale", "8903", -1);
            view.ClickBarItem("tbOpenCustPort");
            view.PortData("2B303031322E333435200D0A");
            Assert.Equal(12.345m, view.Model.GetValue("FWeighQty"));
        }

        [Fact]
        public void WeighingGeneratesAndPrintsABarcodeOfTheNetWeight()
        {
            var view = Weighing(8922);
            Assert.Equal(25m, view.Model.GetValue("FCanCreateQty", 0));
            view.PortData(Ind570Ten);
            view.Model.SetValue("FTare", 0.5m);
            view.ClickButton("FBTNWEIGHTING");
            string code = (string)view.Model.GetValue("FBARCODE", 0);
            Assert.Equal("9.5|PO8922", Scalar("SELECT TRIM(TRAILING '.' FROM TRIM(TRAILING '0' FROM FQTY::text))||'|'||FBILLCODE FROM T_BD_BARCODEMAIN WHERE FBARCODE='" + code + "'"));
            Assert.Equal(15.5m, view.Model.GetValue("FCanCreateQty", 0));
            Assert.Contains("\"printerAddress\":\"zebra\"", Last("action print"));
        }

        [Fact]
        public void WeighingMoreThanCanStillBeCreatedIsRefused()
        {
            var view = Weighing(8923);
            view.PortData("02242020203031303030303030303030300D");
            view.ClickButton("FBTNWEIGHTING");
            AssertLogged("error: 已超过可生成数！");
            Assert.Equal(0, view.Model.GetEntryRowCount("FEntityToBar"));
        }

        [Fact]
        public void AFullCartonIsBoxedUnderTheBoxRule()
        {
            Sql(@"INSERT INTO T_BD_BARCODERULE (FID, FNUMBER, FBARCODETYPE, FRULETYPE) VALUES (8925,'R8925','BoxBarCode','Normal');
INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FALIGNTYPE, FADDCHAR, FPROJECTVALUE, FCODEITEM) VALUES (89251,8925,1,41,0,'R','','X8925-','1'),(89252,8925,2,47,3,'R','0','','1')");
            var view = Weighing(8924, "8925");
            view.Model.SetValue("FCartonSize", 2);
            view.PortData(Ind570Ten);
            view.ClickButton("FBTNWEIGHTING");
            view.PortData(Ind570Eight);
            view.ClickButton("FBTNWEIGHTING");
            Assert.Equal("X8925-001", view.Model.GetValue("FBARCODE", 2));
            Assert.Equal(18m, view.Model.GetValue("FBoxQtyToBar", 2));
            Assert.Equal(2L, Scalar("SELECT COUNT(1) FROM T_BD_BARCODEMAIN WHERE FPACKAGEBARCODE='X8925-001'"));
        }
    }
}

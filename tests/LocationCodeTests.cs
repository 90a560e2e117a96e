/*
 * Tests the location barcode form. Stock CK17A has two location dimensions, with values A/B and
 * 01/02, and the first is limited to A. CK17B is tied to the single combination X17, and CK17C has
 * no location dimensions. Rule 17241 holds the stock with a '-' separator and then the location,
 * rule 17242 has no separator, and rule 17243 holds only the stock. Dispose empties the flex
 * tables and the codes made by rule 17241.
 */
using System;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>Location barcodes: a barcode for every location of a stock, by a rule holding the stock (with a separator) and the location.</summary>
    public class LocationCodeTests : K3Test, IDisposable
    {
        /// <summary>
        /// Seeds before each test. Combination A.01 already exists, so generation must both reuse
        /// combinations and add new ones.
        /// </summary>
        public LocationCodeTests()
        {
            Sql(@"INSERT INTO T_BD_STOCK (FSTOCKID,FNUMBER,FUSEORGID) VALUES (17201,'CK17A',1),(17202,'CK17B',1),(17203,'CK17C',1);
INSERT INTO T_BAS_FLEXVALUES VALUES (100001,'FF100001','C','A','2026-01-01'),(100002,'FF100002','C','A','2026-01-02');
INSERT INTO T_BAS_FLEXVALUESENTRY VALUES (17211,100001,'A'),(17212,100001,'B'),(17221,100002,'01'),(17222,100002,'02');
INSERT INTO T_BD_STOCKFLEXITEM VALUES (17251,17201,1,100001),(17252,17201,2,100002);
INSERT INTO T_BD_STOCKFLEXDETAIL VALUES (17253,17251,17211);
INSERT INTO T_BAS_FLEXVALUESDETAIL (FID,FNUMBER,FF100001,FF100002) VALUES (17231,'A.01',17211,17221),(17232,'X17',0,0);
INSERT INTO T_BD_FLEXVALUESCOM VALUES (17202,17232);
INSERT INTO T_BD_BARCODERULE (FID,FNUMBER,FBARCODETYPE) VALUES (17241,'RL17','Other'),(17242,'RL17B','Other'),(17243,'RL17C','Other');
INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID,FID,FSEQ,FBARCODEPROPERTYID,FLENGTH,FALIGNTYPE,FADDCHAR,FPROJECTVALUE,FSEPERATOR,FCODEITEM) VALUES
 (172411,17241,1,28,0,'R','','','-','1'),(172412,17241,2,29,0,'R','','','','1'),(172421,17242,1,28,0,'R','','','','1'),(172422,17242,2,29,0,'R','','','','1'),
 (172431,17243,1,28,0,'R','','','-','1');");
        }

        public void Dispose()
        {
            Sql(@"DELETE FROM T_BD_STOCK WHERE FSTOCKID BETWEEN 17201 AND 17203; DELETE FROM T_BAS_FLEXVALUES; DELETE FROM T_BAS_FLEXVALUESENTRY; DELETE FROM T_BD_STOCKFLEXITEM; DELETE FROM T_BD_STOCKFLEXDETAIL;
DELETE FROM T_BAS_FLEXVALUESDETAIL WHERE FID IN (17231,17232) OR FF100001 IN (17211,17212); DELETE FROM T_BD_FLEXVALUESCOM; DELETE FROM T_BD_BARCODERULE WHERE FID BETWEEN 17241 AND 17243;
DELETE FROM T_BD_BARCODERULEENTRY WHERE FID BETWEEN 17241 AND 17243; DELETE FROM T_BD_BARCODEMAIN WHERE FBARCODERULE=17241;");
        }

        private static string Codes()
        {
            // One "code stock qty" item per code made by rule 17241, sorted by code.
            return Convert.ToString(Scalar("SELECT string_agg(FBARCODE || ' ' || FSTOCKID || ' ' || round(FQTY), ',' ORDER BY FBARCODE) FROM T_BD_BARCODEMAIN WHERE FBARCODERULE=17241"));
        }

        [Fact]
        public void CreatesABarcodeForEveryLocationOfTheStock()
        {
            var view = Client.Open("UN_LocationCode");
            view.Model.SetItemValueByID("FStockId", 17201, -1);
            view.Model.SetItemValueByID("FBarcodeRuleId", 17241, -1);
            // CK17A with rule 17241 gives one code per allowed combination. Each code is the stock
            // number, '-' and the combination number, with a quantity of 1.
            view.ClickBarItem("TBCREATEBARCODE");
            AssertLogged("message: 生成条码成功!");
            // the stock allows dimension A only: A.01 exists, A.02 is added to the location combinations
            Assert.Equal("CK17A-A.01 17201 1,CK17A-A.02 17201 1", Codes());
            // A.02 is written to T_BAS_FLEXVALUESDETAIL as a new row pairing value A with 02.
            Assert.Equal(1L, Scalar("SELECT COUNT(1) FROM T_BAS_FLEXVALUESDETAIL WHERE FF100001=17211 AND FF100002=17222"));
            view.ClickBarItem("TBCREATEBARCODE");
            // A second run adds no rows: A.01, A.02 and X17 are still the only combinations, and
            // value B gets none because the stock does not allow it.
            Assert.Equal(3L, Scalar("SELECT COUNT(1) FROM T_BAS_FLEXVALUESDETAIL WHERE FF100001 IN (17211,17212) OR FID=17232"));
            view.Model.SetItemValueByID("FStockId", 17202, -1);
            // CK17B takes its location from its link to X17 in T_BD_FLEXVALUESCOM.
            view.ClickBarItem("TBCREATEBARCODE");
            Assert.Contains("CK17B-X17 17202 1", Codes());
            view.Model.SetItemValueByID("FStockId", 17203, -1);
            view.ClickBarItem("TBCREATEBARCODE");
            // A stock with no location dimensions is refused.
            AssertLogged("error: 该仓库未启用仓位");
        }

        [Fact]
        public void TheRuleMustHoldTheStockWithASeparatorAndTheLocation()
        {
            var view = Client.Open("UN_LocationCode");
            // The checks come in order: stock, then rule, then a location in the rule, then a
            // separator after the stock. Each click here stops at the first check that fails.
            view.ClickBarItem("TBCREATEBARCODE");
            AssertLogged("error: 请先录入仓库");
            view.Model.SetItemValueByID("FStockId", 17201, -1);
            view.ClickBarItem("TBCREATEBARCODE");
            AssertLogged("error: 请先录入条码规则");
            view.Model.SetItemValueByID("FBarcodeRuleId", 17243, -1);
            view.ClickBarItem("TBCREATEBARCODE");
            AssertLogged("error: 条码规则未包含仓位");
            view.Model.SetItemValueByID("FBarcodeRuleId", 17242, -1);
            view.ClickBarItem("TBCREATEBARCODE");
            AssertLogged("error: 条码规则中仓库必须设置分隔符");
            // None of these refusals starts a progress display.
            AssertNotLogged("progress");
        }
    }
}

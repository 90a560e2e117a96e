/*
 * Drives three barcode forms through a scripted client and checks both the form state and the
 * database rows: the custom label print form, the barcode split form and the repack form. The
 * constructor seeds one material, a serial, two label templates, a material barcode rule, three
 * main barcodes and two packages holding them, and it clears the stored printer addresses. Dispose
 * removes those rows and everything the tests create under the D12-, B12- and P12- prefixes. The
 * tests check their results through AssertLogged or Client.Log, the text trail the client writes
 * for notifications, messages, combos, colors, printed labels and shown forms. OpenPrint is shared
 * by the print tests and fixes the rule and template before any row is made.
 */
using System;
using System.Linq;
using Kingdee.BOS.Core.Engine;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>Custom print (BD_BarCodePrintDefined), barcode split (BD_BarCodeSplit) and repack (UN_BarcodeRePack).</summary>
    public class BarCodeSplitPrintTests : K3Test, IDisposable
    {
        public BarCodeSplitPrintTests()
        {
            // The purchase row gives material 12001 a minimum pack count of 4, which is what
            // splits a quantity of 10 into 4, 4 and 2 in the generation test. Rule 12011 joins a
            // literal D12- entry with a three-character entry that is right-aligned and padded
            // with 0, giving D12-001 onward. PK12-1 holds B12-1 and B12-2, and PK12-2 holds B12-3,
            // which is the starting layout the repack test checks. Emptying the print address
            // table makes every test start with no remembered printer.
            Sql(@"INSERT INTO T_BD_MATERIAL VALUES (12001,'M12001',1,0,'螺丝',12001); INSERT INTO T_BD_MATERIALPURCHASE (FMATERIALID, FENTRYID, FMINPACKCOUNT, FPRINTCOUNT) VALUES (12001, 120010, 4, 1);
INSERT INTO T_BD_SERIALMASTER VALUES (12002,'SN12002',12001);
INSERT INTO T_META_NOTETEMPLATE VALUES ('T12PD','BD_BarCodePrintDefined','自定义标签','A','BARCODE'),('T12MF','BD_BarCodeMainFile','主档标签','A','BARCODE');
INSERT INTO T_BD_BARCODERULE (FID,FNUMBER,FBARCODETYPE,FRULETYPE) VALUES (12011,'R12011','MaterialBarCode','Normal');
INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID,FID,FSEQ,FBARCODEPROPERTYID,FLENGTH,FALIGNTYPE,FADDCHAR,FPROJECTVALUE,FCODEITEM) VALUES
 (120111,12011,1,41,0,'R','','D12-','1'),(120112,12011,2,47,3,'R','0','','1'),(120113,12011,3,4,0,'R','','','0');
INSERT INTO T_BD_BARCODEMAIN (FID,FBARCODE,FMATERIALID,FQTY,FLOT_TEXT,FBARCODERULE) VALUES (12021,'B12-1',12001,5,'L1',12011),(12022,'B12-2',12001,3,'L2',12011),(12023,'B12-3',12001,2,'L3',12011);
INSERT INTO T_UN_PACKAGING VALUES (12031,'PK12-1',8,2,1,'2026-11-05'),(12032,'PK12-2',2,1,1,'2026-11-05');
INSERT INTO T_UN_PACKAGINGENTRY VALUES (120311,12031,1,'B12-1',5,12001,'L1'),(120312,12031,2,'B12-2',3,12001,'L2'),(120321,12032,1,'B12-3',2,12001,'L3');
DELETE FROM T_BD_BARCODEPRINTADDRESS;");
        }

        public void Dispose()
        {
            // Because AND binds tighter than OR, rule R12PK is deleted only while it is still the
            // default pack rule, and the repack test leaves it in that state at its end. The flow
            // number rows of both rules are deleted with the rules, so no numbering state from a
            // run outlives it.
            Sql(@"DELETE FROM T_BD_MATERIAL WHERE FMATERIALID=12001; DELETE FROM T_BD_MATERIALPURCHASE WHERE FMATERIALID=12001; DELETE FROM T_BD_SERIALMASTER WHERE FSERIALID=12002;
DELETE FROM T_META_NOTETEMPLATE WHERE FID IN ('T12PD','T12MF'); DELETE FROM T_BD_BARCODERULE WHERE FID=12011 OR FISDEFAULTPACKRULE=1 AND FNUMBER='R12PK'; DELETE FROM T_BD_BARCODERULEENTRY WHERE FID IN (12011,12012);
DELETE FROM T_BD_BARCODEFLOWNUM WHERE FBARCODERULEID IN (12011,12012);
DELETE FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 12021 AND 12029 OR FBARCODE LIKE 'D12-%' OR FBARCODE LIKE 'B12-%' OR FBARCODE LIKE 'P12-%';
DELETE FROM T_UN_PACKAGINGENTRY WHERE FENTRYBARCODE LIKE 'B12-%'; DELETE FROM T_UN_PACKAGING WHERE FPACKAGING LIKE 'PK12-%' OR FPACKAGING LIKE 'P12-%';
DELETE FROM T_BD_BARCODEPOOL WHERE FBARCODE LIKE 'D12-%'; DELETE FROM T_UN_BARCODESPLIT WHERE FMAINBARCODE LIKE 'B12-%'; DELETE FROM T_UN_BARCODESPLITLOG WHERE FMAINBARCODE LIKE 'B12-%';
DELETE FROM T_BAS_SYSPARAMETER WHERE FKEY='FBillParameterEntity'; DELETE FROM T_BD_BARCODEPRINTADDRESS;");
        }

        /// <summary>
        /// Every print test starts here, with the rule and template set on the header first, so
        /// scanned or added rows take R12011 and T12PD, as the scan test's first assertion shows.
        /// </summary>
        private FormView OpenPrint()
        {
            var view = Client.Open("BD_BarCodePrintDefined");
            view.Model.SetItemValueByID("FBarCodeRuleDefined", 12011);
            view.Model.SetValue("FBarCodeModelDefined", "T12PD");
            return view;
        }

        [Fact]
        public void CustomPrintScanAddsMergesRemovesAndMarksUnknownCodes()
        {
            // Registers PUR_PurchaseOrder as an object type and stores a barcode parameter for it
            // that allows repeat scans and merges equal codes. The parameter only takes effect
            // once that bill is chosen as the source, which is why the second scan below is still
            // refused.
            Sql("INSERT INTO T_META_OBJECTTYPE VALUES ('PUR_PurchaseOrder',100) ON CONFLICT DO NOTHING; INSERT INTO T_BAS_SYSPARAMETER (FORGID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (1,'BD_BarCodeParameter','FBillParameterEntity','[{\"FBillName\":\"PUR_PurchaseOrder\",\"FIsAllowScanRepeat\":\"1\",\"FIsMergeSameCode\":\"1\"}]')");
            var view = OpenPrint();
            AssertLogged("combo FBarCodeModelDefined = [T12PD 自定义标签]");
            view.Model.SetValue("FScanBarCode", "B12-2");
            // Joins the displayed barcode and material, the lot text read straight from the entry
            // collection, then quantity, rule and template. One string thus checks that the scan
            // copied B12-2's main record (quantity 3, lot L2) together with the header's rule and
            // template.
            Assert.Equal("B12-2 M12001 L2 3 R12011 T12PD", string.Join(" ", new[] { "FBarCode", "FMaterialId" }.Select(k => ClientSession.Display(view.Model.GetValue(k, 0)))
                .Concat(new[] { ((Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection)view.Model.DataObject["BarCodePrintDEntity"])[0]["Lot_Text"], view.Model.GetValue("FQty", 0), view.Model.GetValue("FBarCodeRule", 0), view.Model.GetValue("FBarCodeModel", 0) }.Select(ClientSession.Display))));
            view.Model.SetValue("FScanBarCode", "B12-2");
            AssertLogged("notification: 不允许条码重复扫描！");
            // With the source bill set, the same code merges into its row instead of being
            // refused, so the scan count goes from 1 to 2.
            view.Model.SetItemValueByID("FSBillId", "PUR_PurchaseOrder");
            view.Model.SetValue("FScanBarCode", "B12-2");
            Assert.Equal(2, view.Model.GetValue("FScanNumber", 0));
            // In delete mode each scan of the code takes one from its count: 2 becomes 1, and the
            // next scan removes the row.
            view.Model.SetValue("FDeleteStatus", true);
            view.Model.SetValue("FScanBarCode", "B12-2");
            Assert.Equal(1, view.Model.GetValue("FScanNumber", 0));
            view.Model.SetValue("FScanBarCode", "B12-2");
            Assert.Equal(0, view.Model.GetEntryRowCount("FBarCodePrintDEntity"));
            // An unknown code still gets a row, now row 0 because the list is empty, painted red,
            // and it raises a parse-failure notification.
            view.Model.SetValue("FScanBarCode", "X12");
            AssertLogged("forecolor FBarCode[0] = #FF0000");
            Assert.Contains(Client.Log, l => l.StartsWith("notification: 条形码【X12】解析失败："));
        }

        [Fact]
        public void CustomPrintRefusesBadQuantitiesAndKeepsSerialsToTheRowMaterial()
        {
            var view = OpenPrint();
            // Zero is refused, and the default scan quantity falls back to 1.
            view.Model.SetValue("FDefinedQty", 0);
            AssertLogged("notification: 扫描默认数量需大于0！");
            Assert.Equal(1, view.Model.GetValue("FDefinedQty"));
            view.Model.CreateNewEntryRow("FBarCodePrintDEntity");
            view.Model.SetValue("FPrintNumber", -1, 0);
            AssertLogged("message: 打印数不可以小于0！");
            view.Model.SetValue("FCreateNumber", -1, 0);
            AssertLogged("message: 生成数不可以小于0！");
            // The serial lookup needs a material on the row; once one is set, the lookup list is
            // filtered to that material's serials.
            view.F7("FSerialNo", 0, null);
            AssertLogged("message: 请先选择物料！");
            view.Model.SetItemValueByID("FMaterialId", 12001, 0);
            view.F7("FSerialNo", 0, null);
            AssertLogged("showform BD_SerialMainFile list lookup filter=t0.FMATERIALID=12001");
            // The printer button asks the client to choose a printer for index 0. The reply is a
            // JSON object whose Data member is itself JSON text, and its PrinterName is written
            // into FPrintAddress.
            view.ClickButton("FBTNSELECTPRINTER");
            AssertLogged("action SelectPrinterExt [0]");
            view.RaiseCustomEvent("FBillHead", "SELECTPRINTER", false, "{\"Data\":\"{\\\"Selected\\\":true,\\\"PrinterName\\\":\\\"P12\\\"}\"}");
            Assert.Equal("P12", view.Model.GetValue("FPrintAddress"));
        }

        [Fact]
        public void CustomPrintGeneratesByRulePrintsCountsAndSavesToThePool()
        {
            var view = OpenPrint();
            view.Model.CreateNewEntryRow("FBarCodePrintDEntity");
            view.Model.SetValue("FQty", 10, 0);
            view.Model.SetItemValueByID("FMaterialId", 12001, 0);
            // The create number is the quantity over the material's minimum pack count of 4,
            // rounded up: 10 / 4 gives 3.
            Assert.Equal(3, view.Model.GetValue("FCreateNumber", 0));
            view.ClickBarItem("tbCreateBarCode");
            // Generation fills three rows from rule R12011, each holding at most 4, with the
            // remainder going to the last: 4 + 4 + 2 = 10.
            Assert.Equal("D12-001 4,D12-002 4,D12-003 2", string.Join(",", Enumerable.Range(0, 3).Select(i => view.Model.GetValue("FBarCode", i) + " " + ClientSession.Display(view.Model.GetValue("FQty", i)))));
            // Printing with no printer address is refused with a notification.
            view.ClickBarItem("tbPrintBarCode");
            AssertLogged("notification: 请填写打印机名称！");
            view.Model.SetValue("FPrintAddress", "P12");
            view.ClickBarItem("tbPrintBarCode");
            // Print(false) plays the client side of the print, which writes one log line per
            // label; the assertions expect three labels per code, nine in all, and a print count
            // of 3 stored on each main record.
            view.Print(false);
            Assert.Equal(9, Client.Log.Count(l => l.StartsWith("label T12PD ") && l.Contains(" FBarCode=D12-")));
            Assert.Equal("3,3,3", Scalar("SELECT string_agg(FPRINTCOUNT || '', ',' ORDER BY FBARCODE) FROM T_BD_BARCODEMAIN WHERE FBARCODE LIKE 'D12-%'"));
            // Saving writes the codes to the pool under one print id, in print order 1 to 3, and
            // opens the pool list filtered by that id.
            view.ClickBarItem("tbButtonSaving");
            Assert.Contains(Client.Log, l => l.StartsWith("showform BD_BarCodePool list filter=FPRINTID="));
            Assert.Equal("D12-001 1,D12-002 2,D12-003 3", Scalar("SELECT string_agg(FBARCODE || ' ' || FPRINTSEQ, ',' ORDER BY FPRINTSEQ) FROM T_BD_BARCODEPOOL WHERE FBARCODE LIKE 'D12-%'"));
        }

        [Fact]
        public void ScanToPrintPrintsTheCodeAtOnceAndClearsTheList()
        {
            var view = OpenPrint();
            // With scan-to-print on, a scan prints at once, so a missing printer stops it with a
            // notification.
            view.Model.SetValue("FScanToPrintIm", true);
            view.Model.SetValue("FScanBarCode", "B12-1");
            AssertLogged("notification: 请填写打印机名称！");
            // Clears the list so the later row-count check reflects only the second scan.
            view.Model.DeleteEntryData("FBarCodePrintDEntity");
            view.Model.SetValue("FPrintAddress", "P12");
            view.Model.SetValue("FScanBarCode", "B12-3");
            // The print action is sent and the list is emptied right away; Print(false) then shows
            // that the label was for B12-3.
            Assert.Contains(Client.Log, l => l.StartsWith("action print "));
            Assert.Equal(0, view.Model.GetEntryRowCount("FBarCodePrintDEntity"));
            view.Print(false);
            Assert.Contains(Client.Log, l => l.StartsWith("label T12PD ") && l.Contains("FBarCode=B12-3"));
        }

        [Fact]
        public void SplitMakesRowsInBothModesAndConfirmSavesThem()
        {
            // The template combo offers only the main-file template, T12MF.
            var view = Client.Open("BD_BarCodeSplit");
            AssertLogged("combo FBARCODEMODEL[0] = [T12MF 主档标签]");
            view.Model.SetValue("FSplitCount", 2);
            AssertLogged("error: 请先输入主条码信息");
            // Entering B12-1 loads its quantity of 5 and starts the flow number at 1.
            view.Model.SetValue("FMainBarCode", "B12-1");
            Assert.Equal("1 5", view.Model.GetValue("FLowNo") + " " + ClientSession.Display(view.Model.GetValue("FMainBarCodeQty")));
            // Mode 2 cuts by pack quantity: 5 in packs of 2 gives 2, 2 and the remainder 1, each
            // named as the main code plus a running suffix.
            view.Model.SetValue("FSplitMode", "2");
            view.Model.SetValue("FPackQty", 2);
            view.ClickButton("FBTNCONFIRMSPLIT");
            Assert.Equal("B12-1-1 2,B12-1-2 2,B12-1-3 1", Rows(view));
            // Mode 1 uses the split count entered earlier: 5 shared over 2 gives 2.5 each, and the
            // rows from the previous mode are replaced, not added to.
            view.Model.SetValue("FSplitMode", "1");
            view.ClickButton("FBTNCONFIRMSPLIT");
            Assert.Equal("B12-1-1 2.5,B12-1-2 2.5", Rows(view));
            // Confirming saves the children with B12-1's lot L1 and leaves the main code with
            // quantity 0. The split record's flow number advances to 3, past the two suffixes
            // used, and the log keeps a split count of 2.
            view.ClickButton("FBTNCONFIRM");
            AssertLogged("message: 拆分成功！");
            Assert.Equal("B12-1 0 L1,B12-1-1 2.5 L1,B12-1-2 2.5 L1", Scalar("SELECT string_agg(FBARCODE || ' ' || round(FQTY,1)::float || ' ' || FLOT_TEXT, ',' ORDER BY FBARCODE) FROM T_BD_BARCODEMAIN WHERE FBARCODE LIKE 'B12-1%'"));
            Assert.Equal("3 2", Scalar("SELECT S.FLOWNO || ' ' || L.FSPLITCOUNT FROM T_UN_BARCODESPLIT S JOIN T_UN_BARCODESPLITLOG L ON L.FMAINBARCODE=S.FMAINBARCODE WHERE S.FMAINBARCODE='B12-1'"));
            // Printing from the entry opens the main file list filtered to the two child codes.
            view.ClickEntryBarItem("tbPrintCode");
            AssertLogged("showform BD_BarCodeMainFile list filter= FBARCODE = 'B12-1-1' OR  FBARCODE = 'B12-1-2'");
            // With the main code at 0, a further split is refused.
            view.ClickButton("FBTNCONFIRMSPLIT");
            AssertLogged("error: 主条码没有可拆分的数量");
        }

        /// <summary>
        /// Lists every row of FEntity as code and displayed quantity, comma-separated, so a split
        /// result can be compared as one string.
        /// </summary>
        private static string Rows(FormView view)
        {
            return string.Join(",", Enumerable.Range(0, view.Model.GetEntryRowCount("FEntity")).Select(i => view.Model.GetValue("FBarCode", i) + " " + ClientSession.Display(view.Model.GetValue("FQty", i))));
        }

        [Fact]
        public void RepackMovesTheScannedCodesIntoANewPackage()
        {
            // Clears the default flag from any existing rule, so R12PK (P12- plus a
            // three-character number) is the only default pack rule.
            Sql(@"UPDATE T_BD_BARCODERULE SET FISDEFAULTPACKRULE=0 WHERE FISDEFAULTPACKRULE=1;
INSERT INTO T_BD_BARCODERULE (FID,FNUMBER,FBARCODETYPE,FRULETYPE,FISDEFAULTPACKRULE) VALUES (12012,'R12PK','BoxBarCode','Normal',1);
INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID,FID,FSEQ,FBARCODEPROPERTYID,FLENGTH,FALIGNTYPE,FADDCHAR,FPROJECTVALUE,FCODEITEM) VALUES (120121,12012,1,41,0,'R','','P12-','1'),(120122,12012,2,47,3,'R','0','','1');");
            var view = Client.Open("UN_BarcodeRePack");
            view.DoOperation("DoComfirm");
            AssertLogged("error: 请先扫描条码！");
            // Scanning package PK12-1 brings in both of its codes, B12-1 and B12-2, which the
            // later list check relies on.
            view.Model.SetValue("FScanCode", "PK12-1");
            view.Model.SetValue("FScanCode", "B12-3");
            // A repeat scan of a code already listed is refused rather than merged.
            view.Model.SetValue("FScanCode", "B12-3");
            AssertLogged("notification: 条码【B12-3】已存在重装明细中，不允许重复扫描");
            // a code deleted and scanned again is not deleted with the next code
            view.Model.SetValue("FDelteBarCode", true);
            view.Model.SetValue("FScanCode", "B12-3");
            view.Model.SetValue("FDelteBarCode", false);
            view.Model.SetValue("FScanCode", "B12-3");
            view.Model.SetValue("FDelteBarCode", true);
            view.Model.SetValue("FScanCode", "B12-2");
            // After B12-3 is removed and re-added and B12-2 is removed, the list holds B12-1 and
            // B12-3.
            Assert.Equal("B12-1,B12-3", string.Join(",", Enumerable.Range(0, view.Model.GetEntryRowCount("FScanDataEntity")).Select(i => view.Model.GetValue("FBarcode", i))));
            // Lists each package with its entry codes in sequence, ordered by package name
            // descending. A package with no entries yields NULL from the concatenation, and
            // string_agg skips it.
            const string boxes = @"SELECT string_agg(P.FPACKAGING || ':' || (SELECT string_agg(E.FENTRYBARCODE, ',' ORDER BY E.FSEQ) FROM T_UN_PACKAGINGENTRY E WHERE E.FID=P.FID), '|' ORDER BY P.FPACKAGING DESC)
FROM T_UN_PACKAGING P WHERE P.FPACKAGING LIKE 'PK12-%' OR P.FPACKAGING LIKE 'P12-%'";
            // no box code for the group: the codes stay in their boxes
            Sql("UPDATE T_BD_BARCODERULE SET FISDEFAULTPACKRULE=0 WHERE FID=12012");
            // Without a default pack rule no box code can be made, so confirm stops with a message
            // and both packages keep their codes.
            view.DoOperation("DoComfirm");
            AssertLogged("message: 条码规则不存在，请先选择条码规则！");
            Assert.Equal("PK12-2:B12-3|PK12-1:B12-1,B12-2", Scalar(boxes));
            Sql("UPDATE T_BD_BARCODERULE SET FISDEFAULTPACKRULE=1 WHERE FID=12012");
            // With the rule back, confirm makes P12-001 and moves the scanned codes into it; B12-2
            // stays in PK12-1, and PK12-2 no longer shows. The flag left at 1 also lets Dispose
            // delete R12PK.
            view.DoOperation("DoComfirm");
            AssertLogged("showform UN_Packaging list filter=FPACKAGING ='P12-001'");
            Assert.Equal("PK12-1:B12-2|P12-001:B12-1,B12-3", Scalar(boxes));
        }
    }
}

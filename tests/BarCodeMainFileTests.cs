/*
 * Tests the barcode master file and the forms around it against seeded rows with ids in the
 * 11000s. The test client opens lists and bills, runs operations, answers confirmations and
 * lookups, and reads the client log and the tables. The constructor seeds a material, users, a
 * supplier with two portal users, print templates, two barcode rules, three barcodes B11-1 to
 * B11-3 and two packages. Dispose removes those rows, the rows the tests add and those the
 * operations create, archive copies included. Rows keeps only these barcodes when a list also
 * shows other data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.NotePrint;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>The barcode master file (list and bill), the pool's print log, archiving, packaging, PC packing lists and pre-pack boxes.</summary>
    public class BarCodeMainFileTests : K3Test, IDisposable
    {
        public BarCodeMainFileTests()
        {
            // B11-2 was created by user 11014, a portal user of supplier 11021 like 11012, and has
            // been printed twice; B11-3 is the only barcode of rule 11032. Package PK11-1, dated
            // 2001-01-05, holds B11-1 and B11-2, and PK11-2, dated 2001-02-01, holds B11-3.
            Sql(@"INSERT INTO T_BD_MATERIAL VALUES (11001,'M11001',1,0,'螺丝',11001);
INSERT INTO T_SEC_USER VALUES (11011,'1','',0),(11012,'1','3',11021),(11013,'1','3',0) ON CONFLICT DO NOTHING;
INSERT INTO T_BD_SUPPLIER VALUES (11021,11021,1); INSERT INTO T_SCP_USERDATA VALUES (11012,11021),(11014,11021);
INSERT INTO T_META_NOTETEMPLATE VALUES ('T11MF','BD_BarCodeMainFile','主档标签','A','BARCODE'),('T11PK','UN_Packaging','箱标签','A','BARCODE');
INSERT INTO T_BD_BARCODERULE (FID,FNUMBER,FBARCODETYPE,FRULETYPE) VALUES (11031,'R11031','MaterialBarCode','Normal'),(11032,'R11032','MaterialBarCode','Normal');
INSERT INTO T_BD_BARCODEMAIN (FID,FBARCODE,FMATERIALID,FQTY,FLOT_TEXT,FBARCODERULE,FBARCODEINVSTATUS,FCREATORID,FCREATEDATE,FPRINTCOUNT,FSCANNING,FMASTERID) VALUES
 (11041,'B11-1',11001,5,'L1',11031,'2',11011,'2001-01-05',0,'1',11041),(11042,'B11-2',11001,3,'L2',11031,'1',11014,'2001-01-06',2,'1',11042),
 (11043,'B11-3',11001,2,'L3',11032,'2',11011,'2001-01-07',0,'1',11043);
INSERT INTO T_UN_PACKAGING VALUES (11051,'PK11-1',8,2,1,'2001-01-05'),(11052,'PK11-2',2,1,1,'2001-02-01');
INSERT INTO T_UN_PACKAGINGENTRY VALUES (110511,11051,1,'B11-1',5,11001,'L1'),(110512,11051,2,'B11-2',3,11001,'L2'),(110521,11052,1,'B11-3',2,11001,'L3');");
        }

        public void Dispose()
        {
            // The last statement removes inbound stock heads left without entries once the entries
            // of material 11001 are gone, which clears the bill that CreateBill makes.
            Sql(@"DELETE FROM T_BD_MATERIAL WHERE FMATERIALID=11001; DELETE FROM T_SEC_USER WHERE FUSERID BETWEEN 11011 AND 11013; DELETE FROM T_BD_SUPPLIER WHERE FSUPPLIERID=11021;
DELETE FROM T_SCP_USERDATA WHERE FSUPPLIERID=11021; DELETE FROM T_META_NOTETEMPLATE WHERE FID IN ('T11MF','T11PK'); DELETE FROM T_BD_BARCODERULE WHERE FID IN (11031,11032);
DELETE FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 11041 AND 11049 OR FBARCODE='NEW11'; DELETE FROM T_BD_ARCHIVEMAINFILE WHERE FID BETWEEN 11041 AND 11049;
DELETE FROM T_UN_PACKAGING WHERE FID IN (11051,11052); DELETE FROM T_UN_PACKAGINGENTRY WHERE FID IN (11051,11052);
DELETE FROM T_UN_ARCHIVEPACKAGING WHERE FID IN (11051,11052); DELETE FROM T_UN_ARCHIVEPACKAGINGENTRY WHERE FID IN (11051,11052);
DELETE FROM T_UN_SCANRSHEAD WHERE FID IN (11061,11062); DELETE FROM T_UN_ARCHIVESCANRECORDSET WHERE FID IN (11061,11062);
DELETE FROM T_UN_BARCODELOG WHERE FID IN (11071,11072) OR FCONTENT LIKE '%11081%'; DELETE FROM T_UN_ARCHIVEBARCODELOG WHERE FID IN (11071,11072);
DELETE FROM T_BD_BARCODEPOOL WHERE FID=11081; DELETE FROM T_UN_PCPACKLIST WHERE FID IN (11091,11092); DELETE FROM T_UN_PCPACKLISTENTRY WHERE FID=11091;
DELETE FROM T_SCANCONFIGURATION WHERE FID=11093; DELETE FROM T_SCANCONFIGURATIONENTRY WHERE FID=11093; DELETE FROM T_BD_BARCODEITEMENTRY WHERE FENTRYID IN (11094,11095);
DELETE FROM T_STK_INSTOCKENTRY WHERE FMATERIALID=11001; DELETE FROM T_STK_INSTOCK WHERE FID NOT IN (SELECT FID FROM T_STK_INSTOCKENTRY);");
        }

        private string Rows(Kingdee.BOS.Core.Engine.ListFormView list)
        {
            return string.Join(",", list.Data.Select(d => d["BarCode"]).Where(b => Convert.ToString(b).StartsWith("B11-")));
        }

        /// <summary>
        /// In the supplier portal subsystem, user 11012 sees only B11-2, the barcode created by
        /// another portal user of the same supplier. User 11013, whom no portal user data links to
        /// a supplier, sees none, and 11011 sees all three.
        /// </summary>
        [Fact]
        public void SupplierPortalListShowsOnlyTheSupplierUsersBarcodes()
        {
            Client.SubSystemId = "SCP";
            Client.Context.UserId = 11012;
            Assert.Equal("B11-2", Rows(Client.OpenList("BD_BarCodeMainFile")));
            Client.Context.UserId = 11013;
            Assert.Equal("", Rows(Client.OpenList("BD_BarCodeMainFile")));
            Client.Context.UserId = 11011;
            Assert.Equal("B11-1,B11-2,B11-3", Rows(Client.OpenList("BD_BarCodeMainFile")));
        }

        /// <summary>
        /// The first print raises each print count by one (0 to 1, 2 to 3) and sets the print
        /// number and printer to 1. The jobs put into the session give the next print a result of
        /// two jobs with one bill each. Each bill still counts once, giving 2 and 4, with print
        /// number 2.
        /// </summary>
        [Fact]
        public void ListPrintCountsThePrintsAndPrintsTheLotText()
        {
            var list = Client.OpenList("BD_BarCodeMainFile", "FID IN (11041,11042)");
            list.Select(0, 1);
            list.DoOperation("Print");
            Assert.Contains(Client.Log, l => l.StartsWith("label T11MF FBarCode=B11-2 ") && l.EndsWith(" FLot.FNumber=L2 FBarCodeRule.FNumber=R11031"));
            Assert.Equal("1 1 1,3 1 1", Scalar("SELECT string_agg(FPRINTCOUNT || ' ' || FPRINTNUMBER || ' ' || FPRINTERID, ',' ORDER BY FID) FROM T_BD_BARCODEMAIN WHERE FID IN (11041,11042)"));
            // a print of two jobs (two items in the print result) counts each bill once
            list.Session["jobs"] = new List<PrintJob> { new PrintJob { PrintJobItems = new List<PrintJobItem> { new PrintJobItem("11041", "T11MF") } }, new PrintJob { PrintJobItems = new List<PrintJobItem> { new PrintJobItem("11042", "T11MF") } } };
            list.DoOperation("Print");
            Assert.Equal("2 2 1,4 2 1", Scalar("SELECT string_agg(FPRINTCOUNT || ' ' || FPRINTNUMBER || ' ' || FPRINTERID, ',' ORDER BY FID) FROM T_BD_BARCODEMAIN WHERE FID IN (11041,11042)"));
        }

        /// <summary>
        /// Check status needs a selection. With rows 0 and 2 chosen, the picker's status 3 goes to
        /// 11041 and 11043 only, and 11042 stays null. Forbid stamps user 1, status B and a date on
        /// 11042, and Enable resets them to 0, A and no date. Clearing the scan mark sets scanning
        /// 0 and modifier 1 on the two selected rows; 11043 keeps 1 and no modifier.
        /// </summary>
        [Fact]
        public void ListOperationsSetCheckStatusForbidStampsAndClearScanning()
        {
            var list = Client.OpenList("BD_BarCodeMainFile", "FID BETWEEN 11041 AND 11043");
            list.DoOperation("CheckStatus");
            AssertLogged("message: 没有选择任何数据，请先选择数据！");
            list.Select(0, 2);
            list.DoOperation("CheckStatus");
            var picker = Client.OpenShown();
            picker.Model.SetValue("FComboStatus", "3");
            picker.ClickButton("FSUBMIT");
            Client.Reply(true);
            Assert.Equal("3,,3", Scalar("SELECT string_agg(COALESCE(FCHECKSTATUS,''), ',' ORDER BY FID) FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 11041 AND 11043"));
            list.Select(1);
            list.DoOperation("Forbid");
            Assert.Equal("1 B", Scalar("SELECT FFORBIDUSERID || ' ' || FFORBIDSTATUS FROM T_BD_BARCODEMAIN WHERE FID=11042 AND FFORBIDDATE IS NOT NULL"));
            list.Select(1);
            list.DoOperation("Enable");
            Assert.Equal("0 A", Scalar("SELECT FFORBIDUSERID || ' ' || FFORBIDSTATUS FROM T_BD_BARCODEMAIN WHERE FID=11042 AND FFORBIDDATE IS NULL"));
            list.Select(0, 1);
            list.DoOperation("ClearScanning");
            Assert.Equal("0 1,0 1,1 ", Scalar("SELECT string_agg(FSCANNING || ' ' || COALESCE(FMODIFIERID || '',''), ',' ORDER BY FID) FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 11041 AND 11043"));
            list.DoOperation("ArchiveList");
            AssertLogged("showform BD_ArchiveMainFile list");
        }

        /// <summary>
        /// Printing pool row 11081 raises its own count and that of master file row 11043, which
        /// shares barcode B11-3. Two log rows mention 11081: the list's before-operation entry and
        /// the print data entry, with the name before each colon taken from FIMEI.
        /// </summary>
        [Fact]
        public void PoolPrintIsLoggedAndCountedOnTheMasterFile()
        {
            Sql("INSERT INTO T_BD_BARCODEPOOL (FID, FBARCODE, FPRINTCOUNT) VALUES (11081,'B11-3',0)");
            var pool = Client.OpenList("BD_BarCodePool", "FID=11081");
            pool.Select(0);
            pool.DoOperation("Print");
            Assert.Equal("1 1", Scalar("SELECT P.FPRINTCOUNT || ' ' || M.FPRINTCOUNT FROM T_BD_BARCODEPOOL P, T_BD_BARCODEMAIN M WHERE P.FID=11081 AND M.FID=11043"));
            Assert.Equal("BarCodeMainFileListOptimize:BeforeDoOperation=Print List=11081:,BarCodePrintEditOptimize:OnPrepareNotePrintData：DataSourceId=FBillHead BillId=11081",
                Scalar("SELECT string_agg(FIMEI || ':' || FCONTENT, ',' ORDER BY FID) FROM T_UN_BARCODELOG WHERE FCONTENT LIKE '%11081%'"));
        }

        /// <summary>
        /// Opening bill 11042 lists both seeded templates in the template combo, the packaging one
        /// included. Printing raises the count from 2 to 3, and Forbid stamps user 1. A barcode
        /// saved from an empty bill gets an id above the seeded 11043.
        /// </summary>
        [Fact]
        public void MasterFileBillFillsTemplatesCountsPrintsStampsForbidAndNumbersNewRows()
        {
            var bill = Client.Open("BD_BarCodeMainFile", "11042");
            AssertLogged("combo FBarCodeModel = [T11MF 主档标签, T11PK 箱标签]");
            bill.DoOperation("Print");
            Assert.Contains(Client.Log, l => l.StartsWith("label T11MF FBarCode=B11-2 ") && l.Contains(" FLot.FNumber=L2"));
            Assert.Equal(3, bill.Model.GetValue("FPrintCount"));
            bill.DoOperation("Forbid");
            Assert.Equal("1", Scalar("SELECT FFORBIDUSERID || '' FROM T_BD_BARCODEMAIN WHERE FID=11042 AND FFORBIDDATE IS NOT NULL"));
            var added = Client.Open("BD_BarCodeMainFile");
            added.Model.SetValue("FBarCode", "NEW11");
            added.DoOperation("Save");
            Assert.True(Convert.ToInt64(Scalar("SELECT FID FROM T_BD_BARCODEMAIN WHERE FBARCODE='NEW11'")) > 11043);
        }

        /// <summary>
        /// Saving with the master file checked and no rule row is refused. With rule 11031 and
        /// January 2001 for every kind, archiving moves master file 11041 but not 11042 or 11043.
        /// Scan record 11061, log 11071 and package 11051 move, while the March rows and the
        /// February package stay.
        /// </summary>
        [Fact]
        public void ArchiveMovesEachKindForItsDatesAndTheListsBringThemBack()
        {
            Sql(@"INSERT INTO T_UN_SCANRSHEAD VALUES (11061,'B11-1','2001-01-05'),(11062,'B11-2','2001-03-05');
INSERT INTO T_UN_BARCODELOG (FID,FFORMID,FBEGINTIME) VALUES (11071,'UN_BarCodeLog','2001-01-05'),(11072,'UN_BarCodeLog','2001-03-05');");
            var bill = Client.Open("BD_BarCodeArchive");
            bill.Model.SetValue("FBarCodeMainFile", true);
            bill.DoOperation("Save");
            AssertLogged("message: 请填写适用条码规则！");
            bill.Model.CreateNewEntryRow("FEntity");
            bill.Model.SetItemValueByID("FBarCodeRule", 11031, 0);
            foreach (var kind in new[] { "Main", "Scan", "Print", "Pack" })
            {
                bill.Model.SetValue("F" + kind + "DateStart", "2001-01-01");
                bill.Model.SetValue("F" + kind + "DateEnd", "2001-01-31");
            }
            foreach (var check in new[] { "FSCANRecord", "FBarCodePrint", "FPackaging" }) bill.Model.SetValue(check, true);
            bill.DoOperation("Save");
            bill.DoOperation("Archive");
            Assert.Equal("B", bill.Model.GetValue("FArchiveStatus"));
            Assert.Equal("11041 BD_ArchiveMainFile|11061|11071|11051", Scalar(@"SELECT (SELECT string_agg(FID || ' ' || FFORMID, ',') FROM T_BD_ARCHIVEMAINFILE WHERE FID BETWEEN 11041 AND 11049) || '|' ||
(SELECT string_agg(FID || '', ',') FROM T_UN_ARCHIVESCANRECORDSET WHERE FID IN (11061,11062)) || '|' || (SELECT string_agg(FID || '', ',') FROM T_UN_ARCHIVEBARCODELOG WHERE FID IN (11071,11072))
|| '|' || (SELECT string_agg(FID || '', ',') FROM T_UN_ARCHIVEPACKAGING WHERE FID IN (11051,11052))"));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM T_BD_BARCODEMAIN WHERE FID=11041"));
            // Unarchiving 11041 brings back its barcode, lot text and creation date, and
            // unarchiving package 11051 brings back both of its entry rows.
            var archived = Client.OpenList("BD_ArchiveMainFile", "FID=11041");
            archived.Select(0);
            archived.DoOperation("UnArchive");
            AssertLogged("message: 反归档完成");
            var packs = Client.OpenList("UN_ArchivePackaging", "FID=11051");
            packs.Select(0);
            packs.DoOperation("UnArchive");
            Assert.Equal("B11-1 L1 2001-01-05|2", Scalar("SELECT (SELECT FBARCODE || ' ' || FLOT_TEXT || ' ' || to_char(FCREATEDATE,'YYYY-MM-DD') FROM T_BD_BARCODEMAIN WHERE FID=11041) || '|' || (SELECT COUNT(*) FROM T_UN_PACKAGINGENTRY WHERE FID=11051)"));
        }

        /// <summary>
        /// Each label line holds the entry barcode, material number, lot text and quantity of a
        /// package row, both from the list and from bill 11052 opened directly.
        /// </summary>
        [Fact]
        public void PackagingPrintsTheLotTextOfItsRows()
        {
            var list = Client.OpenList("UN_Packaging", "FID=11051");
            list.Select(0);
            list.DoOperation("Print");
            AssertLogged("label T11PK FEntryBarCode=B11-2 FMaterialId=M11001 FLot=L2 FQty=3 FMaterialId.FNumber=M11001 FLot.FNumber=L2");
            list.DoOperation("ArchiveList");
            AssertLogged("showform UN_ArchivePackaging list");
            Client.Open("UN_Packaging", "11052").DoOperation("Print");
            AssertLogged("label T11PK FEntryBarCode=B11-3 FMaterialId=M11001 FLot=L3 FQty=2 FMaterialId.FNumber=M11001 FLot.FNumber=L3");
        }

        /// <summary>
        /// Scan configuration 11093 maps the inbound bill's material and real quantity. Clearing
        /// the use mark leaves FISINUSE 0 on both pack lists. CreateBill on PC11091 writes an
        /// inbound bill with quantities 5 and 3, those of B11-1 and B11-2, and a second CreateBill
        /// gets the already-created message.
        /// </summary>
        [Fact]
        public void PcPackListReleasesTheLockAndCreatesTheBillOnce()
        {
            Sql(@"INSERT INTO T_META_OBJECTTYPE VALUES ('STK_InStock',100) ON CONFLICT DO NOTHING;
INSERT INTO T_SCANCONFIGURATION (FID,FBILLNO,FSOURCEEBILL,FTARGETBILL) VALUES (11093,'SC11093','STK_InStock','STK_InStock');
INSERT INTO T_SCANCONFIGURATIONENTRY (FENTRYID,FID,FSEQ,FFIELDKEY,FUNINDEX) VALUES (110931,11093,1,'FMaterialId',1),(110932,11093,2,'FRealQty',2);
INSERT INTO T_BD_BARCODEITEMENTRY VALUES (11094,4,1,'STK_InStock','','FMaterialId','物料'),(11095,19,1,'STK_InStock','','FRealQty','实收数量');
INSERT INTO T_UN_PCPACKLIST VALUES (11091,'PC11091',11093,1,'0'),(11092,'PC11092',11093,1,'0'); INSERT INTO T_UN_PCPACKLISTENTRY VALUES (110911,11091,1,'B11-1'),(110912,11091,2,'B11-2');");
            var list = Client.OpenList("UN_PCPackList", "FID IN (11091,11092)");
            list.Select(0, 1);
            list.DoOperation("CancelInUse");
            AssertLogged("message: 成功清除占用！");
            Assert.Equal(0L, Scalar("SELECT SUM(FISINUSE) FROM T_UN_PCPACKLIST WHERE FID IN (11091,11092)"));
            list.Select(0);
            list.DoOperation("CreateBill");
            AssertLogged("message: 打包清单【PC11091】生成单据成功；");
            Assert.Equal("5,3", Scalar("SELECT string_agg(round(FREALQTY) || '', ',' ORDER BY FSEQ) FROM T_STK_INSTOCKENTRY WHERE FMATERIALID=11001"));
            list.Select(0);
            list.DoOperation("CreateBill");
            AssertLogged("message: 打包清单【PC11091】已生成单据；");
        }

        /// <summary>
        /// Returning ids 11041 and 11043 from the lookup at row 0 fills one row per barcode with
        /// its barcode, material and quantity, 5 and 2.
        /// </summary>
        [Fact]
        public void PrePackBoxTakesTheChosenMasterFileBarcodes()
        {
            var box = Client.Open("UN_PreinstalledBox");
            box.F7("FUNBarCode", 0, null);
            AssertLogged("showform BD_BarCodeMainFile list lookup");
            Client.Return("[\"11041\",\"11043\"]");
            Assert.Equal("B11-1 M11001 5,B11-3 M11001 2", string.Join(",", Enumerable.Range(0, box.Model.GetEntryRowCount("FEntity")).Select(i =>
                string.Join(" ", new[] { "FUNBarCode", "FUNMaterialId", "FUNQty" }.Select(k => Kingdee.BOS.Core.Engine.ClientSession.Display(box.Model.GetValue(k, i)))).Replace(" 0", " ").TrimEnd())));
        }
    }
}

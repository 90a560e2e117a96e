/*
 * Exercises three scheduled services against shared seed data: barcode creation, log purge and
 * sync. The constructor seeds a material, an in-stock bill type, barcode items, three rules, an
 * auto-create setting with a rule and model per level, the three-level packing parameter and three
 * in-stock bills. Dispose removes those rows and everything the runs produce. The sync test runs
 * AutoCreateBarcodeSchedule first, because the sync reads the codes and packages it writes. The
 * server from UnintServer keeps each request path and JSON body in Received, in arrival order. The
 * checks cover what was sent and what T_UN_SYNCUNINTRECORD records, so that later runs skip it.
 */
using System;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Engine;
using Kingdee.K3.BD.BarCode.Business.PlugIn;
using Kingdee.K3.BD.BarCode.Business.PlugIn.ConnectUnint;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>The schedules: three-level barcodes of new bills, the log purge and the sync to the anti-counterfeit platform.</summary>
    public class ScheduleTests : K3Test, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets this seeding and its own
        /// Dispose cleanup.
        /// </summary>
        public ScheduleTests()
        {
            // The parameter row is deleted before the insert, so exactly one FThreeLevelPacking
            // value exists. Each rule is a constant prefix (SA, SB or SC) followed by a
            // three-character part, right-aligned and padded with '0', which yields codes like
            // SA001. Bill 16052 has status 'Z' and bill 16053 a date before the setting's
            // FBILLDATE, and the tests expect codes only for 16051.
            Sql(@"INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FUSEORGID, FNAME, FMASTERID) VALUES (16001,'M16001',1,'瓶',16001);
INSERT INTO T_BAS_BILLTYPE VALUES ('BT16_IN','RKD16','STK_InStock');
INSERT INTO T_META_OBJECTTYPE VALUES ('STK_InStock',100) ON CONFLICT DO NOTHING;
INSERT INTO T_BD_BARCODEITEM (FID, FNAME, FBARCODEFIELDKEY, FTYPE, FDOCUMENTSTATUS) VALUES (16011,'业务日期','FBILLDATE','BillText','C');
INSERT INTO T_BD_BARCODEITEMENTRY (FENTRYID, FID, FSEQ, FBILLFORMID, FFIELDKEY) VALUES (160121,4,11,'STK_InStock','FMaterialId'),(160122,19,11,'STK_InStock','FRealQty'),(160123,16011,1,'STK_InStock','FDate');
INSERT INTO T_BD_BARCODERULE (FID, FNUMBER, FBARCODETYPE) VALUES (16031,'R16A','MaterialBarCode'),(16032,'R16B','PackageBarCode'),(16033,'R16C','PackageBarCode');
INSERT INTO T_BD_BARCODERULEENTRY (FENTRYID,FID,FSEQ,FBARCODEPROPERTYID,FLENGTH,FALIGNTYPE,FADDCHAR,FPROJECTVALUE,FCODEITEM) VALUES
 (160311,16031,1,41,0,'R','','SA','1'),(160312,16031,2,47,3,'R','0','','1'),(160321,16032,1,41,0,'R','','SB','1'),(160322,16032,2,47,3,'R','0','','1'),
 (160331,16033,1,41,0,'R','','SC','1'),(160332,16033,2,47,3,'R','0','','1');
INSERT INTO T_UN_AUTOCREBARCODESET (FID, FOBJECTTYPE, FBARCODERULE1ST, FBARCODEMODEL1ST, FBARCODERULE2ND, FBARCODEMODEL2ND, FBARCODERULE3RD, FBARCODEMODEL3RD, FBILLDATE, FENABLESTATUS, FORGID) VALUES
 (16041,'STK_InStock',16031,'T1',16032,'T2',16033,'T3','2026-12-01','1',1);
DELETE FROM T_BAS_SYSPARAMETER WHERE FPARAMETEROBJID='BD_BarCodeParameter' AND FKEY='FThreeLevelPacking';
INSERT INTO T_BAS_SYSPARAMETER (FORGID, FPARAMETEROBJID, FKEY, FVALUE) VALUES (1,'BD_BarCodeParameter','FThreeLevelPacking','True');
INSERT INTO T_STK_INSTOCK (FID, FBILLNO, FBILLTYPEID, FSTOCKORGID, FDOCUMENTSTATUS, FDATE) VALUES (16051,'RK16051','BT16_IN',1,'C','2026-12-05'),(16052,'RK16052','BT16_IN',1,'Z','2026-12-05'),(16053,'RK16053','BT16_IN',1,'C','2026-11-05');
INSERT INTO T_STK_INSTOCKENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FREALQTY, FMINPACKCOUNT, FCENTERBOXQTY, FBIGBOXQTY) VALUES
 (160511,16051,1,16001,10,2,2,2),(160512,16051,2,16001,5,0,0,0),(160521,16052,1,16001,4,2,2,2),(160531,16053,1,16001,4,2,2,2);");
        }

        /// <summary>
        /// Generated codes are matched with LIKE 'S__%': an S followed by at least two characters.
        /// This also catches the SB and SC package codes and their packaging rows.
        /// </summary>
        public void Dispose()
        {
            Sql(@"DELETE FROM T_UN_PACKAGINGENTRY WHERE FENTRYBARCODE LIKE 'S__%'; DELETE FROM T_UN_PACKAGING WHERE FPACKAGING LIKE 'S__%'; DELETE FROM T_BD_BARCODEMAIN WHERE FBARCODE LIKE 'S__%';
DELETE FROM T_BD_BARCODEFLOWNUM WHERE FBARCODERULEID BETWEEN 16031 AND 16033; DELETE FROM T_BD_MATERIAL WHERE FMATERIALID=16001; DELETE FROM T_BAS_BILLTYPE WHERE FBILLTYPEID='BT16_IN';
DELETE FROM T_BD_BARCODEITEM WHERE FID=16011; DELETE FROM T_BD_BARCODEITEMENTRY WHERE FENTRYID BETWEEN 160121 AND 160123; DELETE FROM T_BD_BARCODERULE WHERE FID BETWEEN 16031 AND 16033;
DELETE FROM T_BD_BARCODERULEENTRY WHERE FID BETWEEN 16031 AND 16033; DELETE FROM T_UN_AUTOCREBARCODESET WHERE FID=16041; DELETE FROM T_BAS_SYSPARAMETER WHERE FKEY='FThreeLevelPacking';
DELETE FROM T_STK_INSTOCK WHERE FID BETWEEN 16051 AND 16053; DELETE FROM T_STK_INSTOCKENTRY WHERE FID BETWEEN 16051 AND 16053; DELETE FROM T_TIMERDELLOG WHERE FID=16061;
DELETE FROM T_UN_BARCODELOG WHERE FID IN (16071,16072); DELETE FROM T_UN_ANTICOUNTERFEITINGORG WHERE FID=16081; DELETE FROM T_UN_UNINTORG WHERE FID=16082;
DELETE FROM T_BD_CUSTOMER WHERE FCUSTID IN (16083,16084); DELETE FROM T_BD_CUSTOMER_L WHERE FCUSTID IN (16083,16084); DELETE FROM T_SAL_OUTSTOCK WHERE FID=16085; DELETE FROM T_SAL_RETURNSTOCK WHERE FID=16087; DELETE FROM T_UN_SCANRSHEAD WHERE FID IN (16086,16088);
DELETE FROM T_UN_SYNCUNINTRECORD WHERE FUNINTORGID=16082;");
        }

        /// <summary>
        /// Lists each generated code of RK16051 as "code quantity model package", sorted by code
        /// and comma-joined, so a whole run compares as one string. Top-level codes end with an
        /// empty package.
        /// </summary>
        private static string Codes()
        {
            return Convert.ToString(Scalar("SELECT string_agg(FBARCODE || ' ' || round(FQTY) || ' ' || FBARCODEMODEL || ' ' || COALESCE(FPACKAGEBARCODE,''), ',' ORDER BY FBARCODE) FROM T_BD_BARCODEMAIN WHERE FBARCODE LIKE 'S__%' AND FBILLCODE='RK16051' AND FSRCCHANNEL='1'"));
        }

        [Fact]
        public void AutoCreateMakesThreeLevelBarcodesOfNewBillsOnce()
        {
            new AutoCreateBarcodeSchedule().Run(Client.Context, new Schedule());
            // Trace: entry 1 holds 10 units at 2 per pack, giving SA001 to SA005 of 2 each. Two
            // packs per centre box give SB001 and SB002 of 4, plus SB003 of 2 for the leftover
            // pack. Two boxes per big box give SC001 of 8 and SC002 of 2. Entry 2 adds nothing,
            // because its pack counts are zero.
            const string expected = "SA001 2 T1 SB001,SA002 2 T1 SB001,SA003 2 T1 SB002,SA004 2 T1 SB002,SA005 2 T1 SB003,SB001 4 T2 SC001,SB002 4 T2 SC001,SB003 2 T2 SC002,SC001 8 T3 ,SC002 2 T3 ";
            Assert.Equal(expected, Codes());
            Assert.Equal(0L, Scalar("SELECT COUNT(1) FROM T_BD_BARCODEMAIN WHERE FBILLCODE IN ('RK16052','RK16053')"));
            // The second run leaves the listing unchanged, so a bill that already has codes gets
            // none again.
            new AutoCreateBarcodeSchedule().Run(Client.Context, new Schedule());
            Assert.Equal(expected, Codes());
        }

        [Fact]
        public void LogPurgeDeletesTheLogsOlderThanTheInterval()
        {
            // The timer row carries 30 as its interval. One log is 40 days old and one is 10 days
            // old.
            Sql(@"INSERT INTO T_TIMERDELLOG VALUES (16061,'删除日志',30,'2026-01-01',NULL,1,'2026-01-01','2099-12-31');
INSERT INTO T_UN_BARCODELOG (FID, FBEGINTIME) VALUES (16071, now() - interval '40 days'),(16072, now() - interval '10 days');");
            new Kingdee.K3.BD.BarCode.Business.PlugIn.SchedulePlugin.TimerSyncServise().Run(Client.Context, new Schedule());
            // Only the 40-day-old log is past the 30-day window and is deleted, so 16072 remains.
            Assert.Equal("16072", Convert.ToString(Scalar("SELECT string_agg(FID || '', ',') FROM T_UN_BARCODELOG WHERE FID IN (16071,16072)")));
            // The run also stamps F_DELDATETIME on the timer row.
            Assert.NotNull(Scalar("SELECT F_DELDATETIME FROM T_TIMERDELLOG WHERE FID=16061"));
        }

        [Fact]
        public void SyncSendsEachKindOnceWithAFetchedTokenAndRemovesDeletedBoxes()
        {
            new AutoCreateBarcodeSchedule().Run(Client.Context, new Schedule());
            using (var unint = UnintServer.Start())
            {
                // T_UN_UNINTORG row 16082 shares the 'ORG16' value and is the FUNINTORGID the
                // records are checked under. Only SA001, SB001 and SC001 get a random code and
                // status '1'. The outbound scan row puts SA001 in SB001 on bill XS16 for CUST16.
                Sql(@"INSERT INTO T_UN_ANTICOUNTERFEITINGORG (FID, FUNINTORG, FURL, FAPPID, FAPPSECRET) VALUES (16081,'ORG16','" + unint.Url + @"','K3APP','K3SECRET');
INSERT INTO T_UN_UNINTORG VALUES (16082,'ORG16');
INSERT INTO T_BD_CUSTOMER (FCUSTID, FNUMBER, FMODIFYDATE) VALUES (16083,'CUST16','2026-12-01'); UPDATE T_UN_PACKAGING SET FMODIFYDATE='2026-12-01' WHERE FPACKAGING LIKE 'S__%'; INSERT INTO T_BD_CUSTOMER_L (FCUSTID, FNAME, FSHORTNAME) VALUES (16083,'客户','客');
UPDATE T_BD_BARCODEMAIN SET FRANDOMCODE='X'||FBARCODE, FBARCODEINVSTATUS='1' WHERE FBARCODE IN ('SA001','SB001','SC001');
INSERT INTO T_SAL_OUTSTOCK VALUES (16085,'XS16','2026-12-08',16083);
INSERT INTO T_UN_SCANRSHEAD (FID, FBARCODE, FBILLFORMID, FBARCODEQTY, FBIZDATE, FBILLNUM, FBILLNUMBER, FPACKAGEBARCODE, FMODIFYDATE) VALUES (16086,'SA001','SAL_OUTSTOCK',2,'2026-12-08','XS16',16085,'SB001','2026-12-08');");
                new BarcodeSyncUnintScheduleService().Run(Client.Context, new Schedule());
                // Exactly one request goes out per kind, in this order: customers, barcodes,
                // package relations, then the delivery.
                Assert.Equal(new[] { "distributor?import", "barcode?import", "barcode?import_relation", "deliver?import_send" }, unint.Received.Select(r => r.Item1).ToArray());
                // For types above 1 there are 3 barcode records, 2 package records and 1 delivery
                // record. These line up with the three barcodes given a random code, the two
                // packages sent and the one scan row.
                Assert.Equal("2:3,3:2,4:1", Scalar("SELECT string_agg(FTYPEID || ':' || n, ',' ORDER BY FTYPEID) FROM (SELECT FTYPEID, COUNT(1) n FROM T_UN_SYNCUNINTRECORD WHERE FUNINTORGID=16082 AND FTYPEID>1 GROUP BY FTYPEID) T"));
                Assert.Equal(1L, Scalar("SELECT COUNT(1) FROM T_UN_SYNCUNINTRECORD WHERE FUNINTORGID=16082 AND FTYPEID=1 AND FDETAILSID=16083"));
                // The delivery's "to" is the number of the outbound bill's customer.
                Assert.Equal("CUST16", (string)unint.Received[3].Item2["data"][0]["to"]);
                // each of the two packages carries only its own barcodes
                Assert.Equal("SB001:,SB001:SA001,SB001:SA002,SC001:,SC001:SB001,SC001:SB002", string.Join(",", unint.Received[2].Item2["data"].Select(d => d["packcode"] + ":" + d["barcode"]).OrderBy(c => c)));
                // A token was obtained and stored on the organisation row with an expiry later
                // than now.
                Assert.True((bool)Scalar("SELECT FTOKENEXPIRESIN > now() FROM T_UN_ANTICOUNTERFEITINGORG WHERE FID=16081"));
                // Removing package SC001 and its entries sets up the second run, which has to
                // report the removal.
                Sql("DELETE FROM T_UN_PACKAGINGENTRY WHERE FID IN (SELECT FID FROM T_UN_PACKAGING WHERE FPACKAGING='SC001'); DELETE FROM T_UN_PACKAGING WHERE FPACKAGING='SC001'");
                int before = unint.Received.Count;
                new BarcodeSyncUnintScheduleService().Run(Client.Context, new Schedule());
                // The second run sends a single request: a relation row with operation "-" for
                // SC001 and an empty barcode. Nothing that was already synced is sent again.
                Assert.Equal("barcode?import_relation {\"data\":[{\"row\":1,\"operation\":\"-\",\"packcode\":\"SC001\",\"barcode\":\"\"}]}",
                    string.Join("|", unint.Received.Skip(before).Select(r => r.Item1 + " " + r.Item2.ToString(Newtonsoft.Json.Formatting.None))));
                // Type-3 records fall from 2 to 1 once the SC001 removal is sent.
                Assert.Equal(1L, Scalar("SELECT COUNT(1) FROM T_UN_SYNCUNINTRECORD WHERE FUNINTORGID=16082 AND FTYPEID=3"));
            }
            // a new stand-in (a restart) takes the token kept in the database until it expires
            using (var restarted = UnintServer.Start())
            {
                // Points the stored URL at the new server. Then adds a second customer, a return
                // bill XT16 from it, and a return scan of SA002 with no package.
                Sql("UPDATE T_UN_ANTICOUNTERFEITINGORG SET FURL='" + restarted.Url + @"' WHERE FID=16081;
INSERT INTO T_BD_CUSTOMER (FCUSTID, FNUMBER, FMODIFYDATE) VALUES (16084,'CUST16B','2026-12-02'); INSERT INTO T_BD_CUSTOMER_L (FCUSTID, FNAME, FSHORTNAME) VALUES (16084,'客户B','B');
INSERT INTO T_SAL_RETURNSTOCK VALUES (16087,'XT16',16084);
INSERT INTO T_UN_SCANRSHEAD (FID, FBARCODE, FBILLFORMID, FBARCODEQTY, FBIZDATE, FBILLNUM, FBILLNUMBER, FMODIFYDATE) VALUES (16088,'SA002','SAL_RETURNSTOCK',2,'2026-12-09','XT16',16087,'2026-12-09');");
                new BarcodeSyncUnintScheduleService().Run(Client.Context, new Schedule());
                // Each request prints "number" when its first data item is an object, or the item
                // itself when it is a plain value. Three requests result: the new customer alone
                // (CUST16 is not resent), the return bill, and the bare SA002 under
                // deliver?unsearch.
                Assert.Equal("distributor?import CUST16B|deliver?import_send XT16|deliver?unsearch SA002", string.Join("|", restarted.Received.Select(r => r.Item1 + " " + (r.Item2["data"][0] as Newtonsoft.Json.Linq.JObject)?["number"] + (r.Item2["data"][0] as Newtonsoft.Json.Linq.JValue))));
                // a return comes from its customer: the return bill's return customer
                Assert.Equal("CUST16B", (string)restarted.Received[1].Item2["data"][0]["from"]);
                // The new customer gets its own type-1 record.
                Assert.Equal(1L, Scalar("SELECT COUNT(1) FROM T_UN_SYNCUNINTRECORD WHERE FUNINTORGID=16082 AND FTYPEID=1 AND FDETAILSID=16084"));
            }
        }
    }
}

/*
 * Tests the offline database config. Creating the database writes one SQLite file per listed
 * organization, holding that organization's barcodes in table BARCODE. Org 17101 owns O17-1
 * (status '1') and O17-2 (status '2'), and org 17102 owns O17-3 (status '0', no lot).
 */
using System;
using System.Collections.Generic;
using System.IO;
using Kingdee.BOS.Util;
using Mono.Data.Sqlite;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>The offline database config (a single record) and the SQLite files it builds, from the bill and from the list.</summary>
    public class OfflineDbTests : K3Test, IDisposable
    {
        public OfflineDbTests()
        {
            Sql(@"INSERT INTO T_ORG_ORGANIZATIONS VALUES (17101,'O17A','17A','',''),(17102,'O17B','17B','','');
INSERT INTO T_BD_MATERIAL (FMATERIALID,FNUMBER,FUSEORGID,FNAME,FMASTERID) VALUES (17103,'M17',17101,'螺丝',17103);
INSERT INTO T_BD_BARCODEMAIN (FID,FBARCODE,FMATERIALID,FQTY,FLOT_TEXT,FBARCODEINVSTATUS,FCREATEORGID) VALUES
 (17111,'O17-1',17103,5,'L1','1',17101),(17112,'O17-2',17103,3,'L2','2',17101),(17113,'O17-3',17103,7,'','0',17102);");
            // Files from earlier runs are deleted, so a test can only pass on files it has built
            // itself.
            foreach (var org in new[] { 17101, 17102 }) File.Delete(FileOf(org));
        }

        public void Dispose()
        {
            Sql(@"DELETE FROM T_ORG_ORGANIZATIONS WHERE FORGID IN (17101,17102); DELETE FROM T_BD_MATERIAL WHERE FMATERIALID=17103; DELETE FROM T_BD_BARCODEMAIN WHERE FID BETWEEN 17111 AND 17113;
DELETE FROM T_UN_OFFLINECONFIG; DELETE FROM T_UN_OFFLINECONFIGENTRY;");
        }

        /// <summary>
        /// One file per organization: BarCode_{org}.db under the OfflineDb folder.
        /// </summary>
        private static string FileOf(long org) { return PathUtils.GetPhysicalPath("OfflineDb", "BarCode_" + org + ".db"); }

        /// <summary>
        /// Reads a file back as "code material lot qty" items sorted by code; the quantity comes
        /// back as text such as 5.0.
        /// </summary>
        private static string Codes(long org)
        {
            var codes = new List<string>();
            using (var conn = new SqliteConnection("Data Source=" + FileOf(org)))
            using (var cmd = new SqliteCommand("SELECT FBARCODE || ' ' || FMATERIALNUMBER || ' ' || FLOT || ' ' || FQTY FROM BARCODE ORDER BY FBARCODE", conn))
            {
                conn.Open();
                using (var reader = cmd.ExecuteReader()) while (reader.Read()) codes.Add(reader.GetString(0));
            }
            return string.Join(",", codes);
        }

        [Fact]
        public void ConfigBuildsAnOfflineDbPerOrgAndStaysSingle()
        {
            var view = Client.Open("UN_OfflineConfig");
            view.Model.CreateNewEntryRow("FEntity");
            view.Model.SetItemValueByID("FOrgId", 17101, 0);
            view.Model.CreateNewEntryRow("FEntity");
            view.Model.SetItemValueByID("FOrgId", 17102, 1);
            view.DoOperation("Save");
            // Built from the config saved on the bill, org 17101 gets O17-1 but not O17-2. The
            // empty lot of org 17102's code leaves two spaces in its item.
            view.DoOperation("CreateOfflineDb");
            AssertLogged("progress 生成离线数据库中");
            Assert.Equal("O17-1 M17 L1 5.0", Codes(17101));
            Assert.Equal("O17-3 M17  7.0", Codes(17102));
            var second = Client.Open("UN_OfflineConfig");
            // A second config cannot be saved while one already exists.
            Assert.False(second.DoOperation("Save"));
            AssertLogged("error: 仅允许存在一个【离线数据库配置】");
        }

        [Fact]
        public void ListBuildsFromTheSavedConfigWithTheOutBarcodes()
        {
            // This config is saved with '2' in its second column and lists only org 17101. Built
            // from the list, the file then also holds O17-2, and no file is made for 17102.
            Sql("INSERT INTO T_UN_OFFLINECONFIG VALUES (17121,'2'); INSERT INTO T_UN_OFFLINECONFIGENTRY VALUES (171211,17121,1,17101);");
            var list = Client.OpenList("UN_OfflineConfig");
            list.DoOperation("CreateOfflineDb");
            Assert.Equal("O17-1 M17 L1 5.0,O17-2 M17 L2 3.0", Codes(17101));
            Assert.False(File.Exists(FileOf(17102)));
        }
    }
}

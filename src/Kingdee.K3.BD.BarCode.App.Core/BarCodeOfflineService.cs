/*
 * Builds one SQLite file of barcode master data per organisation. InitSQLiteFile copies an
 * organisation's T_BD_BARCODEMAIN rows, with material and stock numbers, into a BARCODE table.
 * InitSQLiteFileByConfig runs it for each organisation in the saved offline configuration.
 * Progress is static state: after each of the four stages Step adds processNum to Session's
 * ProcessRateValue, capped at 100. Progress is recorded only when the caller has set Session, and
 * both static fields are shared by every run in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Mono.Data.Sqlite;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 离线数据库：组织的条码主档写入 SQLite 文件（站点 OfflineDb 目录下 BarCode_组织内码.db，表 BARCODE），供 PDA 离线扫描
    /// </summary>
    public class BarCodeOfflineService
    {
        /// <summary>
        /// 每一步的进度（一个组织四步：建文件、建表、取条码、写条码）
        /// </summary>
        public static int processNum = 25;

        /// <summary>
        /// 显示进度的页面会话（ProcessRateValue）
        /// </summary>
        public static Dictionary<string, object> Session;

        private static void Step()
        {
            if (Session != null)
            {
                // A missing key counts as 0. Example: with processNum 25 the value goes 25, 50,
                // 75, 100 and never passes 100.
                Session["ProcessRateValue"] = Math.Min(100, (Session.TryGetValue("ProcessRateValue", out object rate) ? Convert.ToInt32(rate) : 0) + processNum);
            }
        }

        /// <summary>
        /// 生成组织的离线库：filePath 为空时取站点 OfflineDb 目录；overwrite 时重建文件；
        /// outBarCodeRange 为 "2" 时含已出库条码，否则只含未出库的条码；返回文件路径
        /// </summary>
        public string InitSQLiteFile(Context ctx, string filePath, long orgId, bool overwrite, string outBarCodeRange)
        {
            // The default path is OfflineDb/BarCode_ORGID.db under the site's physical path.
            filePath = filePath ?? PathUtils.GetPhysicalPath("OfflineDb", "BarCode_" + orgId + ".db");
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            // Without overwrite the old file is reused. CREATE TABLE IF NOT EXISTS and INSERT OR
            // REPLACE then add or update rows by barcode, and rows the new query no longer returns
            // are left in place.
            if (overwrite && File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            Step();
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + filePath))
            {
                conn.Open();
                using (SqliteCommand cmd = new SqliteCommand("CREATE TABLE IF NOT EXISTS BARCODE (FBARCODE TEXT PRIMARY KEY, FMATERIALNUMBER TEXT, FMATERIALNAME TEXT, FLOT TEXT, FQTY REAL, FSTOCKNUMBER TEXT, FBARCODEINVSTATUS TEXT, FFORBIDSTATUS TEXT)", conn))
                {
                    cmd.ExecuteNonQuery();
                }
                Step();
                // Unless outBarCodeRange is "2", barcodes with inventory status '2' are left out;
                // a null status is kept.
                string sql = @"SELECT T.FBARCODE, M.FNUMBER AS FMATERIALNUMBER, M.FNAME AS FMATERIALNAME, T.FLOT_TEXT, T.FQTY, S.FNUMBER AS FSTOCKNUMBER, T.FBARCODEINVSTATUS, T.FFORBIDSTATUS
FROM T_BD_BARCODEMAIN T LEFT JOIN T_BD_MATERIAL M ON M.FMATERIALID = T.FMATERIALID LEFT JOIN T_BD_STOCK S ON S.FSTOCKID = T.FSTOCKID
WHERE T.FCREATEORGID = @FOrgId" + (outBarCodeRange == "2" ? "" : " AND COALESCE(T.FBARCODEINVSTATUS, '') <> '2'");
                // All of the organisation's rows are read into memory before any writing starts.
                DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text, new SqlParam("@FOrgId", KDDbType.Int64, orgId));
                Step();
                // All inserts run in one transaction, committed after the last row. If an
                // exception is thrown, the transaction is disposed without being committed and
                // none of this run's rows are kept.
                using (SqliteTransaction tran = conn.BeginTransaction())
                using (SqliteCommand insert = new SqliteCommand("INSERT OR REPLACE INTO BARCODE VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", conn, tran))
                {
                    string[] columns = { "FBARCODE", "FMATERIALNUMBER", "FMATERIALNAME", "FLOT_TEXT", "FQTY", "FSTOCKNUMBER", "FBARCODEINVSTATUS", "FFORBIDSTATUS" };
                    foreach (DynamicObject row in rows)
                    {
                        // Parameters are rebuilt for each row by position: @p0 to @p7 follow
                        // columns and the table's column order, so FLOT_TEXT goes into FLOT. Nulls
                        // are bound as DBNull.
                        insert.Parameters.Clear();
                        for (int i = 0; i < columns.Length; i++)
                        {
                            insert.Parameters.AddWithValue("@p" + i, row[columns[i]] ?? DBNull.Value);
                        }
                        insert.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
                Step();
            }
            return filePath;
        }

        /// <summary>
        /// 按保存的离线数据库配置（T_UN_OFFLINECONFIG）为其每个组织生成离线库
        /// </summary>
        public void InitSQLiteFileByConfig(Context ctx, bool overwrite)
        {
            DynamicObjectCollection orgs = DBUtils.ExecuteDynamicObject(ctx, "SELECT C.FOUTBARCODERANGE, E.FORGID FROM T_UN_OFFLINECONFIG C INNER JOIN T_UN_OFFLINECONFIGENTRY E ON E.FID = C.FID WHERE E.FORGID > 0 ORDER BY E.FSEQ");
            // With no configured organisation nothing is built and processNum keeps its old value.
            if (orgs.Count == 0)
            {
                return;
            }
            // Each organisation gets an equal share of 100 across its four steps, rounded down.
            // Example: 3 organisations give floor(100/3/4) = 8, so progress ends at 96; more than
            // 25 organisations give 0.
            processNum = Convert.ToInt32(Math.Floor(100.0 / orgs.Count / 4));
            foreach (DynamicObject org in orgs)
            {
                // Every entry row is built, so an organisation listed twice is built twice. Each
                // row uses its own configuration head's range.
                InitSQLiteFile(ctx, null, Convert.ToInt64(org["FORGID"]), overwrite, Convert.ToString(org["FOUTBARCODERANGE"]));
            }
        }
    }
}

/*
 * Reads and writes barcode print data in the database: a user's saved printer, the latest print
 * template settings, which bills already have barcode master rows, and the master's print count.
 * Each method runs its own queries and keeps no state. SavePrintAddress and GetDefaultPrinter use
 * the same key of user, organisation, client address and print type, and both turn a null address
 * or type into empty text, so a value saved with null is found again with null.
 */
using System;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 条码打印服务
    /// </summary>
    public static class BarCodePrintServiceHelper
    {
        /// <summary>
        /// 用户在组织、客户端地址下保存的打印机
        /// </summary>
        public static string GetDefaultPrinter(Context ctx, long userId, long orgId, string ip, string printType)
        {
            string sql = "SELECT FPRINTADDRESS FROM T_BD_BARCODEPRINTADDRESS WHERE FUSERID=@userId AND FORGID=@orgId AND FIP=@ip AND FTYPE=@type";
            // If no row matches, the call returns the default passed here instead of null.
            return DBUtils.ExecuteScalar<string>(ctx, sql, "", new SqlParam("@userId", KDDbType.Int64, userId),
                new SqlParam("@orgId", KDDbType.Int64, orgId), new SqlParam("@ip", KDDbType.String, ip ?? ""), new SqlParam("@type", KDDbType.String, printType ?? ""));
        }

        /// <summary>
        /// 记住用户在组织、客户端地址下选择的打印机
        /// </summary>
        /// <param name="printType">打印机类型：空为条码，"1" 箱码，"2" 客户标签</param>
        public static void SavePrintAddress(Context ctx, string printAddress, long userId, long orgId, string ip, string printType = null)
        {
            // Both statements take the same parameters. Each gets its own list from ToList.
            SqlParam[] pars = { new SqlParam("@userId", KDDbType.Int64, userId), new SqlParam("@orgId", KDDbType.Int64, orgId),
                new SqlParam("@ip", KDDbType.String, ip ?? ""), new SqlParam("@printer", KDDbType.String, printAddress ?? ""), new SqlParam("@type", KDDbType.String, printType ?? "") };
            // Deleting under the same key before inserting replaces an earlier choice, so a
            // repeated save does not add a second row for that key.
            DBUtils.Execute(ctx, "DELETE FROM T_BD_BARCODEPRINTADDRESS WHERE FUSERID=@userId AND FORGID=@orgId AND FIP=@ip AND FTYPE=@type", pars.ToList());
            DBUtils.Execute(ctx, "INSERT INTO T_BD_BARCODEPRINTADDRESS (FUSERID, FORGID, FIP, FPRINTADDRESS, FTYPE) VALUES (@userId, @orgId, @ip, @printer, @type)", pars.ToList());
        }

        /// <summary>
        /// 单据中已生成过条码的物料：条码主档中该单据编号下这些物料的行（FBILLCODE, FMATERIALID）
        /// </summary>
        public static DynamicObjectCollection IsPrintedBarCodes(Context ctx, string billNo, string materialIds, string formId)
        {
            // The ids arrive as comma-separated text and go to the database as an integer list.
            // Empty items are dropped, so "12,,34" becomes [12, 34] and null becomes an empty
            // list. A non-numeric item makes long.Parse throw.
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT DISTINCT FBILLCODE, FMATERIALID FROM T_BD_BARCODEMAIN WHERE FBILLCODE=@billNo AND FMATERIALID IN (SELECT FID FROM TABLE(fn_StrSplit(@ids,',',1)) SS)",
                null, null, CommandType.Text, new SqlParam("@billNo", KDDbType.String, billNo ?? ""), new SqlParam("@ids", KDDbType.udt_inttable, (materialIds ?? "").Split(',').Where(p => p != "").Select(long.Parse).ToArray()));
        }

        /// <summary>
        /// 最近一张条码打印单的模板、规则和合并设置
        /// </summary>
        public static DynamicObject GetLastPrintTemplates(Context ctx)
        {
            string sql = @"SELECT FBARCODEMODEL, FBARCODEBOXMODEL, FCENTERBOXMODEL, FBIGBOXMODEL, FMERGEBILLDATA, FBILLID, FBARCODERULE,
                FCENTREBOXRULE, FBIGBOXRULE, FBARCODEBOXRULE FROM T_BD_BARCODEPRINT ORDER BY FID DESC";
            // Sorting by FID descending makes FirstOrDefault take the row with the largest FID.
            // The result is null when the table has no rows.
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text).FirstOrDefault();
        }

        /// <summary>
        /// 已生成过条码的源单行：单据编号（以 ',' 连接）与行号中已在条码主档的
        /// </summary>
        public static DynamicObjectCollection IsRepetPrinted(Context ctx, string billNos, string seqs, string formId)
        {
            // billNos is expected with "','" between numbers. For example, A','B is split and
            // rejoined as IN ('A','B'), with any quote inside a number doubled. seqs must be
            // non-null, comma-separated integers, because Convert.ToInt32 throws on an empty or
            // non-numeric item.
            string sql = string.Format(@"SELECT DISTINCT FBILLCODE, FBILLSEQ FROM T_BD_BARCODEMAIN WHERE FBILLCODE IN ('{0}') AND FBILLSEQ IN ({1})",
                string.Join("','", (billNos ?? "").Split(new[] { "','" }, StringSplitOptions.None).Select(b => b.Replace("'", "''"))),
                string.Join(",", seqs.Split(',').Select(s => Convert.ToInt32(s))));
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text);
        }

        /// <summary>
        /// 条码打印后累加主档的打印次数并记下打印人、时间
        /// </summary>
        public static void UpdatePrintCountToMain(Context ctx, string barCode, long userId, DateTime printDate, long ruleId, int printNumber, int times)
        {
            // COALESCE lets a barcode with no count yet start from 0. A barcode with no master row
            // changes nothing.
            string sql = @"UPDATE T_BD_BARCODEMAIN SET FPRINTCOUNT=COALESCE(FPRINTCOUNT,0)+@count, FPRINTERID=@userId, FPRINTDATE=@date WHERE FBARCODE=@barCode";
            // The increment is copies times repeats. For example, 3 × 2 adds 6.
            DBUtils.Execute(ctx, sql, new[] { new SqlParam("@count", KDDbType.Int32, printNumber * times), new SqlParam("@userId", KDDbType.Int64, userId),
                new SqlParam("@date", KDDbType.DateTime, printDate), new SqlParam("@barCode", KDDbType.String, barCode) }.ToList());
        }
    }
}

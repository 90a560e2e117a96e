/*
 * Provides static entry points over BarCodeArchiveService. The three archive methods pass a live
 * table, its archive table, the date column that selects rows, and the start–end range; packaging
 * also names its entry tables. The unarchive methods move rows back by FID, and each method
 * returns the count it receives. Only the barcode-master restore is written here as direct SQL.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.K3.BD.BarCode.App.Core;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 条码归档：扫描记录、打印日志、装箱记录按日期移到归档表；归档的条码主档、装箱记录可反归档
    /// </summary>
    public static class BarCodeArchiveServiceHelper
    {
        /// <summary>扫描记录（t_UN_SCANRSHEAD）按创建日期归档到 T_UN_ARCHIVESCANRECORDSET</summary>
        public static int ArchiveBarCodeScanRecord(Context ctx, DateTime start, DateTime end)
        {
            // Scan records are selected by FCREATEDATE.
            return new BarCodeArchiveService().MoveByDate(ctx, "T_UN_SCANRSHEAD", "T_UN_ARCHIVESCANRECORDSET", "FCREATEDATE", start, end);
        }

        /// <summary>条码打印日志（T_UN_BARCODELOG）按开始时间归档到 T_UN_ARCHIVEBARCODELOG</summary>
        public static int ArchiveBarCodePrintLog(Context ctx, DateTime start, DateTime end)
        {
            // Print logs are selected by FBEGINTIME rather than a creation date.
            return new BarCodeArchiveService().MoveByDate(ctx, "T_UN_BARCODELOG", "T_UN_ARCHIVEBARCODELOG", "FBEGINTIME", start, end);
        }

        /// <summary>装箱记录（T_UN_PACKAGING 及分录）按创建日期归档到 T_UN_ARCHIVEPACKAGING</summary>
        public static int ArchiveBarCodePackaging(Context ctx, DateTime start, DateTime end)
        {
            // The trailing pair names the entry tables that move together with their headers,
            // source first and archive second.
            return new BarCodeArchiveService().MoveByDate(ctx, "T_UN_PACKAGING", "T_UN_ARCHIVEPACKAGING", "FCREATEDATE", start, end, "T_UN_PACKAGINGENTRY", "T_UN_ARCHIVEPACKAGINGENTRY");
        }

        /// <summary>归档的条码主档移回条码主档：归档时复制的列（内码、主档内码及归档表单的字段列）</summary>
        public static int UnArchiveBarCodeMainFile(Context ctx, List<long> ids)
        {
            // An empty id list returns 0 before any SQL is built, so no empty IN () clause is ever
            // produced.
            if (ids.Count == 0) return 0;
            // Ids [5, 9] produce FID IN (5,9), and the same condition drives both the insert and
            // the delete.
            string where = "FID IN (" + string.Join(",", ids) + ")";
            // The column list is FID, FMASTERID and the archive form's field columns for
            // T_BD_ARCHIVEMAINFILE. One list serves both INSERT and SELECT, so the columns line up
            // by position.
            string columns = "FID,FMASTERID," + string.Join(",", new BarCodeArchiveService().GetTableField(ctx, "BD_ArchiveMainFile")["T_BD_ARCHIVEMAINFILE"]);
            int count = DBUtils.Execute(ctx, string.Format("INSERT INTO T_BD_BARCODEMAIN ({0}) SELECT {0} FROM T_BD_ARCHIVEMAINFILE WHERE {1}", columns, where));
            // The delete runs after the insert, so rows are copied into the master before they
            // leave the archive.
            DBUtils.Execute(ctx, "DELETE FROM T_BD_ARCHIVEMAINFILE WHERE " + where);
            // Returns the row count reported by the insert, not by the delete.
            return count;
        }

        /// <summary>归档的装箱记录（含分录）移回</summary>
        public static int UnArchiveBarCodePackaging(Context ctx, List<long> ids)
        {
            // Source and target are reversed relative to archiving, and the entry tables move back
            // with their headers.
            return new BarCodeArchiveService().MoveByIds(ctx, "T_UN_ARCHIVEPACKAGING", "T_UN_PACKAGING", ids, "T_UN_ARCHIVEPACKAGINGENTRY", "T_UN_PACKAGINGENTRY");
        }
    }
}

/*
 * Pushes customers, barcodes, packaging relations, delivery scan records and return scan codes to
 * a remote HTTP service whose base URL and organization come from antiConfigDy. A per-organization
 * bookkeeping table, T_UN_SYNCUNINTRECORD, decides what is sent. A row counts as pending when it
 * has no record for its detail id, type and organization, or when its source FMODIFYDATE is later
 * than the recorded FLASTSYNCTIME. SyncDatas resolves the organization id, runs one Get* query for
 * the pending rows, then hands them to one Sync* method. That method pages the rows, builds JSON,
 * posts it with a token, and on an accepted response stamps or deletes records. Anything not
 * stamped is picked up again on the next run.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ElementSubTypeService;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Transactions;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn.ConnectUnint
{
    /// <summary>
    /// 发送同步数据帮助类
    /// </summary>
    public class UnintApiServiceHelper
    {
        /// <summary>
        /// 同步数据
        /// </summary>
        /// <param name="context"></param>
        /// <param name="antiConfigDy"></param>
        /// <param name="syncType">数据类型(1客户、2条码、3装箱、4扫描记录、5退货扫描码)</param>
        public static void SyncDatas(Context context, DynamicObject antiConfigDy, int syncType)
        {
            // Every failure below is logged with its stack trace and rethrown as a plain Exception
            // that carries only the message, so callers see a single exception type whatever went
            // wrong.
            try
            {
                var syncBegin = DateTime.Now;
                BarCodeLog.Info("UN_ConnectUnint", $"UnintApiServiceHelper SyncDatas syncType={syncType}" +
                    $"begin={syncBegin}");
                // The FUNINTORG value has two roles: it is the key used to look up the internal
                // organization id here, and each Sync* method sends it again as the org query
                // parameter.
                string openId = Convert.ToString(antiConfigDy["FUNINTORG"]);
                string destUrl = Convert.ToString(antiConfigDy["FURL"]);
                // GetUnintOrgId returns 0 when no organization row matches, and the Get* queries
                // then filter the bookkeeping table on FUNINTORGID = 0.
                int unintOrgId = GetUnintOrgId(context, openId);
                DynamicObjectCollection dyDatas = null;
                int dataCount = 0;
                // Batch sizes differ by type: 100 customers or 100 barcodes per request, 100
                // packaging deletions followed by 5 packagings per addition request, and one
                // bill-id group per delivery request. Return codes are posted in a single request.
                // Any syncType other than 1 to 5 matches no case, does nothing, and logs a count
                // of 0.
                switch (syncType)
                {
                    case 1:
                        dyDatas = GetCustomInfo(context, unintOrgId);
                        // The count is taken here only for the closing log line; the Sync* method
                        // still receives the collection as it was returned.
                        dataCount = dyDatas == null ? 0 : dyDatas.Count();
                        SyncCustomer(context, unintOrgId, antiConfigDy, dyDatas, 100);
                        break;
                    case 2:
                        dyDatas = GetBarcodeMainDatas(context, unintOrgId);
                        dataCount = (dyDatas == null ? 0 : dyDatas.Count());
                        SyncBarCodeMain(context, unintOrgId, antiConfigDy, dyDatas, 100);
                        break;
                    case 3:
                        // GetPackagingInfoNew marks each row with an FOP value, so the same result
                        // set feeds both calls below. Each call picks its own subset.
                        dyDatas = GetPackagingInfoNew(context, unintOrgId);
                        dataCount = dyDatas == null ? 0 : dyDatas.Count(); 
                        // Deletions run before additions. SyncDeletePackagings takes only FOP '-'
                        // rows, and SyncPackagings takes every other row.
                        SyncDeletePackagings(context, unintOrgId, antiConfigDy, dyDatas, 100);
                        SyncPackagings(context, unintOrgId, antiConfigDy, dyDatas, 5);
                        break;
                    case 4:
                        dyDatas = GetDeliverScanRecords(context, unintOrgId);
                        dataCount = dyDatas == null ? 0 : dyDatas.Count();
                        // A page size of 1 here counts FBILLID groups, not rows, so each request
                        // carries every scan head that shares one source bill id.
                        SyncDeliverScanRecord(context, unintOrgId, antiConfigDy, dyDatas, 1);
                        break;
                    case 5:
                        dyDatas = GetReturnScanCode(context, unintOrgId);
                        dataCount = dyDatas == null ? 0 : dyDatas.Count();
                        SyncReturnScanRecord(context, unintOrgId, antiConfigDy, dyDatas, 100);
                        break;
                }

                // The elapsed time covers the org lookup, the query and every HTTP round trip of
                // this run.
                var syncEnd = DateTime.Now;
                var duration = syncEnd - syncBegin;
                BarCodeLog.Info("UN_ConnectUnint", $"UnintApiServiceHelper SyncDatas syncType={syncType}" +
                    $"syncDatasCount={dataCount} endTime={syncEnd}" + ResManager.LoadKDString(" 耗时=", "06b6086dc5bc4f0a",
                    "APP_ISVPAAC2016062210550", new object[0]) + duration.ToString("g"));
            }
            catch(Exception ex)
            {
                // The log entry keeps the full stack trace because the rethrown exception below
                // carries only the message.
                BarCodeLog.Error("UN_ConnectUnint", $"UnintApiServiceHelper SyncDatas syncType={syncType}" +
                    $" err={ex.Message}{ex.StackTrace}", ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 获取客户信息
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <returns></returns>
        public static DynamicObjectCollection GetCustomInfo(Context context, int unintOrgId)
        {
            // SYNCTYPE.Customer fixes which bookkeeping records are consulted, and SyncCustomer
            // stamps records under the same type.
            int type = (int)SYNCTYPE.Customer;//客户类型
            // Two halves are combined with UNION. The first takes customers with no bookkeeping
            // record for this type and organization. The second takes customers modified after
            // their record's FLASTSYNCTIME. Both halves keep only customers whose create org
            // equals their use org and whose FFORBIDSTATUS is 'A'. Names come from the
            // T_BD_CUSTOMER_L row of the user's locale LCID, and UNION drops rows that are
            // identical in every column.
            string sql = string.Format(@"SELECT T.FCUSTID, T.FNUMBER, TL.FNAME, TL.FSHORTNAME, T.FCOUNTRY
	                                            , T.FPROVINCIAL, TR.FPROVINCE, TR.FCITY
                                            FROM T_BD_CUSTOMER T
	                                            LEFT JOIN T_BD_CUSTOMER_L TL ON T.FCUSTID = TL.FCUSTID AND TL.FLOCALEID = {0}
	                                            LEFT JOIN T_BD_CUSTOMEREXT TR ON T.FCUSTID = TR.FCUSTID
                                            WHERE T.FCREATEORGID = T.FUSEORGID
                                                AND T.FFORBIDSTATUS='A'
	                                            AND T.FCUSTID NOT IN (
		                                            SELECT FDETAILSID
		                                            FROM T_UN_SYNCUNINTRECORD
		                                            WHERE FTYPEID ={1}
			                                            AND FUNINTORGID = {2}
	                                            )
                                            UNION
                                            SELECT T.FCUSTID, T.FNUMBER, TL.FNAME, TL.FSHORTNAME, T.FCOUNTRY
	                                            , T.FPROVINCIAL, TR.FPROVINCE, TR.FCITY
                                            FROM T_BD_CUSTOMER T
	                                            LEFT JOIN T_BD_CUSTOMER_L TL ON T.FCUSTID = TL.FCUSTID AND TL.FLOCALEID = {0}
	                                            LEFT JOIN T_BD_CUSTOMEREXT TR ON T.FCUSTID = TR.FCUSTID
	                                            LEFT JOIN T_UN_SYNCUNINTRECORD RC ON T.FCUSTID = RC.FDETAILSID
                                            WHERE T.FCREATEORGID = T.FUSEORGID
                                                AND T.FFORBIDSTATUS='A'
	                                            AND T.FMODIFYDATE > RC.FLASTSYNCTIME
	                                            AND RC.FTYPEID = {1}
	                                            AND RC.FUNINTORGID = {2}",
                                            context.UserLocale.LCID, type, unintOrgId);
            // The result carries FCUSTID, which SyncCustomer collects as the detail id to stamp
            // after a successful post.
            DynamicObjectCollection dyInfo = DBUtils.ExecuteDynamicObject(context, sql);
            return dyInfo;
        }

        /// <summary>
        /// 获取条码信息
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <returns></returns>
        public static DynamicObjectCollection GetBarcodeMainDatas(Context context, int unintOrgId)
        {
            // The start time is kept for the duration logged at the end of the method.
            var beginTime = DateTime.Now;
            BarCodeLog.Info("UnintApiServiceHelper GetBarcodeMainDatas", ResManager.LoadKDString("获取条码同步数据开始", "3d7b02ddef304af3",
                    "APP_ISVPAAC2016062210550", new object[0]));
            StringBuilder stb = new StringBuilder();
            DynamicObjectCollection dyInfo = null;
            // Two temporary table names are requested. The first holds the staged barcode list
            // built below. The second is created by the SELECT INTO that picks one packaging entry
            // per package barcode.
            string[] tbMain = DBServiceHelper.CreateTemporaryTableName(context, 2);
            // Staging columns are: FCODEID for the barcode id, FCODE for the barcode text, FOP for
            // the operation, FTYPEID for the type, and the material and lot. The material and lot
            // may later be overwritten from packaging entries.
            string sql = string.Format(@"CREATE TABLE {0}
                                                        (
	                                                        FCODEID INT NOT NULL DEFAULT(0),
	                                                        FCODE NVARCHAR(255) NOT NULL DEFAULT(' '),
	                                                        FOP INT NOT NULL DEFAULT(0),
	                                                        FTYPEID INT NOT NULL DEFAULT(0),
	                                                        FMATERIALID INT NOT NULL DEFAULT(0),
	                                                        FLOT NVARCHAR(255) NOT NULL DEFAULT(' ')
                                                        );", tbMain[0]);
            stb.Append(sql);
            // The FULL JOIN pairs barcode master rows with this organization's type-2 bookkeeping
            // records. FOP is 1 when no record exists and 2 when FMODIFYDATE is after
            // FLASTSYNCTIME, and unchanged rows are filtered out. The WHERE also tests columns of
            // v, so only rows that have a barcode master row pass. The inventory status must be
            // '1' or '2' and FRANDOMCODE must not be blank. FTYPEID becomes 2 when the barcode
            // rule type is PackageBarCode and 1 otherwise.
            string sql0 = string.Format(@"INSERT INTO {0}(FCODEID, FCODE, FOP, FTYPEID, FMATERIALID, FLOT)
                                                SELECT 
	                                                CASE WHEN v.FID IS NULL THEN t.FDETAILSID ELSE v.FID END,
	                                                CASE WHEN v.FID IS NULL THEN t.FDETAILSNO ELSE v.FBARCODE END,
	                                                CASE WHEN t.FID IS NULL THEN 1
		                                                WHEN v.FMODIFYDATE > t.FLASTSYNCTIME THEN 2 END,
	                                                CASE WHEN t2.FBARCODETYPE = 'PackageBarCode' THEN 2 ELSE 1 END,
	                                                CASE WHEN v.FID IS NULL THEN 0 ELSE v.FMATERIALID END,
	                                                ISNULL(v.FLOT_TEXT, '')
                                                FROM  T_BD_BARCODEMAIN v
                                                FULL JOIN (
	                                                SELECT FID, FDETAILSID, FDETAILSNO, FLASTSYNCTIME FROM T_UN_SYNCUNINTRECORD
	                                                WHERE FTYPEID = 2 AND FUNINTORGID = {1}) t
	                                                ON v.FID = t.FDETAILSID
                                                LEFT JOIN T_BD_BARCODERULE t2 ON(v.FBARCODERULE = t2.FID)
                                                WHERE(t.FID IS NULL OR v.FMODIFYDATE > t.FLASTSYNCTIME)
	                                                AND v.FBARCODEINVSTATUS IN ('1','2') AND v.FRANDOMCODE<>'' AND v.FRANDOMCODE<>' ';", 
                                                tbMain[0], unintOrgId);
            stb.Append(sql0);

            // For staged package barcodes (FTYPEID 2), this finds the packaging whose FPACKAGING
            // equals the barcode text and keeps its lowest FENTRYID. Example: a packaging with
            // entries 31, 32 and 35 yields 31. That entry supplies the material and lot.
            string sql1 = string.Format(@"SELECT v.FPACKAGING, MIN(u.FENTRYID) AS FENTRYID
                                        INTO {1} FROM {0} t
                                        INNER JOIN t_UN_Packaging v ON(t.FCODE = v.FPACKAGING)
                                        INNER JOIN t_UN_PackagingEntry u ON(v.FID = u.FID)
                                        WHERE t.FTYPEID = 2
                                        GROUP BY v.FPACKAGING;", tbMain[0], tbMain[1]);
            stb.Append(sql1);
            string sql2 = "";
            // The UPDATE...FROM form is SQL Server syntax, so it is built only for that database.
            // On other databases sql2 stays empty, and package barcodes keep the material and lot
            // taken from the barcode master.
            if (context.DatabaseType == DatabaseType.MS_SQL_Server)
            {
                sql2 = string.Format(@"/*dialect*/UPDATE t SET t.FMATERIALID = u.FITEMID, t.FLOT = u.FLOT_TEXT
                                                FROM {0} t
                                                INNER JOIN {1} t2 ON(t.FCODE = t2.FPACKAGING)
                                                INNER JOIN t_UN_PackagingEntry u ON(t2.FENTRYID = u.FENTRYID);", tbMain[0], tbMain[1]);
            }
            // The final read joins the staged rows back to the barcode master for the remaining
            // fields. It adds the material number, name and spec, the shelf life from
            // T_BD_MATERIALSTOCK, the creating organization's number, name, address and phone, the
            // customer, and the price rounded to 2 decimals. FCODEID is aliased to FID, which
            // SyncBarCodeMain records as the detail id.
            string sql3 = string.Format(@"SELECT t.FCODEID AS FID, t.FCODE AS FBARCODE, t.FOP, t.FTYPEID,t.FLOT,
	                                                    t.FMATERIALID, ISNULL(t1.FNUMBER, '') AS FMATNUMBER, ISNULL(t2.FNAME, '') AS FMATNAME, ISNULL(t2.FSPECIFICATION, '') AS FMATSPEC,
	                                                    v.FRANDOMCODE ,v.FAUXPROPID, v.FMANUFACTURER, v.FMADEIN,v.FPRODUCTIONDATE, v.FEXPIRATIONDATE, t3.FEXPPERIOD, v.FQTY,v.FFORBIDSTATUS,
                                                        o.FNUMBER AS FCOMPANYCODE, -- 公司编码
                                                        ol.FNAME AS FCOMPANYNAME, -- 公司名称
                                                        ol.FADDRESS AS FCOMPANYADDRESS, -- 公司地址
                                                        o.FTEL, -- 客服电话
                                                        Round(V.FPRICE,2) AS FUNITPRICE, -- 单价
                                                        v.FBILLCODE,  -- 单据编号
                                                        v.FBILLDATE, -- 单据日期
                                                        c.FNUMBER AS FCUSTNUMBER,  -- 客户编码
                                                        cl.FNAME AS FCUSTNAME  -- 客户名称
                                                    FROM {0} t
                                                    INNER JOIN T_BD_BARCODEMAIN v ON(t.FCODEID = v.FID)
                                                    LEFT JOIN T_BD_MATERIAL t1 ON(t.FMATERIALID = t1.FMATERIALID)
                                                    LEFT JOIN T_BD_MATERIAL_L t2 ON(t1.FMATERIALID = t2.FMATERIALID AND t2.FLOCALEID = {1})
                                                    LEFT JOIN T_BD_MATERIALSTOCK t3 ON(t1.FMATERIALID = t3.FMATERIALID)
                                                    LEFT JOIN T_ORG_Organizations o ON (v.FCREATEORGID = o.FORGID)
                                                    LEFT JOIN T_ORG_Organizations_L ol ON (o.FORGID = ol.FORGID AND ol.FLOCALEID = {1})
                                                    LEFT JOIN T_BD_CUSTOMER c ON v.FCUSTID = c.FCUSTID
                                                    LEFT JOIN T_BD_CUSTOMER_L cl ON (c.FCUSTID = cl.FCUSTID AND cl.FLOCALEID =  {1})
                                                    ;", tbMain[0], context.UserLocale.LCID);
            // Creating, filling, updating and reading the temporary tables run inside one required
            // transaction scope, so the statements share a single transaction.
            using (var transaction = new KDTransactionScope(TransactionScopeOption.Required))
            {
                try
                {
                    DBUtils.Execute(context, stb.ToString());
                    DBUtils.Execute(context, sql2);
                    dyInfo = DBUtils.ExecuteDynamicObject(context, sql3);
                    // The temporary table names are released on the success path here and again in
                    // the catch block, so both outcomes hand them back.
                    DBServiceHelper.DeleteTemporaryTableName(context, tbMain);                   
                    transaction.Complete();
                }
                catch (Exception ex)
                {
                    transaction.Dispose();
                    DBServiceHelper.DeleteTemporaryTableName(context, tbMain);
                    BarCodeLog.Error("GetBarcodeMainDatas", ex.Message, ex);
                    throw ex;
                }
            }
            var endTime = DateTime.Now;
            var duration = endTime-beginTime;
            // A null result is logged as zero barcodes rather than failing the log line.
            var dyDatasCount = dyInfo == null ? 0 : dyInfo.Count();

            BarCodeLog.Info("UnintApiServiceHelper GetBarcodeMainDatas", string.Format(ResManager.LoadKDString("获取{0}个条码同步数据结束,耗时：{1}", "375832de2ec84646",
                    "APP_ISVPAAC2016062210550", new object[0]), dyDatasCount, duration.ToString("g")));
            return dyInfo;            
        }

        /// <summary>
        /// 获取装箱信息
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <returns></returns>
        public static DynamicObjectCollection GetPackagingInfo(Context context, int unintOrgId)
        {
            // Builds one row per packaging entry (the LEFT JOIN to T_UN_PACKAGINGENTRY) for
            // packagings whose own barcode has inventory status '1' or '2' and a non-blank
            // FRANDOMCODE.
            DynamicObjectCollection dyInfo = null;
            int type = (int)SYNCTYPE.Packaging;
            // Same two-half UNION pattern as the customer query: packagings with no record of this
            // type for the organization, plus packagings modified after their recorded
            // FLASTSYNCTIME. The result is sorted by packaging FID.
            string sql = string.Format(@"SELECT T.FID, T.FPACKAGING, TE.FENTRYBARCODE, T.FMODIFYDATE
                                                FROM T_UN_PACKAGING T
	                                                LEFT JOIN T_UN_PACKAGINGENTRY TE ON T.FID = TE.FID
	                                                LEFT JOIN T_BD_BARCODEMAIN TM ON TM.FBARCODE = T.FPACKAGING
                                                WHERE TM.FBARCODEINVSTATUS IN ('1','2')
                                                    AND TM.FRANDOMCODE<>'' AND TM.FRANDOMCODE<>' '
	                                                AND T.FID NOT IN (
		                                                SELECT FDETAILSID
		                                                FROM T_UN_SYNCUNINTRECORD
		                                                WHERE FTYPEID = {0}
			                                                AND FUNINTORGID = {1}
	                                                )
                                                UNION
                                                SELECT T.FID, T.FPACKAGING, TE.FENTRYBARCODE, T.FMODIFYDATE
                                                FROM T_UN_PACKAGING T
	                                                LEFT JOIN T_UN_PACKAGINGENTRY TE ON T.FID = TE.FID
	                                                LEFT JOIN T_BD_BARCODEMAIN TM ON TM.FBARCODE = T.FPACKAGING
	                                                LEFT JOIN T_UN_SYNCUNINTRECORD RC ON T.FID = RC.FDETAILSID
                                                WHERE TM.FBARCODEINVSTATUS IN ('1','2')
                                                    AND TM.FRANDOMCODE<>'' AND TM.FRANDOMCODE<>' '
	                                                AND T.FMODIFYDATE > RC.FLASTSYNCTIME
	                                                AND RC.FTYPEID = {0}
	                                                AND RC.FUNINTORGID = {1}
                                                ORDER BY FID;", type, unintOrgId);
            dyInfo = DBUtils.ExecuteDynamicObject(context, sql);
            return dyInfo;
        }

        /// <summary>
        /// Returns the packaging entry rows that need work, each marked with an FOP that tells
        /// SyncDeletePackagings and SyncPackagings which rows belong to them.
        /// </summary>
        public static DynamicObjectCollection GetPackagingInfoNew(Context context, int unintOrgId)
        {
            var begin = DateTime.Now;
            BarCodeLog.Info("UnintApiServiceHelper GetPackagingInfoNew", ResManager.LoadKDString("获取装箱关系数据开始", "9c0b779fded8456e",
                    "APP_ISVPAAC2016062210550", new object[0]));
            DynamicObjectCollection dyInfo = null;
            int type = (int)SYNCTYPE.Packaging;
            // A holds the current qualifying packaging-entry rows, and T0 holds this
            // organization's packaging records. After the FULL JOIN, FOP is '-' when a record has
            // no qualifying packaging left, '+' when a packaging was never synced, and 'M' when it
            // was modified since FLASTSYNCTIME. Rows matching none of these are filtered out. A
            // '-' row has null A columns, so only T0's FDETAILSID and FDETAILSNO identify it.
            // Example: an unsynced packaging with 3 entries gives 3 '+' rows.
            string sql = string.Format(@"SELECT CASE 
		                                    WHEN A.FID IS NULL THEN '-'
		                                    WHEN T0.FID IS NULL THEN '+'
		                                    WHEN A.FMODIFYDATE > T0.FLASTSYNCTIME THEN 'M'
	                                    END AS FOP, T0.FDETAILSID, T0.FDETAILSNO, A.FID, A.FPACKAGING
	                                    , A.FENTRYBARCODE, A.FMODIFYDATE
                                    FROM (
	                                    SELECT T.FID, T.FPACKAGING, TE.FENTRYBARCODE, T.FMODIFYDATE
	                                    FROM T_UN_PACKAGING T
		                                    LEFT JOIN T_UN_PACKAGINGENTRY TE ON T.FID = TE.FID
		                                    LEFT JOIN T_BD_BARCODEMAIN TM ON TM.FBARCODE = T.FPACKAGING
	                                    WHERE TM.FBARCODEINVSTATUS IN ('1', '2')
		                                    AND TM.FRANDOMCODE <> ''
		                                    AND TM.FRANDOMCODE <> ' '
                                    ) A
	                                    FULL JOIN (
		                                    SELECT FID, FUNINTORGID, FTYPEID, FDETAILSID, FDETAILSNO
			                                    , FLASTSYNCTIME
		                                    FROM T_UN_SYNCUNINTRECORD
		                                    WHERE FTYPEID = {0}
			                                    AND FUNINTORGID = {1}
	                                    ) T0
	                                    ON A.FID = T0.FDETAILSID
                                    WHERE A.FID IS NULL
	                                    OR T0.FID IS NULL
	                                    OR A.FMODIFYDATE > T0.FLASTSYNCTIME
                                    ORDER BY A.FID;", type, unintOrgId);
            // Rows come back one per entry, so the logged count is entries, not packagings.
            dyInfo = DBUtils.ExecuteDynamicObject(context, sql);
            var endTime = DateTime.Now;
            var duration = endTime - begin;
            var dyCount = dyInfo == null ? 0 : dyInfo.Count();
            BarCodeLog.Info("UnintApiServiceHelper GetPackagingInfoNew", string.Format(ResManager.LoadKDString("获取{0}个装箱关系明细数据结束,耗时：{1}", "fda65ad3bba14f75",
                    "APP_ISVPAAC2016062210550", new object[0]), dyCount, duration.ToString("g")));
            return dyInfo;
        }

        /// <summary>
        /// 获取出货记录
        /// 需要判断包装物料是否同步
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <returns></returns>
        public static DynamicObjectCollection GetDeliverScanRecords(Context context, int unintOrgId)
        {
            var begin = DateTime.Now;
            BarCodeLog.Info("UnintApiServiceHelper GetDeliverScanRecords", ResManager.LoadKDString("获取出库扫描记录数据开始", "c25e4f9eee104b9a",
                    "APP_ISVPAAC2016062210550", new object[0]));
            StringBuilder stb = new StringBuilder();
            DynamicObjectCollection dyInfo = null;
            // One temporary table stages the scan heads that need sending.
            string[] tbMain = DBServiceHelper.CreateTemporaryTableName(context, 1);
            // FID is the scan head id, and FBILLID and FBILLNO identify the source bill. FOP is 1
            // for new and 2 for modified, FCUSTID is filled only by the SQL Server updates, and
            // FBILLTYPE is 1 for sales outbound and 2 for sales return.
            string sql = string.Format(@"CREATE TABLE {0}
                                                    (
	                                                    FID INT NOT NULL DEFAULT(0),
	                                                    FBILLID INT NOT NULL DEFAULT(0),
	                                                    FBILLNO NVARCHAR(255) NOT NULL DEFAULT(''),
	                                                    FOP INT NOT NULL DEFAULT(0),
	                                                    FCUSTID INT NOT NULL DEFAULT(0),
	                                                    FBILLTYPE int NOT NULL DEFAULT(0)
                                                    );", tbMain[0]);
            stb.Append(sql);
            // Same FULL JOIN pattern against this organization's type-4 records, limited to scan
            // heads whose FBILLFORMID is SAL_OUTSTOCK or SAL_RETURNSTOCK. FBILLNUMBER is staged as
            // FBILLID, defaulting to 0, and the updates below match it against the bill tables'
            // FID. FBILLNO starts from the scan head's FBILLNUM.
            string sql0 = string.Format(@"INSERT INTO {0}(FID,FBILLID,FBILLNO,FOP,FBILLTYPE)
                                                SELECT 
	                                                CASE WHEN v.FID IS NULL THEN t.FDETAILSID ELSE v.FID END,
	                                                ISNULL(v.FBILLNUMBER,0),
	                                                CASE WHEN v.FID IS NULL THEN t.FDETAILSNO ELSE v.FBILLNUM END,
	                                                CASE WHEN t.FID IS NULL THEN 1
		                                                WHEN v.FMODIFYDATE > t.FLASTSYNCTIME THEN 2 END,
	                                                CASE WHEN v.FBILLFORMID = 'SAL_OUTSTOCK' THEN 1
		                                                 WHEN v.FBILLFORMID='SAL_RETURNSTOCK' THEN 2 END
                                                FROM  T_UN_SCANRSHEAD v
                                                FULL JOIN (
	                                                SELECT FID, FDETAILSID, FDETAILSNO, FLASTSYNCTIME FROM T_UN_SYNCUNINTRECORD
	                                                WHERE FTYPEID = 4 AND FUNINTORGID = {1}) t
	                                                ON v.FID = t.FDETAILSID
                                                WHERE(t.FID IS NULL OR v.FMODIFYDATE > t.FLASTSYNCTIME)
	                                                AND v.FBILLFORMID IN ('SAL_OUTSTOCK','SAL_RETURNSTOCK');", tbMain[0], unintOrgId);
            stb.Append(sql0);

            StringBuilder stb1 = new StringBuilder();
            string sql2, sql3;
            // Both updates use SQL Server UPDATE...FROM syntax. On other databases stb1 stays
            // empty, FCUSTID keeps its default of 0, and FBILLNO keeps the scan head's value.
            if (context.DatabaseType == DatabaseType.MS_SQL_Server)
            {
                // For outbound bills, the customer comes from FCUSTOMERID and the bill number is
                // replaced by the outbound bill's FBILLNO.
                sql2 = string.Format(@"/*dialect*/UPDATE t SET t.FCUSTID = v.FCUSTOMERID,t.FBILLNO=v.FBILLNO
                                                FROM {0} t
                                                INNER JOIN T_SAL_OUTSTOCK v  ON(t.FBILLID = v.FID)
                                                WHERE t.FBILLTYPE=1;", tbMain[0]);

                // For return bills, the customer comes from FRETCUSTID instead.
                sql3 = string.Format(@"/*dialect*/UPDATE t SET t.FCUSTID = v.FRETCUSTID,t.FBILLNO=v.FBILLNO
                                                FROM {0} t
                                                INNER JOIN T_SAL_RETURNSTOCK v  ON(t.FBILLID = v.FID)
                                                WHERE t.FBILLTYPE=2;", tbMain[0]);
                stb1.Append(sql2);
                stb1.Append(sql3);
            }

            // This is one row per staged scan head, carrying the customer number, package barcode,
            // barcode, form id and business date. The ordering by FBIZDATE and then FBILLID sets
            // the order in which SyncDeliverScanRecord groups and pages the rows.
            string sql4 = string.Format(@"SELECT t.FID, t.FBILLID, t.FOP, t.FBILLNO,t.FCUSTID,c.FNUMBER AS FCUSTOMERNUM,v.FPACKAGEBARCODE,v.FBARCODE,v.FBILLFORMID,v.FBIZDATE
                                                    FROM {0} t
                                                    INNER JOIN T_UN_SCANRSHEAD v ON(t.FID = v.FID)
                                                    LEFT JOIN T_BD_CUSTOMER C ON (C.FCUSTID =t.FCUSTID)
                                                    LEFT JOIN T_BD_BARCODEMAIN M ON (M.FBARCODE=V.FBARCODE AND M.FRANDOMCODE<>' ' AND  M.FRANDOMCODE<>'')
                                                    ORDER BY v.FBIZDATE, t.FBILLID;", tbMain[0]);

            // Same transaction handling as GetBarcodeMainDatas: the temporary table names are
            // released whether the batch succeeds or fails, and the error is logged and rethrown.
            using (var transaction = new KDTransactionScope(TransactionScopeOption.Required))
            {
                try
                {
                    DBUtils.Execute(context, stb.ToString());
                    DBUtils.Execute(context, stb1.ToString());
                    dyInfo = DBUtils.ExecuteDynamicObject(context, sql4);
                    DBServiceHelper.DeleteTemporaryTableName(context, tbMain);
                    transaction.Complete();
                }
                catch (Exception ex)
                {
                    transaction.Dispose();
                    DBServiceHelper.DeleteTemporaryTableName(context, tbMain);
                    BarCodeLog.Error("GetDeliverScanRecords", ex.Message, ex);
                    throw ex;
                }
            }
            var end = DateTime.Now;
            var duration = end - begin;
            var dycount = dyInfo == null ? 0 : dyInfo.Count();
            BarCodeLog.Info("UnintApiServiceHelper GetDeliverScanRecords", string.Format(ResManager.LoadKDString("获取{0}个出库扫描记录数据结束,耗时：{1}", "fdbaddd8979a4f62",
                    "APP_ISVPAAC2016062210550", new object[0]), dycount, duration.ToString("g")));
            return dyInfo;
        }

        /// <summary>
        /// 获取退货扫描码
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <returns></returns>
        public static DynamicObjectCollection GetReturnScanCode(Context context, int unintOrgId)
        {
            // Type 5 is written as a literal here, and SyncReturnScanRecord stamps records under
            // the same literal 5, so the two must stay equal.
            int type = 5;
            // Two halves combined with UNION select sales-return scan heads: those never recorded
            // for this organization under type 5, and those modified after their recorded
            // FLASTSYNCTIME.
            string sql = string.Format(@"SELECT S.FID, S.FPACKAGEBARCODE, S.FBARCODE
                                            FROM T_UN_SCANRSHEAD S
                                            WHERE S.FBILLFORMID = 'SAL_RETURNSTOCK'
	                                            AND S.FID NOT IN (
		                                            SELECT FDETAILSID
		                                            FROM T_UN_SYNCUNINTRECORD
		                                            WHERE FTYPEID = {0}
			                                            AND FUNINTORGID = {1}
	                                            )
                                            UNION
                                            SELECT S.FID, S.FPACKAGEBARCODE, S.FBARCODE
                                            FROM T_UN_SCANRSHEAD S
	                                            LEFT JOIN T_UN_SYNCUNINTRECORD RC ON RC.FDETAILSID = S.FID
                                            WHERE S.FBILLFORMID = 'SAL_RETURNSTOCK'
	                                            AND S.FMODIFYDATE>RC.FLASTSYNCTIME
	                                            AND RC.FTYPEID = {0}
	                                            AND RC.FUNINTORGID = {1};",
                                                                type, unintOrgId);
            DynamicObjectCollection dyInfo = DBUtils.ExecuteDynamicObject(context, sql);
            return dyInfo;
        }

        /// <summary>
        /// 同步客户档案
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <param name="antiConfigDy"></param>
        /// <param name="syncDatas"></param>
        /// <param name="pageSize"></param>
        public static void SyncCustomer(Context context, long unintOrgId, DynamicObject antiConfigDy, DynamicObjectCollection syncDatas, int pageSize)
        {
            try
            {
                // Page count is a ceiling division. Example: 250 rows with pageSize 100 gives
                // 250/100 = 2 plus 1 for the remainder of 50, so 3 pages skipping 0, 100 and 200
                // rows. A null collection makes Count throw, which the catch logs and rethrows.
                var allcount = syncDatas.Count();
                int page = (int)syncDatas.Count() / pageSize;
                if (allcount % pageSize > 0)
                {
                    page++;
                }
                for (int i = 1; i <= page; i++)
                {
                    var pageData = syncDatas.Skip((i - 1) * pageSize).Take(pageSize);
                    if (pageData != null && pageData.Count() > 0)
                    {
                        List<int> syncIds = new List<int>();
                        JObject jOb = new JObject();
                        JArray jarr = new JArray();
                        // Row numbers restart at 1 for each page and are sent with every item.
                        int row = 1;
                        foreach (DynamicObject d in pageData)
                        {
                            JObject job = new JObject();
                            job.Add(new JProperty("row", row));
                            job.Add(new JProperty("parent_number", string.Empty));
                            job.Add(new JProperty("number", Convert.ToString(d["FNUMBER"])));
                            job.Add(new JProperty("name", Convert.ToString(d["FNAME"])));
                            job.Add(new JProperty("simple_name", Convert.ToString(d["FSHORTNAME"])));
                            // Each region value is passed to CommonService.GetAssistantDataName to
                            // get a display name. A blank value is sent as an empty string without
                            // any lookup.
                            string country = ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(d["FCOUNTRY"])) ? ""
                                : CommonService.GetAssistantDataName(context, Convert.ToString(d["FCOUNTRY"]));
                            string province = ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(d["FPROVINCE"])) ? ""
                                : CommonService.GetAssistantDataName(context, Convert.ToString(d["FPROVINCE"]));
                            string city = ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(d["FCITY"])) ? ""
                                : CommonService.GetAssistantDataName(context, Convert.ToString(d["FCITY"]));
                            job.Add(new JProperty("country", country));
                            job.Add(new JProperty("province", province));
                            job.Add(new JProperty("city", city));
                            job.Add(new JProperty("remark", string.Empty));
                            jarr.Add(job);
                            // syncIds follows the JSON rows in the same order and collects FCUSTID
                            // for the bookkeeping update.
                            syncIds.Add(Convert.ToInt32(d["FCUSTID"]));
                            row++;
                        }
                        jOb.Add(new JProperty("data", jarr));
                        string jsonStr = JsonConvert.SerializeObject(jOb);
                        string org = Convert.ToString(antiConfigDy["FUNINTORG"]);
                        string destUrl = Convert.ToString(antiConfigDy["FURL"]);
                        // The token is fetched for every page, and antiConfigDy is passed by ref,
                        // so the call may replace the caller's configuration object.
                        string token = CommonService.GetToken(context, ref antiConfigDy);
                        string reqUrl = $"{destUrl}/open/brc/distributor?action=import&token={token}&org={org}";
                        var result = HttpUtility.PostData(reqUrl,jsonStr);
                        JObject resultOb = new JObject();
                        // A response that is not valid JSON makes DeserializeObject throw into the
                        // catch. Only code "200" counts as success, and then every customer on the
                        // page is stamped. Any other code leaves the page unstamped so it is
                        // selected again next run, and the response and payload are logged.
                        resultOb = JsonConvert.DeserializeObject<JObject>(result);
                        string code = "";
                        if (resultOb != null)
                        {
                            code = Convert.ToString(resultOb["code"]);
                        }
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(code) && code.Equals("200"))
                        {
                            RefreshSyncRecord(context, unintOrgId, (int)SYNCTYPE.Customer, syncIds);
                        }
                        else
                        {
                            BarCodeLog.Info("UN_ConnectUnint", "UnintApiServiceHelper SyncCustomers result=" + result + " jsonStr=" + jsonStr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BarCodeLog.Error("UN_ConnectUnint", "UnintApiServiceHelper SyncCustomers err=" + ex.Message + ex.StackTrace, ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 同步条码信息
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <param name="antiConfigDy"></param>
        /// <param name="syncDatas"></param>
        /// <param name="pageSize"></param>
        public static void SyncBarCodeMain(Context context, long unintOrgId, DynamicObject antiConfigDy, DynamicObjectCollection syncDatas, int pageSize)
        {
            try
            {
                // Same ceiling-division paging as SyncCustomer, applied to barcode rows.
                var allcount = syncDatas.Count();
                int page = syncDatas.Count() / pageSize;
                if (allcount % pageSize > 0)
                {
                    page++;
                }
                for (int i = 1; i <= page; i++)
                {
                    var pageData = syncDatas.Skip((i - 1) * pageSize).Take(pageSize);
                    if (pageData != null && pageData.Count() > 0)
                    {
                        List<int> syncIds = new List<int>();
                        // syncBarcodes runs in parallel with syncIds. RefreshSyncRecord stores it
                        // as FDETAILSNO for new records, so both lists must always be changed
                        // together.
                        List<string> syncBarcodes = new List<string>();
                        JObject jOb = new JObject();
                        JArray jarr = new JArray();
                        int row = 1;
                        foreach (DynamicObject d in pageData)
                        {
                            JObject job = new JObject();
                            job.Add(new JProperty("row", row));
                            job.Add(new JProperty("produce_code", Convert.ToString(d["FBARCODE"])));
                            job.Add(new JProperty("security_code", Convert.ToString(d["FRANDOMCODE"])));
                            // type is the FTYPEID staged by GetBarcodeMainDatas: 2 for package
                            // barcodes, 1 otherwise.
                            job.Add(new JProperty("type", Convert.ToInt32(d["FTYPEID"])));
                            //状态(布尔值)
                            bool status = Convert.ToString(d["FFORBIDSTATUS"]).Equals("B") ? false : true;
                            job.Add(new JProperty("status", status));
                            job.Add(new JProperty("produce_number", Convert.ToString(d["FMATNUMBER"])));
                            job.Add(new JProperty("produce_name", Convert.ToString(d["FMATNAME"])));
                            job.Add(new JProperty("produce_spec", Convert.ToString(d["FMATSPEC"])));
                            // An empty auxiliary property id becomes 0. Only positive ids are
                            // resolved to a name through CommonService, and other ids are sent as
                            // an empty string.
                            long auxpropId = ObjectUtils.IsNullOrEmptyOrWhiteSpace(d["FAUXPROPID"]) ? 0 : Convert.ToInt64(d["FAUXPROPID"]);
                            string auxprop = "";
                            if (auxpropId > 0)
                            {
                                CommonService commonService = new CommonService();
                                auxprop = commonService.GetAuxpropName(context, auxpropId);
                            }
                            job.Add(new JProperty("auxprop", auxprop));
                            job.Add(new JProperty("lot", Convert.ToString(d["FLOT"])));
                            // A missing date, or one whose text equals the DateTime.MinValue form
                            // "0001-01-01 00:00:00", is sent as an empty string. That comparison
                            // matches only when the current culture formats dates in that pattern.
                            // The same rule applies to the expiry date and bill date below.
                            string producedate = (ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(d["FPRODUCTIONDATE"]))
                                                  || Convert.ToString(d["FPRODUCTIONDATE"]).Equals("0001-01-01 00:00:00")) ? "" : Convert.ToString(d["FPRODUCTIONDATE"]);
                            job.Add(new JProperty("produce_date", producedate));
                            string expdate = (ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(d["FEXPIRATIONDATE"]))
                                              || Convert.ToString(d["FEXPIRATIONDATE"]).Equals("0001-01-01 00:00:00")) ? "" : Convert.ToString(d["FEXPIRATIONDATE"]);
                            job.Add(new JProperty("expire_date", expdate));
                            job.Add(new JProperty("expire_day", Convert.ToString(d["FEXPPERIOD"])));
                            job.Add(new JProperty("quantity", Convert.ToDecimal(d["FQTY"])));
                            job.Add(new JProperty("manufacturer", Convert.ToString(d["FMANUFACTURER"])));
                            job.Add(new JProperty("produce_address", Convert.ToString(d["FMADEIN"])));
                            job.Add(new JProperty("company_code", Convert.ToString(d["FCOMPANYCODE"])));
                            job.Add(new JProperty("company_name", Convert.ToString(d["FCOMPANYNAME"])));
                            job.Add(new JProperty("company_address", Convert.ToString(d["FCOMPANYADDRESS"])));
                            job.Add(new JProperty("tel", Convert.ToString(d["FTEL"])));
                            job.Add(new JProperty("unitprice", Convert.ToDecimal(d["FUNITPRICE"])));
                            job.Add(new JProperty("billno", Convert.ToString(d["FBILLCODE"])));
                            string billdate = (ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(d["FBILLDATE"]))
                                              || Convert.ToString(d["FBILLDATE"]).Equals("0001-01-01 00:00:00")) ? "" : Convert.ToString(d["FBILLDATE"]);
                            job.Add(new JProperty("billdate", billdate));
                            job.Add(new JProperty("customer_code", Convert.ToString(d["FCUSTNUMBER"])));
                            job.Add(new JProperty("customer_name", Convert.ToString(d["FCUSTNAME"])));
                            jarr.Add(job);
                            syncIds.Add(Convert.ToInt32(d["FID"]));
                            syncBarcodes.Add(Convert.ToString(d["FBARCODE"]));
                            row++;
                        }
                        jOb.Add(new JProperty("data", jarr));
                        string jsonStr = JsonConvert.SerializeObject(jOb);
                        string org = Convert.ToString(antiConfigDy["FUNINTORG"]);
                        string destUrl = Convert.ToString(antiConfigDy["FURL"]);
                        string token = CommonService.GetToken(context, ref antiConfigDy);
                        // Same endpoint family as the packaging sync, but with action=import for
                        // barcode rows.
                        string reqUrl = $"{destUrl}/open/brc/barcode?action=import&token={token}&org={org}";
                        var result = HttpUtility.PostData(reqUrl, jsonStr);
                        JObject resultOb = new JObject();
                        resultOb = JsonConvert.DeserializeObject<JObject>(result);
                        string code = "";
                        if (resultOb != null)
                        {
                            code = Convert.ToString(resultOb["code"]);
                        }
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(code) && code.Equals("200"))
                        {
                            RefreshSyncRecord(context, unintOrgId, (int)SYNCTYPE.Barcode, syncIds, syncBarcodes);
                        }
                        else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(code) && code.Equals("201"))
                        {
                            JObject dataOb = new JObject();
                            dataOb = (resultOb["data"] as JObject);
                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dataOb))
                            {
                                JArray infoArray = new JArray();
                                infoArray = (dataOb["info"] as JArray);
                                List<int> failIndexes = new List<int>();
                                foreach (JObject oa in infoArray)
                                {
                                    if (oa != null)
                                    {
                                        // The result token is read as text and parsed, so "True"
                                        // or "true" work. Any other text throws FormatException
                                        // into the outer catch.
                                        bool isSyncSuccess = Convert.ToBoolean(Convert.ToString(oa["result"]));
                                        if (!isSyncSuccess)
                                        {
                                            int index = Convert.ToInt32(Convert.ToString(oa["row"]));
                                            failIndexes.Add(index - 1);
                                        }
                                    }
                                }
                                foreach (int failIndex in failIndexes.Distinct().OrderByDescending(p => p))
                                {
                                    syncIds.RemoveAt(failIndex);
                                    syncBarcodes.RemoveAt(failIndex);
                                }
                            }
                            // Stamping is skipped when every row on the page failed.
                            if (syncIds != null && syncIds.Count()>0)
                            {
                                RefreshSyncRecord(context, unintOrgId, (int)SYNCTYPE.Barcode, syncIds, syncBarcodes);
                            }
                            // For "201", the response is logged even after the successful rows are
                            // stamped, so the failed rows can be traced.
                            BarCodeLog.Info("UN_ConnectUnint", "UnintApiServiceHelper SyncBarCodeMain result=" + result + " jsonStr=" + jsonStr);
                        }
                        else
                        {
                            BarCodeLog.Info("UN_ConnectUnint", "UnintApiServiceHelper SyncBarCodeMain result=" + result + " jsonStr=" + jsonStr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is written both to UNWLogger through Print and to BarCodeLog.
                Print(context, $"SYNC ERROR：exception = {ex.Message}, stack = {ex.StackTrace}");

                BarCodeLog.Error("UN_ConnectUnint", "UnintApiServiceHelper SyncBarCodeMain err=" + ex.Message + ex.StackTrace, ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sends a line to UNWLogger under the "SYNC" category for the given context.
        /// </summary>
        private static void Print(Context context, string ms)
        {
            UNWLogger.Info(context, "SYNC", ms);
        }

        /// <summary>
        /// 同步装箱信息
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <param name="antiConfigDy"></param>
        /// <param name="syncDatas"></param>
        /// <param name="pageSize"></param>
        public static void SyncPackagings(Context context, long unintOrgId, DynamicObject antiConfigDy, DynamicObjectCollection syncDatas, int pageSize)
        {
            try
            {
                // This keeps every row whose FOP is not '-', meaning both new ('+') and modified
                // ('M') packagings. The '-' rows belong to SyncDeletePackagings.
                var packWaitSync = syncDatas.Where(p => !Convert.ToString(p["FOP"]).Equals("-")).ToArray();
                if (packWaitSync != null && packWaitSync.Count() > 0)
                {
                    // Grouping by FPACKAGING makes paging count packagings rather than entry rows.
                    // With the page size of 5 from SyncDatas, a request holds at most 5 packagings
                    // with all their entries.
                    var groupPackWaitSync = packWaitSync.GroupBy(p => p["FPACKAGING"]).Select(p => p);
                    if (groupPackWaitSync != null && groupPackWaitSync.Count() > 0)
                    {
                        int allcount = groupPackWaitSync.Count();
                        int page = groupPackWaitSync.Count() / pageSize;
                        if (allcount % pageSize > 0)
                        {
                            page++;
                        }
                        for (int i = 1; i <= page; i++)
                        {
                            var pageData = groupPackWaitSync.Skip((i - 1) * pageSize).Take(pageSize);
                            // The page's groups are flattened into one list. Union also drops
                            // items that the default equality comparer treats as equal.
                            List<DynamicObject> payloadPageData = new List<DynamicObject>();
                            foreach (var p in pageData)
                            {
                                List<DynamicObject> uniqueList = p.ToList();
                                payloadPageData = payloadPageData.Union(uniqueList).ToList();
                            }
                            
                            List<string> packcodes = payloadPageData.Select(p => Convert.ToString(p["FPACKAGING"])).Distinct().ToList();
                            List<int> syncIds = new List<int>();
                            List<string> packCodeIdents = new List<string>();
                            JObject jOb = new JObject();
                            JArray jarr = new JArray();
                            int row = 1;
                            // Each packaging gets a '-' row with an empty barcode, then one '+'
                            // row per entry barcode, so its relation is replaced as a whole.
                            // Example: packaging P with entries A and B gives row 1 ('-', P), row
                            // 2 ('+', P, A), row 3 ('+', P, B), and the next packaging starts at
                            // row 4.
                            foreach(string packcode in packcodes)
                            {
                                var outNodes = payloadPageData.Where(p => Convert.ToString(p["FPACKAGING"]).Equals(packcode)).ToArray();
                                JObject outJob = new JObject();
                                outJob.Add(new JProperty("row", row));
                                outJob.Add(new JProperty("operation", "-"));
                                outJob.Add(new JProperty("packcode", packcode));
                                outJob.Add(new JProperty("barcode",""));
                                jarr.Add(outJob);
                                // One record per packaging: the FID of its first row, which is the
                                // packaging's id, paired with its packcode in packCodeIdents.
                                syncIds.Add(Convert.ToInt32(Convert.ToString(outNodes[0]["FID"])));
                                packCodeIdents.Add(packcode);
                                row++;
                                foreach (DynamicObject d in outNodes)
                                {
                                    JObject job = new JObject();
                                    job.Add(new JProperty("row", row));
                                    job.Add(new JProperty("operation", "+"));
                                    job.Add(new JProperty("packcode", Convert.ToString(d["FPACKAGING"])));
                                    job.Add(new JProperty("barcode", Convert.ToString(d["FENTRYBARCODE"])));
                                    jarr.Add(job);
                                    row++;
                                }
                            }
                            jOb.Add(new JProperty("data", jarr));
                            string jsonStr = JsonConvert.SerializeObject(jOb);
                            string org = Convert.ToString(antiConfigDy["FUNINTORG"]);
                            string token = CommonService.GetToken(context, ref antiConfigDy);
                            string destUrl = Convert.ToString(antiConfigDy["FURL"]);
                            // Additions and deletions both post to action=import_relation, and the
                            // operation field in each row tells them apart.
                            string reqUrl = $"{destUrl}/open/brc/barcode?action=import_relation&token={token}&org={org}";
                            var result = HttpUtility.PostData(reqUrl, jsonStr);
                            JObject resultOb = new JObject();
                            resultOb = JsonConvert.DeserializeObject<JObject>(result);
                            string code = "";
                            if (resultOb != null)
                            {
                                code = Convert.ToString(resultOb["code"]);
                            }
                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(code) && code.Equals("200"))
                            {
                                RefreshSyncRecord(context, unintOrgId, (int)SYNCTYPE.Packaging, syncIds, packCodeIdents);
                            }
                            else if(!ObjectUtils.IsNullOrEmptyOrWhiteSpace(code) && code.Equals("201"))
                            {
                                JObject dataOb = new JObject();
                                dataOb = (resultOb["data"] as JObject);
                                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dataOb) && code.Equals("201"))
                                {
                                    JArray infoArray = new JArray();
                                    infoArray = (dataOb["info"] as JArray);
                                    HashSet<string> failPackCode = new HashSet<string>();
                                    foreach (JObject oa in infoArray)
                                    {
                                        if (oa != null)
                                        {
                                            bool isSyncSuccess = Convert.ToBoolean(Convert.ToString(oa["result"]));
                                            string isSyncFailReason = Convert.ToString(oa["data"]);//失败原因
                                            if (!isSyncSuccess)//失败
                                            {
                                                int rowIndex = Convert.ToInt32(Convert.ToString(oa["row"]));
                                                JObject jo = (JToken.FromObject(jarr)).FirstOrDefault(p => Convert.ToInt32(Convert.ToString(p["row"])).Equals(rowIndex)) as JObject;
                                                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(jo))
                                                {
                                                    string pn = Convert.ToString(jo["packcode"]);
                                                    failPackCode.Add(pn);
                                                }
                                            }
                                        }
                                    }
                                    foreach (string fpn in failPackCode)
                                    {
                                        // packcodes were made distinct, so each code appears once
                                        // in packCodeIdents and at most one index matches a failed
                                        // code. The comparison ignores case.
                                        for (int k = 0; k < packCodeIdents.Count(); k++)
                                        {
                                            if(Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(Convert.ToString(packCodeIdents[k]), fpn)){
                                                syncIds.RemoveAt(k);
                                                packCodeIdents.RemoveAt(k);
                                            }
                                        }
                                    }
                                }                                
                                // Whatever remains after the failed packagings are removed is
                                // stamped with its packcode as FDETAILSNO.
                                if (syncIds != null && syncIds.Count() > 0)
                                {
                                    RefreshSyncRecord(context, unintOrgId, (int)SYNCTYPE.Packaging, syncIds, packCodeIdents);
                                }
                            }else
                            {
                                BarCodeLog.Info("UN_ConnectUnint", "UnintApiServiceHelper SyncPackagings result=" + result + " jsonStr=" + jsonStr);
                            }
                          
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BarCodeLog.Error("UN_ConnectUnint", "UnintApiServiceHelper SyncPackagings err=" + ex.Message + ex.StackTrace, ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 同步删除装箱信息
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <param name="antiConfigDy"></param>
        /// <param name="syncDatas"></param>
        /// <param name="pageSize"></param>
        public static void SyncDeletePackagings(Context context, long unintOrgId, DynamicObject antiConfigDy, DynamicObjectCollection syncDatas, int pageSize)
        {
            // This method has no catch of its own, so exceptions reach SyncDatas' handler
            // directly.
            var packWaitDel = syncDatas.Where(p => Convert.ToString(p["FOP"]).Equals("-")).ToArray();
            if (packWaitDel != null && packWaitDel.Count() > 0)
            {
                // Rows marked '-' have null packaging columns, so the packcode recorded at the
                // last sync (FDETAILSNO) is used as the grouping key. Paging then counts
                // packagings.
                var groupPackWaitDel = packWaitDel.GroupBy(p => p["FDETAILSNO"]).Select(p => p);
                if (groupPackWaitDel != null && groupPackWaitDel.Count() > 0)
                {
                    int allcount = groupPackWaitDel.Count();
                    int page = groupPackWaitDel.Count() / pageSize;
                    if (allcount % pageSize > 0)
                    {
                        page++;
                    }
                    for (int i = 1; i <= page; i++)
                    {
                        var pageData = groupPackWaitDel.Skip((i - 1) * pageSize).Take(pageSize);
                        List<DynamicObject> payloadPageData = new List<DynamicObject>();
                        JArray jarr = new JArray();
                        List<int> syncIds = new List<int>();
                        int row = 1;
                        // Each packaging gets one '-' row with an empty barcode. syncIds takes the
                        // FDETAILSID shared by the group's rows.
                        foreach (var p in pageData)
                        {
                            string packCode = Convert.ToString(p.Key);
                            payloadPageData = p.ToList();
                            JObject outJob = new JObject();
                            outJob.Add(new JProperty("row", row));
                            outJob.Add(new JProperty("operation", "-"));
                            outJob.Add(new JProperty("packcode", packCode));
                            outJob.Add(new JProperty("barcode", ""));
                            jarr.Add(outJob);
                            syncIds.Add(Convert.ToInt32(Convert.ToString(payloadPageData[0]["FDETAILSID"])));
                            row++;
                        }
                        JObject jOb = new JObject();              
                        jOb.Add(new JProperty("data", jarr));
                        string jsonStr = JsonConvert.SerializeObject(jOb);
                        string org = Convert.ToString(antiConfigDy["FUNINTORG"]);
                        string token = CommonService.GetToken(context, ref antiConfigDy);
                        string destUrl = Convert.ToString(antiConfigDy["FURL"]);
                        string reqUrl = $"{destUrl}/open/brc/barcode?action=import_relation&token={token}&org={org}";
                        var result = HttpUtility.PostData(reqUrl, jsonStr);
                        JObject resultOb = new JObject();
                        resultOb = JsonConvert.DeserializeObject<JObject>(result);
                        string code = "";
                        if (resultOb != null)
                        {
                            code = Convert.ToString(resultOb["code"]);
                        }
                        // Only "200" deletes the bookkeeping records, so a packaging later
                        // recreated with the same id is treated as new. Any other code, including
                        // "201", deletes nothing, and the removal is sent again on the next run.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(code) && code.Equals("200"))
                        {
                            DeleteSyncRecord(context, unintOrgId, (int)SYNCTYPE.Packaging, syncIds);
                        }
                        else
                        {
                            BarCodeLog.Info("UN_ConnectUnint", "UnintApiServiceHelper SyncDeletePackagings result=" + result + " jsonStr=" + jsonStr);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// 同步出库扫描记录
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <param name="antiConfigDy"></param>
        /// <param name="syncDatas"></param>
        /// <param name="pageSize"></param>
        public static void SyncDeliverScanRecord(Context context, long unintOrgId, DynamicObject antiConfigDy, DynamicObjectCollection syncDatas, int pageSize)
        {
            try
            {
                    // Grouping by FBILLID makes each page hold whole source bills. With a page
                    // size of 1 from SyncDatas, one request carries the scan heads of one bill id.
                    var groupwaitSync = syncDatas.GroupBy(p => p["FBILLID"]).Select(p => p);
                    if (groupwaitSync != null && groupwaitSync.Count() > 0)
                    {
                        int allcount = groupwaitSync.Count();
                        int page = groupwaitSync.Count() / pageSize;
                        if (allcount % pageSize > 0)
                        {
                            page++;
                        }
                        for (int i = 1; i <= page; i++)
                        {
                            var pageData = groupwaitSync.Skip((i - 1) * pageSize).Take(pageSize);
                            List<DynamicObject> payloadPageData = new List<DynamicObject>();
                            foreach (var p in pageData)
                            {
                                List<DynamicObject> uniqueList = p.ToList();
                                payloadPageData = payloadPageData.Union(uniqueList).ToList();
                            }
                            if (payloadPageData != null && payloadPageData.Count() > 0)
                            {
                                // Inside the page, rows are regrouped by FBILLNO. Each bill number
                                // becomes one JSON row whose detail array holds a packcode and
                                // barcode pair per scan head.
                                var groupPayData = payloadPageData.GroupBy(p => p["FBILLNO"]).Select(p => p);
                                List<int> syncIds = new List<int>();
                                List<int> returnSyncIds = new List<int>();
                                List<string> syncNos = new List<string>();
                                List<string> returnSyncNos = new List<string>();
                                JObject jOb = new JObject();
                                JArray jarr = new JArray();
                                int row = 1;
                                foreach (var p in groupPayData)
                                {
                                string billno = Convert.ToString(p.Key);
                                var dyAry = p.ToArray();
                                // The date and customer of the JSON row come from the first scan
                                // head of the group.
                                string date = ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(dyAry[0]["FBIZDATE"]))
                                              || Convert.ToString(dyAry[0]["FBIZDATE"]).Equals("0001-01-01 00:00:00") ? "" : Convert.ToString(dyAry[0]["FBIZDATE"]);
                                string customerNum = Convert.ToString(dyAry[0]["FCUSTOMERNUM"]);
                                JObject job = new JObject();
                                job.Add(new JProperty("row", row));
                                job.Add(new JProperty("number", billno));
                                job.Add(new JProperty("date", date));
                                // The direction follows the form id. A return puts the customer in
                                // from, an outbound puts it in to, and the other field is left
                                // empty.
                                string from = Convert.ToString(dyAry[0]["FBILLFORMID"]).Equals("SAL_RETURNSTOCK") ? customerNum : "";
                                string to = Convert.ToString(dyAry[0]["FBILLFORMID"]).Equals("SAL_OUTSTOCK") ? customerNum : "";
                                job.Add(new JProperty("from", from));
                                job.Add(new JProperty("to", to));
                                job.Add(new JProperty("remark", ResManager.LoadKDString("系统同步", "39d8a207647846aa",
                                    "APP_ISVPAAC2016062210550", new object[0])));
                                JArray jarr1 = new JArray();
                                foreach (DynamicObject d in dyAry)
                                {
                                    // syncIds gets one entry per scan head FID, and syncNos
                                    // repeats the bill number at the same index, so one bill can
                                    // occupy several adjacent positions.
                                    syncIds.Add(Convert.ToInt32(Convert.ToString(d["FID"])));
                                    syncNos.Add(billno);
                                    JObject job1 = new JObject();
                                    string barcode = Convert.ToString(d["FBARCODE"]);
                                    string packCode = Convert.ToString(d["FPACKAGEBARCODE"]);
                                    job1.Add(new JProperty("packcode", packCode));
                                    job1.Add(new JProperty("barcode", barcode));
                                    jarr1.Add(job1);
                                }
                                job.Add(new JProperty("detail", jarr1));
                                jarr.Add(job);
                                row++;
                            }
                            jOb.Add(new JProperty("data", jarr));
                            string jsonStr = JsonConvert.SerializeObject(jOb);
                            string org = Convert.ToString(antiConfigDy["FUNINTORG"]);
                            string token = CommonService.GetToken(context, ref antiConfigDy);
                            string destUrl = Convert.ToString(antiConfigDy["FURL"]);
                            string reqUrl = $"{destUrl}/open/brc/deliver?action=import_send&token={token}&org={org}";
                            var result = HttpUtility.PostData(reqUrl, jsonStr);
                            JObject resultOb = new JObject();
                            resultOb = JsonConvert.DeserializeObject<JObject>(result);
                            string code = "";
                            if (resultOb != null)
                            {
                                code = Convert.ToString(resultOb["code"]);
                            }

                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(code) && code.Equals("200"))
                            {
                                // On "200" no numbers are passed, so any record created here gets
                                // a single space as its FDETAILSNO.
                                RefreshSyncRecord(context, unintOrgId, (int)SYNCTYPE.ScanRecord, syncIds);
                            }else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(code) && resultOb["data"] is JObject)
                            {
                                JObject dataOb = new JObject();
                                dataOb = (resultOb["data"] as JObject);
                                if(!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dataOb))
                                {
                                    JArray infoArray = new JArray();
                                    infoArray=(dataOb["info"] as JArray);
                                    foreach (JObject oa in infoArray)
                                    {
                                        if (oa != null)
                                        {
                                            bool isSyncSuccess = Convert.ToBoolean(Convert.ToString(oa["result"]));
                                            string isSyncFailReason = Convert.ToString(oa["data"]);//失败原因
                                            if (!isSyncSuccess && !isSyncFailReason.Contains(ResManager.LoadKDString("交货记录已存在", "92dc6e99d71649b1",
                                    "APP_ISVPAAC2016062210550", new object[0])))
                                            {
                                                int rowIndex = Convert.ToInt32(Convert.ToString(oa["row"]));
                                                JObject jo = (JToken.FromObject(jarr)).FirstOrDefault(p => Convert.ToInt32(Convert.ToString(p["row"])).Equals(rowIndex)) as JObject;
                                                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(jo))
                                                {
                                                    string num = Convert.ToString(jo["number"]);
                                                    // Every scan head of the failed bill number is
                                                    // removed. k-- rechecks the index that the removal
                                                    // shifted. Example: syncNos [X, X, Y] with X failed
                                                    // removes index 0, steps back, removes the new index
                                                    // 0, and keeps Y.
                                                    for (int k = 0; k < syncNos.Count(); k++)
                                                    {
                                                        if (Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(Convert.ToString(syncNos[k]), num))
                                                        {
                                                            syncIds.RemoveAt(k);
                                                            syncNos.RemoveAt(k);
                                                            k--;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                if (syncIds != null && syncIds.Count() > 0)
                                {
                                    // Here the bill numbers are passed, so new records store the
                                    // bill number as FDETAILSNO.
                                    RefreshSyncRecord(context, unintOrgId, (int)SYNCTYPE.ScanRecord, syncIds, syncNos);
                                }
                                BarCodeLog.Info("UN_ConnectUnint", "UnintApiServiceHelper SyncBarCodeMain result=" + result + " jsonStr=" + jsonStr);

                            }
                            else
                            {
                                BarCodeLog.Info("UN_ConnectUnint", "UnintApiServiceHelper SyncDeliverScanRecord result=" + result + " jsonStr=" + jsonStr);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BarCodeLog.Error("UN_ConnectUnint", "UnintApiServiceHelper SyncDeliverScanRecord err=" + ex.Message + ex.StackTrace, ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 同步退货扫描记录
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <param name="antiConfigDy"></param>
        /// <param name="syncDatas"></param>
        /// <param name="pageSize"></param>
        public static void SyncReturnScanRecord(Context context, long unintOrgId, DynamicObject antiConfigDy, DynamicObjectCollection syncDatas, int pageSize)
        {
            try
            {
                if (syncDatas != null && syncDatas.Count()>0)
                {
                    // The HashSet keeps each code once across all rows. Every barcode is added,
                    // and a package code is added only when it is not blank. Example: two heads
                    // with package P and barcodes A and B give A, P and B.
                    HashSet<string> scanCodes = new HashSet<string>();
                    List<int> syncIds = new List<int>();
                    foreach (DynamicObject d in syncDatas)
                    {
                        syncIds.Add(Convert.ToInt32(d["FID"]));
                        string barcode = Convert.ToString(d["FBARCODE"]);
                        string packCode = Convert.ToString(d["FPACKAGEBARCODE"]);
                        scanCodes.Add(barcode);
                        if(!ObjectUtils.IsNullOrEmptyOrWhiteSpace(packCode))
                        {
                            scanCodes.Add(packCode);
                        }
                       
                    }
                    JObject job = new JObject();
                    JArray jarr = new JArray();
                    foreach (string s in scanCodes)
                    {
                        jarr.Add(s);
                    }
                    job.Add(new JProperty("data", jarr));
                    string jsonStr = JsonConvert.SerializeObject(job);
                    string org = Convert.ToString(antiConfigDy["FUNINTORG"]);
                    string destUrl = Convert.ToString(antiConfigDy["FURL"]);
                    string token = CommonService.GetToken(context, ref antiConfigDy);
                    // All codes go out in one unsearch request, with no paging. Success stamps
                    // every scan head under type 5.
                    string reqUrl = $"{destUrl}/open/brc/deliver?action=unsearch&token={token}&org={org}";
                    var result = HttpUtility.PostData(reqUrl, jsonStr);
                    JObject resultOb = new JObject();
                    resultOb = JsonConvert.DeserializeObject<JObject>(result);
                    string code = "";
                    if (resultOb != null)
                    {
                        code = Convert.ToString(resultOb["code"]);
                    }
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(code) && code.Equals("200"))
                    {
                        RefreshSyncRecord(context, unintOrgId, 5, syncIds);
                    }
                    else
                    {
                        BarCodeLog.Info("UN_ConnectUnint", "UnintApiServiceHelper SyncReturnScanRecord result=" + result + " jsonStr=" + jsonStr);
                    }
                }
            }
            catch (Exception ex)
            {
                BarCodeLog.Error("UN_ConnectUnint", "UnintApiServiceHelper SyncReturnScanRecord err=" + ex.Message + ex.StackTrace, ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 刷新或新增
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <param name="syncType"></param>
        /// <param name="details"></param>
        /// <param name="detailsNo"></param>
        public static void RefreshSyncRecord(Context context, long unintOrgId, int syncType, List<int> details, List<string> detailsNo=null)
        {
            // The timestamp is the local time formatted by the current culture and written into
            // the SQL as a quoted literal.
            var syncTime = DateTime.Now.ToString();
            // Existing records for all the ids are fetched in one query, limited to the type and
            // organization, so each id below can be matched without another round trip.
            string sqlCheck = string.Format(@"SELECT FID, FDETAILSID FROM T_UN_SYNCUNINTRECORD WHERE FDETAILSID IN ({0}) AND  FTYPEID={1} AND FUNINTORGID={2}   ;", string.Join(",", details.ToArray()), syncType, unintOrgId);
            DynamicObjectCollection dyCheck = DBUtils.ExecuteDynamicObject(context, sqlCheck);

            StringBuilder stb1 = new StringBuilder();
            int i = 0;
            foreach (var detailId in details)
            {
                string sql = " ";
                // detailsNo is read by position in parallel with details. When it is null or
                // empty, each record gets a single space as its number.
                if (detailsNo != null && detailsNo.Count() > 0)
                {
                    sql = detailsNo[i];
                }
                string sql1 = "";
                DynamicObject dy = null;
                if (dyCheck != null && dyCheck.Count() > 0)
                {
                    dy = dyCheck.Where(p => Convert.ToInt64(p["FDETAILSID"]).Equals(detailId)).FirstOrDefault();
                }
                // An existing record only has its FLASTSYNCTIME moved forward; its FDETAILSNO
                // stays as it was.
                if (dy != null)
                {
                    sql1 = string.Format(@"UPDATE T_UN_SYNCUNINTRECORD SET FLASTSYNCTIME='{1}' WHERE FID={0};",
                            Convert.ToInt64(dy["FID"]), syncTime);
                }
                else
                {
                    // The new FID is computed inside the INSERT as MAX(FID)+1, with 10000 used
                    // when the table is empty, so the first record gets 10001. ISNULL is used on
                    // SQL Server and NVL elsewhere. Each statement in the batch rereads MAX, so
                    // ids follow one another.
                    string maxFidFun = context.DatabaseType == DatabaseType.MS_SQL_Server ? "ISNULL" : "NVL";
                    string maxSyncIdSql = $"(select {maxFidFun}(MAX(FID),10000)+1 from T_UN_SYNCUNINTRECORD)";

                    // Single quotes in the number are doubled so it stays inside its SQL string
                    // literal.
                    sql1 = string.Format(@"INSERT INTO T_UN_SYNCUNINTRECORD(FID,FUNINTORGID,FTYPEID,FDETAILSID,FLASTSYNCTIME,FDETAILSNO)
                                               VALUES({0},{1},{2},{3},'{4}','{5}');",
                        maxSyncIdSql, unintOrgId, syncType, detailId, syncTime, (sql ?? string.Empty).Replace("'", "''"));
                }
                stb1.Append(sql1);
                i++;
            }
            // All updates and inserts run as one batch, and nothing runs when details produced no
            // statements.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(stb1))
            {
                DBUtils.Execute(context, stb1.ToString());
            }
        }

        /// <summary>
        /// A bulk form of RefreshSyncRecord. Ids are staged in a temporary table to find existing
        /// records, existing records are updated in one statement, and the rest are bulk-inserted
        /// with FIDs taken from a sequence. The caller supplies the timestamp.
        /// </summary>
        public static void RefreshSyncRecordNew(Context context, long unintOrgId, int syncType, DateTime syncTime, List<int> details, List<string> detailsNo = null)
        {
            List<string> ids = new List<string>();
            List<int> oldDetails = new List<int>();
            // The temporary table is created only if KSQL_USERTABLES does not list it yet.
            // BulkInserts runs that create script and then loads the ids from the DataTable.
            string tbName = DBServiceHelper.CreateTemporaryTableName(context, 1).FirstOrDefault();
            string creSql = $@"IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{tbName}' ) 
                           CREATE TABLE {tbName}
                           (FDETAILSID INT NOT NULL); ";
            DataTable dt = new DataTable();
            dt.TableName = tbName;
            dt.Columns.Add("FDETAILSID", typeof(int));
            dt.BeginLoadData();
            foreach(var d in details)
            {
                dt.LoadDataRow(new object[] {d},true);
            }
            dt.EndLoadData();
            DBServiceHelper.BulkInserts(context, string.Empty, creSql,  dt);
            string sql = $@"SELECT T.FID,T.FDETAILSID FROM T_UN_SYNCUNINTRECORD  T WHERE EXISTS(SELECT 1 FROM {tbName} WHERE T.FDETAILSID= {tbName}.FDETAILSID) 
                                                AND T.FTYPEID={syncType} AND T.FUNINTORGID={unintOrgId} ;";
            DynamicObjectCollection dyCheck = DBUtils.ExecuteDynamicObject(context, sql);
            if(dyCheck!=null && dyCheck.Count>0)
            {
                foreach(var d in dyCheck)
                {
                    ids.Add(Convert.ToString(d["FID"]));
                    oldDetails.Add(Convert.ToInt32(d["FDETAILSID"]));
                }
            }
            if(ids != null && ids.Count()>0)
            {
                // Existing records are updated together. FID values are quoted in the IN list, and
                // syncTime is written with its default string form.
                string sql1 = string.Format(@"UPDATE T_UN_SYNCUNINTRECORD SET FLASTSYNCTIME='{1}' WHERE FID IN ('{0}');",
                        string.Join("','",ids), syncTime);
                DBUtils.Execute(context, sql1);
            }

            System.Data.DataTable table = new System.Data.DataTable();
            table.TableName = "T_UN_SYNCUNINTRECORD";
            //创建列名
            table.Columns.Add("FID", typeof(int));
            table.Columns.Add("FUNINTORGID", typeof(int));
            table.Columns.Add("FTYPEID", typeof(int));
            table.Columns.Add("FDETAILSID", typeof(int));
            table.Columns.Add("FLASTSYNCTIME", typeof(DateTime));
            table.Columns.Add("FDETAILSNO", typeof(string));
            //开始装载数据行
            table.BeginLoadData();

            var serviceCode = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            int oldCount = oldDetails==null?0 :oldDetails.Count();
            // The number of sequence values needed is the number of ids minus those already
            // recorded. Example: 10 ids with 3 records already present reserve 7 FIDs.
            int needSegment = details.Count() - oldCount;
            long[] serialNos = serviceCode.GetSequenceInt64(context, "T_UN_SYNCUNINTRECORD", needSegment).ToArray();
            int si = 0;
            for (int j = 0; j < details.Count(); j++)
            {
                // Only ids without a record get a row. si advances separately from j, so sequence
                // values are used in order. detailsNo[j] supplies the number at the id's own
                // position.
                if(!oldDetails.Contains(details[j]))
                {
                    List<object> dat = new List<object>();
                    dat.Add(serialNos[si]);
                    dat.Add(unintOrgId);
                    dat.Add(syncType);
                    dat.Add(details[j]);
                    dat.Add(syncTime);
                    dat.Add(detailsNo[j]);
                    table.LoadDataRow(dat.ToArray(), true);
                    si++;
                }
                
            }
            table.EndLoadData();

            // The collected rows are bulk-inserted into T_UN_SYNCUNINTRECORD itself, matched by
            // the DataTable's name.
            DBServiceHelper.BulkInserts(context, string.Empty, string.Empty, table);
        }


        /// <summary>
        /// 删除同步记录
        /// </summary>
        /// <param name="context"></param>
        /// <param name="unintOrgId"></param>
        /// <param name="syncType"></param>
        /// <param name="details"></param>
        public static void DeleteSyncRecord(Context context, long unintOrgId, int syncType, List<int> details)
        {
            // The ids are quoted as strings in the IN list. Only records of this type and
            // organization are deleted, so the same detail id stays recorded under other types or
            // organizations.
            string sql = string.Format(@"DELETE FROM T_UN_SYNCUNINTRECORD WHERE FDETAILSID IN ('{0}') AND FTYPEID={1} AND  FUNINTORGID={2}  ;", string.Join("','", details.ToArray()), syncType, unintOrgId);
            DBUtils.Execute(context, sql);
        }

        /// <summary>
        /// 根据小程序OPENID获取组织内码
        /// </summary>
        /// <param name="context"></param>
        /// <param name="openId"></param>
        /// <returns></returns>
        public static int GetUnintOrgId(Context context, string openId)
        {
            string sql = "SELECT FID FROM T_UN_UNINTORG WHERE FUNINTORG=@FUNINTORG;";
            // The open id is passed as a parameter, and null becomes an empty string. The default
            // of 0 is returned when no organization row matches.
            int unintOrgId = DBUtils.ExecuteScalar<int>(context, sql, 0, new SqlParam("@FUNINTORG", KDDbType.String, openId ?? string.Empty));
            return unintOrgId;
        }
    }
}

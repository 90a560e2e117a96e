/*
 * Maintains package headers in T_UN_PACKAGING and their child-barcode entries in
 * T_UN_PACKAGINGENTRY. GetPackInfoSQL inserts the headers at once, fills the caller's
 * temporary-table data and returns the entry inserts as SQL text. UpdateUpPackage then uses those
 * tables to total each package. InvokeRePackAndPrintOfPda moves barcode groups out of their
 * current boxes into newly generated boxes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.Core.DataModel.WebApi;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 装箱服务：包装单（T_UN_PACKAGING）及其子条码（T_UN_PACKAGINGENTRY）
    /// </summary>
    public static class BarCodePackingServiceHelper
    {
        /// <summary>
        /// 为每个包装条码建包装单，并把包装条码、子条码行放入临时表数据（[0] FPACKAGING，[1] FID/FENTRYID/FBARCODE）；返回子条码行的写入语句
        /// </summary>
        public static StringBuilder GetPackInfoSQL(Context ctx, List<BarCodeBoxUpArgs> args, ref List<string> packagingIds, ref List<DataTable> tables)
        {
            var sql = new StringBuilder();
            var dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            foreach (BarCodeBoxUpArgs arg in args)
            {
                // Each package gets its own sequence id, and its header is inserted immediately.
                // Entry rows are only collected as SQL, so the caller has to run the returned text
                // before UpdateUpPackage, which counts entries from T_UN_PACKAGINGENTRY.
                long id = dbService.GetSequenceInt64(ctx, "T_UN_PACKAGING", 1)[0];
                DBUtils.Execute(ctx, "INSERT INTO T_UN_PACKAGING (FID, FPACKAGING, FCREATORID, FCREATEDATE) VALUES (@id, @code, @user, @date)",
                    new List<SqlParam> { new SqlParam("@id", KDDbType.Int64, id), new SqlParam("@code", KDDbType.String, arg.PackageBarCode),
                        new SqlParam("@user", KDDbType.Int64, ctx.UserId), new SqlParam("@date", KDDbType.DateTime, DateTime.Now) });
                packagingIds.Add(id.ToString());
                tables[0].Rows.Add(arg.PackageBarCode);
                for (int i = 0; i < arg.ListChilds.Count; i++)
                {
                    long entryId = dbService.GetSequenceInt64(ctx, "T_UN_PACKAGINGENTRY", 1)[0];
                    // The ids are cast to int for the temporary-table row, while the SQL text
                    // keeps the long values.
                    tables[1].Rows.Add((int)id, (int)entryId, arg.ListChilds[i]);
                    // Single quotes in child codes are doubled before they go into the literal.
                    // The aggregate SELECT always returns one row, so a code missing from
                    // T_BD_BARCODEMAIN still gets an entry, with material 0 and lot ' '. Quantity
                    // comes from ListChildsQty at the same index, or 0 when that list is shorter,
                    // and FSEQ restarts at 1 for each package.
                    sql.AppendFormat("INSERT INTO T_UN_PACKAGINGENTRY (FENTRYID, FID, FSEQ, FENTRYBARCODE, FQTY, FITEMID, FLOT_TEXT) SELECT {0}, {1}, {2}, '{3}', {4}, COALESCE(MAX(FMATERIALID),0), COALESCE(MAX(FLOT_TEXT),' ') FROM T_BD_BARCODEMAIN WHERE FBARCODE='{3}';",
                        entryId, id, i + 1, arg.ListChilds[i].Replace("'", "''"), i < arg.ListChildsQty.Count ? arg.ListChildsQty[i] : 0m);
                }
            }
            return sql;
        }

        /// <summary>
        /// 重装箱：_Info 的每组条码装入一个新箱（默认包装规则先生成箱码，失败时原箱不动）。条码再从原箱移出（原箱重算数量，空箱删除），
        /// 再写入新箱的包装单及分录，条码主档记下箱码；返回新箱码，失败时返回原因
        /// </summary>
        public static ServiceOutArgs InvokeRePackAndPrintOfPda(Context ctx, BarcodeImportArgs args)
        {
            List<string> boxes = new List<string>();
            // Items that are not JSON objects are skipped, and a null _Info yields no groups.
            foreach (JObject group in (args._Info ?? new JArray()).OfType<JObject>())
            {
                // Repeated codes in a group merge and their quantities add, and an unparsable
                // quantity counts as 0. For example, A/"2", A/"3" and B/"x" give A=5 and B=0.
                Dictionary<string, decimal> children = (group["_items"] as JArray ?? new JArray()).GroupBy(i => (string)i["_value"])
                    .ToDictionary(g => g.Key, g => g.Sum(i => decimal.TryParse((string)i["_qty"], out decimal qty) ? qty : 0m));
                if (children.Count == 0) continue;
                // Metadata is loaded for each group. The box code is generated from an empty
                // FEntityToBill row. A failure returns at once, after earlier groups have already
                // been moved.
                BusinessInfo info = MetaDataServiceHelper.Load(ctx, "BD_BarCodePrint").BusinessInfo;
                DynamicObject row = new DynamicObject(info.GetEntity("FEntityToBill").DynamicObjectType);
                BarCodeCreateResult created = BarCodeCreateServiceHelper.CreatePackageBarCode(ctx, info, new ExtendedDataEntity(row, 0, 0), "BD_BarCodePrint", children);
                if (!created.AllDataRight) return new ServiceOutArgs { _code = OutCodeItem.Fail, _msg = created.ErrInfo };
                SqlParam codes = new SqlParam("@codes", KDDbType.udt_nvarchartable, children.Keys.ToArray());
                // All codes go in as one table parameter that fn_StrSplit expands.
                const string inCodes = "FENTRYBARCODE IN (SELECT FID FROM TABLE(fn_StrSplit(@codes,',',3)) SS)";
                // The old box ids are read before their entries are deleted, so their totals can
                // be recomputed. A box left with zero entries is then deleted.
                List<long> oldIds = DBUtils.ExecuteDynamicObject(ctx, "SELECT DISTINCT FID FROM T_UN_PACKAGINGENTRY WHERE " + inCodes, null, null, CommandType.Text, codes)
                    .Select(r => Convert.ToInt64(r["FID"])).ToList();
                DBUtils.Execute(ctx, "DELETE FROM T_UN_PACKAGINGENTRY WHERE " + inCodes, codes);
                if (oldIds.Count > 0)
                {
                    string ids = string.Join(",", oldIds);
                    DBUtils.Execute(ctx, string.Format(@"UPDATE T_UN_PACKAGING SET FSUMQTY=(SELECT COALESCE(SUM(E.FQTY),0) FROM T_UN_PACKAGINGENTRY E WHERE E.FID=T_UN_PACKAGING.FID),
                        FENTRYCOUNT=(SELECT COUNT(1) FROM T_UN_PACKAGINGENTRY E WHERE E.FID=T_UN_PACKAGING.FID) WHERE FID IN ({0});
                        DELETE FROM T_UN_PACKAGING WHERE FID IN ({0}) AND FENTRYCOUNT=0;", ids));
                }
                // The new box code is the first code under the empty key of the first
                // BoxContrastNumbers entry.
                string box = created.BoxContrastNumbers[0].Value[""][0];
                BarCodeCreateServiceHelper.Pack(ctx, box, children);
                boxes.Add(box);
            }
            // Fails when no group had any codes. Otherwise it returns the new box codes joined by
            // commas.
            if (boxes.Count == 0) return new ServiceOutArgs { _code = OutCodeItem.Fail, _msg = "没有需要重装箱的条码！" };
            return new ServiceOutArgs { _code = OutCodeItem.Sucess, _msg = string.Join(",", boxes) };
        }

        /// <summary>
        /// 由临时表更新包装单的合计数量、子条码数，并记下子条码所在的包装条码
        /// </summary>
        public static void UpdateUpPackage(Context ctx, string[] tempTables)
        {
            // tempTables[0] holds package codes, [1] the child rows (FID, FBARCODE), and [2]
            // receives the totals. The LEFT JOIN gives a package with no entries a sum of 0 and a
            // count of 0. The totals update the header and the package code's own FQTY, and each
            // child code's master row gets its package code through the FID.
            DBUtils.Execute(ctx, string.Format(@"INSERT INTO {2} (FPACKAGING, FSUMQTY, FENTRYCOUNT)
                SELECT P.FPACKAGING, COALESCE(SUM(E.FQTY),0), COUNT(E.FENTRYID) FROM {0} T INNER JOIN T_UN_PACKAGING P ON P.FPACKAGING=T.FPACKAGING
                LEFT JOIN T_UN_PACKAGINGENTRY E ON E.FID=P.FID GROUP BY P.FPACKAGING;
                UPDATE T_UN_PACKAGING P SET FSUMQTY=S.FSUMQTY, FENTRYCOUNT=S.FENTRYCOUNT FROM {2} S WHERE S.FPACKAGING=P.FPACKAGING;
                UPDATE T_BD_BARCODEMAIN M SET FQTY=S.FSUMQTY FROM {2} S WHERE M.FBARCODE=S.FPACKAGING;
                UPDATE T_BD_BARCODEMAIN M SET FPACKAGEBARCODE=P.FPACKAGING FROM {1} C INNER JOIN T_UN_PACKAGING P ON P.FID=C.FID WHERE M.FBARCODE=C.FBARCODE;",
                tempTables[0], tempTables[1], tempTables[2]));
        }
    }
}

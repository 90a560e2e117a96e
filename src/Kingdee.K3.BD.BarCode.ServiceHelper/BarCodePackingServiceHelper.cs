using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;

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
                long id = dbService.GetSequenceInt64(ctx, "T_UN_PACKAGING", 1)[0];
                DBUtils.Execute(ctx, "INSERT INTO T_UN_PACKAGING (FID, FPACKAGING, FCREATORID, FCREATEDATE) VALUES (@id, @code, @user, @date)",
                    new List<SqlParam> { new SqlParam("@id", KDDbType.Int64, id), new SqlParam("@code", KDDbType.String, arg.PackageBarCode),
                        new SqlParam("@user", KDDbType.Int64, ctx.UserId), new SqlParam("@date", KDDbType.DateTime, DateTime.Now) });
                packagingIds.Add(id.ToString());
                tables[0].Rows.Add(arg.PackageBarCode);
                for (int i = 0; i < arg.ListChilds.Count; i++)
                {
                    long entryId = dbService.GetSequenceInt64(ctx, "T_UN_PACKAGINGENTRY", 1)[0];
                    tables[1].Rows.Add((int)id, (int)entryId, arg.ListChilds[i]);
                    sql.AppendFormat("INSERT INTO T_UN_PACKAGINGENTRY (FENTRYID, FID, FSEQ, FENTRYBARCODE, FBARCODE, FQTY) SELECT {0}, {1}, {2}, MAX(FID), '{3}', {4} FROM T_BD_BARCODEMAIN WHERE FBARCODE='{3}';",
                        entryId, id, i + 1, arg.ListChilds[i].Replace("'", "''"), i < arg.ListChildsQty.Count ? arg.ListChildsQty[i] : 0m);
                }
            }
            return sql;
        }

        /// <summary>
        /// 由临时表更新包装单的合计数量、子条码数，并记下子条码所在的包装条码
        /// </summary>
        public static void UpdateUpPackage(Context ctx, string[] tempTables)
        {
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

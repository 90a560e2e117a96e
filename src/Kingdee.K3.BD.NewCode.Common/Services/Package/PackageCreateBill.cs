/*
 * Completes a PC pack list. It reads the list's head and refuses a missing or finished list. It
 * turns the listed barcodes into rows from the barcode master, and
 * BarCodeBillServiceHelper.SaveTargetBill makes the target bill of the list's scan configuration.
 * Only on success is the list marked done.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.NewCode.Common.Services.Package
{
    /// <summary>
    /// PC 打包执行清单完成打包：按清单的扫描配置，由清单中的条码（条码主档的物料、数量、批号…）生成目标单
    /// </summary>
    public class PackageCreateBill
    {
        /// <summary>
        /// 完成一张打包清单：生成目标单，清单标记为已完成并解除占用；返回提示
        /// </summary>
        public string CompletePackage(Context ctx, long packListId)
        {
            DynamicObject list = DBUtils.ExecuteDynamicObject(ctx, "SELECT FBILLNO, FSCANCONFIGID, FISCOMPLETE FROM T_UN_PCPACKLIST WHERE FID=@FID", null, null, CommandType.Text,
                new SqlParam("@FID", KDDbType.Int64, packListId)).FirstOrDefault();
            // Every outcome comes back as a message, so callers can tell success from failure only
            // by its text.
            if (list == null) return string.Format(ResManager.LoadKDString("打包清单{0}不存在；", "4b8d2e6a1c3f4e57", "APP_ISVPAAC2016062210550"), packListId);
            string billNo = Convert.ToString(list["FBILLNO"]);
            // A list already marked "1" never gets a second bill.
            if (Convert.ToString(list["FISCOMPLETE"]) == "1") return string.Format(ResManager.LoadKDString("打包清单【{0}】已生成单据；", "9e1f3a5c7b2d4f68", "APP_ISVPAAC2016062210550"), billNo);
            // The inner join leaves out listed barcodes that have no master row. Rows follow the
            // list's FSEQ order, and the lot comes from the master's text column.
            string sql = @"SELECT M.FBARCODE, M.FMATERIALID, M.FQTY, M.FLOT_TEXT AS FLOT, M.FSTOCKID FROM T_UN_PCPACKLISTENTRY E INNER JOIN T_BD_BARCODEMAIN M ON E.FBARCODE=M.FBARCODE
                WHERE E.FID=@FID ORDER BY E.FSEQ";
            // Keys compare case-insensitively, as in the rows CreateBillByGeneralStockUp builds
            // for SaveTargetBill.
            List<Dictionary<string, object>> rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam("@FID", KDDbType.Int64, packListId))
                .Select(m => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "FBARCODE", m["FBARCODE"] }, { "FMaterialId", m["FMATERIALID"] }, { "FQty", m["FQTY"] }, { "FLot", m["FLOT"] }, { "FStockId", m["FSTOCKID"] }
                }).ToList();
            CreateBillModel model = BarCodeBillServiceHelper.InitCreateBillArgs(ctx, Convert.ToInt64(list["FSCANCONFIGID"]));
            string error = BarCodeBillServiceHelper.SaveTargetBill(ctx, model, rows);
            // On failure the list is left as it was, so it can be completed again later.
            if (error != "") return string.Format(ResManager.LoadKDString("打包清单【{0}】生成单据失败：{1}；", "2c6e8a0b4d1f4a79", "APP_ISVPAAC2016062210550"), billNo, error);
            // The completion flag blocks a repeat run, and FISINUSE=0 clears the list's in-use
            // mark.
            DBUtils.Execute(ctx, "UPDATE T_UN_PCPACKLIST SET FISCOMPLETE='1', FISINUSE=0 WHERE FID=@FID", new SqlParam("@FID", KDDbType.Int64, packListId));
            return string.Format(ResManager.LoadKDString("打包清单【{0}】生成单据成功；", "6a0c2e4f8b1d4c93", "APP_ISVPAAC2016062210550"), billNo);
        }
    }
}

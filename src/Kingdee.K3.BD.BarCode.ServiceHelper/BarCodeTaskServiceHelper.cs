/*
 * Helpers for barcode scan tasks: counting the quantity fields of a field mapping, flagging task
 * rows whose lot is the oldest in stock, and building bills from pending task stock-up rows
 * through BarCodeStockUpServiceHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 条码扫描任务服务
    /// </summary>
    public static class BarCodeTaskServiceHelper
    {
        /// <summary>
        /// 字段映射中数量类型字段的个数
        /// </summary>
        public static int GetQtyFieldCount(Context ctx, List<DynamicObject> configEntries, string tgtFormId)
        {
            BusinessInfo info = MetaDataServiceHelper.Load(ctx, tgtFormId).BusinessInfo;
            // Only decimal fields count; keys the target form does not know count nothing.
            return configEntries.Count(row => info.GetField(Convert.ToString(row["FFieldKey"])) is DecimalField);
        }

        /// <summary>
        /// 标识满足批次先进先出的任务行：批号是该物料有库存批号中生产日期最早的
        /// </summary>
        public static void PackTaskEntryByLotFIFO(Context ctx, IBillView view, DynamicObjectCollection taskRows)
        {
            // Lists only lots with positive base stock of the material, oldest production date
            // first, with the lot number breaking ties; the scalar read takes the first.
            const string sql = "SELECT L.FNUMBER FROM T_STK_INVENTORY I INNER JOIN T_BD_LOTMASTER L ON L.FLOTID=I.FLOT WHERE I.FMATERIALID=@FMATERIALID AND I.FBASEQTY>0 ORDER BY I.FPRODUCEDATE, L.FNUMBER";
            for (int row = 0; row < taskRows.Count; row++)
            {
                long materialId = Convert.ToInt64(taskRows[row]["MaterialId_Id"] ?? 0L);
                string lot = Convert.ToString(taskRows[row]["Lot"]);
                // Rows without a material or a lot are skipped and keep whatever FIsLotFIFO they
                // had.
                if (materialId == 0 || lot == "") continue;
                // Runs one query per row. With no stock at all the result is "", so the row is
                // flagged false.
                string first = Convert.ToString(DBUtils.ExecuteScalar<object>(ctx, sql, "", new SqlParam("@FMATERIALID", KDDbType.Int64, materialId)));
                // The loop index is used as the entry row index, so taskRows must be the view's
                // entry in its own order.
                view.Model.SetValue("FIsLotFIFO", first == lot, row);
            }
        }
    

        /// <summary>
        /// 由全部未生成的任务备货清单（FStockUpType 为 Task，非异常条码）生成单据
        /// </summary>
        public static string StockUpListCreateBill(Context ctx)
        {
            // Status <>'1' takes both ungenerated (0) and failed (-1) rows, so failed rows are
            // tried again on every call.
            DynamicObject[] stockUps = BusinessDataServiceHelper.Load(ctx, BarCodeStockUpServiceHelper.StockUpFormId, null,
                OQLFilter.CreateHeadEntityFilter("FSTOCKUPTYPE='Task' AND FCREATESTATUS<>'1' AND FISERRORBARCODE<>'1'"));
            return BarCodeStockUpServiceHelper.CreateBillByGeneralStockUp(ctx, stockUps);
        }
    }
}

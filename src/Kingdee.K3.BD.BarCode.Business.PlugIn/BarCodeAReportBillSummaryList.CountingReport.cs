/*
 * Posts summarized asset report rows into a counting report and marks summary bills as reported.
 * PostToCountingReport looks up the report's asset row by card code among the rows that pass the
 * filter. It then sets or adds the reported quantity and, when the row is still initial, fills its
 * position, department and user. A static weak table remembers which row objects were already
 * posted, so several groups for the same card add up. UpCheckData saves the report only when a row
 * matched.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodeAReportBillSummaryList
    {
        private void UpCheckData(DynamicObject data, long id, DynamicObject countingReport, DynamicObject inventScheme)
        {
            // Only rows accepted by FilterByOrg are searched here, unlike the summary bill, which
            // searches every row.
            if (PostToCountingReport(data, countingReport, FilterByOrg, IsInitData))
            {
                SaveData(countingReport, "FA_CountingReport");
            }
        }

        private bool UpReportStatus(string billNo)
        {
            return MarkReported(this.Context, billNo);
        }

        /// <summary>
        /// 本次汇总已写入实盘数量的盘点表资产行：同一卡片的多组报备数量累加
        /// </summary>
        private static readonly ConditionalWeakTable<DynamicObject, object> postedRows = new ConditionalWeakTable<DynamicObject, object>();

        /// <summary>
        /// 汇总的一行报备数据写入盘点表：按卡片编码找到盘点表的资产行，写实盘数量（同一卡片的各组合计）；工作平台数据为初始时，再写报备的安放地、使用部门、使用人。
        /// 返回是否找到该行
        /// </summary>
        internal static bool PostToCountingReport(DynamicObject data, DynamicObject countingReport, Func<DynamicObject, bool> filterByOrg, Func<DynamicObject, bool> isInitData)
        {
            DynamicObject row = (countingReport["FEntity"] as DynamicObjectCollection).Where(filterByOrg)
                .FirstOrDefault(p => Convert.ToString(p["CardCode"]) == Convert.ToString(data["FCARDCODING"]));
            // When no asset row has the card code, nothing is changed and the caller skips the
            // save.
            if (row == null)
            {
                return false;
            }
            decimal qty = Convert.ToDecimal(data["FREPORTNUM"]);
            // The first posting to a row object replaces CountQty, and later postings to that same
            // object add to it. For example, groups of 3 and then 2 for one card give 3 and then
            // 5. Keys are object references, so a freshly loaded report starts again from a
            // replace.
            if (postedRows.TryGetValue(row, out _))
            {
                qty += Convert.ToDecimal(row["CountQty"]);
            }
            else
            {
                postedRows.Add(row, null);
            }
            row["CountQty"] = qty;
            // This check runs after the quantity is written and reads only the three initial id
            // fields.
            if (isInitData(row))
            {
                row["InitPositionId_Id"] = data["FREPORTPOSITION"];
                row["InitUseDeptId_Id"] = data["FUSEDEPART"];
                row["InitUserId_Id"] = data["FUSER"];
            }
            return true;
        }

        /// <summary>
        /// 汇报单标记为已汇报
        /// </summary>
        internal static bool MarkReported(Context ctx, string billNo)
        {
            // Returns true when at least one row has this bill number; an unknown number changes
            // nothing and returns false.
            return DBUtils.Execute(ctx, "UPDATE T_UN_AREPORTBILLSUMMARY SET FREPORTSTATUS='Y' WHERE FBILLNO=@FBillNo", new SqlParam("@FBillNo", KDDbType.String, billNo)) > 0;
        }
    }
}

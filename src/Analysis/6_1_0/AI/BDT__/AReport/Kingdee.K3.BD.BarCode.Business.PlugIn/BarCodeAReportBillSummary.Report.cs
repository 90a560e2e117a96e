using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodeAReportBillSummary
    {
        /// <summary>
        /// 汇总的一行报备数据写入盘点表：按卡片编码找到盘点表的资产行，写实盘数量；工作平台数据为初始时，再写报备的安放地、使用部门、使用人
        /// </summary>
        private void UpCheckData(DynamicObject data, long id, DynamicObject countingReport, DynamicObject inventScheme)
        {
            DynamicObject row = (countingReport["FEntity"] as DynamicObjectCollection).Where(FilterByOrg)
                .FirstOrDefault(p => Convert.ToString(p["CardCode"]) == Convert.ToString(data["FCARDCODING"]));
            if (row == null)
            {
                return;
            }
            row["CountQty"] = data["FREPORTNUM"];
            if (IsInitData(row))
            {
                row["InitPositionId_Id"] = data["FREPORTPOSITION"];
                row["InitUseDeptId_Id"] = data["FUSEDEPART"];
                row["InitUserId_Id"] = data["FUSER"];
            }
            SaveData(countingReport, "FA_CountingReport");
        }

        /// <summary>
        /// 汇报单标记为已汇报
        /// </summary>
        private bool UpReportStatus(string billNo)
        {
            return DBUtils.Execute(this.Context, "UPDATE T_UN_AREPORTBILLSUMMARY SET FREPORTSTATUS='Y' WHERE FBILLNO=@FBillNo", new SqlParam("@FBillNo", KDDbType.String, billNo)) > 0;
        }

        /// <summary>
        /// 判断工作平台数据是否为初始
        /// </summary>
        private bool IsInitData(DynamicObject p)
        {
            return p["InitPositionId_Id"].ToString().Equals("0") && p["InitUseDeptId_Id"].ToString().Equals("0")
                    && p["InitUserId_Id"].ToString().Equals("0");
        }

        private bool FilterByOrg(DynamicObject p)
        {
            return true;
        }
    }
}

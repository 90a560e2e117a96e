/*
 * Lets the summary bill post one summarized report row into a counting report and mark a summary
 * bill as reported, handing both to the static helpers of BarCodeAReportBillSummaryList.
 */
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodeAReportBillSummary
    {
        private void UpCheckData(DynamicObject data, long id, DynamicObject countingReport, DynamicObject inventScheme)
        {
            // The filter here lets every asset row through, so any row with the card code can
            // match; the report is saved only when such a row was found.
            if (BarCodeAReportBillSummaryList.PostToCountingReport(data, countingReport, p => true, IsInitData))
            {
                SaveData(countingReport, "FA_CountingReport");
            }
        }

        private bool UpReportStatus(string billNo)
        {
            return BarCodeAReportBillSummaryList.MarkReported(this.Context, billNo);
        }

        /// <summary>
        /// 判断工作平台数据是否为初始
        /// </summary>
        private bool IsInitData(DynamicObject p)
        {
            // Data counts as initial only when the position, use department and user ids are all
            // "0"; only then does posting copy the reported values into them.
            return p["InitPositionId_Id"].ToString().Equals("0") && p["InitUseDeptId_Id"].ToString().Equals("0")
                    && p["InitUserId_Id"].ToString().Equals("0");
        }
    }
}

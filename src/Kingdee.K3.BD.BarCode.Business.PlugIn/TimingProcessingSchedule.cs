/*
 * Scheduled job that hands pending asynchronous barcode scan submissions to the timing-processing
 * service. Run loads the T_BD_ASYNCBILLSCANDATA rows with status 0 and source type 4 and passes
 * them as one list to RunScanDatas.
 */
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.NewCode.Common.Services;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("定时处理条码扫描数据")]
    public class TimingProcessingSchedule : IScheduleService
    {

        public void Run(Context ctx, Schedule schedule)
        {
            DynamicObjectCollection timingProcessingScanData = GetTimingProcessingScanData(ctx);
            TimingProcessingServiceHelper.RunScanDatas(ctx, timingProcessingScanData.ToList());
        }

        private DynamicObjectCollection GetTimingProcessingScanData(Context context)
        {
            // Columns are aliased to property names such as Id and SubmitData; an empty result
            // still reaches RunScanDatas as an empty list.
            string strSql = @"SELECT FID AS Id, FSUBMITDATA AS SubmitData, FCONTEXT AS Context, FSRCBILLNO AS SrcBillNo,
                                 FSTATUS AS Status, FGUID AS GUID, FMD5 AS MD5, FSOURCETYPE AS SourceType, FORGID AS OrgId FROM T_BD_ASYNCBILLSCANDATA
                           WHERE FSTATUS = 0 AND FSOURCETYPE = 4";
            DynamicObjectCollection retData = DBUtils.ExecuteDynamicObject(context, strSql);
            return retData;

        }
    }
}

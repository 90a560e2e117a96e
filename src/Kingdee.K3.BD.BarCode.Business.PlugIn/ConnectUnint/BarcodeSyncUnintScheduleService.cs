/*
 * Scheduled job that sends barcode-related data to each configured anti-counterfeiting
 * organization. It opens a barcode log and reads every configuration row through
 * CommonService.AntiTokenConfig. For each row it calls UnintApiServiceHelper.SyncDatas with sync
 * types 1 to 5, in that order. Any exception is logged with its stack trace and not rethrown, and
 * the log is closed in every case.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.BOS.Core;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn.ConnectUnint
{
    /// <summary>
    /// 条码同步至防伪防窜平台服务-执行计划
    /// </summary>
    [Description("条码同步至防伪防窜平台服务-执行计划")]
    public class BarcodeSyncUnintScheduleService : IScheduleService
    {
        /// <summary>
        /// 执行计划入口
        /// </summary>
        /// <param name="context"></param>
        /// <param name="schedule"></param>
        public void Run(Context context, Schedule schedule)
        {
            try
            {
                BarCodeLog.InitLog(context, "BarcodeSyncUnintScheduleService", "", "");
                BarCodeLog.Info("BarcodeSyncUnintScheduleService", ResManager.LoadKDString("条码同步至防伪防窜平台服务开始执行", "c4abffc021a2472d", "APP_ISVPAAC2016062210550"));
                //查询防伪防窜的组织和URL对应关系
                DynamicObjectCollection antiConfigDys = CommonService.AntiTokenConfig(context);
                // With no configuration rows nothing is synced, but the start and end messages are
                // still logged.
                if (antiConfigDys != null && antiConfigDys.Count() > 0)
                {
                    foreach (var antiConfigDy in antiConfigDys)
                    {
                        // The same row object is passed to all five calls for one organization.
                        // Because the whole loop sits inside one try, an exception from any call
                        // stops the remaining types and organizations for this run.
                        UnintApiServiceHelper.SyncDatas(context, antiConfigDy, 1);
                        UnintApiServiceHelper.SyncDatas(context, antiConfigDy, 2);
                        UnintApiServiceHelper.SyncDatas(context, antiConfigDy, 3);
                        UnintApiServiceHelper.SyncDatas(context, antiConfigDy, 4);
                        UnintApiServiceHelper.SyncDatas(context, antiConfigDy, 5);
                      
                    }
                }
                BarCodeLog.Info("BarcodeSyncUnintScheduleService", ResManager.LoadKDString("条码同步至防伪防窜平台服务结束执行", "fc3aa044e7fe4fda", "APP_ISVPAAC2016062210550"));
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so Run returns normally and the failure shows up
                // only in the barcode log.
                BarCodeLog.Error("BarcodeSyncUnintScheduleService", "BarcodeSyncUnintScheduleService err =" + ex.Message + ex.StackTrace, ex);
            }
            finally
            {
                // EndLog pairs with the InitLog call above and runs on both the success and the
                // failure path.
                BarCodeLog.EndLog();
            }


        }


    }
}

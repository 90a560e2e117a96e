/*
 * Processes stored scan submissions one by one. Each row's JSON gives a scan solution id, and the
 * scan configuration for that id decides a flag. The row's id, flag and raw text then go to
 * BarCodeAsyncServiceHelper.Run.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json;
using Kingdee.K3.BD.BarCode.Core.DataModel.WebApi;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 定时处理条码扫描数据（PDA 提交，来源类型 4）
    /// </summary>
    public static class TimingProcessingServiceHelper
    {
        /// <summary>
        /// 依次处理扫描数据：数据类型由其扫描配置定（见 BarCodeAsyncServiceHelper），结果写回状态
        /// </summary>
        public static void RunScanDatas(Context ctx, List<DynamicObject> datas)
        {
            foreach (DynamicObject data in datas)
            {
                // A null or DBNull value becomes empty text here.
                string submitData = Convert.ToString(data["SubmitData"]);
                // The flag stays empty if parsing or the configuration lookup throws. The row
                // still reaches Run.
                string flag = "";
                try
                {
                    var args = JsonConvert.DeserializeObject<CreateBillImportArgs>(submitData);
                    flag = BarCodeAsyncServiceHelper.FlagOf(BarCodeBillServiceHelper.GetScanConfig(ctx, args._DefaultSolutionId));
                }
                catch (Exception)
                {
                    // 数据有误：Run 将其记为失败
                }
                // Run is called for every row, including those whose flag could not be determined.
                BarCodeAsyncServiceHelper.Run(ctx, Convert.ToInt64(data["Id"]), flag, submitData);
            }
        }
    }
}

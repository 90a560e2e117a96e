/*
 * Scheduled job that purges old mobile barcode log rows. Run logs a start message and calls
 * CheckDelLog. CheckDelLog reads the newest active T_TimerDelLog row whose start/end window
 * contains the current database time. If one exists, it stamps that row's F_DELDATETIME with the
 * database time, and DelLog deletes T_UN_BARCODELOG rows older than that row's F_EXECUTIONINTERVAL
 * days, in batches of up to 1000 until a batch deletes nothing.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.Core.BD;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn.SchedulePlugin
{
    /// <summary>
    /// 定期删除移动条码日志
    /// </summary>
    [Description("定期删除移动条码日志-执行计划")]
    public class TimerSyncServise : IScheduleService
    {
        public void Run(Context ctx, Schedule schedule)
        {
            UNWLogger.Info(ctx, "TimerSyncServise", ResManager.LoadKDString("启动定期删除移动条码日志定时器-Timer", "09484ea655b04320", "APP_ISVPAAC2016062210550"));
            CheckDelLog(ctx);
        }

        /// <summary>
        /// 定期删除移动条码日志
        /// </summary>
        /// <param name="dayCount">多少天前的日志</param>
        public void DelLog(Context ctx, int dayCount)
        {
            // The cutoff is measured from the application server's local clock; a dayCount of 30
            // removes rows whose FBEGINTIME is more than 30 days before DateTime.Now.
            int dCount = -dayCount;
            string beginDate = DateTime.Now.AddDays(dCount).ToString("yyyy-MM-dd HH:mm:ss");

            int count = 0;    //返回删除行
            int executeTimes = 0;   //删数据次数

            StringBuilder strSql = new StringBuilder();

            // Each pass deletes at most 1000 rows and the loop stops when a pass returns 0. For
            // example, 2500 old rows take passes of 1000, 1000, 500 and 0.
            do
            {
                strSql = new StringBuilder();

                // All three Oracle enum values use to_date and rownum; every other database uses a
                // TOP 1000 subquery on FID.
                if (ctx.DatabaseType == Kingdee.BOS.DatabaseType.Oracle || ctx.DatabaseType == Kingdee.BOS.DatabaseType.ORACLE || ctx.DatabaseType == Kingdee.BOS.DatabaseType.Oracle12)
                {
                    //oralce 删除1000行
                    strSql.Append(" delete from T_UN_BARCODELOG where FBEGINTIME <to_date('" + beginDate + "', 'YYYY/MM/DD HH24:MI:SS') AND rownum<=1000; ");
                }
                else
                {
                    strSql.Append("  delete from T_UN_BARCODELOG where FID in (select top 1000 FID from T_UN_BARCODELOG where FBEGINTIME < '" + beginDate + "');");
                }

                if (strSql.ToString() != "")
                {
                    count = DBUtils.Execute(ctx, strSql.ToString());
                    UNWLogger.Info(ctx, "DelLog SQL：", strSql.ToString() + ",数量：" + count + ",次数：" + executeTimes);
                }

                UNWLogger.Info(ctx, "DelLog Thread：", "开始");
                // Pauses briefly between batches before the next delete.
                Thread.Sleep(100);
                UNWLogger.Info(ctx, "DelLog Thread：", "结束");
                executeTimes++;
            }
            while (count > 0);
        }


        /// <summary>
        /// 修改执行时间
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="FID"></param>
        public void ResetTimerDelLog(Context ctx, int FID)
        {
            // Uses GETDATE() on SQL Server and SYSDATE otherwise; FID is bound as a parameter.
            string strSysDate = ctx.DatabaseType == DatabaseType.MS_SQL_Server ? "GETDATE()" : "SYSDATE";
            StringBuilder strSql = new StringBuilder();
            strSql.Append("   UPDATE T_TimerDelLog SET F_DELDATETIME=" + strSysDate + " WHERE FID=@FID ");
            List<SqlParam> paramList = new List<SqlParam>();
            SqlParam param = new SqlParam("@FID", KDDbType.Int64, FID);
            paramList.Add(param);
            DBUtils.Execute(ctx, strSql.ToString(), paramList.ToArray());
        }

        /// <summary>
        /// TimerDelLog 判断是否删除日志
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public bool CheckDelLog(Context ctx)
        {


            // The result is never changed, so the method returns true whether or not anything was
            // deleted.
            bool result = true;
            string strSysDate = ctx.DatabaseType == DatabaseType.MS_SQL_Server ? "GETDATE()" : "SYSDATE";
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" SELECT  FID,F_TIMERNAME,F_EXECUTIONINTERVAL,FCREATEDATE,F_DELDATETIME FROM T_TimerDelLog WHERE F_STATUS=1                          " +
                "AND F_STARTDATETIME<=" + strSysDate + " AND F_ENDDATETIME>=" + strSysDate + " ORDER BY FID DESC ");

            DynamicObjectCollection dynamicObject = DBUtils.ExecuteDynamicObject(ctx, strSql.ToString());

            // When several configurations are active, only the first row, the one with the highest
            // FID, is used.
            if (dynamicObject.Count() > 0)
            {
                UNWLogger.Info(ctx, "TimerSyncServise", ResManager.LoadKDString("存在数据", "31166a9b4d4a45f6", "APP_ISVPAAC2016062210550"));
                int FID = Convert.ToInt32(dynamicObject[0]["FID"].ToString());
                int dayCount = Convert.ToInt32(dynamicObject[0]["F_EXECUTIONINTERVAL"].ToString());
                // The execution timestamp is written before deletion starts.
                ResetTimerDelLog(ctx, FID);

                DelLog(ctx, dayCount);//获取天数
            }
            return result;
        }
    }
}

/*
 * Handles a custom list operation that sets the execution status of the selected scan task rows to
 * 3 in a single direct database update, then reports the result in a message on the view.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Resource;
using System;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码扫描任务列表插件")]
    public class BarCodeScanTaskList : AbstractListPlugIn
    {
        /// <summary>
        /// 操作前事件
        /// </summary>
        /// <param name="e">操作事件参数</param>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);
            var opResult = e.Result;
            string operationNumber = e.Operation.FormOperation.Operation.ToUpper();
            switch (operationNumber)
            {
                // The operation code is upper-cased before matching, so any letter case of this
                // code triggers the update; all other operations pass through unchanged.
                case "UPDATEEXESTATUS":
                    UpdateExeStatus((object[])e.Ids, ref opResult);
                    break;
            }
        }

        public void UpdateExeStatus(object[] ids, ref IOperationResult opResult)
        {
            // If no rows are selected, an error is shown and nothing is updated.
            if (ids == null || ids.Length == 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要完成的数据！", "c8bb67a9f9e94ea7", "APP_ISVPAAC2016062210550"));
                return;
            }
            string strId = string.Empty;
            for (int i = 0; i < ids.Length; i++)
            {
                // Each id is converted to a 64-bit integer before it is written into the SQL text,
                // so an id that is not numeric throws here; for example, ids 5 and 7 become
                // '5','7' once the trailing comma is trimmed.
                var billId = Convert.ToInt64(ids[i]);
                strId = strId + "'" + billId + "',";
            }
            if (strId.Length > 0)
            {
                string strSql = string.Format("UPDATE T_UN_SCANTASK SET FEXESTATUS=3 WHERE FID IN({0})", strId.TrimEnd(','));
                DBUtils.Execute(base.Context, strSql);
            }
            this.View.ShowMessage(ResManager.LoadKDString("已完成更新！", "1fff109d1d924e11", "APP_ISVPAAC2016062210550"));
        }
    }
}

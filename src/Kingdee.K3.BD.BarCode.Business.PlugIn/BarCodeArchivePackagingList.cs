/*
 * Unarchives the selected rows of an archived barcode packaging list. Once the platform finishes
 * the UNARCHIVE operation, AfterDoOperation calls UnArchiveList. UnArchiveList collects the
 * selected keys as longs, opens a progress form and queues UnArchiveBarCodePackaging on a
 * background worker inside a fresh session and a required transaction. When the work ends, a
 * callback closes the progress form, shows either the failure text or a completion message, and
 * refreshes the list only when the work succeeded. ProcessRateValue in the view session is set at
 * the start, on failure and in the callback.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.ReportCommonEntity;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Resource;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.K3.BD.BarCode.App.Core;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 归档条码拆装箱业务端列表插件
    /// </summary>
    [Description("归档条码拆装箱业务端列表插件")]
    public class BarCodeArchivePackagingList : AbstractListPlugIn
    {

        private static Action<FormResult> _callBack;
        #region 私有方法 反归档

        /// <summary>
        /// 反归档选中的数据
        /// </summary>
        private void UnArchiveList(AfterDoOperationEventArgs e)
        {
            // An empty selection only shows a message; nothing is queued and no progress form
            // opens.
            ListSelectedRowCollection selectedRows = this.ListView.SelectedRowsInfo;
            if (selectedRows.Count == 0)
            {
                string msg = ResManager.LoadKDString("请选择需要归档的数据！", "9643683cb2c84d8b", "APP_ISVPAAC2016062210550");
                this.View.ShowMessage(msg);
                return;
            }
            List<long> ids = new List<long>();
            foreach (ListSelectedRow rows in selectedRows)
            {
                // Each selected row's primary key is converted to long. A non-numeric key throws
                // here, on the calling thread, before any background work exists.
                ids.Add(Convert.ToInt64(rows.PrimaryKeyValue));
            }

            //1、打开进度条
            DynamicFormShowParameter param = ViewUtils.ShowProcessForm(this.View, (FormResult t) => { }, true, ResManager.LoadKDString("正在反归档中", "7cc0f465699a4204", "APP_ISVPAAC2016062210550"));

            //2.执行具体的业务逻辑--异步的方式
            this.View.Session["ProcessRateValue"] = 0;
            // QuequeTask takes two delegates: the work itself, and a completion handler that runs
            // after the work ends with its Success flag and Exception.
            MainWorker.QuequeTask(this.Context, () =>
            {
                using (Kingdee.BOS.App.Data.SessionScope scope = new Kingdee.BOS.App.Data.SessionScope())
                {
                    // The service call and Complete share one transaction scope. If the call
                    // throws, Complete is skipped and the scope does not commit the packaging
                    // changes.
                    using (Kingdee.BOS.App.Data.KDTransactionScope transaction = new Kingdee.BOS.App.Data.KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
                    {
                        try
                        {
                            BarCodeArchiveServiceHelper.UnArchiveBarCodePackaging(this.Context, ids);
                            transaction.Complete();
                        }
                        catch (Exception ex)
                        {
                            transaction.Dispose();
                            this.View.Session["ProcessRateValue"] = 100;
                            UNWLogger.Info(this.Context, "BarCodeArchivePackagingList", ResManager.LoadKDString("归档错误", "5c7e8a237d0f4e39", "APP_ISVPAAC2016062210550") + ex.Message + ex.StackTrace);
                            // The exception is logged and then rethrown, so the completion handler
                            // sees a failed result instead of a silent success.
                            throw ex;
                        }
                    }
                }
            }, result =>
            {
                this.View.Session["ProcessRateValue"] = 101;//3.关闭计时面板
                // The progress form opened earlier is located by its PageId and closed.
                // SendDynamicFormAction delivers that close to the client.
                IDynamicFormView fv = this.View.GetView(param.PageId);
                if (fv != null)
                {
                    fv.Close();
                    this.View.SendDynamicFormAction(fv);
                }
                //4、刷新列表
                if (!result.Success)
                {
                    // When an exception is present, its inner message is shown if one exists,
                    // otherwise its own message. A failed result with no exception gets a fixed
                    // failure text.
                    if (result.Exception != null)
                    {
                        if (result.Exception.InnerException != null)
                        {
                            this.View.ShowErrMessage(result.Exception.InnerException.Message);
                        }
                        else
                        {
                            this.View.ShowErrMessage(result.Exception.Message);
                        }
                    }
                    else
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("反归档失败", "c8d2a080157c42a5", "APP_ISVPAAC2016062210550"));
                    }
                }
                else
                {
                    this.View.ShowMessage(ResManager.LoadKDString("反归档完成", "efff59c5c8d44f48", "APP_ISVPAAC2016062210550"));
                    // Only a successful run refreshes the list, so the rows reflect the unarchived
                    // state.
                    this.ListView.Refresh();
                }
            });
        }
        #endregion
        #region 重载AfterDoOperation
        /// <summary>
        /// 重载AfterDoOperation
        /// </summary>
        /// <param name="e"></param>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            //“反归档”标识
            string operationType = e.Operation.Operation.ToUpper();
            // The operation code is upper-cased, so any casing of UNARCHIVE matches. Other
            // operations fall through to the base handler unchanged.
            switch (operationType)
            {
                case "UNARCHIVE":
                    this.UnArchiveList(e);
                    break;
            }

            base.AfterDoOperation(e);
        }
        #endregion
    }
}

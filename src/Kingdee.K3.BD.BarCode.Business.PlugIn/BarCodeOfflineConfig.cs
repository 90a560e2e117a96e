/*
 * Handles the list's CREATEOFFLINEDB operation by building the offline SQLite file from the saved
 * configuration as a background job. It first opens a progress form, then queues a task that gives
 * the view session to BarCodeOfflineService and calls InitSQLiteFileByConfig. Failures are logged,
 * shown and pushed to the client. Either way, progress is set to 100 and the progress form is
 * closed.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码离线配置列表插件")]
    public class BarCodeOfflineConfig : AbstractListPlugIn
    {
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            // The operation code is upper-cased before the switch, so the configured code's letter
            // case does not matter, and all other operations pass through untouched.
            switch (e.Operation.Operation.ToUpperInvariant())
            {
                case "CREATEOFFLINEDB":
                    this.createOfflineDb();
                    break;
            }
        }

        private void createOfflineDb()
        {
            // The progress form opens before the task is queued, so its PageId is available when
            // the task closes it; its close callback does nothing.
            DynamicFormShowParameter processForm = ViewUtils.ShowProcessForm(this.View, delegate (FormResult t)
            {
                return;
            }, true, ResManager.LoadKDString("生成离线数据库中", "c49eba36c3f54df4", "APP_ISVPAAC2016062210550", new object[0]));
            // The completion callback below is empty because all cleanup happens in the finally
            // block of this task.
            MainWorker.QuequeTask(this.Context, delegate ()
            {
                try
                {
                    // The session is handed over through a static field before the build starts,
                    // so it is in place while InitSQLiteFileByConfig runs.
                    BarCodeOfflineService.Session = this.View.Session;
                    Kingdee.K3.BD.BarCode.ServiceHelper.BarCodeOfflineServiceHelper.InitSQLiteFileByConfig(this.Context, true);
                }
                catch (Exception e)
                {
                    string errMsg = string.Format(ResManager.LoadKDString("生成离线库异常：{0}", "81ba74c3d6a44a84", "APP_ISVPAAC2016062210550", new object[0]), e.Message);
                    UNWLogger.Info(this.Context, "BarCodeOfflineConfigList", errMsg);
                    this.View.ShowErrMessage(errMsg);
                    // The view is sent explicitly so that the error message queued from this
                    // background task reaches the client.
                    this.View.SendDynamicFormAction(this.View);
                }
                finally
                {
                    // Set whether the build succeeded or failed, so the progress value always ends
                    // at 100.
                    this.View.Session["ProcessRateValue"] = 100;
                    IDynamicFormView sucessView = this.View.GetView(processForm.PageId);
                    if (sucessView != null)
                    {
                        sucessView.Close();
                        this.View.SendDynamicFormAction(sucessView);
                    }
                }
            }, delegate (AsynResult t)
            {

            });
        }
    }
}

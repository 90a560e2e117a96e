/*
 * Keeps the offline configuration down to a single record and builds offline data for each
 * organization listed in its entry grid. Saving is cancelled whenever T_UN_OFFLINECONFIG holds any
 * row other than the one being saved. On CREATEOFFLINEDB, a progress form opens and a queued
 * background task runs. The task splits a progress share across the entry rows and calls
 * InitSQLiteFile once for each row that has an organization. As in the list plug-in, errors are
 * logged and shown, and progress always finishes at 100 before the progress form closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Util;
using Kingdee.BOS.Web.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.App;
using Kingdee.BOS.Resource;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码离线配置表单插件")]
    public class BarCodeOfflineConfigEdit : AbstractBillPlugIn
    {
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            // A new, unsaved bill has a null or blank key, which becomes 0, so the count covers
            // every existing record. When editing record 5, only records other than 5 are counted.
            object id = this.View.Model.GetPKValue() == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.View.Model.GetPKValue()) ? 0 : this.View.Model.GetPKValue();
            string strSql = "select count(1) from T_UN_OFFLINECONFIG where FID <> @id";
            List<SqlParam> para = new List<SqlParam> { };
            para.Add(new SqlParam("@id", KDDbType.Int64, id));
            int countNum = DBUtils.ExecuteScalar<int>(this.Context, strSql, 0, para.ToArray());
            // Any other record blocks the save, which holds the table to at most one
            // configuration.
            if (countNum > 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("仅允许存在一个【离线数据库配置】", "851ee892c0074649", "APP_ISVPAAC2016062210550", new object[0]), "", MessageBoxType.Notice);
                e.Cancel = true;
                return;
            }

        }

        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            switch (e.Operation.Operation.ToUpperInvariant())
            {
                case "CREATEOFFLINEDB":
                    this.createOfflineDb();
                    break;
            }
        }

        private void createOfflineDb()
        {
            DynamicFormShowParameter processForm = ViewUtils.ShowProcessForm(this.View, delegate (FormResult t)
            {
                return;
            }, true, ResManager.LoadKDString("生成离线数据库中", "c49eba36c3f54df4", "APP_ISVPAAC2016062210550", new object[0]));
            // The barcode range is read once, before queuing, and the same value is passed to
            // every organization's build.
            string outBarCodeRange = Convert.ToString(this.View.Model.GetValue("FOutBarCodeRange"));
            MainWorker.QuequeTask(this.Context, delegate ()
            {
                try
                {
                    int rowCount = this.View.Model.GetEntryRowCount("FEntity");
                    // Each row gets a quarter of its even share of 100, rounded down. For example,
                    // 3 rows give 100/3/4 ≈ 8.33, which becomes 8. With zero rows the quotient is
                    // infinite, Convert.ToInt32 throws, and the catch below reports the error.
                    BarCodeOfflineService.processNum = Convert.ToInt32(Math.Floor(100.0 / rowCount / 4));
                    BarCodeOfflineService.Session = this.View.Session;
                    for (int i = 0; i < rowCount; i++)
                    {
                        DynamicObject dOrg = this.View.Model.GetValue("FOrgId", i) as DynamicObject;
                        // Rows without an organization are skipped, but they still count toward
                        // the rowCount used for the progress share.
                        if (dOrg != null)
                        {
                            long orgId = Convert.ToInt64(dOrg["Id"]);
                            Kingdee.K3.BD.BarCode.ServiceHelper.BarCodeOfflineServiceHelper.InitSQLiteFile(this.Context, null, orgId, true, outBarCodeRange);
                        }
                    }
                }
                catch (Exception e)
                {
                    string errMsg = string.Format(ResManager.LoadKDString("生成离线库异常：{0}", "81ba74c3d6a44a84", "APP_ISVPAAC2016062210550", new object[0]), e.Message);
                    UNWLogger.Info(this.Context, "BarCodeOfflineConfigEdit", errMsg);
                    this.View.ShowErrMessage(errMsg, "", MessageBoxType.Notice);
                    // The view is sent explicitly so that the error queued from this background
                    // task reaches the client.
                    this.View.SendDynamicFormAction(this.View);
                }
                finally
                {
                    // Runs after success or failure, so the progress always ends at 100 and the
                    // progress form, if still open, is closed and sent to the client.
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

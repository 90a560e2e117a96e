/*
 * Handles the toolbar operations of a list of asynchronous scan-data records, each with a status,
 * a source type and a stored serialized context. BeforeDoOperation upper-cases the operation code
 * and sends the selected primary keys and the operation result to one handler. The status handlers
 * reload each record one at a time and write one row per record into the shared OperateResult
 * collection. The dispatch handlers first ask for confirmation, then reset qualifying records to
 * status 0 and pass them to background services. On their normal path, the data-changing handlers
 * end by refreshing the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{

    /// <summary>
    /// 异步盘点生成数据列表插件
    /// </summary>
    [Description("异步盘点生成数据列表插件")]
    public class AsyncBillScanDataList : AbstractListPlugIn
    {
        /// <summary>
        /// 之前执行
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            // The base handler runs before dispatch, and operation codes not listed in the switch
            // pass through with no further work.
            base.BeforeDoOperation(e);

            //获取操作结果
            IOperationResult opResult = e.Result;

            // The code is upper-cased, so a configured code matches whatever its casing; e.Ids
            // holds the primary keys selected in the list.
            switch (e.Operation.FormOperation.Operation.ToUpper())
            {
                // 点击立即执行
                case "EXECUTENOW":
                    // 执行立即生成数据
                    this.Execute(e.Ids, ref opResult);
                    break;
                case "UPDATESTATUS":
                    // 修改状态为待处理
                    this.UpdateStatus(e.Ids, ref opResult);
                    break;
                case "REASSEMBLYDATA":
                    // 重新组装数据
                    this.ReAssemblyData(e.Ids, ref opResult);
                    break;
                case "TBQUERYDETAIL":
                    // 查询处理过程
                    this.ShowAsyncBillScanBarCodeForm(e.Ids);
                    break;
                case "IMPORTDATA":
                    // 导入数据
                    this.ShowImportAsyncBillDataForm();
                    break;
                case "CREATESTOCKUP":
                    // 生成备货清单
                    this.CreateStockUp(e.Ids, ref opResult);
                    break;
                case "UPDATECONTEXT":
                    // 更新上下文
                    this.UpdateContext(e.Ids, ref opResult);
                    break;
            }

        }
        /// <summary>
        /// 重新组装数据
        /// </summary> 
        /// <param name="ids">选择数据</param>
        /// <param name="opResult">返回结果</param>
        public void ReAssemblyData(object[] ids, ref IOperationResult opResult)
        {
            List<object> list = new List<object>();
            try
            {
                // A null or empty selection shows an error and returns before any result row is
                // written.
                if (ids == null || ids.Length == 0)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要重新组装的数据！", "48aebdc592004f01", "APP_ISVPAAC2016062210550", new object[0]));
                    return;
                }

                // 操作集合
                OperateResultCollection operateResults = opResult.OperateResult;
                // index numbers the result rows and advances once for each record that loads or
                // throws, so an id whose Load returns null adds no row and uses no number.
                int index = 1;
                for (int i = 0; i < ids.Length; i++)
                {
                    // Each record has its own try, so a failure on one id becomes a warning row
                    // and the loop goes on to the next id.
                    try
                    {
                        // Convert.ToInt64 throws on a key that is not numeric, and that lands in
                        // the inner catch as a failed row for this record.
                        long id = Convert.ToInt64(ids[i]);
                        // The record is loaded by primary key with the list's own bill type, and
                        // FirstOrDefault gives null when nothing comes back.
                        DynamicObject dy = BusinessDataServiceHelper.Load(this.Context, new object[] { id }, this.ListView.BillBusinessInfo.GetDynamicObjectType()).FirstOrDefault();
                        // Only status "-1" qualifies for reassembly, and any other status gets a
                        // warning row with no change. For a "-1" record, the reassembly service is
                        // called first and the status is set to 0 only after it returns.
                        if(dy != null)
                        {
                            // 获取状态
                            string status = Convert.ToString(dy["Status"]);
                            // 当状态为失败时
                            if (status.Equals("-1"))
                            {
                                // 删除原有的条码记录
                                BarCodeAsyncServiceHelper.ReAssemblyData(this.Context, id);
                                // 修改状态为未处理
                                BarCodeAsyncServiceHelper.UpdateAsyncScanDataStatusById(this.Context, id, 0);

                                // RowIndex takes index before the increment, while PKValue, Name
                                // and Number read it after. So the first record gives RowIndex 1
                                // and Number "2".
                                operateResults.Add(new OperateResult
                                {
                                    RowIndex = index++,
                                    PKValue = ResManager.LoadKDString("重新组装：", "62b9705f5c8d40b2", "APP_ISVPAAC2016062210550", new object[0]) + index,
                                    Name = ResManager.LoadKDString("重新组装：", "62b9705f5c8d40b2", "APP_ISVPAAC2016062210550", new object[0]) + index,
                                    Number = index.ToString(),
                                    Message = ResManager.LoadKDString("重新组装，等待服务器运行！", "77e48ee5e50a40a1", "APP_ISVPAAC2016062210550", new object[0]),
                                    MessageType = MessageType.Normal,
                                    SuccessStatus = true
                                });
                                list.Add(id);
                            }
                            else
                            {
                                // A record that is not in status "-1" is left untouched and
                                // reported with SuccessStatus false and MessageType.Warning.
                                operateResults.Add(new OperateResult
                                {
                                    RowIndex = index++,
                                    PKValue = ResManager.LoadKDString("重新组装：", "62b9705f5c8d40b2", "APP_ISVPAAC2016062210550", new object[0]) + index,
                                    Name = ResManager.LoadKDString("重新组装：", "62b9705f5c8d40b2", "APP_ISVPAAC2016062210550", new object[0]) + index,
                                    Number = index.ToString(),
                                    Message = ResManager.LoadKDString("已执行成功或未执行，不可以重新组装数据！", "391f23813d7c4117", "APP_ISVPAAC2016062210550", new object[0]),
                                    MessageType = MessageType.Warning,
                                    SuccessStatus = false
                                });
                                
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception message is appended to the row text, so the user sees the
                        // cause for each record while the rest of the batch still runs.
                        operateResults.Add(new OperateResult
                        {
                            RowIndex = index++,
                            PKValue = ResManager.LoadKDString("重新组装：", "62b9705f5c8d40b2", "APP_ISVPAAC2016062210550", new object[0]) + index,
                            Name = ResManager.LoadKDString("重新组装：", "62b9705f5c8d40b2", "APP_ISVPAAC2016062210550", new object[0]) + index,
                            Number = index.ToString(),
                            Message = ResManager.LoadKDString("重新组装！失败原因：", "66cbeb35a93b4721", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message,
                            MessageType = MessageType.Warning,
                            SuccessStatus = false
                        });
                    }
                    
                }

                // The refresh runs once after the loop so the list shows every status change made
                // above.
                this.ListView.Refresh();
            }
            catch (Exception ex)
            {
                // The outer catch only sees failures outside the per-record try, such as reading
                // opResult.OperateResult. It logs the message and shows a dialog instead of
                // writing result rows.
                GALDETECLogger.Info(this.Context, "AsyncBillScanDataList ReAssemblyData", ResManager.LoadKDString("重新组装数据异常错误：", "5718411a4e534093", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message);
                View.ShowErrMessage(ResManager.LoadKDString("失败原因：", "19f20118d25d412a", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message, ResManager.LoadKDString("重新组装数据失败！", "8eb6da1ae9d947cc", "APP_ISVPAAC2016062210550", new object[0]));
            }

        }

        /// <summary>
        /// 修改状态
        /// </summary>
        /// <param name="ids">选择数据</param>
        /// <param name="opResult">返回结果</param>
        public object[] UpdateStatus(object[] ids, ref IOperationResult opResult)
        {
            // keys collects the ids whose status was actually reset and is returned on every path.
            // It is empty when the selection was empty or no record qualified; BeforeDoOperation
            // discards it.
            List<object> keys = new List<object>();
            try
            {
                if (ids == null || ids.Length == 0)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要修改的数据！", "9cf6aa998ae34f4d", "APP_ISVPAAC2016062210550", new object[0]));
                    return keys.ToArray();
                }

                // 操作集合
                OperateResultCollection operateResults = opResult.OperateResult;
                // Row numbering follows the same pattern as ReAssemblyData: one number for each
                // record that loads or throws.
                int index = 1;
                for (int i = 0; i < ids.Length; i++)
                {
                    try
                    {
                        long id = Convert.ToInt64(ids[i]);
                        DynamicObject dy = BusinessDataServiceHelper.Load(this.Context, new object[] { id }, this.ListView.BillBusinessInfo.GetDynamicObjectType()).FirstOrDefault();
                        // Only a failed record (status "-1") is moved back to status 0. Unlike
                        // ReAssemblyData, no reassembly call comes before the status update.
                        if(dy != null)
                        {
                            // 获取状态
                            string status = Convert.ToString(dy["Status"]);
                            // 当状态为失败时
                            if (status.Equals("-1"))
                            {
                                // 修改状态为未处理
                                BarCodeAsyncServiceHelper.UpdateAsyncScanDataStatusById(this.Context, id, 0);

                                // The id goes into keys only after the status update has returned
                                // without throwing, so keys and the Normal rows match one to one.
                                operateResults.Add(new OperateResult
                                {
                                    RowIndex = index++,
                                    PKValue = ResManager.LoadKDString("修改状态为待处理：", "d328a8365fe043b0", "APP_ISVPAAC2016062210550", new object[0]) + index,
                                    Name = ResManager.LoadKDString("修改状态为待处理：", "d328a8365fe043b0", "APP_ISVPAAC2016062210550", new object[0]) + index,
                                    Number = index.ToString(),
                                    Message = ResManager.LoadKDString("已修改状态为待处理，等待服务器运行！", "5666d23cf15e4d51", "APP_ISVPAAC2016062210550", new object[0]),
                                    MessageType = MessageType.Normal,
                                    SuccessStatus = true
                                });
                                keys.Add(id);
                            }
                            else
                            {
                                // Records in any status other than "-1" get a warning row and keep
                                // their status.
                                operateResults.Add(new OperateResult
                                {
                                    RowIndex = index++,
                                    PKValue = ResManager.LoadKDString("修改状态为待处理：", "d328a8365fe043b0", "APP_ISVPAAC2016062210550", new object[0]) + index,
                                    Name = ResManager.LoadKDString("修改状态为待处理：", "d328a8365fe043b0", "APP_ISVPAAC2016062210550", new object[0]) + index,
                                    Number = index.ToString(),
                                    Message = ResManager.LoadKDString("已执行成功或未执行，不可以修改状态为待处理！", "9982485006264324", "APP_ISVPAAC2016062210550", new object[0]),
                                    MessageType = MessageType.Warning,
                                    SuccessStatus = false
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        operateResults.Add(new OperateResult
                        {
                            RowIndex = index++,
                            PKValue = ResManager.LoadKDString("修改状态为待处理：", "d328a8365fe043b0", "APP_ISVPAAC2016062210550", new object[0]) + index,
                            Name = ResManager.LoadKDString("修改状态为待处理：", "d328a8365fe043b0", "APP_ISVPAAC2016062210550", new object[0]) + index,
                            Number = index.ToString(),
                            Message = ResManager.LoadKDString("修改状态为待处理失败！失败原因：", "3d5bda65324e429b", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message,
                            MessageType = MessageType.Warning,
                            SuccessStatus = false
                        });
                    }

                }

                // The list is refreshed before the keys are returned so the reset rows show their
                // new status at once.
                this.ListView.Refresh();
                return keys.ToArray();
            }
            catch (Exception ex)
            {
                // On an outer failure the method still returns whatever keys were collected before
                // the exception.
                GALDETECLogger.Info(this.Context, "AsyncBillScanDataList UpdateStatus", ResManager.LoadKDString("修改状态为待处理异常错误：", "c0733404f80a43e4", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message);
                View.ShowErrMessage(ResManager.LoadKDString("失败原因：", "19f20118d25d412a", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message, ResManager.LoadKDString("修改状态为待处理失败！", "95096425ab44493e", "APP_ISVPAAC2016062210550", new object[0]));
                return keys.ToArray();
            }
        }


        /// <summary>
        /// 执行数据
        /// </summary>
        /// <param name="ids">选择数据</param>
        /// <param name="opResult">返回结果</param>
        public void Execute(object[] ids,ref IOperationResult opResult)
        {
            // The try covers the selection check and the call that shows the confirmation prompt.
            // Loading and dispatch happen inside the answer callback.
            try
            {
                if (ids == null || ids.Length == 0)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要执行的数据！", "930241d097144fa0", "APP_ISVPAAC2016062210550", new object[0]));
                    return;
                }
                // 确认
                this.View.ShowMessage(ResManager.LoadKDString("是否确认立即生成数据", "66afcefb059046a1", "APP_ISVPAAC2016062210550", new object[0]), MessageBoxOptions.YesNo, delegate (MessageBoxResult result)
                {
                    // 当点击是时
                    if (result == MessageBoxResult.Yes)
                    {
                        // All selected ids are loaded in one call after the user answers Yes. A No
                        // answer leaves every record unchanged and skips the refresh.
                        DynamicObject[] dynamicObject = BusinessDataServiceHelper.Load(this.Context, ids, this.ListView.BillBusinessInfo.GetDynamicObjectType());
                        // dynamics gathers the records handed to
                        // BarCodeAsyncServiceHelper.RunAsync.
                        List<DynamicObject> dynamics = new List<DynamicObject>();

                        // dynamics1 gathers the records whose SourceType is "4", which go to
                        // TimingProcessingServiceHelper.RunScanDatas instead.
                        List<DynamicObject> dynamics1 = new List<DynamicObject>();
                        foreach (DynamicObject dy in dynamicObject)
                        {
                            // Both pending ("0") and failed ("-1") records qualify, and each is
                            // set to status 0 before it is queued. Records in any other status are
                            // skipped without a result row or a message.
                            if (dy != null)
                            {
                                // 获取盘点ID
                                long id = Convert.ToInt64(dy["Id"]);

                                // 获取状态
                                string status = Convert.ToString(dy["Status"]);
                                // 获取来源类型
                                string sourceType = Convert.ToString(dy["SourceType"]);
                                // 当状态为未处理或失败时
                                if (status.Equals("-1") || status.Equals("0"))
                                {
                                    // 修改状态为未处理
                                    BarCodeAsyncServiceHelper.UpdateAsyncScanDataStatusById(this.Context, id, 0);
                                    // SourceType is compared as a string after Convert.ToString.
                                    // For example, three qualifying records with source types 1, 4
                                    // and 2 send two records to RunAsync and one to RunScanDatas.
                                    if (sourceType == "4")
                                    {
                                        dynamics1.Add(dy);
                                    }
                                    else
                                    {
                                        dynamics.Add(dy);
                                    }
                                }
                            }
                        }
                        // Logs the user and organization from the current Context, which is the
                        // same context both services receive for the dispatched work.
                        GALDETECLogger.Info(this.Context, "AsyncBillScanDataList", "Run UserId=" + this.Context.UserId+ "UserName=" + this.Context.UserName + "OrgId=" + this.Context.CurrentOrganizationInfo.ID + "orgName=" + this.Context.CurrentOrganizationInfo.Name);
                        // Each service is called only when its own list has records, so a batch
                        // with no source type 4 never reaches RunScanDatas.
                        if (dynamics != null && dynamics.Count() > 0)
                        {

                            // 启动线程进行处理
                            BarCodeAsyncServiceHelper.RunAsync(this.Context, dynamics);
                        }
                        if (dynamics1 != null && dynamics1.Count() > 0)
                        {
                            TimingProcessingServiceHelper.RunScanDatas(this.Context, dynamics1);
                        }
                        // 更新列表
                        this.ListView.Refresh();
                    }
                    return;
                });
            }
            catch (Exception ex)
            {
                // The log entry names the Execute method, and the dialog shows the exception
                // message under the execute-failed title.
                GALDETECLogger.Info(this.Context, "AsyncBillScanDataList Execute", ResManager.LoadKDString("立即执行异常错误：", "836fd08fd5d04e5a", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message);
                View.ShowErrMessage(ResManager.LoadKDString("失败原因：", "19f20118d25d412a", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message, ResManager.LoadKDString("立即执行失败！", "1f0bff8a455242f4", "APP_ISVPAAC2016062210550", new object[0]));
            }

        }

        /// <summary>
        /// 查询单据条码明细
        /// </summary>
        /// <param name="ids"></param>
        private void ShowAsyncBillScanBarCodeForm(object[] ids)
        {
            // Without a selection the user gets an error and no form is opened.
            if (ids == null || ids.Length == 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请先选择数据！", "5104c6e7a0394b03", "APP_ISVPAAC2016062210550", new object[0]));
                return;
            }
            else
            {
                // 维护条码
                for (int i = 0; i < ids.Length; i++)
                {
                    // One lookup list form is opened for each selected id, so selecting three
                    // records opens three windows.
                    ListShowParameter listShowParameter = new ListShowParameter();
                    // 过滤
                    ListRegularFilterParameter listRegularFilterParameter = new ListRegularFilterParameter();
                    // The filter limits the barcode detail list to rows whose FSCANDATAID equals
                    // this record's key. The key goes through Convert.ToInt64 first, so a
                    // non-numeric id throws at that point, after the forms for earlier ids have
                    // already opened.
                    listRegularFilterParameter.Filter = "FSCANDATAID='" + Convert.ToInt64(ids[i]) + "' ";
                    listShowParameter.ListFilterParameter = listRegularFilterParameter;
                    // The list opens in lookup mode as a base-data list with multi-select, shows
                    // approved rows and hides used ones, and is parented to this page.
                    listShowParameter.IsLookUp = true;
                    listShowParameter.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.BaseList);
                    listShowParameter.IsShowUsed = false;
                    listShowParameter.IsShowApproved = true;
                    listShowParameter.ParentPageId = this.View.PageId;
                    listShowParameter.MultiSelect = true;
                    // BD_AsyncBillScanBarCode is the form id of the barcode detail list that the
                    // filter above applies to.
                    listShowParameter.FormId = "BD_AsyncBillScanBarCode";
                    this.View.ShowForm(listShowParameter);
                }
            }

        }

        /// <summary>
        /// 导入数据
        /// </summary>
        private void ShowImportAsyncBillDataForm() 
        {
            // Opens the import form as an 800 by 400 child of this page. Whatever result it
            // returns, its close callback refreshes the list so imported records appear.
            DynamicFormShowParameter ArchiveFileParameter = new DynamicFormShowParameter();
            ArchiveFileParameter.FormId = "BD_AsyncScanBillDataImport";
            ArchiveFileParameter.Height = 400;
            ArchiveFileParameter.Width = 800;
            ArchiveFileParameter.ParentPageId = this.View.PageId;
            this.View.ShowForm(ArchiveFileParameter, delegate (FormResult result)
            {
                this.ListView.Refresh();
                return;
            });
        }

        /// <summary>
        /// 生成备货清单
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="opResult"></param>
        public void CreateStockUp(object[] ids, ref IOperationResult opResult)
        {
            // Uses the same confirm, load and filter flow as Execute, but every qualifying record
            // goes to BarCodeStockUpServiceHelper whatever its SourceType.
            try
            {
                if (ids == null || ids.Length == 0)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要执行的数据！", "930241d097144fa0", "APP_ISVPAAC2016062210550", new object[0]));
                    return;
                }
                // 确认
                this.View.ShowMessage(ResManager.LoadKDString("是否确认立即生成数据", "66afcefb059046a1", "APP_ISVPAAC2016062210550", new object[0]), MessageBoxOptions.YesNo, delegate (MessageBoxResult result)
                {
                    // 当点击是时
                    if (result == MessageBoxResult.Yes)
                    {
                        // All selected ids are loaded in one call, and only after the user
                        // confirms with Yes.
                        DynamicObject[] dynamicObject = BusinessDataServiceHelper.Load(this.Context, ids, this.ListView.BillBusinessInfo.GetDynamicObjectType());
                        List<DynamicObject> dynamics = new List<DynamicObject>();
                        foreach (DynamicObject dy in dynamicObject)
                        {
                            // As in Execute, only status "-1" or "0" qualifies, and each
                            // qualifying record is set to status 0 before it is queued.
                            if (dy != null)
                            {
                                // 获取盘点ID
                                long id = Convert.ToInt64(dy["Id"]);

                                // 获取状态
                                string status = Convert.ToString(dy["Status"]);
                                // 当状态为未处理或失败时
                                if (status.Equals("-1") || status.Equals("0"))
                                {
                                    // 修改状态为未处理
                                    BarCodeAsyncServiceHelper.UpdateAsyncScanDataStatusById(this.Context, id, 0);
                                    // After the loop the stock-up service is called even when no
                                    // record qualified, and in that case it receives an empty
                                    // list.
                                    dynamics.Add(dy);
                                }
                            }
                        }
                        // 启动线程进行处理
                        BarCodeStockUpServiceHelper.RunAsync(this.Context, dynamics);

                        // 更新列表
                        this.ListView.Refresh();
                    }
                    return;
                });
            }
            catch (Exception ex)
            {
                // The log entry names CreateStockUp, while the dialog reuses the execute-failed
                // title text.
                GALDETECLogger.Info(this.Context, "AsyncBillScanDataList CreateStockUp", ResManager.LoadKDString("生成备货清单异常错误：", "9fcf1be17d084c74", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message);
                View.ShowErrMessage(ResManager.LoadKDString("失败原因：", "19f20118d25d412a", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message, ResManager.LoadKDString("立即执行失败！", "1f0bff8a455242f4", "APP_ISVPAAC2016062210550", new object[0]));
            }
        }

        /// <summary>
        /// 更新上下文
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="opResult"></param>
        private void UpdateContext(object[] ids, ref IOperationResult opResult)
        {
            // Rewrites the stored FCONTEXT of the selected records to the current session's
            // serialized context. A record is skipped when its stored context already points to
            // the same database.
            try
            {
                if (ids == null || ids.Length == 0)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要修改的数据！", "9cf6aa998ae34f4d", "APP_ISVPAAC2016062210550", new object[0]));
                    return;
                }
                // 需要更新的ID
                List<long> lstUpdateIds = new List<long>();
                // Unlike the status handlers, there is no per-record try here. One failing load or
                // context parse aborts the whole run before anything is written.
                for (int i = 0; i < ids.Length; i++)
                {
                    long id = Convert.ToInt64(ids[i]);
                    DynamicObject dy = BusinessDataServiceHelper.Load(this.Context, new object[] { id }, this.ListView.BillBusinessInfo.GetDynamicObjectType()).FirstOrDefault();
                    if (dy != null)
                    {
                        // 获取上下文
                        string context = Convert.ToString(dy["Context"]);
                        // A record with an empty or whitespace context is always updated. A record
                        // with a context is parsed by BarCodeAsyncService.GetContext and skipped
                        // only when its DBId equals the current DBId.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(context))
                        {
                            // 解析上下文
                            Context context1 = new BarCodeAsyncService().GetContext(context);
                            // 跳过不需要更新的
                            if (this.Context.DBId == context1.DBId)
                            {
                                continue; 
                            }
                        }
                        // For example, records 101 (same DBId), 102 (other DBId) and 103 (no
                        // context) leave lstUpdateIds holding 102 and 103.
                        lstUpdateIds.Add(id);
                    }
                }
                // 当前需要更新的上下文
                string curContext = KDObjectConverter.SerializeObject(this.Context);
                // The statement is skipped when the list is empty, which avoids an IN clause with
                // no values.
                if (lstUpdateIds.Count > 0)
                {
                    // 更新SQL
                    var sqlText = string.Format("UPDATE T_BD_ASYNCBILLSCANDATA SET FCONTEXT=@FCONTEXT where FID IN ({0});", string.Join(",", lstUpdateIds.ToArray()));
                    // The ids are longs joined with commas, for example "102,103", while the
                    // context text is passed as the @FCONTEXT parameter.
                    List<SqlParam> sqlParams = new List<SqlParam> { new SqlParam("@FCONTEXT", KDDbType.String, curContext) };
                    // 更新数据
                    DBUtils.Execute(this.Context, sqlText, sqlParams);
                }
                // 更新列表
                this.ListView.Refresh();

            }
            catch (Exception ex)
            {
                // The log keeps the full exception text with its stack trace through ex.ToString,
                // while the user sees only ex.Message.
                GALDETECLogger.Info(this.Context, "AsyncBillScanDataList ", "UpdateContext ERR" + ex.ToString());
                View.ShowErrMessage(ResManager.LoadKDString("失败原因：", "19f20118d25d412a", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message);
            }
        }
    }
}

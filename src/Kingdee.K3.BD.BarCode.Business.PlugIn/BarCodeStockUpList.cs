/*
 * List plug-in for the barcode stock-up list. The custom open parameter FStockUpType ("Task" or
 * "Scan") decides both which rows the list shows and how the toolbar operations behave.
 * PrepareFilterParameter adds that type to the list filter. BeforeDoOperation sends CreateBill,
 * CreateSummarized, Delete and Edit to helper methods, which load the selected bills, check the
 * FCreateStatus, FIsErrorBarcode and FIsSummarized flags, ask for confirmation and then call the
 * barcode services. Work placed inside a Yes callback runs only after BeforeDoOperation has
 * returned. A Scan-mode delete is cancelled once, and is re-invoked only after the user confirms
 * and the summary rows have been rebuilt; the _afterConfirm field carries the state across that
 * re-entry.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码备货清单列表插件
    /// </summary>
    [Description("条码备货清单列表插件")]
    public class BarCodeStockUpList : AbstractListPlugIn
    {
        /// <summary>
        /// 用于表示为确认前置操作
        /// </summary>
        private bool _afterConfirm = false;
        /// <summary>
        /// Adds nothing to the base initialization.
        /// </summary>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
        }

        /// <summary>
        /// 准备过滤参数
        /// </summary>
        /// <param name="e">Kingdee.BOS.Core.List.PlugIn.Args.FilterArgs</param>
        public override void PrepareFilterParameter(FilterArgs e)
        {
            //根据备货类型进行过滤
            if ( this.View.OpenParameter.GetCustomParameter("FStockUpType").Equals("Task"))
            {
                // An empty filter becomes just the type condition; otherwise the type condition is
                // ANDed on. For example, "FBillNo='A'" becomes "FBillNo='A' AND
                // FStockUpType='Task'". A type other than Task or Scan leaves the filter
                // unchanged.
                e.FilterString = ObjectUtils.IsNullOrEmptyOrWhiteSpace(e.FilterString) ? " FStockUpType='Task' " : e.FilterString + " AND FStockUpType='Task'";
            }
            else if (this.View.OpenParameter.GetCustomParameter("FStockUpType").Equals("Scan"))
            {
                e.FilterString = ObjectUtils.IsNullOrEmptyOrWhiteSpace(e.FilterString) ? "  FStockUpType='Scan'" : e.FilterString + " AND FStockUpType='Scan' ";
            }

            // The base call runs after the type condition is added, so the framework receives the
            // combined filter.
            base.PrepareFilterParameter(e);
        }

        /// <summary>
        /// 当点击工具按钮时触发
        /// </summary>
        /// <param name="e">Kingdee.BOS.Core.DynamicForm.PlugIn.Args.BeforeDoOperationEventArgs</param>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);
            IOperationResult opResult = e.Result;    //操作结果
            // The key is upper-cased so the case labels match however the operation key is cased
            // in the form metadata.
            string sOperationKey = e.Operation.FormOperation.Operation.ToUpper(); ;    //操作Key 
            switch (sOperationKey)
            {
                // In Task mode CreateBill ignores the selection and works on all stock-up lists.
                // In Scan mode only the selected ids are passed on.
                case "CREATEBILL"://基于备货任务明细进行备货 除了此处 CreateBill 表示生成/回写条码备货清单之外，其它按钮，插件中自定义名称
                    {
                        //判断当前按钮对应的生成类型
                        if (this.View.OpenParameter.GetCustomParameter("FStockUpType").Equals("Task"))
                        {
                            CreateBill();
                        }
                        else if (this.View.OpenParameter.GetCustomParameter("FStockUpType").Equals("Scan"))
                        {
                            // The helper validates the selection and may show a confirmation
                            // dialog; the actual bill creation happens later, in that dialog's
                            // callback.
                            this.CreateBillByGeneralStockUp((object[])e.Ids, ref opResult);
                        }
                        break;
                    }
                case "CREATESUMMARIZED":    //生成条码备货汇总表
                        {
                            // Summarizing is handled only for Scan lists; in Task mode this branch
                            // does nothing here.
                            if (this.View.OpenParameter.GetCustomParameter("FStockUpType").Equals("Scan"))
                            {
                                this.SummarizedStockUpList((object[])e.Ids, ref opResult);
                            }
                        }
                    break;
                case "DELETE":        //重写删除
                    {
                        if (this.View.OpenParameter.GetCustomParameter("FStockUpType").Equals("Scan"))
                        {
                            // In Scan mode an empty selection stops the delete with a message
                            // before any confirmation is asked.
                            if ((object[])e.Ids == null || ((object[])e.Ids).Length == 0)
                            {
                                this.View.ShowErrMessage(ResManager.LoadKDString("请先选择需要汇总的备货清单！", "81968573961646aa", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Advise);
                                return;
                            }
                            // The second pass arrives here from InvokeFormOperation after the user
                            // confirmed. The flag is cleared and the method returns without
                            // cancelling, so the platform delete goes ahead.
                            if (this._afterConfirm)
                            {
                                this._afterConfirm = false;
                                return;
                            }
                            // First pass: the confirmation is asynchronous, so the delete is
                            // cancelled below and run again from the callback only if the user
                            // answers Yes.
                            this.View.ShowMessage(ResManager.LoadKDString("是否确认删除", "27f7021370b6435f", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, delegate (MessageBoxResult resultn)
                            {
                                if (resultn == MessageBoxResult.Yes)
                                {
                                    this._afterConfirm = true;
                                    // ChangeStockSumQty sets _afterConfirm back to false when any
                                    // selected record is already generated. In that case the check
                                    // below skips the re-invoke and nothing is deleted.
                                    ChangeStockSumQty((object[])e.Ids); //减去备货总数量
                                    if (this._afterConfirm)
                                        this.View.InvokeFormOperation(e.Operation.FormOperation.Id);
                                }
                            }, "", MessageBoxType.Advise);
                            // Cancels the original delete so that no record is removed before the
                            // summary rows have been updated.
                            e.Cancel = true;
                        }

                    }
                    break;
                case "EDIT":        // 重写编辑
                    {
                        if (this.View.OpenParameter.GetCustomParameter("FStockUpType").Equals("Scan"))
                        {
                            //当控制 “已参与汇总的单据允许在条码备货清单界面进行调整” 为 关闭 时，用户在条码备货清单界面只能参与汇总的单据，不允许更改
                            if ((object[])e.Ids == null || ((object[])e.Ids).Length == 0)
                            {
                                return;
                            }
                            // Every selected bill is loaded to read its FIsSummarized flag, which
                            // decides whether editing is allowed.
                            var dynamicObjects = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(Context, (object[])e.Ids, ListView.BillBusinessInfo.GetDynamicObjectType());
                            if (dynamicObjects != null && dynamicObjects.Count() > 0)
                            {
                                foreach (var dynamicObject in dynamicObjects)
                                {
                                    // The flag is read as text and parsed, so the stored value
                                    // must convert to "True" or "False".
                                    var FIsSummarized = Convert.ToBoolean(Convert.ToString(dynamicObject["FIsSummarized"]));
                                    if (FIsSummarized == true)
                                    {
                                        this.View.ShowErrMessage(ResManager.LoadKDString("当前记录已生成条码备货汇总，如需修改，请先到【条码备货汇总】中取消汇总", "9c7fc4c433294b6b", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Advise);
                                        e.Cancel = true;
                                        // The first summarized record cancels the edit for the
                                        // whole selection and shows the message only once.
                                        break;
                                    }
                                }
                            }
                        }

                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// 基于备货任务明细进行备货 除了此处 CreateBill 表示生成/回写条码备货清单之外，其它按钮，插件中自定义名称
        /// </summary>
        public void CreateBill()
        {
            // The service call receives only the context, not the list selection, so every pending
            // stock-up list is processed. Because the work runs in the Yes callback, it happens
            // after the toolbar operation has returned.
            this.View.ShowMessage(ResManager.LoadKDString("是否确认执行所有备货清单？", "b6ace5c2ff914460", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, delegate (MessageBoxResult result)
            {
                if (result == MessageBoxResult.Yes)
                {
                    BarCodeTaskServiceHelper.StockUpListCreateBill(Context);
                    // The completion message is shown whatever the service did; no result from it
                    // is read.
                    this.View.ShowMessage(ResManager.LoadKDString(ResManager.LoadKDString("执行结束！", "159665c40531405b", "APP_ISVPAAC2016062210550"), "159665c40531405b", "APP_ISVPAAC2016062210550"), MessageBoxType.Advise);
                }
            }, "", MessageBoxType.Advise);

        }

        /// <summary>
        /// 通用备货表生成/更新单据 只更新当前生成状态为未生成的数据  
        /// </summary>
        /// <param name="opResult"></param>
        public void CreateBillByGeneralStockUp(object[] ids, ref IOperationResult opResult)
        {
            // Any exception during validation or setup is logged and shown to the user instead of
            // being passed on to the platform.
            try
            {
                //生成前次判断
                //1、生成状态均为“生成”，且生成的来源为条码备货清单时提示 存在已生成的需要重新选择！  
                //2、存在已生成的异常条码，进行提示，如果有异常条码一并生成 存在异常的不允许生单 需要重新选择
                if (ids == null || ids.Length == 0)
                {
                    View.ShowErrMessage(ResManager.LoadKDString("请先选择需要生成/更新单据的记录！", "7ca4abf1915a4f89", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Advise);
                    return;
                }
                // The selected bills are loaded in full so their status flags and header field
                // values can be checked.
                var dynamicObjects = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(Context, ids, ListView.BillBusinessInfo.GetDynamicObjectType());
                if (dynamicObjects != null)
                {
                    foreach (var dynamicObject in dynamicObjects)
                    {
                        if (dynamicObject != null)
                        {
                            var createStatus = Convert.ToString(dynamicObject["FCreateStatus"]);
                            var isErrorCode = Convert.ToBoolean(Convert.ToString(dynamicObject["FIsErrorBarcode"]));
                            // A status of "1" marks an already generated record. A single
                            // generated or error-barcode record rejects the whole selection.
                            if (createStatus.Equals("1") || isErrorCode == true)  //不允许选择生成状态为“已生成”或者异常条码的记录
                            {
                                this.View.ShowErrMessage(ResManager.LoadKDString(ResManager.LoadKDString("不允许选择生成状态为“已生成”或者异常条码的记录！", "40bcc98551ea4542", "APP_ISVPAAC2016062210550"), "40bcc98551ea4542", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Advise);
                                return;
                            }
                            var isSummarized = Convert.ToBoolean(Convert.ToString(dynamicObject["FIsSummarized"]));
                            // Summarized records must be generated from the summary form, so one
                            // of them also rejects the whole selection.
                            if (isSummarized == true)
                            {
                                this.View.ShowErrMessage(ResManager.LoadKDString("存在已参与汇总的数据，请到【条码备货汇总】中执行生成!", "59a6e6ac1ffb4603", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Advise);
                                return;
                            }
                        }
                    }
                }
                //按照单据生成分组
                var data = from p in dynamicObjects
                           group p by p["FScanConfigId"] into g
                           select g;
                // Records are grouped by scan configuration, because each configuration defines
                // its own bill type and header fields. A group with an empty configuration id is
                // skipped.
                foreach (var group in data)
                {
                    var FScanConfigId = Convert.ToString(group.Key);
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(FScanConfigId))
                    {
                        // The creation arguments come from the scan configuration. IsHavingSource
                        // tells whether the bill is pushed from a source bill or built without
                        // one.
                        CreateBillModel createBillArgs = BarCodeBillServiceHelper.InitCreateBillArgs(Context, Convert.ToInt64(FScanConfigId));
                        var stockUpArray = group.ToArray();
                        // Without a source bill, all records in the group feed one set of header
                        // values, so their header fields must agree before generation.
                        if (!createBillArgs.IsHavingSource)
                        {
                            //判断相同扫描配置下的单据头各项字段的值得一致性
                            var headFieldList = new List<ScanConfigFieldModel>();
                            var headTips = String.Empty;
                            // GetFieldList returns the configured field mappings; headTips
                            // receives any message from it and is not read here.
                            headFieldList = BarCodeStockUpServiceHelper.GetFieldList(Context, createBillArgs, ref headTips);
                            //方案一： 将关键字段拼为字符传，作为对比的依据
                            var headString = String.Empty;
                            foreach (var stockupObject in stockUpArray)
                            {
                                //获取单据头字段用于对比信息
                                var stockUpHeadString = String.Empty;
                                foreach (var filed in headFieldList)
                                {
                                    // Only header fields are compared. Entry fields and the
                                    // FBILLCODE mapping are left out.
                                    if (!filed.FieldIsEntry && !StringUtils.EqualsIgnoreCase(filed.BarcodeFieldKey, "FBILLCODE"))
                                    {
                                        // Base-data fields are compared by their "_Id" property,
                                        // so two records that point to the same base record match.
                                        // Values are joined with no separator: for example, org
                                        // 100 and remark "x" give "100x".
                                        stockUpHeadString += (((filed.Field is BaseDataField)) ? Convert.ToString(stockupObject[filed.Field.PropertyName + "_Id"]) : Convert.ToString(stockupObject[filed.Field.PropertyName]));
                                    }
                                }
                                // The first record with a non-empty key becomes the reference. A
                                // record whose key is empty cannot set the reference or cause a
                                // mismatch.
                                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(headString))
                                {
                                    headString = stockUpHeadString;
                                }
                                else if ((!ObjectUtils.IsNullOrEmptyOrWhiteSpace(headString)) && (!headString.Equals(stockUpHeadString)))
                                {
                                    // A key that differs from the reference, for example "100x"
                                    // against "100y", stops the whole operation with no bills
                                    // generated.
                                    this.View.ShowErrMessage(ResManager.LoadKDString("选择的数据中存在无源单的业务，需确保相同扫描配置的数据中单据头字段的信息一致！", "4e880466f4a44225", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Advise);
                                    return;
                                }
                            }
                        }
                    }
                }
                this.View.ShowMessage(ResManager.LoadKDString("是否需要将选择的条码备货清单生成/更新单据？", "4ab9f8e502254878", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, delegate (MessageBoxResult result)
                {
                    if (result == MessageBoxResult.Yes)
                    {
                        // The service receives every loaded record from all groups, and its
                        // returned text is added to the completion message.
                        var errTips = BarCodeStockUpServiceHelper.CreateBillByGeneralStockUp(Context, dynamicObjects);
                        this.View.ShowMessage(ResManager.LoadKDString("执行结束！", "159665c40531405b", "APP_ISVPAAC2016062210550") + errTips, MessageBoxType.Advise);
                    }
                }, "", MessageBoxType.Advise);
            }
            catch (Exception ex)
            {
                // The error is logged with the method name before the message is shown.
                UNWLogger.Info(Context, "BarCodeStockUpList CreateBillByGeneralStockUp", ResManager.LoadKDString("生成备货清单异常错误：", "9fcf1be17d084c74", "APP_ISVPAAC2016062210550") + ex.Message);
                View.ShowErrMessage(ResManager.LoadKDString("失败原因：", "19f20118d25d412a", "APP_ISVPAAC2016062210550") + ex.Message, ResManager.LoadKDString("生成备货清单失败！", "64cda1bc647f41b2", "APP_ISVPAAC2016062210550"), MessageBoxType.Advise);
            }
        }


        /// <summary>
        /// 汇总备货清单 记入【条码备货汇总】
        /// </summary>
        /// <param name="opResult"></param>
        public void SummarizedStockUpList(object[] ids, ref IOperationResult opResult)
        {
            try
            {
                if (ids == null || ids.Length == 0)
                {
                    // An empty selection is rejected before anything is loaded.
                    View.ShowErrMessage(ResManager.LoadKDString("请先选择需要汇总的备货清单！", "81968573961646aa", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Advise);
                    return;
                }

                // The selection count is kept for the final message. It counts the requested ids,
                // not the records that load successfully.
                var sumCount = ids.Length;

                var dynamicObjects = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(Context, ids, ListView.BillBusinessInfo.GetDynamicObjectType());
                if (dynamicObjects != null && dynamicObjects.Count() > 0)
                {
                    // The first record's source number, scan configuration and organization form
                    // the reference that every other selected record must match.
                    string sourceNo = Convert.ToString(dynamicObjects[0]["FSOURCENO"]);
                    string scanConfigId = Convert.ToString(dynamicObjects[0]["FSCANCONFIGID"]);
                    string orgId = Convert.ToString(dynamicObjects[0]["FORGID"]);

                    foreach (var dynamicObject in dynamicObjects)
                    {
                        if (dynamicObject != null)
                        {
                            var createStatus = Convert.ToString(dynamicObject["FCreateStatus"]);
                            var isErrorCode = Convert.ToBoolean(Convert.ToString(dynamicObject["FIsErrorBarcode"]));
                            // As in generation, a generated or error-barcode record rejects the
                            // whole selection.
                            if (createStatus.Equals("1") || isErrorCode == true)  //不允许选择生成状态为“已生成”或者异常条码的记录
                            {
                                this.View.ShowErrMessage(ResManager.LoadKDString("不允许选择生成状态为“已生成”或者异常条码的记录！", "40bcc98551ea4542", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Advise);
                                return;
                            }
                            string newSourceNo = Convert.ToString(dynamicObject["FSOURCENO"]);
                            string newScanConfigId = Convert.ToString(dynamicObject["FSCANCONFIGID"]);
                            string neworgId = Convert.ToString(dynamicObject["FORGID"]);
                            // The source number is compared without regard to case. The scan
                            // configuration and organization ids must match exactly.
                            if ((!StringUtils.EqualsIgnoreCase(sourceNo, newSourceNo)) || (!scanConfigId.Equals(newScanConfigId))
                                || (!orgId.Equals(neworgId)))
                            {
                                this.View.ShowErrMessage(ResManager.LoadKDString("请选择同一源单编号、同一扫描配置、同一组织！", "7ba810e9f0824360", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Advise);
                                return;
                            }
                        }
                    }

                    //定义BarCodeStockUpService的实例，调用其方法
                    BarCodeStockUpService barCodeStock = new BarCodeStockUpService();
                    // All records share one scan configuration, so a single set of creation
                    // arguments built from it serves the whole batch.
                    CreateBillModel createBillArgs = BarCodeBillServiceHelper.InitCreateBillArgs(Context, Convert.ToInt64(scanConfigId));

                    //返回执行条数
                    var sumSuccessCount = 0;
                    // SumStockUpList writes the summary and returns a count through
                    // sumSuccessCount. The message shows that count in its "ignored" slot, next to
                    // the number selected.
                    barCodeStock.SumStockUpList(Context, createBillArgs, dynamicObjects, ref sumSuccessCount);
                    this.View.ShowMessage(String.Format(ResManager.LoadKDString(" 汇总操作完成，共选中{0}行数据，忽略其中{1}行已参与汇总的数据！", "67b84a120c324797", "APP_ISVPAAC2016062210550"), sumCount, sumSuccessCount), MessageBoxType.Advise);
                }

            }
            catch (Exception ex)
            {
                // Any failure is shown to the user as the raw exception message.
                View.ShowErrMessage(ex.Message, "", MessageBoxType.Advise);  //汇总失败！
            }
        }

        /// <summary>
        /// 减去备货总数量 删除时
        /// </summary>
        public void ChangeStockSumQty(object[] ids)
        {
            // Loads the bills chosen for deletion. Any summary row that lists one of them must be
            // removed and rebuilt from its remaining members.
            var dynamicObjects = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(Context, ids, ListView.BillBusinessInfo.GetDynamicObjectType());
            List<DynamicObject> sumList = new List<DynamicObject>();
            if (dynamicObjects != null && dynamicObjects.Count() > 0)
            {
                StringBuilder overallSql = new StringBuilder();
                foreach (var dynamicObject in dynamicObjects)
                {
                    var createStatus = Convert.ToString(dynamicObject["FCreateStatus"]);
                    // A generated record aborts the delete. Clearing _afterConfirm stops the
                    // caller from re-invoking the operation.
                    if (createStatus.Equals("1"))  //不允许选择生成状态为“已生成”的记录
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("不允许删除生成状态为“已生成”的记录！", "666bafa5219d47b5", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Advise);
                        this._afterConfirm = false;
                        return;
                    }
                    var isSummarized = Convert.ToBoolean(Convert.ToString(dynamicObject["FIsSummarized"]));
                    if (isSummarized == true)
                    {
                        // Summarized records are kept in sumList for the matching step that
                        // follows.
                        sumList.Add(dynamicObject);
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(overallSql))
                        {
                            // FSTOCKUPID holds a comma-separated list of stock-up ids, and each
                            // subquery tags its rows with the searched id in column A. For
                            // example, id 655 yields "SELECT FID,FSTOCKUPID,655 AS A ... LIKE
                            // '%655%'".
                            overallSql.AppendFormat(@"SELECT FID,FSTOCKUPID,{0} AS A FROM T_UN_BARCODESTOCKUPSUM WHERE FSTOCKUPID LIKE '%{0}%'", Convert.ToString(dynamicObject["Id"]));
                        }
                        else
                        {
                            // Later ids are added as UNION ALL branches, so one round trip returns
                            // the candidate rows for all summarized records.
                            overallSql.AppendFormat(@"UNION ALL SELECT FID,FSTOCKUPID,{0} AS A  FROM T_UN_BARCODESTOCKUPSUM WHERE FSTOCKUPID LIKE '%{0}%'", Convert.ToString(dynamicObject["Id"]));
                        }
                    }
                }
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(overallSql))
                {
                    // The result is turned into an array once, because it is searched again for
                    // every summarized record.
                    var arrSum = DBUtils.ExecuteDynamicObject(Context, overallSql.ToString()).ToArray();

                    Dictionary<string, List<string>> rs = new Dictionary<string, List<String>>();
                    foreach (var stockUp in sumList)
                    {
                        //ids   "654,655,656" 要先移除当前id newstockId
                        var newStockId = Convert.ToString(stockUp["Id"]);
                        // LIKE also matches substrings, so 655 would find "6550". Splitting
                        // FSTOCKUPID and requiring an exact member keeps only the true summary
                        // row.
                        var groupItem = arrSum.Where(p => p["A"].ToString().Equals(newStockId) && Convert.ToString(p["FSTOCKUPID"]).Split(',').Contains(newStockId)).FirstOrDefault();
                        // rs maps each summary FID to the ids that remain in it. For example,
                        // "654,655,656" with 655 deleted becomes [654,656].
                        if (!rs.ContainsKey(Convert.ToString(groupItem["FID"])))
                        {
                            var subIds = Convert.ToString(groupItem["FSTOCKUPID"]).Split(',');
                            subIds = subIds.Where(val => val != newStockId).ToArray();
                            rs.Add(Convert.ToString(groupItem["FID"]), subIds.ToList());
                        }
                        else
                        {
                            // A second deleted record from the same summary is removed from the
                            // list already reduced. Deleting 656 as well leaves [654].
                            var oldIds = rs[Convert.ToString(groupItem["FID"])].ToArray();
                            oldIds = oldIds.Where(val => val != newStockId).ToArray();
                            rs[Convert.ToString(groupItem["FID"])] = oldIds.ToList();
                        }
                    }

                    if (rs != null)
                    {
                        StringBuilder execSql = new StringBuilder();
                        var sumIds = rs.Keys.ToList();
                        // Every summary row touched by the deletion is dropped, including rows
                        // that will be rebuilt below.
                        execSql.AppendFormat(@"DELETE FROM T_UN_BARCODESTOCKUPSUM WHERE FID IN ('{0}');", string.Join("','", sumIds));

                        //已参与汇总的单据，需要重置近参与汇总的状态  还原为未参与汇总的状态
                        StringBuilder historyBuilder = new StringBuilder();

                        foreach (var kv in rs)
                        {
                            // Summaries with no remaining ids add nothing to the reset list.
                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(kv.Value) && kv.Value.Count() > 0)
                            {
                                // The remaining ids of all summaries are joined into one quoted
                                // list, for example 654','700, which fills the IN clause below.
                                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(historyBuilder))
                                    historyBuilder.Append(string.Join("','", kv.Value.ToArray()));
                                else
                                    historyBuilder.Append("','" + string.Join("','", kv.Value.ToArray()));
                            }
                        }

                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(historyBuilder))
                        {
                            // Remaining members are marked as not summarized so they can be
                            // summarized again. The records being deleted are not reset.
                            execSql.AppendFormat(@"UPDATE T_UN_BARCODESTOCKUPLIST SET FISSUMMARIZED=0 WHERE FID IN ('{0}');"
                                , historyBuilder.ToString());
                        }
                        // The DELETE and the UPDATE are sent together in a single batch.
                        DBUtils.Execute(Context, execSql.ToString());

                        //需要用新剩下的数据再汇总一遍
                        foreach (var kv in rs)
                        {
                            // Each summary that still has members is rebuilt from them, so the
                            // summary ends up without the deleted records, for example from 654
                            // alone.
                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(kv.Value) && kv.Value.Count() > 0)
                            {
                                var filterString = string.Format("FID IN ('{0}')", string.Join("','", kv.Value.ToArray()));
                                // The remaining members are reloaded with a header filter on their
                                // FIDs, so the summary is rebuilt from their current values.
                                var dynamicObjects1 = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(Context, ListView.BillBusinessInfo, null, OQLFilter.CreateHeadEntityFilter(filterString));

                                if (dynamicObjects1 != null && dynamicObjects1.Count() > 0)
                                {
                                    // The first reloaded record's scan configuration is used for
                                    // the whole group.
                                    string scanConfigId = Convert.ToString(dynamicObjects1[0]["FSCANCONFIGID"]);
                                    //定义BarCodeStockUpService的实例，调用其方法
                                    BarCodeStockUpService barCodeStock = new BarCodeStockUpService();
                                    CreateBillModel createBillArgs = BarCodeBillServiceHelper.InitCreateBillArgs(Context, Convert.ToInt64(scanConfigId));
                                    var sumSuccessCount = 0;
                                    // The count returned by this rebuild is not read.
                                    barCodeStock.SumStockUpList(Context, createBillArgs, dynamicObjects1, ref sumSuccessCount);
                                }
                            }
                        }

                    }

                }
            }
        }

        /// <summary>
        /// 已参与汇总的记录进行提示并取消
        /// </summary>
        public void Tips(object[] ids, ref bool cancle)
        {
            // An empty selection leaves cancle unchanged.
            if (ids == null || ids.Length == 0)
            {
                return;
            }
            var dynamicObjects = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(Context, ids, ListView.BillBusinessInfo.GetDynamicObjectType());
            if (dynamicObjects != null && dynamicObjects.Count() > 0)
            {
                foreach (var dynamicObject in dynamicObjects)
                {
                    // This is the same test the Edit branch uses. The first summarized record
                    // shows the message, sets cancle to true and ends the loop.
                    var isSummarized = Convert.ToBoolean(Convert.ToString(dynamicObject["FIsSummarized"]));
                    if (isSummarized == true)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("当前记录已生成条码备货汇总，如需修改，请先到【条码备货汇总】中取消汇总", "9c7fc4c433294b6b", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Advise);
                        cancle = true;
                        break;
                    }
                }
            }
        }

    }
}

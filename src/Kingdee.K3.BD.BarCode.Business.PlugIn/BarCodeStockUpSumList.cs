/*
 * List plug-in for stock-up summary rows that sends three custom list operations, matched by
 * upper-cased operation code, to handlers that act on the selected row ids. Each handler loads the
 * selected summaries as dynamic objects, reads the comma-separated FStockUpId of each, and builds
 * a quoted SQL IN list of stock-up list records from those ids. Opening shows those records in a
 * multi-select lookup list. Cancelling deletes summaries whose FCreateStatus is -1 or 0 and resets
 * FISSUMMARIZED on their lists. Bill creation groups rows by scan configuration and checks that
 * sourceless configurations have matching header values. After a Yes confirmation it passes the
 * lists and a map from summary id to list ids to a service helper.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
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
    /// 条码备货汇总列表插件
    /// </summary>
    [Description("条码备货汇总列表插件")]
    public class BarCodeStockUpSumList : AbstractListPlugIn
    {
        /// <summary>
        /// 界面初始化
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
        }
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            // Operation codes are compared upper-cased, so metadata spelled in another case still
            // matches; any other operation passes through with only the base handling.
            base.BeforeDoOperation(e);
            IOperationResult result = e.Result;
            switch (e.Operation.FormOperation.Operation.ToUpper())
            {
                case "OPENSTOCKUPLIST":
                    this.OpenStockUpList((object[])e.Ids, ref result);
                    break;
                case "CANCELSUMMARIZED":
                    this.CancelSummarized((object[])e.Ids, ref result);
                    break;
                case "CREATEBILL":
                    this.CreateBill((object[])e.Ids, ref result);
                    break;
            }
        }
        /// <summary>
        /// 打开扫描清单界面
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="result"></param>
        public void OpenStockUpList(object[] ids, ref IOperationResult result)
        {
            if (ids == null || ids.Length == 0)
            {//请选择需要打开的数据！
                this.ListView.ShowErrMessage(ResManager.LoadKDString("请选择需要打开的数据！", "639c19ab0ab54893", "APP_ISVPAAC2016062210550"), "");
                return;
            }
            // Loads the full records so the FStockUpId text can be read; the loop below indexes
            // the loaded array, not the raw ids.
            DynamicObject[] dynamicObjs = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(base.Context, ids, this.ListView.BillBusinessInfo.GetDynamicObjectType());
            StringBuilder sbSrcType = new StringBuilder();
            for (int i = 0; i < dynamicObjs.Count(); i++)
            {
                string stockSumIds = dynamicObjs[i]["FStockUpId"].ToString();
                // Single quotes are doubled before splitting so each id can sit inside a quoted
                // SQL literal. Example: for two rows "101,102" and "103", the first appends
                // 101','102',' and the last appends 103, which the filter wraps as
                // ('101','102','103').
                string[] stockSumIdItems = stockSumIds.Replace("'", "''").Split(',');
                // Only the last loaded row leaves off the trailing separator, so the joined text
                // closes cleanly when wrapped.
                if (i == (dynamicObjs.Count() - 1))
                {
                    sbSrcType.Append(string.Join("','", stockSumIdItems));
                }
                else
                {
                    sbSrcType.Append(string.Join("','", stockSumIdItems) + "','");
                }
            }
            ListShowParameter listShow = new ListShowParameter();
            ListRegularFilterParameter listFilter = new ListRegularFilterParameter();
            listFilter.Filter = " FID in ('" + sbSrcType.ToString() + "') ";
            listShow.FormId = "UN_BarCodeStockUpList";
            listShow.ListFilterParameter = listFilter;
            listShow.IsLookUp = true;
            listShow.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.BaseList);
            listShow.IsShowUsed = false;
            listShow.IsShowApproved = true;
            listShow.ParentPageId = View.PageId;
            listShow.MultiSelect = true;
            // FStockUpType set to Scan is handed to the opened stock-up list form as a custom
            // parameter.
            listShow.CustomParams.Add("FStockUpType", "Scan");
            View.ShowForm(listShow);
        }
        /// <summary>
        /// 取消汇总
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="result"></param>
        public void CancelSummarized(object[] ids, ref IOperationResult result)
        {
            if (ids == null || ids.Length == 0)
            {//请选择需要取消汇总的数据！
                this.ListView.ShowErrMessage(ResManager.LoadKDString("请选择需要取消汇总的数据！", "4f2ec8ebbca14c16", "APP_ISVPAAC2016062210550"), "");
                return;
            }
            // allSize counts the selected ids, not the loaded rows, and is reported in the final
            // message next to cancelCount.
            int allSize = ids.Length;
            DynamicObject[] dynamicObjs = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(base.Context, ids, this.ListView.BillBusinessInfo.GetDynamicObjectType());
            int cancelCount = 0;
            StringBuilder sbSrcType = new StringBuilder();
            StringBuilder sbIds = new StringBuilder();
            for (int i = 0; i < dynamicObjs.Count(); i++)
            {
                // Only status -1 or 0 can be cancelled; any other status is counted as already
                // having produced a bill and is left untouched.
                if (dynamicObjs[i]["FCreateStatus"].ToString() == "-1" || dynamicObjs[i]["FCreateStatus"].ToString() == "0")
                {
                    string stockSumIds = dynamicObjs[i]["FStockUpId"].ToString();
                    string[] stockSumIdItems = stockSumIds.Replace("'", "''").Split(',');
                    // Same separator rule as the open handler: the trailing ',' is left off only
                    // when the current row is the last loaded one.
                    if (i == (dynamicObjs.Count() - 1))
                    {
                        sbSrcType.Append(string.Join("','", stockSumIdItems));
                    }
                    else
                    {
                        sbSrcType.Append(string.Join("','", stockSumIdItems) + "','");
                    }
                    // Summary ids are collected as quoted items, each followed by a comma;
                    // DeleteStockSum trims the final comma.
                    sbIds.Append("'" + Convert.ToString(dynamicObjs[i]["Id"]).Replace("'", "''") + "',");
                }
                else
                {
                    cancelCount++;
                }
            }
            // The database call is skipped when no row qualified, but the message and refresh
            // still run.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sbIds))
            {
                this.DeleteStockSum(sbIds.ToString(), sbSrcType.ToString());
            }
            // Example: with 5 rows selected and 2 of them in other statuses, the message reports 5
            // selected and 2 not allowed.
            this.View.ShowMessage(string.Format(ResManager.LoadKDString("取消汇总操作完成！共选中{0}行数据,其中{1}行数据已生成单据不允许取消汇总！", "7dab1a27c58544eb", "APP_ISVPAAC2016062210550"), allSize, cancelCount));
            // Refreshing reloads the list so deleted summaries drop out of view.
            this.View.Refresh();
        }
        /// <summary>
        /// 生成单据
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="results"></param>
        public void CreateBill(object[] ids, ref IOperationResult results)
        {   
            // Collects stock-up list ids across every scan-configuration group into one quoted IN
            // list.
            StringBuilder sbSrcIds = new StringBuilder();
            if (ids == null || ids.Length == 0)
            {//请选择需要取消汇总的数据！
                this.ListView.ShowErrMessage(ResManager.LoadKDString("请选择需要取消汇总的数据！", "930241d097144fa0", "APP_ISVPAAC2016062210550"), "");
                return;
            }
            int allSize = ids.Length;
            int createdCount = 0;
            DynamicObject[] dynamicObjs = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(base.Context, ids, this.ListView.BillBusinessInfo.GetDynamicObjectType());
            // Maps each qualifying summary Id to its list ids for the service helper; Add throws
            // if the same Id appears twice.
            var stockSumIdDic = new Dictionary<long, List<string>>();
            // Rows whose FScanConfigId is empty are skipped entirely, neither collected nor
            // counted as created.
            var resetData = dynamicObjs.GroupBy(p => p["FScanConfigId"]).Select(p => p);
            foreach (var item in resetData)
            {
                string scanConfigId = Convert.ToString(item.Key);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(scanConfigId))
                {
                    // Creation arguments are built once per scan configuration and decide whether
                    // the group has a source bill.
                    var createArgs = BarCodeBillServiceHelper.InitCreateBillArgs(base.Context, Convert.ToInt64(scanConfigId));
                    var rows = item.ToArray();
                    // Holds the header signature of the first qualifying row in this group; it
                    // starts empty for each group.
                    string filterValues = string.Empty;
                    for (int i = 0; i < rows.Count(); i++)
                    {
                        if (rows[i]["FCreateStatus"].ToString() == "-1" || rows[i]["FCreateStatus"].ToString() == "0")
                        {
                            if (!createArgs.IsHavingSource)
                            {
                                var fieldList = new List<ScanConfigFieldModel>();
                                string values = string.Empty;
                                // The field list is fetched again for each qualifying row; the
                                // values returned through ref are not used here.
                                fieldList = BarCodeStockUpServiceHelper.GetFieldList(base.Context, createArgs, ref values);
                                string headFilterValue = string.Empty;
                                foreach (var field in fieldList)
                                {
                                    // Builds a signature by concatenating header (non-entry) field
                                    // values other than FBILLCODE, using the _Id value for base
                                    // data fields. Example: 100 and "A" give "100A".
                                    if (!field.FieldIsEntry && !StringUtils.EqualsIgnoreCase(field.BarcodeFieldKey, "FBILLCODE"))
                                    {
                                        if (field.Field is BaseDataField)
                                        {
                                            headFilterValue += Convert.ToString(rows[i][field.Field.PropertyName + "_Id"]);
                                        }
                                        else
                                        {
                                            headFilterValue += Convert.ToString(rows[i][field.Field.PropertyName]);
                                        }
                                    }
                                }
                                // The first qualifying row sets the signature. A later row with a
                                // different one aborts the whole operation before anything is
                                // confirmed or created.
                                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterValues))
                                {
                                    filterValues = headFilterValue;
                                }
                                else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterValues) && !filterValues.Equals(headFilterValue))
                                {//选择的数据中存在无源单的业务，需确保相同扫描配置的数据中单据头字段的信息一致！
                                    this.View.ShowErrMessage(ResManager.LoadKDString("选择的数据中存在无源单的业务，需确保相同扫描配置的数据中单据头字段的信息一致！", "4e880466f4a44225", "APP_ISVPAAC2016062210550"), "");
                                    return;
                                }
                            }
                            // Here quotes are escaped per item after splitting, and the separator
                            // is put in front of every item after the first, so no trailing
                            // separator can remain.
                            string sbSrcType = rows[i]["FStockUpId"].ToString();
                            string[] scUMIdItems = sbSrcType.Split(',');
                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sbSrcIds))
                            {
                                sbSrcIds.Append(string.Join("','", scUMIdItems.Select(x => x.Replace("'", "''"))));
                            }
                            else
                            {
                                sbSrcIds.Append("','" + string.Join("','", scUMIdItems.Select(x => x.Replace("'", "''"))));
                            }
                            stockSumIdDic.Add(Convert.ToInt64(rows[i]["Id"]), scUMIdItems.ToList());
                        }
                        else if (rows[i]["FCreateStatus"].ToString() == "1")
                        {
                            createdCount++;
                        }
                    }
                }
            }
            // When every selected row already has status 1, nothing was collected, so the
            // confirmation below is not shown either.
            if(createdCount == allSize)
            {
                this.View.ShowMessage(ResManager.LoadKDString("已生成状态的数据不允许生成单据！", "cc1fb67ffb094ad9", "APP_ISVPAAC2016062210550"));
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sbSrcIds))
            {
                string strSrcWhere = string.Format(" FID IN ('{0}') ", sbSrcIds.ToString());
                OQLFilter filter = OQLFilter.CreateHeadEntityFilter(strSrcWhere);
                // The lists are loaded before the prompt, so the callback works on the data as it
                // was when the prompt appeared.
                var stockUpLists = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(base.Context, "UN_BarCodeStockUpList", null, filter);
                // The callback runs only after the user answers. Only Yes creates or updates
                // bills, and the helper's returned message is appended to the completion notice.
                this.View.ShowMessage(ResManager.LoadKDString("是否需要将选择的条码备货清单生成/更新单据？", "4ab9f8e502254878", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, delegate (MessageBoxResult result)
                {
                    if (result == MessageBoxResult.Yes)
                    {
                        var message = BarCodeStockUpServiceHelper.CreateBillByGeneralStockUp(this.Context, stockUpLists, stockSumIdDic);
                        this.View.ShowMessage(ResManager.LoadKDString("执行结束！", "159665c40531405b", "APP_ISVPAAC2016062210550") + message);
                    }
                });
            }
        }
        /// <summary>
        /// Sends the delete and the flag reset as one two-statement batch in a single Execute call.
        /// ids arrives as quoted items with a trailing comma that is trimmed; stockUpIds is the
        /// inner part of a quoted list.
        /// </summary>
        private void DeleteStockSum(string ids, string stockUpIds)
        {
            string sql = string.Format("DELETE FROM T_UN_BarCodeStockUpSum WHERE FID IN({0});", ids.TrimEnd(','));
            sql += string.Format("UPDATE T_UN_BarCodeStockUpList SET FISSUMMARIZED=0 WHERE FID IN ('{0}');", stockUpIds);
            DBUtils.Execute(this.View.Context, sql);
        }
    }
}

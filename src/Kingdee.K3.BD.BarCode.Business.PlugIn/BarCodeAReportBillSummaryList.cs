/*
 * Uploads asset report data from the selected rows of a report summary list into counting reports.
 * BarItemClick checks the selection and asks the user to confirm. DataReport then runs inside one
 * transaction and handles each selected bill in turn. For each bill it loads the counting report
 * and the inventory scheme linked to it. It sums the matching single and batch asset reports for
 * each barcode and attribute set. It passes each positive total to UpCheckData and then calls
 * UpReportStatus with the bill number. It collects one result line per bill and shows them all
 * together at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.EntityElement;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码汇报单列表插件
    /// </summary>
    [Description("报备汇报单列表插件")]
    public partial class BarCodeAReportBillSummaryList : AbstractListPlugIn
    {

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Button keys are upper-cased before matching, so the case of the key set in the form
            // metadata does not matter.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "BTNDATAUP":
                    ListSelectedRowCollection selectRows = this.ListView.SelectedRowsInfo;//获取选中的行数据
                    // Nothing is reported when no row is selected; the method stops before any
                    // validation or confirmation.
                    if (selectRows.Count() == 0)
                    {
                        this.ListView.ShowErrMessage(ResManager.LoadKDString("请选择需要上报的数据！", "9f6aa244a7ed4790", "APP_ISVPAAC2016062210550"));
                        return;
                    }
                    List<string> BillNoList = new List<string>();
                    // A single failing row blocks the whole upload. Every selected row is checked
                    // and its bill number collected, so the user sees all offenders in one
                    // message.
                    for (int i = 0; i < selectRows.Count; i++)
                    {
                        // A row can be uploaded only when its bill status is exactly "C" and its
                        // report status is not "Y". The message shown below describes these as
                        // rows that are not audited or are already reported.
                        if (selectRows[i].DataRow["FBillStatus"].ToString() != "C" || selectRows[i].DataRow["FReportStatus"].ToString() == "Y")
                        {
                            // The resource key gets the row index appended, so each collected line
                            // gets its own key.
                            BillNoList.Add(ResManager.LoadKDString("  单据编码：" + selectRows[i].DataRow["FBillNo"].ToString(), "4ca0b3eea9ac4aaa" + i, "APP_ISVPAAC2016062210550"));
                        }
                    }
                    if (BillNoList.Count > 0)
                    {
                        this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("没有通过审核或者已上报的数据,不允许上报！{0}", "5cf5a2232bf541c2", "APP_ISVPAAC2016062210550"), string.Join("", BillNoList)));
                        return;
                    }
                    // DataReport runs only from the Yes branch of the confirmation callback. The
                    // prompt warns that the upload updates the actual counted quantities in the
                    // counting report.
                    this.View.ShowMessage(ResManager.LoadKDString("此功能将会更新盘点单中的实盘数量，请确认是否继续操作？", "53cb560c715848eb", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, new Action<MessageBoxResult>(delegate (MessageBoxResult result)
                    {
                        if (result == MessageBoxResult.Yes)
                        {
                            DataReport(selectRows);
                        }
                    }));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles each selected bill by looking up a counting report by the bill's FBILLNOPD value
        /// and reading the positive summed quantities reported in the bill's date and user range.
        /// It appends exactly one result line per bill: no counting report, no report data, upload
        /// succeeded, or upload failed.
        /// </summary>
        private void DataReport(ListSelectedRowCollection selectRows)
        {
            // The transaction uses Required, so it joins an ambient transaction if one exists.
            // Complete is called only on the path that shows the result message.
            using (KDTransactionScope OrgViewTransaction = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))//开启事务
            {
                try
                {
                    List<string> BillNoList = new List<string>();
                    for (int i = 0; i < selectRows.Count; i++)
                    {
                        string FDateStart = selectRows[i].DataRow["FDateStart"].ToString();
                        // One day is added to the end date, so "<= @FDateEnd" also accepts report
                        // times during the last day. For example, an end date of the 5th becomes
                        // midnight of the 6th. An empty end date stays empty.
                        string FDateEnd = string.IsNullOrWhiteSpace(Convert.ToString(selectRows[i].DataRow["FDateEnd"])) ? "" : Convert.ToDateTime(selectRows[i].DataRow["FDateEnd"]).AddDays(1).ToString(); ;
                        // A reporter id of "0" means no reporter is set and is turned into an
                        // empty string. The WHERE clause below tests for empty values.
                        string FReportUser = selectRows[i].DataRow["FReportUser_Id"].ToString().Equals("0") ? "" : selectRows[i].DataRow["FReportUser_Id"].ToString();
                        string FBILLNOPD = selectRows[i].DataRow["FBILLNOPD"].ToString();
                        // Single quotes in the bill number are doubled so the value stays inside
                        // the quoted OQL literal.
                        string strFilterBill = string.Format(" FBILLNO='{0}' ", FBILLNOPD.Replace("'", "''"));
                        OQLFilter queryFilterBill = OQLFilter.CreateHeadEntityFilter(strFilterBill);
                        DynamicObject obj = BusinessDataServiceHelper.Load(this.Context, "FA_CountingReport", null, queryFilterBill).FirstOrDefault();
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(obj))
                        {
                            // The scheme reference on the counting report is replaced by a full
                            // load of the FA_InventScheme with the same bill number. If the
                            // reference is empty, objScheme keeps that empty value and is passed
                            // on as it is.
                            DynamicObject objScheme = obj["InventSchemeId"] as DynamicObject;
                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(objScheme))
                            {
                                string strFilter = string.Format(" FBILLNO='{0}' ", objScheme["BillNo"].ToString().Replace("'", "''"));
                                OQLFilter queryFilter = OQLFilter.CreateHeadEntityFilter(strFilter);
                                objScheme = BusinessDataServiceHelper.Load(this.Context, "FA_InventScheme", null, queryFilter).FirstOrDefault();
                            }
                            // The same clause is applied both to T_UN_AssetsReportBill and to the
                            // header table T_UN_AReportBatch, and both use the same parameters.
                            // Only approved rows (status 'C') are read from either source.
                            string strWhere = "  Where 1=1 AND FBILLSTATUS='C'";
                            // The filter depends on which values are present. Start, end and user
                            // all set filters by the date range and the reporter. A reporter
                            // without a full date range filters by reporter only. Any other case
                            // filters by the date range alone.
                            if (!ObjectUtils.IsNullOrEmpty(FDateStart) && !ObjectUtils.IsNullOrEmpty(FDateEnd) && !ObjectUtils.IsNullOrEmpty(FReportUser))
                            {
                                strWhere += "AND FReportDate >=@FDateStart  AND FReportDate <=@FDateEnd  AND  FREPORTUSER =@FReportUser  ";
                            }
                            else if (!ObjectUtils.IsNullOrEmpty(FReportUser) && FReportUser != "0")
                            {
                                strWhere += "   AND FREPORTUSER =@FReportUser  ";
                            }
                            else
                            {
                                strWhere += " AND FReportDate >=@FDateStart  AND FReportDate <=@FDateEnd   ";
                            }
                            string strSql = "";
                            // Single reports and the lines of matching batch reports are joined
                            // with UNION ALL and grouped by every column except FREPORTNUM.
                            // Identical barcode and attribute combinations become one row whose
                            // quantity is the total from both sources.
                            strSql = "SELECT FBARCODE,FCARDCODING,FREPORTCODE,FREPORTNAME,FREPORTMODEL,FREPORTUNIT,SUM(FREPORTNUM) AS FREPORTNUM ,FCARGOOWNERORG,FREPORTTYPE,FREPORTSTATUS,FREPORTPOSITION,FUSEDEPART,FUSER FROM (";
                            strSql += "SELECT FBARCODE,FCARDCODING,FREPORTCODE,FREPORTNAME,FREPORTMODEL,FREPORTUNIT,FREPORTNUM,FCARGOOWNERORG,FREPORTTYPE,FREPORTSTATUS,FREPORTPOSITION,FUSEDEPART,FUSER FROM  T_UN_AssetsReportBill " + strWhere;
                            strSql += "  UNION ALL  ";
                            strSql += "SELECT FBARCODE,FCARDCODING,FREPORTCODE,FREPORTNAME,FREPORTMODEL,FREPORTUNIT,FREPORTNUM,FCARGOOWNERORG,FREPORTTYPE,FREPORTSTATUS,FREPORTPOSITION,FUSEDEPART,FUSER FROM  T_UN_AReportBatchList WHERE  FID IN (SELECT FID FROM  T_UN_AReportBatch " + strWhere + " )";
                            strSql += ") AS tablea GROUP BY FBARCODE,FCARDCODING,FREPORTCODE,FREPORTNAME,FREPORTMODEL,FREPORTUNIT,FCARGOOWNERORG,FREPORTTYPE,FREPORTSTATUS,FREPORTPOSITION,FUSEDEPART,FUSER";
                            List<SqlParam> Params = new List<SqlParam>();
                            // All three parameters are bound as strings. Dates are compared in the
                            // format that ToString produced above.
                            Params.Add(new SqlParam("@FDateStart", KDDbType.String, FDateStart));
                            Params.Add(new SqlParam("@FDateEnd", KDDbType.String, FDateEnd));
                            Params.Add(new SqlParam("@FReportUser", KDDbType.String, FReportUser));
                            DynamicObjectCollection reportData = DBUtils.ExecuteDynamicObject(Context, strSql, null, null, CommandType.Text, Params.ToArray());
                            // A bill with no summed rows adds a message and moves on. UpCheckData
                            // and UpReportStatus are skipped for that bill.
                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(reportData) || reportData.Count < 1)
                            {
                                BillNoList.Add(ResManager.LoadKDString("  单据：" + selectRows[i].DataRow["FBillNo"].ToString() + ResManager.LoadKDString("没有相关的报备信息！", "81ada8fa4dfd4557", "APP_ISVPAAC2016062210550"), "2fb8c17fbb4c4684" + i, "APP_ISVPAAC2016062210550"));
                                continue;
                            }
                            // The counting report's primary key is read once per bill and passed
                            // with every summed row.
                            long id = Convert.ToInt64(OrmUtils.GetPrimaryKeyValue(obj, true));
                            for (int j = 0; j < reportData.Count; j++)
                            {
                                DynamicObject Param = reportData[j];
                                // Rows whose total quantity is zero or negative are skipped, and
                                // only positive totals reach UpCheckData.
                                if (Convert.ToInt32(Param["FREPORTNUM"]) > 0)
                                {
                                    UpCheckData(Param, id, obj, objScheme);
                                }
                            }
                            string billno = selectRows[i].DataRow["FBillNo"].ToString();
                            // The bill's result line depends on the boolean that UpReportStatus
                            // returns for the bill number.
                            if (UpReportStatus(billno))
                            {
                                BillNoList.Add(ResManager.LoadKDString("  单据：" + selectRows[i].DataRow["FBillNo"].ToString() + ResManager.LoadKDString(" 上报成功！", "81d42d7ee9134a7d", "APP_ISVPAAC2016062210550"), "2fb8c17fbb4c4684" + i, "APP_ISVPAAC2016062210550"));
                            }
                            else
                            {
                                BillNoList.Add(ResManager.LoadKDString("  单据：" + selectRows[i].DataRow["FBillNo"].ToString() + ResManager.LoadKDString(" 上报失败！", "7836996a45a8499e", "APP_ISVPAAC2016062210550"), "2fb8c17fbb4c4684" + i, "APP_ISVPAAC2016062210550"));
                            }
                        }
                        else
                        {
                            BillNoList.Add(ResManager.LoadKDString("  单据：" + selectRows[i].DataRow["FBillNo"].ToString() + ResManager.LoadKDString("  没有汇报数据", "2e3f2e3f2b674e31", "APP_ISVPAAC2016062210550"), "2fb8c17fbb4c4684" + i, "APP_ISVPAAC2016062210550"));
                        }
                    }
                    // Each handled bill adds exactly one line, so any non-empty selection reaches
                    // this block. The message is shown and the transaction is committed here.
                    if (BillNoList.Count > 0)
                    {
                        this.View.ShowMessage(string.Format(ResManager.LoadKDString("执行结果：{0}", "b01e9d8c9ac24bf7", "APP_ISVPAAC2016062210550"), string.Join("", BillNoList)));
                        OrgViewTransaction.Complete();
                        return;
                    }

                }
                catch (Exception ex)
                {
                    // The exception message is shown first, then the scope is disposed without
                    // Complete so the transaction does not commit, and the exception is rethrown
                    // to the caller.
                    this.View.ShowErrMessage(ex.Message);
                    OrgViewTransaction.Dispose();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 保存条码系统
        /// </summary>
        private Boolean SaveData(DynamicObject AssetsObj, string FormID)
        {
            // The form metadata for FormID supplies the business info that the save service needs.
            FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(this.Context, Convert.ToString(FormID), true);
            BusinessInfo businessInfo = meta.BusinessInfo;
            OperateOption saveOption = OperateOption.Create();
            //设置为对引入的数据忽略交互提示信息
            OperateOptionUtils.SetIgnoreWarning(saveOption, true);
            //按单张进行保存,支持批量
            IOperationResult saveResult = null;
            List<DynamicObject> ImpBarCode = new List<DynamicObject>();
            ImpBarCode.Add(AssetsObj);
            // Only the single object passed in is saved, with warnings ignored, and the method
            // returns whether that save succeeded.
            saveResult = BusinessDataServiceHelper.Save(this.Context, businessInfo, ImpBarCode.ToArray(), saveOption, "");
            return saveResult.IsSuccess;
        }

        /// <summary>
        /// 判断工作平台数据是否为初始
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private bool IsInitData(DynamicObject p)
        {
            // Returns true only when the initial position, use department and user ids are all
            // "0".
            return p["InitPositionId_Id"].ToString().Equals("0") && p["InitUseDeptId_Id"].ToString().Equals("0")
                    && p["InitUserId_Id"].ToString().Equals("0");
        }


        private bool FilterByOrg(DynamicObject p)
        {
            // Accepts every object unconditionally.
            return true;
        }
    }
}

/*
 * Collects approved asset reports and applies their summed quantities to an asset counting report
 * (FA_CountingReport), which the user picks on this form. The user first chooses the counting
 * report through a custom lookup list that fills FBILLNOPD. BeforeSave requires both report dates
 * before the bill can be saved. The BTNDATAUP button checks the bill and asks for confirmation,
 * then runs DataReport inside one transaction. DataReport queries and groups report rows, hands
 * each positive row to UpCheckData, then calls UpReportStatus. Only when DataReport returns true
 * does the button set FReportStatus to "Y" on the form.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("报备汇报单单据插件")]
    public partial class BarCodeAReportBillSummary : AbstractBillPlugIn
    {
        /// <summary>
        /// Handles toolbar clicks; only the BTNDATAUP key does work, matched in upper case so the
        /// key's casing in metadata doesn't matter.
        /// </summary>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // These are declared outside the switch so every case could share them; only the
            // BTNDATAUP case assigns them.
            string FBillStatus;
            string FReportStatus;
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "BTNDATAUP":
                    // Each required field is checked in turn and the first missing one stops the
                    // click with its own message, so nothing is queried for an unsaved or
                    // incomplete bill.
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Model.GetValue("FBillNo")))
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("汇报单号不允许为空,请先保存！", "ce1f6495d7d74b34", "APP_ISVPAAC2016062210550"), "");
                        return;
                    }
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Model.GetValue("FBILLNOPD")))
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("盘点单号不允许为空！", "fbdab514328e47ad", "APP_ISVPAAC2016062210550"), "");
                        return;
                    }
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Model.GetValue("FDateStart")))
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("开始时间不允许为空！", "6b3c60e7aeca4204", "APP_ISVPAAC2016062210550"), "");
                        return;
                    }
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Model.GetValue("FDateEnd")))
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("结束时间不允许为空！", "f0d26d608f494b5e", "APP_ISVPAAC2016062210550"), "");
                        return;
                    }
                    string FReportUser = "";
                    // The report user is optional; when absent it stays "", which steers
                    // DataReport onto the date-only filter.
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Model.GetValue("FReportUser")))
                    {
                        FReportUser = (this.Model.GetValue("FReportUser") as DynamicObject)["id"].ToString();
                    }
                    FBillStatus = this.Model.GetValue("FBillStatus").ToString();
                    FReportStatus = this.Model.GetValue("FReportStatus").ToString();
                    // Reporting needs FBillStatus "C" and FReportStatus "N" together; any other
                    // pair, such as "C" with "Y" for an already reported bill, is refused here.
                    if (!FBillStatus.Equals("C") || !FReportStatus.Equals("N"))
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("只能已审核且未汇报的数据才可以汇报！", "6f7452a881384234", "APP_ISVPAAC2016062210550"), "");
                        return;
                    }
                    // Values are captured as strings before the dialog opens, so the callback
                    // works on what the form held when the button was clicked.
                    string FBillNo = this.Model.GetValue("FBillNo").ToString();
                    string FBILLNOPD = this.Model.GetValue("FBILLNOPD").ToString();
                    string FDateStart = this.Model.GetValue("FDateStart").ToString();
                    string FDateEnd = this.Model.GetValue("FDateEnd").ToString();

                    // DataReport runs only if the user answers Yes; answering No leaves the bill
                    // and the counting report untouched.
                    this.View.ShowMessage(ResManager.LoadKDString("此功能将会更新盘点单中的实盘数量，请确认是否继续操作？", "0ad3975fb9bd40a5", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, (result) =>
                    {
                        if (result == MessageBoxResult.Yes)
                        {
                            // FReportStatus is set only on a true result, and only on the form
                            // model; the change is not saved here.
                            if (DataReport(FBillNo, FBILLNOPD, FDateStart, FDateEnd, FReportUser))
                            {
                                this.Model.SetValue("FReportStatus", "Y");
                            }
                        }
                    });
                    break;
            }
        }
        //汇报数据
        bool DataReport(string FBillNo, string FBILLNOPD, string FDateStart, string FDateEnd, string FReportUser)
        {
            // The ambient transaction covers the counting report updates and the status update, so
            // they commit together only when scope.Complete runs below.
            using (KDTransactionScope scope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                try
                {
                    //最终反馈结果
                    List<string> SAps = new List<string>();

                    string number = FBILLNOPD;
                    // Single quotes in the number are doubled before being placed in the OQL
                    // filter text; FirstOrDefault takes the first match or null.
                    string fWhere = $" FBILLNO='{number.Replace("'", "''")}' ";
                    OQLFilter ofilter = OQLFilter.CreateHeadEntityFilter(fWhere);
                    DynamicObject countingReportObj = BusinessDataServiceHelper.Load(this.Context, "FA_CountingReport", null, ofilter).FirstOrDefault();
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(countingReportObj))
                    {
                        // The scheme referenced by the counting report is reloaded in full by its
                        // bill number, and the loaded object is passed on to UpCheckData.
                        DynamicObject inventSchemeObj = countingReportObj["InventSchemeId"] as DynamicObject;
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(inventSchemeObj))
                        {
                            string fWhereScheme = $" FBILLNO='{inventSchemeObj["BillNo"].ToString().Replace("'", "''")}' ";
                            OQLFilter ofilterScheme = OQLFilter.CreateHeadEntityFilter(fWhereScheme);
                            inventSchemeObj = BusinessDataServiceHelper.Load(this.Context, "FA_InventScheme", null, ofilterScheme).FirstOrDefault();
                        }
                        //查询资产汇报单和批量汇报单资产信息
                        string FstrWhere = "  Where 1=1 AND FBILLSTATUS='C'";
                        // Date range plus user is used when all three are set. Otherwise the user
                        // alone is used when it is set and not "0". Otherwise only the date range
                        // is used. From BarItemClick the dates are never empty, so an empty user
                        // always ends on the date-only clause.
                        if (!ObjectUtils.IsNullOrEmpty(FDateStart) && !ObjectUtils.IsNullOrEmpty(FDateEnd) && !ObjectUtils.IsNullOrEmpty(FReportUser))
                        {
                            FstrWhere += "AND FReportDate >=@FDateStart  AND FReportDate <=@FDateEnd  AND  FREPORTUSER =@FReportUser  ";
                        }
                        else
                        {
                            if (!ObjectUtils.IsNullOrEmpty(FReportUser) && FReportUser != "0")
                            {
                                FstrWhere += "   AND FREPORTUSER =@FReportUser  ";
                            }
                            else
                            {
                                FstrWhere += " AND FReportDate >=@FDateStart  AND FReportDate <=@FDateEnd   ";
                            }
                        }
                        string Fsql = "";
                        // Single reports and batch list lines (joined through their approved batch
                        // header FID) are stacked with UNION ALL, then summed per identical set of
                        // descriptive columns. For example, a barcode reported as 2 on one bill
                        // and 3 in a batch gives one row of 5 if all other grouped columns match.
                        Fsql = "SELECT FBARCODE,FCARDCODING,FREPORTCODE,FREPORTNAME,FREPORTMODEL,FREPORTUNIT,SUM(FREPORTNUM) AS FREPORTNUM ,FCARGOOWNERORG,FREPORTTYPE,FREPORTSTATUS,FREPORTPOSITION,FUSEDEPART,FUSER FROM (";
                        Fsql += "SELECT FBARCODE,FCARDCODING,FREPORTCODE,FREPORTNAME,FREPORTMODEL,FREPORTUNIT,FREPORTNUM,FCARGOOWNERORG,FREPORTTYPE,FREPORTSTATUS,FREPORTPOSITION,FUSEDEPART,FUSER FROM  T_UN_AssetsReportBill " + FstrWhere;
                        Fsql += "  UNION ALL  ";
                        Fsql += "SELECT FBARCODE,FCARDCODING,FREPORTCODE,FREPORTNAME,FREPORTMODEL,FREPORTUNIT,FREPORTNUM,FCARGOOWNERORG,FREPORTTYPE,FREPORTSTATUS,FREPORTPOSITION,FUSEDEPART,FUSER FROM  T_UN_AReportBatchList WHERE  FID IN (SELECT FID FROM  T_UN_AReportBatch " + FstrWhere + " )";
                        Fsql += ") AS tablea GROUP BY FBARCODE,FCARDCODING,FREPORTCODE,FREPORTNAME,FREPORTMODEL,FREPORTUNIT,FCARGOOWNERORG,FREPORTTYPE,FREPORTSTATUS,FREPORTPOSITION,FUSEDEPART,FUSER";

                        //需要传递的参数
                        List<SqlParam> FParam = new List<SqlParam>()
                        {
                            new SqlParam("@FDateStart", KDDbType.String, FDateStart),
                            new SqlParam("@FDateEnd", KDDbType.String, FDateEnd),
                            new SqlParam("@FReportUser", KDDbType.String, FReportUser)
                        };
                        DynamicObjectCollection FAssetsObjs = DBUtils.ExecuteDynamicObject(this.Context, Fsql, null, null, CommandType.Text, FParam.ToArray());
                        // With no matching rows the method returns false before any update, and
                        // the scope is disposed without Complete.
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(FAssetsObjs) || FAssetsObjs.Count < 1)
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("没有相关的报备信息！", "81ada8fa4dfd4557", "APP_ISVPAAC2016062210550"));
                            return false;
                        }
                        // The counting report's primary key is passed with each row so UpCheckData
                        // can address that report.
                        long FID = Convert.ToInt64(OrmUtils.GetPrimaryKeyValue(countingReportObj, true));
                        for (int i = 0; i < FAssetsObjs.Count; i++)
                        {
                            DynamicObject Param = FAssetsObjs[i];
                            // Rows whose summed quantity converts to zero or less are skipped and
                            // not passed to UpCheckData.
                            if (Convert.ToInt32(Param["FREPORTNUM"]) > 0)
                            {
                                UpCheckData(Param, FID, countingReportObj, inventSchemeObj);
                            }
                        }
                        string PdBillNo = FBillNo;
                        // UpReportStatus receives this bill's own number (FBillNo), not the
                        // counting report number.
                        bool FStatus = UpReportStatus(PdBillNo);
                        if (FStatus)
                        {
                            SAps.Add(ResManager.LoadKDString("  单据：" + FBillNo + ResManager.LoadKDString(" 上报成功！", "81d42d7ee9134a7d", "APP_ISVPAAC2016062210550"), "2fb8c17fbb4c4684", "APP_ISVPAAC2016062210550"));
                        }
                        else
                        {
                            // On failure the result is shown and false returned without Complete,
                            // so the transaction does not commit the row updates made above.
                            SAps.Add(ResManager.LoadKDString("  单据：" + FBillNo + ResManager.LoadKDString(" 上报失败！", "7836996a45a8499e", "APP_ISVPAAC2016062210550"), "2fb8c17fbb4c4684", "APP_ISVPAAC2016062210550"));
                            this.View.ShowMessage(string.Format(ResManager.LoadKDString("执行结果：{0}", "b01e9d8c9ac24bf7", "APP_ISVPAAC2016062210550"), string.Join("", SAps)));
                            return false;
                        }
                    }
                    else
                    {
                        // Reached when no counting report matches FBILLNOPD; nothing is updated.
                        SAps.Add(ResManager.LoadKDString("  单据：" + FBillNo + ResManager.LoadKDString("  没有汇报数据", "2e3f2e3f2b674e31", "APP_ISVPAAC2016062210550"), "2fb8c17fbb4c4684", "APP_ISVPAAC2016062210550"));
                        this.View.ShowMessage(string.Format(ResManager.LoadKDString("执行结果：{0}", "b01e9d8c9ac24bf7", "APP_ISVPAAC2016062210550"), string.Join("", SAps)));
                        return false;
                    }
                    // SAps holds the success line here, so this branch shows it, commits the
                    // transaction and returns true.
                    if (SAps.Count > 0)
                    {
                        string result = string.Format(ResManager.LoadKDString("执行结果：{0}", "b01e9d8c9ac24bf7", "APP_ISVPAAC2016062210550"), string.Join("", SAps));
                        this.View.ShowMessage(result);
                        scope.Complete();
                        return true;
                    }
                    else { return false; }
                }
                catch (Exception ex)
                {
                    // The error is shown, the scope is disposed without committing, and the
                    // exception is rethrown to the caller.
                    this.View.ShowErrMessage(ex.Message, "");
                    scope.Dispose();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Saves one object through the form whose metadata is loaded by FormID, with warnings
        /// ignored, and reports only IsSuccess; any validation messages in the result are not
        /// passed back.
        /// </summary>
        private bool SaveData(DynamicObject AssetsObj, string FormID)
        {
            FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.Context, Convert.ToString(FormID), true);
            BusinessInfo businessInfo = formMetadata.BusinessInfo;
            OperateOption option = OperateOption.Create();
            OperateOptionUtils.SetIgnoreWarning(option, true);
            IOperationResult saveresult = null;
            List<DynamicObject> dataList = new List<DynamicObject>();
            dataList.Add(AssetsObj);
            saveresult = BusinessDataServiceHelper.Save(this.Context, businessInfo, dataList.ToArray(), option, "");
            return saveresult.IsSuccess;
        }
        /// <summary>
        /// F7
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            // Both the counting report field and the BTNDATAUP key replace the standard lookup
            // with the custom counting report list.
            switch (e.FieldKey.ToUpper())
            {
                case "FBILLNOPD":
                    e.Cancel = true;
                    ShowBarCodeForm();
                    break;
                case "BTNDATAUP":
                    e.Cancel = true;
                    ShowBarCodeForm();
                    break;
            }
        }
        /// <summary>
        /// Opens the FA_CountingReport list as a single-select lookup limited to document status A,
        /// D or Z. On return it writes the chosen report's bill number into FBILLNOPD.
        /// </summary>
        private void ShowBarCodeForm()
        {
            ListShowParameter listShowParameter = new ListShowParameter();
            //获取菜单过滤条件
            var listRegularFilterParameter = new ListRegularFilterParameter();
            listRegularFilterParameter.Filter = "FDOCUMENTSTATUS='A' OR FDOCUMENTSTATUS='D' OR FDOCUMENTSTATUS='Z'";
            listShowParameter.ListFilterParameter = listRegularFilterParameter;//将所需过滤条条件过滤条件设置给菜单
            listShowParameter.IsLookUp = true;
            listShowParameter.ListType = (Convert.ToInt32(BOSEnums.Enu_ListType.SelBillList));
            listShowParameter.IsShowUsed = false;
            listShowParameter.IsShowApproved = false;
            listShowParameter.ParentPageId = this.View.PageId;
            listShowParameter.MultiSelect = false;
            listShowParameter.FormId = "FA_CountingReport";
            this.View.ShowForm(listShowParameter, result =>
            {
                object FF7Obj = result.ReturnData;
                // Closing the list without a selection returns no row collection, so the field
                // keeps its previous value.
                if (FF7Obj is ListSelectedRowCollection)
                {
                    ListSelectedRowCollection FListSelect = FF7Obj as ListSelectedRowCollection;
                    if (FListSelect != null && !ListUtils.IsEmpty(FListSelect))
                    {
                        List<object> FF7ids = new List<object>();
                        foreach (ListSelectedRow currentRow in FListSelect)
                        {
                            // Primary keys are collected and the full objects loaded, because the
                            // selected rows do not supply BillNo directly.
                            FF7ids.Add(currentRow.PrimaryKeyValue);
                        }
                        var FformMetadata = MetaDataServiceHelper.Load(this.Context, "FA_CountingReport", true) as FormMetadata;
                        var objs = BusinessDataServiceHelper.Load(this.Context, FF7ids.ToArray(), FformMetadata.BusinessInfo.GetDynamicObjectType());
                        // Only the first loaded object is used, which matches MultiSelect being
                        // false.
                        if (DynamicObjectUtils.Contains(objs[0], "BillNo"))
                        {
                            this.View.Model.SetValue("FBILLNOPD", objs[0]["BillNo"]);
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Every path requires both dates: with no user, both dates empty gives the combined
        /// message, and one missing date gives that date's message. With a user, each missing date
        /// adds its own message. The user itself stays optional.
        /// </summary>
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            bool FStartTime = ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.View.Model.GetValue("FDateStart"));
            bool FEndTime = ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.View.Model.GetValue("FDateEnd"));
            bool FUser = ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.View.Model.GetValue("FReportUser"));
            List<string> FErrmessage = new List<string>();
            if (FUser)
            {
                if (FStartTime && FEndTime)
                {
                    FErrmessage.Add(ResManager.LoadKDString("报备时间和报备人,不可以同时为空!", "57ab558fab1e4746", "APP_ISVPAAC2016062210550"));
                }
                else
                {
                    if (FStartTime)
                    {
                        FErrmessage.Add(ResManager.LoadKDString("请选择开始时间！", "ad205c41a4e54a09", "APP_ISVPAAC2016062210550"));
                    }
                    else if (FEndTime)
                    {
                        FErrmessage.Add(ResManager.LoadKDString("请选择结束时间！", "3bb0271ba18c40f4", "APP_ISVPAAC2016062210550"));
                    }
                }
            }
            else
            {
                if (FStartTime)
                {
                    FErrmessage.Add(ResManager.LoadKDString("请选择开始时间！", "ad205c41a4e54a09", "APP_ISVPAAC2016062210550"));
                }
                if (FEndTime)
                {
                    FErrmessage.Add(ResManager.LoadKDString("请选择结束时间！", "3bb0271ba18c40f4", "APP_ISVPAAC2016062210550"));
                }
            }
            if (FErrmessage.Count > 0)
            {
                // All collected messages are joined with commas into one error, and the save is
                // cancelled.
                this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("{0}", "2c1833f249014bf9", "APP_ISVPAAC2016062210550"), string.Join(",", FErrmessage)), "");
                e.Cancel = true;
            }
        }
        /// <summary>
        /// The override is empty and does not call the base OnLoad.
        /// </summary>
        public override void OnLoad(EventArgs e)
        {
        }
    }
}

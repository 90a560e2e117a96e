/*
 * Replaces the normal lookup on the barcode field of a batch report bill with a multi-select list
 * of barcode master records. Each picked record becomes one detail row, filled from the master
 * record. BeforeF7Select cancels the default lookup and opens the list. The list's callback loads
 * the full records, removes the current detail row and appends one new row per record. Only
 * non-empty source values are copied into each row, and the detail grid is refreshed once at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 批量报备单插件
    /// </summary>
    [Description("批量报备单单据插件")]
    public class BarCodeAssetsReportBatch : AbstractBillPlugIn
    {
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {

            // Field keys are upper-cased before matching. Other fields keep their default lookup.
            switch (e.FieldKey.ToUpper())
            {
                case "FBARCODE":
                    {
                        // Cancelling stops the standard single-value lookup, so ShowBarCodeForm's
                        // callback is what fills the detail rows.
                        e.Cancel = true;
                        ShowBarCodeForm();
                        break;
                    }
            }
        }

        private void ShowBarCodeForm()
        {
            ListShowParameter param = new ListShowParameter();
            //添加过滤方案
            ListRegularFilterParameter regularFilter = new ListRegularFilterParameter();
            // The list opens in lookup mode so the picked rows come back in result.ReturnData. The
            // used and approved display flags are switched off.
            param.IsLookUp = true;
            param.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.BaseList);
            param.IsShowUsed = false;
            param.IsShowApproved = false;
            param.ParentPageId = this.View.PageId;//父表体标识
            // Multiple selection lets one lookup create several detail rows at once.
            param.MultiSelect = true;//多选
            param.FormId = "BD_BarCodeMainFile";

            // The callback runs only after the list closes. The type check ignores any return data
            // that is not a selected-row collection, such as a cancelled lookup.
            this.View.ShowForm(param, new Action<FormResult>((result) =>
            {
                object resultData = result.ReturnData;
                if (resultData is ListSelectedRowCollection)
                {
                    ListSelectedRowCollection coll = resultData as ListSelectedRowCollection;
                    if (coll != null && !coll.IsEmpty())
                    {
                        // Only the primary keys come back from the list, so the full barcode
                        // records are loaded by id before fields are copied.
                        List<object> ids = new List<object>();//条码ID集合
                        foreach (ListSelectedRow item in coll)
                        {
                            ids.Add(item.PrimaryKeyValue);
                        }
                        FormMetadata meta = MetaDataServiceHelper.Load(this.Context, "BD_BarCodeMainFile", true) as FormMetadata;
                        DynamicObject[] dy = BusinessDataServiceHelper.Load(this.Context, ids.ToArray(), meta.BusinessInfo.GetDynamicObjectType());
                        int row = this.View.Model.GetEntryCurrentRowIndex("FEntityDetail");
                        // The current detail row is deleted before any rows are added. The picked
                        // records then become new rows in place of it.
                        this.View.Model.DeleteEntryRow("FEntityDetail", row);
                        Entity entity = this.View.BusinessInfo.GetEntryEntity("FEntityDetail");
                        int i = 0;
                        // The counter is declared outside the loop. After the loop it equals the
                        // number of loaded records and is logged as the barcode count.
                        for (; i < dy.Length; i++)
                        {
                            DynamicObject dynamic = dy[i];
                            string barcode = Convert.ToString(dynamic["BarCode"]);
                            UNWLogger.Info(this.Context, "BarCodeAssetsReportBatch ShowBarCodeForm" , ResManager.LoadKDString("条码:", "ec44f0770d28449a", "APP_ISVPAAC2016062210550") + barcode);
                            this.View.Model.CreateNewEntryRow("FEntityDetail");
                            // The row index is read again after each new row is created. The
                            // SetValue calls below use that index to fill the new row.
                            row = this.View.Model.GetEntryCurrentRowIndex("FEntityDetail");
                            UNWLogger.Info(this.Context, "BarCodeAssetsReportBatch ShowBarCodeForm", ResManager.LoadKDString("开始生成明细行:", "53b0520dcd6248cc", "APP_ISVPAAC2016062210550") + row);
                            this.View.Model.GetEntityDataObject(entity, row);
                            // Each field is copied only when the record has the property. The
                            // other fields also need a non-empty value, so an empty source leaves
                            // the row's default.
                            if (DynamicObjectUtils.Contains(dynamic, "BarCode"))
                            {
                                this.Model.SetValue("FBarCode", barcode, row);
                            }
                            //卡片编码
                            if (DynamicObjectUtils.Contains(dynamic, "FWtCardNumber") && !ObjectUtils.IsNullOrEmpty(dynamic["FWtCardNumber"]))
                            {
                                this.Model.SetValue("FCardCoding", dynamic["FWtCardNumber"], row);
                            }
                            //资产编码
                            if (DynamicObjectUtils.Contains(dynamic, "FWtAssetNumber") && !ObjectUtils.IsNullOrEmpty(dynamic["FWtAssetNumber"]))
                            {
                                this.Model.SetValue("FReportCode", dynamic["FWtAssetNumber"], row);
                            }
                            //资产名称
                            if (DynamicObjectUtils.Contains(dynamic, "FASSETNAME") && !ObjectUtils.IsNullOrEmpty(dynamic["FASSETNAME"]))
                            {
                                this.Model.SetValue("FReportName", dynamic["FASSETNAME"], row);
                            }
                            //资产规格
                            if (DynamicObjectUtils.Contains(dynamic, "FASTSPECIFICATION") && !ObjectUtils.IsNullOrEmpty(dynamic["FASTSPECIFICATION"]))
                            {
                                this.Model.SetValue("FReportModel", dynamic["FASTSPECIFICATION"], row);
                            }
                            //单位
                            if (DynamicObjectUtils.Contains(dynamic, "UnitId") && !ObjectUtils.IsNullOrEmpty(dynamic["UnitId"]))
                            {
                                // The unit, owner org, asset type, asset status and department
                                // values are passed to SetValue exactly as stored on the barcode
                                // record.
                                this.Model.SetValue("FReportUnit", dynamic["UnitId"], row);
                            }
                            //数量
                            if (DynamicObjectUtils.Contains(dynamic, "Qty") && !ObjectUtils.IsNullOrEmpty(dynamic["Qty"]))
                            {
                                // The barcode record's Qty becomes the reported quantity.
                                // DataReport later sums this quantity per barcode and attribute
                                // set.
                                this.Model.SetValue("FReportNum", dynamic["Qty"], row);
                            }
                            //货主组织
                            if (DynamicObjectUtils.Contains(dynamic, "StockOrgId") && !ObjectUtils.IsNullOrEmpty(dynamic["StockOrgId"]))
                            {
                                this.Model.SetValue("FCargoOwnerOrg", dynamic["StockOrgId"], row);
                            }
                            //资产类型
                            if (DynamicObjectUtils.Contains(dynamic, "FASSETTYPEID") && !ObjectUtils.IsNullOrEmpty(dynamic["FASSETTYPEID"]))
                            {
                                this.Model.SetValue("FReportType", dynamic["FASSETTYPEID"], row);
                            }
                            //资产状态 
                            if (DynamicObjectUtils.Contains(dynamic, "FASSETSTATUSID") && !ObjectUtils.IsNullOrEmpty(dynamic["FASSETSTATUSID"]))
                            {
                                this.Model.SetValue("FReportStatus", dynamic["FASSETSTATUSID"], row);
                            }
                            //安放地
                            if (DynamicObjectUtils.Contains(dynamic, "FWtPlace") && !ObjectUtils.IsNullOrEmpty(dynamic["FWtPlace"]))
                            {
                                this.Model.SetValue("FReportPosition", dynamic["FWtPlace"], row);
                            }
                            //使用部门
                            if (DynamicObjectUtils.Contains(dynamic, "DeptId") && !ObjectUtils.IsNullOrEmpty(dynamic["DeptId"]))
                            {
                                this.Model.SetValue("FUseDepart", dynamic["DeptId"], row);
                            }
                            //使用人
                            if (DynamicObjectUtils.Contains(dynamic, "FWTINITCHECKER") && !ObjectUtils.IsNullOrEmpty(dynamic["FWTINITCHECKER"]))
                            {
                                // The barcode record's FWTINITCHECKER value fills the user field
                                // of the row.
                                this.Model.SetValue("FUser", dynamic["FWTINITCHECKER"], row);
                            }
                            UNWLogger.Info(this.Context, "BarCodeAssetsReportBatch ShowBarCodeForm", ResManager.LoadKDString("结束生成明细行:", "1e46de482c0344d8", "APP_ISVPAAC2016062210550") + row);
                        }
                        UNWLogger.Info(this.Context, "BarCodeAssetsReportBatch ShowBarCodeForm", ResManager.LoadKDString("条码个数:", "df03f794e1934cd7", "APP_ISVPAAC2016062210550") + i);
                        // The grid is refreshed once after all rows are filled, not after each
                        // SetValue.
                        this.View.UpdateView("FEntityDetail");
                    }
                }
            }));
        }
    }
}

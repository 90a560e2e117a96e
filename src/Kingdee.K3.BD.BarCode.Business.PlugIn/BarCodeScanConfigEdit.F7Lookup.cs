/*
 * Handles F7 lookup presses on the barcode scan configuration bill. For field-picking keys it
 * remembers the entry row and opens a field picker over the business object chosen on that row.
 * For bill-type keys it reads the source, target or predecessor business object and narrows the
 * lookup list to that object's bill types, cancelling with a message when the object is still
 * empty. AfterShowLock then writes the picker's answer back to the row saved in RowIndex, so
 * BeforeF7Select must run first for that row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodeScanConfigEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 基础资料界面F7按钮弹出前插件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            String cloudspec = "";
            // Keys are upper-cased before matching, so "Field" on the form matches the FIELD case.
            switch (e.FieldKey.ToUpperInvariant())
            {
                case "FIELD":

                    // RowIndex is stored on the instance because AfterShowLock writes the picked
                    // field back to this same row after the picker closes.
                    RowIndex = e.Row;
                    DynamicObject businesObj = base.View.Model.GetValue("FTARGETBILL", RowIndex) as DynamicObject;
                    billFormID = businesObj == null ? "" : businesObj["Id"].ToString();
                    if (cloudspec.Equals("RegChar") || cloudspec.Equals("NowDate") || cloudspec.Equals("DayOfYear") || cloudspec.Equals("FlowYear") || cloudspec.Equals("FlowMonth") || cloudspec.Equals("FlowDate")
                        || cloudspec.Equals("FlowNo"))
                    {
                        View.ShowMessage(ResManager.LoadKDString("请调整类型！", "0011019000003153"));
                        break;
                    }
                    // The picker lists fields of the row's FTARGETBILL object and is told to work
                    // on the FEntity entry; with no object chosen only a message is shown.
                    if (!string.IsNullOrWhiteSpace(billFormID))
                    {
                        this.OpenFileFieldSelect(RowIndex, true, billFormID, "FEntity");
                    }
                    else
                    {
                        View.ShowMessage(ResManager.LoadKDString("请先选择业务对象！", "0011019000003263"));
                    }
                    break;
                case "FSOURCEBILLTYPE":
                    DynamicObject formIdObj1 = this.View.Model.GetValue("FSOURCEEBILL") as DynamicObject;
                    // Convert.ToString turns a null Id into an empty string, so the check below
                    // covers both a missing object and an empty Id.
                    string sourceBillFormId = formIdObj1 == null ? "" : Convert.ToString(formIdObj1["Id"]);
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sourceBillFormId))
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("请先选择源单！", "0011019000003170"));
                        // Cancelling stops the bill-type list from opening while no source bill
                        // has been chosen.
                        e.Cancel = true;
                        return;
                    }
                    List<string> SourceBillTypes = BarCodeScanServiceHelper.GetBillTypesByBillName(this.Context, sourceBillFormId);
                    // When the service returns no bill types the filter is left as it was, so the
                    // list opens without this restriction.
                    if (!ObjectUtils.IsNullOrEmpty(SourceBillTypes) && SourceBillTypes.Count > 0)
                    {
                        // Bill type ids are joined into a quoted IN list; for example A and B give
                        // FBILLTYPEID IN ('A','B').
                        string sourceParam = string.Format("FBILLTYPEID IN ('{0}')", string.Join("','", SourceBillTypes));
                        e.ListFilterParameter.Filter = sourceParam;
                    }
                    break;
                case "FTARGETBILLTYPE":
                    // Same as the source case, but the target bill is read from FTARGETBILL
                    // without a row index.
                    DynamicObject targetObj = this.View.Model.GetValue("FTARGETBILL") as DynamicObject;
                    string targetBillFormId = targetObj == null ? "" : Convert.ToString(targetObj["Id"]);
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(targetBillFormId))
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("请先选择目标单据！", "0011019000003170"));
                        e.Cancel = true;
                        return;
                    }
                    List<string> targetBillTypes = BarCodeScanServiceHelper.GetBillTypesByBillName(this.Context, targetBillFormId);
                    if (!ObjectUtils.IsNullOrEmpty(targetBillTypes) && targetBillTypes.Count > 0)
                    {
                        string targetParam = string.Format("FBILLTYPEID IN ('{0}')", string.Join("','", targetBillTypes));
                        e.ListFilterParameter.Filter = targetParam;
                    }
                    break;
                case "FSRCFIELDKEY":

                    RowIndex = e.Row;
                    // Source field picking reads FSOURCEEBILL on the pressed row and passes the
                    // FEntitySourceField entry to the picker.
                    DynamicObject srcsrcObj = base.View.Model.GetValue("FSOURCEEBILL", RowIndex) as DynamicObject;
                    string srcsrcFormID = srcsrcObj == null ? "" : srcsrcObj["Id"].ToString();
                    if (!string.IsNullOrWhiteSpace(srcsrcFormID))
                    {
                        this.OpenFileFieldSelect(RowIndex, true, srcsrcFormID, "FEntitySourceField");
                    }
                    else
                    {
                        View.ShowMessage(ResManager.LoadKDString("请先选择业务对象！", "0011019000003263"));
                    }
                    break;
                case "FINVSCANCONFIG":
                    this.ShowScanForm();
                    break;
                case "FDOCUMENTTYPE":
                    // The bill-type list for FDOCUMENTTYPE is narrowed by the predecessor business
                    // object, and a missing object raises an error dialog rather than a plain
                    // message.
                    DynamicObject documentTypeObj = this.View.Model.GetValue("FPreBusinessObj") as DynamicObject;
                    string documentTypeFormId = documentTypeObj == null ? "" : Convert.ToString(documentTypeObj["Id"]);
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(documentTypeFormId))
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("请先选择前置业务对象！", "0950ff9ea9f44bd1", "APP_ISVPAAC2016062210550"));
                        e.Cancel = true;
                        return;
                    }
                    List<string> documentTypes = BarCodeScanServiceHelper.GetBillTypesByBillName(this.Context, documentTypeFormId);
                    if (!ObjectUtils.IsNullOrEmpty(documentTypes) && documentTypes.Count > 0)
                    {
                        string param1 = string.Format("FBILLTYPEID IN ('{0}')", string.Join("','", documentTypes));
                        e.ListFilterParameter.Filter = param1;
                    }
                    break;
                default:
                    break;
            }
            // Every case that does not return early reaches the base handler, including the
            // default case for unlisted keys.
            base.BeforeF7Select(e);
        }

        /// <summary>
        /// 选完单据字段后，回写实体上
        /// </summary>
        /// <param name="result"></param>
        protected void AfterShowLock(FormResult result)
        {
            // Null ReturnData means the picker closed without a choice: Field, FFieldKey and
            // FFIELDNAME on the row are cleared, while FTARGETBILL is left unchanged.
            if (result.ReturnData != null)
            {
                // ReturnData is cast to a JSONObject and read by the keys billFormID, field,
                // fieldKey and fieldName.
                var data = (JSONObject)result.ReturnData;
                this.View.Model.SetValue("FTARGETBILL", (data)["billFormID"], this.RowIndex);
                // IsSetFieldKey is true only while Field is being written and is reset before
                // FFieldKey and FFIELDNAME are set.
                IsSetFieldKey = true;
                this.View.Model.SetValue("Field", (data)["field"], this.RowIndex);
                IsSetFieldKey = false;
                this.View.Model.SetValue("FFieldKey", (data)["fieldKey"], this.RowIndex);
                this.View.Model.SetValue("FFIELDNAME", (data)["fieldName"], this.RowIndex);
            }
            else
            {
                this.View.Model.SetValue("Field", "", this.RowIndex);
                IsSetFieldKey = false;
                this.View.Model.SetValue("FFieldKey", "", this.RowIndex);
                this.View.Model.SetValue("FFIELDNAME", "", this.RowIndex);
            }
        }
    }
}

/*
 * Replaces the barcode field's standard lookup with a single-select list of barcode master
 * records, then copies the chosen record's barcode and asset details into this bill's fields.
 * BeforeF7Select cancels the default lookup only for FBARCODE and calls ShowBarCodeForm, which
 * opens the list. The list's callback runs when the list returns: it collects the selected keys,
 * loads the full records through the barcode form's metadata, and fills fields from the first
 * loaded record. Most attributes are copied only when the property exists and holds a value, so an
 * empty source value leaves the bill's current value in place.
 */
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	/// <summary>
	/// 资产报备单单据插件
	/// </summary>
	[Description("资产报备单单据插件")]
	 public  class BarCodeAssetsReportBill: AbstractBillPlugIn
	{
		public override void BeforeF7Select(BeforeF7SelectEventArgs e)
		{
			// Upper-casing the key means the match below works whatever casing the field key has
			// in metadata.
			var f7Filed = e.FieldKey.ToUpper();
			switch (f7Filed)
			{
				case "FBARCODE":
					// Cancelling stops the platform's own lookup, so only the custom list opened
					// next appears.
					e.Cancel = true;
					ShowBarCodeForm();
					break;
              default:
                    // Any other field keeps its default lookup.
                    return;
            }
        }



		/// <summary>
		/// 显示条码表单
		/// </summary>
		private void ShowBarCodeForm()
		{
             ListShowParameter listParameter = new ListShowParameter();
            ListRegularFilterParameter listFilterParameter = new ListRegularFilterParameter();
			// Lookup mode sends the selected rows back to this page through the callback, and
			// MultiSelect false limits the choice to one row.
			listParameter.IsLookUp = true;
            listParameter.ListType = (int)BOSEnums.Enu_ListType.OnlyList;
            listParameter.IsShowUsed = false;
            listParameter.IsShowApproved= false;
            // Setting the parent page ties the list to this bill page.
            listParameter.ParentPageId = View.PageId;
            listParameter.MultiSelect = false;
            listParameter.FormId = "BD_BarCodeMainFile";
			// The lambda runs after the list returns, so every field assignment happens then
			// rather than when the lookup was triggered.
			View.ShowForm(listParameter,((result) => 
            {
                object ids = result.ReturnData;
				// Only a collection of selected rows is handled; any other return value, such as
				// none, makes the callback do nothing.
				if (ids is ListSelectedRowCollection)
				{
                    var listRow = ids as ListSelectedRowCollection;
					if (listRow != null && !ListUtils.IsEmpty(listRow))
					{
                        // The primary keys are gathered into an array because the bulk load below
                        // takes ids, not list rows.
                        var idList = new List<object>();
						foreach (var item in listRow)
						{
                            idList.Add(item.PrimaryKeyValue);
						}
                        // Loading the form metadata gives the full object type of a barcode master
                        // record, so properties beyond the list's columns can be read.
                        var loadFormMetadata = MetaDataServiceHelper.Load(this.Context, "BD_BarCodeMainFile", true) as FormMetadata;
                        DynamicObject[] dys = BusinessDataServiceHelper.Load(this.Context, idList.ToArray(),
                     loadFormMetadata.BusinessInfo.GetDynamicObjectType());
						
						// Only the first loaded record is read, and each property is checked with
						// Contains before use because the loaded type may not define it.
						if (DynamicObjectUtils.Contains(dys[0], "BarCode"))
						{
                            // Unlike the fields below, the barcode is copied whenever the property
                            // exists, even if its value is empty.
                            this.View.Model.SetValue("FBarCode", dys[0]["BarCode"]);
                        }
                        // Source and target names differ, for example FWtCardNumber fills
                        // FCardCoding and FWtAssetNumber fills FReportCode.
                        if (DynamicObjectUtils.Contains(dys[0], "FWtCardNumber") && !ObjectUtils.IsNullOrEmpty(dys[0]["FWtCardNumber"]))
                        {
						 this.View.Model.SetValue("FCardCoding", dys[0]["FWtCardNumber"]);
                        }
                        if (DynamicObjectUtils.Contains(dys[0], "FWtAssetNumber")&& !ObjectUtils.IsNullOrEmpty(dys[0]["FWtAssetNumber"]))
						{
                            this.View.Model.SetValue("FReportCode", dys[0]["FWtAssetNumber"]);
						}
                        if (DynamicObjectUtils.Contains(dys[0], "FASSETNAME") && !ObjectUtils.IsNullOrEmpty(dys[0]["FASSETNAME"]))
                        {
                            this.View.Model.SetValue("FReportName", dys[0]["FASSETNAME"]);
                        }
                        if (DynamicObjectUtils.Contains(dys[0], "FASTSPECIFICATION") && !ObjectUtils.IsNullOrEmpty(dys[0]["FASTSPECIFICATION"]))
                        {
                            this.View.Model.SetValue("FReportModel", dys[0]["FASTSPECIFICATION"]);
                        }
                        if (DynamicObjectUtils.Contains(dys[0], "UnitId") && !ObjectUtils.IsNullOrEmpty(dys[0]["UnitId"]))
                        {
                            this.View.Model.SetValue("FReportUnit", dys[0]["UnitId"]);
                        }
                        
                        if (DynamicObjectUtils.Contains(dys[0], "Qty") && !ObjectUtils.IsNullOrEmpty(dys[0]["Qty"]))
						{
                            this.View.Model.SetValue("FReportNum", dys[0]["Qty"]);
						}
                        if (DynamicObjectUtils.Contains(dys[0], "StockOrgId") && !ObjectUtils.IsNullOrEmpty(dys[0]["StockOrgId"]))
                        {
                            this.View.Model.SetValue("FCargoOwnerOrg", dys[0]["StockOrgId"]);
                        }
                        if (DynamicObjectUtils.Contains(dys[0], "FASSETTYPEID") && !ObjectUtils.IsNullOrEmpty(dys[0]["FASSETTYPEID"]))
						{
                            this.View.Model.SetValue("FReportType", dys[0]["FASSETTYPEID"]);
						}
                        if (DynamicObjectUtils.Contains(dys[0], "FASSETSTATUSID") && !ObjectUtils.IsNullOrEmpty(dys[0]["FASSETSTATUSID"]))
                        {
                            this.View.Model.SetValue("FReportStatus", dys[0]["FASSETSTATUSID"]);
                        }
                        if (DynamicObjectUtils.Contains(dys[0], "FWtPlace") && !ObjectUtils.IsNullOrEmpty(dys[0]["FWtPlace"]))
                        {
                            this.View.Model.SetValue("FReportPosition", dys[0]["FWtPlace"]);
                        }
                        if (DynamicObjectUtils.Contains(dys[0], "DeptId") && !ObjectUtils.IsNullOrEmpty(dys[0]["DeptId"]))
                        {
                            this.View.Model.SetValue("FUseDepart", dys[0]["DeptId"]);
                        }
                        if (DynamicObjectUtils.Contains(dys[0], "FWTINITCHECKER") && !ObjectUtils.IsNullOrEmpty(dys[0]["FWTINITCHECKER"]))
                        {
                            this.View.Model.SetValue("FUser", dys[0]["FWTINITCHECKER"]);
                        }
                    }
                }
			}));
		}
	}
}

/*
 * Lets the user pick one source bill from a lookup list and writes generated barcodes back onto
 * source bills. OpenBarCodeGetBill checks the source form, the current organization's view
 * permission and the required barcode rules, then opens a multi-select list whose result goes to
 * ApplyReturnData. That method allows only one bill, fills FSrcBillNo, stores the selected keys in
 * _sourceId, reloads _billFormMetaData and calls BindBillData. WriteBackBarcodeToBill groups the
 * FEntityToBar rows by source bill number and writes each barcode into the field named by
 * GetBarcodeWriteBackKey, saving each bill once.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Client;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.NumberRule;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.DataEntity.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Business.Service.BarCode;
using Kingdee.K3.BD.BarCode.Business.Service.Contract;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper.Business;
using Kingdee.K3.BD.BarCode.ServiceHelper.Foundation;
using Kingdee.K3.BD.BarCode.ServiceHelper.MainOfPack;
using Kingdee.K3.BD.BarCode.ServiceHelper.WeightPrint;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.SCM.Weight;
using Kingdee.K3.Core.SCM.Weight.Request;
using Kingdee.K3.SCM.App.Core.Para;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
	{
		public void OpenBarCodeGetBill()
		{
			if (string.IsNullOrEmpty(_sFormId))
			{
				base.View.ShowWarnningMessage(ResManager.LoadKDString("请先录入源业务对象！", "0011019000003167", (SubSystemType)3, new object[0]), "", (MessageBoxOptions)0, (Action<MessageBoxResult>)null, (MessageBoxType)1);
			}
			else
			{
				string fFormId = _sFormId;
				// The serial view has no permission object of its own, so only the permission
				// check uses the serial main file id; the list still opens _sFormId.
				if (StringUtils.EqualsIgnoreCase(fFormId, "BD_OverASerialView"))
				{
					fFormId = "BD_SerialMainFile";
				}
				Kingdee.BOS.Context context = base.View.Context;
				// Returns the organizations where the user holds the permission item given by this
				// id on the source form.
				List<long> permissionOrg = PermissionServiceHelper.GetPermissionOrg(context, new Kingdee.BOS.Core.Permission.BusinessObject
				{
					Id = fFormId
				}, "6e44119a58cb4a8e86f6c385e14a17ad");
				if (!permissionOrg.Contains(base.Context.CurrentOrganizationInfo.ID))
				{
					base.View.ShowWarnningMessage(ResManager.LoadKDString("当前组织下没有源业务对象的查看权限，不允许选单！", "0011019000003231", (SubSystemType)3, new object[0]), "", (MessageBoxOptions)0, (Action<MessageBoxResult>)null, (MessageBoxType)1);
				}
				else if (_sRuleId == 0)
				{
					base.View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认条码规则！", "0011019000003092", (SubSystemType)3, new object[0]), "", (MessageBoxOptions)0, (Action<MessageBoxResult>)null, (MessageBoxType)1);
				}
				else if (_isAutoPacking && _sBoxRuleId == 0)
				{
					base.View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认包装条码规则！", "58d194b2aae944ca", "APP_ISVPAAC2016062210550", new object[0]), "", (MessageBoxOptions)0, (Action<MessageBoxResult>)null, (MessageBoxType)1);
				}
				else
				{
					ListShowParameter listShowParameter = new ListShowParameter();
					// A fresh page id is made for each lookup and is held in billPageId.
					billPageId = SequentialGuid.NewGuid().ToString();
					listShowParameter.IsLookUp = true;
					listShowParameter.ParentPageId = base.View.PageId;
					listShowParameter.FormId = _sFormId;
					listShowParameter.MultiSelect = true;
					listShowParameter.PageId = billPageId;
					// Restricts the list to bills of the current organization.
					listShowParameter.IsIsolationOrg = true;
					listShowParameter.UseOrgId = base.Context.CurrentOrganizationInfo.ID;
					if (StringUtils.EqualsIgnoreCase(_sFormId, "ENG_WorkCenter"))
					{
						listShowParameter.CustomParams.Add("WorkCenterType", "D");
					}
					if (StringUtils.EqualsIgnoreCase(_sFormId, "STK_Inventory"))
					{
						listShowParameter.CustomParams.Add("NeedReturnData", "1");
						listShowParameter.CustomParams.Add("IsFromStockQuery", "True");
						listShowParameter.CustomParams.Add("QueryMode", "1");
						listShowParameter.CustomParams.Add("IsShowExit", "True");
					}
					// Each form id matches at most one of the checks below, so at most one extra
					// filter is set.
					string filter = string.Empty;
					List<string> list = new List<string>
					{
						"PUR_PurchaseOrder",
						"SAL_SaleOrder",
						"SAL_DELIVERYNOTICE"
					};
					if (list.Contains(_sFormId))
					{
						filter = " t0.FCLOSESTATUS='A' ";
					}
					if (_sFormId == "PRD_MO")
					{
						filter = "  t1_A.FSTATUS!=6 ";
					}
					if (_sFormId == "SUB_SUBREQORDER")
					{
						filter = "  t1.FSTATUS!=6 ";
					}
					// Any filter the list already has is kept and joined with AND, e.g. "X"
					// becomes "X AND t0.FCLOSESTATUS='A'".
					if (!string.IsNullOrWhiteSpace(filter))
					{
						if (string.IsNullOrEmpty(listShowParameter.ListFilterParameter.Filter))
						{
							listShowParameter.ListFilterParameter.Filter = filter;
						}
						else
						{
							IRegularFilterParameter listFilterParameter = listShowParameter.ListFilterParameter;
							listFilterParameter.Filter = listFilterParameter.Filter + " AND " + filter;
						}
					}
					// The list result is handled asynchronously in ApplyReturnData once the lookup
					// closes.
					base.View.ShowForm(listShowParameter, delegate(FormResult result)
					{
						ApplyReturnData(result);
					});
				}
			}
		}
		private void ApplyReturnData(FormResult ret)
		{
			Dictionary<long, string> billNoById = new Dictionary<long, string>();
			HashSet<long> billIds = new HashSet<long>();
			// A null or blank return means the lookup was cancelled, and nothing on the form
			// changes.
			if (ret != null && ret.ReturnData != null && !string.IsNullOrWhiteSpace(ret.ReturnData.ToString()))
			{
				object returnData = ret.ReturnData;
				if (returnData is ListSelectedRowCollection)
				{
					listData = (returnData as ListSelectedRowCollection);
					// Uses the _billFormMetaData loaded before this call to find the bill number
					// field; it is reloaded further down.
					Field billNoField = _billFormMetaData.BusinessInfo.GetBillNoField();
					foreach (ListSelectedRow item in listData)
					{
						DynamicObject dataEntity = ((DynamicObjectDataRow)item.DataRow).DynamicObject;
						long key = Convert.ToInt64(dataEntity["FID"]);
						// The first row sets the bill and later rows must carry the same FID. For
						// rows with FID 100, 100, 200, the third row raises the error and returns
						// before any field is set, so billNoById ends up with one entry.
						if (billIds.Count() <= 0 || billIds.Contains(key))
						{
							if (!billIds.Contains(key))
							{
								billIds.Add(key);
								string oqlFilterString = $" FID='{key}' ";
								OQLFilter filter = OQLFilter.CreateHeadEntityFilter(oqlFilterString);
								// The bill is loaded once per distinct FID, only to read its bill
								// number.
								DynamicObject bill = BusinessDataServiceHelper.Load(base.Context, _sFormId, null, filter).FirstOrDefault();
								if (!billNoById.ContainsKey(key))
								{
									string stringValue = billNoField.DynamicProperty.GetValue(bill).ToString();
									billNoById.Add(key, stringValue);
								}
							}
							continue;
						}
						base.View.ShowErrMessage(ResManager.LoadKDString("不支持多单！", "ddfac562207d44ba", "APP_ISVPAAC2016062210550", new object[0]), "", (MessageBoxType)0);
						return;
					}
					_isShowResult = 1;
					base.View.Model.SetValue("FSrcBillNo", string.Join(",", billNoById.Values.ToArray()));
					List<string> selectedIds = new List<string>();
					// Only rows that are marked selected and have a non-blank primary key count
					// toward the source ids.
					foreach (ListSelectedRow selectedRow in listData)
					{
						if (selectedRow.Selected && selectedRow.PrimaryKeyValue != null && !string.IsNullOrWhiteSpace(selectedRow.PrimaryKeyValue))
						{
							selectedIds.Add(selectedRow.PrimaryKeyValue);
						}
					}
					if (selectedIds == null || selectedIds.Count() < 1)
					{
						return;
					}
					// Inventory keys are strings, so they are quoted ('a','b'); other forms get a
					// plain list such as 101,102.
					if (StringUtils.EqualsIgnoreCase(_sFormId, "STK_Inventory"))
					{
						_sourceId = "'" + string.Join("','", selectedIds) + "'";
					}
					else
					{
						_sourceId = string.Join(",", selectedIds);
					}
					_isFromBill = 1;
					// Fresh metadata for the source form is loaded before BindBillData, which
					// reads these fields.
					_billFormMetaData = MetaDataServiceHelper.Load(base.Context, _sFormId, true) as FormMetadata;
					BindBillData();
				}
			}
		}
		private void WriteBackBarcodeToBill()
		{
			Entity entity = base.View.BusinessInfo.GetEntity("FEntityToBar");
			DynamicObjectCollection entityDataObject = ((IDynamicFormModel)base.View.Model).GetEntityDataObject(entity);
			// Rows are grouped by source bill number so each source bill is loaded and saved only
			// once.
			IEnumerable<IGrouping<object, DynamicObject>> billGroups = from b in entityDataObject
			group b by b["BILLCODEToBar"];
			Field billNoField = _billFormMetaData.BusinessInfo.GetBillNoField();
			// Without a bill number field the source bills cannot be found, so nothing is written
			// back.
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(billNoField))
			{
				return;
			}
			foreach (IGrouping<object, DynamicObject> billGroup in billGroups)
			{
				// The bill is loaded lazily on the first row in the group that has a usable
				// write-back field.
				DynamicObject srcBill = null;
				foreach (DynamicObject barRow in billGroup.ToList())
				{
					DynamicObject doRule = barRow["BarCodeRule"] as DynamicObject;
					string barcodeWriteBackKey = GetBarcodeWriteBackKey(doRule);
					if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(barcodeWriteBackKey))
					{
						continue;
					}
					// A rule key that is not a field of the source form gives an empty property
					// name, and the row is skipped.
					Field field = _billFormMetaData.BusinessInfo.GetField(barcodeWriteBackKey);
					string propertyName = string.Empty;
					string entryName = string.Empty;
					if (field != null)
					{
						propertyName = field.PropertyName;
						entryName = field.Entity.EntryName;
					}
					if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(propertyName))
					{
						continue;
					}
					string billNo = Convert.ToString(barRow["BILLCODEToBar"]);
					int billSeq = Convert.ToInt32(barRow["BillSeqToBar"]);
					string barCode = Convert.ToString(barRow["BarCode"]);
					if (srcBill == null)
					{
						// Single quotes in the bill number are doubled inside the filter, so AB'1
						// becomes AB''1.
						string oqlFilterString = $"{billNoField.Key} = '{billNo.Replace("'", "''")}' ";
						OQLFilter filter = OQLFilter.CreateHeadEntityFilter(oqlFilterString);
						srcBill = BusinessDataServiceHelper.Load(base.Context, _sFormId, null, filter).FirstOrDefault();
						// If no bill matches, this row is skipped and the next row in the group
						// tries the load again.
						if (srcBill == null)
						{
							continue;
						}
					}
					// A positive sequence is 1-based and targets that entry row (sequence 3 is
					// index 2). Zero or less writes to the header field, and only if the header
					// has that property.
					if (billSeq > 0)
					{
						if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(entryName) && DynamicObjectUtils.Contains(srcBill, entryName) && srcBill[entryName] != null && (srcBill[entryName] as DynamicObjectCollection)[billSeq - 1] != null && DynamicObjectUtils.Contains((srcBill[entryName] as DynamicObjectCollection)[billSeq - 1], propertyName))
						{
							(srcBill[entryName] as DynamicObjectCollection)[billSeq - 1][propertyName] = barCode;
						}
					}
					else if (DynamicObjectUtils.Contains(srcBill, propertyName))
					{
						srcBill[propertyName] = barCode;
					}
				}
				// All barcodes for the group are saved together; a group whose bill never loaded
				// is not saved.
				if (srcBill != null)
				{
					BusinessDataServiceHelper.Save(base.Context, srcBill);
				}
			}
		}
		/// <summary>
		/// Scans the rule's to-bill entries for the first one whose bill form is _sFormId and
		/// returns its field key. If that entry's key is blank, the scan still stops and an empty
		/// string is returned, as it is for a null rule or when no entry matches.
		/// </summary>
		private string GetBarcodeWriteBackKey(DynamicObject doRule)
		{
			string result = string.Empty;
			if (doRule != null)
			{
				IEnumerable<DynamicObject> enumerable = doRule["BD_BARCODERULEENTRYToBill"] as DynamicObjectCollection;
				foreach (DynamicObject item in enumerable)
				{
					string billFormId = Convert.ToString(item["BillId_Id"]);
					if (StringUtils.EqualsIgnoreCase(billFormId, _sFormId))
					{
						string fieldKey = Convert.ToString(item["FieldKey"]);
						if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldKey))
						{
							result = fieldKey;
						}
						break;
					}
				}
			}
			return result;
		}
	}
}

/*
 * Bill plug-in for a barcode stock-count list. It fills the list's entry grid with barcodes in one
 * of two ways: the user picks them from the barcode master list, or a background task loads them
 * using the range filters of the scheme behind a chosen stock-count sheet. It then writes the
 * counted results back to that sheet. Toolbar handlers route to each action. Writing back has two
 * paths, chosen by a user-defined parameter. One path groups rows into JSON and queues an async
 * scan-data record. The other, on a thread-pool thread, stages rows in three temporary tables,
 * matches groups to sheet entries by SQL MERGE, edits and saves the sheet, and stores the outcome
 * on the list header.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.Core.DataModel.WebApi;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.NewCode.Extension.Accessors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	/// <summary>
	/// 条码盘点清单插件
	/// </summary>
	[Description("条码盘点清单单据插件")]
	[HotUpdate]
	public partial class BarcodeInventoryDataEdit : AbstractBillPlugIn
	{
		/// <summary>
		/// Form id of the stock-count sheet. AssemblyData uses it to find the barcode item entry
		/// for that bill and to load its metadata; other methods repeat the same id as a literal.
		/// </summary>
		private string targetBill = "STK_StockCountInput";

		/// <summary>
		/// 盘点作业清单分录key值
		/// </summary>
		private string entryKey = "FEntity";

		/// <summary>
		/// Set to true just before the plug-in calls InvokeFormOperation("Save") itself, so the
		/// platform's save message is hidden and the calling method can show its own message
		/// instead.
		/// </summary>
		private bool isNotShowMessage = false;

		/// <summary>
		/// Runs after every form operation, including saves started by the user, so the flag only
		/// affects the operation that directly follows it being set.
		/// </summary>
		public override void AfterDoOperation(AfterDoOperationEventArgs e)
		{
			// Only the message box is suppressed; the operation result and its success state are
			// left as they are.
			if (this.isNotShowMessage)
			{
				e.OperationResult.IsShowMessage = false;
			}
			// The flag is cleared on every operation, so a later save started by the user shows
			// its normal message again.
			this.isNotShowMessage = false;
		}

		/// <summary>
		/// F7 on the barcode and stock-count number fields opens this plug-in's own list forms;
		/// every other field key falls through to the default branch, where nothing is done.
		/// </summary>
		public override void BeforeF7Select(BeforeF7SelectEventArgs e)
		{
			// The key is upper-cased before the switch, so the case labels match however the field
			// key is cased in metadata.
			string fieldKey = e.FieldKey.ToUpper();
			switch (fieldKey)
			{
				case "FBARCODE": // 条码类型
					ShowBarCodeForm();
					break;
				case "FSTOCKCOUNTNUMBER":
					SelectStockCount();
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// D按钮事件
		/// </summary>
		/// <param name="e"></param>
		public override void BarItemClick(BarItemClickEventArgs e)
		{
			base.BarItemClick(e);
			// The list's bill number is read once here; only the four report buttons use it,
			// passing it to the report as its filter value.
			string inventoryBillNo = Convert.ToString(this.View.Model.GetValue("FBillNo", 0));
			switch (e.BarItemKey.ToUpperInvariant())
			{
				case "TBIMPORTBARCODE":
					// 引入条码
					this.ImportBarCode();
					break;
				case "TBUPDATEINVENTORY":
					this.UpdateInventoryCheck();
					break;
				// The loss-out, profit-in and barcode-stock actions change barcode master data, so
				// each asks for confirmation first; the action runs inside the callback only when
				// the answer is Yes, and nothing changes on No.
				case "TBINVENTORYLOSSOUT":
					this.View.ShowMessage(ResManager.LoadKDString("确认是否需要更新条码信息", "53cb560c715848eb", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, result =>
					{
						if (result == MessageBoxResult.Yes)
						{
							this.InventoryLossOut();
						}
					});
					break;
				case "TBINVENTORYPROFITIN":
					this.View.ShowMessage(ResManager.LoadKDString("确认是否需要更新条码信息", "53cb560c715848eb", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, result =>
					{
						if (result == MessageBoxResult.Yes)
						{
							this.InventoryProfitIn();
						}
					});
					break;
				case "TBUPDATEBARCODESTOCK":
					this.View.ShowMessage(ResManager.LoadKDString("确认是否需要更新条码信息", "53cb560c715848eb", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, result =>
					{
						if (result == MessageBoxResult.Yes)
						{
							this.UpdateBarCodeStock();
						}
					});
					break;
				case "TBVIEWNORMALREPORT":
					// Each report form gets the same bill number but its own type code, which
					// OpenReport passes along as the "Type" custom parameter.
					this.OpenReport("UNW_BarcodeInventoryNormalReport", inventoryBillNo, "ZC");
					break;
				case "TBVIEWDIFFLOCREPORT":
					this.OpenReport("UNW_BarcodeInventoryAbPosReport", inventoryBillNo, "WZYC");
					break;
				case "TBVIEWNOORLESSREPORT":
					this.OpenReport("UNW_BarcodeInventoryNoOrLossReport", inventoryBillNo, "WPPK");
					break;
				case "TBVIEWSURPLUSREPORT":
					this.OpenReport("UNW_BarcodeInventorySurplusReport", inventoryBillNo, "PY");
					break;
				case "TBBTNUPDATEPRODUCTIONDATE":
					this.UpdateProductionDate();
					break;
			}
		}

		/// <summary>
		/// Fills the inventory production and expiration dates of this list's entries from stock
		/// inventory, then reloads the view, since the change is made in the database and not
		/// through the model.
		/// </summary>
		private void UpdateProductionDate()
		{
			var billId = Convert.ToString(this.View.Model.DataObject["Id"]);
			// For each entry of this list whose material has FISKFPERIOD '1' and whose lot text
			// names a lot master of the same material, the query takes the largest produce date
			// and expiry date over the inventory rows of that lot. For example, if two inventory
			// rows of one lot carry different produce dates, the later one is written. Entries
			// with no matching lot or inventory row are not in V, so they keep their current
			// values.
			var sql = @"MERGE INTO T_BD_BARCODEINVENTORYDATAENTRY T
                            USING(SELECT T0.FID,T0.FENTRYID, MAX(T2.FPRODUCEDATE) AS FPRODUCEDATE,MAX(T2.FEXPIRYDATE) AS FEXPIRYDATE FROM T_BD_BARCODEINVENTORYDATAENTRY T0
                                    INNER JOIN T_BD_MATERIAL TM ON TM.FMATERIALID=T0.FMATERIALID
                                    INNER JOIN T_BD_MATERIALSTOCK TS ON TS.FMATERIALID=T0.FMATERIALID
                                    INNER JOIN T_BD_LOTMASTER T1 ON T0.FLOT_TEXT=T1.FNUMBER AND T0.FMATERIALID=T1.FMATERIALID
                                    INNER JOIN T_STK_INVENTORY T2 ON T1.FLOTID=T2.FLOT
                                    WHERE T0.FID=@id  AND TS.FISKFPERIOD='1'
                                    GROUP BY T0.FID,T0.FENTRYID) V
                             ON (T.FID=V.FID AND T.FENTRYID=V.FENTRYID)
                            WHEN MATCHED THEN
                                UPDATE SET T.FINVENTORYPRODUCTIONDATE=V.FPRODUCEDATE,
                                    T.FINVENTORYEXPIRATIONDATE=V.FEXPIRYDATE;";
			// The bill id is passed as a string parameter, so it is never spliced into the SQL
			// text.
			var sqlPara = new List<SqlParam>();
			sqlPara.Add(new SqlParam("@id", KDDbType.String, billId));
			// ExecuteScalar only serves to run the MERGE; the value it returns is not used.
			DBUtils.ExecuteScalar<int>(this.Context, sql, 0, sqlPara.ToArray());
			this.View.ShowMessage(ResManager.LoadKDString("更新成功", "1ecd79aa747a4aa6", "APP_ISVPAAC2016062210550"));
			// Refresh reloads the bill from the database so that the dates written by the MERGE
			// appear in the grid.
			this.View.Refresh();
		}

		/// <summary>
		/// 打开报表
		/// </summary>
		/// <param name="formID">报表标识</param>
		private void OpenReport(string formID, string billNo, string type)
		{
			// The report opens in a new main tab with its filter panel hidden, so the two custom
			// parameters below are its only selection. A fresh PageId each time means repeated
			// clicks open separate tabs.
			SysReportShowParameter parameter = new SysReportShowParameter()
			{
				FormId = formID,
				PageId = Guid.NewGuid().ToString(),
				IsShowFilter = false,
				OpenStyle = { ShowType = ShowType.MainNewTabPage },
			};
			// The reports read these two keys by name, so the key strings must stay exactly
			// "FBarcodeInventoryNumber" and "Type".
			parameter.CustomParams.Add("FBarcodeInventoryNumber", billNo);
			parameter.CustomParams.Add("Type", type);
			//打开新界面
			this.View.ShowForm(parameter);
		}

		/// <summary>
		/// D按钮事件
		/// </summary>
		/// <param name="e"></param>
		public override void EntryBarItemClick(BarItemClickEventArgs e)
		{
			// Entry toolbar. The forbid and restore actions act only on selected rows that are not
			// yet counted; delete may be taken over by CheckDeleteEntry.
			base.EntryBarItemClick(e);
			switch (e.BarItemKey.ToUpperInvariant())
			{
				case "TBFORBIDBARCODE":
					this.UpdateBarCodeForbidStatus();
					break;
				case "TBRENEWSTATUS":
					this.UpdateBarCodeInvStatus();
					break;
				case "TBDELETEENTRY":
					// CheckDeleteEntry returns true when the selection holds a counted barcode.
					// That cancels the platform's delete, and the rows are removed later in its
					// confirmation callback instead.
					e.Cancel = this.CheckDeleteEntry();
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Choosing another stock-count sheet clears every entry row (done in ShowStockCountForm),
		/// so the user is warned first when any row is already counted. With no counted rows the
		/// list opens at once.
		/// </summary>
		private void SelectStockCount()
		{
			// 切换盘点单号，清空分录
			// 先检查分录是否存在已经盘点的数据，如果存在提醒用户
			Entity entryEntity = View.BusinessInfo.GetEntryEntity("FEntity");
			var entrys = this.View.Model.GetEntityDataObject(entryEntity);
			// Counts rows whose IsInventory flag is true; rows with a null flag count as not
			// counted, because Convert.ToBoolean(null) gives false.
			var row = entrys.Where(p => Convert.ToBoolean(p["IsInventory"])).Count();
			if (row > 0)
			{
				// 如果存在
				this.View.ShowMessage(ResManager.LoadKDString("当前条码盘点清单分录存在已盘的条码，更改盘点单号会清空分录条码，确认是否继续", "b22e5179d67f4efc", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, result =>
				{
					if (result == MessageBoxResult.Yes)
					{
						this.ShowStockCountForm();
					}
				});
				// The return is needed because the message box is asynchronous; without it the
				// list would open straight away and again after Yes.
				return;
			}
			this.ShowStockCountForm();
		}

		/// <summary>
		/// 获取物料库存盘点单 动态表单
		/// </summary>
		private void ShowStockCountForm()
		{
			// Single-select lookup of stock-count sheet detail rows, isolated by organization.
			// When the user cancels or returns nothing, the callback leaves the bill unchanged.
			ListShowParameter listParam = new ListShowParameter();
			listParam.IsLookUp = true;
			listParam.ListType = (int)BOSEnums.Enu_ListType.DetailList;
			listParam.IsShowUsed = false;
			listParam.IsShowApproved = false;
			listParam.ParentPageId = this.View.PageId;
			listParam.MultiSelect = false;
			listParam.IsIsolationOrg = true;
			listParam.FormId = "STK_StockCountInput";
			this.View.ShowForm(listParam, result =>
			{
				var obj = result.ReturnData;
				if (obj is ListSelectedRowCollection)
				{
					var datas = obj as ListSelectedRowCollection;
					if (datas != null && !datas.IsEmpty())
					{
						// Only the first selected row is used; detail-list rows expose the sheet's
						// number and id under the column names FBILLNO and FID.
						var selectRow = datas[0];
						var data = ((DynamicObjectDataRow)selectRow.DataRow).DynamicObject;

						this.Model.SetValue("FStockCountNumber", data["FBILLNO"]);
						this.Model.SetValue("FStockCountId", data["FID"]);
						// All entry rows are removed after the new sheet is set, because barcodes
						// imported for the previous sheet no longer apply to it.
						this.Model.DeleteEntryData(this.entryKey);
					}
				}
			});
		}

		/// <summary>
		/// 获取条码动态表单
		/// </summary>
		private void ShowBarCodeForm()
		{
			// Multi-select lookup of the barcode master. The selected rows carry only the list's
			// visible columns, so the callback first checks that every column it reads is present.
			ListShowParameter listParam = new ListShowParameter();
			var filter = new ListRegularFilterParameter();
			listParam.IsLookUp = true;
			listParam.ListType = (int)BOSEnums.Enu_ListType.ListF7Bill;
			listParam.IsIsolationOrg = true;
			listParam.IsShowUsed = false;
			listParam.IsShowApproved = false;
			listParam.ParentPageId = this.View.PageId;
			listParam.MultiSelect = true;
			listParam.FormId = "BD_BarCodeMainFile";
			// These field keys are the list columns requested; the checks below look for the keys
			// as the list row exposes them, with _Ref or _Id suffixes for reference fields.
			filter.SelectFields = new List<string> { "FBarCode", "FBarCodeRule", "FMaterialId", "FAuxPropID", "FLot", "FStockId",
				"FStockLocId","FProductionDate","FExpirationDate","FQTY"
			};
			listParam.ListFilterParameter = filter;
			this.View.ShowForm(listParam, result =>
			{
				var obj = result.ReturnData;
				if (obj is ListSelectedRowCollection)
				{
					var datas = obj as ListSelectedRowCollection;
					DateTime currTime = DateTime.Now;

					if (datas != null && !datas.IsEmpty())
					{
						List<string> lackFields = new List<string>();
						// 检查字段列有效性
						var firstRow = ((DynamicObjectDataRow)datas[0].DataRow).DynamicObject;
						// Only the first selected row is inspected. Each missing column adds its
						// display name to lackFields, so the user gets a single message naming all
						// of them.
						if (!DynamicObjectUtils.Contains(firstRow, "FBarCode"))
						{
							lackFields.Add(ResManager.LoadKDString("条码", "00fd8b0c32f14a25", "APP_ISVPAAC2016062210550"));
						}
						if (!DynamicObjectUtils.Contains(firstRow, "FBarCodeRule_Ref"))
						{
							lackFields.Add(ResManager.LoadKDString("条码规则", "3cb43e54ca6f42d2", "APP_ISVPAAC2016062210550"));
						}
						if (!DynamicObjectUtils.Contains(firstRow, "FSerialNo_Ref"))
						{
							lackFields.Add(ResManager.LoadKDString("序列号", "6850fccd6dc94575", "APP_ISVPAAC2016062210550"));
						}
						if (!DynamicObjectUtils.Contains(firstRow, "FMaterialId_Id"))
						{
							lackFields.Add(ResManager.LoadKDString("物料编码", "c08fbf9387d94def", "APP_ISVPAAC2016062210550"));
						}
						if (!DynamicObjectUtils.Contains(firstRow, "FAuxPropID"))
						{
							lackFields.Add(ResManager.LoadKDString("辅助属性", "1da9425ca5bc4307", "APP_ISVPAAC2016062210550"));
						}
						if (!DynamicObjectUtils.Contains(firstRow, "FLot_Id"))
						{
							lackFields.Add(ResManager.LoadKDString("批号", "40a970e0a6ce43ff", "APP_ISVPAAC2016062210550"));
						}
						if (!DynamicObjectUtils.Contains(firstRow, "FStockId_Id"))
						{
							lackFields.Add(ResManager.LoadKDString("仓库", "db9c31dcc2ec4f33", "APP_ISVPAAC2016062210550"));
						}
						if (!DynamicObjectUtils.Contains(firstRow, "FStockLocId"))
						{
							lackFields.Add(ResManager.LoadKDString("仓位", "4f3c6f52edc14caa", "APP_ISVPAAC2016062210550"));
						}
						if (!DynamicObjectUtils.Contains(firstRow, "FProductionDate"))
						{
							lackFields.Add(ResManager.LoadKDString("生产日期", "e3d14e0572d94898", "APP_ISVPAAC2016062210550"));
						}
						if (!DynamicObjectUtils.Contains(firstRow, "FExpirationDate"))
						{
							lackFields.Add(ResManager.LoadKDString("有效期至", "d4c73d49f9f841f3", "APP_ISVPAAC2016062210550"));
						}
						if (!DynamicObjectUtils.Contains(firstRow, "FQTY"))
						{
							lackFields.Add(ResManager.LoadKDString("数量", "ca4834689d74476e", "APP_ISVPAAC2016062210550"));
						}
						// If any column is missing, the import stops before any row is deleted or
						// created. The names are joined with commas into the error text.
						if (lackFields.Count > 0)
						{
							this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("请勾选显示{0}数据列！", "2c1833f249014bf9", "APP_ISVPAAC2016062210550")
								, string.Join(",", lackFields)));
							return;
						}
						// The focused row is deleted before anything is added. This happens
						// whether or not the row holds data.
						int currFocusRow = this.Model.GetEntryCurrentRowIndex(entryKey);
						this.Model.DeleteEntryRow(entryKey, currFocusRow);

						var entryEntity = this.View.BusinessInfo.GetEntryEntity(this.entryKey);
						var entryData = this.Model.GetEntityDataObject(entryEntity);
						// Barcodes already in the grid are excluded, as are selected rows without
						// a barcode. For example, with A and B in the grid and B and C picked,
						// only C is imported; if nothing is left, the method returns without
						// changes.
						List<string> existedBarCode = entryData.Select(p => Convert.ToString(p["BarCode"])).ToList();
						var barcodeDatas = datas.Where(p =>
						{
							var row = ((DynamicObjectDataRow)p.DataRow).DynamicObject;
							return row["FBARCODE"] != null && !existedBarCode.Contains(Convert.ToString(row["FBARCODE"]));
						}).ToList();
						if (barcodeDatas.Count == 0)
						{
							return;
						}

						// Both lookups below are done once for the whole batch, keyed by barcode
						// text.
						var barcodeStrs = barcodeDatas.Select(p =>
						{
							var row = ((DynamicObjectDataRow)p.DataRow).DynamicObject;
							return Convert.ToString(row["FBARCODE"]);
						}).ToList();
						// The pack map gives the outer packing barcode of each barcode, and the
						// lot map gives the lot text used when the row has no lot reference.
						var barcodePackDic = BarCodeScanServiceHelper.GetPackingBarcode(this.View.Context, barcodeStrs);
						var barcodeLotDic = BarCodeScanServiceHelper.GetBarcodeLotDic(this.View.Context, barcodeStrs);
						// The row count before creating rows is the index of the first new row;
						// each imported barcode then fills the next index in turn.
						currFocusRow = this.Model.GetEntryRowCount(this.entryKey);
						this.Model.BatchCreateNewEntryRow(this.entryKey, ((ICollection<ListSelectedRow>)datas).Count);


						Field lotField = this.View.BusinessInfo.GetField("FLot");
						foreach (var item in barcodeDatas)
						{
							var row = ((DynamicObjectDataRow)item.DataRow).DynamicObject;
							string barCodeStr = Convert.ToString(row["FBarCode"]);
							var barCodeRule = row["FBarCodeRule_Ref"] as DynamicObject;
							if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(barCodeRule))
							{
								// BarCodeType is parsed into the enum. Outer barcodes are not
								// imported, and their pre-created row is deleted. The index is not
								// advanced, so the next barcode fills the row that moved into that
								// position.
								BarCodeTypeEnum bcType = (BarCodeTypeEnum)Enum.Parse(typeof(BarCodeTypeEnum), barCodeRule["BarCodeType"].ToString());
								if (bcType == BarCodeTypeEnum.Outer)
								{
									// 从外向内盘点，不引入外部条码
									this.Model.DeleteEntryRow(entryKey, currFocusRow);
									continue;
								}
							}


							// The raw row object is needed to write the lot id directly onto the
							// lot field's reference-id property, alongside the lot number set
							// through the model.
							var rowObj = this.Model.GetEntityDataObject(entryEntity, currFocusRow);

							var packBarCode = string.Empty;
							if (barcodePackDic.ContainsKey(barCodeStr))
							{
								packBarCode = barcodePackDic[barCodeStr];
							}
							// A pack barcode that is missing or blank is written as an empty
							// string rather than null.
							this.Model.SetValue("FPackBarCode", ObjectUtils.IsNullOrEmptyOrWhiteSpace(packBarCode) ? "" : packBarCode, currFocusRow);
							this.Model.SetValue("FBarCode", barCodeStr, currFocusRow);
							var serialNo = row["FSerialNo_Ref"] as DynamicObject;
							if (serialNo != null)
							{
								this.Model.SetValue("FSerialNo", serialNo["Number"], currFocusRow);
							}
							this.Model.SetValue("FMaterialId", row["FMaterialId_Id"], currFocusRow);
							this.Model.SetItemValueByID("FAuxPropId", row["FAuxPropID"], currFocusRow);
							// With a lot reference, both the lot number and the lot id are set.
							// Without one, the lot text comes from barcodeLotDic, looked up with
							// the indexer by barcode.
							var lot = row["FLot_Ref"] as DynamicObject;
							if (lot != null)
							{
								this.Model.SetValue("FLot", lot["Number"], currFocusRow);
								((LotField)lotField).RefIDDynamicProperty.SetValue(rowObj, row["FLot_Id"]);
							}
							else
							{
								var lotText = barcodeLotDic[barCodeStr];
								this.Model.SetValue("FLot", lotText, currFocusRow);
							}
							this.Model.SetValue("FStockId", row["FStockId_Id"], currFocusRow);
							this.Model.SetValue("FStockLocId", row["FStockLocId"], currFocusRow);
							this.Model.SetValue("FExpirationDate", row["FExpirationDate"], currFocusRow);
							this.Model.SetValue("FProductionDate", row["FProductionDate"], currFocusRow);
							this.Model.SetValue("FQty", row["FQTY"], currFocusRow);

							// The index moves on only after a row is fully filled, which keeps
							// rows and barcodes in step.
							currFocusRow++;
						}
						// The grid is refreshed once after all rows are set, rather than once per
						// row, and the elapsed time since the lookup returned is logged.
						this.View.UpdateView(entryKey);
						var currEndTime = DateTime.Now;
						var timeConsuming = currEndTime - currTime;
						UNWLogger.Info(this.Context, "BarcodeInventoryDataEdit ImportBarCode", ResManager.LoadKDString("ImportBarCode End 耗时：", "b75bd7018c1f41df"
							, "APP_ISVPAAC2016062210550") + timeConsuming.ToString("g"));
					}
				}
			});
		}

		/// <summary>
		/// 引入条码
		/// </summary>
		private void ImportBarCode()
		{
			// The stock-count sheet must be chosen first, because its scheme decides which
			// barcodes are loaded.
			string stockCountId = Convert.ToString(this.Model.GetValue("FStockCountId"));
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(stockCountId))
			{
				this.View.ShowErrMessage(ResManager.LoadKDString("请先选择盘点单号!", "247ee46641604e11", "APP_ISVPAAC2016062210550"));
				return;
			}
			DateTime currfirstTime = DateTime.Now;
			// The progress form's own close callback does nothing; the completion callback passed
			// to QuequeTask closes it.
			DynamicFormShowParameter dynamicFormShowParameter = ViewUtils.ShowProcessForm(this.View, delegate (FormResult t)
			{
			}, true, ResManager.LoadKDString("正在引入数据", "785c188e20d6406b", "APP_ISVPAAC2016062210550"));
			// Session["ProcessRateValue"] drives the progress form: 0 at start, 10 once the
			// barcodes are loaded, then rising per barcode, and 101 in the completion callback.
			this.View.Session["ProcessRateValue"] = 0;
			MainWorker.QuequeTask(this.Context, delegate
			{
				try
				{
					var targetFormMeta = MetaDataServiceHelper.Load(Context, "BD_BarCodeMainFile", true) as FormMetadata;
					var stockCountFormMeta = MetaDataServiceHelper.Load(Context, "STK_StockCountInput", true) as FormMetadata;
					// The task reloads the stock-count sheet on its own. If the id no longer
					// loads, nothing is imported; the completion callback still runs and closes
					// the progress form.
					var stockCountObj = BusinessDataServiceHelper.Load(Context, new object[]
							{
								stockCountId
							}, stockCountFormMeta.BusinessInfo.GetDynamicObjectType()).FirstOrDefault();

					if (stockCountObj != null)
					{
						// Only sheets whose Source is the text "1" are accepted; any other value
						// shows an error and ends the task.
						string stockCountSource = Convert.ToString(stockCountObj["Source"]);
						if (!stockCountSource.Equals("1"))
						{
							// 库存盘点单的来源是 盘点方案
							this.View.ShowErrMessage(ResManager.LoadKDString("仅支持来源为盘点方案的盘点作业表!", "186dd5b546a149a3", "APP_ISVPAAC2016062210550"));
							return;
						}

						// The scheme referenced by the sheet supplies the stock and material
						// ranges used to query the barcode master.
						string stockCountSchemeId = Convert.ToString(stockCountObj["SchemeId"]);
						var stockCountSchemeMeta = MetaDataServiceHelper.Load(Context, "STK_StockCountScheme", true) as FormMetadata;
						var schemeObj = BusinessDataServiceHelper.Load(Context, new object[]
								{
									stockCountSchemeId
								}, stockCountSchemeMeta.BusinessInfo.GetDynamicObjectType()).FirstOrDefault();

						if (schemeObj != null)
						{
							// 根据库存盘点方案的条件获取条码
							StringBuilder filterClause = new StringBuilder();
							// The base filter keeps barcodes with forbid status 'A' and inventory
							// status '1'.
							filterClause.Append(" FFORBIDSTATUS = 'A' AND FBARCODEINVSTATUS = '1' ");
							// Each range bound is added only when the scheme's reference and its
							// id above zero are both set. Single quotes in numbers are doubled to
							// keep the string literal intact. Stock bounds also require the
							// stock's use organization to be the scheme's stock organization. For
							// example, stock from S01 to S03 adds FNumber >= 'S01' and FNumber <=
							// 'S03'.
							if (schemeObj["StockId"] != null && Convert.ToInt64(schemeObj["StockId_Id"]) > 0)
							{
								filterClause.AppendFormat(" AND FStockID.FNumber >= '{0}' AND FStockID.FUseOrgId.Id = {1} ",
									Convert.ToString(((DynamicObject)schemeObj["StockId"])["Number"]).Replace("'", "''"), ((DynamicObject)schemeObj["StockOrgId"])["Id"]);
							}
							if (schemeObj["StockIdTo"] != null && Convert.ToInt64(schemeObj["StockIdTo_Id"]) > 0)
							{
								filterClause.AppendFormat(" AND FStockID.FNumber <= '{0}' AND FStockID.FUseOrgId.Id = {1} ",
									Convert.ToString(((DynamicObject)schemeObj["StockIdTo"])["Number"]).Replace("'", "''"), ((DynamicObject)schemeObj["StockOrgId"])["Id"]);
							}
							if (schemeObj["MaterialId"] != null && Convert.ToInt64(schemeObj["MaterialId_Id"]) > 0)
							{
								filterClause.AppendFormat(" AND FMaterialID.FNumber >= '{0}' ", Convert.ToString(((DynamicObject)schemeObj["MaterialId"])["Number"]).Replace("'", "''"));
							}
							if (schemeObj["MaterialIdTo"] != null && Convert.ToInt64(schemeObj["MaterialIdTo_Id"]) > 0)
							{
								filterClause.AppendFormat(" AND FMaterialID.FNumber <= '{0}' ", Convert.ToString(((DynamicObject)schemeObj["MaterialIdTo"])["Number"]).Replace("'", "''"));
							}

							UNWLogger.Info(this.Context, "BarcodeInventoryDataEdit ImportBarCode",
							ResManager.LoadKDString("条码查询条件:", "79c357b81c0440eb", "APP_ISVPAAC2016062210550") + filterClause.ToString());
							QueryBuilderParemeter queryPara = new QueryBuilderParemeter()
							{
								FormId = "BD_BarCodeMainFile",
								FilterClauseWihtKey = filterClause.ToString()
							};
							// This loads full barcode master objects, so row values are then read
							// by property name (BarCode, Lot_Text, StockLocId and so on), unlike
							// the F7 path.
							var barcodeDatas = BusinessDataServiceHelper.Load(Context,
								targetFormMeta.BusinessInfo.GetDynamicObjectType(), queryPara);
							this.View.Session["ProcessRateValue"] = 10;

							// Each processed barcode adds 99/n to the progress value. With three
							// barcodes, perPercent is 33 and the value goes 43, 76 and 109. With
							// no barcodes, 99.0 avoids a division by zero.
							double perPercent = barcodeDatas.Count() > 0 ? 99.0 / barcodeDatas.Count() : 99.0; // 99%进度用于处理barcodeDatas

							UNWLogger.Info(this.Context, "BarcodeInventoryDataEdit ImportBarCode",
								ResManager.LoadKDString("条码数量:", "d5d1d4716e8a4b53", "APP_ISVPAAC2016062210550") + barcodeDatas.Count());

							// If the focused row has no barcode, it is deleted and its index is
							// kept as the starting index. Otherwise the starting index becomes the
							// current row count.
							int currFocusRow = this.Model.GetEntryCurrentRowIndex(entryKey);
							//如果 当前分录选中行 该行数据为空 则清空当前行数据
							string currFocusRowValue = Convert.ToString(this.Model.GetValue("FBarCode", currFocusRow));
							if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(currFocusRowValue))
							{
								this.Model.DeleteEntryRow(entryKey, currFocusRow);
							}
							else
							{
								currFocusRow = this.Model.GetEntryRowCount(entryKey);
							}

							var entryEntity = this.View.BusinessInfo.GetEntryEntity(this.entryKey);
							int idx = 0;
							var entryData = this.Model.GetEntityDataObject(entryEntity);
							// The barcodes already in the grid are captured before new rows are
							// created, so duplicates are filtered against what the user already
							// had.
							List<string> existedBarCode = entryData.Select(p => Convert.ToString(p["BarCode"])).ToList();
							var matchBarCodes = barcodeDatas.Where(p =>
							{
								return p["BarCode"] != null && !existedBarCode.Contains(Convert.ToString(p["BarCode"]));
							}).ToList();
							if (matchBarCodes.Count == 0)
							{
								return;
							}

							List<string> barcodeStrs = matchBarCodes.Select(p => Convert.ToString(p["BarCode"])).ToList();
							var barcodePackDic = BarCodeScanServiceHelper.GetPackingBarcode(this.View.Context, barcodeStrs);
							// One row is created per barcode left after filtering; outer barcodes
							// are removed again inside the loop.
							this.Model.BatchCreateNewEntryRow(entryKey, matchBarCodes.Count);

							// Auxiliary property and stock location are flex-group fields. Their
							// object and reference id are written on the row object, then
							// SetItemValueByID is called so the model and the view show the same
							// value.
							var auxField = (RelatedFlexGroupField)this.View.BillBusinessInfo.GetField("FAuxPropId");
							var stockLocField = (RelatedFlexGroupField)this.View.BillBusinessInfo.GetField("FStockLocId");
							foreach (var row in matchBarCodes)
							{
								// An index below zero is clamped to 0, so the first write lands on
								// row 0.
								if (currFocusRow < 0)
								{
									currFocusRow = 0;
								}
								string barCodeStr = Convert.ToString(row["BarCode"]);
								var barCodeRule = row["BarCodeRule"] as DynamicObject;
								if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(barCodeRule))
								{
									// This uses the same outer-barcode rule as the F7 import: the
									// row is deleted and the index is not advanced.
									BarCodeTypeEnum bcType = (BarCodeTypeEnum)Enum.Parse(typeof(BarCodeTypeEnum), barCodeRule["BarCodeType"].ToString());
									if (bcType == BarCodeTypeEnum.Outer)
									{
										// 从外向内盘点，不引入外部条码
										this.Model.DeleteEntryRow(entryKey, currFocusRow);
										continue;
									}
								}

								var rowObj = this.Model.GetEntityDataObject(entryEntity, currFocusRow);

								var packBarCode = string.Empty;
								if (barcodePackDic.ContainsKey(barCodeStr))
								{
									packBarCode = barcodePackDic[barCodeStr];
								}
								this.Model.SetValue("FPackBarCode", ObjectUtils.IsNullOrEmptyOrWhiteSpace(packBarCode) ? "" : packBarCode, currFocusRow);
								this.Model.SetValue("FBarCode", barCodeStr, currFocusRow);
								var serialNo = row["SerialNo"] as DynamicObject;
								if (serialNo != null)
								{
									this.Model.SetValue("FSerialNo", serialNo["Number"], currFocusRow);
								}
								this.Model.SetValue("FMaterialId", row["MaterialId"], currFocusRow);
								var auxProp = row["AuxPropId"] as DynamicObject;
								if (auxProp != null)
								{
									auxField.DynamicProperty.SetValue(rowObj, auxProp);
									auxField.RefIDDynamicProperty.SetValue(rowObj, auxProp["Id"]);
									Model.SetItemValueByID("FAuxPropId", auxProp["Id"], currFocusRow);
								}
								// The lot text goes through the model, while the raw Lot value is
								// stored directly under the "FLot" key of the row object.
								this.Model.SetValue("FLot", row["Lot_Text"], currFocusRow);
								rowObj["FLot"] = row["Lot"];
								this.Model.SetValue("FStockId", row["StockId"], currFocusRow);
								var stockLoc = row["StockLocId"] as DynamicObject;
								if (stockLoc != null)
								{
									stockLocField.DynamicProperty.SetValue(rowObj, stockLoc);
									stockLocField.RefIDDynamicProperty.SetValue(rowObj, stockLoc["Id"]);
									Model.SetItemValueByID("FStockLocId", stockLoc["Id"], currFocusRow);
								}
								// Dates are written only when present, so a null date leaves the
								// new row's default in place.
								if (row["ExpirationDate"] != null)
								{
									this.Model.SetValue("FExpirationDate", row["ExpirationDate"], currFocusRow);
								}
								if (row["ProductionDate"] != null)
								{
									this.Model.SetValue("FProductionDate", row["ProductionDate"], currFocusRow);
								}
								this.Model.SetValue("FQty", row["Qty"], currFocusRow);

								idx++;
								currFocusRow++;
								// The progress value is cast to int after adding 10, so it grows
								// in whole steps.
								this.View.Session["ProcessRateValue"] = (int)(10 + perPercent * idx);
							}

							UNWLogger.Info(this.Context, "BarcodeInventoryDataEdit ImportBarCode",
								ResManager.LoadKDString("条码个数:", "df03f794e1934cd7", "APP_ISVPAAC2016062210550") + idx);
						}
						this.View.UpdateView(entryKey);
					}
				}
				catch (Exception ex)
				{
					// Errors are logged with their stack trace and shown to the user. The
					// completion callback still runs afterwards and closes the progress form.
					UNWLogger.Info(this.Context, "BarcodeInventoryDataEdit", string.Format(ResManager.LoadKDString("ImportBarCode错误：{0}", "0048118181214c54", "APP_ISVPAAC2016062210550")
						, ex.Message + ex.StackTrace));
					this.View.ShowErrMessage(ex.Message);
				}
			}, new Action<AsynResult>(result =>
			{
				// Completion callback: it sets the progress to 101, closes the progress view and
				// sends the action to the client, refreshes the grid, and logs the total time
				// since the import started.
				this.View.Session["ProcessRateValue"] = 101;
				IDynamicFormView view = this.View.GetView(dynamicFormShowParameter.PageId);
				if (view != null)
				{
					view.Close();
					this.View.SendDynamicFormAction(view);
				}
				this.View.UpdateView(entryKey);
				var currEndTime = DateTime.Now;
				var timeConsuming = currEndTime - currfirstTime;
				UNWLogger.Info(this.Context, "BarcodeInventoryDataEdit ImportBarCode", ResManager.LoadKDString("AsyncImportBarCode End 耗时：", "a79925a025c645a8", "APP_ISVPAAC2016062210550") + timeConsuming.ToString("g"));
			}));
		}

		/// <summary>
		/// 更新盘点数据
		/// </summary>
		private void UpdateInventoryCheck()
		{
			// The checks run in this order: unsaved changes, the instant-update parameter, a
			// chosen sheet, a scan configuration, the data status, and error barcodes. The first
			// failure stops the method; the scan-configuration and error-barcode checks throw
			// instead of showing a message.
			if (this.Model.DataChanged == true)
			{
				this.View.ShowErrMessage(ResManager.LoadKDString("数据已更改,请先保存！", "0011019000003087", SubSystemType.SCM));
				return;
			}
			// 判断条码管理参数中的即时更新盘点数据参数是否为是
			BarCodeSysParamsModel barCodeBillSystemParameters = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, "");
			// When barcode parameters are set to update stock-count data instantly, this manual
			// update is refused.
			if (barCodeBillSystemParameters.UpdateInventoryInstantly)
			{
				this.View.ShowErrMessage(ResManager.LoadKDString("条码管理参数【即时更新盘点数据】为是，不允许在此更新物料盘点作业表。", "718e7479701146f1", "APP_ISVPAAC2016062210550"));
				return;
			}

			string stockCountId = Convert.ToString(this.Model.GetValue("FStockCountId"));
			string stockCountNumber = Convert.ToString(this.Model.GetValue("FStockCountNumber"));
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(stockCountId) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(stockCountNumber))
			{
				this.View.ShowErrMessage(ResManager.LoadKDString("请先选择盘点单号!", "247ee46641604e11", "APP_ISVPAAC2016062210550"));
				return;
			}

			var scanConfigId = Convert.ToString(this.View.Model.GetValue("FScanConfigId"));
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(scanConfigId))
			{
				// Without a scan configuration id, this throws rather than showing a message, so
				// the platform reports the exception.
				throw new Exception(ResManager.LoadKDString("未更新盘点清单，不允许更新盘点作业表！", "7141e90cf5134163", "APP_ISVPAAC2016062210550"));
			}

			// Data status "F" is written by UpdateBarcodeInvExeResult after a successful save of
			// the sheet, so the update can complete only once.
			string dataStatus = Convert.ToString(this.Model.GetValue("FDataStatus"));
			if (StringUtils.EqualsIgnoreCase(dataStatus, "F"))
			{
				this.View.ShowErrMessage(ResManager.LoadKDString("已更新盘点作业表，不允许再次更新!", "bd560a864e664d7c", "APP_ISVPAAC2016062210550"));
				return;
			}

			// Runs before the confirmation, so a list with error barcodes never reaches the Yes/No
			// prompt.
			CheckErrorBarCode(Convert.ToInt64(this.View.Model.GetPKValue()));
			this.View.ShowMessage(ResManager.LoadKDString("确认是否需要更新物料盘点作业表", "5ff83c69b98c49a2", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, result =>
			{
				if (result == MessageBoxResult.Yes)
				{
					// A user-defined parameter chooses the path. "1" takes the direct path, which
					// first rejects rows that have no stock in either stock field. Any other
					// value, including empty, takes the async scan-data path.
					string type = MajorParamAccessor.Get<string>(Context, MajorSection.USERDEFINE, "USERDEFINE", "STOCKTAKING_UPDATESTYLE");
					if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(type) && type.Equals("1"))
					{
						object pkValue = this.View.Model.GetPKValue();
						CheckStock(Convert.ToInt64(this.View.Model.GetPKValue()));
						UpdateInventoryN(new object[] { pkValue });
					}
					else
					{
						this.UpdateInventory();
					}
				}

			});
		}

		/// <summary>
		/// 检查是否存在异常的条码数据
		/// </summary>
		private void CheckErrorBarCode(long id)
		{
			// An entry blocks the update if its error type is anything other than 'A', a single
			// space, or an empty string.
			string sql = string.Format(@"SELECT FERRORTYPE FROM T_BD_BARCODEINVENTORYDATAENTRY WHERE FID=@id AND FERRORTYPE<>'A' AND FERRORTYPE<>' ' AND  FERRORTYPE<>'' ;");
			var sqlParam = new SqlParam("@id", KDDbType.Int64, id);
			DynamicObjectCollection datas = DBUtils.ExecuteDynamicObject(this.Context, sql, null
				, null, System.Data.CommandType.Text, new SqlParam[] { sqlParam });
			if (datas != null && datas.Count() > 0)
			{
				throw new Exception(ResManager.LoadKDString("存在异常条码，不允许更新物料盘点作业表", "1a201735866e40c4", "APP_ISVPAAC2016062210550"));
			}
		}

		private void CheckStock(long id)
		{
			// A row blocks the update only when both its original stock and its inventory stock
			// are 0.
			string sql = @"SELECT FSTOCKID FROM T_BD_BARCODEINVENTORYDATAENTRY WHERE FID=@id AND FSTOCKID=0 AND FINVENTORYSTOCKID=0; ";
			var sqlParam = new SqlParam("@id", KDDbType.Int64, id);
			DynamicObjectCollection datas = DBUtils.ExecuteDynamicObject(this.Context, sql, null,
				null, System.Data.CommandType.Text, new SqlParam[] { sqlParam });
			if (datas != null && datas.Count() > 0)
			{
				throw new Exception(ResManager.LoadKDString("存在仓库为空的分录数据，不允许更新物料盘点作业表", "aafdbc3721164a8c", "APP_ISVPAAC2016062210550"));
			}
		}

		/// <summary>
		/// 更新盘点条码盘点状态
		/// </summary>
		private void UpdateInventory()
		{
			// AssemblyDataStr throws when no counted row has a barcode, so nothing below runs in
			// that case.
			var jsonStr = this.AssemblyDataStr();
			string billNo = Convert.ToString(this.View.Model.GetValue("FStockCountNumber"));
			string stockCountId = Convert.ToString(this.Model.GetValue("FStockCountId"));
			string context = KDObjectConverter.SerializeObject(this.Context);
			// The MD5 is taken over the same JSON that is stored, and is passed along with it in
			// the async record.
			string md5 = BarCodeCommonServiceHelper.GetMD5(this.Context, jsonStr);
			string taskId = Guid.NewGuid().ToString();

			// This stores the async scan-data record, with the serialized context and the JSON,
			// and returns its id; the record is then loaded back as a full object for RunAsync.
			long asyId = BarCodeAsyncServiceHelper.SetAsyncScanData(this.Context, "Inventroy", context, jsonStr, billNo, md5, taskId, "2");

			object[] pk = new object[] { asyId };
			var billFormMeta = MetaDataServiceHelper.Load(this.Context, "BD_AsyncBillScanData", true) as FormMetadata;
			var objType = billFormMeta.BusinessInfo.GetDynamicObjectType();
			var newBillData = BusinessDataServiceHelper.Load(this.Context, pk, objType);

			// The list is marked "P" and saved before the background run starts, so the saved
			// header shows processing while the work is pending.
			this.Model.SetValue("FDataStatus", "P");

			// Suppresses the platform's save message so the user sees only the submission message
			// shown below.
			this.isNotShowMessage = true;
			this.View.InvokeFormOperation("Save");
			this.View.UpdateView();

			// The status keyed by the stock-count id is also set to "P" before RunAsync is called.
			BarCodeAsyncServiceHelper.UpdateInventoryDataStatus(this.Context, stockCountId, "P");
			BarCodeAsyncServiceHelper.RunAsync(this.Context, newBillData.ToList());
			this.View.ShowMessage(ResManager.LoadKDString("已提交后台处理，请稍后刷新查看！", "b354a9a0521e4a4f", "APP_ISVPAAC2016062210550"));
		}

		/// <summary>
		/// 异步更新盘点数据
		/// </summary>
		/// <param name="ids"></param>
		private void UpdateInventoryN(Object[] ids)
		{
			// Direct path: the list's own data object is handed to a thread-pool item, which
			// rebuilds and saves the stock-count sheet; the method returns as soon as the work is
			// queued.
			UNWLogger.Debug(this.Context, "Barcode", "BarcodeInventoryDataEdit Call UpdateInventory");
			string stockCountId = Convert.ToString(this.Model.GetValue("FStockCountId"));
			// 修改我们的状态为处理中
			BarCodeAsyncServiceHelper.UpdateInventoryDataStatus(this.Context, stockCountId, "P");
			// The list itself is reloaded by its primary key(s), so the worker gets the saved
			// header, including its stock-count id.
			var objs = BusinessDataServiceHelper.Load(this.Context, ids, this.View.BusinessInfo.GetDynamicObjectType()).ToList();
			RunAsyn(Context, objs);
			this.View.ShowMessage(ResManager.LoadKDString("已提交后台处理，请稍后刷新查看！", "b354a9a0521e4a4f", "APP_ISVPAAC2016062210550"));
			UNWLogger.Debug(this.Context, "Barcode", "BarcodeInventoryDataEdit Call UpdateInventory End");
		}

		/// <summary>
		/// The first object is taken from the list and sent, together with the context, to
		/// ThreadRun on a thread-pool thread. An empty list queues nothing.
		/// </summary>
		private void RunAsyn(Context context, List<DynamicObject> dynamicObjects)
		{
			// The two values travel in a two-element ArrayList because a WaitCallback takes a
			// single object argument.
			ConcurrentQueue<DynamicObject> queue = new ConcurrentQueue<DynamicObject>(dynamicObjects);
			DynamicObject obj = null;
			if (queue.TryDequeue(out obj))
			{
				ArrayList data = new ArrayList(2);
				data.Add(context);
				data.Add(obj);
				ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadRun), data);
			}
		}

		/// <summary>
		/// Unpacks the context and the list object queued by RunAsyn, then runs the update on the
		/// current thread-pool thread.
		/// </summary>
		private void ThreadRun(object data)
		{
			ArrayList list = (ArrayList)data;
			Context context = (Context)list[0];
			DynamicObject obj = (DynamicObject)list[1];
			// A null object gives id 0 and an empty stock-count id.
			long id = obj != null ? Convert.ToInt64(obj["id"]) : 0;
			string stkCountId = obj != null ? Convert.ToString(obj["FStockCountId"]) : "";
			UpdateStkCountInput(context, id, stkCountId);
		}

		/// <summary>
		/// Pipeline: temporary tables are created and filled from the counted rows, groups are
		/// matched to sheet entries, and the sheet is loaded in an edit view, updated and saved.
		/// The outcome is then written to the list header as "F" or "E", with the log text used as
		/// the error message.
		/// </summary>
		private void UpdateStkCountInput(Context context, long id, string stkCountId)
		{
			UNWLogger.Debug(this.Context, "Barcode", "BarcodeInventoryDataEdit Call UpdateStkCountInput");
			StringBuilder timeLog = new StringBuilder();
			var currTime = DateTime.Now;
			timeLog.AppendLine("call UpdateStkCountInput " + currTime);

			// Three temporary table names are requested, and the tables are dropped in finally
			// even when a step throws.
			var tableName = DBServiceHelper.CreateTemporaryTableName(this.Context, 3);
			try
			{
				//创建Temp Table
				this.CreateTemptable(tableName);

				// 插入扫描条码数据到临时表中
				this.InsertScanDataTempTable(tableName, id, stkCountId);
				timeLog.AppendLine("CreateAndInsertScanDataTempTable End " + DateTime.Now);

				// 自动匹配分录数据
				this.MatchEntry(tableName[2], stkCountId);
				timeLog.AppendLine("MatchEntry End " + DateTime.Now);

				// The sheet is opened through an edit-form object rather than a plain load, so the
				// field update services called later have a view to run in.
				var stockCountFormMeta = MetaDataServiceHelper.GetFormMetaData(Context, "STK_StockCountInput");
				var newInventoryBillData = BarCodeBillServiceHelper.CreateEditFormObject(Context, Convert.ToInt64(stkCountId), "STK_StockCountInput",
					stockCountFormMeta, stockCountFormMeta.BusinessInfo.GetForm());
				DynamicObject newBillData = (newInventoryBillData as IBillView).Model.DataObject;
				timeLog.AppendLine("LoadStkCountInput End" + DateTime.Now);
				// This writes count quantities, new entries and serial numbers into the edit
				// view's model; the same DataObject is saved next.
				UpdateStockCountEntry(context, newInventoryBillData, stockCountFormMeta, tableName, stkCountId);
				timeLog.AppendLine("UpdateStockCountEntry End" + DateTime.Now);
				IOperationResult result = Save(context, stockCountFormMeta,
					newInventoryBillData, newBillData);
				timeLog.AppendLine("Save End" + DateTime.Now);
				// The failure text starts with a fixed line, followed by each failed operation
				// message and the interaction message if there is one, and is stored with status
				// "E".
				if (!result.IsSuccess)
				{
					result.MergeValidateErrors();
					var strError = new StringBuilder();
					var failedMsg = ResManager.LoadKDString("更新失败！", "0011019000003252", SubSystemType.SCM);
					strError.AppendLine(failedMsg);
					foreach (OperateResult operateResult in result.OperateResult)
					{
						if (!operateResult.SuccessStatus)
						{
							strError.AppendLine(operateResult.Message);
						}
					}
					var interactionrst = result as Kingdee.BOS.Core.Interaction.IInteractionResult;
					if (interactionrst != null && interactionrst.InteractionContext != null)
					{
						strError.AppendLine(interactionrst.InteractionContext.SimpleMessage);
					}
					timeLog.AppendLine(strError.ToString());
					// The status is written through UpdateBarcodeInvExeResult, whose WHERE clause
					// skips a list that is already "F".
					this.UpdateBarcodeInvExeResult(context, id, strError.ToString(), "E");
				}
				else
				{
					timeLog.AppendLine(ResManager.LoadKDString("更新成功！", "386ceed719de4540", "APP_ISVPAAC2016062210550") + DateTime.Now);
					// Status "F" marks the list as applied; UpdateInventoryCheck then refuses a
					// second update.
					this.UpdateBarcodeInvExeResult(context, id, ResManager.LoadKDString("保存单据成功!", "567630c171df4672", "APP_ISVPAAC2016062210550"), "F");
					var configData = this.GetScanConfig(context, id);
					// FUPDATEBARCODEQTY is stored as a number, so 1 means barcode master
					// quantities are rewritten from the scanned rows.
					if (configData != null && Convert.ToBoolean(Convert.ToInt32(configData["FUPDATEBARCODEQTY"])))
					{
						var barcodeFieldName = Convert.ToString(configData["FBARCODEFIELDKEY"]);
						// The quantity update runs only if the configured barcode field is an
						// actual column of T_BD_BARCODEMAIN.
						bool exist = IsExistField(context, barcodeFieldName);
						timeLog.AppendLine(ResManager.LoadKDString("更新条码主档数量 qtyFieldName=", "bfd191d115284809", "APP_ISVPAAC2016062210550") + barcodeFieldName);
						if (exist)
						{
							this.UpdateBarcodeQty(context, tableName[0]);
						}
						timeLog.AppendLine(ResManager.LoadKDString("更新条码主档数量 End", "01f64b4883b642be", "APP_ISVPAAC2016062210550"));
					}
				}
				UNWLogger.Debug(this.Context, "Barcode", "BarcodeInventoryDataEdit Call UpdateStkCountInput End");
			}
			catch (Exception ex)
			{
				timeLog.AppendLine(ex.Message);
				timeLog.AppendLine(ex.StackTrace);
				// On an exception, the whole time log plus the message and stack trace becomes the
				// stored execution info, with status "E".
				this.UpdateBarcodeInvExeResult(context, id, timeLog.ToString(), "E");
			}
			finally
			{
				//销毁临时表
				DBServiceHelper.DeleteTemporaryTableName(context, tableName);
			}
		}

		/// <summary>
		/// Returns true when the named column exists on T_BD_BARCODEMAIN, according to the KSQL
		/// column catalog. A blank name returns false without querying.
		/// </summary>
		private bool IsExistField(Context ctx, string fieldName)
		{
			UNWLogger.Debug(this.Context, "BarCodeScanService", "Call IsExistField " + fieldName);
			var isExist = false;
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldName))
			{
				return isExist;
			}
			// The name is bound as a parameter; the scalar defaults to -1 when nothing is
			// returned, which counts as not existing.
			string queryTabelSql = "SELECT COUNT(1) FROM KSQL_USERCOLUMNS WHERE KSQL_COL_TABNAME='T_BD_BARCODEMAIN' AND KSQL_COL_NAME IN (@fieldName);";
			var paramList = new SqlParam[] { new SqlParam("@fieldName", KDDbType.String, fieldName) };
			var count = DBUtils.ExecuteScalar<int>(ctx, queryTabelSql, -1, paramList);
			if (count > 0)
			{
				isExist = true;
			}
			UNWLogger.Debug(this.Context, "BarCodeScanService", "Call IsExistField End " + count);
			return isExist;
		}

		/// <summary>
		/// Table 0 holds one row per counted entry. Table 1 adds material flags, a row number and a
		/// group id. Table 2 holds one row per group, plus the matched sheet entry id. Each table
		/// is created only if a table of that name does not already exist.
		/// </summary>
		private void CreateTemptable(String[] tableName)
		{
			StringBuilder sqlsb = new StringBuilder();
			sqlsb.AppendFormat(@"IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}' ) 
                           CREATE TABLE {0}(
	                                FID BIGINT NOT NULL DEFAULT 0,
                                    FENTRYID BIGINT NOT NULL DEFAULT 0,
                                    FBARCODE NVARCHAR(500) NOT NULL DEFAULT ' ',
                                    FMATERIALID INT NOT NULL DEFAULT 0,        
                                    FAUXPROPID BIGINT NOT NULL DEFAULT 0,
                                    FSTOCKID INT NOT NULL DEFAULT 0,
                                    FSTOCKLOCID BIGINT NOT NULL DEFAULT 0,
                                    --FLOT INT NOT NULL DEFAULT 0,
                                    FLOT_TEXT NVARCHAR(255) NOT NULL DEFAULT ' ',
                                    FQTY DECIMAL(23, 10) NOT NULL DEFAULT 0,
                                    FPACKBARCODE NVARCHAR(500) NOT NULL DEFAULT ' ',
                                    FBARCODEINVSTATUS NVARCHAR(50) NOT NULL DEFAULT ' ',   
                                    FPRODUCTIONDATE DATETIME NULL,
                                    FEXPIRATIONDATE DATETIME NULL,
                                    FSERIALNO NVARCHAR(2000) NOT NULL DEFAULT ' ',
                                    FINVENTORYUSER BIGINT NOT NULL DEFAULT 0,
                                    FINVENTORYDATE DATETIME NULL
                            );", tableName[0]);

			// FROW and FGROUPID are text columns, so later code compares group ids as strings.
			sqlsb.AppendFormat(@"IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}' ) 
                           CREATE TABLE {0}(
	                                FID BIGINT NOT NULL DEFAULT 0,
                                    FENTRYID BIGINT NOT NULL DEFAULT 0,
                                    FBARCODE NVARCHAR(500) NOT NULL DEFAULT ' ',
                                    FMATERIALID INT NOT NULL DEFAULT 0,        
                                    FAUXPROPID BIGINT NOT NULL DEFAULT 0,
                                    FSTOCKID INT NOT NULL DEFAULT 0,
                                    FSTOCKLOCID BIGINT NOT NULL DEFAULT 0,
                                    --FLOT INT NOT NULL DEFAULT 0,
                                    FLOT_TEXT NVARCHAR(255) NOT NULL DEFAULT ' ',
                                    FQTY DECIMAL(23, 10) NOT NULL DEFAULT 0,
                                    FPACKBARCODE NVARCHAR(500) NOT NULL DEFAULT ' ',
                                    FBARCODEINVSTATUS NVARCHAR(50) NOT NULL DEFAULT ' ',   
                                    FPRODUCTIONDATE DATETIME NULL,
                                    FEXPIRATIONDATE DATETIME NULL,
                                    FSERIALNO NVARCHAR(2000) NOT NULL DEFAULT ' ',
                                    FINVENTORYUSER BIGINT NOT NULL DEFAULT 0,
                                    FINVENTORYDATE DATETIME NULL,
                                    FISENABLEAUX CHAR(1) NOT NULL DEFAULT '0',
                                    FISBATCHMANAGE CHAR(1) NOT NULL DEFAULT '0',
                                    FISKFPERIOD CHAR(1) NOT NULL DEFAULT '0',
                                    FISSNMANAGE CHAR(1) NOT NULL DEFAULT '0',
                                    FISOPENLOCATION CHAR(1) NOT NULL DEFAULT '0',    
                                    FROW VARCHAR(10) NOT NULL DEFAULT ' ',
                                    FGROUPID VARCHAR(10) NOT NULL DEFAULT ' '
                            );", tableName[1]);

			// FMATCHENTRYID starts as a single space and is set by MatchEntry; a group with no
			// match keeps the space.
			sqlsb.AppendFormat(@"
                           IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}' ) 
                           CREATE TABLE {0}(
                                    FMATERIALID INT NOT NULL DEFAULT 0,
                                    FMATERIALMASTERID INT NOT NULL DEFAULT 0,
                                    FMATERIALNUMBER NVARCHAR(255) NOT NULL DEFAULT ' ',
                                    FAUXPROPID BIGINT NOT NULL DEFAULT 0,
                                    FSTOCKID INT NOT NULL DEFAULT 0,
                                    FSTOCKLOCID BIGINT NOT NULL DEFAULT 0,
                                    --FLOT INT NOT NULL DEFAULT 0,
                                    FLOT_TEXT NVARCHAR(255) NOT NULL DEFAULT ' ',                                    
                                    FPRODUCTIONDATE DATETIME NULL,
                                    FEXPIRATIONDATE DATETIME NULL,
                                    FISENABLEAUX CHAR(1) NOT NULL DEFAULT '0',
                                    FISBATCHMANAGE CHAR(1) NOT NULL DEFAULT '0',
                                    FISKFPERIOD CHAR(1) NOT NULL DEFAULT '0',
                                    FISSNMANAGE CHAR(1) NOT NULL DEFAULT '0',
                                    FISOPENLOCATION CHAR(1) NOT NULL DEFAULT '0',
                                    FGROUPID VARCHAR(10) NOT NULL DEFAULT ' ',					
                                    FMATCHENTRYID VARCHAR(50) NOT NULL DEFAULT ' '
                            );", tableName[2]);

			DBUtils.Execute(this.Context, sqlsb.ToString());
			UNWLogger.Info(this.Context, "Barcode BarcodeInventoryDataEdit", "Call CreateTemptable End");
		}

		/// <summary>
		/// 插入扫描数据到临时表
		/// </summary>
		/// <param name="tableName"></param>
		private void InsertScanDataTempTable(String[] tableName, Int64 id, string stkCountId)
		{
			// Three INSERTs run as one batch, and their order matters: table 1 is built from table
			// 0, and table 2 from table 1.
			UNWLogger.Info(this.Context, "Barcode BarcodeInventoryDataEdit", "Call InsertScanDataTempTable");
			StringBuilder sqlsb = new StringBuilder();
			// Only counted entries with a material are copied. Each material is mapped to the
			// current organization's material with the same master id. Inventory stock and
			// location replace the originals when an inventory stock is set, and inventory lot
			// text and dates are used when present. A blank serial number falls back to the
			// barcode.
			sqlsb.AppendFormat(@"
                                INSERT INTO {0}
                                    SELECT DISTINCT T0.FID, T0.FENTRYID, T0.FBARCODE, T2.FMATERIALID, T0.FAUXPROPID
                                       , (CASE WHEN T0.FINVENTORYSTOCKID > 0  THEN T0.FINVENTORYSTOCKID ELSE  T0.FSTOCKID  END) AS FSTOCKID 
                                       , CASE WHEN T0.FINVENTORYSTOCKID > 0  THEN T0.FINVENTORYSTOCKLOCID ELSE  T0.FSTOCKLOCID  END AS FSTOCKLOCID
                                       --, CASE WHEN T0.FINVENTORYLOT_TEXT <> ' ' THEN  t0.FINVENTORYLOT ELSE T0.FLOT END AS FLOT
                                       , CASE WHEN T0.FINVENTORYLOT_TEXT <> ' ' THEN  T0.FINVENTORYLOT_TEXT ELSE T0.FLOT_TEXT END  AS FLOT_TEXT
                                       , T0.FQTY, T0.FPACKBARCODE, T0.FBARCODEINVSTATUS
                                       , CASE WHEN T0.FINVENTORYPRODUCTIONDATE IS NOT NULL THEN T0.FINVENTORYPRODUCTIONDATE ELSE T0.FPRODUCTIONDATE END AS FPRODUCTIONDATE
                                       , CASE WHEN T0.FINVENTORYEXPIRATIONDATE IS NOT NULL THEN T0.FINVENTORYEXPIRATIONDATE ELSE T0.FEXPIRATIONDATE END AS FEXPIRATIONDATE
                                       , CASE WHEN T0.FSERIALNO IS NULL OR T0.FSERIALNO=' ' OR T0.FSERIALNO='' THEN T0.FBARCODE
                                            ELSE  T0.FSERIALNO END AS FSERIALNO, T0.FINVENTORYUSER, T0.FINVENTORYDATE	
                                       FROM T_BD_BARCODEINVENTORYDATAENTRY T0 
                                       
									   INNER JOIN T_BD_MATERIAL t1 ON(T0.FMATERIALID = t1.FMATERIALID)
									   INNER JOIN T_BD_MATERIAL t2 ON(t1.FMASTERID = t2.FMASTERID AND t2.FUSEORGID = {2})
                                    WHERE T0.FID = {1} AND T0.FISINVENTORY=1 AND T0.FMATERIALID>0 
                                          ORDER BY FENTRYID ", tableName[0], id, this.Context.CurrentOrganizationInfo.ID);

			// Fields a material does not manage are blanked: aux is 0 without an enabled aux
			// property, location is 0 unless the stock uses locations, lot is '' unless
			// batch-managed, and dates are null without shelf life. Within each key, ROW_NUMBER
			// orders rows by entry id, and DENSE_RANK numbers the keys. For example, rows A and B
			// for m1/lotX and C for m2 get groups 1, 1 and 2, with FROW 1, 2 and 1.
			sqlsb.AppendFormat(@"
                                 INSERT INTO {0}
                                    SELECT FID, FENTRYID, FBARCODE, FMATERIALID,  FAUXPROPID, FSTOCKID, FSTOCKLOCID
                                     --, FLOT
                                     , FLOT_TEXT, FQTY, FPACKBARCODE, FBARCODEINVSTATUS, FPRODUCTIONDATE, FEXPIRATIONDATE
                                     , FSERIALNO, FINVENTORYUSER, FINVENTORYDATE, FISENABLEAUX
		                             , FISBATCHMANAGE, FISKFPERIOD, FISSNMANAGE, FISOPENLOCATION 
                                     , ROW_NUMBER() OVER( PARTITION BY FMATERIALID, FAUXPROPID, FSTOCKID, FSTOCKLOCID
                                     --, FLOT
                                     , FLOT_TEXT,FPRODUCTIONDATE , FEXPIRATIONDATE ORDER BY FENTRYID) AS FROW 
                                     , DENSE_RANK() OVER (ORDER BY FMATERIALID, FAUXPROPID , FSTOCKID,FSTOCKLOCID 
                                       --, FLOT
                                     , FLOT_TEXT , FPRODUCTIONDATE, FEXPIRATIONDATE) AS FGROUPID
                                     FROM 
                                    (
                                    SELECT DISTINCT T0.FID, T0.FENTRYID, T0.FBARCODE, T0.FMATERIALID
                                         , (CASE WHEN T3.FMATERIALID > 0 THEN T0.FAUXPROPID ELSE 0 END) AS FAUXPROPID
                                         , T0.FSTOCKID
                                         , (CASE WHEN T4.FISOPENLOCATION = 1 THEN  T0.FSTOCKLOCID ELSE  0 END) AS FSTOCKLOCID
                                         --, (CASE WHEN T2.FISBATCHMANAGE =1 THEN  (CASE WHEN T0.FLOT=0 AND T0.FLOT_TEXT<>' ' THEN ISNULL(T5.FLOTID,0) ELSE T0.FLOT END)  ELSE 0 END) AS FLOT
                                         , (CASE WHEN T2.FISBATCHMANAGE =1 THEN  T0.FLOT_TEXT ELSE '' END) AS FLOT_TEXT
                                         , T0.FQTY, T0.FPACKBARCODE, T0.FBARCODEINVSTATUS
                                         , CASE WHEN T2.FISKFPERIOD = 1 THEN T0.FPRODUCTIONDATE ELSE NULL END AS FPRODUCTIONDATE
                                         , CASE WHEN T2.FISKFPERIOD = 1 THEN T0.FEXPIRATIONDATE ELSE NULL END AS FEXPIRATIONDATE
                                         , CASE WHEN T0.FSERIALNO IS NULL OR T0.FSERIALNO=' ' OR T0.FSERIALNO='' THEN T0.FBARCODE
                                              ELSE  T0.FSERIALNO END AS FSERIALNO, T0.FINVENTORYUSER, T0.FINVENTORYDATE	
                                         , CASE WHEN T3.FMATERIALID > 0 THEN 1 ELSE 0 END AS FISENABLEAUX
                                         , T2.FISBATCHMANAGE, T2.FISKFPERIOD, T2.FISSNMANAGE, (CASE WHEN T4.FISOPENLOCATION = 1 THEN T4.FISOPENLOCATION ELSE 0 END) AS FISOPENLOCATION
					                               FROM {1} T0     
                                        LEFT JOIN T_BD_MATERIAL T1 ON T1.FMATERIALID=T0.FMATERIALID
		                                LEFT JOIN T_BD_MATERIALSTOCK T2 ON T2.FMATERIALID=T0.FMATERIALID
		                                LEFT JOIN T_BD_MATERIALAUXPTY T3 ON T3.FMATERIALID=T1.FMATERIALID AND FISENABLE=1
		                                LEFT JOIN T_BD_STOCK T4 ON T4.FSTOCKID=T0.FSTOCKID
                                        LEFT JOIN T_BD_LOTMASTER T5 ON T5.FMATERIALID=T1.FMATERIALID AND T5.FNUMBER=T0.FLOT_TEXT AND T5.FBIZTYPE='1' AND FLOTSTATUS='1' AND T5.FCreateOrgId={2}
                                      WHERE T0.FMATERIALID>0
					        		        ) M ORDER BY FGROUPID, FENTRYID;", tableName[1], tableName[0], this.Context.CurrentOrganizationInfo.ID);

			// Keeping only FROW = 1 yields one row per group, which carries the group's key
			// fields, flags and material master id and number.
			sqlsb.AppendFormat(@" 
                                 INSERT INTO {0}
                                 SELECT DISTINCT T0.FMATERIALID, T1.FMASTERID,T1.FNUMBER, T0.FAUXPROPID, T0.FSTOCKID, T0.FSTOCKLOCID --, T0.FLOT
                                        , T0.FLOT_TEXT
		                                , T0.FPRODUCTIONDATE, T0.FEXPIRATIONDATE 
		                                , T0. FISENABLEAUX
		                                , T0.FISBATCHMANAGE, T0.FISKFPERIOD, T0.FISSNMANAGE
		                                , T0.FISOPENLOCATION , T0.FGROUPID, ' '
		                            FROM {1} T0
		                                LEFT JOIN T_BD_MATERIAL T1 ON T1.FMATERIALID=T0.FMATERIALID
                                WHERE FROW = 1;", tableName[2], tableName[1]);

			DBUtils.Execute(this.Context, sqlsb.ToString());

			UNWLogger.Info(this.Context, "Barcode InsertScanDataTempTable", "Call CreateAndInsertScanData End");
		}

		/// <summary>
		/// Writes a matched stock-count sheet entry id into each group row of table 2, using one
		/// MERGE per distinct combination of aux, batch, shelf-life and location flags.
		/// </summary>
		private void MatchEntry(string tempTableName, string stkCountId)
		{
			// Only these four flags shape the match; serial-number management does not take part.
			var groupSql = string.Format(@"SELECT DISTINCT FISENABLEAUX, FISBATCHMANAGE, FISKFPERIOD, FISOPENLOCATION FROM {0} ;", tempTableName);
			DynamicObject[] configurationGroupData = DBUtils.ExecuteDynamicObject(this.Context, groupSql).ToArray();
			var matchEntryIdBuilder = new StringBuilder();
			foreach (var data in configurationGroupData)
			{
				//盘点方案中物料「批号」、「保质期」、「仓位」、「辅助属性」字段是否启用
				var isEnableOption = Convert.ToBoolean(Convert.ToInt32(data["FISENABLEAUX"]));
				var isBatchManager = Convert.ToBoolean(Convert.ToInt32(data["FISBATCHMANAGE"]));
				var isKfPeriod = Convert.ToBoolean(Convert.ToInt32(data["FISKFPERIOD"]));
				var isOpenLocation = Convert.ToBoolean(Convert.ToInt32(data["FISOPENLOCATION"]));

				StringBuilder matchIdSql = new StringBuilder();
				// Every combination matches on material master id and stock, so the same material
				// under another organization's material id still matches.
				matchIdSql.AppendFormat(@"MERGE INTO {0} T0
                                                    USING (
                                                      SELECT T2.FENTRYID, T2.FMATERIALID, TM.FMASTERID, T2.FSTOCKID, T2.FSTOCKLOCID, T2.FAUXPROPID, T2.FLOT_TEXT
                                                            , T2.FPRODUCEDATE, T2.FEXPIRYDATE FROM T_STK_STKCOUNTINPUTENTRY T2                                                        
                                                        INNER JOIN T_BD_MATERIAL TM ON T2.FMATERIALID = TM.FMATERIALID
                                                      WHERE
                                                        FID = @stkCountId
                                                    ) T1 ON (
                                                      T0.FMATERIALMASTERID = T1.FMASTERID
                                                  AND T0.FSTOCKID = T1.FSTOCKID 
                                                       ", tempTableName);

				// An enabled flag adds an equality test on that key; a disabled flag only
				// restricts the MERGE to groups with that flag off. For example, flags 1,0,0,1
				// compare aux and location but ignore lot and dates.
				if (isEnableOption)
				{
					matchIdSql.AppendFormat(@" AND T0.FISENABLEAUX=1
                                             AND T0.FAUXPROPID = T1.FAUXPROPID", new object[0]);
				}
				else
				{
					matchIdSql.AppendFormat(@" AND T0.FISENABLEAUX=0", new object[0]);
				}

				if (isBatchManager)
				{
					matchIdSql.AppendFormat(@" AND T0.FISBATCHMANAGE=1
                                             AND T0.FLOT_TEXT = T1.FLOT_TEXT ", new object[0]);
				}
				else
				{
					matchIdSql.AppendFormat(@" AND T0.FISBATCHMANAGE=0 ", new object[0]);
				}

				if (isKfPeriod)
				{
					matchIdSql.AppendFormat(@" AND T0.FISKFPERIOD=1
                                             AND T0.FPRODUCTIONDATE = T1.FPRODUCEDATE
                                             AND T0.FEXPIRATIONDATE = T1.FEXPIRYDATE ", new object[0]);
				}
				else
				{
					matchIdSql.AppendFormat(@" AND T0.FISKFPERIOD=0 ", new object[0]);
				}

				if (isOpenLocation)
				{
					matchIdSql.AppendFormat(@" AND T0.FISOPENLOCATION=1
                                             AND T0.FSTOCKLOCID = T1.FSTOCKLOCID ", new object[0]);
				}
				else
				{
					matchIdSql.AppendFormat(@" AND T0.FISOPENLOCATION=0 ", new object[0]);
				}

				// Matched group rows get the sheet entry id; unmatched rows keep the space, which
				// UpdateStockCountEntry treats as "add a new row".
				matchIdSql.AppendFormat(@")
                                                    WHEN MATCHED THEN
                                                    UPDATE
                                                    SET
                                                      T0.FMATCHENTRYID = T1.FENTRYID;", new object[0]);
				matchEntryIdBuilder.Append(matchIdSql);
			}
			// All MERGE statements are sent in one batch sharing the single stock-count id
			// parameter.
			List<SqlParam> matchParams = new List<SqlParam> { new SqlParam("@stkCountId", KDDbType.String, stkCountId) };
			DBUtils.Execute(this.Context, matchEntryIdBuilder.ToString(), matchParams);
		}

		/// <summary>
		/// 生成分录数据
		/// </summary>
		private void SetNewEntryRowInfo(object bv, DynamicObject rowObj, int rowIndex, List<DynamicObject> barcodeDatas)
		{
			// Fills a newly created sheet entry from the first barcode row of its group, since
			// every row in a group shares the same key values.
			var first = barcodeDatas.FirstOrDefault();
			long materialId = first != null ? Convert.ToInt64(first["FMATERIALID"]) : 0;
			long auxpropId = first != null ? Convert.ToInt64(first["FAUXPROPID"]) : 0;
			long stockId = first != null ? Convert.ToInt64(first["FSTOCKID"]) : 0;
			long stockLocId = first != null ? Convert.ToInt64(first["FSTOCKLOCID"]) : 0;
			string lot = first != null ? Convert.ToString(first["FLOT_TEXT"]) : " ";
			// A date whose text equals "0001-01-01 00:00:00" is treated as no date and left unset.
			string produceDate = first != null && !Convert.ToString(first["FPRODUCTIONDATE"]).Equals("0001-01-01 00:00:00")
				? Convert.ToString(first["FPRODUCTIONDATE"]) : null;
			string expiryDate = first != null && !Convert.ToString(first["FEXPIRATIONDATE"]).Equals("0001-01-01 00:00:00")
				? Convert.ToString(first["FEXPIRATIONDATE"]) : null;

			//盘点方案中物料「批号」、「保质期」、「仓位」、「辅助属性」字段是否启用
			var isEnableOption = Convert.ToBoolean(Convert.ToInt32(first["FISENABLEAUX"]));
			var isBatchManager = Convert.ToBoolean(Convert.ToInt32(first["FISBATCHMANAGE"]));
			var isKfPeriod = Convert.ToBoolean(Convert.ToInt32(first["FISKFPERIOD"]));
			var isOpenLocation = Convert.ToBoolean(Convert.ToInt32(first["FISOPENLOCATION"]));

			(bv as IBillView).Model.SetValue("FMaterialId", materialId, rowIndex);
			(bv as IDynamicFormViewService).SetItemValueByID("FMaterialId", materialId, rowIndex);
			(bv as IBillView).InvokeFieldUpdateService("FMaterialId", rowIndex);
			// The dependent fields are written after the material's update service has run, so
			// anything that service sets on them is replaced by the group's values.
			if (isEnableOption)
			{
				var auxField = (RelatedFlexGroupField)(bv as IBillView).BusinessInfo.GetField("FAuxpropId");
				var auxpropObj = auxpropId != 0 ? BusinessDataServiceHelper.Load(this.Context, new object[]
					{
						auxpropId
					}, auxField.RefFormDynamicObjectType).FirstOrDefault() : null;
				auxField.DynamicProperty.SetValue(rowObj, auxpropObj);
				auxField.RefIDDynamicProperty.SetValue(rowObj, auxpropId);
				(bv as IDynamicFormViewService).SetItemValueByID(auxField.Key, auxpropId, rowIndex);
			}
			(bv as IBillView).Model.SetValue("FStockId", stockId, rowIndex);
			(bv as IDynamicFormViewService).SetItemValueByID("FStockId", stockId, rowIndex);
			(bv as IBillView).InvokeFieldUpdateService("FStockId", rowIndex);

			// The location object is loaded by id only when it is nonzero; a zero id sets a null
			// object with reference id 0.
			if (isOpenLocation)
			{
				var stockLocField = (RelatedFlexGroupField)(bv as IBillView).BusinessInfo.GetField("FStockLocId");
				var stockLocObj = stockLocId != 0 ? BusinessDataServiceHelper.Load(this.Context, new object[]
					{
						stockLocId
					}, stockLocField.RefFormDynamicObjectType).FirstOrDefault() : null;
				stockLocField.DynamicProperty.SetValue(rowObj, stockLocObj);
				stockLocField.RefIDDynamicProperty.SetValue(rowObj, stockLocId);
				(bv as IDynamicFormViewService).SetItemValueByID(stockLocField.Key, stockLocId, rowIndex);
			}

			// The lot is set only when the material is batch-managed and the lot field's input
			// model is not NO.
			if (isBatchManager)
			{
				var lotField = (bv as IBillView).BusinessInfo.GetField("FLot");

				// The value is written through the model and the view, then the field's update
				// service runs.
				if ((lotField as LotField).InputModel != LotField.Enum_InputModel.NO)
				{
					(bv as IBillView).Model.SetValue(lotField.Key, lot, rowIndex);
					(bv as IDynamicFormViewService).SetItemValueByID(lotField.Key, lot, rowIndex);
					(bv as IBillView).InvokeFieldUpdateService(lotField.Key, rowIndex);
				}
			}

			// Each date is written separately and only when it is present, so one missing date
			// does not block the other.
			if (isKfPeriod)
			{
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(produceDate))
				{
					(bv as IBillView).Model.SetValue("FProduceDate", produceDate, rowIndex);
					(bv as IDynamicFormViewService).SetItemValueByID("FProduceDate", produceDate, rowIndex);
					(bv as IBillView).InvokeFieldUpdateService("FProduceDate", rowIndex);
				}
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(expiryDate))
				{
					(bv as IBillView).Model.SetValue("FExpiryDate", expiryDate, rowIndex);
					(bv as IDynamicFormViewService).SetItemValueByID("FExpiryDate", expiryDate, rowIndex);
					(bv as IBillView).InvokeFieldUpdateService("FExpiryDate", rowIndex);
				}
			}
		}

		/// <summary>
		/// 生成序列号
		/// </summary>
		/// <param name="context"></param>
		/// <param name="entity">盘点方案单据体Entity</param>
		/// <param name="entryData">单据体数据</param>
		/// <param name="barcodeDatas">条码数据</param>
		private void SetSerialNo(Context context, object bv, Entity entity, DynamicObject entryData, int entryRowIndex, List<DynamicObject> barcodeDatas)
		{
			// 设置分录焦点
			(bv as IBillView).Model.SetEntryCurrentRowIndex(entity.Key, entryRowIndex);
			// 更新 序列号分录
			var subEntryEntity = (bv as IBillView).Model.BillBusinessInfo.GetEntryEntity("FEntrySerial") as SubEntryEntity;

			// Reconciles the entry's serial sub-entries with the scanned serials, matched
			// case-insensitively. Found serials are marked counted, missing ones lost, and extras
			// added as gains. For example, with S1 and S2 on the sheet and S2 and S3 scanned, S1
			// becomes a loss, S2 counted, and S3 a new gain row.
			List<string> inventorySerialNos = barcodeDatas.Select(p => Convert.ToString(p["FSERIALNO"])).Distinct().ToList();

			if (subEntryEntity != null && inventorySerialNos.Count() > 0)
			{
				//序列号
				DynamicObjectCollection serialNos = subEntryEntity.DynamicProperty.GetValue(entryData) as DynamicObjectCollection;
				// Each matched serial is removed from the scanned list, so what remains after this
				// loop are the gains only.
				foreach (var item in serialNos)
				{
					// 盘点方案序列号
					string serial = Convert.ToString(item["SerialNo"]);
					var existSerial = inventorySerialNos.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p, serial));
					if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(existSerial))
					{
						item["Status"] = false;
						item["IsLoss"] = true;
						item["IsGain"] = false;
					}
					else
					{
						item["Status"] = true;
						item["IsLoss"] = false;
						item["IsGain"] = false;
						inventorySerialNos.Remove(existSerial);
					}
				}
				// lastIdx is the last original serial row and idx the next append position; both
				// are taken before any gain rows are added.
				int lastIdx = serialNos.Count() - 1;
				int idx = serialNos.Count();
				// 盘盈的序列号
				foreach (var serialNo in inventorySerialNos)
				{
					// Blank serials are skipped, so they never create gain rows.
					if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(serialNo))
					{
						continue;
					}
					(bv as IBillView).Model.CreateNewEntryRow(entryData, subEntryEntity, idx);
					// The collection is read again after each insert, and the new row is taken at
					// idx.
					var newerialNos = (subEntryEntity.DynamicProperty.GetValue(entryData) as DynamicObjectCollection);
					var newSerial = newerialNos[idx];
					newSerial["SerialNo"] = serialNo;
					newSerial["SerialId"] = null;
					newSerial["SerialId_Id"] = 0;
					newSerial["Status"] = true;
					newSerial["IsGain"] = true;
					idx++;
				}

				//序列号含盘亏数据，修改盘亏数据的盘点状态使其处于勾选状态
				if (lastIdx > -1 && serialNos.Count() > lastIdx && serialNos[lastIdx] != null)
				{
					// FStatus on the last original row is flipped and then set back, with the
					// update service run each time. The value ends unchanged, but the field's
					// update logic runs on that row.
					DynamicObject serialData = serialNos[lastIdx];
					var status = Convert.ToBoolean(serialData["Status"]);
					(bv as IBillView).Model.SetValue("FStatus", !status, lastIdx);
					(bv as IBillView).InvokeFieldUpdateService("FStatus", lastIdx);
					(bv as IBillView).Model.SetValue("FStatus", status, lastIdx);
					(bv as IBillView).InvokeFieldUpdateService("FStatus", lastIdx);
				}
			}
		}

		/// <summary>
		/// 保存盘点方案单据
		/// </summary>
		/// <param name="context"></param>
		/// <param name="stockCountFormMeta"></param>
		/// <param name="bv"></param>
		/// <param name="newBillData"></param>
		/// <returns></returns>
		private IOperationResult Save(Context context, FormMetadata stockCountFormMeta, object bv, DynamicObject newBillData)
		{
			// Warnings and interactions are ignored so the save can finish on a background thread
			// with no user to answer prompts.
			OperateOption operateOption = OperateOption.Create();
			OperateOptionUtils.SetIgnoreWarning(operateOption, true);
			// The two added interaction flags mark those specific interactions as already
			// answered.
			operateOption.SetIgnoreInteractionFlag(true);
			operateOption.AddInteractionFlag("Kingdee.K3.SCM.App.Core.AppBusinessService.UpdateStockService,Kingdee.K3.SCM.App.Core");
			operateOption.AddInteractionFlag("BillSaveSNCountSpensor");
			IOperationResult result = null;
			// The save goes directly through the platform save service, with the stock-count
			// metadata and the edited data object.
			ISaveService saveService = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>();
			result = saveService.Save(this.Context, stockCountFormMeta.BusinessInfo,
				new DynamicObject[] { newBillData }, operateOption, "");
			return result;
		}

		/// <summary>
		/// 更新条码盘点结果
		/// </summary>
		/// <param name="context"></param>
		/// <param name="id">条码盘点清单ID</param>
		/// <param name="resultMsg">更新结果说明</param>
		/// <param name="status">执行结果标识 E|EB|F</param>
		private void UpdateBarcodeInvExeResult(Context context, Int64 id, string resultMsg, string status)
		{
			// Rows already at "F" are left untouched, so a late error or repeat call never
			// overwrites a successful result.
			string sql = @"UPDATE T_BD_BARCODEINVENTORYDATA SET FEXEINFO=@fmassage ,FDATASTATUS=@status WHERE FID=@id AND FDATASTATUS!='F';";
			List<SqlParam> para = new List<SqlParam> { new SqlParam("@fmassage", KDDbType.String, resultMsg),
				new SqlParam("@status", KDDbType.String,status),
				new SqlParam("@id", KDDbType.Int64, id)};
			DBUtils.Execute(context, sql, para);
		}

		/// <summary>
		/// 获扫描配置 参数
		/// </summary>
		/// <param name="context"></param>
		/// <param name="id"></param>
		/// <returns></returns>
		private DynamicObject GetScanConfig(Context context, Int64 id)
		{
			// Picks the barcode field key for the list's scan configuration, through the barcode
			// item entries of the configuration's target bill; the entry with the highest FUNINDEX
			// wins. Returns null when nothing matches.
			var sql = string.Format(@"SELECT TOP 1 T3.FBARCODEFIELDKEY,T.FUPDATEBARCODEQTY FROM T_SCANCONFIGURATION T
                                                INNER JOIN T_SCANCONFIGURATIONENTRY T1 ON T1.FID=T.FID
                                                INNER JOIN T_BD_BARCODEITEMENTRY T2 ON T2.FBILLFORMID=T.FTARGETBILL AND T1.FFIELDKEY=T2.FFIELDKEY
                                                INNER JOIN T_BD_BARCODEITEM T3 ON T2.FID=T3.FID
                                            WHERE T.FID=(
                                                         SELECT FSCANCONFIGID FROM T_BD_BARCODEINVENTORYDATA WHERE FID = {0})
                                            ORDER BY FUNINDEX DESC ;", id);
			var config = DBUtils.ExecuteDynamicObject(context, sql).FirstOrDefault();
			return config;
		}

		/// <summary>
		/// 更新条码主档数量
		/// </summary>
		/// <param name="context"></param>
		/// <param name="tableName"></param>
		private void UpdateBarcodeQty(Context context, string tableName)
		{
			// Sums the quantities per barcode from temporary table 0, sets the master quantity to
			// that sum, and sets out-quantity to 0. For example, a barcode with two counted rows
			// of 3 and 2 gets 5.
			var updateSql = string.Format(@"MERGE INTO T_BD_BARCODEMAIN T
                                                USING (SELECT FBARCODE,SUM(FQTY) AS FBARCODEQTY FROM {0} GROUP BY FBARCODE) S
                                                ON T.FBARCODE=S.FBARCODE WHEN MATCHED
                                                THEN UPDATE SET T.FQTY=S.FBARCODEQTY,T.FOUTQTY=0;", tableName);
			DBUtils.Execute(context, updateSql);
		}

		/// <summary>
		/// 组装数据
		/// </summary>
		/// <returns></returns>
		private List<Dictionary<string, object>> AssemblyData()
		{
			// Groups the counted rows by the values of the scan configuration's enabled fields.
			// Each group keeps its summed quantities and its list of barcodes. FScanConfigId must
			// hold a value, because ToString is called on it.
			var dictList = new List<Dictionary<string, object>>();
			string solutionId = this.View.Model.GetValue("FScanConfigId").ToString();
			// 获取条码盘点方案规则
			DynamicObject scanConfiguration = BarCodeCommonServiceHelper.LoadBillData(this.Context, "UN_SCAN", Convert.ToInt32(solutionId)).FirstOrDefault();
			// Configuration entries are processed in UNIndex order, which also fixes the order of
			// values in each group key.
			DynamicObjectCollection entryData = scanConfiguration["ScanConfigurationEntry"] as DynamicObjectCollection;
			var orderIndex = entryData.OrderBy(p => p["UNIndex"]);

			List<DynamicObject> dyEntry = orderIndex.ToList();
			// 获取条码主档方案字段

			DynamicObject barCodeItem = BarCodeCommonServiceHelper.LoadBillData(this.Context, "BD_BarCodeItem", 19).FirstOrDefault();
			// The BD_BarCodeItem record loaded by id 19 supplies the entry for the target bill;
			// its FieldKey is the sheet quantity field that matches the barcode quantity.
			DynamicObjectCollection barCodeItemDatas = barCodeItem["BD_BARCODEITEMENTRY"] as DynamicObjectCollection;
			var barCodeItemObj = barCodeItemDatas.Where(p => StringUtils.EqualsIgnoreCase(Convert.ToString(p["BILLFORMID_ID"]), this.targetBill)).FirstOrDefault();
			// createQtyField's entity is the sheet entity against which each configured field is
			// checked below.
			var createQtyKey = Convert.ToString(barCodeItemObj["FieldKey"]);
			FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.Context, Convert.ToString(this.targetBill), true);
			List<Field> field = formMetadata.BusinessInfo.GetFieldList();

			Field createQtyField = field.FirstOrDefault((Field p) => p.Key == Convert.ToString(createQtyKey));
			Entity entity = createQtyField.Entity;
			List<string> currNumList = new List<string>();
			Dictionary<string, Dictionary<string, object>> dicts = new Dictionary<string, Dictionary<string, object>>();
			var entryEntity = this.View.BusinessInfo.GetEntryEntity(this.entryKey);
			int rows = this.View.Model.GetEntryRowCount(this.entryKey);

			// Maps each configuration field key to its barcode master field key, dropping keys
			// with no barcode item row.
			var filters = new List<Dictionary<string, string>>();
			for (int i = 0; i < dyEntry.Count; i++)
			{
				// Single quotes in the field key are doubled so the filter text stays a valid
				// literal.
				var filterClauseWihtKey = string.Format("FBILLFORMID='{0}' AND FFIELDKEY='{1}'", Convert.ToString(this.targetBill),
					Convert.ToString(dyEntry[i]["FFIELDKEY"]).Replace("'", "''"));
				QueryBuilderParemeter queryPara = new QueryBuilderParemeter()
				{
					FormId = "BD_BarCodeItem",
					SelectItems = SelectorItemInfo.CreateItems("FBARCODEFIELDKEY"),
					FilterClauseWihtKey = filterClauseWihtKey
				};
				var fileItem = QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryPara).FirstOrDefault();
				if (fileItem != null)
				{
					var filter = new Dictionary<string, string>();
					filter.Add("FBARCODEFIELDKEY", Convert.ToString(fileItem["FBARCODEFIELDKEY"]));
					filter.Add("ISMATCH", Convert.ToString(dyEntry[i]["ISMATCH"]));
					filter.Add("FFIELDKEY", Convert.ToString(dyEntry[i]["FFIELDKEY"]));
					filters.Add(filter);
				}
			}
			// Only rows with a barcode and IsInventory true contribute; every other row is
			// ignored.
			for (int rowIndex = 0; rowIndex < rows; rowIndex++)
			{
				Dictionary<string, object> dict = new Dictionary<string, object>();
				currNumList.Clear();
				// 获取条码
				string barCodeEntryId = Convert.ToString(this.View.Model.GetEntryPKValue(this.entryKey, rowIndex));
				string barCode = Convert.ToString(this.View.Model.GetValue("FBarCode", rowIndex));
				string serialno = Convert.ToString(this.View.Model.GetValue("FSerialNo", rowIndex));
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(barCode))
				{
					bool isInv = Convert.ToBoolean(this.View.Model.GetValue("FIsInventory", rowIndex));
					if (isInv)
					{
						string barCodeMsg = string.Empty;
						decimal qty = 0;
						for (int n = 0; n < dyEntry.Count; n++)
						{
							// Disabled configuration fields are skipped, as are fields with no
							// mapping or no property on the sheet entity.
							if (!Convert.ToBoolean(dyEntry[n]["FIsEnable"]))
							{
								continue;
							}

							var fieldstr = Convert.ToString(dyEntry[n]["FFIELDKEY"]);

							var filter = filters.Where(p => StringUtils.EqualsIgnoreCase(p["FFIELDKEY"], fieldstr)).FirstOrDefault();
							if (filter == null)
							{
								continue;
							}
							//获取条码主档字段key
							var fieldKey = Convert.ToString(filter["FBARCODEFIELDKEY"]);
							//对应需要盘点的字段
							Field filed = field.FirstOrDefault((Field p) => p.Key == Convert.ToString(dyEntry[n]["FFIELDKEY"]));
							if (!entity.DynamicObjectType.Properties.Contains(filed.PropertyName))
							{
								continue;
							}
							//获取库存盘点单字段Key
							var inventoryFieldKey = "Inventory" + fieldKey.Substring(1, fieldKey.Length - 1);
							var inventoryFiledPropName = $"F{inventoryFieldKey}";
							// Fields with no such inventory property are skipped, except FQTY,
							// which reads the master quantity directly.
							if (!entryEntity.DynamicObjectType.Properties.Contains(inventoryFieldKey) && !StringUtils.EqualsIgnoreCase(fieldKey, "FQTY"))
							{
								continue;
							}

							// 判断当前是计算盘点实盘数量，还是其他
							if (filed is BaseDataField || filed is RelatedFlexGroupField || filed is AssistantField)
							{
								// 物料字段不处理
								if (filed is BaseDataField && StringUtils.EqualsIgnoreCase(((BaseDataField)filed).LookUpObject.FormId, "BD_MATERIAL"))
								{
									continue;
								}
								// Material is skipped. A lot contributes its text under the key
								// plus "_Text"; other reference fields contribute their Id. Both
								// are appended to the group key.
								var inventoryValue = this.View.Model.GetValue(inventoryFiledPropName, rowIndex);
								if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(inventoryValue))
								{
									if (filed is LotField)
									{
										dict.Add(fieldKey + "_Text", inventoryValue);
										barCodeMsg += Convert.ToString(inventoryValue);
									}
									else
									{
										var inventoryData = inventoryValue as DynamicObject;
										dict.Add(fieldKey, inventoryData["Id"]);
										barCodeMsg += Convert.ToString(inventoryData["Id"]);
									}
								}
							}
							else if (filed is QtyField)
							{
								// When the configured quantity is the barcode quantity field, it
								// becomes the per-barcode qty and is not summed. Any other
								// quantity field is added to the group dictionary and listed in
								// currNumList for summing.
								decimal tmpQty = 0;
								if (StringUtils.EqualsIgnoreCase(createQtyKey, filed.Key))
								{
									//条码主档 和 盘点方案相同
									tmpQty = Convert.ToDecimal(this.View.Model.GetValue(fieldKey, rowIndex));
									qty = tmpQty;
								}
								else
								{
									//条码主档 和 盘点方案不相同
									tmpQty = Convert.ToDecimal(this.View.Model.GetValue(inventoryFiledPropName, rowIndex));
									currNumList.Add(fieldKey);
									dict.Add(fieldKey, tmpQty);
								}
							}
							else
							{
								// Plain fields contribute their text only when it is not blank.
								var inventoryValue = Convert.ToString(this.View.Model.GetValue(inventoryFiledPropName, rowIndex));
								if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(inventoryValue))
								{
									dict.Add(fieldKey, inventoryValue);
									barCodeMsg += Convert.ToString(inventoryValue);
								}
							}
						}
						// Rows whose concatenated values are identical join the first row's group:
						// summed fields are added and the barcode is appended to its list.
						if (dicts.ContainsKey(barCodeMsg))
						{
							var groupDict = dicts[barCodeMsg];
							foreach (var item in currNumList)
							{
								decimal groupQty = Convert.ToDecimal(groupDict[item]);
								decimal rowQty = Convert.ToDecimal(dict[item]);
								groupDict[item] = groupQty + rowQty;
							}

							// The first row of a group owns the barcode list, so later rows append
							// to the same list.
							var barcodeList = groupDict["barcode"] as List<Dictionary<string, string>>;
							var childDy1 = new Dictionary<string, string>();
							childDy1.Add("barcode", barCode);
							childDy1.Add("qty", Convert.ToString(qty));
							childDy1.Add("entryId", Convert.ToString(barCodeEntryId));
							childDy1.Add("serialno", Convert.ToString(serialno));
							barcodeList.Add(childDy1);
						}
						else
						{
							// A new key starts a group: this row's dictionary, with its barcode
							// list, becomes the group entry and is added to the result once.
							var barcodeList = new List<Dictionary<string, string>>();
							var childDy1 = new Dictionary<string, string>();
							childDy1.Add("barcode", barCode);
							childDy1.Add("qty", Convert.ToString(qty));
							childDy1.Add("entryId", Convert.ToString(barCodeEntryId));
							childDy1.Add("serialno", Convert.ToString(serialno));
							barcodeList.Add(childDy1);
							dict.Add("barcode", barcodeList);

							dicts.Add(barCodeMsg, dict);
							dictList.Add(dict);
						}
					}
				}
			}
			return dictList;
		}

		/// <summary>
		/// 组装数据字符串
		/// </summary>
		/// <returns></returns>
		private string AssemblyDataStr()
		{
			// Serializes the grouped rows into CreateBillImportArgs JSON. It throws when there are
			// no groups, so callers never queue an empty job.
			var dictList = this.AssemblyData();
			// 生成一个随机ID用于本次处理
			string key = Guid.NewGuid().ToString();
			string jsonData = string.Empty;
			if (dictList.Count > 0)
			{
				var captureArgs = new CreateBillImportArgs();
				// The default solution id is the list's scan configuration id, and the bill number
				// is the list's own primary key.
				captureArgs._DefaultSolutionId = Convert.ToInt64(((IDynamicFormModel)this.View.Model).GetValue("FScanConfigId"));
				captureArgs._Guid = key;
				captureArgs._Info = new CreateBillImportArgs.CreateBillInfo();
				captureArgs._Info.ParentProperties = new JObject();
				// FBILLCODE carries the stock-count sheet number so the JSON identifies which
				// sheet to update.
				captureArgs._Billno = Convert.ToString(this.View.Model.GetPKValue());
				string billNo = Convert.ToString(this.View.Model.GetValue("FStockCountNumber"));
				captureArgs._Info.ParentProperties.Add(new JProperty("FBILLCODE", billNo));
				captureArgs._Info.EntryProperties = new JArray();
				foreach (var dictionary in dictList)
				{
					var o = new JObject();
					// The "barcode" key becomes a barcodeList array of value, barcodeQ, entryId
					// and serialno objects; every other key becomes a property of the group
					// object.
					foreach (string key2 in dictionary.Keys)
					{
						if (StringUtils.EqualsIgnoreCase(key2, "barcode"))
						{
							var barCodeList = new JArray();
							var childDicts = dictionary[key2] as List<Dictionary<string, string>>;
							foreach (var childDict in childDicts)
							{
								var childO = new JObject();
								childO.Add(new JProperty("value", childDict["barcode"]));
								childO.Add(new JProperty("barcodeQ", childDict["qty"]));
								childO.Add(new JProperty("entryId", childDict["entryId"]));
								childO.Add(new JProperty("serialno", childDict["serialno"]));
								barCodeList.Add(childO);
							}
							o.Add(new JProperty("barcodeList", barCodeList));
						}
						else
						{
							o.Add(new JProperty(key2, dictionary[key2]));
						}
					}
					captureArgs._Info.EntryProperties.Add(o);
				}
				jsonData = JsonConvert.SerializeObject(captureArgs);
			}
			else
			{
				// The exception reaches the confirmation callback in UpdateInventory, before any
				// async record is created.
				throw new Exception(ResManager.LoadKDString("没有可执行的数据!", "18941e6114394828", "APP_ISVPAAC2016062210550"));
			}
			return jsonData;
		}

		/// <summary>
		/// 更新条码禁用状态
		/// </summary>
		private void UpdateBarCodeForbidStatus()
		{
			// Forbids the selected barcodes that are not yet counted. Counted ones are left
			// unchanged and named in a message, and rows without a barcode are ignored.
			var barcodeBills = ((EntryGrid)this.View.GetControl("FEntity")).GetSelectedRows();
			List<string> updateData = new List<string>();
			var existsBarCode = new StringBuilder();
			for (int i = 0; i < barcodeBills.Count(); i++)
			{
				string barCodeStr = Convert.ToString(this.View.Model.GetValue("FBarCode", barcodeBills[i]));
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(barCodeStr))
				{
					continue;
				}
				// A null flag converts to false, so such a row counts as not counted and is
				// updated.
				var isInvRow = Convert.ToBoolean(this.View.Model.GetValue("FIsInventory", barcodeBills[i]));
				if (isInvRow == false)
				{
					updateData.Add(barCodeStr);
				}
				else
				{
					existsBarCode.Append(barCodeStr + ",");
				}
			}

			// When the selection mixes both kinds, both messages are shown.
			if (updateData.Count > 0)
			{
				BarCodeScanServiceHelper.UpdateBarCodeForbidStatus(this.View.Context, updateData);
				this.View.ShowMessage(ResManager.LoadKDString("状态更新成功", "1076243a09c04f6b", "APP_ISVPAAC2016062210550"));
			}
			// The trailing comma is trimmed before the counted barcodes are listed in the message.
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(existsBarCode))
			{
				string exBarcodestr = existsBarCode.ToString().TrimEnd(',');
				this.View.ShowMessage(ResManager.LoadKDString(ResManager.LoadKDString("条码【", "24e08865db834876", "APP_ISVPAAC2016062210550"), "24e08865db834876", "APP_ISVPAAC2016062210550")
					+ exBarcodestr + ResManager.LoadKDString(ResManager.LoadKDString("】为已盘！", "27ee055d2f194c53", "APP_ISVPAAC2016062210550"), "27ee055d2f194c53", "APP_ISVPAAC2016062210550"));
			}
		}

		/// <summary>
		/// 更新条码库存状态
		/// </summary>
		private void UpdateBarCodeInvStatus()
		{
			// Uses the same split as forbidding, but restores the barcodes' inventory status to
			// "2" instead.
			var barcodeBills = ((EntryGrid)this.View.GetControl("FEntity")).GetSelectedRows();
			List<string> updateData = new List<string>();
			var existsBarCode = new StringBuilder();
			for (int i = 0; i < barcodeBills.Count(); i++)
			{
				string barCodeStr = Convert.ToString(this.View.Model.GetValue("FBarCode", barcodeBills[i]));
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(barCodeStr))
				{
					continue;
				}
				// Counted rows are reported and never changed, so a barcode already counted keeps
				// its current status.
				var isInvRow = Convert.ToBoolean(this.View.Model.GetValue("FIsInventory", barcodeBills[i]));
				if (isInvRow == false)
				{
					updateData.Add(barCodeStr);
				}
				else
				{
					existsBarCode.Append(barCodeStr + ",");
				}
			}

			if (updateData.Count > 0)
			{
				// Passes status "2" and false, the same arguments InventoryLossOut uses.
				BarCodeScanServiceHelper.UpdateBarCodeInvStatus(this.View.Context, updateData, "2", false);
				this.View.ShowMessage(ResManager.LoadKDString("恢复条码库存状态成功！", "d0f51a290d374f62", "APP_ISVPAAC2016062210550"));
			}
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(existsBarCode))
			{
				string exBarcodestr = existsBarCode.ToString().TrimEnd(',');
				this.View.ShowMessage(ResManager.LoadKDString("条码【", "24e08865db834876", "APP_ISVPAAC2016062210550") +
					exBarcodestr + ResManager.LoadKDString("】为已盘！", "27ee055d2f194c53", "APP_ISVPAAC2016062210550"));
			}
		}

		/// <summary>
		/// 删除分录时校验
		/// </summary>
		/// <returns></returns>
		private bool CheckDeleteEntry()
		{
			// Returns true when any selected row with a barcode is counted. The platform's delete
			// is then cancelled, and deletion waits for the user's answer.
			var rowIndexs = ((EntryGrid)this.View.GetControl("FEntity")).GetSelectedRows();
			bool isExist = false;
			for (int i = 0; i < rowIndexs.Count(); i++)
			{
				string barCodeStr = Convert.ToString(this.View.Model.GetValue("FBarCode", rowIndexs[i]));
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(barCodeStr))
				{
					continue;
				}
				var isInvRow = Convert.ToBoolean(this.View.Model.GetValue("FIsInventory", rowIndexs[i]));
				if (isInvRow == true)
				{
					isExist = true;
					break;
				}
			}
			// When no selected row is counted, false lets the platform delete the rows normally.
			if (isExist)
			{
				this.View.ShowMessage(ResManager.LoadKDString("选择的条码包含已盘点的条码，确认是否需要删除。", "3045d869b1914cd2", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, result =>
				{
					if (result == MessageBoxResult.Yes)
					{
						int currRow = 0;
						// Indexes are sorted ascending, and each delete shifts the later rows up
						// by one. For example, selected rows 2, 5 and 7 are deleted at 2, 4 and 5.
						rowIndexs = rowIndexs.OrderBy(a => a).ToArray();
						for (int i = 0; i < rowIndexs.Count(); i++)
						{
							// The indexes captured when the button was clicked are reused inside
							// the callback.
							this.Model.DeleteEntryRow(this.entryKey, (rowIndexs[i] - currRow));
							currRow++;
						}
						this.View.UpdateView();
					}
				});
				return true;
			}
			return false;
		}

		/// <summary>
		/// 更新条码仓库和仓位
		/// </summary>
		private void UpdateBarCodeStock()
		{
			// Copies the inventory stock and location onto each barcode's stock and location
			// fields wherever they differ or are empty, then sends the changes to the barcode
			// master and saves the list.
			var entryRowCount = this.Model.GetEntryRowCount(this.entryKey);
			Dictionary<string, Dictionary<string, long>> stockUpdate = new Dictionary<string, Dictionary<string, long>>();
			for (int i = 0; i < entryRowCount; i++)
			{
				var barCode = Convert.ToString(this.Model.GetValue("FBarCode", i));
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(barCode))
				{
					continue;
				}

				var stockObj = this.Model.GetValue("FStockId", i) as DynamicObject;
				var inventoryStockObj = this.Model.GetValue("FInventoryStockId", i) as DynamicObject;
				var stockLocObj = this.Model.GetValue("FStockLocId", i) as DynamicObject;
				var inventoryStockLocObj = this.Model.GetValue("FInventoryStockLocId", i) as DynamicObject;
				Dictionary<string, long> dicts = new Dictionary<string, long>();
				bool isChange = false;
				// 如果盘点仓库不为空，则更新引入盘点仓库
				if (inventoryStockObj != null)
				{
					// The stock is changed when the inventory stock differs from the current
					// stock, or when the row has no stock at all.
					var invStockId = Convert.ToInt64(inventoryStockObj["Id"]);
					if (stockObj != null)
					{
						var stockId = Convert.ToInt64(stockObj["Id"]);
						if (invStockId != stockId)
						{
							dicts.Add("StockId", invStockId);
							this.Model.SetItemValueByID("FStockId", invStockId, i);
							isChange = true;
						}
					}
					else
					{
						// 临时条码更新盘点仓库
						dicts.Add("StockId", invStockId);
						this.Model.SetItemValueByID("FStockId", invStockId, i);
						isChange = true;
					}

				}
				// 如果盘点仓位不为空，则更新引入盘点仓位
				if (inventoryStockLocObj != null)
				{
					// The location follows the same rule, but it does not set isChange.
					var invStockLocId = Convert.ToInt64(inventoryStockLocObj["Id"]);
					if (stockLocObj != null)
					{
						var stockLocId = Convert.ToInt64(stockLocObj["Id"]);
						if (invStockLocId != stockLocId)
						{
							dicts.Add("StockLocId", invStockLocId);
							this.Model.SetItemValueByID("FStockLocId", invStockLocId, i);
						}
					}
					else
					{
						// 临时条码更新盘点仓位
						dicts.Add("StockLocId", invStockLocId);
						this.Model.SetItemValueByID("FStockLocId", invStockLocId, i);
					}
				}
				else if (isChange)
				{
					// When the stock changed but no inventory location is given, the location is
					// cleared and 0 is sent, so no location is left that belongs to the old stock.
					dicts.Add("StockLocId", 0);
					this.Model.SetValue("FStockLocId", null, i);
				}
				// Only the first row of a barcode is recorded; later rows with the same barcode
				// still change in the grid but are not sent.
				if (dicts.Count() > 0 && !stockUpdate.ContainsKey(barCode))
				{
					stockUpdate.Add(barCode, dicts);
				}
			}
			//对更新的条码进行统一调用
			if (stockUpdate.Count() > 0)
			{
				// The barcode master is updated before the list is saved, and the save runs with
				// its message suppressed.
				BarCodeScanServiceHelper.UpdateBarCodeStock(this.Context, stockUpdate);
				this.isNotShowMessage = true;
				this.View.InvokeFormOperation("Save");
				this.View.UpdateView();
				this.View.ShowMessage(ResManager.LoadKDString("更新条码仓库仓位成功！", "f9780d42ae534402", "APP_ISVPAAC2016062210550"));
				return;
			}
			this.View.ShowMessage(ResManager.LoadKDString("无可更新数据！", "bda4d0197f1f482a", "APP_ISVPAAC2016062210550"));
		}

		/// <summary>
		/// 批量盘盈入库
		/// </summary>
		private void InventoryProfitIn()
		{
			// Sends every counted barcode to status "1", together with the clear-out-quantity
			// barcode parameter of the current organization.
			var entryRowCount = this.Model.GetEntryRowCount(this.entryKey);
			List<string> barCodeList = new List<string>();
			for (int i = 0; i < entryRowCount; i++)
			{
				var barCode = Convert.ToString(this.Model.GetValue("FBarCode", i));
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(barCode))
				{
					continue;
				}

				var inventoryFlag = Convert.ToBoolean(this.Model.GetValue("FIsInventory", i));
				if (inventoryFlag)
				{
					barCodeList.Add(barCode);
				}
			}
			if (barCodeList.Count() > 0)
			{
				BarCodeSysParamsModel barCodeBillSystemParameters = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, "");
				// The system parameter decides whether out-quantity is cleared as the barcodes
				// return to stock.
				BarCodeScanServiceHelper.UpdateBarCodeInvStatus(this.View.Context, barCodeList, "1", barCodeBillSystemParameters.FUpdateClearOutQty);
				this.View.ShowMessage(ResManager.LoadKDString("更新条码为入库状态成功！", "adec228bcaa9409b", "APP_ISVPAAC2016062210550"));
				return;
			}
			this.View.ShowMessage(ResManager.LoadKDString("无可更新数据！", "bda4d0197f1f482a", "APP_ISVPAAC2016062210550"));
		}

		/// <summary>
		/// 批量盘亏出库
		/// </summary>
		private void InventoryLossOut()
		{
			// Sends every barcode not counted to status "2", without clearing out-quantity.
			var entryRowCount = this.Model.GetEntryRowCount(this.entryKey);
			List<string> barCodeList = new List<string>();
			for (int i = 0; i < entryRowCount; i++)
			{
				var barCode = Convert.ToString(this.Model.GetValue("FBarCode", i));
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(barCode))
				{
					continue;
				}

				var inventoryFlag = Convert.ToBoolean(this.Model.GetValue("FIsInventory", i));
				if (!inventoryFlag)
				{
					barCodeList.Add(barCode);
				}
			}
			if (barCodeList.Count() > 0)
			{
				BarCodeScanServiceHelper.UpdateBarCodeInvStatus(this.View.Context, barCodeList, "2", false);
				this.View.ShowMessage(ResManager.LoadKDString("更新盘亏条码为出库状态成功！", "cd36dc1e258948f8", "APP_ISVPAAC2016062210550"));
				return;
			}
			this.View.ShowMessage(ResManager.LoadKDString("无可更新数据！", "bda4d0197f1f482a", "APP_ISVPAAC2016062210550"));
		}

		/// <summary>
		/// 按盘点条码更新盘点作业表分录：每组条码（物料、辅助属性、仓库、仓位、批号、日期相同）对应匹配到的分录行，
		/// 未匹配的新增一行并按条码信息赋值；实盘数量为该组条码数量之和，启用序列号的物料更新序列号分录
		/// </summary>
		private void UpdateStockCountEntry(Context context, object bv, FormMetadata stockCountFormMeta, string[] tableName, string stkCountId)
		{
			// Works on the edit view's model, so the values set here are what Save persists.
			var billView = bv as IBillView;
			var entity = stockCountFormMeta.BusinessInfo.GetEntryEntity("FBillEntry");
			var entryDatas = billView.Model.GetEntityDataObject(entity);
			// The groups come from table 2 in group order; the barcode rows from table 1 supply
			// quantities and serials.
			var groups = DBUtils.ExecuteDynamicObject(context, string.Format("SELECT FGROUPID, FMATCHENTRYID, FISSNMANAGE FROM {0} ORDER BY FGROUPID", tableName[2]));
			var barcodeDatas = DBUtils.ExecuteDynamicObject(context, string.Format("SELECT * FROM {0} ORDER BY FENTRYID", tableName[1])).ToList();
			foreach (var group in groups)
			{
				// Group ids are compared as strings, matching their text column type.
				var groupDatas = barcodeDatas.Where(p => Convert.ToString(p["FGROUPID"]) == Convert.ToString(group["FGROUPID"])).ToList();
				string matchEntryId = Convert.ToString(group["FMATCHENTRYID"]).Trim();
				// A space-only match id is trimmed to empty, which no entry id equals, so the
				// group falls through to creating a row.
				int rowIndex = entryDatas.ToList().FindIndex(p => Convert.ToString(p["Id"]) == matchEntryId);
				// A new row is appended at the end and filled from the group's first barcode row.
				if (rowIndex < 0)
				{
					billView.Model.CreateNewEntryRow(entity.Key);
					rowIndex = billView.Model.GetEntryRowCount(entity.Key) - 1;
					this.SetNewEntryRowInfo(bv, entryDatas[rowIndex], rowIndex, groupDatas);
				}
				// The counted quantity is the sum of the group's quantities. For example, rows of
				// 2 and 3 give 5; the field's update service then runs on that row.
				billView.Model.SetValue("FCountQty", groupDatas.Sum(p => Convert.ToDecimal(p["FQTY"])), rowIndex);
				billView.InvokeFieldUpdateService("FCountQty", rowIndex);
				// Serial sub-entries are reconciled only for groups whose FISSNMANAGE flag is "1".
				if (Convert.ToString(group["FISSNMANAGE"]).Trim() == "1")
				{
					this.SetSerialNo(context, bv, entity, entryDatas[rowIndex], rowIndex, groupDatas);
				}
			}
		}
	}
}

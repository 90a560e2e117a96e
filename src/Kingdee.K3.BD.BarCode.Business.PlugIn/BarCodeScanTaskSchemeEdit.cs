/*
 * Keeps a scan task scheme's entry rows consistent with its header allocation settings and
 * validates the rows before saving. The header holds two allocation flags, FAutoAllot and
 * FFixedAllot, kept mutually exclusive, plus an allocation type, an executing object and a task
 * item; each entry row mirrors these in fields named with the same key plus an Entry suffix.
 * DataChanged pushes header edits into the rows, AfterCreateNewEntryRow seeds new rows from the
 * header, and the scan configuration column uses a custom lookup whose pick is checked before it
 * is written. On save, every filled row must name an allocation method and no source/target pair
 * may repeat.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	[Description("条码扫描任务方案表单插件")]
	public class BarCodeScanTaskSchemeEdit : AbstractBillPlugIn
	{
		public override void DataChanged(DataChangedEventArgs e)
		{
			base.DataChanged(e);
			// Keys are compared upper-cased, but writes use e.Field.Key as typed, so FTaskItem
			// maps to FTaskItemEntry.
			string upperKey = e.Field.Key.ToUpperInvariant();
			switch (upperKey)
			{
				case "FTASKEXECOBJECT":
				case "FTASKITEM":
					// Edits to the executing object and task item reach only rows whose own fixed
					// flag is checked, and only while the header uses fixed allocation.
					if (Convert.ToBoolean(this.Model.GetValue("FFixedAllot")))
					{
						for (int k = 0; k < this.View.Model.GetEntryRowCount("FEntity"); k++)
						{
							if (Convert.ToBoolean(this.Model.GetValue("FFixedAllotEntry", k)))
							{
								this.Model.SetValue(e.Field.Key + "Entry", e.NewValue, k);
							}
						}
					}
					break;
				case "FAUTOALLOTTYPE":
					if (Convert.ToBoolean(this.Model.GetValue("FAutoAllot")))
					{
						this.SetEntityFieldByHead(e);
					}
					break;
				// Checking automatic allocation unchecks fixed allocation and empties every row's
				// executing object and task item; checked or not, every row's FAutoAllotEntry then
				// takes the new header value.
				case "FAUTOALLOT":
					if (Convert.ToBoolean(e.NewValue))
					{
						this.Model.SetValue("FFixedAllot", false);
						for (int i = 0; i < this.View.Model.GetEntryRowCount("FEntity"); i++)
						{
							this.Model.SetValue("FTaskExecObjectEntry", "", i);
							this.Model.SetValue("FTaskItemEntry", "", i);
						}
					}
					this.SetEntityFieldByHead(e);
					break;
				// Checking fixed allocation unchecks automatic allocation, copies the header
				// executing object and task item into every row and clears each row's allocation
				// type; every row's FFixedAllotEntry then follows the header.
				case "FFIXEDALLOT":
					if (Convert.ToBoolean(e.NewValue))
					{
						this.Model.SetValue("FAutoAllot", false);
						for (int j = 0; j < this.View.Model.GetEntryRowCount("FEntity"); j++)
						{
							this.Model.SetValue("FTaskExecObjectEntry", this.Model.GetValue("FTaskExecObject"), j);
							this.Model.SetValue("FTaskItemEntry", this.Model.GetValue("FTaskItem"), j);
							this.Model.SetValue("FAutoAllotTypeEntry", "", j);
						}
					}
					this.SetEntityFieldByHead(e);
					break;
				// Row-level switches act only when checked; unchecking leaves the row as it is, so
				// a row can end with neither flag set, which Check rejects on save.
				case "FAUTOALLOTENTRY":
					if (Convert.ToBoolean(e.NewValue))
					{
						this.Model.SetValue("FTaskExecObjectEntry", "", e.Row);
						this.Model.SetValue("FTaskItemEntry", "", e.Row);
						this.Model.SetValue("FFixedAllotEntry", false, e.Row);
						this.Model.SetValue("FAutoAllotTypeEntry", this.Model.GetValue("FAutoAllotType"), e.Row);
					}
					break;
				case "FFIXEDALLOTENTRY":
					if (Convert.ToBoolean(e.NewValue))
					{
						this.Model.SetValue("FTaskExecObjectEntry", this.Model.GetValue("FTaskExecObject"), e.Row);
						this.Model.SetValue("FTaskItemEntry", this.Model.GetValue("FTaskItem"), e.Row);
						this.Model.SetValue("FAutoAllotEntry", false, e.Row);
						this.Model.SetValue("FAutoAllotTypeEntry", "", e.Row);
					}
					break;
			}
		}

		public override void BeforeCreateNewEntryRow(BeforeCreateNewEntryEventArgs e)
		{
			base.BeforeCreateNewEntryRow(e);
		}

		public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
		{
			// A new row copies both header flags; under fixed allocation it also copies the
			// executing object and task item, otherwise only the allocation type, even when
			// automatic allocation is off.
			this.Model.SetValue("FAutoAllotEntry", this.Model.GetValue("FAutoAllot"), e.Row);
			this.Model.SetValue("FFixedAllotEntry", this.Model.GetValue("FFixedAllot"), e.Row);
			if (Convert.ToBoolean(this.Model.GetValue("FFixedAllot")))
			{
				this.Model.SetValue("FTaskExecObjectEntry", this.Model.GetValue("FTaskExecObject"), e.Row);
				this.Model.SetValue("FTaskItemEntry", this.Model.GetValue("FTaskItem"), e.Row);
			}
			else
			{
				this.Model.SetValue("FAutoAllotTypeEntry", this.Model.GetValue("FAutoAllotType"), e.Row);
			}
			base.AfterCreateNewEntryRow(e);
		}

		public override void BeforeSave(BeforeSaveEventArgs e)
		{
			base.BeforeSave(e);
			this.Check(e);
		}

		/// <summary>
		/// Replaces the default lookup for the scan configuration column and passes the clicked row
		/// so the callback writes into that row.
		/// </summary>
		public override void BeforeF7Select(BeforeF7SelectEventArgs e)
		{
			if (e.FieldKey.ToUpperInvariant() == "FSCANCONFIG")
			{
				e.Cancel = true;
				this.ShowScanForm(e.Row);
			}
		}

		private void ShowScanForm(int row)
		{
			ListShowParameter listShowParameter = new ListShowParameter();
			ListRegularFilterParameter listRegularFilterParameter = new ListRegularFilterParameter();
			// Lists only configurations whose FCHECK is '1', or '0' when their source and target
			// bills differ.
			listRegularFilterParameter.Filter = "FCHECK = '1' OR (FCHECK = '0' AND FSOURCEEBILL != FTARGETBILL)";
			listShowParameter.ListFilterParameter = listRegularFilterParameter;
			listShowParameter.IsLookUp = true;
			listShowParameter.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.BaseList);
			listShowParameter.IsShowUsed = false;
			listShowParameter.IsShowApproved = true;
			listShowParameter.ParentPageId = this.View.PageId;
			listShowParameter.MultiSelect = false;
			listShowParameter.FormId = "UN_SCAN";
			this.View.ShowForm(listShowParameter, delegate(FormResult result)
			{
				object returnData = result.ReturnData;
				if (!(returnData is ListSelectedRowCollection))
				{
					return;
				}
				ListSelectedRowCollection listSelectedRowCollection = returnData as ListSelectedRowCollection;
				if (listSelectedRowCollection == null || listSelectedRowCollection.IsEmpty<ListSelectedRow>())
				{
					return;
				}
				DynamicObject dynamicObject = ((DynamicObjectDataRow)listSelectedRowCollection[0].DataRow).DynamicObject;
				// A pick is refused when it has an FIsAsync property that reads as true, or when
				// it targets one of the four excluded bill types; a refused pick leaves the row
				// unchanged.
				if (dynamicObject.DynamicObjectType.Properties.Contains("FIsAsync") && Convert.ToBoolean(Convert.ToString(dynamicObject["FIsAsync"])))
				{
					this.View.ShowErrMessage(ResManager.LoadKDString("不允许选择已勾选【异步生成】的扫描配置!", "04984e90af6648d5", "APP_ISVPAAC2016062210550", new object[0]), "", MessageBoxType.Notice);
					return;
				}
				if (dynamicObject["FTARGETBILL_Id"].Equals("SFC_OperationPlanning") || dynamicObject["FTARGETBILL_Id"].Equals("SFC_OperationReport") || dynamicObject["FTARGETBILL_Id"].Equals("SFC_OperationTransfer") || dynamicObject["FTARGETBILL_Id"].Equals("UN_Packaging"))
				{
					this.View.ShowErrMessage(ResManager.LoadKDString("不允许选择目标单据为“工序计划、工序汇报、工序转移单、条码拆装箱”的扫描配置!", "1ea2678f468c4050", "APP_ISVPAAC2016062210550", new object[0]), "", MessageBoxType.Notice);
					return;
				}
				this.Model.SetValue("FScanConfig", dynamicObject["FNAME"], row);
				this.Model.SetValue("FSCANCONFIGID", dynamicObject["FID"], row);
				this.Model.SetValue("FSOURCEEBILL", dynamicObject["FSOURCEEBILL_Id"], row);
				this.Model.SetValue("FTARGETBILL", dynamicObject["FTARGETBILL_Id"], row);
				this.Model.SetValue("FCHECK", dynamicObject["FCHECK"], row);
			});
		}

		/// <summary>
		/// Writes the changed header value into the matching Entry field of every row, e.g.
		/// FAutoAllotType into FAutoAllotTypeEntry.
		/// </summary>
		private void SetEntityFieldByHead(DataChangedEventArgs e)
		{
			for (int i = 0; i < this.View.Model.GetEntryRowCount("FEntity"); i++)
			{
				this.Model.SetValue(e.Field.Key + "Entry", e.NewValue, i);
			}
		}

		/// <summary>
		/// Walks the rows in order and stops at the first problem, showing one message and
		/// cancelling the save; rows missing a source or target bill (target read from FBase_Id)
		/// are skipped. Row numbers are 1-based positions: if rows 2 and 5 both pair source A with
		/// target B, key A-B is stored for row 2 and row 5 produces a message naming rows 2 and 5.
		/// </summary>
		private void Check(BeforeSaveEventArgs e)
		{
			Dictionary<string, int> rowByBillPair = new Dictionary<string, int>();
			DynamicObjectCollection entityDataObject = this.Model.GetEntityDataObject(this.Model.BusinessInfo.GetEntryEntity("FEntity"));
			foreach (DynamicObject dynamicObject in entityDataObject)
			{
				string sourceBill = dynamicObject["FSOURCEEBILL_Id"].ToString();
				string targetBill = dynamicObject["FBase_Id"].ToString();
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sourceBill) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(targetBill))
				{
					int rowSeq = entityDataObject.IndexOf(dynamicObject) + 1;
					string billPair = sourceBill + "-" + targetBill;
					if (!Convert.ToBoolean(dynamicObject["FAutoAllotEntry"]) && !Convert.ToBoolean(dynamicObject["FFixedAllotEntry"]))
					{
						this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("分录的第{0}行，必须选择分配方式！", "12f0c83b710147de", "APP_ISVPAAC2016062210550", new object[0]), rowSeq), "", MessageBoxType.Notice);
						e.Cancel = true;
						break;
					}
					if (!rowByBillPair.ContainsKey(billPair))
					{
						rowByBillPair.Add(billPair, rowSeq);
					}
					else
					{
						this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("分录的第{0}行和第{1}行同时存在相同的源单和目标单,不允许保存！", "e1d3038ba9e04686", "APP_ISVPAAC2016062210550", new object[0]), rowByBillPair[billPair], rowSeq), "", MessageBoxType.Notice);
						e.Cancel = true;
						break;
					}
				}
			}
		}
	}
}

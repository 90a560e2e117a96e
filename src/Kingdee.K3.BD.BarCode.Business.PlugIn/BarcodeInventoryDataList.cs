/*
 * Adds two toolbar actions to the barcode inventory list that pass selected barcodes to
 * BarCodeScanServiceHelper: TBRENEWSTATUSLIST restores their stock status and TBFORBIDBARCODELIST
 * updates their forbid status. Both methods take the same steps. They need at least one selected
 * row and reject the selection when its first row is not from the FEntity entry. They then read
 * each row's FBARCODE and FISINVENTORY columns, send only barcodes not yet inventoried to the
 * service, and report the inventoried ones in a single comma-joined message.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	[Description("条码盘点清单列表插件")]
	public class BarcodeInventoryDataList : AbstractListPlugIn
	{
		/// <summary>
		/// Button keys are upper-cased before matching; any other button gets only the base
		/// handling.
		/// </summary>
		public override void BarItemClick(BarItemClickEventArgs e)
		{
			base.BarItemClick(e);
			string upperKey = e.BarItemKey.ToUpperInvariant();
			if (!(upperKey == "TBFORBIDBARCODELIST"))
			{
				if (!(upperKey == "TBRENEWSTATUSLIST"))
				{
					return;
				}
				this.UpdateBarCodeInvStatus();
				return;
			}
			else
			{
				this.UpdateBarCodeForbidStatus();
				return;
			}
		}

		public void UpdateBarCodeInvStatus()
		{
			ListSelectedRowCollection selectedRowsInfo = this.ListView.SelectedRowsInfo;
			if (selectedRowsInfo.Count<ListSelectedRow>() == 0)
			{
				this.ListView.ShowErrMessage(ResManager.LoadKDString("请选择需要执行的数据！", "930241d097144fa0", "APP_ISVPAAC2016062210550", new object[0]), "", MessageBoxType.Notice);
				return;
			}
			// Only the first selected row's entry key is checked.
			if (!StringUtils.EqualsIgnoreCase(selectedRowsInfo[0].EntryEntityKey, "FEntity"))
			{
				this.ListView.ShowErrMessage(ResManager.LoadKDString("请选择单据分录数据！", "db1153716f5546ad", "APP_ISVPAAC2016062210550", new object[0]), "", MessageBoxType.Notice);
				return;
			}
			List<string> barCodes = new List<string>();
			StringBuilder stringBuilder = new StringBuilder();
			foreach (ListSelectedRow listSelectedRow in selectedRowsInfo)
			{
				DynamicObject dynamicObject = ((DynamicObjectDataRow)listSelectedRow.DataRow).DynamicObject;
				// Both columns must be shown in the list; if any selected row lacks them, the
				// method stops before calling the service, so nothing is updated, even for earlier
				// rows.
				if (dynamicObject.Contains("FBARCODE") && dynamicObject.Contains("FISINVENTORY"))
				{
					string barCode = Convert.ToString(dynamicObject["FBARCODE"]);
					bool isInventory = Convert.ToBoolean(dynamicObject["FISINVENTORY"]);
					if (!isInventory)
					{
						barCodes.Add(barCode);
					}
					else
					{
						stringBuilder.Append(barCode + ",");
					}
				}
				else
				{
					this.ListView.ShowErrMessage(ResManager.LoadKDString("请勾选显示条码与是否已盘数据列！", "948c39fd30114cca", "APP_ISVPAAC2016062210550", new object[0]), "", MessageBoxType.Notice);
					return;
				}
			}
			// For selected barcodes A (not inventoried) and B and C (both inventoried), A is sent
			// to the service, the success message appears, and then the error message lists B,C
			// once the trailing comma is trimmed.
			if (barCodes.Count > 0)
			{
				BarCodeScanServiceHelper.UpdateBarCodeInvStatus(this.View.Context, barCodes, "2", false);
				this.View.ShowMessage(ResManager.LoadKDString("恢复条码库存状态成功！", "d0f51a290d374f62", "APP_ISVPAAC2016062210550", new object[0]), MessageBoxType.Notice);
			}
			// A mixed selection shows both messages; a selection that is all inventoried shows
			// only this one.
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(stringBuilder))
			{
				string inventoriedCodes = stringBuilder.ToString().TrimEnd(new char[] { ',' });
				this.View.ShowErrMessage(ResManager.LoadKDString("条码【", "24e08865db834876", "APP_ISVPAAC2016062210550", new object[0]) + inventoriedCodes + ResManager.LoadKDString("】为已盘！", "27ee055d2f194c53", "APP_ISVPAAC2016062210550", new object[0]), "", MessageBoxType.Notice);
			}
		}

		/// <summary>
		/// Uses the same selection checks and split as UpdateBarCodeInvStatus, but sends
		/// not-yet-inventoried barcodes to UpdateBarCodeForbidStatus and shows a status-updated
		/// message.
		/// </summary>
		public void UpdateBarCodeForbidStatus()
		{
			ListSelectedRowCollection selectedRowsInfo = this.ListView.SelectedRowsInfo;
			if (selectedRowsInfo.Count<ListSelectedRow>() == 0)
			{
				this.ListView.ShowErrMessage(ResManager.LoadKDString("请选择需要执行的数据！", "930241d097144fa0", "APP_ISVPAAC2016062210550", new object[0]), "", MessageBoxType.Notice);
				return;
			}
			if (!StringUtils.EqualsIgnoreCase(selectedRowsInfo[0].EntryEntityKey, "FEntity"))
			{
				this.ListView.ShowErrMessage(ResManager.LoadKDString("请选择单据分录数据！", "db1153716f5546ad", "APP_ISVPAAC2016062210550", new object[0]), "", MessageBoxType.Notice);
				return;
			}
			List<string> barCodes = new List<string>();
			StringBuilder stringBuilder = new StringBuilder();
			foreach (ListSelectedRow listSelectedRow in selectedRowsInfo)
			{
				DynamicObject dynamicObject = ((DynamicObjectDataRow)listSelectedRow.DataRow).DynamicObject;
				// As above, a row without the barcode or inventory column ends the method with no
				// update sent.
				if (dynamicObject.Contains("FBARCODE") && dynamicObject.Contains("FISINVENTORY"))
				{
					string barCode = Convert.ToString(dynamicObject["FBARCODE"]);
					bool isInventory = Convert.ToBoolean(dynamicObject["FISINVENTORY"]);
					if (!isInventory)
					{
						barCodes.Add(barCode);
					}
					else
					{
						stringBuilder.Append(barCode + ",");
					}
				}
				else
				{
					this.ListView.ShowErrMessage(ResManager.LoadKDString("请勾选显示条码与是否已盘数据列！", "948c39fd30114cca", "APP_ISVPAAC2016062210550", new object[0]), "", MessageBoxType.Notice);
					return;
				}
			}
			if (barCodes.Count > 0)
			{
				BarCodeScanServiceHelper.UpdateBarCodeForbidStatus(this.View.Context, barCodes);
				this.View.ShowMessage(ResManager.LoadKDString("条码状态更新成功", "5332d9a4ee824b38", "APP_ISVPAAC2016062210550", new object[0]), MessageBoxType.Notice);
			}
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(stringBuilder))
			{
				string inventoriedCodes = stringBuilder.ToString().TrimEnd(new char[] { ',' });
				this.View.ShowErrMessage(ResManager.LoadKDString("条码【", "24e08865db834876", "APP_ISVPAAC2016062210550", new object[0]) + inventoriedCodes + ResManager.LoadKDString("】为已盘！", "27ee055d2f194c53", "APP_ISVPAAC2016062210550", new object[0]), "", MessageBoxType.Notice);
			}
		}
	}
}

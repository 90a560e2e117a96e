/*
 * A list plug-in that acts on the selected rows of the PC packing execution list before two
 * operations run. CANCELINUSE sets FISINUSE to 0 on the selected T_UN_PCPACKLIST rows, refreshes
 * the list and confirms. CREATEBILL calls PackageCreateBill.CompletePackage once for each selected
 * id and shows all the returned messages together. Both helpers log any exception through
 * UNWLogger and then rethrow it to the caller.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.BusinessFlow;
using System.ComponentModel;
using Kingdee.BOS.Util;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.BD.BarCode.App.Core;
using System.Text;
using System.Data;
using Kingdee.BOS.Core.Enums;
using Kingdee.K3.BD.NewCode.Common.Services.Package;


namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	/// <summary>
	/// PC打包执行清单列表插件
	/// </summary>
	[Description("PC打包执行清单列表插件")]
	public class UN_PCPackList : AbstractListPlugIn
	{
		public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
		{
			base.BeforeDoOperation(e);
			var result = e.Result;
			// The operation code is upper-cased, so the case labels must be written in upper case.
			string operation = e.Operation.FormOperation.Operation.ToUpper();
			switch (operation)
			{
				case "CANCELINUSE":
					UpdateInUseStatus(e.Ids);
					
					// The refresh and the success message only happen if UpdateInUseStatus did not
					// throw.
					this.View.UpdateView();
					this.View.Refresh();
					this.View.ShowMessage(ResManager.LoadKDString("成功清除占用！", "a85b213707704e44", "APP_ISVPAAC2016062210550"));
					break;
				case "CREATEBILL":
					CreateBill(e.Ids);
					
					break;
				
				default:
					break;
			}
		}
		public void UpdateInUseStatus(object[] ids)
		{
			try
			{
				// A null or empty selection throws before any SQL is built.
				if (ids == null || ids.Count() == 0)
				{
					throw new Exception(ResManager.LoadKDString("无选中数据", "d6a2612219924109", "APP_ISVPAAC2016062210550"));
				}
				// Each id is converted to a long before joining. For example, ids "101" and "102"
				// produce "UPDATE T_UN_PCPACKLIST SET FISINUSE=0 WHERE FID IN (101,102);". A
				// non-numeric id throws before the update runs.
				string newIds = string.Join(",", ids.Select(id => Convert.ToInt64(id)));
				string sql = string.Format("UPDATE T_UN_PCPACKLIST SET FISINUSE=0 WHERE FID IN ({0});", newIds);

				DBUtils.Execute(this.Context, sql);
			}
			catch (Exception e)
			{
				UNWLogger.Error(this.Context, "UN_PCPackList UpdateInUseStatus", e.Message, e);
				// The error is logged with the plug-in name and then rethrown, so the caller's
				// message step is skipped.
				throw e;
			}
		}
		public void CreateBill(object[] ids)
		{
			try
			{
				if (ids == null || ids.Count() == 0)
				{
					throw new Exception(ResManager.LoadKDString(ResManager.LoadKDString("无选中数据", "d6a2612219924109", "APP_ISVPAAC2016062210550"), "823fba0dda4347ec", "APP_ISVPAAC2016062210550"));
				}
				StringBuilder sb = new StringBuilder();
				// The foreach casts each selected id to string, so each id must already be a
				// string value.
				foreach (string id in ids)
				{
					long fID = Convert.ToInt64(id);
					PackageCreateBill packageCreateBill = new PackageCreateBill();
					// A new PackageCreateBill is used for each id. If one throws, the packages
					// completed earlier keep their effects, but none of the collected messages are
					// shown.
					string msg=packageCreateBill.CompletePackage(this.Context,fID);
					// Messages are joined with no separator, so any spacing must come from
					// CompletePackage's own text.
					sb.Append(msg);
				}
				this.View.ShowMessage(sb.ToString());
			}
			catch (Exception e)
			{
				UNWLogger.Error(this.Context, "UN_PCPackList CreateBill", e.Message, e);
				throw e;
			}
		}
	}
}

/*
 * Runs the same overlap check as the stock group mapping, here for a material group to user
 * mapping that reads rows from MaterialGroupUserEntry. Before saving, each listed material group's
 * FFULLPARENTID path is loaded from T_BD_MATERIALGROUPLEVEL through MaterialGroupDy and split into
 * ids. The FNUMBER of each group whose path contains at least two of the listed ids is collected.
 * A non-empty collection shows one combined error and cancels the save.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	/// <summary>
	/// 物料分组-用户对应关系表单插件
	/// </summary>
	[Description("物料分组-用户对应关系表单插件")]
	public class UN_MaterialGroupUserEdit : AbstractBillPlugIn
	{
		public override void BeforeSave(BeforeSaveEventArgs e)
		{
			base.BeforeSave(e);

			var billModel = this.Model.DataObject;
			var entity = billModel["MaterialGroupUserEntry"] as DynamicObjectCollection;
			var FMaterialGroupList = new List<string>();
			foreach (var entityCol in entity)
			{
				// Rows with an empty group give an empty id; it matches no level row and is
				// skipped below.
				var FMaterialGroup = Convert.ToString(entityCol["MaterialGroup_Id"]);
				FMaterialGroupList.Add(FMaterialGroup);
			}

			string ErrorNumber = string.Empty;
			foreach (var FMaterialGroup in FMaterialGroupList)
			{
				var HierarchyNumberList = new List<string>();
				var HierarchyObj = MaterialGroupDy(this.View.Context, FMaterialGroup);
				// Groups missing from the level table add nothing to the error text.
				if (HierarchyObj == null)
				{
					continue;
				}
				// Trimming the leading dot keeps an empty string out of the split result; for
				// example ".5.8.12" gives ["5","8","12"].
				var toStr = HierarchyObj["FFULLPARENTID"].ToString().TrimStart('.');
				HierarchyNumberList.AddRange(toStr.Split('.').ToList());

				var ToStrCount = HierarchyNumberList.Count();

				// Distinct ids from the mapping are removed from the path, each once, so the
				// shrink counts the distinct listed ids present in the path.
				var intersect = FMaterialGroupList.Intersect(HierarchyNumberList).ToArray();
				foreach (var item in intersect)
				{
					HierarchyNumberList.Remove(item);
				}
				// With path ["5","8","12"] and listed {"8","12"}, 1 entry remains, and 1 < 2 flags
				// the group; with only "12" listed, 2 < 2 does not.
				if (HierarchyNumberList.Count < ToStrCount - 1)
				{
					ErrorNumber += Convert.ToString(HierarchyObj["FNUMBER"]) + ",";
				}
			}
			if (!ErrorNumber.IsNullOrEmptyOrWhiteSpace())
			{
				// The trailing comma is dropped so the message shows a plain list of numbers.
				ErrorNumber = ErrorNumber.TrimEnd(',');
				this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("对应关系中已存在物料分组{0}的上级分组,设置重叠", "005d20cbbacc4b80", "APP_ISVPAAC2016062210550"), ErrorNumber));
				e.Cancel = true;
			}
		}
		public DynamicObject MaterialGroupDy(Context ctx, string mateialGroupId)
		{
			// The group id is passed as a string parameter; a missing row yields null.
			string sql = "SELECT FID,FNUMBER,FFULLPARENTID,FLEVEL FROM T_BD_MATERIALGROUPLEVEL WHERE FID =@FId;";
			SqlParam[] param = new SqlParam[1] { new SqlParam("@FId", KDDbType.String, mateialGroupId) };
			var dy = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, System.Data.CommandType.Text, param).FirstOrDefault();
			return dy;
		}
	}
}

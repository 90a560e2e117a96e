/*
 * Assigns pick strategies to materials in bulk when the add toolbar button is clicked. The
 * strategy rows on the form are collected and deduplicated by strategy. The target materials are
 * then resolved according to the distribution mode: every material of the organization, the
 * materials in the chosen groups and their subgroups, or materials listed directly. WritePickPlot
 * first deletes any existing strategy rows for those materials and then inserts one row per
 * material and strategy pair. Afterwards the form either hands a result back to its parent and
 * closes, or shows a message and stays open.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.BOS.App;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	[HotUpdate]
	[Description("物料拣货策略设置-普通动态表单")]
	public class PickListPlot : AbstractDynamicFormPlugIn
	{
		#region 声明变量
		/// <summary>
		/// Read again from the form's open parameters on every add click; it decides whether the
		/// form returns a result to its parent or only shows a message.
		/// </summary>
		private string _src_rowId = "";
		#endregion

		#region 按钮点击事件
		/// <summary>
		/// 按钮点击
		/// </summary>
		/// <param name="e"></param>
		public override void ButtonClick(ButtonClickEventArgs e)
		{
		}
		#endregion

		#region 窗口插件

		public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
		{
			string Key = e.BarItemKey.ToUpperInvariant();
			switch (Key)
			{
				case "TBBUTTONADD":
					StringBuilder StrValue = new StringBuilder();
					// Mode 1 targets every material of the organization, mode 2 targets the
					// materials in the chosen groups and their subgroups, and mode 3 targets the
					// materials listed in the grid.
					string Mode = Model.GetValue("FDistributionMode").ToString();
					string Orgid = Convert.ToString(Model.DataObject["FOrgId_Id"]);
					UNWLogger.Info(Context, "OrgId：", Orgid);
					List<Plot> PlotList = GetPlot();
					UNWLogger.Info(Context, "PlotList：", PlotList.Count().ToString());
					_src_rowId = Convert.ToString(View.OpenParameter.GetCustomParameter("_src_rowId"));
					if (PlotList.Count() > 0)
					{
						UNWLogger.Info(Context, "DistributionMode：", Mode);
						// Mode 1 needs a real organization, because the query filters materials by
						// it.
						if (Mode == "1" && Orgid != "" && Orgid != "0")
						{
							List<string> MaterialList = GetMaterialList(Context, Orgid);
							if (MaterialList.Count() > 0)
							{
								WritePickPlot(Context, PlotList, MaterialList);
							}
						}
						if (Mode == "2")
						{
							List<string> GroupList = GetMode(Mode);
							if (GroupList.Count() > 0)
							{
								// Expands the chosen groups to include their descendants before
								// materials are looked up by group.
								List<string> GetGroup = GetGroupList(Context, GroupList);
								List<string> MaterialList = GetMaterialList(Context, GetGroup, Orgid);
								if (MaterialList.Count() > 0)
								{
									WritePickPlot(Context, PlotList, MaterialList);
								}
							}
						}
						if (Mode == "3")
						{
							List<string> MaterialList = GetMode(Mode);
							if (MaterialList.Count() > 0)
							{
								WritePickPlot(Context, PlotList, MaterialList);
							}
						}
						// When the parent passed this fixed marker, the form hands "success" back
						// and closes instead of showing a message.
						if (_src_rowId == "xiaoxiaoxiao")
						{
							View.ReturnToParentWindow(new FormResult(ResManager.LoadKDString("成功", "f7a0249b4d0f4b2e", "APP_ISVPAAC2016062210550", new object[0])));
							View.Close(); return;
						}
						else
						{
							View.ShowMessage(ResManager.LoadKDString("更新成功，可在条码物料中查看。", "0477b6ce9bef4800", "APP_ISVPAAC2016062210550", new object[0]));
							return;
						}
					}
					else
					{
						// With no strategy rows entered, nothing can be written, so the click
						// aborts with an error.
						throw new Exception(ResManager.LoadKDString("请选择分配策略。", "72e3280e0fa0408d", "APP_ISVPAAC2016062210550", new object[0]));
					}
				// Closing falls through to return an empty result to the parent; the add branch
				// never reaches that code because it always returns or throws.
				case "TBTUICHU":
					break;
				// Any other toolbar item leaves the form open.
				default:
					return;
			}
			View.ReturnToParentWindow(new FormResult(null));
			View.Close();
			return;
		}

		#region 获取物料组表N层结构
		public List<string> GetGroupList(Context context, List<string> GroupList)
		{
			List<string> GroupMaterial = new List<string>();
			StringBuilder str = new StringBuilder();
			int i = 0;
			// Each group id adds one SELECT that finds the group itself, its direct children and
			// any group whose dotted full parent path contains the id. UNION merges these and
			// drops repeated rows. Callers only pass a non-empty list, because an empty one would
			// produce empty SQL.
			GroupList.ForEach(X =>
			{
				if (i == 0)
				{
					// Appending '.' to the path lets the last id in the path match '%.X.%' too.
					// For example, a path ".5.12" becomes ".5.12.", which matches id 12.
					str.Append("/*dialect*/select FID,FPARENTID,FFULLPARENTID+'.' FULLPARENTID from T_BD_MATERIALGROUP where  FID in (" + X + ") or FPARENTID in (" + X + ") or FFULLPARENTID + '.' like('%." + X + ".%')");
				}
				else
				{
					str.Append(" union select FID,FPARENTID,FFULLPARENTID+'.' FULLPARENTID from T_BD_MATERIALGROUP where  FID in (" + X + ") or FPARENTID in (" + X + ") or FFULLPARENTID + '.' like('%." + X + ".%')");
				}
				i++;
			});
			UNWLogger.Info(Context, "GetGroupList str：", str.ToString());
			var objidlist = DBUtils.ExecuteDynamicObject(Context, str.ToString());
			if (objidlist.Count() > 0)
			{
				GroupMaterial = objidlist.Select(u => Convert.ToString(u["FID"])).ToList();
			}
			return GroupMaterial;
		}
		#endregion

		#region 写入物料分配策略。
		/// <summary>
		/// 写入物料分配策略。
		/// </summary>
		/// <param name="context">当前上下文</param>
		/// <param name="Plot">当前策略组及排序</param>
		/// <param name="MaterialIdList">当前物料ID</param>
		public void WritePickPlot(Context context, List<Plot> Plot, List<string> MaterialIdList)
		{
			// Ordering by seq makes the inserted FSEQ values follow the grid order.
			Plot = Plot.OrderBy(u => u.seq).ToList();
			#region 预先删除已存在的物料
			StringBuilder delparam = new StringBuilder();
			StringBuilder delsql = new StringBuilder();
			int j = 0;
			MaterialIdList.ForEach(X =>
			{
				delparam.Append(X + ",");
				// Ids are flushed once j reaches a multiple of 1000, after that id has been
				// appended. With 2500 ids, the first delete holds 1001 ids, the second 1000, and
				// the tail below handles the remaining 499.
				if (j > 0 && (j % 1000) == 0)
				{
					delsql.Append("delete from T_UN_MATERIAL_E where FMATERIALID in (" + delparam.ToString().Substring(0, delparam.ToString().Length - 1) + ")");
					delparam = new StringBuilder();
				}
				j++;
			});
			if (delparam.ToString().Length > 0)
			{
				delsql.Append("delete from T_UN_MATERIAL_E where FMATERIALID in (" + delparam.ToString().Substring(0, delparam.ToString().Length - 1) + ")");
				delparam = new StringBuilder();
			}
			DBUtils.Execute(context, delsql.ToString());
			#endregion
			#region 批量插入
			//插入行数目
			int rowcount = Plot.Count * MaterialIdList.Count;
			IDBService DBService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
			// One sequence id is reserved for every row to be inserted. For example, 2 materials
			// times 3 strategies gives 6 ids, used in material-major order, so the first material
			// gets idlist[0..2].
			List<long> idlist = DBService.GetSequenceInt64(context, "T_UN_MATERIAL_E", rowcount).ToList();
			StringBuilder insertsql = new StringBuilder();
			int i = 0;
			MaterialIdList.ForEach(X =>
			{
				Plot.ForEach(P =>
				{
					insertsql.Append("insert into T_UN_MATERIAL_E(FMATERIALID,FEntryID,FSEQ,FPICKPLOT)values(" + X + "," + idlist[i] + "," + P.seq + "," + P.PlotId + ");");
					i++;
				});
			});
			UNWLogger.Info(base.Context, "WritePickPlot str：", insertsql.ToString());
			if (insertsql.ToString() != "")
			{
				DBUtils.Execute(context, insertsql.ToString());
			}
			#endregion
		}
		#endregion

		#region 通过物料组获取物料
		/// <summary>
		/// 通过物料组获取物料
		/// </summary>
		/// <param name="Context"></param>
		/// <param name="GroupList"></param>
		/// <param name="Orgid"></param>
		/// <returns></returns>
		public List<string> GetMaterialList(Context Context, List<string> GroupList, string Orgid)
		{
			List<string> ret = new List<string>();
			string str = ListToString(GroupList);
			// Group ids are embedded as quoted literals through ListToString, while the
			// organization is bound as a parameter.
			string sql = " select FMATERIALID,FUSEORGID,FMATERIALGROUP from V_BARCODE_MATERIAL where FUSEORGID=@Orgid and FMATERIALGROUP IN (" + str + ") ; ";
			List<Kingdee.BOS.SqlParam> pars = new List<Kingdee.BOS.SqlParam>();
			pars.Add(new Kingdee.BOS.SqlParam("@Orgid", KDDbType.String, Orgid));
			var objectcoll = Kingdee.BOS.App.Data.DBUtils.ExecuteDynamicObject(Context, sql, null, null, CommandType.Text, pars.ToArray());
			UNWLogger.Info(base.Context, "GetMaterialList str：", sql.ToString());
			if (objectcoll.Count() > 0)
			{
				ret = objectcoll.Select(u => Convert.ToString(u["FMATERIALID"])).ToList();
			}
			return ret;
		}
		#endregion
		//通过组织获取物料ID
		public List<string> GetMaterialList(Context Context, string Orgid)
		{
			List<string> ret = new List<string>();
			// DISTINCT keeps each material once even if the view returns it several times for the
			// organization.
			string sql = " select distinct FMATERIALID,FUSEORGID from V_BARCODE_MATERIAL where FUSEORGID=@Orgid ; ";
			List<Kingdee.BOS.SqlParam> pars = new List<Kingdee.BOS.SqlParam>();
			pars.Add(new Kingdee.BOS.SqlParam("@Orgid",KDDbType.String, Orgid));
			var objectcoll = Kingdee.BOS.App.Data.DBUtils.ExecuteDynamicObject(base.Context, sql, null,null, CommandType.Text, pars.ToArray());
			if (objectcoll.Count() > 0)
			{
				ret = objectcoll.Select(u => Convert.ToString(u["FMATERIALID"])).ToList();
			}
			return ret;
		}
		//召集物料组，用内容隔开拼接成字符串。
		public string ListToString(List<string> strList)
		{
			StringBuilder barcodestr = new StringBuilder();
			int i = 0;
			strList.ForEach(X =>
			{
				// Doubling single quotes keeps a value inside its literal. A null value becomes an
				// empty literal ''.
				string value = X == null ? X : X.Replace("'", "''");
				if (i == 0)
				{
					barcodestr.Append("'" + value + "'");
				}
				else
				{
					barcodestr.Append(",'" + value + "'");
				}
				i++;
			});
			if (strList.Count() <= 0)
			{
				// An empty list would leave "IN ()", which is invalid SQL. This fixed literal
				// keeps the list non-empty.
				barcodestr.Append("'0X0V0C0B0N0M0E0R0T0U0Y0E0W0J'");
			}
			return barcodestr.ToString();
		}
		#region 获取分配策略
		public List<Plot> GetPlot()
		{
			DynamicObjectCollection dycoll = (DynamicObjectCollection)Model.DataObject["Entity1"];
			List<Plot> PlotList = new List<Plot>();
			// Rows with no strategy are skipped. A strategy that appears on several rows keeps the
			// Seq of its first row; for example, rows (1,10), (2,10), (3,20) give (1,10) and
			// (3,20).
			foreach (DynamicObject u in dycoll)
			{
				var PickPlot = u["FPickPlot"] as DynamicObject;
				if (PickPlot != null && Convert.ToString(PickPlot["Id"]) != "")
				{
					int plotid = Convert.ToInt32(PickPlot["Id"]);
					if (PlotList.Where(p => p.PlotId == plotid).Count() <= 0)
					{
						Plot plot = new Plot();
						plot.seq = Convert.ToInt32(u["Seq"]);
						plot.PlotId = Convert.ToInt32(PickPlot["Id"]);
						PlotList.Add(plot);
					}
				}
			}
			return PlotList;
		}
		/// <summary>
		/// One strategy to write: seq becomes FSEQ and PlotId becomes FPICKPLOT in T_UN_MATERIAL_E.
		/// </summary>
		public class Plot
		{
			public int seq { get; set; }
			public int PlotId { get; set; }
		}
		/// <summary>
		/// Type "2" reads group ids from the grid and type "3" reads material ids, skipping blank
		/// and "0" values. Any other type returns an empty list.
		/// </summary>
		public List<string> GetMode(string type)
		{
			List<string> MaterialIdList = new List<string>();
			DynamicObjectCollection dycoll = (DynamicObjectCollection)Model.DataObject["Entity"];
			if (type == "2")
			{
				MaterialIdList = dycoll.Where(u => Convert.ToString(u["MaterialGroup_Id"]) != "" && Convert.ToString(u["MaterialGroup_Id"]) != "0").Select(u => Convert.ToString(u["MaterialGroup_Id"])).ToList();
			}
			if (type == "3")
			{
				MaterialIdList = dycoll.Where(u => Convert.ToString(u["FMaterialID_Id"]) != "" && Convert.ToString(u["FMaterialID_Id"]) != "0").Select(u => Convert.ToString(u["FMaterialID_Id"])).ToList();
			}
			return MaterialIdList;
		}
		#endregion
		#endregion
	}

}

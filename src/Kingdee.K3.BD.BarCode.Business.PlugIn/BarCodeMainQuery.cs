/*
 * A list plug-in for the QUERYBARCODEMAIN toolbar item that collects bill numbers and opens the
 * BD_BarCodeMainFile list filtered to them. BarItemClick gathers the numbers from the selected
 * list rows and from the model's FBillNo value, then quotes and joins them. GetBarCodeMain turns
 * that joined string into an IN filter and opens the list under this page. If no number is
 * collected, a notice is shown and no list opens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.CommonFilter;
 
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("根据单号查询条码主档列表插件")]
    public class BarCodeMainQuery : AbstractListPlugIn
    {
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Keys are compared in upper case, so the toolbar key's casing does not matter; every
            // other key falls through to the empty default.
            switch (e.BarItemKey.ToUpper())
            {
                case "QUERYBARCODEMAIN":
                    List<string> rows = new List<string>();
                    if (this.ListView != null)
                    {
                        // Each selected row adds its BillNo; nothing removes duplicates, so a
                        // number can appear twice in the IN list without changing the result.
                        ListSelectedRowCollection lists = this.ListView.SelectedRowsInfo;
                        foreach (var item in lists)
                        {
                            rows.Add(item.BillNo);
                        }
                    }
                    // A non-null FBillNo on the model is added after the selected rows.
                    var code = this.View.Model.GetValue("FBillNo");
                    if (code != null)
                    {
                        rows.Add(code.ToString());
                    }
                    if (rows.Count > 0)
                    {
                        // Each number is wrapped in single quotes with embedded quotes doubled and
                        // null treated as empty, e.g. A'1 and B2 become 'A''1','B2'.
                        this.GetBarCodeMain(string.Join(",", rows.Select(s => "'" + (s ?? string.Empty).Replace("'", "''") + "'")));
                    }
                    else
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要查询的单据", "715a78c97a154e15", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
                    }
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// 显示条码主档列表
        /// </summary>
        /// <param name="FBILLCODE"></param>
        private void GetBarCodeMain(string FBILLCODE)
        {
            ListShowParameter param = new ListShowParameter();
            ListRegularFilterParameter fparam = new ListRegularFilterParameter();
            // The argument must already be a quoted, comma-separated list, because it is placed
            // directly inside the IN parentheses.
            fparam.Filter = string.Format("FBILLCODE IN ({0})", FBILLCODE);
            param.ListFilterParameter = fparam;
            param.IsLookUp = false;
            param.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.BaseList);
            param.IsShowUsed = false;
            param.IsShowApproved = false;
            // Setting ParentPageId ties the opened list to this view as its parent.
            param.ParentPageId = this.View.PageId;
            param.MultiSelect = true;
            param.FormId = "BD_BarCodeMainFile";
            this.View.ShowForm(param);
        }


    }
}

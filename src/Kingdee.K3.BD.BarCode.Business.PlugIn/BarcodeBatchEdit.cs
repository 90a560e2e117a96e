/*
 * Dialog plug-in that collects a warehouse and a warehouse location and returns them to the window
 * that opened it. OnInitialize stores the opener's ids parameter, or an empty string when it is
 * absent. Clicking OK packs both selected ids together with that string into a JSON object and
 * returns it to the parent, sending 0 for any field left blank.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Newtonsoft.Json.Linq;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    #region 批量修改仓库仓位插件
    /// <summary>
    /// 批量修改仓库仓位插件
    /// </summary>
    [Description("批量修改仓库仓位字段插件")]
    public class BarcodeBatchEdit : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Holds the opener's ids unchanged so they travel back with the result.
        /// </summary>
        private string ids = "";
        public override void OnInitialize(InitializeEventArgs e)
        {
            ids = e.Paramter.GetCustomParameter("ids") == null ? "" : e.Paramter.GetCustomParameter("ids").ToString();
        }
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            // The key is upper-cased so the OK button matches whatever its casing in metadata.
            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNOK":
                    BillToParent();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 设置收集控件值并回传
        /// </summary>
        private void BillToParent()
        {
            long sid =0;
            long sloid = 0;
            var sobj = this.View.Model.GetValue("FStock");
            if (sobj != null)
            {
                DynamicObject sobjs = sobj as DynamicObject;
               // A chosen warehouse is a DynamicObject whose Id becomes the numeric key, so a
               // warehouse with Id 100 is sent as FSTOCKID 100.
               sid = Convert.ToInt64(sobjs["Id"]);
            }
            var objel = this.View.Model.GetValue("FStockLocId");
            if (objel != null)
            {
                DynamicObject sobjs = objel as DynamicObject;
                sloid = Convert.ToInt64(sobjs["Id"]);
            }
            JObject obj = new JObject();
            // These key names must match what the parent reads from the returned object.
            obj.Add(new JProperty("FSTOCKID", sid));
            obj.Add(new JProperty("FSTOCKLODID", sloid));
            obj.Add(new JProperty("Ids", ids));
            this.View.ReturnToParentWindow(obj);
        }


    }
    #endregion
}

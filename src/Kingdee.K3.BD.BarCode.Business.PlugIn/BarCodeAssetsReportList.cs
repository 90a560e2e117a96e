/*
 * List plug-in for the asset report form that hooks the moment after list data loads, runs the
 * base handling, then reads the current page's row count.
 */
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Newtonsoft.Json.Linq;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    #region 条码资产报备单列表插件


    [Description("资产报备单列表插件")]
    public class BarCodeAssetsReportList : AbstractListPlugIn
    {
		public override void AfterGetData()
		{
            base.AfterGetData();
            int count = this.ListView.CurrentPageRowsInfo.Count;
		}
	}
    #endregion
}

/*
 * Keeps at most one PDA pack configuration record by blocking the save of a new one when any
 * record of this form already exists.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// PDA装箱配置
    /// </summary>
    [Description("PDA装箱配置")]
    public class PDAPackSetEdit : AbstractBillPlugIn
    {

        /// <summary>
        /// 保存前进行校验，数据库中只有单笔数据，不允许新增
        /// </summary> 
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);
            // Only a form opened in add-new status is checked, so saving an existing record passes
            // through. Setting e.Cancel stops the save after the error is shown.
            if (this.View.OpenParameter.Status == Kingdee.BOS.Core.Metadata.OperationStatus.ADDNEW)
            {
                var barCodeInf = BusinessDataServiceHelper.Load(this.Context, this.View.BusinessInfo);
                if (barCodeInf != null && barCodeInf.Count() > 0)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("仅允许存在一个【PDA装箱配置】", "46fa28339d844479", "APP_ISVPAAC2016062210550"));
                    e.Cancel = true;
                }
            }
        }
    }
}

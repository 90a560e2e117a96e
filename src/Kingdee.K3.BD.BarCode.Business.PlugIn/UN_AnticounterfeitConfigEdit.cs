/*
 * Bill plugin for the anti-counterfeit configuration form that keeps it to one record. After data
 * binding it writes an advisory note into FNotes. Before a new record is saved, it loads the
 * existing records of this form and cancels the save with an error if any are found.
 */
using Kingdee.BOS.Core.DynamicForm.Operation;
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.SqlBuilder;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public class UN_AnticounterfeitConfigEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 数据绑定完成后事件
        /// 注：此事件中可以设置默认值，界面加载完成，数据已绑定完毕。此时修改界面值，界面显示即时刷新
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            // The note is written on every bind, replacing whatever FNotes held.
            Model.SetValue("FNotes", ResManager.LoadKDString("为确保终端消费者通过防伪查询时能够查询到生产商及产地信息，建议在此维护正确的生产商、产地。", "3deda7eaa8c84c5a", "APP_ISVPAAC2016062210550"));

            base.AfterBindData(e);
        }

        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                // A null filter loads every record of the form. Only the ADDNEW status is checked,
                // so edits to the existing record save normally.
                DynamicObject[] objArr = BusinessDataServiceHelper.Load(this.Context, this.View.BusinessInfo, null, null);
                if (objArr != null && objArr.Count() > 0)
                {
                    View.ShowErrMessage(ResManager.LoadKDString("已存在配置信息，不允许新增！", "323789bcd446412e", "APP_ISVPAAC2016062210550"));
                    e.Cancel = true;
                }
            }
        }
    }
}

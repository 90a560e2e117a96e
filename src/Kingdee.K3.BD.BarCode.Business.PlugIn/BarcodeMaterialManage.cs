/*
 * A list plug-in whose two toolbar items each open a batch-setting bill form in add-new mode.
 * TBSETRULE opens BatchSetBarAnalyzRule and TBBATCHSETPICKPLOT opens MaterialPicksSet. Both forms
 * get a fresh GUID as LayoutId, this page as parent, and the same custom parameter. A close
 * callback shows a success notice only when the child form returns non-null data. Any other key
 * does nothing.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.Util;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.BarCode.App.Core.Utils;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
 
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码物料管理-列表插件")]
    [HotUpdate]
    public class BarcodeMaterialManage : AbstractListPlugIn
    {
        public override void BarItemClick(BarItemClickEventArgs e)
        {

            base.BarItemClick(e);
            string barKey = e.BarItemKey.ToUpper();
            BillShowParameter showParam = null;
            string layoutId = "";
            switch(barKey)
            {
                case "TBSETRULE":
                    // A new GUID is generated on every click, so each opening gets its own layout
                    // id.
                    Guid layoutIgId = Guid.NewGuid();
                    layoutId = layoutIgId.ToString();
                    showParam = new BillShowParameter();

                    showParam.FormId = "BatchSetBarAnalyzRule";
                    showParam.LayoutId = layoutId;

                    showParam.ParentId = this.View.PageId;// 父窗口的pageid
                    showParam.Status = OperationStatus.ADDNEW;
                   
                    // The same key and constant value are passed to both child forms.
                    showParam.CustomParams.Add("_src_rowId", "xiaoxiaoxiao");
                    // The callback runs when the child form closes.
                    this.View.ShowForm(showParam, (p) =>
                    {
                        // A null ReturnData shows nothing, so the notice appears only when the
                        // child sends data back.
                        if(p.ReturnData != null)
                        {
                            this.View.ShowMessage(ResManager.LoadKDString(ResManager.LoadKDString("更新成功，可在条码物料中查看。", "0477b6ce9bef4800", "APP_ISVPAAC2016062210550"), "0477b6ce9bef4800", "APP_ISVPAAC2016062210550"), MessageBoxType.Notice);
                        }
                    });

                    break;
                case "TBBATCHSETPICKPLOT":
                    // This branch builds the same kind of parameters as TBSETRULE, differing only
                    // in FormId.
                    layoutId = Guid.NewGuid().ToString();
                    showParam = new BillShowParameter();

                    showParam.FormId = "MaterialPicksSet";
                    showParam.LayoutId = layoutId;

                    showParam.ParentId = this.View.PageId;// 父窗口的pageid
                    showParam.Status = OperationStatus.ADDNEW;

                    showParam.CustomParams.Add("_src_rowId", "xiaoxiaoxiao");
                    this.View.ShowForm(showParam, (p) =>
                    {
                        if (p.ReturnData != null)
                        {
                            // This branch shows the same success text as the TBSETRULE branch.
                            this.View.ShowMessage(ResManager.LoadKDString("更新成功，可在条码物料中查看。", "0477b6ce9bef4800", "APP_ISVPAAC2016062210550"), MessageBoxType.Notice);
                        }
                    });
                    break;
                default:
                    break;
            }

        }


    }
}

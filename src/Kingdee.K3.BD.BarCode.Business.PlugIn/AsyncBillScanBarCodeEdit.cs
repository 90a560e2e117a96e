/*
 * Disables editing of the barcode field on an already saved asynchronous scan barcode record. It
 * does so once the stored record shows it was committed or has a package barcode. New records,
 * whose Id is 0, stay editable.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Linq;


namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [System.ComponentModel.Description("异步盘点条码明细表单插件")]
    public class AsyncBillScanBarCodeEdit : AbstractDynamicFormPlugIn
    {

        /// <summary>
        /// 绑定数据后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);

            DynamicObject dynamicObject = this.View.Model.DataObject;
            var id = Convert.ToInt64(dynamicObject["Id"]);
            if (id != 0)
            {
                // Reloads the saved record from the database by its Id rather than reading the
                // bound model, so the check uses stored CommitStatus and PackageBarCode values. If
                // no row is found, nothing is disabled.
                var data = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(this.Context, new object[] { id }, this.View.BillBusinessInfo.GetDynamicObjectType()).FirstOrDefault();
                if (data != null)
                {
                    string packageBarCode = Convert.ToString(data["PackageBarCode"]);
                    decimal commitstatus = Convert.ToDecimal(data["CommitStatus"]);
                    if (commitstatus == 1 || !ObjectUtils.IsNullOrEmptyOrWhiteSpace(packageBarCode))
                    {
                        this.View.GetControl("FBarCode").Enabled = false;
                    }


                }
            }

        }

    }
}

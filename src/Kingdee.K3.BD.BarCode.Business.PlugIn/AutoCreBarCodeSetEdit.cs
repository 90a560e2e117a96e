/*
 * Configures the automatic barcode creation setting form. Its three barcode template combo boxes
 * are filled with the valid note templates of the BD_BarCodeMainFile form, both at initialization
 * and at load. Before a save, it checks the rules in a fixed order. The first-layer rule must be
 * set, and it must contain the quantity, bill number and bill type barcode attributes. Each of
 * those attributes is checked by a database query against the rule's entries. The second- and
 * third-layer rules must differ when both are set. Any failing check shows an error and cancels
 * the save.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    ///<summary>
    ///自动生成条码基础设置表单插件
    ///</summary>
    [Description("自动生成条码基础设置表单插件")]
    public class AutoCreBarCodeSetEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Fills all three template combos as the form initializes. OnLoad repeats the same three
        /// calls, so the lists are populated again once the form has loaded.
        /// </summary>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            //设置条码模板
            SetBarCodeTemplate("BD_BarCodeMainFile", "FBarCodeModel1st");
            SetBarCodeTemplate("BD_BarCodeMainFile", "FBarCodeModel2nd");
            SetBarCodeTemplate("BD_BarCodeMainFile", "FBarCodeModel3rd");
        }

        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            //设置条码模板
            SetBarCodeTemplate("BD_BarCodeMainFile", "FBarCodeModel1st");
            SetBarCodeTemplate("BD_BarCodeMainFile", "FBarCodeModel2nd");
            SetBarCodeTemplate("BD_BarCodeMainFile", "FBarCodeModel3rd");
        }

        /// <summary>
        /// The checks run in sequence and stop at the first failure. Each one shows its message,
        /// sets Cancel and returns, so the user sees one error per save attempt.
        /// </summary>
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);
            DynamicObject fBarCodeRule1st = this.View.Model.GetValue("FBarCodeRule1st") as DynamicObject;
            if (fBarCodeRule1st == null)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("一层条码规则不允许为空！", "33166a2fb5834f1e", "APP_ISVPAAC2016062210550"));
                e.Cancel = true;
                return;
            }

            //都只支持以数量进行拆分，所以要求条码规则必须包含条码属性【数量】,[单据编号】
            long ruleId1st = Convert.ToInt64(fBarCodeRule1st["Id"]);
            if (!this.ContainBarCodeItem(ruleId1st, "FQty"))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("一层条码规则必须包含条码属性【数量】!", "ee2cb6946d4b4cd0", "APP_ISVPAAC2016062210550"));
                e.Cancel = true;
                return;
            }
            if (!this.ContainBarCodeItem(ruleId1st, "FBillCode"))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("一层条码规则必须包含条码属性【单据编号】!", "4bab719e8d374036", "APP_ISVPAAC2016062210550"));
                e.Cancel = true;
                return;
            }
            if (!this.ContainBarCodeItem(ruleId1st, "FBillType"))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("一层条码规则必须包含条码属性【单据类型】!", "fffd86997efe46f8", "APP_ISVPAAC2016062210550"));
                e.Cancel = true;
                return;
            }

            //第2层条码规则不允许跟第3层条码规则一致
            long ruleId2nd = Convert.ToInt64(this.View.Model.GetValue("FBarCodeRule2nd_Id"));
            long ruleId3rd = Convert.ToInt64(this.View.Model.GetValue("FBarCodeRule3rd_Id"));
            if (ruleId2nd != 0 && ruleId3rd != 0 && ruleId2nd == ruleId3rd)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("二层、三层的条码规则不允许一致!", "989a8ccdd34940d5", "APP_ISVPAAC2016062210550"));
                e.Cancel = true;
            }
        }

        /// <summary>
        /// 设置条码模板
        /// </summary>
        /// <param name="formId"></param>
        private void SetBarCodeTemplate(string formId, string fieldKey)
        {
            // Replaces the combo items of the named field with whatever templates the service
            // returns for the given form id.
            var templates = BarCodeCommonServiceHelper.GetValidNoteTemplatesByBillId(this.View.Context, formId);
            var control = this.View.GetControl<ComboFieldEditor>(fieldKey);
            control.SetComboItems(templates);
        }

        /// <summary>
        /// 检查条码规则中是否包含条码属性
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="barcodeItemKey"></param>
        /// <returns></returns>
        private bool ContainBarCodeItem(long ruleId, string barcodeItemKey)
        {
            // The query accepts the attribute key as passed or in upper case, for example 'FQty'
            // or 'FQTY', and reads at most one row. The method then returns true only when that
            // row's key is non-blank and equals the requested key ignoring case. Otherwise it
            // returns false.
            bool rtnVal = false;
            string sql = $@"SELECT TOP 1 T2.FBARCODEFIELDKEY FROM T_BD_BARCODERULEENTRY T1
	                                        INNER JOIN T_BD_BARCODEITEM T2 ON T1.FBARCODEPROPERTYID=T2.FID
                                        WHERE T1.FID={ruleId}  AND T2.FBARCODEFIELDKEY IN ('{barcodeItemKey}', '{barcodeItemKey.ToUpper()}') ";

            DynamicObject barcodeItem = DBUtils.ExecuteDynamicObject(this.Context, sql).FirstOrDefault();
            if (barcodeItem != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(barcodeItem["FBARCODEFIELDKEY"])
                && StringUtils.EqualsIgnoreCase(Convert.ToString(barcodeItem["FBARCODEFIELDKEY"]), barcodeItemKey))
            {
                rtnVal = true;
            }
            return rtnVal;
        }
    }
}

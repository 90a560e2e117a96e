/*
 * A bill plug-in for function parse rules with two behaviours. The tbTest toolbar button opens a
 * modal test form and hands it the bill's current data. Editing any prefix, intercept or suffix
 * length in the QR-code or field parse entry rebuilds that row's processing-function expression
 * from the three lengths.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 函数解析规则表单插件
    /// </summary>
    [Kingdee.BOS.Util.HotUpdate]
    [Description("函数解析规则表单插件")]
    public class FunctionParseRuleEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 处理页面上按钮点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Keys are upper-cased, so the match does not depend on the case used in the toolbar
            // metadata.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBTEST":
                    this.RuleTest();
                    break;
            }
        }

        /// <summary>
        /// 处理动态表单数据变更事件
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            var key = e.Field.Key.ToUpperInvariant();
            switch (key)
            {
                case "FQRCODEPREFIXLENGTH":
                case "FINTERCEPTLENGTH":
                case "FQRCODESUFFIXLENGTH":
                    // All three length fields of an entry share one handler, which always reads
                    // the entry's current row.
                    this.SetProcessFunction("FQrcodeParseRuleEntity", "FQrcodePrefixLength", "FInterceptLength",
                        "FQrcodeSuffixLength", "FQrcodeProcessFunction");
                    break;
                case "FFIELDPREFIXLENGTH":
                case "FFIELDINTERCEPTLENGTH":
                case "FFIELDSUFFIXLENGTH":
                    this.SetProcessFunction("FFieldParseRuleEntity", "FFieldPrefixLength", "FFieldInterceptLength",
                        "FFieldSuffixLength", "FFieldProcessFunction");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 校验规则
        /// </summary>
        private void RuleTest()
        {
            // Empty entry rows are removed before the data object is passed on, so the test form
            // only sees filled rows.
            this.Model.ClearNoDataRow();
            //生成动态表单参数对象
            var showParameter = new DynamicFormShowParameter();
            //指定入口动态表单标识
            showParameter.FormId = "UNW_FunctionParseRuleTest";
            //指定打开界面方式，平铺方式：必须指定父窗体标识
            showParameter.ParentPageId = this.View.PageId;
            showParameter.PageId = Guid.NewGuid().ToString();
            showParameter.Resizable = false;
            showParameter.OpenStyle.ShowType = ShowType.Modal;
            // The test form receives the current model data object, including unsaved edits.
            showParameter.CustomComplexParams.Add("DataObj", this.Model.DataObject);
            //显示动态表单
            this.View.ShowForm(showParameter);
        }

        /// <summary>
        /// 设置截取后的处理函数
        /// </summary>
        /// <param name="EntryKey">分录Key</param>
        /// <param name="PrefixLengthKey">分录-前缀截取长度的Key</param>
        /// <param name="InterceptLengthKey">分录-截取中间段长度的Key</param>
        /// <param name="SuffixLengthKey">分录-后缀截取长度的Key</param>
        /// <param name="ProcessFunctionFieldKey">分录-处理函数的Key</param>
        private void SetProcessFunction(string EntryKey, string PrefixLengthKey, string InterceptLengthKey,
            string SuffixLengthKey, string ProcessFunctionFieldKey)
        {
            int currentRow = this.Model.GetEntryCurrentRowIndex(EntryKey);
            int prefixLength = Convert.ToInt32(this.Model.GetValue(PrefixLengthKey, currentRow));
            int interceptLength = Convert.ToInt32(this.Model.GetValue(InterceptLengthKey, currentRow));
            int suffixLength = Convert.ToInt32(this.Model.GetValue(SuffixLengthKey, currentRow));
            // When no length is positive, the function field is cleared instead of being left with
            // a stale expression.
            if (prefixLength <= 0 && interceptLength <= 0 && suffixLength <= 0)
            {
                this.Model.SetValue(ProcessFunctionFieldKey, "", currentRow);
                return;
            }

            int offset = 0;
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("v");
            if (prefixLength > 0)
            {
                builder.AppendFormat(".substring({0})", prefixLength);
                offset = prefixLength;
                // After the prefix is cut, later substring calls start at 0 on the shortened text,
                // while offset keeps the prefix length for the suffix calculation.
                prefixLength = 0;
            }

            if (interceptLength > 0)
            {
                // Example: prefix 2 and intercept 5 give "v.substring(2).substring(0,5)"; when
                // intercept is positive, the suffix is ignored.
                builder.AppendFormat(".substring({0},{1})", prefixLength, interceptLength);
            }

            if (interceptLength <= 0 && suffixLength > 0)
            {
                // Example: prefix 2, intercept 0 and suffix 3 give
                // "v.substring(2).substring(0,length()-5)"; with suffix 3 alone the result is
                // "v.substring(0,length()-3)".
                builder.AppendFormat(".substring({0},length()-{1})", prefixLength, offset + suffixLength);
            }

            if (StringUtils.EqualsIgnoreCase(builder.ToString(), "v"))
            {
                builder.Clear();
            }

            this.Model.SetValue(ProcessFunctionFieldKey, builder.ToString(), currentRow);
        }
    }
}

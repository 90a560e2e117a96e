/*
 * A confirmation dialog for splitting one entry row into a new row with a smaller quantity.
 * OnInitialize reads the source row index and quantity from custom parameters, stores them in
 * fields and shows them. As FMinPackCount or FPackCount change, DataChanged recomputes split
 * quantity = min pack count × pack count and the remainder. On OK, BillToParent repeats the check
 * and returns a JSON object to the parent window. The fields set in OnInitialize are read by both
 * later methods.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Newtonsoft.Json.Linq;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
 

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码打印拆分复制行确认框插件")]
    public class BarCodePrintCopyRowEdit : AbstractDynamicFormPlugIn
    {
        public override void OnInitialize(InitializeEventArgs e)
        {
            // A missing parameter becomes an empty string rather than null.
            string srcIndex = e.Paramter.GetCustomParameter("srcIndex") == null ? "" : e.Paramter.GetCustomParameter("srcIndex").ToString();
            string qty = e.Paramter.GetCustomParameter("srcQty") == null ? "" : e.Paramter.GetCustomParameter("srcQty").ToString();
            this.srcIndex = srcIndex;
            this.srcQty = qty;
            // srcQtyd is the numeric source quantity that DataChanged and BillToParent compare
            // every split against.
            srcQtyd = Convert.ToDecimal(qty);
            // Initial display: source quantity, split 0, remainder equal to the source.
            this.View.GetControl("FSrcEntryQty").Text = qty;
            this.View.GetControl("FSplitQty").Text = "0";
            this.View.GetControl("FOverEntryQty").Text = qty;
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            // Only FBTNOK is handled; other buttons do nothing here.
            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNOK":
                    // If BillToParent throws, Close is skipped and the dialog stays open.
                    this.BillToParent();
                    this.View.Close();
                    break;
            }
        }

        /// <summary>
        /// 数据改变事件
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            switch (e.Field.Key.ToUpperInvariant())
            {
                case "FMINPACKCOUNT":
                case "FPACKCOUNT":
                    // Convert.ToDecimal returns 0 for a null value, so an empty field makes the
                    // product 0.
                    decimal minPackCount = Convert.ToDecimal(this.View.Model.GetValue("FMinPackCount"));
                    decimal createNum = Convert.ToDecimal(this.View.Model.GetValue("FPackCount"));
                    decimal newQty = Convert.ToDecimal(minPackCount) * Convert.ToDecimal(createNum);
                    // The split must leave a positive remainder, e.g. source 100 with 10 × 10 =
                    // 100 is rejected, while 10 × 9 = 90 passes.
                    if (srcQtyd <= newQty)
                    {
                        // The changed field is reset to its previous value, so the displayed
                        // quantities keep showing the last accepted split.
                        this.View.Model.SetValue(e.Field.Key, e.OldValue);
                        this.View.ShowErrMessage(ResManager.LoadKDString(ResManager.LoadKDString("本次拆分数量不允许大于等于原分录数量","49ca9dfbd0204da3","APP_ISVPAAC2016062210550"), "49ca9dfbd0204da3", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
                        return;
                    }
                    this.View.GetControl("FSplitQty").Text = newQty.ToString();
                    // The remainder shown is source minus split, e.g. 100 − 90 = 10.
                    decimal overQty = srcQtyd - newQty;
                    this.View.GetControl("FOverEntryQty").Text = overQty.ToString();
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// 原分录数量
        /// </summary>
        decimal srcQtyd;
        /// <summary>
        /// 单据体分录行号
        /// </summary>
        string srcIndex = "";
        /// <summary>
        /// The source quantity is kept as the original string, alongside its decimal form in
        /// srcQtyd.
        /// </summary>
        string srcQty = "";

        #region 处理拆分
        private void BillToParent()
        {
            this.View.UpdateView();
            var minPackCount = this.View.Model.GetValue("FMinPackCount");
            var createNum = this.View.Model.GetValue("FPackCount");
            decimal newQty = Convert.ToDecimal(minPackCount) * Convert.ToDecimal(createNum);
            // The rule is checked again at confirmation, because OK can be pressed without
            // DataChanged having rejected the current values.
            if (srcQtyd <= newQty)
            {
                throw new Exception(ResManager.LoadKDString("本次拆分数量不允许大于等于原分录数量","49ca9dfbd0204da3","APP_ISVPAAC2016062210550"));
            }
            // The remainder that stays on the source row is returned under srcQty, e.g. 100 − 90 =
            // 10, while newQty carries the split amount.
            decimal entrySplitQty = srcQtyd - newQty;
            JObject parentJson = new JObject();
            parentJson.Add(new JProperty("srcQty", entrySplitQty));
            parentJson.Add(new JProperty("srcIndex", srcIndex));
            // minPackCount and createNum are passed as the raw model values, not the converted
            // decimals.
            parentJson.Add(new JProperty("minPackCount", minPackCount));
            parentJson.Add(new JProperty("createNum", createNum));
            parentJson.Add(new JProperty("newQty", newQty));
            var copyLoc = this.View.Model.GetValue("FCopyLoc");
            // Convert.ToString turns a null copy location into an empty string.
            parentJson.Add(new JProperty("copyLoc", Convert.ToString(copyLoc)));
            //调用父界面的接收返回的结果
            this.View.ReturnToParentWindow(parentJson);
        }
        #endregion
    }
}

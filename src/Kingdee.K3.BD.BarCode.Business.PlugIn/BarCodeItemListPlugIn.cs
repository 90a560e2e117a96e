/*
 * List plug-in for the barcode-attribute list; it takes over the filter-grid F7 hook and passes
 * initialisation on to the base list plug-in.
 */
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
    using Kingdee.BOS.Core.List.PlugIn;

    public class BarCodeItemList : AbstractListPlugIn
    {
        /// <summary>
        /// 过滤字段前事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeFilterGridF7Select(BeforeFilterGridF7SelectEventArgs e)
        {
            switch (e.FieldKey.ToUpperInvariant())
            {
                case "":
                    break;
            }
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
        }
    }
}

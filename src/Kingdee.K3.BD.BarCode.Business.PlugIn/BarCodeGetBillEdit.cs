/*
 * Embeds another form's lookup list in a panel and passes the user's choice back to the caller.
 * Initialization copies the caller's custom open parameters into a dictionary and shows the list.
 * The list's callback joins the selected rows' primary keys into one comma-separated string,
 * returns it to the parent window and closes this form.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using System.Collections.Generic;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public class BarCodeGetBillEdit : AbstractDynamicFormPlugIn
    {
        public override void OnInitialize(InitializeEventArgs e)
        {
            Dictionary<string, string> dicParam = new Dictionary<string, string>();
            object isFromBarCodePrintObj = View.OpenParameter.GetCustomParameter("IsFromBarCodePrint");
            var formIdObj = View.OpenParameter.GetCustomParameter("FormId");
            // A missing parameter becomes a single space, not null, so AddOnListForm always finds
            // the key.
            dicParam["FormId"] = formIdObj == null ? " " : formIdObj.ToString();
            dicParam["IsFromBarCodePrint"] = isFromBarCodePrintObj == null ? " " : isFromBarCodePrintObj.ToString();
            this.AddOnListForm(dicParam);
            base.OnInitialize(e); 
        }

        public void AddOnListForm(Dictionary<string, string> dicParam)
        {
            Kingdee.BOS.Core.List.ListShowParameter form = new Kingdee.BOS.Core.List.ListShowParameter();
            form.FormId = dicParam["FormId"];
            form.OpenStyle.TagetKey = "FPanelList";
            form.OpenStyle.ShowType = Kingdee.BOS.Core.DynamicForm.ShowType.InContainer;
            // Each call stores a new sequential GUID as the embedded list's page id, and the field
            // keeps only the latest one.
            detailFormPageId = Kingdee.BOS.Util.SequentialGuid.NewGuid().ToString();
            form.PageId = detailFormPageId;
            form.ListType = 2;
            form.IsShowFilter = false;
            form.IsLookUp = true;
            base.View.ShowForm(form, result =>
            {
                object objResult = result.ReturnData;
                // Any other return data, such as null, leaves this form open and returns nothing.
                if (objResult is Kingdee.BOS.Core.List.ListSelectedRowCollection)
                {
                    Kingdee.BOS.Core.List.ListSelectedRowCollection listSelectedRowCollection = objResult as Kingdee.BOS.Core.List.ListSelectedRowCollection;
                    List<string> cFirstKeyValue = new List<string>();
                    foreach (var row in listSelectedRowCollection)
                    {
                        // Unselected rows and blank keys are skipped, so keys "101", " " and "205"
                        // yield "101,205". With no usable rows, an empty string is returned.
                        if (row.Selected && row.PrimaryKeyValue != null && !string.IsNullOrWhiteSpace(row.PrimaryKeyValue))
                        {
                            cFirstKeyValue.Add(row.PrimaryKeyValue);
                        }
                    }
                    View.ReturnToParentWindow(string.Join(",", cFirstKeyValue));
                    base.View.Close();
                }
            });
        }

        private string detailFormPageId = "";
}
}

/*
 * Sends barcode label print or preview requests from either a bill plug-in or a dynamic-form
 * plug-in. BarCodePrintDoAction pairs each id with the template at the same index into one
 * unmerged print job. It takes the batch page count from the BD_BarCodeParameter system parameter,
 * stores the job list in the view session under a new GUID, and then calls NoteTemplateOperation.
 * NoteTemplateOperation adds a printPreview or print client action to the view that refers to that
 * session key. In both methods billplugin wins, and dybillplugin is used only when billplugin is
 * null, so at least one of them must be set.
 */
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Util;
using Kingdee.BOS.ServiceHelper;
using System;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public class BarCodePrintOperation
    {
        /// <summary>
        /// 打印模板配置参数类型
        /// </summary>
        public const string strSetupInfo = "NotePrintSetup";

        /// <summary>
        /// 当前打印设置参数对象
        /// </summary>
        private JSONArray _settingInfo;
        /// <summary>
        /// 条码打印
        /// </summary>
        /// <param name="billplugin"></param>
        /// <param name="dybillplugin"></param>
        /// <param name="ids"></param>
        /// <param name="tempids"></param>
        /// <param name="printType"></param>
        /// <param name="printAddress"></param>
        public void BarCodePrintDoAction(AbstractBillPlugIn billplugin, AbstractDynamicFormPlugIn dybillplugin, List<string> ids,List<string> tempids, string printType, string printAddress)
        {
            // ids and tempids are read together by index, so tempids needs at least as many
            // entries as ids. For ids [A,B] and templates [T1,T2] the job gets the items (A,T1)
            // and (B,T2).
            List<PrintJobItem> itemIds = new List<PrintJobItem>();
            for (int i = 0; i < ids.Count; i++)
            {
                string id = ids[i];
                string templateId = tempids[i];
                PrintJobItem pr = new PrintJobItem(id, templateId);
                itemIds.Add(pr);
            }
            // The job gets its own fresh GUID and the form id of whichever plug-in is used. It is
            // not merged and goes to the given printer address.
            PrintJob job = new PrintJob
            {
                Id = Guid.NewGuid().ToString(),
                FormId = (billplugin == null) ? dybillplugin.View.BillBusinessInfo.GetForm().Id : billplugin.View.BillBusinessInfo.GetForm().Id,
                PrintJobItems = itemIds,
                IsMergedPrint = false,
                Printer = printAddress
            };
            Context context = (billplugin == null) ? dybillplugin.Context : billplugin.Context;
            // Without a context the page count is 100. Otherwise FPrintPageCount is read for the
            // current organization, and a null result also falls back to 100.
            object pageCount = context == null
                ? (object)100
                : SystemParameterServiceHelper.GetParamter(context, context.CurrentOrganizationInfo.ID, 0, "BD_BarCodeParameter", "FPrintPageCount", 0);
            job.BatchPrintPageCount = pageCount == null ? 100 : Convert.ToInt32(pageCount);
            List<PrintJob> jobs = new List<PrintJob>();
            jobs.Add(job);

            // This second GUID is the session key, distinct from the job's Id.
            // NoteTemplateOperation sends it to the client as printJobId, so the session entry is
            // written before the action is added.
            string printJobId = Guid.NewGuid().ToString();
            if (billplugin == null)
                dybillplugin.View.Session[printJobId] = jobs;
            else
                billplugin.View.Session[printJobId] = jobs;
            //打印参数
            NoteTemplateOperation(billplugin, dybillplugin, printJobId, printType, printAddress,null);

        }

        /// <summary>
        /// 单据体的打印标签操作
        /// </summary>
        /// <param name="billplugin"></param>
        /// <param name="dybillplugin"></param>
        /// <param name="printJobId"></param>
        /// <param name="printType"></param>
        /// <param name="printer"></param>
        /// <param name="printBarName"></param>
        public void NoteTemplateOperation(AbstractBillPlugIn billplugin,AbstractDynamicFormPlugIn dybillplugin, string printJobId, string printType,object printer=null, string printBarName=null)
        {
            // pageID ties the action to the calling view, and printJobId lets it find the job list
            // stored in that view's session.
            JSONObject jsonArgs = new JSONObject();
            if (billplugin == null)
                jsonArgs.Put("pageID", dybillplugin.View.PageId);
            else
                jsonArgs.Put("pageID", billplugin.View.PageId);
            jsonArgs.Put("printJobId", printJobId);
            jsonArgs.Put("action", printType);
            //打印事件类型
            string eventAction = string.Empty;
            // Matching is case-insensitive. preview and PrintMergePreview become printPreview and
            // carry printBarName. print and PrintMerge become print and carry printerAddress,
            // which is empty when the printer is null or empty.
            if (StringUtils.EqualsIgnoreCase(printType, "preview") || StringUtils.EqualsIgnoreCase(printType, "PrintMergePreview"))
            {
                eventAction = "printPreview";
                jsonArgs.Put("printBarName", printBarName);
            }
            else if (StringUtils.EqualsIgnoreCase(printType, "print") || StringUtils.EqualsIgnoreCase(printType, "PrintMerge"))
            {
                eventAction = "print";
                jsonArgs.Put("printerAddress", ObjectUtils.IsNullOrEmpty(printer) ? string.Empty : Convert.ToString(printer));
            }
            // For any other printType eventAction stays empty, and the action is added with that
            // empty name.
            if (billplugin == null)
            {
                //添加动作显示打印标签界面
                dybillplugin.View.AddAction(eventAction, jsonArgs);
            }
            else
            {
                billplugin.View.AddAction(eventAction, jsonArgs);
            }
        }

    }
}

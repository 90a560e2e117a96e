/*
 * Reads the client's print result from an AfterPrint event as JSON.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 条码打印服务
    /// </summary>
    public static class BarCodePrintService
    {
        /// <summary>
        /// 客户端打印结果（JSON，Items[].isSuccessfull）；无结果时为 null
        /// </summary>
        public static JObject GetJsonObj(AfterPrintEventArgs e)
        {
            // A null event or a null or blank result gives null. A result that is not a JSON
            // object makes JObject.Parse throw.
            return string.IsNullOrWhiteSpace(e?.Result) ? null : JObject.Parse(e.Result);
        }
    }
}

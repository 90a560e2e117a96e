/*
 * Rebuilds a Context from the JSON saved at registration, using Json.NET's default settings.
 */
using Kingdee.BOS;
using Newtonsoft.Json;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 异步扫描数据服务
    /// </summary>
    public class BarCodeAsyncService
    {
        /// <summary>
        /// 还原登记时保存的上下文（FCONTEXT）
        /// </summary>
        public Context GetContext(string contextJson)
        {
            return JsonConvert.DeserializeObject<Context>(contextJson);
        }
    }
}

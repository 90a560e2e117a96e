/*
 * Turns on the SeqReqEnabled client parameter in two steps. After data binding, it reflectively
 * calls ViewUtils.FireClientCustomEvents to ask the client to raise the event
 * "Custom.SetClientParams.SeqReqEnabled". When that event comes back through CustomEvents, it
 * sends a SetClientParams action that sets SeqReqEnabled to true.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	/// <summary>
	/// 表单插件-链式请求
	/// </summary>
	[Description("表单插件-链式请求")]
	[HotUpdate()]
	public class UN_ChainRequest : AbstractBillPlugIn
	{
		/// <summary>
		/// 在数据包绑定完成后激发
		/// </summary>
		public override void AfterBindData(EventArgs e)
		{
			base.AfterBindData(e);
			JSONObject jsonChainReq = new JSONObject();
			// api通知接口
			string apiAssembly = "Kingdee.BOS.Core.ViewUtils,Kingdee.BOS.Core";
			// If the type or this exact overload cannot be found, api stays null, no event is
			// requested, and CustomEvents never receives it.
			Type apiType = Type.GetType(apiAssembly);
			var api = apiType?.GetMethod("FireClientCustomEvents", new Type[] {
						typeof(IDynamicFormView),
						typeof(string),
						typeof(string),
						typeof(int),
						typeof(JSONObject)
					});
			if (api != null)
			{
				// A null target is used because the method is called as static; the event name
				// here must equal the string tested in CustomEvents.
				api.Invoke(null, new object[] {
				this.View,
				"SetClientParams",
				"Custom.SetClientParams.SeqReqEnabled",
				3000,
				jsonChainReq
				});
			}
		}
		/// <summary>
		/// 自定义事件
		/// </summary>
		/// <param name="e"></param>
		public override void CustomEvents(CustomEventsArgs e)
		{
			if (e.EventName == "Custom.SetClientParams.SeqReqEnabled")
			{
				JSONObject SeqReqEnabled = new JSONObject();
				SeqReqEnabled["SeqReqEnabled"] = true;
				// The action payload is a one-element array holding {SeqReqEnabled: true}.
				JSONArray param = new JSONArray();
				param.Add(SeqReqEnabled);
				this.View.AddAction("SetClientParams", param);
			}
			base.CustomEvents(e);
		}
	}
}

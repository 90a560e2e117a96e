using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	[Description("条码拆装箱业务端表单插件")]
	public class BarCodePackagingEdit : AbstractBillPlugIn
	{
		public override void OnPrepareNotePrintData(PreparePrintDataEventArgs e)
		{
			if (e.DataSourceId.Equals("FEntity", StringComparison.OrdinalIgnoreCase))
			{
				Entity entity = base.View.BillBusinessInfo.GetEntity("FEntity");
				DynamicObjectCollection entityDataObject = base.View.Model.GetEntityDataObject(entity);
				if (e.DataObjects.Count<DynamicObject>() > 0)
				{
					for (int i = 0; i < e.DataObjects.Count<DynamicObject>(); i++)
					{
						DynamicObject newObj = e.DataObjects[i];
						DynamicObject dynamicObject = entityDataObject.FirstOrDefault((DynamicObject p) => Convert.ToInt64(p["Id"]) == Convert.ToInt64(newObj["FEntryID"]));
						if (dynamicObject != null)
						{
							if (e.Fields != null)
							{
								foreach (object obj in e.Fields)
								{
									string text = obj.ToString();
									string text2 = "";
									object obj2 = "";
									if (text.Contains("."))
									{
										string text3 = text.Split(new char[] { '.' })[0];
										string text4 = text.Split(new char[] { '.' })[1];
										text2 = base.View.BusinessInfo.GetField(text3).PropertyName;
										if (dynamicObject[text2] as DynamicObject == null && (StringUtils.EqualsIgnoreCase(text2, "Lot") || StringUtils.EqualsIgnoreCase(text2, "FLot")))
										{
											obj2 = dynamicObject["Lot_Text"];
											text = string.Format("{0}_{1}", text3, text4);
											newObj[text] = obj2;
										}
									}
								}
							}
						}
					}
				}
			}
			base.OnPrepareNotePrintData(e);
		}
	}
}

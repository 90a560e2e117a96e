/*
 * Fills the lot column of printed packaging entry rows from the lot text when the lot field holds
 * no linked base-data object. When a print job asks for the FEntity data source, each print row is
 * matched to the open bill's entry row by comparing FEntryID with the entry's Id. Every dotted
 * print field whose base field maps to the Lot or FLot property then gets the entry's Lot_Text
 * written under the key field_sub, before the base handler runs.
 */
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
						DynamicObject entryRow = entityDataObject.FirstOrDefault((DynamicObject p) => Convert.ToInt64(p["Id"]) == Convert.ToInt64(newObj["FEntryID"]));
						if (entryRow != null)
						{
							if (e.Fields != null)
							{
								foreach (object field in e.Fields)
								{
									string printField = field.ToString();
									string propertyName = "";
									object lotText = "";
									if (printField.Contains("."))
									{
										string fieldKey = printField.Split(new char[] { '.' })[0];
										string subKey = printField.Split(new char[] { '.' })[1];
										propertyName = base.View.BusinessInfo.GetField(fieldKey).PropertyName;
										if (entryRow[propertyName] as DynamicObject == null && (StringUtils.EqualsIgnoreCase(propertyName, "Lot") || StringUtils.EqualsIgnoreCase(propertyName, "FLot")))
										{
											lotText = entryRow["Lot_Text"];
											// The print field FLot.FNumber, for example, becomes
											// the key FLot_FNumber, which is where the lot text is
											// stored in the print row.
											printField = string.Format("{0}_{1}", fieldKey, subKey);
											newObj[printField] = lotText;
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

using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	[Description("条码拆装箱业务端列表插件")]
	public class BarCodePackagingList : AbstractListPlugIn
	{
		public override void AfterDoOperation(AfterDoOperationEventArgs e)
		{
			base.AfterDoOperation(e);
			if (e.Operation.Operation.ToUpper() == "ARCHIVELIST")
			{
				this.ShowArchiveList();
			}
		}

		private void ShowArchiveList()
		{
			ListShowParameter listShowParameter = new ListShowParameter();
			listShowParameter.ParentPageId = this.View.PageId;
			listShowParameter.MultiSelect = false;
			listShowParameter.FormId = "UN_ArchivePackaging";
			listShowParameter.OpenStyle.ShowType = (ShowType)7;
			listShowParameter.OpenStyle.TagetKey = "FMainTab";
			this.View.ShowForm(listShowParameter);
		}

		public override void OnPrepareNotePrintData(PreparePrintDataEventArgs e)
		{
			if (e.DataSourceId.Equals("FEntity", StringComparison.OrdinalIgnoreCase) && e.DataObjects.Count<DynamicObject>() > 0)
			{
				long num = Convert.ToInt64(e.DataObjects[0]["FID"]);
				DynamicObject dynamicObject = this.GetDynamicObjectCollection(new object[] { num }).FirstOrDefault<DynamicObject>();
				DynamicObjectCollection dynamicObjectCollection = dynamicObject["UN_PackagingEntry"] as DynamicObjectCollection;
				if (e.DataObjects.Count<DynamicObject>() > 0)
				{
					for (int i = 0; i < e.DataObjects.Count<DynamicObject>(); i++)
					{
						DynamicObject newObj = e.DataObjects[i];
						DynamicObject dynamicObject2 = dynamicObjectCollection.FirstOrDefault((DynamicObject p) => Convert.ToInt64(p["Id"]) == Convert.ToInt64(newObj["FEntryID"]));
						if (dynamicObject2 != null)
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
										text2 = this.ListView.BillBusinessInfo.GetField(text3).PropertyName;
										if (dynamicObject2[text2] as DynamicObject == null && (StringUtils.EqualsIgnoreCase(text2, "Lot") || StringUtils.EqualsIgnoreCase(text2, "FLot")))
										{
											obj2 = dynamicObject2["Lot_Text"];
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

		private DynamicObject[] GetDynamicObjectCollection(object[] fid)
		{
			if (this._SOOrderMetadata == null)
			{
				this._SOOrderMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.View.Context, "UN_Packaging", true);
			}
			DynamicObject[] array = BusinessDataServiceHelper.Load(base.Context, fid, this._SOOrderMetadata.BusinessInfo.GetDynamicObjectType());
			return array;
		}

		private FormMetadata _SOOrderMetadata;
	}
}

/*
 * Backs the packaging bill list: a custom ARCHIVELIST operation opens the archived packaging list,
 * and note printing fills lot columns from the lot text. A list has no open bill model, so
 * printing reloads the bill named by the first print row's FID through UN_Packaging metadata,
 * which is loaded once and cached in a field. Each print row is then matched to that bill's entry
 * rows by FEntryID, and Lot_Text is copied into the field_sub key when the Lot or FLot property
 * holds no linked object.
 */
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
			// The operation code is upper-cased first, so any casing of ArchiveList opens the
			// archive list.
			if (e.Operation.Operation.ToUpper() == "ARCHIVELIST")
			{
				this.ShowArchiveList();
			}
		}

		/// <summary>
		/// Opens UN_ArchivePackaging as a single-select list, owned by this list's page and shown
		/// in the FMainTab container.
		/// </summary>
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
				// Only the first print row's FID is loaded; rows from any other bill in the same
				// job find no matching entry and keep their values.
				long packagingId = Convert.ToInt64(e.DataObjects[0]["FID"]);
				DynamicObject packaging = this.GetDynamicObjectCollection(new object[] { packagingId }).FirstOrDefault<DynamicObject>();
				DynamicObjectCollection packagingEntries = packaging["UN_PackagingEntry"] as DynamicObjectCollection;
				if (e.DataObjects.Count<DynamicObject>() > 0)
				{
					for (int i = 0; i < e.DataObjects.Count<DynamicObject>(); i++)
					{
						DynamicObject newObj = e.DataObjects[i];
						DynamicObject entryRow = packagingEntries.FirstOrDefault((DynamicObject p) => Convert.ToInt64(p["Id"]) == Convert.ToInt64(newObj["FEntryID"]));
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
										propertyName = this.ListView.BillBusinessInfo.GetField(fieldKey).PropertyName;
										if (entryRow[propertyName] as DynamicObject == null && (StringUtils.EqualsIgnoreCase(propertyName, "Lot") || StringUtils.EqualsIgnoreCase(propertyName, "FLot")))
										{
											lotText = entryRow["Lot_Text"];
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

		/// <summary>
		/// Loads complete bill objects for the given ids using the UN_Packaging metadata, which is
		/// fetched on the first call and reused on later calls.
		/// </summary>
		private DynamicObject[] GetDynamicObjectCollection(object[] fid)
		{
			if (this._SOOrderMetadata == null)
			{
				this._SOOrderMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.View.Context, "UN_Packaging", true);
			}
			DynamicObject[] array = BusinessDataServiceHelper.Load(base.Context, fid, this._SOOrderMetadata.BusinessInfo.GetDynamicObjectType());
			return array;
		}

		/// <summary>
		/// Stays null until the first print needs bill data, then serves every later load on this
		/// list instance.
		/// </summary>
		private FormMetadata _SOOrderMetadata;
	}
}

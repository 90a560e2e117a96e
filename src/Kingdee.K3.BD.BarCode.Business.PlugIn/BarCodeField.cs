/*
 * Lets the user pick a field from a chosen bill's metadata and returns a JSON description of it to
 * the parent window. OnInitialize reads the custom parameters. OnLoad, and any change of
 * FBILLFORMID, rebuild the FField combo through SetFieldList. When FieldType is "2", picking
 * FField also fills FBaseDataPropField with fields of the base data form that field looks up.
 * FBTNOK validates the input and returns billFormID, field, fieldKey and fieldName. The list
 * builders fill fieldList, subfieldList and dField, and the return methods read them, so a return
 * only matches against lists built for the current bill.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core.Versions;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	public class BarCodeField : AbstractDynamicFormPlugIn
	{
		/// <summary>
		/// Bill whose metadata supplies the choices; OnInitialize sets it first, and a change of
		/// FBILLFORMID replaces it.
		/// </summary>
		private string billFormID;

		/// <summary>
		/// Decides which field kinds AcceptBillTypeControl admits; "Seq" (any case) switches to
		/// listing entry sequence fields instead.
		/// </summary>
		private string typeValue;

		/// <summary>
		/// "2" selects base-data-property mode with two combos; any other value, including the
		/// default "1", is plain field mode.
		/// </summary>
		private string fieldType;

		private string fieldKey;

		/// <summary>
		/// Candidate fields behind the FField combo, rebuilt for each bill; BillFieldReturn and
		/// BillBaseDataFieldPropReturn look the chosen key up here.
		/// </summary>
		private List<Field> fieldList;

		/// <summary>
		/// Candidate fields of the looked-up base data form, behind FBaseDataPropField.
		/// </summary>
		private List<Field> subfieldList;

		/// <summary>
		/// Only filled in "Seq" mode: maps each combo value (sequence key plus index) to the pair
		/// of EntryName+SeqFieldKey and the display caption.
		/// </summary>
		private Dictionary<string, KeyValuePair<string, object>> dField;

		public override void OnInitialize(InitializeEventArgs e)
		{
			// Missing parameters fall back to empty strings, except FieldType, which falls back to
			// "1".
			this.billFormID = ((e.Paramter.GetCustomParameter("BillFormID") == null) ? "" : e.Paramter.GetCustomParameter("BillFormID").ToString());
			this.typeValue = ((e.Paramter.GetCustomParameter("TypeValue") == null) ? "" : e.Paramter.GetCustomParameter("TypeValue").ToString());
			this.fieldType = ((e.Paramter.GetCustomParameter("FieldType") == null) ? "1" : e.Paramter.GetCustomParameter("FieldType").ToString());
			this.fieldKey = ((e.Paramter.GetCustomParameter("FieldKey") == null) ? "" : e.Paramter.GetCustomParameter("FieldKey").ToString());
		}

		public override void OnLoad(EventArgs e)
		{
			// The combo is filled here so that a bill passed in by the caller shows its fields
			// without the user changing anything.
			if (!string.IsNullOrWhiteSpace(this.billFormID))
			{
				base.View.Model.SetValue("FBILLFORMID", this.billFormID);
				this.SetFieldList(this.billFormID);
			}
		}

		public override void AfterBindData(EventArgs e)
		{
			// The property combo is only editable in mode "2"; in plain mode the user picks just
			// one field.
			if (this.fieldType == "2")
			{
				base.View.StyleManager.SetEnabled("FBaseDataPropField", "FBaseDataPropField", true);
			}
			else
			{
				base.View.StyleManager.SetEnabled("FBaseDataPropField", "FBaseDataPropField", false);
			}
			this.InitBillNameFilter();
		}

		private void InitBillNameFilter()
		{
			// The helper applies the barcode bill filter to the FBILLFORMID base data field,
			// limiting which bills can be chosen.
			Field field = base.View.BusinessInfo.GetField("FBILLFORMID");
			BarCodeCommonServiceHelper.GetBarCodeBillFilter(base.Context, (BaseDataField)field);
		}

		public override void DataChanged(DataChangedEventArgs e)
		{
			string upperKey = e.Field.Key.ToUpperInvariant();
			if (upperKey != null)
			{
				string selectedFieldKey;
				// Only FBILLFORMID and FField changes matter; every other key returns at once.
				if (!(upperKey == "FBILLFORMID"))
				{
					if (!(upperKey == "FFIELD"))
					{
						return;
					}
				}
				else
				{
					// A new bill rebuilds the field list; a cleared bill gives an empty ID, which
					// leaves only the blank combo item.
					this.billFormID = ((e.NewValue == null) ? "" : e.NewValue.ToString());
					this.SetFieldList(this.billFormID);
					return;
				}
				if (this.fieldType == "2")
				{
					// Clearing FField leaves the property combo as it was.
					selectedFieldKey = ((e.NewValue == null) ? "" : e.NewValue.ToString());
					if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(selectedFieldKey))
					{
						FormMetadata formMetaData = MetaDataServiceHelper.GetFormMetaData(base.Context, this.billFormID);
						// In mode "2" FField only offers BaseDataField entries, so the chosen key
						// names a base data field whose LookUpObject.FormId is the form listed as
						// properties.
						BaseDataField baseDataField = formMetaData.BusinessInfo.GetField(selectedFieldKey) as BaseDataField;
						string lookUpFormId = baseDataField.LookUpObject.FormId;
						this.SetSubFieldList(lookUpFormId);
					}
				}
			}
		}

		public override void BeforeF7Select(BeforeF7SelectEventArgs e)
		{
		}

		public override void ButtonClick(ButtonClickEventArgs e)
		{
			string upperKey = e.Key.ToUpperInvariant();
			// Only the OK button acts, and only after CheckInput passes; the mode picks which
			// shape of result is returned.
			if (upperKey != null && upperKey == "FBTNOK" && this.CheckInput())
			{
				if (this.fieldType == "2")
				{
					this.BillBaseDataFieldPropReturn();
				}
				else
				{
					this.BillFieldReturn();
				}
			}
		}

		/// <summary>
		/// FField is always required; FBaseDataPropField is required only in mode "2". Both
		/// failures show the same notice and return false.
		/// </summary>
		private bool CheckInput()
		{
			string fieldValue = Convert.ToString(base.View.Model.GetValue("FField"));
			string propFieldValue = Convert.ToString(base.View.Model.GetValue("FBaseDataPropField"));
			bool result;
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldValue))
			{
				base.View.ShowMessage(ResManager.LoadKDString("字段值无效", "0011019000002950", SubSystemType.BASE, new object[0]), MessageBoxType.Notice);
				result = false;
			}
			else if (this.fieldType == "2" && ObjectUtils.IsNullOrEmptyOrWhiteSpace(propFieldValue))
			{
				base.View.ShowMessage(ResManager.LoadKDString("字段值无效", "0011019000002950", SubSystemType.BASE, new object[0]), MessageBoxType.Notice);
				result = false;
			}
			else
			{
				result = true;
			}
			return result;
		}

		private void BillBaseDataFieldPropReturn()
		{
			string fieldKey = base.View.Model.GetValue("FField").ToString();
			string subfieldKey = base.View.Model.GetValue("FBaseDataPropField").ToString();
			// The two keys are joined with "^", e.g. field "F1" and property "F2" give "F1^F2".
			string returnFieldKey = string.Format("{0}{1}{2}", fieldKey, "^", subfieldKey);
			// If either list was never built, nothing can be matched and null goes back to the
			// parent.
			if (this.fieldList == null || this.subfieldList == null)
			{
				base.View.ReturnToParentWindow(null);
			}
			else
			{
				Field field = this.fieldList.FirstOrDefault((Field p) => p.Key.Equals(fieldKey));
				Field subField = this.subfieldList.FirstOrDefault((Field p) => p.Key.Equals(subfieldKey));
				if (field != null && subField != null)
				{
					// The entity name is cloned before merging so the metadata's own caption is
					// not altered; the result reads entity.field, then "_" and the property's
					// entity.field.
					LocaleValue localeValue = field.Entity.Name.Clone() as LocaleValue;
					localeValue.Merger(field.Name, ".", true);
					LocaleValue subCaption = subField.Entity.Name.Clone() as LocaleValue;
					subCaption.Merger(subField.Name, ".", true);
					localeValue.Merger(subCaption, "_", true);
					JSONObject jsonobject = new JSONObject();
					jsonobject.Add("billFormID", this.billFormID);
					// "field" carries the caption as a string, while "fieldName" carries the
					// LocaleValue itself.
					jsonobject.Add("field", localeValue.ToString());
					jsonobject.Add("fieldKey", returnFieldKey);
					jsonobject.Add("fieldName", localeValue);
					base.View.ReturnToParentWindow(jsonobject);
				}
				else
				{
					base.View.ReturnToParentWindow(null);
				}
			}
		}

		private void BillFieldReturn()
		{
			string fieldKey = base.View.Model.GetValue("FField").ToString();
			// In "Seq" mode the combo value is looked up in dField rather than fieldList. The
			// stored EntryName+SeqFieldKey is returned as fieldKey instead of the indexed combo
			// value.
			if (StringUtils.EqualsIgnoreCase(this.typeValue, "Seq"))
			{
				if (!string.IsNullOrEmpty(fieldKey))
				{
					KeyValuePair<string, object> keyValuePair;
					if (this.dField[fieldKey].Value != null)
					{
						keyValuePair = this.dField[fieldKey];
						LocaleValue localeValue = keyValuePair.Value as LocaleValue;
						JSONObject jsonobject = new JSONObject();
						jsonobject.Add("billFormID", this.billFormID);
						jsonobject.Add("field", localeValue.ToString());
						keyValuePair = this.dField[fieldKey];
						jsonobject.Add("fieldKey", keyValuePair.Key);
						jsonobject.Add("fieldName", localeValue);
						base.View.ReturnToParentWindow(jsonobject);
						return;
					}
				}
				// An empty selection or a caption-less entry returns null.
				base.View.ReturnToParentWindow(null);
				return;
			}
			if (this.fieldList == null)
			{
				base.View.ReturnToParentWindow(null);
				return;
			}
			// Matches the combo value against the fields built for the current bill; no match
			// returns null.
			Field field = this.fieldList.FirstOrDefault((Field p) => p.Key.Equals(fieldKey));
			if (field != null)
			{
				LocaleValue fieldCaption = field.Entity.Name.Clone() as LocaleValue;
				fieldCaption.Merger(field.Name, ".", true);
				JSONObject fieldJson = new JSONObject();
				fieldJson.Add("billFormID", this.billFormID);
				// Here "field" is built by concatenating entity and field names, while "fieldName"
				// is the merged LocaleValue.
				fieldJson.Add("field", field.Entity.Name + "." + field.Name);
				fieldJson.Add("fieldKey", fieldKey);
				fieldJson.Add("fieldName", fieldCaption);
				base.View.ReturnToParentWindow(fieldJson);
				return;
			}
			base.View.ReturnToParentWindow(null);
		}

		/// <summary>
		/// Maps typeValue to the field kinds it accepts. An empty string accepts every field; null
		/// or an unlisted value, "Seq" among them, accepts none. The method is virtual, so derived
		/// plug-ins can change the mapping.
		/// </summary>
		public virtual bool AcceptBillTypeControl(Field field)
		{
			bool result = false;
			string typeName = this.typeValue;
			if (typeName != null)
			{
				switch (typeName)
				{
					case "BillText":
						// Text fields count unless they are base property or related flex group
						// fields, which have their own categories.
						result = ((field is TextField || field is MultiLangTextField) && !(field is BasePropertyField) && !(field is RelatedFlexGroupField));
						break;
					case "Const":
						result = (field is DecimalField);
						break;
					case "DateTime":
						result = (field is DateTimeField);
						break;
					case "Number":
						result = (field is BillNoField);
						break;
					case "Other":
						result = (field is RelatedFlexGroupField);
						break;
					case "ItemClassType":
						result = (field is ItemClassTypeField);
						break;
					case "Combo":
						// Item class type fields are kept out of "Combo", so they appear only
						// under "ItemClassType".
						result = (field is ComboField && !(field is ItemClassTypeField));
						break;
					case "BaseData":
						IVersionChanged versionChanged = VersionChangedFactory.Creator(base.Context);
						bool isStandardEdition = versionChanged.IsStandardEdition(base.Context);
						// Org fields count as base data except in the standard edition, where they
						// are left out.
						result = (field is BaseDataField && (!(field is OrgField) || !isStandardEdition));
						break;
					case "BaseDataItem":
						result = (field is BasePropertyField);
						break;
					case "AssistantData":
						result = (field is AssistantField || field is MulAssistantField);
						break;
					case "Boole":
						result = (field is CheckBoxField);
						break;
					case "":
						result = true;
						break;
				}
			}
			return result;
		}

		/// <summary>
		/// Dispatches on mode: base data fields for "2", type-filtered fields otherwise.
		/// </summary>
		private void SetFieldList(string billFormID)
		{
			if (this.fieldType == "2")
			{
				this.SetBaseDataFieldList(billFormID);
				return;
			}
			this.SetTypeFieldList(billFormID);
		}

		private void SetTypeFieldList(string billFormID)
		{
			ComboFieldEditor comboFieldEditor = base.View.GetFieldEditor("FField", 0) as ComboFieldEditor;
			List<EnumItem> enumItems = new List<EnumItem>();
			// A blank item comes first so the user can clear the choice; it stays in the list
			// after sorting.
			enumItems.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
			{
				EnumId = "",
				Value = "",
				Caption = new LocaleValue("", base.View.Context.UserLocale.LCID)
			});
			// Reset for every bill so a key from a previous bill cannot match; in "Seq" mode it
			// stays empty.
			this.fieldList = new List<Field>();
			if (!string.IsNullOrWhiteSpace(billFormID))
			{
				FormMetadata formMetaData = MetaDataServiceHelper.GetFormMetaData(base.Context, billFormID);
				if (StringUtils.EqualsIgnoreCase(this.typeValue, "Seq"))
				{
					// Only entries that declare a sequence field are offered.
					List<Entity> seqEntities = (from p in formMetaData.BusinessInfo.Entrys
						where p.SeqFieldKey != null
						select p).ToList<Entity>();
					this.dField = new Dictionary<string, KeyValuePair<string, object>>();
					int seqIndex = 0;
					foreach (Entity item in seqEntities)
					{
						LocaleValue caption = item.Name.Clone() as LocaleValue;
						caption.Merger(ResManager.LoadKDString("序号", "0011019000003152", SubSystemType.BASE, new object[0]), ".", true);
						enumItems.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
						{
							EnumId = item.SeqFieldKey + seqIndex.ToString(),
							Value = item.SeqFieldKey + seqIndex.ToString(),
							Caption = caption
						});
						this.dField.Add(item.SeqFieldKey + seqIndex.ToString(), new KeyValuePair<string, object>(item.EntryName + item.SeqFieldKey, caption));
						seqIndex++;
					}
				}
				else
				{
					List<Field> fieldList = formMetaData.BusinessInfo.GetFieldList();
					// Proxy fields are excluded, as in every list built here.
					this.fieldList = (from p in fieldList
					where this.AcceptBillTypeControl(p) && !(p is ProxyField)
					select p).ToList<Field>();
					foreach (Field field in this.fieldList)
					{
						LocaleValue fieldCaption = field.Entity.Name.Clone() as LocaleValue;
						fieldCaption.Merger(field.Name, ".", true);
						enumItems.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
						{
							EnumId = field.Key,
							Value = field.Key,
							Caption = fieldCaption
						});
					}
				}
			}
			// Items are ordered by caption before they reach the combo.
			enumItems = (from p in enumItems
			orderby p.Caption
			select p).ToList<EnumItem>();
			comboFieldEditor.SetComboItems(enumItems);
		}

		private void SetBaseDataFieldList(string billFormID)
		{
			ComboFieldEditor comboFieldEditor = base.View.GetFieldEditor("FField", 0) as ComboFieldEditor;
			List<EnumItem> enumItems = new List<EnumItem>();
			enumItems.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
			{
				EnumId = "",
				Value = "",
				Caption = new LocaleValue("", base.View.Context.UserLocale.LCID)
			});
			this.fieldList = new List<Field>();
			if (!string.IsNullOrWhiteSpace(billFormID))
			{
				FormMetadata formMetaData = MetaDataServiceHelper.GetFormMetaData(base.Context, billFormID);
				// Every base data field is offered here; typeValue is not applied in this list.
				this.fieldList = (from p in formMetaData.BusinessInfo.GetFieldList()
				where p is BaseDataField && !(p is ProxyField)
				select p).ToList<Field>();
				foreach (Field field in this.fieldList)
				{
					LocaleValue caption = field.Entity.Name.Clone() as LocaleValue;
					caption.Merger(field.Name, ".", true);
					enumItems.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
					{
						EnumId = field.Key,
						Value = field.Key,
						Caption = caption
					});
				}
			}
			enumItems = (from p in enumItems
			orderby p.Caption
			select p).ToList<EnumItem>();
			comboFieldEditor.SetComboItems(enumItems);
		}

		private void SetSubFieldList(string billFormID)
		{
			// The parameter is the looked-up base data form, not the bill; the choices go into the
			// property combo.
			ComboFieldEditor comboFieldEditor = base.View.GetFieldEditor("FBaseDataPropField", 0) as ComboFieldEditor;
			List<EnumItem> enumItems = new List<EnumItem>();
			enumItems.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
			{
				EnumId = "",
				Value = "",
				Caption = new LocaleValue("", base.View.Context.UserLocale.LCID)
			});
			this.subfieldList = new List<Field>();
			if (!string.IsNullOrWhiteSpace(billFormID))
			{
				FormMetadata formMetaData = MetaDataServiceHelper.GetFormMetaData(base.Context, billFormID);
				List<Field> fieldList = formMetaData.BusinessInfo.GetFieldList();
				// typeValue filters the looked-up form's fields, so it limits the property choices
				// in mode "2".
				this.subfieldList = (from p in fieldList
				where this.AcceptBillTypeControl(p) && !(p is ProxyField)
				select p).ToList<Field>();
				foreach (Field field in this.subfieldList)
				{
					LocaleValue caption = field.Entity.Name.Clone() as LocaleValue;
					caption.Merger(field.Name, ".", true);
					enumItems.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
					{
						EnumId = field.Key,
						Value = field.Key,
						Caption = caption
					});
				}
			}
			enumItems = (from p in enumItems
			orderby p.Caption
			select p).ToList<EnumItem>();
			comboFieldEditor.SetComboItems(enumItems);
		}
	}
}

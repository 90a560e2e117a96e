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
		private string billFormID;

		private string typeValue;

		private string fieldType;

		private string fieldKey;

		private List<Field> fieldList;

		private List<Field> subfieldList;

		private Dictionary<string, KeyValuePair<string, object>> dField;

		public override void OnInitialize(InitializeEventArgs e)
		{
			this.billFormID = ((e.Paramter.GetCustomParameter("BillFormID") == null) ? "" : e.Paramter.GetCustomParameter("BillFormID").ToString());
			this.typeValue = ((e.Paramter.GetCustomParameter("TypeValue") == null) ? "" : e.Paramter.GetCustomParameter("TypeValue").ToString());
			this.fieldType = ((e.Paramter.GetCustomParameter("FieldType") == null) ? "1" : e.Paramter.GetCustomParameter("FieldType").ToString());
			this.fieldKey = ((e.Paramter.GetCustomParameter("FieldKey") == null) ? "" : e.Paramter.GetCustomParameter("FieldKey").ToString());
		}

		public override void OnLoad(EventArgs e)
		{
			if (!string.IsNullOrWhiteSpace(this.billFormID))
			{
				base.View.Model.SetValue("FBILLFORMID", this.billFormID);
				this.SetFieldList(this.billFormID);
			}
		}

		public override void AfterBindData(EventArgs e)
		{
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
			Field field = base.View.BusinessInfo.GetField("FBILLFORMID");
			BarCodeCommonServiceHelper.GetBarCodeBillFilter(base.Context, (BaseDataField)field);
		}

		public override void DataChanged(DataChangedEventArgs e)
		{
			string text = e.Field.Key.ToUpperInvariant();
			if (text != null)
			{
				string text2;
				if (!(text == "FBILLFORMID"))
				{
					if (!(text == "FFIELD"))
					{
						return;
					}
				}
				else
				{
					this.billFormID = ((e.NewValue == null) ? "" : e.NewValue.ToString());
					this.SetFieldList(this.billFormID);
					return;
				}
				if (this.fieldType == "2")
				{
					text2 = ((e.NewValue == null) ? "" : e.NewValue.ToString());
					if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(text2))
					{
						FormMetadata formMetaData = MetaDataServiceHelper.GetFormMetaData(base.Context, this.billFormID);
						BaseDataField baseDataField = formMetaData.BusinessInfo.GetField(text2) as BaseDataField;
						string a = baseDataField.LookUpObject.FormId;
						this.SetSubFieldList(a);
					}
				}
			}
		}

		public override void BeforeF7Select(BeforeF7SelectEventArgs e)
		{
		}

		public override void ButtonClick(ButtonClickEventArgs e)
		{
			string text = e.Key.ToUpperInvariant();
			if (text != null && text == "FBTNOK" && this.CheckInput())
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

		private bool CheckInput()
		{
			string text = Convert.ToString(base.View.Model.GetValue("FField"));
			string text2 = Convert.ToString(base.View.Model.GetValue("FBaseDataPropField"));
			bool result;
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(text))
			{
				base.View.ShowMessage(ResManager.LoadKDString("字段值无效", "0011019000002950", SubSystemType.BASE, new object[0]), MessageBoxType.Notice);
				result = false;
			}
			else if (this.fieldType == "2" && ObjectUtils.IsNullOrEmptyOrWhiteSpace(text2))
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
			string arg = string.Format("{0}{1}{2}", fieldKey, "^", subfieldKey);
			if (this.fieldList == null || this.subfieldList == null)
			{
				base.View.ReturnToParentWindow(null);
			}
			else
			{
				Field field = this.fieldList.FirstOrDefault((Field p) => p.Key.Equals(fieldKey));
				Field field2 = this.subfieldList.FirstOrDefault((Field p) => p.Key.Equals(subfieldKey));
				if (field != null && field2 != null)
				{
					LocaleValue localeValue = field.Entity.Name.Clone() as LocaleValue;
					localeValue.Merger(field.Name, ".", true);
					LocaleValue other = field2.Entity.Name.Clone() as LocaleValue;
					other.Merger(field2.Name, ".", true);
					localeValue.Merger(other, "_", true);
					JSONObject jsonobject = new JSONObject();
					jsonobject.Add("billFormID", this.billFormID);
					jsonobject.Add("field", localeValue.ToString());
					jsonobject.Add("fieldKey", arg);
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
				base.View.ReturnToParentWindow(null);
				return;
			}
			if (this.fieldList == null)
			{
				base.View.ReturnToParentWindow(null);
				return;
			}
			Field field = this.fieldList.FirstOrDefault((Field p) => p.Key.Equals(fieldKey));
			if (field != null)
			{
				LocaleValue localeValue2 = field.Entity.Name.Clone() as LocaleValue;
				localeValue2.Merger(field.Name, ".", true);
				JSONObject jsonobject2 = new JSONObject();
				jsonobject2.Add("billFormID", this.billFormID);
				jsonobject2.Add("field", field.Entity.Name + "." + field.Name);
				jsonobject2.Add("fieldKey", fieldKey);
				jsonobject2.Add("fieldName", localeValue2);
				base.View.ReturnToParentWindow(jsonobject2);
				return;
			}
			base.View.ReturnToParentWindow(null);
		}

		public virtual bool AcceptBillTypeControl(Field field)
		{
			bool result = false;
			string text = this.typeValue;
			if (text != null)
			{
				switch (text)
				{
					case "BillText":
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
						result = (field is ComboField && !(field is ItemClassTypeField));
						break;
					case "BaseData":
						IVersionChanged versionChanged = VersionChangedFactory.Creator(base.Context);
						bool isStandardEdition = versionChanged.IsStandardEdition(base.Context);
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
			List<EnumItem> list = new List<EnumItem>();
			list.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
			{
				EnumId = "",
				Value = "",
				Caption = new LocaleValue("", base.View.Context.UserLocale.LCID)
			});
			this.fieldList = new List<Field>();
			if (!string.IsNullOrWhiteSpace(billFormID))
			{
				FormMetadata formMetaData = MetaDataServiceHelper.GetFormMetaData(base.Context, billFormID);
				if (StringUtils.EqualsIgnoreCase(this.typeValue, "Seq"))
				{
					List<Entity> list2 = (from p in formMetaData.BusinessInfo.Entrys
						where p.SeqFieldKey != null
						select p).ToList<Entity>();
					this.dField = new Dictionary<string, KeyValuePair<string, object>>();
					int num = 0;
					foreach (Entity item in list2)
					{
						LocaleValue other = item.Name.Clone() as LocaleValue;
						other.Merger(ResManager.LoadKDString("序号", "0011019000003152", SubSystemType.BASE, new object[0]), ".", true);
						list.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
						{
							EnumId = item.SeqFieldKey + num.ToString(),
							Value = item.SeqFieldKey + num.ToString(),
							Caption = other
						});
						this.dField.Add(item.SeqFieldKey + num.ToString(), new KeyValuePair<string, object>(item.EntryName + item.SeqFieldKey, other));
						num++;
					}
				}
				else
				{
					List<Field> fieldList = formMetaData.BusinessInfo.GetFieldList();
					this.fieldList = (from p in fieldList
					where this.AcceptBillTypeControl(p) && !(p is ProxyField)
					select p).ToList<Field>();
					foreach (Field field2 in this.fieldList)
					{
						LocaleValue other3 = field2.Entity.Name.Clone() as LocaleValue;
						other3.Merger(field2.Name, ".", true);
						list.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
						{
							EnumId = field2.Key,
							Value = field2.Key,
							Caption = other3
						});
					}
				}
			}
			list = (from p in list
			orderby p.Caption
			select p).ToList<EnumItem>();
			comboFieldEditor.SetComboItems(list);
		}

		private void SetBaseDataFieldList(string billFormID)
		{
			ComboFieldEditor comboFieldEditor = base.View.GetFieldEditor("FField", 0) as ComboFieldEditor;
			List<EnumItem> list = new List<EnumItem>();
			list.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
			{
				EnumId = "",
				Value = "",
				Caption = new LocaleValue("", base.View.Context.UserLocale.LCID)
			});
			this.fieldList = new List<Field>();
			if (!string.IsNullOrWhiteSpace(billFormID))
			{
				FormMetadata formMetaData = MetaDataServiceHelper.GetFormMetaData(base.Context, billFormID);
				this.fieldList = (from p in formMetaData.BusinessInfo.GetFieldList()
				where p is BaseDataField && !(p is ProxyField)
				select p).ToList<Field>();
				foreach (Field field in this.fieldList)
				{
					LocaleValue other = field.Entity.Name.Clone() as LocaleValue;
					other.Merger(field.Name, ".", true);
					list.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
					{
						EnumId = field.Key,
						Value = field.Key,
						Caption = other
					});
				}
			}
			list = (from p in list
			orderby p.Caption
			select p).ToList<EnumItem>();
			comboFieldEditor.SetComboItems(list);
		}

		private void SetSubFieldList(string billFormID)
		{
			ComboFieldEditor comboFieldEditor = base.View.GetFieldEditor("FBaseDataPropField", 0) as ComboFieldEditor;
			List<EnumItem> list = new List<EnumItem>();
			list.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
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
				this.subfieldList = (from p in fieldList
				where this.AcceptBillTypeControl(p) && !(p is ProxyField)
				select p).ToList<Field>();
				foreach (Field field in this.subfieldList)
				{
					LocaleValue other = field.Entity.Name.Clone() as LocaleValue;
					other.Merger(field.Name, ".", true);
					list.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
					{
						EnumId = field.Key,
						Value = field.Key,
						Caption = other
					});
				}
			}
			list = (from p in list
			orderby p.Caption
			select p).ToList<EnumItem>();
			comboFieldEditor.SetComboItems(list);
		}
	}
}

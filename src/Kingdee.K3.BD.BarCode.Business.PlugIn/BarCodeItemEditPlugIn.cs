/*
 * Handles the barcode-attribute form, whose entry rows link a business object (FBILLFORMID) to one
 * of its fields. A field is chosen by pressing F7 on FFIELD, which opens the BarCodeField dialog;
 * AfterShowLock writes the dialog's result into the row it was opened from. DataChanged reverts
 * any FFIELD change made while IsSetFieldKey is false, so the field text changes only on load or
 * through the dialog's writes, which set the flag around them. A pick is refused if another
 * barcode-attribute record already maps the same business-object field, and a save is refused if
 * two rows share a business object. Changing FType clears all entry rows.
 */
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    using Kingdee.BOS;
    using Kingdee.BOS.App.Data;
    using Kingdee.BOS.Core.Bill.PlugIn;
    using Kingdee.BOS.Core.Bill.PlugIn.Args;
    using Kingdee.BOS.Core.DependencyRules;
    using Kingdee.BOS.Core.DynamicForm;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
    using Kingdee.BOS.Core.Metadata;
    using Kingdee.BOS.Core.Metadata.EntityElement;
    using Kingdee.BOS.Core.Metadata.FieldElement;
    using Kingdee.BOS.JSON;
    using Kingdee.BOS.Orm.DataEntity;
    using Kingdee.BOS.Resource;
    using Kingdee.BOS.ServiceHelper;
    using Kingdee.K3.BD.BarCode.ServiceHelper;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    public class BarCodeItemEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 当前操作的单据行数
        /// </summary>
        private int RowIndex = -1;

        /// <summary>
        /// 是否设置字段Key
        /// </summary>
        private bool IsSetFieldKey;
        
        /// <summary>
        /// 初始化事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            // Registers a rule on the FEntity rows: whenever FFieldName changes, SetFieldValue
            // runs for that row.
            this.View.RuleContainer.AddPluginRule("FEntity", RaiseEventType.DataChanged, SetFieldValue, new string[] { "FFieldName" });
            base.OnInitialize(e);
        }

        private void SetFieldValue(DynamicObject row, object dynamicRow)
        {
            // Copies the row's FieldName into its Field property, so the two stay equal after each
            // FFieldName change.
            row["Field"] = row["FieldName"].ToString();
        }

        /// <summary>
        /// 加载数据后处理
        /// </summary>
        /// <param name="e"></param>
        public override void AfterLoadData(EventArgs e)
        {
            base.AfterLoadData(e);
            // Loaded values for FFIELD must not be reverted, so the guard is lifted while data
            // loads; AfterBindData turns it back on.
            this.IsSetFieldKey = true;
        }

        /// <summary>
        /// 初始化单据类型过滤
        /// </summary>
        private void InitBillNameFilter()
        {
            Field field = this.View.BusinessInfo.GetField("FBILLFORMID");
            // Applies the barcode business-object filter to the FBILLFORMID lookup; it is
            // reapplied each time data is bound.
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(this.Context, (BaseDataField)field);
        }

        /// <summary>
        /// 数据刷新事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // From here on, direct edits to FFIELD are reverted in DataChanged.
            this.IsSetFieldKey = false;
            InitBillNameFilter();
        }

        /// <summary>
        /// 字段值改变事件处理
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            switch (e.Field.Key.ToUpperInvariant())
            {
                case "FTYPE":
                    // The type is passed to the field dialog, so rows chosen under the old type
                    // are all removed.
                    this.View.Model.DeleteEntryData("FEntity");
                    break;
                case "FBASEDATA":
                case "FBILLFORMID":
                    break;
                case "FFIELD":
                    // The old value is restored in the same row. The write is wrapped in
                    // BeginIniti/EndIniti so it is made in initialisation mode rather than as a
                    // normal user edit.
                    if (!IsSetFieldKey)
                    {
                        this.View.Model.BeginIniti();
                        this.View.Model.SetValue(e.Field.Key, e.OldValue, e.Row);
                        this.View.Model.EndIniti();
                    }
                    break;
            }
        }

        /// <summary>
        /// 字段过滤前事件处理
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            // The header type and field source type are read once and passed to the dialog.
            string sType = this.Model.GetValue("FType").ToString();
            string sFieldSrcType = this.Model.GetValue("FFieldSrcType").ToString();
            switch (e.FieldKey.ToUpperInvariant())
            {
                case "FFIELD":
                    this.RowIndex = e.Row;
                    DynamicObject doBillForm = this.View.Model.GetValue("FBILLFORMID", this.RowIndex) as DynamicObject;
                    string sBillFormID = doBillForm == null ? "" : doBillForm["Id"].ToString();
                    // For these seven types the field dialog is not opened, and the user is asked
                    // to change the type.
                    if (sType.Equals("RegChar") || sType.Equals("NowDate") || sType.Equals("DayOfYear") || sType.Equals("FlowYear") ||
                            sType.Equals("FlowMonth") || sType.Equals("FlowDate") || sType.Equals("FlowNo"))
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("请调整类型！", "0011019000003153", SubSystemType.BD));
                    }
                    else if (!string.IsNullOrWhiteSpace(sBillFormID))
                    {
                        // The row's current field key is passed so the dialog knows the existing
                        // selection.
                        string sFieldKeyName = Convert.ToString(this.View.Model.GetValue("FFieldKey", this.RowIndex));
                        DynamicFormShowParameter showParameter = new DynamicFormShowParameter();
                        // Only one field can be picked, and the dialog's result is handled by
                        // AfterShowLock.
                        showParameter.MultiSelect = false;// 对话框父页面ID
                        showParameter.ParentPageId = this.View.PageId;
                        showParameter.FormId = "BarCodeField";
                        showParameter.CustomParams.Add("BillFormID", sBillFormID);
                        showParameter.CustomParams.Add("TypeValue", sType);
                        showParameter.CustomParams.Add("FieldType", sFieldSrcType);
                        showParameter.CustomParams.Add("FieldKey", sFieldKeyName);
                        this.View.ShowForm(showParameter, new Action<FormResult>(this.AfterShowLock));
                    }
                    else
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("请先选择业务对象！", "0011019000003263", SubSystemType.BD));
                    }
                    break;
            }
            // The base handler runs after the custom handling for every field key, not only
            // FFIELD.
            base.BeforeF7Select(e);
        }

        /// <summary>
        /// 选择字段后处理
        /// </summary>
        /// <param name="result"></param>
        protected void AfterShowLock(FormResult result)
        {
            if (result.ReturnData != null)
            {
                JSONObject json = result.ReturnData as JSONObject;
                // An unsaved record has no primary key and gives 0, so the duplicate query then
                // excludes no record.
                long iFID = Convert.ToInt64(this.View.Model.GetPKValue());
                Dictionary<string, string> dicExistFields = GetFieldAndBarCodeFieldRelation((Convert.ToString(json["billFormID"])), iFID);
                // The chosen field key must not already be mapped by another barcode-attribute
                // record for the same business object. If it is, the error names the existing
                // attribute and the row is left unchanged.
                if (dicExistFields != null && dicExistFields.Count > 0 && dicExistFields.ContainsKey(Convert.ToString(json["fieldKey"])))
                {
                    string tips = ResManager.LoadKDString("当前选中字段【{0}】已经存在条码属性【{1}】,不允许重复维护", "cd753d70cca449a9", "APP_ISVPAAC2016062210550");
                    this.View.ShowErrMessage(string.Format(tips, json["field"], dicExistFields[(Convert.ToString(json["fieldKey"]))]));
                }
                else
                {
                    this.View.Model.SetValue("FBILLFORMID", (json["billFormID"]), RowIndex);
                    // The guard is lifted only for the FField write, so DataChanged keeps this
                    // value; the key and name writes are not guarded.
                    this.IsSetFieldKey = true;
                    this.View.Model.SetValue("FField", (json["field"]), RowIndex);
                    this.IsSetFieldKey = false;
                    this.View.Model.SetValue("FFieldKey", (json["fieldKey"]), RowIndex);
                    this.View.Model.SetValue("FFieldName", (json["fieldName"]), RowIndex);
                }
            }
            else
            {
                // A null result, for example when the dialog closes without a selection, clears
                // the row's field, key and name.
                this.IsSetFieldKey = true;
                this.View.Model.SetValue("FField", "", RowIndex);
                this.IsSetFieldKey = false;
                this.View.Model.SetValue("FFieldKey", "", RowIndex);
                this.View.Model.SetValue("FFieldName", "", RowIndex);
            }
        }

        /// <summary>
        /// 根据基础资料ID查询对象，并且根据查询的对象根据业务对象字段属性动态填充Combox类型
        /// </summary>
        /// <param name="oBaseData">基础资料ID</param>
        private void SetComboxValue(object oBaseData)
        {
            // Fills the FBaseDataItem combo, in row 0, with the fields of the first entity of the
            // given form. Each item uses the field key as its id and value, with the caption
            // "EntityName.FieldName".
            List<EnumItem> items = new List<EnumItem>();
            ComboFieldEditor fieldEditor = this.View.GetFieldEditor("FBaseDataItem", 0) as ComboFieldEditor;
            if (oBaseData != null && !string.IsNullOrEmpty(oBaseData.ToString()))
            {
                FormMetadata formInfo = (FormMetadata)MetaDataServiceHelper.GetFormMetaData(base.Context, oBaseData.ToString());
                // Only the first entity of the form's business info is read; fields of other
                // entities are not offered.
                List<Field> fields = formInfo.BusinessInfo.Entrys.FirstOrDefault().Fields;
                foreach (Field field in fields)
                {
                    LocaleValue name = field.Entity.Name.Clone() as LocaleValue;
                    name.Merger(field.Name, ".");
                    items.Add(new EnumItem(new DynamicObject(EnumItem.EnumItemType))
                    {
                        EnumId = field.Key,
                        Value = field.Key,
                        Caption = name
                    });
                }
            }
            fieldEditor.SetComboItems(items);
            // A default is selected only when there is more than one item, so a single-item list
            // stays without a value.
            if (items != null && items.Count > 1)
            {
                fieldEditor.SetValue(items.FirstOrDefault().EnumId);
            }
            this.View.UpdateView("FBaseDataItem");
        }

        /// <summary>
        /// 关联数据校验
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);

            // Rows are checked in order and rows without a business object are skipped. The first
            // repeat cancels the save: if rows 1 and 3 share an object, the message gives row 3's
            // Seq and that object's name.
            int FEntityNum = this.View.Model.GetEntryRowCount("FEntity");
            EntryEntity entity = this.View.BillBusinessInfo.GetEntryEntity("FEntity");
            Dictionary<string, string> dic = new Dictionary<string, string>();
            for (int i = 0; i < FEntityNum; i++)
            {
                DynamicObject BillForm = this.View.Model.GetValue("FBILLFORMID", i) as DynamicObject;
                if (BillForm != null)
                {
                    string Id = Convert.ToString(BillForm["Id"]);
                    string Name = Convert.ToString(BillForm["Name"]);
                    if (!dic.ContainsKey(Id))
                    {
                        dic.Add(Id, Convert.ToString(i));
                    }
                    else
                    {
                        DynamicObject entityDataObject = this.View.Model.GetEntityDataObject(entity, i);
                        string str = ResManager.LoadKDString("当前条码属性第【{0}】行存在重复的业务对象【{1}】，不允许保存", "2de11cf33cc949c5", "APP_ISVPAAC2016062210550");
                        string text = string.Format(str, entityDataObject["Seq"], Name);
                        this.View.ShowErrMessage(text);
                        e.Cancel = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// 获取业务对字段及条码属性关系
        /// </summary>
        /// <param name="tagBillFormID">业务对象</param>
        /// <param name="FID">条码属性ID</param>
        /// <returns></returns>
        private Dictionary<string, string> GetFieldAndBarCodeFieldRelation(string tagBillFormID, long FID)
        {
            // Builds a map from field key to barcode-attribute name for every entry row of the
            // given business object. When FID is greater than zero, rows of that record are
            // excluded so a record does not collide with itself.
            Dictionary<string, string> dicExistFields = new Dictionary<string, string>();

            string sqlExistField = $@"SELECT V1.FFIELDKEY,V2.FBARCODEFIELDKEY,V3.FNAME FROM T_BD_BARCODEITEMENTRY V1 
                                LEFT JOIN T_BD_BARCODEITEM V2 ON V1.FID=V2.FID 
                                LEFT JOIN T_BD_BARCODEITEM_L V3 ON V2.FID=V3.FID
                                WHERE v1.FBILLFORMID=@tagBillFormID ";

            List<SqlParam> param = new List<SqlParam>();
            param.Add(new SqlParam("@tagBillFormID", KDDbType.String, tagBillFormID));
            // The business object and record id are passed as bound parameters, not concatenated
            // into the SQL.
            if (FID > 0)
            {
                sqlExistField += " AND v1.FID<>@FID";
                param.Add(new SqlParam("@FID", KDDbType.Int64, FID));
            }
            using (IDataReader resExit = DBUtils.ExecuteReader(this.Context, sqlExistField, param))
            {
                while (resExit.Read())
                {
                    string fieldKey = Convert.ToString(resExit["FFIELDKEY"]);
                    string barCodeFieldKey = Convert.ToString(resExit["FBARCODEFIELDKEY"]);
                    string barCodeItemName = Convert.ToString(resExit["FNAME"]);
                    // If a field key appears more than once, for example through several rows of
                    // the _L name table, the first name read is kept.
                    if (!dicExistFields.ContainsKey(fieldKey))
                    {
                        dicExistFields.Add(fieldKey, barCodeItemName);
                    }
                }
            }
            return dicExistFields;
        }
    }
}

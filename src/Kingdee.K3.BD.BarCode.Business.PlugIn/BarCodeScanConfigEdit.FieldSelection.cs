using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.App.Data;

using Kingdee.BOS.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS;



namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodeScanConfigEdit : AbstractBillPlugIn
    {
        int RowIndex = -1;

        String billFormID = String.Empty;

        /// <summary>
        /// 选中单据字段结果回写操作
        /// </summary>
        /// <param name="result"></param>
        /// <param name="rowCount"></param>
        private void GetSlectedFieldsResult(FormResult result, int rowCount, bool isMutilSelect, string formId,string EntryName)
        {
            // If the field list returns no JSON object, nothing is written.
            JSONObject jsonObject = result.ReturnData as JSONObject;
            if (jsonObject == null)
                return;
            List<string> fieldKeys = jsonObject.Get("FieldKey") as List<String>;
            Entity rentity = View.BusinessInfo.GetEntity(EntryName);
            // BilFormId is "" when no target bill is set, so the UN_Packaging rule below never
            // applies then.
            var BilFormId = this.View.Model.GetValue("FTARGETBILL") is DynamicObject?  Convert.ToString((this.View.Model.GetValue("FTARGETBILL") as DynamicObject)["Id"]):"";
            foreach (var fieldKey in fieldKeys)
            {
                // Each selected key gets a new row inserted at rowCount, and rowCount then
                // advances, so the keys fill consecutive rows. For example, rowCount 3 with two
                // keys fills rows 3 and 4.
                this.View.Model.CreateNewEntryRow(rentity, rowCount);

                var field = MetaDataServiceHelper.GetFormMetaData(this.Context, formId).BusinessInfo.GetField(fieldKey);

                // 当字段没有被找到，退出
                if (field == null)
                    break;

                if (StringUtils.EqualsIgnoreCase(EntryName, "FEntity"))
                {
                    // 当前扫描字段
                    View.Model.SetValue("Field", field.Name.ToString(), rowCount);
                    View.Model.SetValue("FFieldKey", field.Key, rowCount);

                    // 当前扫描字段显示
                    View.Model.SetValue("FFieldName", field.FieldName.ToString(), rowCount);



                    // Lot fields are left out of the base-data test, so FShowName stays disabled
                    // for them.
                    if ((field is BaseDataField && !(field is LotField)) || (field is RelatedFlexGroupField) || (field is AssistantField))
                    {
                        // 扫描显示可编辑
                        Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel.FieldEditor fieldEditor = View.GetFieldEditor("FShowName", rowCount);
                        fieldEditor.Enabled = true;
                    }
                    else
                    {
                        // 扫描显示可编辑
                        FieldEditor fieldEditor = View.GetFieldEditor("FShowName", rowCount);
                        fieldEditor.Enabled = false;
                    }

                    // Bill numbers and material fields lock both source and inventory editors, but
                    // only on bills that define FFromSource.
                    if (field is BillNoField || (field is BaseDataField && StringUtils.EqualsIgnoreCase(((BaseDataField)field).LookUpObject.FormId.ToString(), "BD_MATERIAL")))
                    {

                        // 扫描来源、仓位(基础资料字段)
                        var fromSource = View.BillBusinessInfo.GetField("FFromSource");
                        if (fromSource != null)
                        {
                            Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel.FieldEditor fieldEditor = View.GetFieldEditor("FFromSource", rowCount);
                            fieldEditor.Enabled = false;

                            Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel.FieldEditor inventoryFieldEditor = View.GetFieldEditor("FFormInventory", rowCount);
                            inventoryFieldEditor.Enabled = false;
                        }
                    }

                    // Header fields lock only the source editor, and the inventory editor keeps
                    // whatever state it already has.
                    if (field.Entity != null && (field.Entity is HeadEntity))
                    {
                        // 扫描来源、仓位(基础资料字段)
                        var fromSource = View.BillBusinessInfo.GetField("FFromSource");
                        if (fromSource != null)
                        {
                            Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel.FieldEditor fieldEditor = View.GetFieldEditor("FFromSource", rowCount);
                            fieldEditor.Enabled = false;
                        }
                    }

                    // 重写扫描
                    if (field is BillNoField || ((field is BaseDataField) && (StringUtils.EqualsIgnoreCase(((BaseDataField)field).LookUpObject.FormId.ToString(), "BD_MATERIAL") || StringUtils.EqualsIgnoreCase(((BaseDataField)field).LookUpObject.FormId.ToString(), "BD_STOCK"))) || ((field is RelatedFlexGroupField) && StringUtils.EqualsIgnoreCase(((RelatedFlexGroupField)field).BDFlexType.FormId,"BD_FLEXVALUESDETAIL")))
                    {
                        // Bill numbers, material or stock base data, and flex fields of
                        // BD_FLEXVALUESDETAIL cannot be rewritten. Every other field can.
                        FieldEditor fieldEditor = View.GetFieldEditor("FRewirteBarcode", rowCount);
                        fieldEditor.Enabled = false;
                    }
                    else
                    {
                        // 重写
                        FieldEditor fieldEditor = View.GetFieldEditor("FRewirteBarcode", rowCount);
                        fieldEditor.Enabled = true;
                    }


                    // Only FInstalledQty on a UN_Packaging target hides the list option. Every
                    // other case re-enables it.
                    if ((StringUtils.EqualsIgnoreCase(BilFormId, "UN_Packaging")) && (StringUtils.EqualsIgnoreCase(field.Key, "FInstalledQty")))
                    {
                        FieldEditor fieldEditor = View.GetFieldEditor("FIsShowList", rowCount);
                        fieldEditor.Enabled = false;
                    }
                    else
                    {
                        FieldEditor fieldEditor = View.GetFieldEditor("FIsShowList", rowCount);
                        fieldEditor.Enabled = true;
                    }

                    // Property fields disable both match options. There is no else branch, so
                    // other fields leave those editors untouched.
                    if (field is BasePropertyField)
                    {
                        FieldEditor fieldEditor = View.GetFieldEditor("FIsMatch", rowCount);
                        FieldEditor fieldEditor1 = View.GetFieldEditor("FUNIsRecmdMatch", rowCount);
                        fieldEditor.Enabled = false;
                        fieldEditor1.Enabled = false;
                    }
                }
                else if (StringUtils.EqualsIgnoreCase(EntryName, "FEntitySourceField"))
                {

                    // Source-field rows store only the key and name, and no editor states change.
                    View.Model.SetValue("FSrcFieldKey", field.Key, rowCount);
                    View.Model.SetValue("FSrcFieldNameL", field.Name.ToString(), rowCount);

                }
                rowCount++;
            }
        }

        /// <summary>
        /// The entry name decides which entities the field list offers. Source fields are limited
        /// to FBillHead, and FA_CHANGE also offers FAllocateEntity. Otherwise HEADENTITY is not
        /// passed.
        /// </summary>
        private void OpenFileFieldSelect(int rowCount, bool isMutilSlect, string formId, string EntryName)
        {

            // 构造动态表单参数
            DynamicFormShowParameter dynamicFormShowParameter = new DynamicFormShowParameter();

            dynamicFormShowParameter.PageId = Guid.NewGuid().ToString();

            // 设置要显示文件字段列表的表单ID
            dynamicFormShowParameter.FormId = "UN_ScanConfigFiledsInfo";

            dynamicFormShowParameter.CustomParams.Add("FORMID", formId);

            if (StringUtils.EqualsIgnoreCase(EntryName, "FEntitySourceField"))
            {
                dynamicFormShowParameter.CustomParams.Add("HEADENTITY", "FBillHead");
            }
            else if (StringUtils.EqualsIgnoreCase(formId, "FA_CHANGE"))
            {
                dynamicFormShowParameter.CustomParams.Add("HEADENTITY", "FBillHead,FAllocateEntity");
            }

            // 设置标题
            dynamicFormShowParameter.Caption = ResManager.LoadKDString("单据字段列表", "002014030005263", SubSystemType.BASE);

            // 显示字段列表表单
            View.ShowForm(dynamicFormShowParameter, (result) =>
            {
                // 返回操作
                this.GetSlectedFieldsResult(result, rowCount, true, formId, EntryName);

            });
        }


        public void SetComboField()
        {
            var comboFieldEditor = null as ComboFieldEditor;
            comboFieldEditor = this.View.GetControl<ComboFieldEditor>("FBillPrintTemplete");
            // If the control is not on the form, the template list is not set.
            if (comboFieldEditor != null)
            {
                comboFieldEditor.SetComboItems(_noteTemplates);
            }
        }

        public void SetBarcodeModelVaule()
        {
            var comboFieldEditor = View.GetControl<ComboFieldEditor>("FBarCodeModel");
            if (comboFieldEditor != null)
            {
                comboFieldEditor.SetComboItems(_defaultBarcodeTemplates);
            }
        }

        private void ShowScanForm()
        {
            ListShowParameter listShow = new ListShowParameter();
            ListRegularFilterParameter listRegularFilter = new ListRegularFilterParameter();
            // Only scan configs whose target bill is STK_Inventory are listed. Selection is
            // single, so only the first returned row is used.
            listRegularFilter.Filter = "FTARGETBILL='STK_Inventory' ";
            listShow.IsLookUp = true;
            listShow.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.SelBaseList);
            listShow.IsShowUsed = false;
            listShow.IsShowApproved = true;
            listShow.ParentPageId = this.View.PageId;
            listShow.MultiSelect = false;
            listShow.ListFilterParameter = listRegularFilter;
            listShow.FormId = "UN_SCAN";
            this.View.ShowForm(listShow, (result) =>
            {
                object selectRule = result.ReturnData;
                if (selectRule is ListSelectedRowCollection)
                {
                    ListSelectedRowCollection SelectedRows = selectRule as ListSelectedRowCollection;
                    if (SelectedRows != null && !ListUtils.IsEmpty(SelectedRows))
                    {
                        DynamicObject data = (SelectedRows[0].DataRow as DynamicObjectDataRow).DynamicObject;
                        // Both the name and the id are stored, so the display text and the
                        // reference stay paired.
                        this.Model.SetValue("FInvScanConfig", data["FNAME"]);
                        this.Model.SetValue("FInvScanConfigId", data["FID"]);

                    }
                }
            });
        }



        /// <para>获取辅助属性记录数据</para>
        private IEnumerable<DynamicObject> GetAllAuxProperty(Context context)
        {
            // Only property records with document status 'C' and forbidder id '0' are returned.
            string sqlParam = $@"SELECT FID FROM T_BD_FLEXAUXPROPERTY WHERE FDOCUMENTSTATUS='C' and FFORBIDDERID='0'";
            var ddrAuxProperty = DBUtils.ExecuteDynamicObject(context, sqlParam);
            return ddrAuxProperty.ToArray();
        }

        /// <summary>
        /// Appends one row per returned property that is not already in FEntity_AuxPty. Existing
        /// rows are kept, so repeated calls add no duplicates.
        /// </summary>
        private void SetAuxPtyEntry()
        {
            var entryAuxPty = this.View.BusinessInfo.GetEntity("FEntity_AuxPty");
            // Bills without the property entry are left unchanged.
            if (entryAuxPty == null) return;
            var ddrAuxProperty = GetAllAuxProperty(this.Context).ToArray();
            var fieldAuxPtyId = View.BusinessInfo.GetField("FAuxPropertyId");

            if (ddrAuxProperty != null && ddrAuxProperty.Count() > 0)
            {
                List<Int64> fList = ddrAuxProperty.Select(p => Convert.ToInt64(p["FID"])).ToList();
                foreach (Int64 auxPtyId in fList)
                {
                    var entity = this.View.Model.GetEntityDataObject(entryAuxPty).Where(p => Convert.ToInt64(p["AuxPropertyId_Id"]).Equals(auxPtyId)).FirstOrDefault();
                    if (entity == null)
                    {
                        // New rows always go after the current last row.
                        int row = this.View.Model.GetEntryRowCount("FEntity_AuxPty");
                        this.View.Model.CreateNewEntryRow(entryAuxPty, row);
                        this.View.Model.SetValue("FAuxPropertyId", auxPtyId, row);
                        // Runs the field's update logic so values that depend on the property id
                        // get filled for the new row.
                        this.View.InvokeFieldUpdateService("FAuxPropertyId", row);
                    }
                }
            }

            // The entry is refreshed even when no row was added.
            this.View.UpdateView("FEntity_AuxPty");
        }
    }
}

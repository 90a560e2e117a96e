/*
 * Lets the user pick fields of the BD_BarCodeMainFile form to fill the filter and query entries of
 * a print configuration. BeforeF7Select sends the FFilterField and FQueryField lookups to
 * OpenFileFieldSelect. That method loads and caches the barcode main file's field list and opens
 * the UN_ScanConfigFiledsInfo picker. In its callback it writes each chosen field's name and key
 * into the entry, adding rows as needed. The cached listBarcodeMainField must be filled before the
 * callback runs, which OpenFileFieldSelect does first.
 */
using Kingdee.BOS;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.App;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    ///  PDA条码主档打印配置表单插件
    /// </summary>
    [Description("PDA条码主档打印配置表单插件")]
    public class PDABarcodeMainPrintConfigEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 条码主档的所有字段
        /// </summary>
        private List<Field> listBarcodeMainField;

        /// <summary>
        /// 在打开基础资料选择界面前触发
        /// 根据条码主档信息设置条码取值方法过滤方案过滤信息实体中的字段标识（FFilterField）和条码取值方法过滤方案查询信息实体中的字段标识（FQueryField）的过滤
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            string CurFormId = "BD_BarCodeMainFile";
            //条码主档单据标识
            switch (e.FieldKey.ToLowerInvariant())
            {
                case "ffilterfield":
                    OpenFileFieldSelect(e.Row, CurFormId, "Filter");
                    break;
                case "fqueryfield":
                    OpenFileFieldSelect(e.Row, CurFormId, "Query");
                    break;
            }
        }

        /// <summary>
        /// 打开文件字段选择
        /// </summary>
        /// <param name="rowCount"></param>
        /// <param name="formId"></param>
        /// <param name="type"></param>
        private void OpenFileFieldSelect(int rowCount, string formId, string type)
        {
            // Loads the field list before the picker opens, since the callback searches it by key.
            GetBarcodeMainFieldList(this.Context);
            DynamicFormShowParameter dyFormParam = new DynamicFormShowParameter
            {
                PageId = Guid.NewGuid().ToString(),
                FormId = "UN_ScanConfigFiledsInfo"
            };
            dyFormParam.CustomParams.Add("FORMID", formId);
            // Only the Filter picker is given the IgnoreFieldType list of four field types.
            if (StringUtils.EqualsIgnoreCase(type, "Filter"))
            {
                List<string> ignoreList = new List<string>
                {
                    "RelatedFlexGroupField","BasePropertyField","ItemClassTypeField","ItemClassField"
                };
                dyFormParam.CustomComplexParams.Add("IgnoreFieldType", ignoreList);
            }
            dyFormParam.Caption = ResManager.LoadKDString("单据字段列表", "002014030005263", SubSystemType.BASE);
            this.View.ShowForm(dyFormParam, delegate (FormResult e)
            {
                JSONObject jsonObject = e.ReturnData as JSONObject;
                if (jsonObject != null)
                {
                    List<string> list = jsonObject.Get("FieldKey") as List<string>;
                    if (list != null && list.Count > 0)
                    {
                        foreach (var fieldKey in list)
                        {
                            // Keys are matched case-insensitively. A key with no matching field
                            // writes nothing and adds no row.
                            Field field = this.listBarcodeMainField.Where((Field b) => StringUtils.EqualsIgnoreCase(b.Key, fieldKey)).FirstOrDefault<Field>();
                            if (field != null)
                            {
                                // The type builds the field names: Filter gives FFilterField,
                                // FFilterFieldKey and FFilterFieldEntity, and Query gives the
                                // matching FQuery names.
                                this.Model.SetValue(string.Format("F{0}Field", type), field.Name.ToString(base.Context.UserLocale), rowCount);
                                this.Model.SetValue(string.Format("F{0}FieldKey", type), field.Key, rowCount); //键值
                                // A new row follows every key but the last. For example, three
                                // keys picked on row 2 fill rows 2, 3 and 4, inserting rows 3 and
                                // 4 along the way.
                                if (list.Count != 1 && fieldKey != list[list.Count - 1])
                                {
                                    rowCount++;
                                    this.Model.InsertEntryRow(string.Format("F{0}FieldEntity", type), rowCount);
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// 获取条码主档的所有字段
        /// </summary>
        /// <param name="context"></param>
        private void GetBarcodeMainFieldList(Context context)
        {
            // Caches the field list per instance. It is fetched again only while the list is null
            // or empty.
            if (this.listBarcodeMainField == null || this.listBarcodeMainField.Count <= 0)
            {
                FormMetadata formMetaData = Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetFormMetaData(context, "BD_BarCodeMainFile");
                this.listBarcodeMainField = formMetaData.BusinessInfo.GetFieldList();
            }
        }
    }
}

/*
 * Configures the GS1 barcode analyzing rule form. When a row's barcode attribute changes, that
 * row's format is set by number according to the attribute's type. When the format lookup opens,
 * its list is limited to format items whose item type fits the attribute type, and the list is
 * ordered by sequence. GetFieldFilter holds the type-to-item-type mapping used by the lookup.
 */
using System;
using System.ComponentModel;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    ///<summary>
    ///GS1条码基础配置表单插件
    ///</summary>
    [Description("1GS1条码基础配置表单插件")]
    [Kingdee.BOS.Util.HotUpdate]
    public class BarAnalyzingRuleEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// The changed row's attribute is read before the field key is checked, so this lookup runs
        /// on every data change. Its type is upper-cased, and a missing attribute yields "". An
        /// empty type reaches the default case and leaves the format unchanged.
        /// </summary>
        public override void DataChanged(DataChangedEventArgs e)
        {
            var fieldValue = this.Model.GetValue("FBarCodePropertyId", e.Row) as DynamicObject;
            var barTypeCode = fieldValue == null ? "" : fieldValue["Type"].ToString().ToUpperInvariant();
            switch (e.Field.Key.ToUpperInvariant())
            {
                //条码属性
                case "FBARCODEPROPERTYID":
                    if (null != barTypeCode)
                    {
                        switch (barTypeCode.ToUpperInvariant())
                        {
                            // Format numbers by type: CONST gets 1, DATETIME and NOWDATE get
                            // yyyy-MM-dd, and RANDOMCODE gets Numbers. The text-like types,
                            // GS1CHAR and GUIDCODE get Normal.
                            case "CONST":   //常量
                                this.Model.SetItemValueByNumber("FFormat", "1", e.Row);
                                break;
                            case "DATETIME":
                            case "NOWDATE": //日期数字格式化为yyyy-MM-dd，字符串格式直接赋值
                                this.Model.SetItemValueByNumber("FFormat", "yyyy-MM-dd", e.Row);
                                break;
                            case "BILLTEXT":
                            case "OTHER":
                            case "NUMBER":
                            case "BASEDATA":
                            case "BASEDATAITEM":
                            case "ASSISTANTDATA":
                            case "REGCHAR":
                                this.Model.SetItemValueByNumber("FFormat", "Normal", e.Row);
                                break;
                            case "GS1CHAR":
                                this.Model.SetItemValueByNumber("FFormat", "Normal", e.Row);
                                break;
                            // Sequence, day-of-year and flow types, like unknown types, keep
                            // whatever format the row already has.
                            case "SEQ":
                            case "DAYOFYEAR":
                            case "FLOWYEAR":
                            case "FLOWMONTH":
                            case "FLOWDATE":
                            case "FLOWNO":
                                break;
                            case "RANDOMCODE":
                                this.Model.SetItemValueByNumber("FFormat", "Numbers", e.Row);
                                break;
                            case "GUIDCODE":
                                this.Model.SetItemValueByNumber("FFormat", "Normal", e.Row);
                                break;
                            default:
                                break;
                        }
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only the FFormat lookup is handled. The built filter is joined with AND to any existing
        /// filter, so earlier conditions are kept. Sorting by FSeq applies even when no type filter
        /// was built.
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            string filter;
            switch (e.FieldKey.ToUpperInvariant())
            {
                
                case "FFORMAT":
                    if (this.GetFieldFilter(e.FieldKey, e.Row, out filter))
                    {
                        if (string.IsNullOrEmpty(e.ListFilterParameter.Filter))
                        {
                            e.ListFilterParameter.Filter = filter;
                        }
                        else
                        {
                            e.ListFilterParameter.Filter = e.ListFilterParameter.Filter + " AND " + filter;
                        }
                    }

                    e.ListFilterParameter.OrderBy = " FSeq ASC ";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns true only when a non-blank filter was produced. Text-like types map to item type
        /// Text, DATETIME and NOWDATE map to DateTime, and CONST maps to Number. Other types, such
        /// as GS1CHAR, RANDOMCODE or SEQ, yield no filter, so the lookup lists all formats. An
        /// empty field key also returns false.
        /// </summary>
        private bool GetFieldFilter(string fieldKey, int row, out string filter)
        {
            filter = "";
            if (string.IsNullOrWhiteSpace(fieldKey))
            {
                return false;
            }

            switch (fieldKey.ToUpper())
            {
                case "FFORMAT":
                    var fieldValue = this.Model.GetValue("FBarCodePropertyId", row) as DynamicObject;
                    if (fieldValue != null)
                    {
                        // Concatenating with "" turns a null Type into an empty string, which
                        // matches no case and leaves the filter empty.
                        string barcodeItemType = fieldValue["Type"] + "";
                        switch (barcodeItemType.ToUpperInvariant())
                        {
                            case "BILLTEXT":
                            case "OTHER":
                            case "BASEDATA":
                            case "BASEDATAITEM":
                            case "ASSISTANTDATA":
                            case "NUMBER":
                            case "REGCHAR":
                                filter = " FItemType = 'Text' ";
                                break;
                            case "DATETIME":
                            case "NOWDATE":
                                filter = " FItemType = 'DateTime' ";
                                break;
                            case "CONST":
                                filter = " FItemType = 'Number' ";
                                break;

                        }
                    }
                    break;
            }

            return !string.IsNullOrWhiteSpace(filter);
        }
    }
}

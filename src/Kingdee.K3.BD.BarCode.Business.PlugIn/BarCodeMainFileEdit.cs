/*
 * Drives the barcode main-file bill form. On initialize it fills the FBarCodeModel combo with
 * label templates, which are loaded once per plug-in instance. On load it copies the lot number
 * into Lot_Text without marking the bill changed, and during print preparation it fills lot
 * columns from Lot_Text when the lot has no reference. After a successful print it stamps the last
 * printer, date and print counters; after a successful forbid or enable it sets or clears the
 * forbid user and date, and saves the bill in both cases. Before saving, bills without a primary
 * key get new ids from the T_BD_BARCODEMAIN sequence.
 */
using Kingdee.BOS;
using Kingdee.BOS.Collections.Generic;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.BarCodeElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.Core.SCM.Enums;
using Kingdee.K3.Core.SCM.NoteTemplate;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using System.Data;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码主档业务端表单插件
    /// </summary>
    [Description("条码主档业务端表单插件")]
    public class BarCodeMainFileEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Backing field for NoteTemplates; null means the templates have not been loaded yet.
        /// </summary>
        private List<EnumItem> _noteTemplates = null;
        /// <summary>
        /// 条码标签模板
        /// </summary>
        public List<EnumItem> NoteTemplates
        {
            get
            {
                // Lazy load: the first read queries the templates valid for the "BARCODE"
                // subsystem, and later reads reuse that list. Templates added afterwards appear
                // only in a new plug-in instance.
                if (this._noteTemplates == null)
                {

                    this._noteTemplates = BarCodeCommonServiceHelper.GetValidNoteTemplatesBySubSys(this.View.Context, "BARCODE");
                }
                return this._noteTemplates;
            }
        }
        private ComboFieldEditor combox;

        #region 初始化、标注样式加载
        /// <summary>
        /// 初始化标签模板下拉列表
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // The editor at row index 0 is fetched. When no template is valid, the combo keeps
            // whatever items it already had.
            combox = this.View.GetFieldEditor<ComboFieldEditor>("FBarCodeModel", 0);//標籤
            if (this.NoteTemplates.Count > 0)
            {
                combox.SetComboItems(this.NoteTemplates);
            }
        }
        #endregion
        #region 打印

        /// <summary>
        /// 准备打印数据
        /// </summary>
        /// <param name="e"></param>
        public override void OnPrepareNotePrintData(PreparePrintDataEventArgs e)
        {
            var currentData = this.View.Model.DataObject;
            if (e.DynamicObjectType != null)
            {
                // dataRow is the first row of the print data. When the print data has no rows, it
                // is a new empty row of the same type that is not part of e.DataObjects.
                DynamicObject dataRow = new DynamicObject(e.DynamicObjectType);
                if (e.DataObjects.Count() > 0)
                {
                    dataRow = e.DataObjects[0];
                }
                //解析所有字段
                if (e.Fields != null)
                {

                    foreach (object obj in e.Fields)
                    {
                        string strKey = obj.ToString();
                        string realName = "";
                        object val = "";
                        // Only keys of the form "<field>.<sub>" are handled. The part before the
                        // dot is looked up as a field of this bill, and its PropertyName decides
                        // whether the key refers to the lot.
                        if (strKey.Contains("."))
                        {
                            string[] fields = strKey.Split('.');
                            string formid = fields[0];
                            string fieldkey = fields[1];
                            realName = this.View.BusinessInfo.GetField(formid).PropertyName; //数据库字段名
                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(realName))
                            {
                                //特别处理序列号/批号类型批号
                                if (realName.EqualsIgnoreCase("Lot") || realName.EqualsIgnoreCase("FLot"))
                                {
                                    // When Lot holds a reference object, the template's own value
                                    // is kept. Only a lot without a reference gets Lot_Text copied
                                    // into the print column. Example: key "FLot.FNumber" with Lot
                                    // empty and Lot_Text "B001" writes "B001" into column
                                    // "FLot_FNumber", provided the print row has that column.
                                    if (currentData.DynamicObjectType.Properties.Contains(realName))
                                    {
                                        DynamicObject refValue = currentData[realName] as DynamicObject;
                                        if (refValue != null)
                                        {
                                            continue;
                                        }
                                        val = currentData.DynamicObjectType.Properties.Contains("Lot_Text") ? currentData["Lot_Text"] : "";
                                        strKey = string.Format("{0}_{1}" , formid , fieldkey);
                                        if (!dataRow.DynamicObjectType.Properties.Contains(strKey))
                                        {
                                            continue;
                                        }
                                        dataRow[strKey] = val;
                                        continue;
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
        /// 打印完成后，更新最后打印人、最后打印日期及打印次数
        /// </summary>
        /// <param name="e"></param>
        public override void OnAfterPrint(AfterPrintEventArgs e)
        {
            base.OnAfterPrint(e);
            // The print result is parsed into JSON. Each entry in Items whose isSuccessfull value
            // reads as the string "True" counts as one successful print.
            JObject obj = BarCodePrintService.GetJsonObj(e);
            if (obj != null && obj["Items"] != null)
            {
                JArray items = obj["Items"] as JArray;
                foreach (JToken itemJson in items)
                {
                    //标识打印成功，则保存“最后打印人”“最后打印日期”等记录
                    if (Convert.ToString(itemJson["isSuccessfull"]).Equals("True"))
                    {
                        long userId = this.View.Context.UserId;
                        DateTime lastReferencePrintDate = DateTime.Now;
                        List<DynamicObject> updateBillObjs = new List<DynamicObject>();
                        var currentDObj = this.Model.DataObject;
                        // Counters are read from the bill currently in the model. Each successful
                        // item adds one to PrintCount and PrintNumber, sets the current user and
                        // time as last printer and date, saves, and refreshes. Two successful
                        // items therefore save twice and raise each counter by two.
                        int _PrintCount = Convert.ToInt32(currentDObj["PrintCount"]);
                        int _PrintNumber = Convert.ToInt32(currentDObj["PrintNumber"]);
                        updateBillObjs.Add(currentDObj);
                        foreach (DynamicObject itemDObj in updateBillObjs)
                        {
                            itemDObj["LastPrintUserId_Id"] = userId;
                            itemDObj["LastPrintDate"] = lastReferencePrintDate;
                            itemDObj["PrintCount"] = _PrintCount + 1;
                            itemDObj["PrintNumber"] = _PrintNumber + 1;
                        }
                        Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Save(this.View.Context, updateBillObjs.ToArray());
                        this.View.Refresh();
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// 禁用、反禁用后记录或清空禁用人和禁用日期
        /// </summary>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            // Each case acts only when the platform operation succeeded. It then stamps the bill
            // in the model, saves it again and reloads the view.
            switch (e.Operation.Operation.ToUpper())
            {
                case "FORBID":
                    if (e.OperationResult.IsSuccess)
                    {
                        DateTime updateTime = DateTime.Now;
                        Int64 updateId = this.Context.UserId;
                        IList<DynamicObject> updateBillObjs = new List<DynamicObject>();
                        var currentDObj = this.Model.DataObject;
                        updateBillObjs.Add(currentDObj);
                        foreach (DynamicObject itemDObj in updateBillObjs)
                        {
                            itemDObj["ForbidDate"] = updateTime;
                            itemDObj["ForbidUserId_Id"] = updateId;
                        }
                        Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Save(this.View.Context, updateBillObjs.ToArray());

                        this.View.Refresh();
                    }
                    break;
                case "ENABLE":
                    if (e.OperationResult.IsSuccess)
                    {
                        //清空禁用数据
                        IList<DynamicObject> updateBillObjs = new List<DynamicObject>();
                        var currentDObj = this.Model.DataObject;
                        updateBillObjs.Add(currentDObj);
                        foreach (DynamicObject itemDObj in updateBillObjs)
                        {
                            itemDObj["ForbidDate"] = null;
                            itemDObj["ForbidUserId_Id"] = 0;
                        }
                        Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Save(this.View.Context, updateBillObjs.ToArray());
                        this.View.Refresh();
                    }
                    break;
            }
            base.AfterDoOperation(e);
        }

        /// <summary>
        /// 条码条码主档的“批号”与“批号_Text”字段值联动，以便在物料大档中能显示条码主档的批号字段值
        /// </summary>
        public override void OnLoad(EventArgs e)
        {
            // A bill whose Lot reference is set but whose Lot_Text is blank gets the lot's Number
            // copied into Lot_Text. For example, a lot numbered "L01" with empty text yields
            // Lot_Text "L01". Resetting DataChanged keeps this copy from making an untouched bill
            // look modified.
            var currentDObj = this.Model.DataObject;
            if (currentDObj != null)
            {
                DynamicObject refValue = currentDObj["Lot"] as DynamicObject;
                string isNull = string.Empty;
                if (currentDObj["Lot_Text"] != null)
                {
                    isNull = currentDObj["Lot_Text"].ToString();
                }
                if (refValue != null && ObjectUtils.IsNullOrEmptyOrWhiteSpace(isNull))
                {
                    string bomcode = Convert.ToString(refValue["Number"]);
                    currentDObj["Lot_Text"] = bomcode;
                    this.Model.DataChanged = false;
                }
            }
            base.OnLoad(e);
        }

        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);
            // Only objects whose primary key is still 0 receive an id. Objects that already have
            // an id keep it, and null entries are skipped. Nothing happens when the save carries
            // no objects or the type has no primary key.
            var dObjs = e.DynamicObjects;
            if (dObjs.Count() == 0) { return; };
            DynamicObjectType dObjType = dObjs[0].DynamicObjectType;
            DynamicProperty pkField = dObjType.PrimaryKey;
            if (pkField == null) { return; };
            ForWriteList<DynamicObject> targetDObjs = new ForWriteList<DynamicObject>();
            foreach (DynamicObject dObj in dObjs)
            {
                if (dObj == null) { continue; };
                Int64 fid = Convert.ToInt64(pkField.GetValue(dObj));
                if (fid == 0)
                {
                    targetDObjs.Add(dObj);
                }
            }
            if (targetDObjs.Count > 0)
            {
                // 每次生成前，都先清除条码序列表，保证回填的条码主档内码最小是101
                BarCodeCommonServiceHelper.RepairBarCodeSeq(this.Context);
                // One sequence value is requested per new object, and the values are handed out in
                // list order. Three new bills get the three returned values in the order the bills
                // appear in e.DynamicObjects.
                IDBService iDBService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                var targetSeqFids = iDBService.GetSequenceInt64(this.Context, "T_BD_BARCODEMAIN", targetDObjs.Count()).ToList();
                var targetSeqEnumerator = targetSeqFids.GetEnumerator();
                foreach (var dObj in targetDObjs)
                {
                    // MoveNext must run before Current is read, because a fresh enumerator sits
                    // before the first value.
                    targetSeqEnumerator.MoveNext();
                    pkField.SetValue(dObj, targetSeqEnumerator.Current);
                }
            }
        }
    }
}

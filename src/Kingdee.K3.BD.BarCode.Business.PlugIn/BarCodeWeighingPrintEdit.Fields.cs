/*
 * Holds the state of a weighing-and-print bill form and turns readings from a serial-port scale
 * into the FWeighQty field. DataHandler_NaikesiTDPA takes a raw reading and cuts the weight out of
 * its tail. When the weight has changed, it writes the value to the model and the label, and it
 * calls CreateAndPrintAfterWeigh when FIsAutoPrint is on. The static predicates test rows for
 * package and checked flags. CreateBillConfirmContext carries what a message-box callback needs to
 * create data from a bill once the user answers Yes.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Enums;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper.Basic;
using Kingdee.K3.BD.BarCode.ServiceHelper.Task;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.SCM.App.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Web;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码称重打印表单插件
    /// </summary>
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {
        private string barcodeToPrint = string.Empty;
        List<DynamicObject> printDatas = new List<DynamicObject>();
        List<DynamicObject> newPrintDatas = new List<DynamicObject>();

        /// <summary>
        /// 打印类型:GS1......
        /// </summary>
        string printOperationType = string.Empty;

        /// <summary>
        /// -1 is not a valid list index, so no print row counts as current until this is assigned.
        /// </summary>
        int currPrintIndex = -1;

        /// <summary>
        /// 0口码 1:非GS1
        /// </summary>
        string flagPrintType = string.Empty;

        /// <summary>
        /// 打印权限
        /// </summary>
        string _permissionConst = string.Empty;

        /// <summary>
        /// 源单编号
        /// </summary>
        string _sourseBillNo = "";
        /// <summary>
        /// 关联表单识别码
        /// </summary>
        string _sFormId = string.Empty;

        /// <summary>
        /// 源单ID
        /// </summary>
        private string _sourceId = string.Empty;
        /// <summary>
        /// 源单单据体ID
        /// </summary>
        protected string _sourceEntryId = string.Empty;

        /// <summary>
        /// 源单关联实体
        /// </summary>
        protected string _sEntityKey = string.Empty;
        private ListSelectedRowCollection listData = new ListSelectedRowCollection();
        private String billPageId = String.Empty;
        

        Dictionary<string, BusinessInfo> _baseBusinessInfo = new Dictionary<string, BusinessInfo>();

        Dictionary<string, DynamicObject> _baseDataInfo = new Dictionary<string, DynamicObject>();
        /// <summary>
        /// 毛重
        /// </summary>
        string grossWeight = string.Empty;


        ///配置数据
        string DataConfig = string.Empty;

        //通讯对象引用
        SerialPort ComDevice = new SerialPort();

        int _proIncrement = 100;
        /// <summary>
        /// Expects the reading as hex text and uses only its last 24 characters: a 30-character
        /// buffer loses its first 6, and anything shorter than 24 is ignored.
        /// </summary>
        protected virtual void DataHandler_NaikesiTDPA(string data)
        {
            string str = string.Empty;
            if (data.Length > 23)
            {
                string strResult = data.Substring(data.Length - 24);

                // A kept tail that does not start with "2B" is dropped without any update.
                if (strResult.Substring(0, 2) == "2B")
                {
                    decimal strValue = new decimal(0);
                    str = HexStringToASCII(strResult);
                    // The weight text skips the first decoded character and the last two, then
                    // trims spaces; for a 12-character result that leaves characters 2 to 10.
                    string metroSectionCode = str.Substring(1, str.Length - 3).Trim();
                    // A length other than 12 is only logged; parsing still goes on with whatever
                    // was cut out.
                    if (str.Length != 12)
                    {
                        UNWLogger.Info(Context, "DataReceived", ResManager.LoadKDString("电子称串口传输数据格式不正确", "1b87ef2833d345d0", "APP_ISVPAAC2016062210550", new object[0]) + DateTime.Now.ToString());
                    }

                    // When parsing fails TryParse leaves 0, so an unreadable weight is written as
                    // 0 if the field held something else.
                    decimal.TryParse(metroSectionCode, out strValue);
                    decimal weight = Convert.ToDecimal(Model.GetValue("FWeighQty"));
                    // Model and label are touched only on a change, so repeated identical readings
                    // cause no update; the label turns red once a new value arrives.
                    if (strValue != weight)
                    {
                        Model.SetValue("FWeighQty", strValue);
                        View.GetControl("FLblWeighQty").SetCustomPropertyValue("forecolor", "#FF0000");
                        View.GetControl("FLblWeighQty").Text = Convert.ToString(strValue);
                    }
                    // Any exception on the auto-print path, including reading the FIsAutoPrint
                    // flag, is logged and swallowed, so the weight already written stays.
                    try
                    {
                        if (Model.GetValue("FIsAutoPrint").ToString() == "True")
                        {
                            CreateAndPrintAfterWeigh();
                        }
                    }
                    catch (Exception ox)
                    {

                        UNWLogger.Error(Context, "DataReceived", ResManager.LoadKDString("自动打印", "f21bd7efb82b4604", "APP_ISVPAAC2016062210550", new object[0]) + ox.Message, null);

                    }
                }
            }
        }

        /// <summary>
        /// 打开串口成功提示方法
        /// </summary>
        private void OpenResultSuccess()
        {
            View.ShowMessage("Open Success!");

        }

        /// <summary>
        /// 打开串口失败提示方法
        /// </summary>
        private void OpenResultFail(string data)
        {

            // A null message falls back to a generic error text.
            if (data != null)
            {
                View.ShowErrMessage(data);
            }
            else
            {
                View.ShowErrMessage("Unkonw Error!");
            }
        }
        /// <summary>
        /// The three FIsPackage checks are identical: a row counts as not a package when the
        /// value's text equals "False" in any letter case, and a null value throws when ToString is
        /// called on it.
        /// </summary>
        private static bool IsNotPackage(DynamicObject p)
        {
            return StringUtils.EqualsIgnoreCase(p["FIsPackage"].ToString(), "False");
        }
        private static bool IsNotPackageEntry(DynamicObject p)
        {
            return StringUtils.EqualsIgnoreCase(p["FIsPackage"].ToString(), "False");
        }
        private static bool IsNotPackageRow(DynamicObject p)
        {
            return StringUtils.EqualsIgnoreCase(p["FIsPackage"].ToString(), "False");
        }
        /// <summary>
        /// A row counts as checked when BillCheckBox reads "True" ignoring case.
        /// </summary>
        private static bool IsBillChecked(ExtendedDataEntity p)
        {
            return StringUtils.EqualsIgnoreCase(p.DataEntity["BillCheckBox"].ToString(), "True");
        }
        /// <summary>
        /// Converts the row's Seq value to an int for ordering or lookup.
        /// </summary>
        private static int GetRowSeq(ExtendedDataEntity p)
        {
            return Convert.ToInt32(p.DataEntity["Seq"]);
        }

        private sealed class CreateBillConfirmContext                       // to preserve the "this" connection when lifting a lambda
        {
            public string billNo;
            public CreateBillModel billArgObj;
            public List<DynamicObject> barcodeInfoList;
            public BarCodeWeighingPrintEdit plugIn;

            /// <summary>
            /// Does nothing unless the answer is Yes. The bill number goes into FBILLCODE, the
            /// plug-in packs the barcode rows into entry JSON, and CreateDataByBill returns a text
            /// whose first character is "1" on success.
            /// </summary>
            public void OnCreateBillConfirm(MessageBoxResult result)
            {
                if (result == MessageBoxResult.Yes)
                {
                    JObject billInfo = new JObject();
                    billInfo.Add(new JProperty("FBILLCODE", billNo));
                    JArray billEntryInfo = plugIn.PackEntryProperties(plugIn.Context, billArgObj, barcodeInfoList.ToArray<DynamicObject>());
                    BarCodeStockUpService service = new BarCodeStockUpService();
                    string err = string.Empty;
                    string message = service.CreateDataByBill(plugIn.Context, billInfo, billEntryInfo, billArgObj, out err);
                    // TrimStart removes every leading '1', not just the status character, so "11
                    // rows" would become " rows".
                    if (message.Substring(0, 1).Equals("1"))
                    {
                        message = message.TrimStart('1');
                        plugIn.View.ShowMessage(message);
                        // After success the form is refreshed, the FEntityToBar rows are cleared
                        // and DataChanged is reset, so the cleared grid is not treated as an
                        // unsaved edit.
                        plugIn.View.InvokeFormOperation(FormOperationEnum.Refresh);
                        plugIn.View.Model.DeleteEntryData("FEntityToBar");
                        plugIn.Model.DataChanged = false;
                    }
                    else
                    {
                        plugIn.View.ShowMessage(message);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Serializable pair of a configuration text and a count, marked so instances can be serialized
    /// as a whole.
    /// </summary>
    [Serializable]
    public class ElectronicScaleModel
    {

        /// <summary>
        /// 配置参数
        /// </summary>
        public string Conf { get; set; }

        /// <summary>
        /// 获取次数
        /// </summary>
        public int EffectiveFrequency { get; set; }
    }

}

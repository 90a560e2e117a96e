/*
 * Weighing part of a barcode print form plug-in: it works out middle and big box counts per row,
 * lets the user pick a scan configuration, reads weights from a serial-port scale, and turns a
 * weighing into barcodes that are created, packed into cartons and printed. Scale text builds up
 * in the grossWeight buffer through PortDataReceived and is parsed by SetNetWeight; when auto
 * print is on, SetNetWeight calls CreateAndPrintAfterWeigh, which goes on to CreateBarCode and
 * PrintBarCode. ShowScanConfigForm fills _sFormId and _billFormMetaData, and CreateBill later
 * passes _sFormId to the service calls. GlobalWeight and WeightCount persist between readings so
 * that a weight is acted on only once it has been stable long enough.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.BarCode.ServiceHelper.BarCodeBill;
using Kingdee.BOS.Resource;
using System.Data;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码称重打印表单插件。
    /// </summary>
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Fills FCenterCreateNumber, the number of middle boxes for a row. It divides a quantity
        /// by the row's middle box capacity and rounds up, then also fills FBigCreateNumber when
        /// the row has a big box rule and a nonzero big box capacity.
        /// </summary>
        private void CenterCalcCreateNumber(int RowIndex)
        {
            decimal CenterBoxQty = Convert.ToDecimal(this.View.Model.GetValue("FCenterBoxQty", RowIndex));
            // A zero or negative capacity never reaches the division: it shows a warning and sets
            // the count to 0, which also avoids dividing by zero.
            if (CenterBoxQty > 0)
            {
                decimal result = 0;
                // With three-level packing and FCreateOrder "1", the dividend is FCreateNumber; in
                // every other case it is the row quantity FQTY.
                if (barcodeSysParm.FThreeLevelPacking && barcodeSysParm.FCreateOrder.Equals("1"))
                {//生成顺序
                    decimal FCreateNumber = Convert.ToDecimal(this.View.Model.GetValue("FCreateNumber", RowIndex));
                    result = (FCreateNumber / CenterBoxQty);
                }
                else
                {
                    decimal curQty = Convert.ToDecimal(this.View.Model.GetValue("FQTY", RowIndex));
                    result = (curQty / CenterBoxQty);
                }
                int CenterCreateNumber = 0;
                // Convert.ToInt32 rounds to the nearest integer, and 1 is added only when that
                // result is still below the quotient, so this gives the ceiling: 10/3 = 3.33
                // becomes 3 and then 4, 3.6 becomes 4 and stays 4, and 3 stays 3.
                int quotient = Convert.ToInt32(result);
                if (quotient < result)
                {
                    CenterCreateNumber = quotient + 1;
                }
                else
                {
                    CenterCreateNumber = quotient;
                }
                this.View.Model.SetValue("FCenterCreateNumber", CenterCreateNumber, RowIndex);
                //计算大包
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.View.Model.GetValue("FBigBoxRule", RowIndex)) && Convert.ToDecimal(this.View.Model.GetValue("FBigBoxQty", RowIndex)) != 0)
                {
                    decimal bigBoxQty = Convert.ToDecimal(this.View.Model.GetValue("FBigBoxQty", RowIndex));
                    // Big boxes are counted from middle boxes, again rounded up: 4 middle boxes
                    // with 3 per big box gives Math.Ceiling(1.33) = 2.
                    decimal bigRresult = Math.Ceiling((decimal)CenterCreateNumber / bigBoxQty);
                    this.View.Model.SetValue("FBigCreateNumber", bigRresult, RowIndex);
                }
            }
            else
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("中包容量只能为正整数！", "0011019000003158", SubSystemType.BASE), "");
                this.View.Model.SetValue("FCenterCreateNumber", 0, RowIndex);
            }
        }

        /// <summary>
        /// Fills FBigCreateNumber for a row by dividing a quantity by the big box capacity
        /// FBigBoxQty and rounding up. It stops with a warning, writing nothing, when the capacity
        /// is negative, when the big box rule is empty or when the capacity is 0.
        /// </summary>
        private void BigCalcCreateNumber(int RowIndex)
        {
            decimal curQty = new decimal(0);
            // Under three-level packing with FCreateOrder "1", big boxes hold middle boxes, so the
            // dividend is the middle box count already stored in FCenterCreateNumber. Otherwise it
            // is FQTY.
            if (barcodeSysParm.FThreeLevelPacking && barcodeSysParm.FCreateOrder.Equals("1"))
            {
                curQty = Convert.ToDecimal(this.View.Model.GetValue("FCenterCreateNumber", RowIndex));
            }
            else
            {
                curQty = Convert.ToDecimal(this.View.Model.GetValue("FQTY", RowIndex));
            }
            decimal BigBoxQty = Convert.ToDecimal(this.View.Model.GetValue("FBigBoxQty", RowIndex));
            if (BigBoxQty < 0)
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("大包容量只能为正整数！", "0011019000003158", SubSystemType.BASE));
                return;
            }
            // This check runs after the negative check, so a zero capacity gets the empty-rule
            // warning and is never used as a divisor below.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.View.Model.GetValue("FBigBoxRule", RowIndex)) || Convert.ToDecimal(this.View.Model.GetValue("FBigBoxQty", RowIndex)) == 0)
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("大包条码规则为空，不允许计算大包生成数！", "0011019000003158", SubSystemType.BASE));
                return;
            }
            if((BigBoxQty > 0)&&(curQty > 0))
            {                
                decimal result = (curQty / BigBoxQty);
                int BigCreateNumber = 0;
                // Same round-up as in CenterCalcCreateNumber: quantity 25 with capacity 10 gives
                // 2.5, rounded to 2, which is less than 2.5, so the result is 3.
                int quotient = Convert.ToInt32(result);
                if (quotient < result)
                {
                    BigCreateNumber = quotient + 1;
                }
                else
                {
                    BigCreateNumber = quotient;
                }
                this.View.Model.SetValue("FBigCreateNumber", BigCreateNumber, RowIndex);
            }else
            {
                // Reached only when the quantity is 0 or negative, because the capacity is
                // positive by this point; the count is then forced to 0.
                this.View.Model.SetValue("FBigCreateNumber", 0, RowIndex);
            }
        }

        //显示扫描配置列表
        public void ShowScanConfigForm()
        {
            // Opens the UN_SCAN base list as a single-select lookup showing approved entries, and
            // loads the chosen scan configuration into the header.
            ListShowParameter param = new ListShowParameter();
            ListRegularFilterParameter listFilter = new ListRegularFilterParameter();
            // Lists only configurations whose source and target bills differ, whose FISASYNC and
            // FCHECK are '0', and whose target bill is none of the four forms named.
            listFilter.Filter = " FSOURCEEBILL!=FTARGETBILL AND FISASYNC = '0' AND FCHECK='0' AND FTARGETBILL NOT IN('SFC_OperationPlanning','SFC_OperationTransfer','SFC_OperationReport','UN_Packaging')";
            param.IsLookUp = true;
            param.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.BaseList);
            param.IsShowUsed = false;
            param.IsShowApproved = true;
            param.ParentPageId = View.PageId;
            param.MultiSelect = false;
            param.ListFilterParameter = listFilter;
            param.FormId = "UN_SCAN";
            // The callback runs with the lookup result; anything other than a non-empty
            // ListSelectedRowCollection, such as a cancelled lookup, leaves the form unchanged.
            this.View.ShowForm(param, delegate (FormResult result)
            {
                //获取用户选择的数据
                object returnData = result.ReturnData;
                //返回数据是否为空
                if (returnData is ListSelectedRowCollection)
                {
                    ListSelectedRowCollection listSelectedRowCollection = returnData as ListSelectedRowCollection;
                    if (listSelectedRowCollection != null && !ListUtils.IsEmpty(listSelectedRowCollection))
                    {
                        // Multi-select is off, so only the first selected row is read.
                        DynamicObject dy = ((DynamicObjectDataRow)listSelectedRowCollection.ToArray()[0].DataRow).DynamicObject;
                        this.Model.SetValue("FScanConfig", dy["FNAME"]);
                        this.Model.SetValue("FScanConfigId", dy["FID"]);
                        this.Model.SetValue("FSourceeBill", dy["FSOURCEEBILL_Id"]);
                        this.Model.SetValue("FTargetBill", dy["FTARGETBILL_Id"]);
                        // The source bill number and all FEntityToBill rows are cleared because
                        // they belonged to the previously chosen source bill type.
                        this.View.Model.SetValue("FSRCBILLNO", "");
                        this.View.Model.DeleteEntryData("FEntityToBill");
                        // _sFormId and the source form metadata are updated before SetDefRuleId is
                        // called, and CreateBill later passes _sFormId to the service calls.
                        _sFormId = Convert.ToString(dy["FSOURCEEBILL_Id"]);
                        _billFormMetaData = (FormMetadata)MetaDataServiceHelper.Load(Context, _sFormId, true);
                        //设置当前表单单据转换规则
                        SetDefRuleId();
                    }
                }

            });

        }

        /// <summary>
        /// 串口集合
        /// </summary>
        /// <returns></returns>
        public  List<EnumItem> GetComPort()
        {
            // Builds the port choices from the port names SerialPort.GetPortNames reports, then
            // appends any of COM1 to COM4 that are not among them. Reported ports COM3 and COM5
            // give COM3, COM5, COM1, COM2, COM4.
            List<EnumItem> enumItems = new List<EnumItem>();
            var currentPorts = SerialPort.GetPortNames();
            List<String> defaultPortName = new List<string>();
            foreach (string port in currentPorts)
            {
                defaultPortName.Add(port);
                EnumItem e = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                e.EnumId = port;
                e.Value = port;
                e.Caption = e.Caption = new LocaleValue(port);
                enumItems.Add(e);
            }
            // The fallback ports are added in fixed order, after the reported ones and only when
            // missing, so no name appears twice unless GetPortNames itself repeats one.
            if (!defaultPortName.Contains("COM1"))
            {
                EnumItem e1 = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                e1.EnumId = "COM1";
                e1.Value = "COM1";
                e1.Caption = e1.Caption = new LocaleValue("COM1");
                enumItems.Add(e1);
            }
            if (!defaultPortName.Contains("COM2"))
            {
                EnumItem e1 = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                e1.EnumId = "COM2";
                e1.Value = "COM2";
                e1.Caption = e1.Caption = new LocaleValue("COM2");
                enumItems.Add(e1);
            }
            if (!defaultPortName.Contains("COM3"))
            {
                EnumItem e1 = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                e1.EnumId = "COM3";
                e1.Value = "COM3";
                e1.Caption = e1.Caption = new LocaleValue("COM3");
                enumItems.Add(e1);
            }
            if (!defaultPortName.Contains("COM4"))
            {
                EnumItem e1 = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                e1.EnumId = "COM4";
                e1.Value = "COM4";
                e1.Caption = e1.Caption = new LocaleValue("COM4");
                enumItems.Add(e1);
            }
            return enumItems;
        }

        /// <summary>
        /// 打开串口
        /// </summary>
        void OpenSerialPort()
        {
            // Only builds kdConfig for the port selected in FComList: 8 data bits, 9600 baud,
            // parity 0, one stop bit, timeout -1 and ASCII encoding. Nothing here opens the port.
            kdConfig= new KDSerialPortConfig();
            kdConfig.Bits = 8;
            kdConfig.PortName = this.View.Model.GetValue("FComList").ToString();
            kdConfig.Rate = 9600;
            kdConfig.Parity = 0;
            kdConfig.StopBits = 1;
            kdConfig.Timeout = -1;
            kdConfig.EncodingName = "ASCII";
            // "0D0A" is carriage return plus line feed in hex, the same separator SetNetWeight
            // splits on.
            kdConfig.RecDataEndingChars = "0D0A";
        }

        //接受电子秤串口数据
        override public void PortDataReceived(KDSerialPortEventArgs e)
        {
            // Each chunk from the scale is appended to the grossWeight buffer, and the whole
            // buffer is parsed every time, because one reading can arrive in several chunks.
            grossWeight+= e.Value.ToString();
            UNWLogger.Info(this.Context, "PortDataReceived", "grossWeight=" + grossWeight);
            SetNetWeight(grossWeight);
        }

        /// <summary>
        /// Turns hex text into a string, one character per byte. HexStringToBinary gives the bytes,
        /// each byte is written as decimal text followed by a space, and each decimal value is then
        /// converted back to a char. For example, bytes 0x41 0x42 become "65 66", which becomes
        /// "AB".
        /// </summary>
        public static string HexStringToASCII(string hexstring)
        {
            Byte[] raw2 = HexStringToBinary(hexstring);
            // 将bytes转换成以空格分隔的十进制字符串文本。
            string hexStr = "";
            for (int i = 0; i < raw2.Length; i++)
            {
                hexStr = hexStr + raw2[i] + " ";
            }
            String[] list = hexStr.Trim().Split(' '); //将转换的文本按空格拆分成字符串数组
            char[] c2 = new char[list.Length];//将字符串数组每个值byte化
            for (int i = 0; i < c2.Length; i++)
            {
                int p;
                p = Convert.ToInt32(list[i]);
                c2[i] = Convert.ToChar(p);//将byte直接转换成ascii码 得到就是正常的文本字符串
            }
            string finalString = new string(c2);//字符数组转字符串有很多方法，这里new string是最简单的
            return finalString;
        }

        //设置称重表单毛重
        public void SetNetWeight(string netWeightReceive)
        {
            // Parses the hex-text buffer into a weight. Nothing happens unless the text contains
            // the "0D0A" separator, so partial readings wait in grossWeight for more data.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(netWeightReceive))
            {
                String netWeightStr = string.Empty;
                UNWLogger.Info(this.Context, "SetNetWeight", "netWeightReceive:" + netWeightReceive);
                var toECMDs = netWeightReceive.Contains("0D0A");
                if (toECMDs)
                {
                    // Split keeps empty pieces, and since the text contains the separator there
                    // are at least two pieces, so netWeightArr[1] below always exists.
                    string[] netWeightArr = netWeightReceive.Split(new string[] { "0D0A" },StringSplitOptions.None);
                    foreach (string netWeigth in netWeightArr)
                    {
                        if (netWeigth.Length > 23)
                        {
                            // A piece of at least 24 hex characters is cut down to its last 24,
                            // which are 12 bytes, so any leading noise before the frame is
                            // dropped.
                            var netWeigth1 = netWeigth.Substring(netWeigth.Length - 24);
                            // A frame is used only when its first byte's hex is "2B"; other pieces
                            // are only logged.
                            if (netWeigth1.Substring(0, 2) == "2B")
                            {
                                decimal weight = 0;
                                netWeightStr = HexStringToASCII(netWeigth1);
                                // The first character and the last two characters are removed and
                                // spaces trimmed; with a 12-character frame this leaves the 9
                                // characters from position 1 to 9 as the weight text.
                                var weightStr = netWeightStr.Substring(1, netWeightStr.Length - 3).Trim();
                                // A frame of the wrong length is only logged; parsing still goes
                                // on with whatever text was cut out.
                                if (netWeightStr.Length != 12)
                                {
                                    Kingdee.K3.BD.BarCode.App.Core.UNWLogger.Info(this.Context, "SetNetWeight", ResManager.LoadKDString("电子称串口传输数据格式不正确", "1b87ef2833d345d0", "APP_ISVPAAC2016062210550", new object[0]) + DateTime.Now.ToString());
                                }
                                // When the text is not a number, TryParse leaves weight at 0, and
                                // 0 is still written to FWeighQty and the label.
                                Decimal.TryParse(weightStr, out weight);//将字符串转为数字
                                this.View.Model.SetValue("FWeighQty", weight);
                                this.View.GetControl("FLblWeighQty").SetCustomPropertyValue("forecolor", "#FF0000");
                                this.View.GetControl("FLblWeighQty").Text = Convert.ToString(weight);
                                // Errors from auto print are logged and not rethrown, so the rest
                                // of the buffer is still processed.
                                try
                                {
                                    if (this.View.Model.GetValue("FIsAutoPrint").ToString() == "True")//称重时自动打印
                                    {
                                        CreateAndPrintAfterWeigh();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Kingdee.K3.BD.BarCode.App.Core.UNWLogger.Error(this.Context, "SetNetWeight", ResManager.LoadKDString("自动打印", "f21bd7efb82b4604", "APP_ISVPAAC2016062210550", new object[0]) + ex.Message, null);
                                }
                            }
                        }
                        Kingdee.K3.BD.BarCode.App.Core.UNWLogger.Info(this.Context, "SetNetWeight", "netWeightStr:" + netWeigth);
                    }
                    Kingdee.K3.BD.BarCode.App.Core.UNWLogger.Info(this.Context, "SetNetWeight","netWeightArr:"+ netWeightArr);
                    // The buffer is reset to the piece after the first separator, which keeps a
                    // reading that has begun to arrive but is not yet complete.
                    grossWeight = netWeightArr[1];
                }
            }
        }

        /// <summary>
        /// 生成并且打印条码
        /// </summary>
        public void CreateAndPrintAfterWeigh()
        {
            // Turns the current weighing into barcodes and prints them. It checks gross > 0, tare
            // >= 0 and gross > tare, writes the weights to the current FEntityToBill row, checks
            // the quantity limit, closes a carton when this barcode fills it, lowers the creatable
            // quantity and prints the created rows.
            decimal tGrossWeight = Convert.ToDecimal(this.View.Model.GetValue("FWeighQty"));
            if (tGrossWeight <= 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("毛重小于等于0，请称重", "a84a2287a5e94765", "APP_ISVPAAC2016062210550", new object[0]));
                return;
            }

            decimal tareWeight = Convert.ToDecimal(this.View.Model.GetValue("FTare"));
            if (tareWeight < 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("皮重不可小于0", "46b91e840b1145ed", "APP_ISVPAAC2016062210550", new object[0]));
                return;
            }

            if (tGrossWeight <= tareWeight)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("毛重小于等于皮重", "9eb7f6c1b5bc4da3", "APP_ISVPAAC2016062210550", new object[0]));
                return;
            }

            // With auto print each scale reading calls this method, so a weight must repeat: a new
            // value resets WeightCount to 1, and the same value increments it, stopping at
            // int.MaxValue.
            if (this.View.Model.GetValue("FIsAutoPrint").ToString() == "True")//称重时自动打印
            {
                if (GlobalWeight != tGrossWeight)
                {
                    GlobalWeight = tGrossWeight;
                    WeightCount = 1;
                }
                else//此处GlobalWeight == tGrossWeight不设赋值操作,因为数值没变
                {
                    if (WeightCount >= int.MaxValue)
                    {
                        WeightCount = int.MaxValue;
                    }
                    else
                    {
                        WeightCount++;
                    }
                }

                // Work goes on only when the count equals EffectiveFrequency exactly. With
                // EffectiveFrequency 3, readings 5.2, 5.2, 5.2 give counts 1, 2, 3 and print on
                // the third; a fourth 5.2 gives 4 and is skipped, so a steady load prints once.
                if (WeightCount != EffectiveFrequency)
                {
                    return;
                }

            }
            // Net weight is the barcode quantity: gross 12.5 and tare 0.5 write 12 into FNetWeight
            // and FQty.
            decimal tNetWeight = tGrossWeight - tareWeight;
            int curRowIndex = 0;
            DynamicObject billRow = null;
            // If there is no current row, curRowIndex stays 0 and the values go to the first row.
            this.Model.TryGetEntryCurrentRow("FEntityToBill", out billRow, out curRowIndex);//获取单据体当前行
            this.View.Model.SetValue("FTareWeight", tareWeight, curRowIndex);
            this.View.Model.SetValue("FGrossWeight", tGrossWeight, curRowIndex);
            this.View.Model.SetValue("FNetWeight", tNetWeight, curRowIndex);
            this.View.Model.SetValue("FQty", tNetWeight, curRowIndex);

            //设置单据行选中
            int curRowCount = this.Model.GetEntryRowCount("FEntityToBill");
            // Only the current row stays checked. The other rows are cleared between BeginIniti
            // and EndIniti, unlike the current row's SetValue, and UpdateView then refreshes each
            // cleared cell.
            for (int i = 0; i < curRowCount; i++)
            {
                if (i == curRowIndex)
                {
                    this.Model.SetValue("FBillCheckBox", true, i);
                }
                else
                {
                    this.Model.BeginIniti();
                    this.Model.SetValue("FBillCheckBox", false, i);
                    this.Model.EndIniti();
                    this.View.UpdateView("FBillCheckBox", i);
                }
            }

            decimal canQty = Convert.ToDecimal(this.View.Model.GetValue("FCanCreateQty", curRowIndex));
            bool IsControl = Convert.ToBoolean(this.View.Model.GetValue("FIsQtyControl"));
            decimal allowMaxNum = Convert.ToDecimal(this.View.Model.GetValue("FMaxQty"));
            // Without quantity control, any net weight above FCanCreateQty is rejected. With
            // control, it is rejected only when FMaxQty is above 0. For example, creatable 10 and
            // net 12 fail when control is off, and pass when control is on with FMaxQty 0.
            if ((!IsControl && canQty < tNetWeight) || (IsControl && (allowMaxNum > 0 && canQty < tNetWeight)))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("已超过可生成数！", "79dc9002069d4130", "APP_ISVPAAC2016062210550", new object[0])); 
                return;
            }
            decimal cartonSize = Convert.ToDecimal(this.View.Model.GetValue("FCartonSize"));

            Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBar");
            // Only barcode rows not yet packed into a carton (FIsPackage false) count toward the
            // open carton.
            IEnumerable<DynamicObject> rows = this.Model.GetEntityDataObject(entity).Where<DynamicObject>(p => StringUtils.EqualsIgnoreCase(p["FIsPackage"].ToString(), bool.FalseString));
            Dictionary<string, decimal> newBarCodeList = new Dictionary<string, decimal>();
            StringBuilder detailQty = new StringBuilder();
            decimal boxQty = 0;
            decimal boxTareWeight = 0;
            decimal boxGrossWeight = 0;
            foreach (DynamicObject row in rows)
            {
                string barcode = Convert.ToString(row["BarCode"]);
                decimal qty = Convert.ToDecimal(row["QtyToBar"]);
                // Quantities are summed over every unpacked row, but the dictionary keeps each
                // barcode once, with its first quantity, and the carton test counts dictionary
                // entries.
                if (!newBarCodeList.ContainsKey(barcode))
                {
                    newBarCodeList.Add(barcode, qty);
                }
                boxQty += qty;
                decimal tareWeightBar = Convert.ToDecimal(row["TareWeightToBar"]);
                boxTareWeight += tareWeightBar;
                decimal grossWeightBar = Convert.ToDecimal(row["GrossWeightToBar"]);
                boxGrossWeight += grossWeightBar;
                detailQty.Append(qty + ";");
            }
            List<int> rowIndexList = new List<int>();


            // The carton is closed when the unpacked barcodes plus this new one reach FCartonSize.
            // With size 5, four unpacked barcodes of 2 each and net 2.5, FBoxQty becomes 10.5 and
            // the detail text "2;2;2;2;2.5", with the last value rounded to _qtyBarScale places.
            if (newBarCodeList != null && (newBarCodeList.Count() + 1) == cartonSize)
            {
                this.View.Model.SetValue("FCreateBoxNumber", 1, curRowIndex);
                this.View.Model.SetValue("FBoxQty", boxQty + tNetWeight, curRowIndex);
                this.View.Model.SetValue("FCartonSizeB", cartonSize, curRowIndex);
                this.View.Model.SetValue("FBoxTareWeight", boxTareWeight + tareWeight, curRowIndex);
                this.View.Model.SetValue("FBoxGrossWeight", boxGrossWeight + tGrossWeight, curRowIndex);
                detailQty.Append(Decimal.Round(tNetWeight, this._qtyBarScale, MidpointRounding.AwayFromZero));
                // FCreateBoxNumber is 1 while CreateBarCode runs and goes back to 0 afterwards.
                // rowIndexList is passed by reference and is the list of rows PrintBarCode
                // receives at the end.
                CreateBarCode("TBCREBARCODEROW", ref rowIndexList, newBarCodeList);
                // Queried again so the set reflects the entity after CreateBarCode has run,
                // including any rows it added; every such row is then marked packed and starts no
                // new carton.
                IEnumerable<DynamicObject> rows1 = this.Model.GetEntityDataObject(entity).Where<DynamicObject>(p => StringUtils.EqualsIgnoreCase(p["FIsPackage"].ToString(), bool.FalseString));
                foreach (DynamicObject item in rows1)
                {
                    int rowInde1x = this.Model.GetRowIndex(entity, item);
                    this.View.Model.SetValue("FIsPackage", true, rowInde1x);
                }
                if (rowIndexList != null && rowIndexList.Count() > 0)
                {
                    // The carton's quantity breakdown is stored on the last row index in
                    // rowIndexList.
                    this.View.Model.SetValue("FDetailQty", detailQty.ToString(), rowIndexList[rowIndexList.Count() - 1]);
                }
                this.View.Model.SetValue("FCreateBoxNumber", 0, curRowIndex);
            }
            else
            {
                // A carton that is not yet full only gets the barcode for this weighing; no box
                // fields are set.
                CreateBarCode("TBCREBARCODEROW", ref rowIndexList, null);
            }
            // The creatable quantity drops by the net weight for either branch, before printing.
            this.View.Model.SetValue("FCanCreateQty", canQty - tNetWeight, curRowIndex);
            PrintBarCode("print", rowIndexList);
        }

        /// <summary>
        /// 生成单据反写包装箱
        /// </summary>
        public void CreateBill()
        {
            // Builds the arguments for the chosen scan configuration from the FEntityToBar rows,
            // asks for confirmation and then generates the target bill. After that it either
            // updates packing box data or, when the parameter is set, removes the used barcode
            // rows. Errors in the preparation are logged with their stack trace and rethrown.
            try
            {
                long FScanConfigId = Convert.ToInt64(this.View.Model.GetValue("FScanConfigId"));
                CreateBillArgs billArgObj = BarCodeBillServiceHelper.InitCreateBillArgs(this.Context, Convert.ToInt64(FScanConfigId));//初始化单据动态转换参数
                //获取单据体数据包
                Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBar");
                DynamicObject[] barcodeInfoObjs = this.Model.GetEntityDataObject(entity).ToArray();
                // An empty barcode list stops here with an error, before any arguments are sent
                // anywhere.
                if (barcodeInfoObjs == null || barcodeInfoObjs.Count() <= 0)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("无可生成单据的条码!", "37b059cf917446dc", "APP_ISVPAAC2016062210550", new object[0]));
                    return;
                }
                billArgObj.BarcodeInfoList = new List<DynamicObject>();
                for (int i = 0; i < barcodeInfoObjs.Count(); i++)
                {
                    DynamicObject barcodeInfoObj = barcodeInfoObjs[i];
                    if (barcodeInfoObj != null)
                    {
                        //是否为大包外箱
                        bool isPack = false;
                        // Rows whose rule has BarCodeType "PackageBarCode" (ignoring case) are
                        // outer carton labels and are left out. Rows with no rule, or with a rule
                        // type that lacks the property, are kept.
                        DynamicObject barcodeRoleObj = barcodeInfoObj["BarCodeRule"] as DynamicObject;
                        if (barcodeRoleObj != null && barcodeRoleObj.DynamicObjectType.Properties.Contains("BarCodeType"))
                        {
                            isPack = StringUtils.EqualsIgnoreCase(Convert.ToString(barcodeRoleObj["BarCodeType"]), "PackageBarCode");
                            if (isPack)
                            {
                                continue;
                            }
                        }
                        billArgObj.BarcodeInfoList.Add(barcodeInfoObj);
                    }
                }
                //校验条码数据包
                if (!(billArgObj.BarcodeInfoList == null || billArgObj.BarcodeInfoList.Count() <= 0))
                {           
                    // The source bill number is read before the dialog, so the callback uses the
                    // value from the moment the user clicked.
                    string sBillNo = Convert.ToString(this.View.Model.GetValue("FSrcBillNo"));
                    //提示是否生成
                    View.ShowMessage(ResManager.LoadKDString("请确认是否生成单据？", "81836cad245748d7", "APP_ISVPAAC2016062210550", new object[0]),
                     Kingdee.BOS.Core.DynamicForm.MessageBoxOptions.YesNo
                    , new Action<MessageBoxResult>(delegate (MessageBoxResult result)
                    {
                        // Answering No leaves the form and data untouched.
                        if (result == MessageBoxResult.No)//点击取消
                        {
                            return;
                        }
                        // Leftover packing data for the source bill is deleted first, before the
                        // bill is generated and the packing is written again.
                        DeleteRedundancyPackInfo(sBillNo);

                        //生成单据
                        string strResInfo = BarCodeBillServiceHelper.CreateBill(this.Context, billArgObj);
                        //判断是否生成成功
                        if (StringUtils.IsEmpty(strResInfo))
                        {
                            // An empty result from CreateBill means success; a non-empty one is
                            // the error text shown in the else branch.
                            if (BarCodeBillServiceHelper.IsPackingMaterial(Context, _sFormId, sBillNo))
                            {//需反写包装箱
                                //更新包装箱信息
                                UpdatePackInfo(sBillNo);

                                // On the mobile client the form is cleared so that the next
                                // packing can start; other clients only get a message.
                                if (Context.ClientType == ClientType.Pocket)
                                {//手机端调用包装成功后清空界面数据
                                    ClearDataAfterPacking();
                                }
                                else
                                {
                                    this.View.ShowErrMessage(ResManager.LoadKDString("生成单据执行成功!", "f2e6046e79ff4234", "APP_ISVPAAC2016062210550", new object[0]));
                                }
                            }
                            else
                            {
                                // Only the rows sent to CreateBill are removed; skipped package
                                // label rows stay in the list.
                                if (barcodeSysParm.FIsDelBarFromList)//生成单据后是否删除条码列表
                                {
                                    //移除单据体条码列表数据
                                    Entity barEntity = this.View.BusinessInfo.GetEntity("FEntityToBar");
                                    if (billArgObj.BarcodeInfoList != null && billArgObj.BarcodeInfoList.Count() > 0)
                                    {
                                        foreach (DynamicObject barcodeRow in billArgObj.BarcodeInfoList)
                                        {
                                            // Each deletion runs between BeginIniti and EndIniti.
                                            // Rows are looked up by object, not by stored index,
                                            // so earlier deletions do not shift the match, and a
                                            // row no longer found (-1) is skipped.
                                            this.Model.BeginIniti();
                                            int index = this.Model.GetRowIndex(barEntity, barcodeRow);
                                            if (index >= 0)
                                            {
                                                this.Model.DeleteEntryRow("FEntityToBar", index);
                                            }
                                            this.Model.EndIniti();
                                        }
                                        //重新计算单据称重列表待生成数量字段是否可编辑
                                        CheckCanCreateNumberEditAble();
                                        // After rows are removed, the editability of the creatable
                                        // quantity is worked out again and then the grid is
                                        // redrawn.
                                        this.View.UpdateView("FEntityToBar");
                                    }

                                }
                                this.View.ShowErrMessage(ResManager.LoadKDString("清除包装箤条码成功!", "2ff54f32fb3a4b8c", "APP_ISVPAAC2016062210550", new object[0]));
                            }
                        }
                        else
                        {
                            // Shows the service's message text as it was returned.
                            this.View.ShowErrMessage(strResInfo);
                        }

                    }));
                }
                else
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("无可生成单据的条码!", "37b059cf917446dc", "APP_ISVPAAC2016062210550", new object[0]));
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown, so the caller still sees the failure.
                UNWLogger.Info(this.Context, "BarcodeWeighingPrint", "errMsg=" + ex.Message + ex.StackTrace);
                throw;
            }
        }
    }

}

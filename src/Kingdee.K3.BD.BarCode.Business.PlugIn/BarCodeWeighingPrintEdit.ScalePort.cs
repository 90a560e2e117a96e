/*
 * Handles barcode deletion and the electronic-scale serial port on a barcode weighing and printing
 * form. DeleteBarCode removes checked rows from the barcode entry after a Yes/No prompt.
 * ExecuteSql returns their quantities to FCanCreateQty on the matching bill rows and runs any
 * collected package SQL, and DeleteBarcodeMain then deletes the barcode master records. On the
 * scale side, OpenPort builds a port configuration through GetSerialPortConfig, which also stores
 * the selected scale's parsing rules in DataConfig and EffectiveFrequency. Incoming readings go to
 * DataReceived, which picks a protocol handler by scale number; the handlers read DataConfig, so
 * GetSerialPortConfig must have run first, and they write the weight to FWeighQty and may trigger
 * auto-printing.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.SCM.App.Core.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;


namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{

    /// <summary>
    /// 条码称重打印表单插件
    /// </summary>
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {

        /// <summary>
        /// Deletes every barcode row whose BarCodeCheck reads "True" and does nothing when none is
        /// checked. All work happens inside the message-box callback, so choosing No leaves both
        /// the rows and the database untouched. The lists, dictionary and builder declared below
        /// are captured by the callbacks and filled there.
        /// </summary>
        public void DeleteBarCode()
        {
            Entity entityBar = this.View.BusinessInfo.GetEntity("FEntityToBar");
            DynamicObject[] barcodeDys = this.Model.GetEntityDataObject(entityBar)
               .Where(p => p["BarCodeCheck"].ToString().EqualsIgnoreCase("True"))
               .ToArray();
            // barcodeDys is an array snapshot, so deleting model rows inside the loops does not
            // disturb the enumeration.
            if (barcodeDys != null && barcodeDys.Count() > 0)
            {
                List<string> barcodes = new List<string>();

                List<string> packagBarcodes = new List<string>();
                StringBuilder sbSql = new StringBuilder();
                Dictionary<int, decimal> qtyDic = new Dictionary<int, decimal>();

                // A single checked packaged row is enough to switch to the whole-box prompt;
                // otherwise the simpler prompt treats every checked row as loose.
                int count = barcodeDys.Where(p => Convert.ToBoolean(p["FIsPackage"]).Equals(true)).Count();
                if (count > 0)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("当前选中的记录包含已装箱的条码，请确认是否整箱删除？", "4742cef1e58c45bc", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo,
                        (result) =>
                        {
                            if (result == MessageBoxResult.Yes)
                            {
                                foreach (DynamicObject barcodeDy in barcodeDys)
                                {
                                    int seq = Convert.ToInt32(barcodeDy["BillSeqToBar"]);
                                    bool isPackage = Convert.ToBoolean(barcodeDy["FIsPackage"]);
                                    // Loose rows are removed at once, and their quantity is summed
                                    // per BillSeqToBar; for example, two rows of seq 1 with 3 and
                                    // 2 give qtyDic[1] = 5.
                                    if (!isPackage)
                                    {
                                        barcodes.Add(Convert.ToString(barcodeDy["BarCode"]));
                                        decimal qty = Convert.ToDecimal(barcodeDy["QtyToBar"]);
                                        if (!qtyDic.Keys.Contains(seq))
                                        {
                                            qtyDic.Add(seq, qty);
                                        }
                                        else
                                        {
                                            qtyDic[seq] = qtyDic[seq] + qty;
                                        }
                                        // The row index is looked up again for each deletion
                                        // because earlier deletions shift the positions of later
                                        // rows.
                                        int index = this.View.Model.GetRowIndex(entityBar, barcodeDy);
                                        this.View.Model.DeleteEntryRow(entityBar.Key, index);
                                    }
                                    else
                                    {
                                        // A packaged row with an empty Packaging value is treated
                                        // as the box row itself, so its own BarCode becomes the
                                        // package key. Duplicate keys are skipped, so each box is
                                        // processed once.
                                        string packagBarcode = Convert.ToString(barcodeDy["Packaging"]);
                                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(packagBarcode))
                                        {
                                            packagBarcode = Convert.ToString(barcodeDy["BarCode"]);
                                        }
                                        if (!packagBarcodes.Contains(packagBarcode))
                                        {
                                            packagBarcodes.Add(packagBarcode);
                                        }
                                    }
                                }

                                foreach (string packagBarcode in packagBarcodes)
                                {
                                    // Rows are re-read from the model here, so rows removed
                                    // earlier are not seen again. The filter catches both the box
                                    // row (its BarCode equals the key) and every row packed in it
                                    // (its Packaging equals the key).
                                    var rows = this.Model.GetEntityDataObject(entityBar)
                                          .Where(p => Convert.ToString(p["Packaging"]).Equals(packagBarcode) || Convert.ToString(p["BarCode"]).Equals(packagBarcode))
                                          .ToArray();
                                    foreach (DynamicObject row in rows)
                                    {
                                        int seq = Convert.ToInt32(row["BillSeqToBar"]);
                                        barcodes.Add(Convert.ToString(row["BarCode"]));
                                        // The box row's own quantity is not returned to the bill;
                                        // only contained rows add to qtyDic, so a box holding rows
                                        // of 4 and 6 returns 10.
                                        if (!Convert.ToString(row["BarCode"]).Equals(packagBarcode))
                                        {
                                            decimal qty = Convert.ToDecimal(row["QtyToBar"]);
                                            if (!qtyDic.Keys.Contains(seq))
                                            {
                                                qtyDic.Add(seq, qty);
                                            }
                                            else
                                            {
                                                qtyDic[seq] = qtyDic[seq] + qty;
                                            }
                                        }
                                        int index = this.View.Model.GetRowIndex(entityBar, row);
                                        this.View.Model.DeleteEntryRow(entityBar.Key, index);
                                    }
                                }

                                // Package keys are joined into a quoted IN list with single quotes
                                // doubled; for example, keys A and B'1 give 'A','B''1'. Entry rows
                                // are deleted before header rows because they are found through
                                // the header FID.
                                string packagId = string.Join("','", packagBarcodes.Select(p => p.Replace("'", "''")).ToArray());
                                sbSql.AppendFormat("DELETE FROM T_UN_PACKAGINGENTRY WHERE FID IN(SELECT FID FROM T_UN_PACKAGING WHERE FPACKAGING IN('{0}'));", packagId);
                                sbSql.AppendFormat("DELETE FROM T_UN_PACKAGING WHERE FPACKAGING IN ('{0}');", packagId);
                                // Quantities are restored and the package SQL is run before the
                                // barcode master records are deleted.
                                ExecuteSql(qtyDic, sbSql);
                                DeleteBarcodeMain(this.Context, barcodes);
                            }
                        });
                }
                else
                {
                    this.View.ShowMessage(ResManager.LoadKDString("请确认是否删除条码？", "54d6681b26064aba", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, (result) =>
                    {
                        if (result == MessageBoxResult.Yes)
                        {
                            // Without packaged rows, each checked row is handled as loose, and
                            // sbSql gets nothing appended in this branch.
                            foreach (DynamicObject barcodeDy in barcodeDys)
                            {
                                int seq = Convert.ToInt32(barcodeDy["BillSeqToBar"]);
                                barcodes.Add(Convert.ToString(barcodeDy["BarCode"]));
                                decimal qty = Convert.ToDecimal(barcodeDy["QtyToBar"]);
                                if (!qtyDic.Keys.Contains(seq))
                                {
                                    qtyDic.Add(seq, qty);
                                }
                                else
                                {
                                    qtyDic[seq] = qtyDic[seq] + qty;
                                }
                                int index = this.View.Model.GetRowIndex(entityBar, barcodeDy);
                                this.View.Model.DeleteEntryRow(entityBar.Key, index);
                            }
                            ExecuteSql(qtyDic, sbSql);
                            DeleteBarcodeMain(this.Context, barcodes);
                        }
                    });
                }
            }
        }


        /// <summary>
        /// 删除条码主档条码
        /// </summary>
        /// <param name="context"></param>
        /// <param name="barcodes"></param>
        private void DeleteBarcodeMain(Context context,List<string> barcodes)
        {
            //分组去重
            barcodes = barcodes.Distinct().ToList();
            //1)通过条码值得到主键
            string sql = string.Format(@"SELECT DISTINCT T1.FID FROM (SELECT {0} FID FROM TABLE(fn_StrSplit(@fcode,',',3))SS) T0
	                           INNER JOIN T_BD_BARCODEMAIN T1 ON T1.FBARCODE=T0.FID", SCMCommonUtil.GetCardinalityString(context, "SS", barcodes.Count));
            // Barcode values are passed as a table-valued parameter rather than spliced into the
            // SQL. The query maps them to T_BD_BARCODEMAIN FIDs, and a barcode with no master
            // record simply yields no id.
            SqlParam param1 = new SqlParam("@fcode", KDDbType.udt_nvarchartable, barcodes.ToArray());
            DynamicObjectCollection objCollection = DBUtils.ExecuteDynamicObject(context, sql, null, null, System.Data.CommandType.Text, param1);
            object[] ids = objCollection.Select(p => p["FID"]).ToArray();
            //2)调用删除接口
            FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(context, "BD_BarCodeMainFile");
            // Deletion goes through the business-data service of the BD_BarCodeMainFile form
            // rather than a raw DELETE statement.
            BusinessDataServiceHelper.Delete(context, meta.BusinessInfo, ids);
        }


        /// <summary>
        /// Gives quantities back to the bill entry and then runs any collected SQL. For each seq,
        /// the first FEntityToBill row with that BILLSEQ has its FCanCreateQty increased; for
        /// example, 10 plus qtyDic[seq] of 5 becomes 15. A seq with no matching row is skipped.
        /// </summary>
        public void ExecuteSql(Dictionary<int, decimal> qtyDic, StringBuilder sbSql)
        {
            if (qtyDic != null && qtyDic.Count() > 0)
            {
                Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBill");
                foreach (int seq in qtyDic.Keys)
                {
                    DynamicObject firstRow = this.Model.GetEntityDataObject(entity)
                        .Where(p => Convert.ToInt32(p["BILLSEQ"]).Equals(seq))
                        .FirstOrDefault();
                    if (firstRow != null)
                    {
                        int index = this.View.Model.GetRowIndex(entity, firstRow);
                        decimal canCreateQty = Convert.ToDecimal(this.View.Model.GetValue("FCanCreateQty", index));
                        this.View.Model.SetValue("FCanCreateQty", canCreateQty + qtyDic[seq], index);
                    }
                }
            }
            // The collected statements are sent in one unparameterized call, and only when the
            // builder holds text.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sbSql))
            {
                DBUtils.Execute(this.Context, sbSql.ToString());
            }
        }

        /// <summary>
        /// 释放控件
        /// </summary>
        private void ReleaseControls()
        {
            // Asks the FCustomCtl control to run its custom method "GetPorts" with an empty
            // argument array.
            this.View.GetControl("FCustomCtl").InvokeControlMethod("DoCustomMethod", new object[] { "GetPorts", new object[0] });
        }

        /// <summary>
        /// 打开串口
        /// </summary>
        protected virtual void OpenPort()
        {
            // A scale with a non-zero Id must be selected; otherwise an error is shown and the
            // port is not opened.
            DynamicObject elObj = this.Model.GetValue("FElectronicScale") as DynamicObject;
            if (elObj == null || Convert.ToInt64(elObj["Id"]) == 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择电子秤型号！", "3aece855775847fe", "APP_ISVPAAC2016062210550"));
                return;
            }
            // Building the config also refreshes DataConfig and EffectiveFrequency, which the data
            // handlers read later.
            KDSerialPortConfig config = GetSerialPortConfig();
            this.View.GetControl("FCustomCtl").InvokeControlMethod("DoCustomMethod", new object[] { "OpenPort", new object[] { config } });
        }

        /// <summary>
        /// 获取串口
        /// </summary>
        /// <returns></returns>
        protected virtual KDSerialPortConfig GetSerialPortConfig()
        {
            // The line settings are fixed: 8 data bits, 9600 baud, parity 0, 1 stop bit, timeout
            // -1 and ASCII text.
            KDSerialPortConfig config = new KDSerialPortConfig();
            config.Bits = 8;
            // The port name comes from the port combo filled by SetPortList; ToString throws if
            // the value is null.
            config.PortName = this.View.Model.GetValue("FCOMLIST").ToString();
            config.Rate = 9600;
            config.Parity = 0;
            config.StopBits = 1;
            config.Timeout = -1;
            config.EncodingName = "ASCII";
            ElectronicScaleModel electronicScaleModel = GetElectronicScaleConf();
            // The comma-separated rule string (prefix, suffix, length, hits) is handed to the
            // control as RecDataEndingChars and also kept in DataConfig for the handlers.
            config.RecDataEndingChars = electronicScaleModel.Conf;
            DataConfig = config.RecDataEndingChars;
            EffectiveFrequency = electronicScaleModel.EffectiveFrequency;
            return config;
        }

        /// <summary>
        /// 设置串口列表
        /// </summary>
        /// <param name="ports"></param>
        protected virtual void SetPortList(string ports)
        {
            // Ports arrive as one '|'-separated string. For example, "COM1||COM3" gives items COM1
            // and COM3, since empty entries are dropped; each item uses the port name as id, value
            // and caption, and COM1 becomes selected. A null or blank string leaves the combo
            // unchanged.
            List<EnumItem> items = new List<EnumItem>();
            if (!string.IsNullOrWhiteSpace(ports))
            {
                string[] portItems = ports.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in portItems)
                {
                    EnumItem tmp = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                    tmp.EnumId = item;
                    tmp.Value = item;
                    tmp.Caption = tmp.Caption = new LocaleValue(item);
                    items.Add(tmp);
                }

                ComboFieldEditor editor = this.View.GetFieldEditor<ComboFieldEditor>("FComList", 0);
                editor.SetComboItems(items);
                this.Model.SetValue("FComList", portItems[0]);
            }
        }

        /// <summary>
        /// 数据接收事件
        /// </summary>
        /// <param name="data"></param>
        protected virtual void DataReceived(string data)
        {
            // Blank data and an unset scale are ignored.
            if (!string.IsNullOrWhiteSpace(data))
            {
                DynamicObject elObj = this.Model.GetValue("FElectronicScale") as DynamicObject;
                if (elObj != null)
                {
                    // The scale number is matched case-insensitively through ToUpperInvariant. The
                    // IND570 and IND880 numbers share one handler, and any unlisted number drops
                    // the data.
                    string number = Convert.ToString(elObj["Number"]);
                    //根据秤的型号识别处理方式
                    switch (number.ToUpperInvariant())
                    {
                        case "METTLERIND570":
                            DataHandler_IND880And570(data);
                            break;
                        case "METTLERIND880":
                            DataHandler_IND880And570(data);
                            break;
                        case "YAOHUAXK3190A9":
                            DataHandler_XK3190A9(data);
                            break;
                        case "NAIKESITDP-A":
                            DataHandler_NaikesiTDPA(data);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 设置电子秤数据
        /// </summary>
        protected virtual void SetElectronicScaleData()
        {
            // Reads the id of one scale flagged FISDEFAULT = 1. ExecuteScalar returns 0 when there
            // is none, and in that case the field is left as it is.
            string queryStr = @"SELECT   TOP 1
                                     FID
                            FROM     T_UN_ElectronicScale
                            WHERE    FISDEFAULT = 1
                            ORDER BY FISDEFAULT DESC;
                        ";
            long elscaleId = DBUtils.ExecuteScalar<long>(this.Context, queryStr, 0);
            if (elscaleId != 0)
            {
                this.Model.SetItemValueByID("FElectronicScale", elscaleId);
            }
        }


        /// <summary>
        /// 获取电子秤配置规则
        /// </summary>
        protected virtual ElectronicScaleModel GetElectronicScaleConf()
        {
            // Loads the selected scale's rules and packs prefix, suffix, length and hits into one
            // comma string; for example, prefix "AB", suffix "CD", length 24 and hits 3 give
            // "AB,CD,24,3". The order matters because the handlers index it as [0] for the prefix
            // and [2] for the length. With no scale or no matching row, the returned model keeps
            // its defaults.
            DynamicObject elObj = this.Model.GetValue("FElectronicScale") as DynamicObject;
            var electronicScaleModel = new ElectronicScaleModel();
            if (elObj != null)
            {
                long elscaleId = Convert.ToInt64(elObj["Id"]);
                string queryStr = @"SELECT FPREFIX,
                                       FSUFFIX,
                                       FLENGTH,
                                       FEFFECTIVEHITS,
                                       FEffectiveFrequency
                                FROM   T_UN_ElectronicScale
                                WHERE  FID = @FID;
                            ";
                SqlParam[] paras = new SqlParam[] { new SqlParam("@FID", KDDbType.Int64, elscaleId) };
                var elscaleData = DBUtils.ExecuteDynamicObject(this.Context, queryStr, null, null, CommandType.Text, paras).FirstOrDefault();
                if (elscaleData != null)
                {
                    string prefix = Convert.ToString(elscaleData["FPREFIX"]);
                    string suffix = Convert.ToString(elscaleData["FSUFFIX"]);
                    string length = Convert.ToString(elscaleData["FLENGTH"]);
                    string effectiveHits = Convert.ToString(elscaleData["FEFFECTIVEHITS"]);
                    int effectiveFrequency = Convert.ToInt32(elscaleData["FEffectiveFrequency"]);
                    electronicScaleModel.Conf = string.Format("{0},{1},{2},{3}", prefix, suffix, length, effectiveHits);
                    electronicScaleModel.EffectiveFrequency = effectiveFrequency;
                }
            }
            return electronicScaleModel;
        }


        /// <summary>
        /// 更新默认使用的电子秤型号
        /// </summary>
        protected virtual int UpdateDefaultElectronicScale()
        {
            // Returns 0 when no scale is selected.
            int result = 0;
            DynamicObject elObj = this.Model.GetValue("FElectronicScale") as DynamicObject;
            if (elObj != null)
            {
                long elscaleId = Convert.ToInt64(elObj["Id"]);
                //更新电子秤默认值
                string strSql = @"UPDATE T_UN_ElectronicScale
                               SET    
                               FISDEFAULT = CASE WHEN FID = @FID THEN 1 ELSE 0 END;
                        ";
                // The single UPDATE touches every scale row and sets the flag to 1 only for the
                // selected FID, so afterwards at most that row is the default. The returned count
                // covers all rows updated, not only the chosen one.
                SqlParam[] paras = new SqlParam[] { new SqlParam("@FID", KDDbType.Int64, elscaleId) };
                result = DBUtils.Execute(this.Context, strSql, paras);
                // The scale field is then disabled, so the selection cannot be changed on the
                // form.
                this.View.GetControl("FElectronicScale").Enabled = false;
            }
            return result;
        }

        /// <summary>
        /// IND880And570电子秤协议数据处理
        /// </summary>
        /// <param name="data"></param>
        protected virtual void DataHandler_IND880And570(string data)
        {
            // data is handled as a hex string; config[0] is the prefix and config[2] is the frame
            // length in hex characters.
            string[] config = DataConfig.Split(new char[] { ',' });
            if (config.Count() <= 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请先配置电子秤规则！", "751c591103314cd8", "APP_ISVPAAC2016062210550"));
                return;
            }

            string asciiStr = string.Empty;
            // Data shorter than the frame length is ignored. Otherwise the last config[2]
            // characters are taken as the frame, and anything before them is dropped.
            if (data.Length >= Convert.ToInt32(config[2]))
            {
                string key = data.Substring(data.Length - Convert.ToInt32(config[2]));
                decimal qty = 0;
                asciiStr = HexStringToASCII(key);
                // A decoded length different from half the frame length is only logged; parsing
                // continues regardless.
                if (asciiStr.Length != Convert.ToInt32(Convert.ToInt32(config[2]) / 2))
                {
                    UNWLogger.Info(this.Context, "DataReceived", ResManager.LoadKDString("电子称串口传输数据格式不正确", "1b87ef2833d345d0", "APP_ISVPAAC2016062210550") + DateTime.Now.ToString());
                }
                //StableWeigh（第7位,获取二进制）
                string stableWeighStr = HexString2BinString(key.Substring(config[0].Length, 2));

                // The two hex characters right after the prefix are expanded to 8 bits, and their
                // last three bits give the number of decimal places. The weight digits are the six
                // ASCII characters starting at index 5, trimmed.
                string qtyStr = asciiStr.Substring(5, 6).Trim();
                int positionNum = GetPointPosition(stableWeighStr);

                // For example, digits "001234" with 2 places become "0012.34", parsed as 12.34. A
                // parse failure leaves qty at 0.
                qtyStr = qtyStr.Insert(qtyStr.Length - positionNum, ".");
                Decimal.TryParse(qtyStr, out qty);
                decimal currentWeight = Convert.ToDecimal(this.Model.GetValue("FWeighQty"));

                // A non-zero reading that differs from FWeighQty updates the field and shows the
                // value in the label in red. A non-zero reading that matches the current weight
                // only repeats the auto-print check.
                if (qty != 0)
                {
                    if (qty != currentWeight)
                    {
                        this.Model.SetValue("FWeighQty", qty);
                        this.View.GetControl("FLblWeighQty").SetCustomPropertyValue("forecolor", "#FF0000");
                        this.View.GetControl("FLblWeighQty").Text = Convert.ToString(qty);
                    }
                    // Auto-print runs on every non-zero reading while FIsAutoPrint is "True". Its
                    // exceptions are logged, so a failed print does not stop later readings from
                    // being handled.
                    try
                    {
                        if (this.Model.GetValue("FIsAutoPrint").ToString() == "True")
                        {
                            CreateAndPrintAfterWeigh();
                        }
                    }
                    catch (Exception ex)
                    {
                        UNWLogger.Error(this.Context, "DataReceived", ResManager.LoadKDString("自动打印", "f21bd7efb82b4604", "APP_ISVPAAC2016062210550") + ex.Message, null);
                    }
                }
                else
                {
                    // A zero reading resets GlobalWeight and WeightCount to 0, but only when
                    // GlobalWeight is not already 0.
                    if (GlobalWeight != 0)
                    {
                        GlobalWeight = 0;
                        WeightCount = 0;
                    }
                }
            }

        }

        /// <summary>
        /// Reads the last three characters of the bit string: 000 to 010 mean no decimal places,
        /// and 011 to 111 mean 1 to 5. For example, "00100011" ends in "011" and gives 1. The
        /// string must hold at least three characters.
        /// </summary>
        private int GetPointPosition(string DecimalStr)
        {
            int result = 0;
            //D3D2D1 Bit 表示小数点位置
            string prefix = DecimalStr.Substring(DecimalStr.Length - 3, 3);
            switch (prefix)
            {
                case "000":
                case "001":
                case "010":
                    break;
                case "011":
                    result = 1;
                    break;
                case "100":
                    result = 2;
                    break;
                case "101":
                    result = 3;
                    break;
                case "110":
                    result = 4;
                    break;
                case "111":
                    result = 5;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Each hex digit becomes four binary digits. Its binary text is parsed as a decimal number
        /// so that {0:d4} can left-pad it with zeros; for example, '3' gives "11", then 11, then
        /// "0011", so "A3" becomes "10100011". A non-hex character throws a FormatException.
        /// </summary>
        private string HexString2BinString(string hexString)
        {
            string result = string.Empty;

            foreach (char item in hexString)
            {
                int dec = Convert.ToInt32(item.ToString(), 16);
                int bnr = int.Parse(Convert.ToString(dec, 2));
                result += string.Format("{0:d4}", bnr);
            }
            return result;
        }

        /// <summary>
        /// XK3190A9电子秤协议数据处理
        /// </summary>
        /// <param name="data"></param>
        protected virtual void DataHandler_XK3190A9(string data)
        {
            // Uses the same configuration layout as the IND handler: config[0] is the prefix and
            // config[2] is the frame length in hex characters.
            string[] config = DataConfig.Split(new char[] { ',' });
            if (config.Count() <= 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请先配置电子秤规则！", "751c591103314cd8", "APP_ISVPAAC2016062210550"));
                return;
            }
            string asciiStr = string.Empty;
            if (data.Length >= Convert.ToInt32(config[2]))
            {
                string key = data.Substring(data.Length - Convert.ToInt32(config[2]));
                // Only frames whose two hex characters after the prefix are "2B" are processed;
                // all other frames are ignored.
                if (key.Substring(config[0].Length, 2) == "2B")
                {
                    decimal qty = 0;
                    asciiStr = HexStringToASCII(key);
                    // The ASCII text starting at the prefix length, with a length of the total
                    // minus 5, holds the weight digits followed by the decimal-place count as its
                    // final character.
                    string qtyStr = asciiStr.Substring(config[0].Length, asciiStr.Length - 5).Trim();
                    if (asciiStr.Length != Convert.ToInt32(Convert.ToInt32(config[2]) / 2))
                    {
                        UNWLogger.Info(this.Context, "DataReceived", ResManager.LoadKDString("电子称串口传输数据格式不正确", "1b87ef2833d345d0", "APP_ISVPAAC2016062210550") + DateTime.Now.ToString());
                    }
                    // For example, "0012502" gives 2 places and digits "001250", which become
                    // "0012.50" and parse as 12.50.
                    int position = Convert.ToInt32(qtyStr.Substring(qtyStr.Length - 1, 1).Trim());
                    qtyStr = qtyStr.Remove(qtyStr.Length - 1, 1);
                    qtyStr = qtyStr.Insert(qtyStr.Length - position, ".");
                    Decimal.TryParse(qtyStr, out qty);
                    decimal currentWeight = Convert.ToDecimal(this.Model.GetValue("FWeighQty"));

                    // Display, auto-print and zero-reading handling work the same as in the IND
                    // handler.
                    if (qty != 0)
                    {
                        if (qty != currentWeight)
                        {
                            this.Model.SetValue("FWeighQty", qty);
                            this.View.GetControl("FLblWeighQty").SetCustomPropertyValue("forecolor", "#FF0000");
                            this.View.GetControl("FLblWeighQty").Text = Convert.ToString(qty);
                        }
                        try
                        {
                            if (this.Model.GetValue("FIsAutoPrint").ToString() == "True")
                            {
                                CreateAndPrintAfterWeigh();
                            }
                        }
                        catch (Exception ex)
                        {
                            UNWLogger.Error(this.Context, "DataReceived", ResManager.LoadKDString("自动打印", "f21bd7efb82b4604", "APP_ISVPAAC2016062210550") + ex.Message, null);
                        }
                    }
                    else
                    {
                        if (GlobalWeight != 0)
                        {
                            GlobalWeight = 0;
                            WeightCount = 0;
                        }
                    }
                }
            }
        }

    }
}

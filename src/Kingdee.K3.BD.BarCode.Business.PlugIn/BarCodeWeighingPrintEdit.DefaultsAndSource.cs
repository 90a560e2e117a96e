/*
 * Fills the weighing-print form's defaults and prepares data from the source bill. SetDefData
 * restores the current user's last saved print options from T_UN_WEIGHPRINT, then picks label
 * templates and a scan configuration and fills in the source bill number. BindBillData checks that
 * the source form, rule and selection are present, builds rows through SetBillData, and may
 * pre-generate lot numbers through GetFlotBill. GetFlotBill chains GetSourceBillData,
 * GetEnrtysfilterEntryIds and the stock lot service. The methods share _sFormId and
 * _billFormMetaData, which SetScanConfig sets; GetFlotBill needs _billFormMetaData to be loaded
 * for the current source form first.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.Core.SCM.STK;
using Kingdee.K3.SCM.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码称重打印表单插件
    /// </summary>
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 锁住打印信息
        /// </summary>
        private void LockPrintInfo()
        {
            // Main toolbar after locking: new, save and exit stay usable, but choosing a bill is
            // turned off so the source cannot change once printing information is locked.
            View.GetMainBarItem("tbNew").Enabled = true;
            View.GetMainBarItem("tbSave").Enabled = true;
            View.GetMainBarItem("tbChooseBill").Enabled = false;
            View.GetMainBarItem("tbExit").Enabled = true;
            //新增按钮
            View.GetBarItem("FEntityToBill", "tbButton").Enabled = false;
            //删除按钮
            View.GetBarItem("FEntityToBill", "tbDeleteRow").Enabled = false;
            //批量填充
            View.GetBarItem("FEntityToBill", "tbBatchFill").Enabled = false;
            //生成箱贴条码
            View.GetBarItem("FEntityToBill", "tbCreBarCodeSum").Enabled = false;
            //生成物料条码
            View.GetBarItem("FEntityToBill", "tbCreBarCodeRow").Enabled = false;
            //获取最新数据
            View.GetBarItem("FEntityToBill", "tbGetNewData").Enabled = false;
            //删除表格
            View.GetBarItem("FEntityToBill", "tbDeleteList").Enabled = false;
            // Besides the entry toolbar, the rows themselves and the header fields for source
            // bill, barcode rule and bill code are made read-only.
            var entityFEntityToBill = View.BusinessInfo.GetEntity("FEntityToBill");
            View.StyleManager.SetEnabled(entityFEntityToBill, "", false);//设置分录行都不可编辑
            View.StyleManager.SetEnabled("FSourceeBill", "FSourceeBill", false);
            View.StyleManager.SetEnabled("FBarCodeRule", "FBarCodeRule", false);
            View.StyleManager.SetEnabled("FBILLCODEHEAD", "FBILLCODEHEAD", false);
            //锁定打印信息中的客户和辅助属性栏位
            View.GetControl("FCustomer").Enabled = false;
            // The auxiliary property type and value are locked together with the customer so the
            // printed attributes cannot be changed one by one.
            View.GetControl("FAssistantType").Enabled = false;
            View.GetControl("FAssistant").Enabled = false;
        }

        /// <summary>
        /// 根据来源单据过滤条码规则sql条件
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private bool GetBarCodeFilter(out string filter)
        {
            // Restricts barcode rules to those whose FID is mapped to the current source form in
            // T_BD_BARCODERULETOBILL; single quotes in _sFormId are doubled so the id stays inside
            // the SQL literal.
            filter = string.Format(@" 
            FID IN (SELECT DISTINCT FID from T_BD_BARCODERULETOBILL
                WHERE FBILLID = '{0}'
            )", _sFormId?.Replace("'", "''"));

            // The formatted template always contains the IN clause text, so this returns true
            // whatever _sFormId holds.
            return !string.IsNullOrWhiteSpace(filter);
        }


        /// <summary>
        /// 锁行
        /// </summary>
        /// <param name="lSeq"></param>
        private void SetBillRowLocked(List<int> lSeq)
        {
            // lSeq holds 1-based row sequence numbers, so each is turned into a 0-based row index;
            // for example seq 3 locks row index 2.
            EntryEntity entry = this.View.BusinessInfo.GetEntryEntity("FEntityToBill");
            foreach (int index in lSeq)
            {
                foreach (Field item in entry.Fields.ToList())
                {
                    // Every field editor of the row is disabled and the row's FBillCheckBox is
                    // cleared, so a locked row cannot stay selected for later actions.
                    this.View.GetFieldEditor(item.Key, index - 1).Enabled = false;
                    // 取消行勾选
                    Model.SetValue("FBillCheckBox", 0, index - 1);
                }
            }
        }

        /// <summary>
        /// 设置默认数据
        /// </summary>
        private void SetDefData()
        {
            // None of the defaults are applied when the form is opened from the print list; the
            // fields keep whatever the caller passed in.
            if (_isFromPrintList != 1)
            {
                //从业务对象生成条码 传入条码来源单据FormID
                if (_isFromBill == 1) Model.SetValue("FSourceeBill", _sFormId);
                //获取模型字段Key
                Field modelFieldKey = this.View.BusinessInfo.GetField("FBarCodeModel");
                //构建标签模型相关字段
                List<string> modelFieldKeys = new List<string>() { "FBarCodeModel", "FBarCodeBoxModel", "FBarCodeCustModel" };
                // Only these three label-template fields get the default template below; the other
                // fields keep their values.
                var modelFields = this.View.BusinessInfo.GetFieldList().Where(p => modelFieldKeys.Contains(p.Key)).ToList();
                DynamicObject obj = this.Model.DataObject;
                if (obj != null)
                {
                    // This is the most recent print record saved by the current user, or null; it
                    // is reused below for the templates, the scan configuration and the rules.
                    var lastObj = GetLastPrintTemplates();
                    // Spaces are removed so that a blank template value counts as empty; defaults
                    // apply only when it is empty and at least one note template exists.
                    var barCodeRule = Convert.ToString(obj[modelFieldKey.PropertyName]).Replace(" ", "");
                    if (barCodeRule == "" && _noteTemplates.Count > 0)
                    {
                        // The first template is the fallback for each field. If the last print
                        // record's column for that field matches a template value, that value is
                        // used instead. For example, with templates A and B and a last box model
                        // of B, the box field gets B, and a field whose last value is not in the
                        // list gets A.
                        var nItem = _noteTemplates.FirstOrDefault();
                        foreach (var field in modelFields)
                        {
                            string val = string.Empty;
                            if (nItem != null)
                            {
                                val = nItem.Value;
                                if (lastObj != null)
                                {
                                    var lastModelId = Convert.ToString(lastObj[field.FieldName]);
                                    var item = _noteTemplates.FirstOrDefault(p => p.Value.Equals(lastModelId));
                                    if (item != null)
                                    {
                                        val = item.Value;
                                    }
                                }
                                Model.SetValue(field.Key, val);
                            }
                        }
                    }

                    //设置扫描配置
                    if (_scanConfigId != 0)
                    {
                        // The scan configuration is chosen in this order: the explicit
                        // _scanConfigId, then the config saved in the last print record, then a
                        // config flagged for weighing print. The name comes from the localized
                        // table for the user's LCID.
                        string sql = @" SELECT s.FID,s.FSOURCEEBILL,s.FTARGETBILL,sl.FNAME from t_ScanConfiguration s
                                          inner join t_ScanConfiguration_L sl on s.FID=sl.FID AND SL.FLOCALEID = @LCID
                                          where s.FID=@FID ";
                        SqlParam[] ps = new SqlParam[]{
                            new SqlParam("@LCID", KDDbType.Int64, Context.UserLocale.LCID),
                            new SqlParam("@FID", KDDbType.Int32, _scanConfigId)
                        };

                        // If no row matches, SetScanConfig is not called, and the scan fields and
                        // _sFormId keep their current values.
                        var scanConfig = KSql.ExecuteDynamicObject(Context, sql, ps).FirstOrDefault();
                        if (scanConfig != null)
                        {
                            SetScanConfig(Convert.ToString(scanConfig["FID"]),
                                Convert.ToString(scanConfig["FNAME"]),
                                Convert.ToString(scanConfig["FSOURCEEBILL"]),
                                Convert.ToString(scanConfig["FTARGETBILL"]));
                        }
                    }
                    else
                    {
                        // The saved configuration is reused only when all four of its columns are
                        // non-blank; otherwise a configuration flagged for weighing print is
                        // looked up instead.
                        if (lastObj != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastObj["FSCANCONFIGID"]) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastObj["FSCANCONFIG"]) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastObj["FSOURCEEBILL"]) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastObj["FTARGETBILL"]))
                        {
                            SetScanConfig(Convert.ToString(lastObj["FSCANCONFIGID"]),
                            Convert.ToString(lastObj["FSCANCONFIG"]),
                            Convert.ToString(lastObj["FSOURCEEBILL"]),
                            Convert.ToString(lastObj["FTARGETBILL"]));
                        }
                        else
                        {
                            // Takes one configuration whose FBARCODEWEIGHINGPRINTRULE is '1',
                            // together with its name in the user's language.
                            string sql = @"SELECT
  TOP 1 S.FID,
  S.FSOURCEEBILL,
  S.FTARGETBILL,
  SL.FNAME
FROM
  T_SCANCONFIGURATION S
  INNER JOIN T_SCANCONFIGURATION_L SL ON S.FID = SL.FID AND SL.FLOCALEID = @LCID
WHERE
  FBARCODEWEIGHINGPRINTRULE = '1'";
                            SqlParam[] ps = new SqlParam[]{
                            new SqlParam("@LCID", KDDbType.Int64, Context.UserLocale.LCID)
                        };

                            var scanConfig = KSql.ExecuteDynamicObject(Context, sql, ps).FirstOrDefault();
                            if (scanConfig != null)
                            {
                                SetScanConfig(Convert.ToString(scanConfig["FID"]),
                                Convert.ToString(scanConfig["FNAME"]),
                                Convert.ToString(scanConfig["FSOURCEEBILL"]),
                                Convert.ToString(scanConfig["FTARGETBILL"]));
                            }
                        }
                    }

                    //带入布署单据编码
                    SetSrcBillNo(_sourseBillNo);

                    //记住上一次打印选项
                    if (_isFromBill != 1 && lastObj != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastObj["FBARCODERULE"]))
                    {
                        // When the form is launched from a bill, the last barcode rule is not
                        // restored; in other cases the saved FBARCODERULE is applied again.
                        Model.SetValue("FBARCODERULE", Convert.ToString(lastObj["FBARCODERULE"]));
                    }
                    // The customer template and the box rule are restored from the last record no
                    // matter how the form was launched.
                    if (lastObj != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastObj["FBARCODECUSTMODEL"]))
                    {
                        Model.SetValue("FBARCODECUSTMODEL", Convert.ToString(lastObj["FBARCODECUSTMODEL"]));
                    }
                    if (lastObj != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(lastObj["FBARCODEBOXRULE"]))
                    {
                        Model.SetValue("FBARCODEBOXRULE", Convert.ToString(lastObj["FBARCODEBOXRULE"]));
                    }
                }
            }
        }

        /// <summary>
        /// 设置扫描配置
        /// </summary>
        /// <param name="ScanConfigId"></param>
        /// <param name="ScanConfig"></param>
        /// <param name="SourceeBill"></param>
        /// <param name="TargetBill"></param>
        private void SetScanConfig(string ScanConfigId, string ScanConfig, string SourceeBill, string TargetBill)
        {
            // Writes the configuration's id, name, source bill and target bill into the header
            // fields. Because SetDefData may have set FSourceeBill from _sFormId earlier, a
            // configuration found here replaces that value.
            Model.SetValue("FScanConfigId", ScanConfigId);
            Model.SetValue("FScanConfig", ScanConfig);
            Model.SetValue("FSourceeBill", SourceeBill);
            Model.SetValue("FTargetBill", TargetBill);

            // _sFormId switches to the configuration's source form, and that form's metadata is
            // loaded; GetFlotBill and GetSourceBillData read _billFormMetaData later.
            _sFormId = SourceeBill;
            _billFormMetaData = (FormMetadata)Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Load(Context, _sFormId, true);
        }

        /// <summary>
        /// 带入布署单据编码
        /// </summary>
        /// <param name="SrcBillNo"></param>
        private void SetSrcBillNo(string SrcBillNo)
        {
            // A blank number leaves any existing FSrcBillNo untouched.
            if (!string.IsNullOrWhiteSpace(SrcBillNo))
            {
                Model.SetValue("FSrcBillNo", SrcBillNo);
            }
        }

        /// <summary>
        /// 通过条码单据体标识获取字段名
        /// </summary>
        /// <param name="formid"></param>
        /// <param name="barcodeefledkey"></param>
        /// <returns></returns>
        private string GetField(Context context, string formid, string barcodeefledkey)
        {

            // The locale id is formatted into the SQL, while the form id and the barcode field key
            // are bound as parameters. Null arguments become empty strings, and the join keeps
            // only items that have a localized row for the user's locale.
            string strsql = string.Format(@"SELECT t1.FFIELDKEY FROM T_BD_BARCODEITEM t
                                             inner join T_BD_BARCODEITEMENTRY t1 on t.FID = t1.FID
                                             inner join T_BD_BARCODEITEMENTRY_L t2 on t2.FENTRYID = t1.FENTRYID and t2.FLOCALEID = {0}
                                             WHERE t1.FBILLFORMID = @FormId AND FBARCODEFIELDKEY = @FieldKey"
                                    , context.UserLocale.LCID);
            var param = new List<SqlParam>();
            param.Add(new SqlParam("@FormId", KDDbType.String, formid ?? string.Empty));
            param.Add(new SqlParam("@FieldKey", KDDbType.String, barcodeefledkey ?? string.Empty));
            // Returns FFIELDKEY of the first matching row, or null when nothing matches.
            DynamicObject obj = DBUtils.ExecuteDynamicObject(context, strsql, null, null, CommandType.Text, param.ToArray()).FirstOrDefault();
            if (obj != null)
            {
                return obj["FFIELDKEY"].ToString();
            }
            return null;
        }

        /// <summary>
        /// 获取上一次打印选项
        /// </summary>
        /// <returns></returns>
        private DynamicObject GetLastPrintTemplates()
        {
            // Ordering by FCREATEDATE descending with TOP 1 gives the user's newest saved print
            // record; the selected columns are the ones SetDefData reads.
            string sqlSentence = @"SELECT TOP 1 FBARCODEMODEL,FBARCODEBOXMODEL,FBILLID,FBARCODERULE,FBARCODEBOXRULE
            ,FBARCODECUSTMODEL,FSCANCONFIGID,FSCANCONFIG,FSOURCEEBILL,FTARGETBILL FROM T_UN_WEIGHPRINT
            WHERE FCREATORID=@UserId ORDER BY FCREATEDATE DESC";

            var param = new List<SqlParam>();
            param.Add(new SqlParam("@UserId", KDDbType.Int64, this.Context.UserId));
            // The result is null when the user has no saved record, and every caller checks for
            // that.
            DynamicObject obj = DBUtils.ExecuteDynamicObject(base.Context, sqlSentence, null, null, CommandType.Text, param.ToArray()).FirstOrDefault();
            return obj;
        }

        /// <summary>
        /// 获取默认打印机
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private string GetDefaultPrinter(string type = null)
        {
            var CurrentUserId = Context.UserId;
            var CurrentOrgId = Context.CurrentOrganizationInfo.ID;
            string clientIP = Context.IpAddress;
            if (!string.IsNullOrWhiteSpace(clientIP))
            {
                // Keeps only the first dotted four-number group in the client address, so a longer
                // address string that contains one is cut down to just that group before the
                // printer lookup.
                Regex reg = new Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");
                clientIP = Convert.ToString(reg.Match(clientIP));
            }
            // The default printer is looked up by user, current organization, client IP and the
            // optional type.
            return BarCodePrintServiceHelper.GetDefaultPrinter(View.Context, CurrentUserId, CurrentOrgId, clientIP, type);
        }

        /// <summary>
        /// 绑定单据数据
        /// </summary>
        private void BindBillData()
        {
            //从单据生成条码
            if (_isFromBill == 1)
            {
                //源单据的FormId，以及条码规则的FID与单据选择的FId不能为空，必须要有以上初始化的数据
                if (string.IsNullOrEmpty(_sFormId) || _sRuleId == 0 || string.IsNullOrEmpty(_sourceId))
                {
                    // Only the first missing prerequisite is reported, checked in order: source
                    // form, then barcode rule, then source data. Nothing is generated.
                    if (string.IsNullOrEmpty(_sFormId))
                    {
                        View.ShowWarnningMessage(ResManager.LoadKDString("请先录入源单单据名称！", "0011019000003164", SubSystemType.BD));
                    }
                    else if (this._sRuleId == 0)
                    {
                        View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认条码规则！", "0011019000003092", SubSystemType.BD));
                    }
                    else if (string.IsNullOrEmpty(_sourceId))
                    {
                        View.ShowWarnningMessage(ResManager.LoadKDString("请先选择源单数据！", "0011019000003165", SubSystemType.BD));
                    }
                    return;
                }
                // With auto packing on, a packing rule id is also required before any rows are
                // built.
                if (this._isAutoPacking && this._sBoxRuleId == 0)
                {
                    View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认包装条码规则！", "58d194b2aae944ca", "APP_ISVPAAC2016062210550"), MessageBoxType.Advise);
                    return;
                }
                //生成条码
                this.SetBillData(this._sRuleId, this._sFieldRuleId, -1);
                var barcoderule = Model.GetValue("FBarCodeRule") as DynamicObject;
                // Lots are pre-generated only when the selected barcode rule has
                // FIsAutoGenerateLot set.
                if (Convert.ToBoolean(barcoderule["FIsAutoGenerateLot"]))
                {
                    GetFlotBill(Context, View, "FLOT");
                }
            }
        }

        /// <summary>
        /// 判断生产日期上面的批号是否为空 若是直接 获取下来
        /// </summary>
        public void GetFlotBill(Context ctx, IDynamicFormView view, string flotkey)
        {
            string _sEntryName = string.Empty;
            // Checks the lot key against _billFormMetaData, so the metadata for the source form
            // must already be loaded.
            if (!_billFormMetaData.BusinessInfo.ContainsKey(flotkey))
            {
                //如果没有按照打印模板指定序列号则直接不预生成
                return;
            }
            // Inventory queries are skipped here; lot numbers are not pre-generated for them.
            if (_sFormId == "STK_Inventory")
            {
                return;
            }
            // This metadata is used only to resolve the entry name. When launched from a bill,
            // _sEntityKey supplies the name, and the first selected list entry's key replaces it
            // when present.
            FormMetadata formMetadata = (FormMetadata)Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Load(base.Context, _sFormId, true);
            if (_isFromBill == 1)
            {
                if (formMetadata.BusinessInfo.GetEntity(_sEntityKey) != null)
                {
                    _sEntryName = formMetadata.BusinessInfo.GetEntity(_sEntityKey).EntryName;
                }
            }
            if (listData != null && listData.Count > 0)
            {
                //选中的第一个分录主键
                string _sourceEntrykey = listData[0].EntryEntityKey;
                if (!string.IsNullOrWhiteSpace(_sourceEntrykey))
                {
                    var item = formMetadata.BusinessInfo.GetEntity(_sourceEntrykey);
                    if (item != null)
                    {
                        _sEntryName = formMetadata.BusinessInfo.GetEntity(_sourceEntrykey).EntryName;
                    }
                }
            }
            // The lot field's entity decides which parsed rows are sent to the lot service.
            LotField lotField = this._billFormMetaData.BusinessInfo.GetField(flotkey) as LotField;
            ExtendedDataEntitySet obj = new ExtendedDataEntitySet();
            // An empty field list makes GetSourceBillData load full bill objects, which are then
            // cut down to the selected entries before parsing.
            DynamicObject[] sourceBillData = this.GetSourceBillData(this._billFormMetaData, new System.Collections.Generic.List<string>(), this._sourceId, this._sourceEntryId);
            GetEnrtysfilterEntryIds(_sEntryName, sourceBillData);
            obj.Parse(sourceBillData, this._billFormMetaData.BusinessInfo);
            ExtendedDataEntity[] array = obj.FindByEntityKey(lotField.EntityKey);
            // Lot numbers are generated from the source bill's coding rule for the selected rows.
            CodeAppResult codeAppResult = StockServiceHelper.GenerateLotMasterByCodeRule(ctx, this._billFormMetaData.BusinessInfo, lotField, array);
            // Results are written only when every row was generated without error.
            if (codeAppResult.AllDataRight)
            {
                // The i-th result goes to row i of this form's lot field, and only if that row has
                // no lot yet; only the first code is used. For example, a result of ["L1","L2"]
                // for entry 0 fills an empty row 0 with L1.
                List<KeyValuePair<int, string[]>> list = codeAppResult.CodeNumbers;
                for (int i = 0; i < list.Count; i++)
                {
                    var item = list[i];
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(item.Value))
                    {
                        DynamicObject value = Model.GetValue(flotkey, i) as DynamicObject;
                        if (value == null)
                        {
                            Model.SetItemValueByNumber(flotkey, list[i].Value[0], i);//预生成批号只生成一个
                        }
                    }
                }
                // 刷新批号字段
                view.UpdateView(flotkey);
            }
        }

        /// <summary>
        /// 获取源单据
        /// </summary>
        /// <param name="_billFormMetaData"></param>
        /// <param name="lstFieldKey"></param>
        /// <param name="sourceId"></param>
        /// <param name="sourceEntryId"></param>
        /// <returns></returns>
        protected virtual DynamicObject[] GetSourceBillData(FormMetadata _billFormMetaData, List<string> lstFieldKey, string sourceId, string sourceEntryId)
        {
            DynamicObject[] result = null;
            // For inventory, sourceId is a comma-separated list of primary keys that are loaded
            // directly and then turned into inventory data by the service.
            if (StringUtils.EqualsIgnoreCase(_sFormId, "STK_Inventory"))// 即时库存特殊处理，独立的调用方法
            {
                DynamicObject[] transfeList = BusinessDataServiceHelper.Load(base.Context, sourceId.Split(',').ToArray<object>(), _billFormMetaData.BusinessInfo.GetDynamicObjectType(), null);
                result = BarCodeCommonServiceHelper.GetInventoryDatas(Context, transfeList);
            }
            else
            {
                // For other forms, the bills are loaded through an IN filter on the form's primary
                // key, whose quoting depends on the key type.
                string pkName = _billFormMetaData.BusinessInfo.GetForm().PkFieldName;                    // 表单主键名称
                EnumPkFieldType pkFieldType = _billFormMetaData.BusinessInfo.GetForm().PkFieldType; // 表单主键类型
                List<SelectorItemInfo> lstSelectorItemInfo = new List<SelectorItemInfo>();
                foreach (string f in lstFieldKey)
                {
                    lstSelectorItemInfo.Add(new SelectorItemInfo(f));
                }
                #region 初始化OQl语句
                string strInBillNoOQl = "";
                if (pkFieldType.Equals(EnumPkFieldType.Varchar)) // 单据编号类型的表单
                {
                    // For a string key, quotes are doubled and each id is quoted; for example
                    // "a,b" becomes pk IN ( 'a','b' ).
                    strInBillNoOQl = $"{pkName} IN ( '{string.Join("','", sourceId.Replace("'", "''").Split(',').ToList())}' )";
                }
                else
                {
                    // For a numeric key, only parts that parse as long are kept; for example
                    // "1,x,3" becomes pk IN ( 1,3 ).
                    strInBillNoOQl = $"{pkName} IN ( {string.Join(",", sourceId.Split(',').Where(id => long.TryParse(id.Trim(), out long _)))} )";
                }
                OQLFilter headEntityFilter = OQLFilter.CreateHeadEntityFilter(strInBillNoOQl);
                #endregion
                // With no selector keys, whole objects are loaded; GetFlotBill passes an empty
                // list, so it takes this branch.
                if (lstSelectorItemInfo.Count > 0)
                {
                    result = BusinessDataServiceHelper.Load(base.Context, _sFormId, lstSelectorItemInfo, headEntityFilter);
                }
                else
                {
                    result = BusinessDataServiceHelper.Load(base.Context, _sFormId, null, headEntityFilter);
                }
            }
            return result;
        }

        /// <summary>
        /// 抽取选中的数据为一行记录
        /// </summary>
        /// <param name="entryName"></param>
        /// <param name="dySoruceObjsColl"></param>
        public void GetEnrtysfilterEntryIds(string entryName, DynamicObject[] dySoruceObjsColl)
        {
            // Runs only when the entry name is given, at least one object exists, and the object
            // type has that entry property.
            if (!string.IsNullOrWhiteSpace(entryName) && dySoruceObjsColl.Count() > 0 && dySoruceObjsColl[0].DynamicObjectType.Properties.Contains(entryName))
            {
                foreach (DynamicObject userSingleObj in dySoruceObjsColl)
                {
                    DynamicObjectCollection entryds = userSingleObj[entryName] as DynamicObjectCollection;
                    #region 反向找行
                    // intList collects the positions of the entries to keep within the current
                    // bill object.
                    var intList = new List<int>();
                    bool matchedBySourceEntry = false;
                    // When launched from a bill with no list selection, the comma-separated
                    // _sourceEntryId is matched against each entry's Id, and only the first
                    // matching position per id is kept.
                    if (_isFromBill == 1)
                    {
                        if (listData == null || listData.Count() <= 0)
                        {
                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_sourceEntryId))
                            {
                                var _sourceEntryIds = _sourceEntryId.Split(',').ToList();
                                foreach (var sourceEntryId in _sourceEntryIds)
                                {
                                    int i = 0;
                                    foreach (DynamicObject o in entryds)
                                    {
                                        //当前分录不是选中的分录则跳过
                                        var Id = Convert.ToString(o["Id"]);
                                        if (Id == sourceEntryId)
                                        {
                                            intList.Add(i);
                                            break;
                                        }
                                        i++;
                                    }
                                }
                                // This is set even when no id matched, so the list selection is
                                // then not consulted and the object loses every entry.
                                matchedBySourceEntry = true;
                            }
                        }
                    }
                    // Otherwise the entry keys of the list selection are matched the same way. If
                    // nothing matches, intList stays empty and every entry is removed.
                    if (!matchedBySourceEntry && listData != null)
                    {
                        for (int j = 0; j < listData.Count(); j++)
                        {
                            //转换规则分录内码
                            string _sourceEntryId = listData[j].EntryPrimaryKeyValue;

                            //源单所有的分录
                            int i = 0;
                            foreach (DynamicObject o in entryds)
                            {
                                //当前分录不是选中的分录则跳过
                                var Id = Convert.ToString(o["Id"]);
                                if (Id == _sourceEntryId)
                                {
                                    intList.Add(i);
                                    break;
                                }
                                i++;
                            }
                        }
                    }
                    #endregion
                    // The entries to remove are collected first and removed afterwards, because
                    // removing from entryds while enumerating it would break the foreach. For
                    // example, ids 10, 11, 12 with 11 selected give intList [1], so 10 and 12 are
                    // removed.
                    int l = 0;
                    var resultList = new List<DynamicObject>();
                    foreach (DynamicObject o in entryds)
                    {
                        //当前分录不是选中的分录则跳过
                        if (!intList.Contains(l))
                        {
                            resultList.Add(o);
                        }
                        l++;
                    }
                    for (int p = 0; p < resultList.Count; p++)
                    {
                        entryds.Remove(resultList[p]);
                    }
                }
            }
        }
    }
}

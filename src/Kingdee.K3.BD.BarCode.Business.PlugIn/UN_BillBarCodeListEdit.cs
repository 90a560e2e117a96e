/*
 * Collects SN barcodes on a form against one source bill line, checking each scan before it is
 * added. When the barcode field changes, DataChanged runs its checks in order. It confirms the
 * code is an SN barcode in the barcode master, then looks for duplicates among saved lists and
 * current rows unless the bill parameters allow repeats, then compares configured fields against
 * the source bill. Only then does it append an entry row from the barcode master. BeforeBindData
 * fills the source identifiers that DataChanged reads, and the scan-configuration lookup stores
 * both the configuration's FID and its number. The stock-status and quantity helpers query the
 * same list tables with direct SQL.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.Business.PlugIn.Service.BarCodeBillList;
using Kingdee.K3.BD.BarCode.Business.PlugIn.Service.BarCodeRuleBill;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.ElementInfo;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.ServiceHelper;
using Kingdee.K3.SCM.ServiceHelper.StoreSingle;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Web.Security;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 单据条码清单-表单插件
    /// </summary>
    [Description("单据条码清单-表单插件")]
    public class UN_BillBarCodeListEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Resource subsystem passed to each ResManager.LoadKDString call in this class, so all
        /// messages resolve from the same resource set.
        /// </summary>
        private const string ResourceSubSystem = "APP_ISV_PLACEHOLDER";

        /// <summary>
        /// Acts only on the barcode field. Any exception thrown here aborts the change handling and
        /// shows its message, so no row is appended when a check fails.
        /// </summary>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            e.Field.Key.ToUpperInvariant();
            switch (e.Field.Key.ToUpperInvariant())
            {
                // Checks run cheapest first: empty barcode, missing scan configuration, SN
                // existence, duplicates, then field matching. The row is written only after all of
                // them pass.
                case "FBARCODEBILLBARLIST":
                    //记录关联单据条码扫描
                    var BillEntryId = (this.View.Model.GetValue("FBillEntryId") == null ? "" : this.View.Model.GetValue("FBillEntryId").ToString());//单据体ID
                    // These header values come from the open parameters via binddata when the form
                    // was opened from a source bill; an empty BillEntryId skips the
                    // saved-duplicate and field-matching checks below.
                    var BillFromId = (this.View.Model.GetValue("FBillFromId") == null ? "" : this.View.Model.GetValue("FBillFromId").ToString());//单据标识
                    var BillId = (this.View.Model.GetValue("FBillId") == null ? "" : this.View.Model.GetValue("FBillId").ToString());//单据ID
                    // FSCANCONFIGID holds the configuration's FID set by the lookup callback; it
                    // is converted to a number later, so it must be numeric whenever BillEntryId
                    // is set.
                    var FScanConfigID = (this.View.Model.GetValue("FSCANCONFIGID") == null ? "" : this.View.Model.GetValue("FSCANCONFIGID").ToString());//扫描配置ID
                    var Barcode = (this.Model.GetValue("FBarCodeBillBarList") == null ? "" : this.Model.GetValue("FBarCodeBillBarList").ToString());//条码
                    // Rejecting an empty code here avoids the database lookups that follow.
                    if (Barcode.Length <= 0) throw new Exception(ResManager.LoadKDString("SN条码不能为空！", "d6d876a017644d51", ResourceSubSystem));
                    var ScanConfig = (this.Model.GetValue("FScanConfig") == null ? "" : this.Model.GetValue("FScanConfig").ToString());//扫描配置
                    // FScanConfig holds the configuration number, not its FID; both are written
                    // together by the F7 callback.
                    if (ScanConfig.Length <= 0) throw new Exception(ResManager.LoadKDString("请选择扫描配置！", "86657266058d49af", ResourceSubSystem));
                    #region 校验
                    //是否条码
                    if (CheckIsBarcode(Barcode) == false) throw new Exception(ResManager.LoadKDString("SN条码不存在，请核实！", "f856b1fd1f384dae", ResourceSubSystem));
                    //是否重复
                    if ((BillEntryId != "") && (IsAllScanRepeat(BillFromId) == false) && (CheckIsHaveBarcode(Barcode, BillFromId, BillId) == true)) throw new Exception(ResManager.LoadKDString("当前单据已存在该SN条码，请核实！", "7d44b5d41cef4262", ResourceSubSystem));
                    // Unlike the saved-list check above, this one looks at rows already on the
                    // form but not yet saved. Both duplicate checks are bypassed when the bill
                    // parameter allows repeat scans.
                    if (IsAllScanRepeat(BillFromId) == false && GetSNBarCodeList().Contains(Barcode)) throw new Exception(ResManager.LoadKDString("分录已存在该条码，请核实！", "f9786996b7054593", ResourceSubSystem));
                    //校验SN是否与原单匹配
                    if (BillEntryId != "" && !CheckScanConfiguration(Barcode, BillFromId, Convert.ToInt64(BillEntryId), FScanConfigID, Convert.ToInt64(BillId)))
                        throw new Exception("当前SN和原单单据不匹配，请核实！");
                    #endregion

                    // Only the barcode is used to build the row; the other arguments are carried
                    // through without affecting the written values.
                    CreateBillBarcodeList(Barcode, BillFromId, BillEntryId, ScanConfig);
                    break;
            }
        }
        /// <summary>
        /// Reads the bill-system parameters for the current organization. Callers pass the source
        /// form identifier as billNo, and DataChanged calls this twice per scan, so the parameters
        /// are fetched twice.
        /// </summary>
        public bool IsAllScanRepeat(string billNo)
        {
            var IsAllowScanRepeat = false;
            var result = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, billNo);
            IsAllowScanRepeat = result.IsAllowScanRepeat;
            return IsAllowScanRepeat;
        }

        /// <summary>
        /// Replaces the standard lookup for the scan-configuration field with a single-select list
        /// of UN_SCAN records.
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            switch (e.FieldKey.ToUpperInvariant())
            {
                case "FSCANCONFIG":
                    // Cancelling suppresses the default F7 dialog so only the custom list below
                    // opens.
                    e.Cancel = true;
                    //打开表单的参数设置
                    ListSelBillShowParameter listParam = new ListSelBillShowParameter();
                    listParam.IsLookUp = true;//查询界面是否启用页签
                    listParam.ListType = (Convert.ToInt32((BOSEnums.Enu_ListType)BOSEnums.Enu_ListType.LOOKUPREFDATA_LISTWINFORM));
                    listParam.IsShowUsed = true;
                    listParam.IsShowApproved = true;
                    listParam.ParentPageId = this.View.PageId;
                    listParam.MultiSelect = false;
                    listParam.FormId = "UN_SCAN";//扫描配置
                    // The callback runs after the list closes, not inline, so the fields change
                    // only when the user confirms a selection.
                    this.View.ShowForm((DynamicFormShowParameter)listParam, (Action<FormResult>)(result =>
       {
           // A closed or cancelled list returns no data, leaving both fields unchanged.
           if (result != null && result.ReturnData != null)
           {
               if ((result.ReturnData as ListSelectedRowCollection).Count > 0)
               {
                   ListSelectedRowCollection rows = (ListSelectedRowCollection)result.ReturnData;
                   DynamicObjectDataRow rowdata = (DynamicObjectDataRow)rows[0].DataRow;
                   DynamicObject selectedItem = rowdata.DynamicObject;
                   // The FID goes to FSCANCONFIGID for field matching; the bill number goes to
                   // FSCANCONFIG, which the save check and GetScanConfiguration read.
                   this.Model.SetValue("FSCANCONFIGID", selectedItem["FID"].ToString());
                   this.Model.SetValue("FSCANCONFIG", rows[0].BillNo);
               }
           }
       }));
                    break;
            }
        }

        /// <summary>
        /// On the save button, blocks when no scan configuration is chosen.
        /// </summary>
        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);
            e.BarItemKey.ToUpperInvariant();
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBSAVEBILLBARLIST":
                    var ScanConfig = (this.Model.GetValue("FScanConfig") == null ? "" : this.Model.GetValue("FScanConfig").ToString());//扫描配置
                    // TrimEnd(' ') makes a value of only spaces count as empty.
                    if (ScanConfig.TrimEnd(' ').Length <= 0) throw new Exception(ResManager.LoadKDString("扫描配置不能为空！", "b198085d52a443e4", ResourceSubSystem));
                    break;
            }
        }
        /// <summary>
        /// 更新原单库存状态 
        /// </summary>
        /// <param name="StockStatus">状态</param>
        /// <param name="FormBiaoZhi">单据标识</param>
        /// <param name="fromBillID">单据ID</param>
        /// <param name="barcodeListstring">条码清单</param>
        public void delResetStockStatus(int StockStatus, string FormBiaoZhi, string fromBillID, string barcodeListstring)
        {
            // StockStatus 1 clears FBARCODEINVSTATUS to empty and 2 sets it to 1; any other value
            // does nothing. barcodeListstring is inserted verbatim into the SQL, so the caller
            // must pass a ready SQL list such as 'A','B'.
            if (StockStatus == 1)
            {
                // Targets barcodes of the first list header matching the bill id and form id that
                // are not in barcodeListstring, i.e. barcodes present in the saved list but absent
                // from the given list. TOP 1 picks a single header when several match.
                string sql = " UPDATE T_BD_BARCODEMAIN SET FBARCODEINVSTATUS = '' WHERE FBARCODE IN( SELECT FBARCODE FROM T_UN_BILLBARCODELISTENTITY WHERE FID ";
                sql = sql + " IN( SELECT TOP 1 FID FROM T_UN_BILLBARCODELIST WHERE FBILLID=@fromBillID AND FBILLFORMID=@FormBiaoZhi) AND FBARCODE NOT IN(" + barcodeListstring + ")   ) ";
                List<SqlParam> listParam = new List<SqlParam>();
                listParam.Add(new SqlParam("@fromBillID", KDDbType.String, fromBillID));
                listParam.Add(new SqlParam("@FormBiaoZhi", KDDbType.String, FormBiaoZhi));
                DBUtils.ExecuteDynamicObject(this.Context, sql, parameters: listParam.ToArray());
            }
            // Same selection as the branch above, but marks the status as 1 instead of clearing
            // it.
            if (StockStatus == 2)
            {
                string sql = " UPDATE T_BD_BARCODEMAIN SET FBARCODEINVSTATUS =1 WHERE FBARCODE IN( SELECT FBARCODE FROM T_UN_BILLBARCODELISTENTITY WHERE FID ";
                sql = sql + " IN( SELECT TOP 1 FID FROM T_UN_BILLBARCODELIST WHERE FBILLID=@fromBillID AND FBILLFORMID=@FormBiaoZhi) AND FBARCODE NOT IN(" + barcodeListstring + ")   ) ";
                List<SqlParam> listParam = new List<SqlParam>();
                listParam.Add(new SqlParam("@fromBillID", KDDbType.String, fromBillID));
                listParam.Add(new SqlParam("@FormBiaoZhi", KDDbType.String, FormBiaoZhi));
                DBUtils.ExecuteDynamicObject(this.Context, sql, parameters: listParam.ToArray());
            }
        }
        /// <summary>
        /// 更新原单库存状态
        /// </summary>
        /// <param name="StockStatus">状态</param>
        /// <param name="FormBiaoZhi">单据标识</param>
        /// <param name="fromBillID">单据ID</param>
        /// <param name="barcodeListstring">条码清单</param>
        public void AddResetStockStatus(int StockStatus, string FormBiaoZhi, string fromBillID, string barcodeListstring)
        {
            // Writes StockStatus itself as the new status for barcodes in barcodeListstring that
            // appear in some list entry but not in this bill's saved list. Example: saved list
            // holds A and B, and the given list is 'B','C'. If C exists in any list entry, only C
            // is updated.
            if (StockStatus == 1 || StockStatus == 2)
            {
                string sql = " UPDATE T_BD_BARCODEMAIN SET FBARCODEINVSTATUS = " + StockStatus + " WHERE FBARCODE IN( SELECT FBARCODE FROM T_UN_BILLBARCODELISTENTITY WHERE FBARCODE IN(" + barcodeListstring + ") ";
                sql = sql + " AND FBARCODE NOT IN(SELECT FBARCODE FROM T_UN_BILLBARCODELISTENTITY WHERE FID IN(SELECT TOP 1 FID FROM T_UN_BILLBARCODELIST WHERE FBILLID = @fromBillID AND FBILLFORMID = @FormBiaoZhi)) ) ";
                List<SqlParam> listParam = new List<SqlParam>();
                listParam.Add(new SqlParam("@fromBillID", KDDbType.String, fromBillID));
                listParam.Add(new SqlParam("@FormBiaoZhi", KDDbType.String, FormBiaoZhi));
                DBUtils.ExecuteDynamicObject(this.Context, sql, parameters: listParam.ToArray());
            }
        }


        /// <summary>
        /// 获取条码清单的条码
        /// </summary>
        public List<string> GetSNBarCodeList()
        {
            // Collects the barcode of every FEntity row. Convert.ToString turns a null cell into
            // "", so blank rows are skipped.
            List<string> barCodeList = new List<string>();
            long intCount = this.View.Model.GetEntryRowCount("FEntity");
            for (int k = 0; k < intCount; k++)
            {
                string barcode = Convert.ToString(this.View.Model.GetValue("FBarCodeEntity", k));
                if (barcode != "") barCodeList.Add(barcode);
            }
            return barCodeList;
        }
        /// <summary>
        /// Runs before the fields are bound, so the header values set in binddata are in place
        /// before any scan is handled.
        /// </summary>
        public override void BeforeBindData(EventArgs e)
        {
            base.BeforeBindData(e);
            binddata();
        }

        /// <summary>
        /// 绑定单据参数
        /// </summary>
        public void binddata()
        {
            // Custom open parameters supplied by the caller; Convert.ToString yields "" when a
            // parameter is absent.
            var _src_isedit = Convert.ToString(this.View.OpenParameter.GetCustomParameter("_src_isedit"));
            var _src_rowId = Convert.ToString(this.View.OpenParameter.GetCustomParameter("_src_rowId"));
            var _src_formId = Convert.ToString(this.View.OpenParameter.GetCustomParameter("_src_formId"));
            var _src_pkId = Convert.ToString(this.View.OpenParameter.GetCustomParameter("_src_pkId"));
            var BillEntryId = (this.View.Model.GetValue("FBillEntryId") == null ? "" : this.View.Model.GetValue("FBillEntryId").ToString());//单据体ID
            var BillFromId = (this.View.Model.GetValue("FBillFromId") == null ? "" : this.View.Model.GetValue("FBillFromId").ToString());//单据标识
            var BillId = (this.View.Model.GetValue("FBillId") == null ? "" : this.View.Model.GetValue("FBillId").ToString());//单据ID
            // Fills each identifier only when empty, so values already on a loaded record are
            // kept.
            if (BillEntryId == "") this.View.Model.SetValue("FBillEntryId", _src_rowId);
            if (BillFromId == "") this.View.Model.SetValue("FBillFromId", _src_formId);
            if (BillId == "") this.View.Model.SetValue("FBillId", _src_pkId);
            // "1" locks the configuration field, and "0" locks it and also clears the FID and
            // number. Any other value leaves the field editable.
            if (_src_isedit == "1") this.View.GetControl("FScanConfig").Enabled = false;
            if (_src_isedit == "0")
            {
                this.View.GetControl("FScanConfig").Enabled = false;
                this.Model.SetValue("FSCANCONFIGID", "");
                this.Model.SetValue("FSCANCONFIG", "");
            }
        }
        /// <summary>
        /// 判断扫描配置内容是否一致
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="BillSign">单据标识</param>
        /// <param name="entityId">分录id</param>
        /// <param name="scanconfigId">扫描配置id</param>
        /// <param name="billId">单据id</param>
        /// <returns></returns>
        public bool CheckScanConfiguration(string barcode, string BillSign, long entityId, string scanconfigId, long billId)
        {
            // The flag starts true, so an empty key list or an unknown barcode passes. A key
            // missing from the bill values leaves v1 null, which never equals a master value, so
            // the check fails. Example: key FMaterialId gives master "100" and bill "100", which
            // passes; bill "101" fails. The loop does not stop early, but the result is the same.
            bool flag = true;
            // scanconfigId must be the numeric FID written by the lookup.
            List<string> keyList = GetScanConfigurationIsMatch(Convert.ToInt32(scanconfigId));
            Dictionary<string, string> dic = GetFiledFromCodeMain(barcode, keyList);//条码主档
            Dictionary<string, string> dic1 = GetFiledFromBill(entityId, billId, keyList, BillSign);//源单据
            foreach (var item in dic)
            {
                string k = item.Key;//主键
                string v = item.Value;
                string v1 = "";
                dic1.TryGetValue(k, out v1);
                if (v != v1)
                {
                    flag = false;
                }
            }
            return flag;
        }
        /// <summary>
        /// 源单据中获取扫描配置匹配字段
        /// </summary>
        /// <param name="entityId">主键值</param>
        /// <param name="keyList">扫描配置匹配字段</param>
        /// <param name="sign">单据标识</param>
        /// <returns></returns>
        public Dictionary<string, string> GetFiledFromBill(long entityId,long billId, List<string> keyList, string sign)
        {
            // For each key, loads the source form's metadata to resolve the field's table, column
            // and the primary key column of its entity, then reads that column for a single row.
            // Keys with no matching row are left out of the result.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            keyList.ForEach(X =>
            {
                FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(Context, sign, true);//根据条码单据标识加载元数据
                string parententkeyname = meta.BusinessInfo.Entrys.FirstOrDefault(p => p is HeadEntity).TableName;//表头名称
                Field field = meta.BusinessInfo.GetField(X);
                string tablename = field.TableName;//表名
                string fieldname = field.FieldName;//字段名
                Entity entity = field.Entity;//实体对象
                string pk = entity.EntryPkFieldName;//主键
                // A field stored in the header table is looked up by billId; any entry field is
                // looked up by entityId. Example: key in the header table gives WHERE pk = billId.
                long rowId = (parententkeyname == tablename) ? billId : entityId;
                string sql = $@"  SELECT {fieldname} FROM {tablename} WHERE {pk} = {rowId}   ";
                var result = DBUtils.ExecuteDynamicObject(base.Context, sql);
                if (result.Count > 0)
                {
                    // Only the first returned row is used; a DBNull column becomes an empty
                    // string.
                    dic.Add(X, result[0][fieldname].ToString());
                }
            });
            return dic;
        }
        /// <summary>
        /// 条码主档获取扫描配置匹配字段
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="keyList">扫描配置匹配字段</param>
        /// <returns></returns>
        public Dictionary<string, string> GetFiledFromCodeMain(string barcode, List<string> keyList)
        {
            // Resolves each key to a column name through the barcode master's form metadata but
            // always reads T_BD_BARCODEMAIN. The result uses the same keys as GetFiledFromBill, so
            // the two results compare key by key.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            keyList.ForEach(X =>
            {
                FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(Context, "BD_BarCodeMainFile", true);//加载条码物料单据
                Field field = meta.BusinessInfo.GetField(X);
                string tablename = field.TableName;//表名
                string fieldname = field.FieldName;//字段名
                string sql = $@"  SELECT {fieldname} FROM T_BD_BARCODEMAIN WHERE FBARCODE = @Barcode   ";
                List<SqlParam> listParam = new List<SqlParam>();
                listParam.Add(new SqlParam("@Barcode", KDDbType.String, barcode));
                var result = DBUtils.ExecuteDynamicObject(base.Context, sql, parameters: listParam.ToArray());
                if (result.Count > 0)
                {
                    dic.Add(X, result[0][fieldname].ToString());
                }
            });
            return dic;
        }
        /// <summary>
        /// 获取扫描配置匹配字段
        /// </summary>
        /// <param name="Id">扫描配置id</param>
        /// <returns></returns>
        public List<string> GetScanConfigurationIsMatch(int Id)
        {
            // Returns the field keys of configuration entries flagged FISMATCH = 1, with
            // duplicates dropped and first-seen order kept.
            List<string> list = new List<string>();
            string sql = $@"  SELECT FFIELDKEY FROM t_ScanConfigurationEntry WHERE FID = {Id} and FISMATCH = 1 ";
            var result = DBUtils.ExecuteDynamicObject(this.Context, sql);
            if (result.Count > 0)
            {
                for (int i = 0; i < result.Count(); i++)
                {
                    if (!list.Contains(result[i]["FFIELDKEY"].ToString()))
                        list.Add(result[i]["FFIELDKEY"].ToString());
                }
            }
            return list;
        }

        #region 关联单据添加

        //加载字段并赋值
        private void SetDynamicById(DynamicObject data, string field, object id)
        {
            // Writes a reference field the way the form model expects: the loaded object under the
            // property name and its Id under name + "_Id".
            DynamicObject dataObject = null;
            Field itemField = (this.Model.BusinessInfo.GetField(field));
            if (id != null)
            {
                // Only a positive int or a non-blank string is treated as an id; any other type or
                // value falls through to clearing the field.
                if ((id.GetType() == typeof(int) && Convert.ToInt32(id) > 0) || (id.GetType() == typeof(string) && !string.IsNullOrWhiteSpace(Convert.ToString(id))))
                {
                    if (itemField is BaseDataField)
                    {

                        // The referenced object is loaded by its form's dynamic object type; an id
                        // with no record leaves dataObject null.
                        dataObject = BusinessDataServiceHelper.Load(this.Context, new object[] { id }, (itemField as BaseDataField).RefFormDynamicObjectType).FirstOrDefault();
                    }
                    else if (itemField is RelatedFlexGroupField)
                    {
                        dataObject = BusinessDataServiceHelper.Load(this.Context, new object[] { id }, (itemField as RelatedFlexGroupField).RefFormDynamicObjectType).FirstOrDefault();
                    }
                }

            }
            if (dataObject != null)
            {
                data[itemField.DynamicProperty.Name] = dataObject;//关键
                data[itemField.DynamicProperty.Name + "_Id"] = dataObject["Id"];
            }
            else
            {
                // Clearing sets both the object and its _Id, so the pair stays consistent.
                data[itemField.DynamicProperty.Name] = null;//关键
                data[itemField.DynamicProperty.Name + "_Id"] = 0;
            }
        }
        public class EditBillBarcodeList
        {
            /// <summary>
            /// 任务条码分录主键
            /// </summary>
            public string EntityID { get; set; }

            //本次扫描条码有效量
            public decimal Qty { get; set; }
        }
        /// <summary>
        ///  判断数量是否符合
        /// </summary>
        /// <param name="Barcode">条码</param>
        /// <param name="ScanConfig">扫描配置</param>
        /// <param name="EntityID">分录id</param>
        /// <param name="FormBiaoZhi">单据标识</param>
        /// <returns></returns>
        public bool CheckNum(string Barcode, string ScanConfig, string EntityID, string FormBiaoZhi, decimal qty)
        {
            // The limit applies only when the configuration's FSNMANAGE is "1"; otherwise the
            // result is true. It fails when qty is below the saved quantity plus this barcode's
            // quantity. Example: qty 10, saved 8 and barcode qty 3 gives 10 < 11, so it returns
            // false.
            bool check = true;
            if (GetScanConfiguration(ScanConfig) == "1")
            {
                decimal lockQty = GetQtyByEntityID(EntityID, FormBiaoZhi);
                SNMessage sNMessage = getSnMessage(Barcode);
                if (qty < lockQty + sNMessage.qty)
                {
                    check = false;
                }
            }
            return check;
        }
        /// <summary>
        ///  通过分录获取已扫描的数量
        /// </summary>
        /// <param name="entityId">分录id</param>
        /// <param name="FormBiaoZhi">单据标识</param>
        /// <returns></returns>
        public decimal GetQtyByEntityID(string entityId, string FormBiaoZhi)
        {
            // Sums FQTY over all saved list entries whose header matches the form id and the
            // source entry id.
            decimal Qty = 0;
            string sql = $@" SELECT SUM(FQTY) FCOUNT FROM T_UN_BILLBARCODELISTENTITY e 
                                INNER JOIN T_UN_BILLBARCODELIST l ON e.FID=l.FID WHERE l.FBILLFORMID=@FormBiaoZhi and l.FBILLENTRYID=@entityId";
            List<SqlParam> listParam = new List<SqlParam>();
            listParam.Add(new SqlParam("@FormBiaoZhi", KDDbType.String, FormBiaoZhi));
            listParam.Add(new SqlParam("@entityId", KDDbType.String, entityId));
            var result = DBUtils.ExecuteDynamicObject(base.Context, sql, parameters: listParam.ToArray());
            if (result.Count > 0) Qty = Convert.ToDecimal(result[0]["FCOUNT"]);
            return Qty;
        }
        /// <summary>
        ///  通过扫描配置的编码获取SN开关配置
        /// </summary>
        /// <param name="billNo">扫描配置的编码</param>
        /// <returns></returns>
        public string GetScanConfiguration(string billNo)
        {
            // Defaults to "0" when no configuration has that number, which makes CheckNum skip its
            // quantity limit.
            string FSNManage = "0";
            string sql = $@" SELECT  FSNMANAGE,FBILLNO FROM t_ScanConfiguration WHERE FBILLNO=@billNo ";
            List<SqlParam> listParam = new List<SqlParam>();
            listParam.Add(new SqlParam("@billNo", KDDbType.String, billNo));
            var result = DBUtils.ExecuteDynamicObject(base.Context, sql, parameters: listParam.ToArray());
            if (result.Count > 0) FSNManage = result[0]["FSNMANAGE"].ToString();
            return FSNManage;
        }
        /// <summary>
        ///  通过条码获取SN的信息
        /// </summary>
        /// <param name="Barcode">条码</param>
        /// <returns></returns>
        public SNMessage getSnMessage(string Barcode)
        {
            // Returns an empty SNMessage (null strings, qty 0) when the barcode is absent.
            SNMessage sNMessage = new SNMessage();
            string sql = $@"  SELECT FBARCODE,FMATERIALID,FQTY FROM T_BD_BARCODEMAIN WHERE FBARCODE=@Barcode ";
            List<SqlParam> listParam = new List<SqlParam>();
            listParam.Add(new SqlParam("@Barcode", KDDbType.String, Barcode));
            var result = DBUtils.ExecuteDynamicObject(base.Context, sql, parameters: listParam.ToArray());
            if (result.Count > 0)
            {
                sNMessage.BarCode = Barcode;
                sNMessage.MetailNum = result[0]["FMATERIALID"].ToString();
                sNMessage.qty = Convert.ToDecimal(result[0]["FQTY"]);
            }
            return sNMessage;
        }
        /// <summary>
        /// 判斷是否SN条码
        /// </summary>
        /// <param name="Barcode">SN条码</param>
        /// <returns></returns>
        public bool CheckIsBarcode(string Barcode)
        {
            // Only barcodes whose rule has type SNBarCode count. COUNT always returns exactly one
            // row, so reading row 0 holds even for unknown codes.
            bool flag = true;
            string sql = $@"SELECT COUNT(1) FCOUNT FROM T_BD_BARCODEMAIN b inner join T_BD_BARCODERULE t 
                             on t.FID=b.FBARCODERULE WHERE t.FBARCODETYPE='SNBarCode' and FBARCODE=@Barcode ";
            List<SqlParam> listParam = new List<SqlParam>();
            listParam.Add(new SqlParam("@Barcode", KDDbType.String, Barcode));
            var result = DBUtils.ExecuteDynamicObject(base.Context, sql, parameters: listParam.ToArray());
            if ((result[0]["FCOUNT"]).ToString() == "0") flag = false;
            return flag;
        }
        public bool CheckIsHaveBarcode(string Barcode, string FromID, string EntityID)
        {
            // The third argument is matched against FBILLID, and DataChanged passes the bill id
            // there. Returns true when the barcode already sits in any saved list for that bill
            // and form.
            bool flag = true;
            string sql = $@"SELECT COUNT(1) FCOUNT FROM T_UN_BILLBARCODELISTENTITY 
                                INNER JOIN T_UN_BILLBARCODELIST ON T_UN_BILLBARCODELISTENTITY.FID=T_UN_BILLBARCODELIST.FID
                                WHERE T_UN_BILLBARCODELISTENTITY.FBARCODE=@Barcode AND T_UN_BILLBARCODELIST.FBILLID=@EntityID AND T_UN_BILLBARCODELIST.FBILLFORMID=@FromID ";
            List<SqlParam> listParam = new List<SqlParam>();
            listParam.Add(new SqlParam("@Barcode", KDDbType.String, Barcode));
            listParam.Add(new SqlParam("@EntityID", KDDbType.String, EntityID));
            listParam.Add(new SqlParam("@FromID", KDDbType.String, FromID));
            var result = DBUtils.ExecuteDynamicObject(base.Context, sql, parameters: listParam.ToArray());
            if ((result[0]["FCOUNT"]).ToString() == "0") flag = false;
            return flag;
        }
        public class entityname
        {
            /// <summary>
            /// 绑定方法名
            /// </summary>
            public string EntityName { get; set; }
        }
        /// <summary>
        /// Filled by getSnMessage; MetailNum carries the FMATERIALID value as a string and is
        /// passed as the id to SetDynamicById.
        /// </summary>
        public class SNMessage
        {
            public string BarCode { get; set; }
            public string MetailNum { get; set; }
            public decimal qty { get; set; }
        }
        //写入分录内容
        public void CreateBillBarcodeList(string Barcode, string FromID, string EntityID, string FScanConfig)
        {
            // Builds the new row from barcode-master data and adds it directly to the entity's
            // data collection rather than through model row creation.
            SNMessage sNMessage = getSnMessage(Barcode);
            var m_fentity = this.View.Model.GetValue("FBarCodeEntity", 0);
            // When row 0 has no barcode, it is removed so the first scan replaces the blank row
            // instead of adding after it.
            if (Convert.ToString(m_fentity) == "") this.View.Model.DeleteEntryRow("FEntity", 0);//删除唯一创建的空行 
            Entity entity = this.View.Model.BusinessInfo.GetEntity("FEntity");
            DynamicObjectCollection dyObjs = this.View.Model.GetEntityDataObject(entity);//获取分录所在数据包集合
            DynamicObjectType dynamicObjectType = entity.DynamicObjectType;
            DynamicObject detailData = new DynamicObject(dynamicObjectType);
            SetDynamicById(detailData, "FMaterialId", sNMessage.MetailNum);//物料
            detailData["FBarCodeEntity"] = Convert.ToString(sNMessage.BarCode);//条码
            // The quantity is assigned as the string form of the master decimal.
            detailData["FQty"] = Convert.ToString(sNMessage.qty);//数量
            dyObjs.Add(detailData);
            // Fills the reference properties of all rows after the raw add, so the material shows
            // its loaded data.
            DBServiceHelper.LoadReferenceObject(this.Context, dyObjs.ToArray(), entity.DynamicObjectType, false);
            // Needed because the collection was changed directly; without it the grid would not
            // show the new row.
            this.View.UpdateView("FEntity");//更新视图
        }
        #endregion
    }

}

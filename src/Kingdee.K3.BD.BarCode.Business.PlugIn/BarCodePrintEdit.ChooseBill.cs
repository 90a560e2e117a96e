/*
 * Lets the user pick records from a source business object and turns them into rows of the
 * FEntityToBill entry of the barcode print bill. InitCustParam reads the custom parameters passed
 * when the page opens and stores the source form id, record ids, rule id and selected rows in
 * shared fields, also writing FBillId and FBarCodeRule into the model. OpenBarCodeGetBill checks
 * that the source object, the view permission and the needed barcode rules are in place, then
 * opens a multi-select lookup list with form-specific filters. Its close callback hands the
 * returned rows to ApplyReturnData, which joins the selected keys into _sourceId, can switch to a
 * customer-specific rule through GetSrcCustMsterID and SetCustRule, and then calls BindBillData.
 * ModifyBillRow fills one entry row from a detail object with CopyDynamicObjectByPropertie and
 * recalculates that row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Lists;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.Metadata.BusinessInfo;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.ListFilter;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Resource;
using Kingdee.BOS.Resource;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core.Service;
using Kingdee.K3.BD.NewCode.Core.Plugin;
using Kingdee.K3.BD.NewCode.Core.Service;
using Kingdee.K3.BD.NewCode.Common.Services;
using Kingdee.K3.BD.NetCode.ServiceHelper;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NetCode.Business.PlugIn;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码打印单编辑插件
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        #region 插件基本方法
        /// <summary>
		/// 填充基本数据
		/// </summary>
		/// <param name="detil">明细数据包</param>
		/// <param name="DicFieldCorresMap">单据上下游条码字段对应关系</param>
		/// <param name="RowIndex">记录下推后的分录行号，调用UpdateView()方法时使用。</param>
		private void ModifyBillRow(DynamicObject detil, Dictionary<string, BarCodeBillCorrespondInfo> DicFieldCorresMap, int RowIndex)
        {
            // The selected source business object decides IsBOM; both MODELTYPEID and Id must
            // exist on it, otherwise IsBOM stays false.
            DynamicObject MenuTypeObj = Model.GetValue("FBillId") as DynamicObject;
            bool IsBOM = false;
            if (MenuTypeObj != null && MenuTypeObj.DynamicObjectType.Properties.Contains("MODELTYPEID") && MenuTypeObj.DynamicObjectType.Properties.Contains("Id"))
            {
                IsBOM = Convert.ToInt32(MenuTypeObj["MODELTYPEID"]) == 400;
                if (IsBOM)
                {
                    List<BaseDataField> FEntityToBillFields = View.BusinessInfo.GetEntity("FEntityToBill").Fields
                        .Select(p => p as BaseDataField).Where(p => p != null).ToList();
                }
            }
            // Gathers the barcode field keys from barcode items that pass the two status filters;
            // DISTINCT keeps each key once.
            string sql =
                @"SELECT DISTINCT FBARCODEFIELDKEY FROM T_BD_BARCODEITEM WHERE FFORBIDSTATUS='A' AND FDOCUMENTSTATUS='C'";
            DynamicObjectCollection fieldDC = DBUtils.ExecuteDynamicObject(Context, sql);
            HashSet<string> propNames = new HashSet<string>();
            foreach (var dobj in fieldDC)
            {
                // Keys that are not fields of this form are skipped; for a base data field its
                // reference id property is added too, and for a lot field its text property, so
                // the copy carries the object together with its id or text.
                var field = View.BusinessInfo.GetField(dobj.Get<string>("FBARCODEFIELDKEY"));
                if (field == null) continue;
                propNames.Add(field.PropertyName);
                if (field is BaseDataField) propNames.Add((field as BaseDataField).RefIDDynamicProperty.Name);
                if (field is LotField) propNames.Add((field as LotField).TextPropertyName);
            }
            {
                // The row at RowIndex must already exist in the entry, since it is read rather
                // than created here.
                DynamicObject newrow = Model.GetEntityDataObject(View.BusinessInfo.GetEntity("FEntityToBill"), RowIndex);
                // With depth 1 only top-level properties get values: for a collection property the
                // recursive call receives depth 0 and returns at once, so rows appended to a
                // target collection stay without copied values.
                CopyDynamicObjectByPropertie(detil, newrow, propNames, 1);
                DynamicObject[] dynamics = { newrow };
                // Loads the referenced base data objects from the copied ids before the box
                // quantity is computed and only this row is refreshed on screen.
                DBServiceHelper.LoadReferenceObject(Context, dynamics, newrow.DynamicObjectType, true);
                // 计算装箱数量
                CalcCreateNumber(RowIndex);
                View.UpdateView("FEntityToBill", RowIndex);
            }
        }

        /// <summary>
        /// 通过字段映射的方式拷贝DynamicObject，只拷贝两边都存在的字段，映射的字段可以递归拷贝
        /// </summary>
        internal static void CopyDynamicObjectByPropertie(DynamicObject src, DynamicObject tar, HashSet<string> properties, int maxDepth = 5)
        {
            // Depth guard for the recursion through nested collections; an empty or null property
            // set also copies nothing.
            if (maxDepth <= 0) return;
            if (properties == null || properties.Count < 1) return;
            // Pairs each source property whose name is in the set with the same-named target
            // property; names missing on either side are dropped.
            var str2TargetProps = src.DynamicObjectType.Properties.Cast<DynamicProperty>()
                .Where(t => properties.Contains(t.Name) && tar.DynamicObjectType.Properties.ContainsKey(t.Name))
                .ToDictionary(t => t, t => tar.DynamicObjectType.Properties[t.Name]);
            foreach (var propPair in str2TargetProps)
            {
                // Writable target properties are assigned the source value directly; read-only
                // properties that are not collections are skipped.
                if (!propPair.Value.IsReadOnly)
                {
                    propPair.Value.SetValue(tar, propPair.Key.GetValue(src));
                }
                else if (typeof(DynamicObjectCollection).Equals(propPair.Value.PropertyType))
                {
                    // For a read-only collection each source row becomes a new row of the target
                    // item type, filled with one less depth and appended, so rows already in the
                    // target collection are kept.
                    DynamicObjectCollection srcCol = propPair.Key.GetValue<DynamicObjectCollection>(src);
                    DynamicObjectCollection tarCol = propPair.Value.GetValue<DynamicObjectCollection>(tar);
                    foreach (var entrydobj in srcCol)
                    {
                        DynamicObject newrow = new DynamicObject(tarCol.DynamicCollectionItemPropertyType);
                        CopyDynamicObjectByPropertie(entrydobj, newrow, properties, maxDepth - 1);
                        tarCol.Add(newrow);
                    }
                }
            }
        }
        #region 初始化方法
        /// <summary>
        /// 加载自定义参数
        /// </summary>
        /// <param name="e"></param>
        private void InitCustParam(InitializeEventArgs e)
        {
            // A missing parameter is parsed from an empty string, TryParse fails and the field
            // becomes 0.
            int.TryParse(e.Paramter.GetCustomParameter("isFromBill") == null ? string.Empty : e.Paramter.GetCustomParameter("isFromBill").ToString(),
                out _isFromBill);

            // 来自打印列表
            int.TryParse(e.Paramter.GetCustomParameter("isFromPrintList") == null ? string.Empty : e.Paramter.GetCustomParameter("isFromPrintList").ToString(),
                out _isFromPrintList);
            
            // The other source parameters are read only when opened from a bill; a missing RuleId
            // becomes 0 and the source form metadata is loaded for later field lookups.
            if (_isFromBill == 1)
            {
                _sFormId = e.Paramter.GetCustomParameter("SourceFormId") == null ? "" : e.Paramter.GetCustomParameter("SourceFormId").ToString();
                _sourceId = e.Paramter.GetCustomParameter("SourceId") == null ? "" : e.Paramter.GetCustomParameter("SourceId").ToString();
                _sRuleId = e.Paramter.GetCustomParameter("RuleId") == null
                    ? 0 : Convert.ToInt32(e.Paramter.GetCustomParameter("RuleId"));
                _billFormMetaData = MetaDataServiceHelper.Load(Context, _sFormId, true) as FormMetadata;
                _sourceEntryId = e.Paramter.GetCustomParameter("SourceEntryId") == null ? "" : e.Paramter.GetCustomParameter("SourceEntryId").ToString();
                _sEntityKey = e.Paramter.GetCustomParameter("EntityKey") == null ? "" : e.Paramter.GetCustomParameter("EntityKey").ToString();
                listData = e.Paramter.GetCustomParameter("SelectedRows") as ListSelectedRowCollection;
                // Writes the source object and rule into the model so the header shows what the
                // caller passed.
                Model.SetValue("FBillId", _sFormId);
                Model.SetValue("FBarCodeRule", _sRuleId);
            }
        }

        /// <summary>
        /// 设置条码模板下拉选项
        /// </summary>
        public void SetComboField()
        {
            ComboFieldEditor cmbModelEditor = null;

            //设置条码模板选项
            cmbModelEditor = View.GetFieldEditor<ComboFieldEditor>("FBarCodeModel", 0);
            // The same _noteTemplates list becomes the choices of all four template combo fields
            // on row 0.
            cmbModelEditor.SetComboItems(_noteTemplates);
            cmbModelEditor = View.GetFieldEditor<ComboFieldEditor>("FBarCodeBoxModel", 0);
            cmbModelEditor.SetComboItems(_noteTemplates);
            cmbModelEditor = View.GetFieldEditor<ComboFieldEditor>("FCenterBoxModel", 0);
            cmbModelEditor.SetComboItems(_noteTemplates);
            cmbModelEditor = View.GetFieldEditor<ComboFieldEditor>("FBigBoxModel", 0);
            cmbModelEditor.SetComboItems(_noteTemplates);
        }
        #endregion

        #region 事件处理
        /// <summary>
        /// 打开源单据界面，选择要拉取的数据
        /// </summary>
        public void OpenBarCodeGetBill()
        {
            // Each check below shows a warning and returns before any list opens, in this order:
            // source object, view permission in the current organization, default rule, box rule
            // when auto packing, center box rule when packing in three layers.
            if (string.IsNullOrEmpty(_sFormId))
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("请先录入源业务对象！", "0011019000003167", SubSystemType.BD));
                return;
            }
            string fid = _sFormId;
            // Permission for BD_OverASerialView is checked against BD_SerialMainFile, while the
            // list still opens _sFormId.
            if (StringUtils.EqualsIgnoreCase(fid, "BD_OverASerialView"))
            {
                fid = "BD_SerialMainFile";
            }
            //检查当前组织下是否有源单据查看权限
            Context ctx = View.Context;
            BusinessObject busObj = new BusinessObject();
            busObj.Id = fid;
            // Returns the organizations where the user holds the given permission item on the
            // object; the current organization must be among them.
            List<long> permitOrgIdList = PermissionServiceHelper.GetPermissionOrg(ctx, busObj,
                                "6e44119a58cb4a8e86f6c385e14a17ad");
            if (!permitOrgIdList.Contains(Context.CurrentOrganizationInfo.ID))
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("当前组织下没有源业务对象的查看权限，不允许选单！", "0011019000003231", SubSystemType.BD));
                return;
            }
            if (_sRuleId == 0)
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认条码规则！", "0011019000003092", SubSystemType.BD));
                return;
            }
            if (_isAutoPacking && _sBoxRuleId == 0)
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("请先录入默认包装条码规则！", "58d194b2aae944ca", "APP_ISVPAAC2016062210550"));
                return;
            }
            if (_isThreePacking && _sCenterBoxRuleId == 0)
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("当前为三层装箱，请先录入中包条码规则！", "821ceb6207164fb8", "APP_ISVPAAC2016062210550"));
                return;
            }

            ListShowParameter listParams = new ListShowParameter();
            // The new PageId is kept in billPageId so the lookup page can be addressed later.
            billPageId = SequentialGuid.NewGuid().ToString(); //生成一个随机数作为Key使用。
            listParams.IsLookUp = true;
            listParams.ParentPageId = this.View.PageId;
            listParams.FormId = _sFormId;   //列表ID
            listParams.MultiSelect = true; //多选
            listParams.PageId = billPageId;   //这个参数不能省略。如果省略，关闭窗口不生效。
            listParams.IsIsolationOrg = true;

            if (StringUtils.EqualsIgnoreCase(_sFormId, "BD_MATERIAL"))
            {
                listParams.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.SelBill);
            }

            if (StringUtils.EqualsIgnoreCase(_sFormId, "ENG_WorkCenter"))
            {
                listParams.CustomParams.Add("WorkCenterType", "D");
            }
            // The inventory query is opened in query mode and asked to return its data.
            if (StringUtils.EqualsIgnoreCase(_sFormId, "STK_Inventory"))
            {
                //库存查询返回的是一个DataTable
                listParams.CustomParams.Add("NeedReturnData", "1");
                listParams.CustomParams.Add("IsFromStockQuery", "True");
                listParams.CustomParams.Add("QueryMode", "1");
                listParams.CustomParams.Add("IsShowExit", "True");
                listParams.CustomParams.Add("IsFromQuery", "True");
            }

            // 添加指定单据有效性参数(未关闭的采购订单;未关闭的销售订单;未关闭的销售通知单)
            string whereItem = string.Empty;
            // Only one form id can match, so each branch sets whereItem from empty; for
            // STK_LOTADJUST the filter becomes just FConvertType='B'.
            var checkAllNotClosedBills = new List<string> { "PUR_PurchaseOrder", "SAL_SaleOrder", "SAL_DELIVERYNOTICE" };
            if (checkAllNotClosedBills.Contains(_sFormId))
            {
                whereItem = " t0.FCLOSESTATUS='A' ";
            }
            if (_sFormId == "PRD_MO")
            {
                whereItem = "  t1_A.FSTATUS!=6 ";
            }
            if (_sFormId == "SUB_SUBREQORDER")
            {
                whereItem = "  t1.FSTATUS!=6 ";
            }
            if (_sFormId == "STK_LOTADJUST")
            {
                whereItem += ObjectUtils.IsNullOrEmptyOrWhiteSpace(whereItem) ? " FConvertType='B' " : " AND  FConvertType='B' ";
            }

            if (_sFormId == "FA_CARD")
            {
                whereItem = "FISNEWREC=2";
            }
            // A non-empty condition is joined to any existing list filter with AND.
            if (!string.IsNullOrWhiteSpace(whereItem))
            {
                if (string.IsNullOrEmpty(listParams.ListFilterParameter.Filter))
                {
                    listParams.ListFilterParameter.Filter = whereItem;
                }
                else
                {
                    listParams.ListFilterParameter.Filter += (" AND " + whereItem);
                }
            }

            //添加过滤条件 end
            View.ShowForm(listParams, result =>
            {
                // Runs when the lookup list closes; a null result is ignored.
                if (result != null)
                {
                    ApplyReturnData(result.ReturnData);
                }
            });

        }
        #region 赋值给单据体
        /// <summary>    
        /// 选单控制
        /// </summary>    
        /// <param name="formId">源单业务对象</param>
        /// <returns></returns>
        protected virtual bool ChooseBillCtrl(string formId)
        {
            // Default returns false; derived classes can override it per source form id.
            return false;
        }

        /// <summary>
        /// 将数据绑定到单据体
        /// </summary>
        private void ApplyReturnData(object ret)
        {
            // Only a ListSelectedRowCollection is handled; any other return type leaves the bill
            // unchanged.
            if (ret != null)
            {
                //调用单据返回的是ListSelectedRowCollection
                if (ret is ListSelectedRowCollection)
                {
                    // SelectRowId is rebuilt on each return, so ids from an earlier selection do
                    // not remain.
                    SelectRowId = new Dictionary<string, string>();
                    listData = ret as ListSelectedRowCollection;
                    List<string> primaryKeyVals = new List<string>();
                    foreach (ListSelectedRow rowData in listData)
                    {
                        // Only selected rows with a non-blank primary key are taken.
                        if (rowData.Selected && rowData.PrimaryKeyValue != null
                            && !string.IsNullOrWhiteSpace(rowData.PrimaryKeyValue))
                        {
                            primaryKeyVals.Add(rowData.PrimaryKeyValue);
                        }
                        // For operation planning each returned row with data records its
                        // t2_FDETAILID once, and IsCheck is set to 1, so only the chosen
                        // operations are pushed rather than all of them.
                        if (_sFormId == "SFC_OperationPlanning" && rowData.DataRow != null)
                        {
                            //05.09  制程卡下缺少工序复选框中的“勾选”字段，用于判断是否筛选制程卡下“工序复选框中未选中的工序”，本次修改中变量为IsCheck，类型为int。
                            IsCheck = 1;

                            DynamicObject obj = ((DynamicObjectDataRow)rowData.DataRow).DynamicObject;
                            // 制程卡下,如果选中了多个工序,下推后,只取对应选中的那条记录,不再选中所有工序
                            if (!SelectRowId.Keys.Contains(Convert.ToString(obj["t2_FDETAILID"])))
                            {
                                SelectRowId.Add(Convert.ToString(obj["t2_FDETAILID"]), "t2_FDETAILID");
                            }
                        }
                    }
                    // With no usable key the method returns here, leaving _sourceId as it was.
                    if (primaryKeyVals == null || primaryKeyVals.Count() < 1) return;
                    // Keys 1001 and 1002 give "1001,1002" as the source id list.
                    _sourceId = string.Join(",", primaryKeyVals);
                    _isFromBill = 1;
                    _billFormMetaData = MetaDataServiceHelper.Load(Context, _sFormId, true) as FormMetadata;
                    var sTempRadioGroup = this.Model.GetValue("FTempRadioGroup").ToString();
                    // When the template choice is "1" the customer of the first source record
                    // picks the rule before binding.
                    if (sTempRadioGroup == "1")
                    {
                        SetCustRule(GetSrcCustMsterID());
                    }
                    // Binds the source data and then refreshes the whole entry.
                    BindBillData();
                    View.UpdateView("FEntityToBill");
                }
            }
        }

        private long GetSrcCustMsterID()
        {
            // Returns 0 whenever the field, source data, entry row or customer is missing;
            // _custRuleIds is cleared first so an earlier customer's rules are not kept.
            long custMsterID = 0;
            _custRuleIds = string.Empty;
            string key = GetField();
            BaseDataField custField = this._billFormMetaData.BusinessInfo.GetField(key) as BaseDataField;
            if (custField == null) return custMsterID;
            // Loads only the customer field of the selected source records; the first record
            // decides.
            var dobjs = GetSourceBillData(this._billFormMetaData, new List<string> { key }, _sourceId, _sourceEntryId);
            if (dobjs == null || dobjs.Length < 1) return custMsterID;
            var dobj = dobjs.First();
            // For a field on an entry the first entry row is read.
            if (custField.Entity is EntryEntity)
            {
                var entryCol = custField.Entity.DynamicProperty.GetValue<DynamicObjectCollection>(dobj);
                if (entryCol.Count < 1) return custMsterID;
                dobj = entryCol.First();
            }
            var propCust = custField.DynamicProperty.GetValue<DynamicObject>(dobj);
            if (propCust == null) return custMsterID;
            // The customer's msterID is returned, so the rule query can match the customer across
            // organizations.
            custMsterID = propCust.Get<long>("msterID");
            return custMsterID;
        }

        //根据客户规则模型设置单据规则值
        private void SetCustRule(long custMsterID)
        {
            // No customer means the current rule is kept.
            if (custMsterID == 0) return;
            // Finds rules linked to the customer's template policy entries for this source bill,
            // filtered on the two rule status columns and ordered by entry sequence, so rules[0]
            // has the lowest sequence.
            string sql = @"SELECT R.FID FROM T_BD_BARCODERULE R
INNER JOIN T_BD_BARCODERULEToBill R1 ON R.FID=R1.FID
INNER JOIN T_BD_TEMPLCUSTPOLICYENTRY TE ON TE.FBARCODERULEID=R.FID
INNER JOIN T_BD_TEMPLATECUSTPOLICY TH ON TH.FID=TE.FID
INNER JOIN T_BD_CUSTOMER C ON TH.FCUSTOMER=C.FCUSTID
WHERE R.FDOCUMENTSTATUS='C' AND R.FFORBIDSTATUS='A' AND C.FMASTERID=@p0 AND R1.FBILLID=@p1
ORDER BY TE.FSEQ";
            List<SqlParam> p_pms = new List<SqlParam>();
            // Parameters are bound by name, so their order in the list does not matter.
            p_pms.Add(new SqlParam("@p1", KDDbType.String, _sFormId));
            p_pms.Add(new SqlParam("@p0", KDDbType.Int64, custMsterID));
            var rules = DBUtils.ExecuteEnumerable(Context, sql, CommandType.Text, p_pms.ToArray())
                .Select(t => Convert.ToInt64(t.GetValue(0))).ToArray();
            if (rules.Length < 1) return;
            // All matching ids are kept comma-joined and the first one becomes the bill's rule.
            _custRuleIds = string.Join(",", rules);
            Model.SetValue("FBarcodeRule", rules[0]);
        }

        //检查选择数据中的单据类型是否一致
        private bool CheckSelectRows()
        {
            var row = this.View.BusinessInfo.GetEntity("FEntityToBill") as EntryEntity;
            // Counts entry rows whose BillCheckBox reads "True", compared without case.
            var selRows = Model.GetEntityDataObject(row).Where(
                p => StringUtils.EqualsIgnoreCase(p["BillCheckBox"].ToString(), "True"));
            // Returns true only when more than one row is checked; zero or one gives false.
            if (selRows.Count() > 1) return true;
            return false;   
        }
        #endregion
        #endregion
        #endregion
    }
}

/*
 * Validates a barcode scan configuration form before it is saved. The checks read the header
 * source bill (FSOURCEEBILL), the target bill (FTARGETBILL) and the FEntity and FEntitySourceField
 * entry grids. They compare these against barcode item definitions in the T_BD_BARCODEITEM tables
 * and against the target form's metadata. Most checks return a bool or a message string for the
 * caller to act on, while the stock-group checks and CheckIsMatch throw exceptions with localized
 * text. Clicking the save toolbar button runs CheckIsMatch, which can ask for confirmation and
 * then invoke Save again.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Core.Util;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码打印-扫描配置模块
    /// </summary>
    public partial class BarCodeScanConfigEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 获取来源单据业务对象名称
        /// </summary>
        /// <param name="context">上下文</param>
        /// <param name="fid">业务对象编码</param>
        private string GetBarcodeModelName(Context context, string fid)
        {
            // Returned unchanged when no localized name row exists for the requested form.
            string barcodeModelName = string.Empty;
            string sql = @"  SELECT FNAME FROM  t_meta_objecttype  t1
							   INNER JOIN t_meta_objecttype_l t2
							   ON  t1.FID=t2.FID
							   AND T1.FID=@fid AND T2.FLOCALEID=@locaid";
            SqlParam p1 = new SqlParam("@fid", KDDbType.String, fid);
            // The user's locale LCID is matched against FLOCALEID, so only the name in the current
            // user's language is returned.
            SqlParam p2 = new SqlParam("@locaid", KDDbType.String, context.UserLocale.LCID);
            // Only the first matching row is used; FirstOrDefault yields null when the query
            // returns nothing.
            DynamicObject obj = DBUtils.ExecuteDynamicObject(context, sql, null, null, CommandType.Text, new SqlParam[] { p1, p2 }).FirstOrDefault();
            if (obj != null)
            {
                barcodeModelName = Convert.ToString(obj["FNAME"]);
            }
            return barcodeModelName;
        }

        /// <summary>
        /// 检查客户字段是不是已经与商品条码客户代码字段绑定,这个客户类型业端不可录入
        /// </summary>
        /// <param name="srcFormId"></param>
        /// <param name="srcFields"></param>
        /// <returns></returns>
        private bool CheckCustIsExist(string srcFormId, List<Field> srcFields)
        {
            // Collects the keys of source fields that are base data fields looking up the
            // BD_Customer form, compared case-insensitively.
            IEnumerable<string> bindCustKeys = srcFields
                .Where(t => t is BaseDataField).Cast<BaseDataField>()
                .Where(t => t.LookUpObject != null && StringUtils.EqualsIgnoreCase("BD_Customer", t.LookUpObject.FormId))
                .Select(t => t.Key);
            Entity entity = View.BusinessInfo.GetEntity("FEntitySourceField");
            DynamicObjectCollection dys = this.Model.GetEntityDataObject(entity);
            // These are the source field keys the user has put in the FEntitySourceField grid.
            IEnumerable<string> selectedFieldKeys = dys.Select(t => Convert.ToString(t["FSrcFieldKey"]));
            // Keeps the keys that are both customer-bound and selected, without duplicates. For
            // example, customer fields {FCustId, FSaleCust} and selected {FCustId, FMaterialId}
            // give {FCustId}.
            string[] resultKeys = bindCustKeys.Intersect(selectedFieldKeys).ToArray();
            // When none of the selected fields is a customer field, the database is not queried.
            if (resultKeys.Length < 1)
            {
                return false;
            }
            // Looks for entries of the barcode item numbered TMSX30_SYS (document status 'C',
            // forbid status 'A') that map the source form to one of the selected customer keys.
            // The keys arrive as one table parameter and are split by fn_StrSplit.
            string sql = string.Format(@"SELECT T1.FENTRYID
                                             FROM T_BD_BARCODEITEM T 
                                                 INNER JOIN T_BD_BARCODEITEMENTRY T1 ON T.FID=T1.FID
                                             WHERE T.FDOCUMENTSTATUS='C' AND T.FFORBIDSTATUS='A' AND T.FNUMBER=@itemNumber AND T1.FBILLFORMID=@formId 
                                                 AND FFIELDKEY IN (SELECT {0} FID FROM TABLE(fn_StrSplit(@keys,',',3))SS)",
                                                SCMCommonUtil.GetCardinalityString(this.Context, "SS", resultKeys.Length));
            SqlParam[] parameterList = new SqlParam[] {
                new SqlParam("@itemNumber",KDDbType.String,"TMSX30_SYS"),
                new SqlParam("@formId",KDDbType.String,srcFormId),
                new SqlParam("@keys",KDDbType.udt_nvarchartable,resultKeys)
            };
            // Reads the first FENTRYID as a long, with 0 given as the default. A true result
            // therefore means at least one mapping entry was found.
            long existCount = DBUtils.ExecuteScalar<long>(this.Context, sql, 0, parameterList);
            return existCount == 0 ? false : true;
        }

        /// <summary>
        /// 存在客户物料编码属性时，不存在客户代码属性
        /// </summary>
        /// <param name="tagFormId"></param>
        /// <returns></returns>
        private bool CheckCustMatNo(string tagFormId)
        {
            // Finds the field keys on the given form that are mapped to the BillText barcode
            // attribute FCUSTMATNO.
            string sql = @"SELECT T1.FFIELDKEY
FROM T_BD_BARCODEITEM T INNER JOIN T_BD_BARCODEITEMENTRY T1 ON T.FID=T1.FID
WHERE T.FDOCUMENTSTATUS='C' AND T.FFORBIDSTATUS='A' AND T.FTYPE='BillText' AND T.FBARCODEFIELDKEY='FCUSTMATNO' AND T1.FBILLFORMID=@formId";
            SqlParam[] parameterList = new SqlParam[] {
                new SqlParam("@formId",KDDbType.String,tagFormId),
            };
            List<string> keys = DBUtils.ExecuteEnumerable(this.Context, sql, CommandType.Text, parameterList).Select(i => i.GetString(0)).ToList();
            // When the form has no such mapping, the grid is not inspected.
            if (keys.Count < 1)
            {
                return false;
            }
            Entity entity = View.BusinessInfo.GetEntity("FEntity");
            DynamicObjectCollection dys = this.Model.GetEntityDataObject(entity);
            IEnumerable<string> bindCustKeys = dys.Select(t => Convert.ToString(t["FFieldKey"]));
            // Returns true when any FEntity row's FFieldKey equals one of those keys, using
            // List.Contains, which is case-sensitive.
            return bindCustKeys.Any(f => keys.Contains(f));
        }

        /// <summary>
        /// 检查打印配置中条码称重打印规则
        /// </summary>
        /// <returns></returns>
        public string CheckBarCodeWeighingPrintRule(int configId)
        {
            // An empty string means the rule passed; otherwise the string holds the localized
            // error.
            string errorInfo = string.Empty;
            DynamicObject srcObj = View.Model.GetValue("FSOURCEEBILL") as DynamicObject;
            string srcFormId = srcObj == null ? "" : srcObj["Id"].ToString();
            // Only these three production forms are accepted. Any other form, including an empty
            // id when no source bill is chosen, gets the unsupported-form message.
            string[] srcFormIds = new string[] { "PRD_MO", "PRD_MORPT", "PRD_INSTOCK" };
            if (srcFormIds.Contains(srcFormId))
            {
                // Looks for any configuration with the same source bill whose weighing print rule
                // flag is set to 1.
                string sql = string.Format(@" select s.FID,s.FSOURCEEBILL,s.FTARGETBILL,sl.FNAME from t_ScanConfiguration s
                                          inner join t_ScanConfiguration_L sl on s.FID=sl.FID
                                          where FSOURCEEBILL='{0}' and FBARCODEWEIGHINGPRINTRULE=1 ", srcFormId);
                // A configId of 0 excludes nothing. Otherwise the current record is excluded, so
                // re-saving it does not conflict with itself; for example, 105 appends "and
                // s.FID!=105".
                if (configId != 0)
                {
                    sql += $" and s.FID!={configId} ";
                }
                // One existing row is enough to report the conflict.
                DynamicObject isHadObj = DBUtils.ExecuteDynamicObject(View.Context, sql).FirstOrDefault();
                if (isHadObj != null)
                {
                    errorInfo = ResManager.LoadKDString("该业务对象的单据已存在勾选了【条码称重打印默认规则】的配置。", "d7076a18077240fd", "APP_ISVPAAC2016062210550");
                }
            }
            else
            {
                errorInfo = ResManager.LoadKDString("目前仅支持业务对象【生产订单，生产汇报单，生产入库单】的单据。", "e44ec49b41604011", "APP_ISVPAAC2016062210550");
            }
            return errorInfo;
        }

        /// <summary>
        /// Throws when the target bill is one of four forms for which returning source data by the
        /// material's stock group may not be enabled; otherwise returns silently.
        /// </summary>
        private void checkMaterialStockGroupIdTargetBill()
        {
            DynamicObject targetBillObj = View.Model.GetValue("FTARGETBILL") as DynamicObject;
            string targetFormId = targetBillObj == null ? "" : targetBillObj["Id"].ToString();
            if (targetFormId == "STK_StockCountInput" || targetFormId == "FA_CountingReport" || targetFormId == "SFC_OperationReport" || targetFormId == "SFC_OperationTransfer")
            {
                throw new Exception(ResManager.LoadKDString("目标单为“物料盘点作业”、“资产盘点表”、“工序汇报”、“工序转移”，不可用勾选【按物料的库存组属性返回源单数据】", "61fa66c14dc347d7", "APP_ISVPAAC2016062210550"));
            }
        }

        private void checkMaterialStockGroupId()
        {
            // Finds barcode item entries that map the material form (BD_MATERIAL) to the barcode
            // attribute FSTOCKGROUPID.
            string sql = @"select e.FBILLFORMID,e.FFIELDKEY from T_BD_BARCODEITEMENTRY e inner join T_BD_BARCODEITEM b on e.FID = b.FID
                           where FBILLFORMID = 'BD_MATERIAL' and b.FBARCODEFIELDKEY = 'FSTOCKGROUPID' ";
            DynamicObjectCollection returnObjs = DBUtils.ExecuteDynamicObject(View.Context, sql);
            // When no mapping exists, the method throws, requiring the stock group attribute to be
            // mapped.
            if (returnObjs.Count() > 0)
            {
                // Only the first returned mapping's field key is examined.
                string fieldKey = returnObjs[0]["FFIELDKEY"].ToString();
                FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(View.Context, "BD_MATERIAL", true);
                Field selectFieldItem = formMetadata.BusinessInfo.GetField(fieldKey);
                // If the key is not found in the material metadata, no exception is raised and the
                // check passes.
                if (selectFieldItem != null)
                {
                    string value = selectFieldItem.FieldName;
                    // The mapped field must be a base data field looking up BD_OperatorGroup; a
                    // non-base-data field or any other lookup throws the same message.
                    if (selectFieldItem is BaseDataField)
                    {
                        if (!StringUtils.EqualsIgnoreCase((selectFieldItem as BaseDataField).LookUpObject.FormId, "BD_OperatorGroup"))
                        {
                            throw new Exception(ResManager.LoadKDString("保存失败，启用【按物料的库存组属性返回源单数据】时，条码属性【库存组】映射的业务对象字段必须为业务组类型。", "27ae323d0ab844c7", "APP_ISVPAAC2016062210550"));
                        }
                    }
                    else
                    {
                        throw new Exception(ResManager.LoadKDString("保存失败，启用【按物料的库存组属性返回源单数据】时，条码属性【库存组】映射的业务对象字段必须为业务组类型。", "27ae323d0ab844c7", "APP_ISVPAAC2016062210550"));
                    }
                }
            }
            else
            {
                throw new Exception(ResManager.LoadKDString("保存失败，启用【按物料的库存组属性返回源单数据】时，条码属性【库存组】需映射物料的库存组字段。", "68a916064bdb4527", "APP_ISVPAAC2016062210550"));
            }
        }

        private void CheckIsMatch()
        {
            // The mapping row judged is the one with the largest UNIndex.
            Entity entryEntity = View.BusinessInfo.GetEntryEntity("FEntity");
            DynamicObjectCollection dynamicCols = Model.GetEntityDataObject(entryEntity);
            // Because maxrow starts at 0 and the comparison is strict, rows with UNIndex ≤ 0 are
            // never chosen over index 0, and ties keep the earlier row. For example, UNIndex
            // values 2, 5, 3 give maxrowtargetindex 1.
            int maxrow = 0;
            int maxrowtargetindex = 0;
            int index = 0;
            foreach (DynamicObject obj in dynamicCols)
            {
                int rowindex = Convert.ToInt32(obj["UNIndex"]);
                if (rowindex > maxrow)
                {
                    maxrow = rowindex;
                    maxrowtargetindex = index;
                }
                index++;
            }
            DynamicObject targetobj = View.Model.GetValue("FTARGETBILL") as DynamicObject;
            string targetFormId = targetobj == null ? "" : targetobj["Id"].ToString();
            List<SelectorItemInfo> selectorInfos = new List<SelectorItemInfo>();
            selectorInfos.Add(new SelectorItemInfo("FBARCODEFIELDKEY"));
            selectorInfos.Add(new SelectorItemInfo("FName"));
            string fbarcodefieldkey = "";
            string fieldname = "";
            // An empty grid, or a chosen row with no field key, throws and asks the user to
            // maintain the field mapping.
            if (dynamicCols.Count == 0 || dynamicCols[maxrowtargetindex]["FFieldKey"] == null)
            {
                throw new Exception(ResManager.LoadKDString("请选维护字段映射!", "81a40b8836ea49e3", "APP_ISVPAAC2016062210550"));
            }
            // Loads the barcode item whose entry maps the target bill and the chosen row's field
            // key, reading only its barcode field key and name.
            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(string.Format("FBILLFORMID='{0}' AND FFIELDKEY='{1}'", targetFormId, dynamicCols[maxrowtargetindex]["FFieldKey"].ToString()));
            DynamicObject barcodeItemObj = BusinessDataServiceHelper.Load(View.Context, "BD_BarCodeItem", selectorInfos, filter).FirstOrDefault();
            // With no matching barcode item, fbarcodefieldkey stays empty and no prompt is shown.
            if (barcodeItemObj != null)
            {
                fbarcodefieldkey = Convert.ToString(barcodeItemObj["BARCODEFIELDKEY"]);
                fieldname = Convert.ToString(dynamicCols[maxrowtargetindex]["Field"]);
            }
            //同一个条码字段映射多个追溯业务对象，数量只能判断最后一个
            if (fbarcodefieldkey == "FQTY")
            {
                // For the quantity attribute (FQTY), a warning is raised if the row is marked as a
                // match item or a recommended match item.
                bool matchSolution = Convert.ToBoolean(dynamicCols[maxrowtargetindex]["IsMatch"]);
                bool unismatch = Convert.ToBoolean(dynamicCols[maxrowtargetindex]["UNIsRecmdMatch"]);
                if (matchSolution || unismatch)
                {
                    // The row's Field value is prefixed to the warning so the user sees which
                    // field is meant.
                    string ResStr = fieldname + ResManager.LoadKDString("字段不建议设置为【匹配项】或【建议匹配项】,请确认是否继续？", "719b9fc262f44d83", "APP_ISVPAAC2016062210550");
                    // The callback runs after the user answers: Yes invokes the Save operation on
                    // the view, and No does nothing further.
                    View.ShowMessage(ResManager.LoadKDString(ResStr, "16be439885c94dea", "APP_ISVPAAC2015452210550"),
                        MessageBoxOptions.YesNo, result =>
                        {
                            if (result == MessageBoxResult.Yes)
                            {
                                this.View.InvokeFormOperation("Save");
                            }
                        });
                }
            }
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Only the tbSave toolbar key triggers the check. Exceptions thrown by CheckIsMatch
            // propagate out of this handler.
            if (e.BarItemKey.Equals("tbSave"))
            {
                CheckIsMatch();
            }
        }
        /// <summary>
        /// 是否存在可转换单据且转换可编辑为【是】的字段（条码类型为物料、关联辅助属性）
        /// </summary>
        public bool CheckBillConvertEdit()
        {
            // True means the configuration passes; any offending row turns it false, and the loop
            // still visits every row.
            bool flag = true;
            DynamicObject targetobj = View.Model.GetValue("FTARGETBILL") as DynamicObject;
            string targetFormId = targetobj == null ? "" : targetobj["Id"].ToString();
            // Only the STK_LOTADJUST target form is checked; every other target passes at once.
            if (targetFormId != "STK_LOTADJUST")
            {
                return flag;
            }
            Entity entryEntity = View.BusinessInfo.GetEntryEntity("FEntity");
            DynamicObjectCollection dynamicCols = Model.GetEntityDataObject(entryEntity);
            foreach (DynamicObject obj in dynamicCols)
            {
                // Target form metadata is loaded once for each grid row.
                FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(base.Context, targetFormId, true);
                Field targetfield = formMetadata.BusinessInfo.GetField(obj["FFieldKey"].ToString());
                Entity targetentity = targetfield.Entity;
                string targetFieldName = targetfield.FieldName;
                Field selectFieldItem = formMetadata.BusinessInfo.GetField(Convert.ToString(obj["FFieldKey"].ToString()));
                // A row mapped to FMATERIALID with convert-editable (FCBConvertEdit) checked
                // fails. Otherwise, a row mapped to a BasePropertyField with that flag checked
                // fails.
                if (targetFieldName == "FMATERIALID")
                {
                    if (Convert.ToBoolean(obj["FCBConvertEdit"]))
                    {
                        flag = false;
                    }
                }
                else if (selectFieldItem is BasePropertyField && Convert.ToBoolean(obj["FCBConvertEdit"]))
                {
                    flag = false;
                }
            }
            return flag;
        }

        /// <summary>
        /// BugID: 1039446 限制当目标单选择序列号，勾选匹配项所有实体都必须选择有单据头，举例当序列号类型，映射字段为单据头时，其他实体映射字段为表头或父子都需要报错。。
        /// 检查条码属性设置的时候,选择匹配项的时候需要有单据头
        /// </summary>
        public bool CheckBillIsMatch()
        {
            // Returns false when any row maps to a header bill-number field that is not marked as
            // a match item (IsMatch).
            bool flag = true;
            DynamicObject targetobj = View.Model.GetValue("FTARGETBILL") as DynamicObject;
            string targetFormId = targetobj == null ? "" : targetobj["Id"].ToString();
            Entity entryEntity = View.BusinessInfo.GetEntryEntity("FEntity");
            DynamicObjectCollection dynamicCols = Model.GetEntityDataObject(entryEntity);
            foreach (DynamicObject obj in dynamicCols)
            {
                FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(base.Context, targetFormId, true);
                Field targetfield = formMetadata.BusinessInfo.GetField(obj["FFieldKey"].ToString());
                Entity targetentity = targetfield.Entity;
                string targetFieldName = targetfield.FieldName;
                // Rows mapped to fields on non-header entities never affect the result.
                if (targetentity is HeadEntity)
                {
                    Field selectFieldItem = formMetadata.BusinessInfo.GetField(Convert.ToString(obj["FFieldKey"].ToString()));
                    if (selectFieldItem is BillNoField && Convert.ToBoolean(obj["IsMatch"]) == false)
                    {
                        flag = false;
                    }
                }
            }
            return flag;
        }
        /// <summary>
        /// 检查条码属性设置的时候,都必须是单据头
        /// </summary>
        public bool CheckNoBillIsHave()
        {
            // Returns false when any row maps to a header field other than the bill-number field.
            // Rows on entry entities are ignored.
            bool flag = true;
            DynamicObject targetobj = View.Model.GetValue("FTARGETBILL") as DynamicObject;
            string targetFormId = targetobj == null ? "" : targetobj["Id"].ToString();
            Entity entryEntity = View.BusinessInfo.GetEntryEntity("FEntity");
            DynamicObjectCollection dynamicCols = Model.GetEntityDataObject(entryEntity);
            foreach (DynamicObject obj in dynamicCols)
            {
                FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(base.Context, targetFormId, true);
                Field targetfield = formMetadata.BusinessInfo.GetField(obj["FFieldKey"].ToString());
                Entity targetentity = targetfield.Entity;
                string targetFieldName = targetfield.FieldName;
                if (targetentity is HeadEntity)
                {
                    Field selectFieldItem = formMetadata.BusinessInfo.GetField(Convert.ToString(obj["FFieldKey"].ToString()));
                    if (!(selectFieldItem is BillNoField))
                    {
                        flag = false;
                    }
                }
            }
            return flag;
        }
        /// <summary>
        /// 生成快捷入库单和生产入库单只能有一条勾选
        /// </summary>
        /// <returns></returns>
        public bool CheckOutBarCodeQtyOne()
        {
            // Only the row with the highest UNIndex is judged, parsed as an integer.
            // OrderByDescending is stable, so ties pick the earliest row.
            bool flag = true;
            Entity entryEntity = View.BusinessInfo.GetEntryEntity("FEntity");
            DynamicObjectCollection dynamicCols = Model.GetEntityDataObject(entryEntity);
            DynamicObject obj = dynamicCols.OrderByDescending(p => Convert.ToInt32(p["UNIndex"].ToString())).FirstOrDefault();
            // If that row has FFormInventory or FFromSource checked, the result is false.
            if (Convert.ToBoolean(obj["FFormInventory"]) || Convert.ToBoolean(obj["FFromSource"]))
            {
                flag = false;
            }
            return flag;
        }
        //若序列号转换到自身，则不需要转换可编辑为【是】的字段
        public bool CheckIsNoSrc()
        {
            // True only when a target bill is chosen and it is the same form as the source bill.
            // Two empty selections give false.
            bool flag = false;
            DynamicObject targetobj = View.Model.GetValue("FTARGETBILL") as DynamicObject;
            string targetFormId = targetobj == null ? "" : targetobj["Id"].ToString();
            DynamicObject srcobj = View.Model.GetValue("FSOURCEEBILL") as DynamicObject;
            string srcFormId = srcobj == null ? "" : srcobj["Id"].ToString();
            if (targetFormId == srcFormId && targetFormId != "")
            {
                flag = true;
            }
            return flag;
        }
    }
}

/*
 * Writes the barcodes printed in the FEntityToBar grid back into the source business bills of the
 * current form (_sFormId). Grid rows are grouped by source bill number, and each bill is loaded
 * once and saved once. Each barcode is placed in the bill header, an entry row, or an operation
 * planning sub-entry row. GetBarcodeWriteBackKey chooses the target field from the barcode rule,
 * and GetBusinessOrgKey finds an organisation field that narrows the bill lookup. The source form
 * metadata is loaded lazily into _billFormMetaData, and BindBillData runs right after that first
 * load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core.BarCodePrint;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.BOS.Core.CommonFilter;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 打印条码基础插件
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        #region 条码写回 选择模式
        /// <summary>
        /// Rows are skipped if their rule has no write-back field for this form, if their bill
        /// cannot be found, or if no matching row exists in the bill.
        /// </summary>
        private void WriteBackBarcodeToBill()
        {
            string barRefBillNo = "BILLCODEToBar";
            // Each grid row carries its source bill number, a 1-based row sequence, the barcode
            // and the barcode rule that produced it.
            DynamicObjectCollection _entityDataSource = this.View.Model.GetEntityDataObject(this.View.BusinessInfo.GetEntity("FEntityToBar"));
            // Rows are grouped by bill number, so three rows for bill A and one for bill B give
            // two groups. Bill A is then loaded once, gets three barcodes, and is saved once.
            IEnumerable<IGrouping<object, DynamicObject>> lstManyBarBox = _entityDataSource.GroupBy(b => b[barRefBillNo]);

            // The metadata is cached for later calls. BindBillData is only called when the cache
            // was empty.
            if (_billFormMetaData == null)
            {
                _billFormMetaData = MetaDataServiceHelper.Load(this.Context, Convert.ToString(this._sFormId), true) as FormMetadata;
                this.BindBillData();
            }
            // Without a bill number field no source bill can be located, so nothing is written.
            Field numberField = this._billFormMetaData.BusinessInfo.GetBillNoField();
            if (numberField.IsNullOrEmptyOrWhiteSpace())
            {
                return;
            }
            foreach (var grpmybar in lstManyBarBox)
            {
                // Reset for every group, so a loaded bill is never carried over into another bill
                // number's group.
                DynamicObject tempbilldata = null;
                foreach (DynamicObject boxitem in grpmybar.ToList())
                {
                    #region
                    DynamicObject barCodeRule = boxitem["BarCodeRule"] as DynamicObject;
                    // An empty key means the rule has no write-back entry for this form, and the
                    // row is ignored.
                    string key = GetBarcodeWriteBackKey(barCodeRule);
                    if (!key.IsNullOrEmptyOrWhiteSpace())
                    {
                        // The field's property name is the value to set. Its entity's entry name
                        // decides whether the target is the header or an entry collection.
                        Field field = this._billFormMetaData.BusinessInfo.GetField(key);
                        string propertyName = string.Empty;
                        string entryName = string.Empty;
                        if (field != null)
                        {
                            propertyName = field.PropertyName;
                            entryName = field.Entity.EntryName;
                        }
                        //拆分指令子项特殊处理
                        string operEntry = string.Empty;
                        string operNum = string.Empty;
                        // For operation planning, the field may sit in a sub-entry under a parent
                        // entry. The parent entry name and the row's operation number are kept so
                        // the child row can be found later.
                        if (StringUtils.EqualsIgnoreCase(this._sFormId, "SFC_OperationPlanning") && field.Entity is SubEntryEntity)
                        {
                            operEntry = ((Entity)((SubEntryEntity)field.Entity).ParentEntity).EntryName;
                            operNum = Convert.ToString(boxitem["OperNumberToBar"]);
                        }
                        if (!propertyName.IsNullOrEmptyOrWhiteSpace())
                        {
                            string billNo = Convert.ToString(boxitem[barRefBillNo]);
                            // A positive value is a 1-based row number in the bill; zero means the
                            // header field is written.
                            int seq = Convert.ToInt32(boxitem["BillSeqToBar"]);
                            string barCode = Convert.ToString(boxitem["BarCode"]);
                            // The bill is loaded only for the first row of the group that reaches
                            // here. Later rows reuse it, since they all share the same bill
                            // number.
                            if (tempbilldata == null)
                            {

                                var filter = string.Empty;
                                // Single quotes are doubled so a number such as O'1 stays inside
                                // the quoted literal of the filter.
                                string safeBillNo = billNo.Replace("'", "''");
                                //通过条码规则对应的业务对象获取按照业务组织取编码的key值
                                string businessOrgKey = GetBusinessOrgKey(barCodeRule, this._sFormId);
                                // FA_CARD bills are additionally filtered on FISNEWREC.
                                if (_sFormId.Equals("FA_CARD"))
                                {
                                    filter = string.Format("{0} = '{1}' AND  FISNEWREC= '2' ", numberField.Key, safeBillNo);
                                }
                                else
                                {
                                    filter = string.Format("{0} = '{1}' ", numberField.Key, safeBillNo);
                                }
                                // When an organisation field is found, the filter becomes
                                // "<billNoKey> = 'X' AND <orgKey>=<current org id>". The first
                                // part already ends with a space, so the appended text joins
                                // correctly.
                                if (!businessOrgKey.IsNullOrEmptyOrWhiteSpace())
                                {
                                    filter += string.Format("AND {0}={1}", businessOrgKey, this.Context.CurrentOrganizationInfo.ID);
                                }
                                var ormFilter = Kingdee.BOS.Core.Metadata.OQLFilter.CreateHeadEntityFilter(filter);
                                // If several bills match, only the first one returned is used.
                                tempbilldata = BusinessDataServiceHelper.Load(this.Context, _sFormId, null, ormFilter).FirstOrDefault();
                            }
                            if (tempbilldata == null)
                            {
                                // The row is skipped but the group continues. tempbilldata stays
                                // null, so the next row in the group tries the load again.
                                continue;
                            }
                            if (seq > 0)
                            {
                                if (!entryName.IsNullOrEmptyOrWhiteSpace())
                                {
                                    //先检查单据中是否有序列号相同的分录，如果有则直接使用，如果没有则直接匹配第几行
                                    if (tempbilldata.Contains(entryName) && tempbilldata[entryName] != null && (tempbilldata[entryName] as DynamicObjectCollection).FirstOrDefault() != null && (tempbilldata[entryName] as DynamicObjectCollection)[seq - 1].Contains(propertyName) && (tempbilldata[entryName] as DynamicObjectCollection).FirstOrDefault().Contains("Seq"))
                                    {
                                        // This branch is used when entry rows carry a Seq
                                        // property. The target row is found by its Seq value, not
                                        // by position, so seq 3 matches the row whose Seq is 3
                                        // wherever it sits in the list.
                                        List<DynamicObject> itemList = (tempbilldata[entryName] as DynamicObjectCollection).ToList();
                                        DynamicObject entry = itemList.Where(u => Convert.ToString(u["Seq"]) == seq.ToString()).FirstOrDefault();
                                        entry[propertyName] = barCode;
                                    }
                                    else if (tempbilldata.Contains(entryName) && tempbilldata[entryName] != null && (tempbilldata[entryName] as DynamicObjectCollection)[seq - 1] != null && (tempbilldata[entryName] as DynamicObjectCollection)[seq - 1].Contains(propertyName))
                                    {
                                        (tempbilldata[entryName] as DynamicObjectCollection)[seq - 1][propertyName] = barCode;
                                    }
                                    //指令子项时处理，先按照主分录位置找，再根据工序号找到子项分录
                                    else if (StringUtils.EqualsIgnoreCase(this._sFormId, "SFC_OperationPlanning") && field.Entity is SubEntryEntity
                                        && tempbilldata.Contains(operEntry) && !operNum.IsNullOrEmptyOrWhiteSpace()
                                        && (tempbilldata[operEntry] as DynamicObjectCollection).Count() >= seq && (tempbilldata[operEntry] as DynamicObjectCollection)[seq - 1] != null //指令主表存在条码行号的行
                                        && (tempbilldata[operEntry] as DynamicObjectCollection)[seq - 1].Contains(entryName))//确实是指令子项分录
                                    {
                                        //待写条码的指令子项分录集合
                                        DynamicObjectCollection childEntry = (tempbilldata[operEntry] as DynamicObjectCollection)[seq - 1][entryName] as DynamicObjectCollection;
                                        //子项的工序序号
                                        var ss = childEntry.Where(p => Convert.ToString(p["OperNumber"]).Equals(operNum)).FirstOrDefault();
                                        // i becomes the 1-based Seq of the child row whose
                                        // OperNumber equals the grid row's operation number. It
                                        // stays 0 when no such child exists, and then nothing is
                                        // written.
                                        int i = 0;
                                        if (ss != null && ss.Contains("Seq"))
                                        {
                                            i = Convert.ToInt32(ss["Seq"]);
                                            if (i > 0)
                                            {
                                                //子项明细中填下条码
                                                ((((tempbilldata[operEntry] as DynamicObjectCollection)[seq - 1])[entryName] as DynamicObjectCollection)[i - 1])[propertyName] = barCode;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            { // seq为0时直接写主表
                                // If the bill has no such header property, the barcode is silently
                                // not written.
                                if (tempbilldata.Contains(propertyName))
                                {
                                    tempbilldata[propertyName] = barCode;
                                }
                            }
                        }
                    }
                    #endregion
                }
                // One save per group, after every row of that bill has been applied. Groups whose
                // bill was never found are not saved.
                if (tempbilldata != null)
                {
                    BusinessDataServiceHelper.Save(this.Context, tempbilldata);
                }

            }

        }

        /// <summary>
        /// Returns the FieldKey of the first to-bill entry of the rule whose BillId equals the
        /// current form id. Later entries for the same form are ignored. It returns empty when the
        /// rule is null, when no entry matches, or when the matching entry's FieldKey is blank.
        /// </summary>
        private string GetBarcodeWriteBackKey(DynamicObject doRule)
        {
            string key = string.Empty;
            if (doRule != null)
            {
                DynamicObjectCollection doCollection = doRule["BD_BARCODERULEENTRYToBill"] as DynamicObjectCollection;
                foreach (DynamicObject doEntry in doCollection)
                {
                    string billFormId = Convert.ToString(doEntry["BillId_Id"]);
                    if (StringUtils.EqualsIgnoreCase(billFormId, this._sFormId))
                    {
                        string fieldKey = Convert.ToString(doEntry["FieldKey"]);
                        if (fieldKey.IsNullOrEmptyOrWhiteSpace())
                        {
                            // A blank key on the matching entry ends the search, so no later entry
                            // is tried.
                            break;
                        }
                        key = fieldKey;
                        break;
                    }
                }
            }
            return key;
        }

        /// <summary>
        /// 根据条码规则对应的交易模式获取按照业务组织取编码的key值
        /// </summary>
        /// <param name="doRule">条码规则对应的数据包</param>
        /// <param name="_sFormId">FormId</param>
        /// <returns></returns>
        private string GetBusinessOrgKey(DynamicObject doRule, string _sFormId)
        {
            // Stays empty unless every step below succeeds. An empty result adds no organisation
            // condition to the bill filter.
            string orgKey = string.Empty;
            if (doRule != null)
            {
                DynamicObjectCollection doCollection = doRule["BD_BARCODERULEENTRY"] as DynamicObjectCollection;

                // A rule with no entries, or a missing entry collection, yields an empty key.
                if (doCollection != null && doCollection.Count > 0)
                {
                    //单据类型
                    DynamicObject billType = doCollection.Where(p => Convert.ToString(p["BarCodePropertyId_Id"]).Equals("26")).FirstOrDefault();
                    // The database lookup only runs when the rule has an entry whose
                    // BarCodePropertyId_Id is "26".
                    if (billType != null)
                    {
                        //获取对应单据的按照业务组织取单号的字段
                        string sql = string.Format(@"SELECT FFIELDKEY FROM T_BD_BARCODEITEM T1
                                                    INNER JOIN T_BD_BARCODEITEMENTRY T2 ON T1.FID=T2.FID
                                                    WHERE T1.FID=26  AND FBILLFORMID=@billFormId");

                        // The form id is passed as a parameter, not formatted into the SQL text.
                        SqlParam param = new SqlParam("@billFormId", KDDbType.String, _sFormId);
                        // Only the first returned row's FFIELDKEY is used. No rows leaves the key
                        // empty.
                        DynamicObject ormFilterDcr = DBUtils.ExecuteDynamicObject(Context, sql, null, null, System.Data.CommandType.Text, new SqlParam[] { param }).FirstOrDefault();
                        if (ormFilterDcr != null)
                        {
                            orgKey = Convert.ToString(ormFilterDcr["FFIELDKEY"]);
                        }
                    }
                }
            }

            return orgKey;
        }
        #endregion

        #region [打印] 获取条码并 设置页面条码相关值
        /// <summary>
        /// 打印获取条码并给页面相关值赋值
        /// </summary>
        /// <param name="AllBoxContrastNumbers">每箱条码对照数字集合</param>
        /// <param name="securityCodes">防伪码</param>
        /// <param name="sType">
        /// false 打印时将所有相关联的子项条码写回到业务表中的字段（字段需要继续“打印时写条码”），
        ///       如果有子项信息，就写回这些明细子项的细码
        /// </param>
        /// <param name="fieldCodes">第二个码信息</param>
        /// <param name="qtyDic">商品编码和箱内商品编码数量字典</param>
        public void SetBarCodeValue(List<KeyValuePair<int, Dictionary<string, List<string>>>> AllBoxContrastNumbers, List<KeyValuePair<int, Dictionary<string, string>>> securityCodes, string sType, List<KeyValuePair<int, Dictionary<string, Dictionary<string, string>>>> fieldCodes, Dictionary<string, decimal> qtyDic, List<KeyValuePair<int, List<BarCodeCorrespondingValue>>> BarCodeCorrespondings, List<string> existedNumbers = null)
        {
            // Passes all arguments through unchanged and supplies 0 for the extra integer
            // parameter of the fuller overload.
            SetBarCodeValue(AllBoxContrastNumbers, securityCodes, sType, fieldCodes, qtyDic, BarCodeCorrespondings, 0, existedNumbers);
        }
        #endregion
    }
}

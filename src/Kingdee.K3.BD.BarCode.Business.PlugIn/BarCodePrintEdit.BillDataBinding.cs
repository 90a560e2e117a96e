/*
 * Builds the rows of the barcode print grid FEntityToBill from the source bill that opened this
 * form. SetBillData first maps barcode fields to bill fields (dicIdx), collects the bill fields to
 * load (listKey) and the entries to expand (listExpandField), and then loads the data through
 * GetSourceBillData. It then trims the loaded entry rows to the selected ones and records the
 * selected entry ids in order in sourceIdDic. GetDynamicRows flattens the data, and the result is
 * optionally merged, filtered and ordered by sourceIdDic, then written to every grid row or to one
 * row. MergeSourceBill and MergeEntries both delegate to MergeRows, which groups rows on their
 * non-decimal barcode fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.NewCode.Core.Utils;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码打印编辑界面插件
    /// </summary>
    public partial class BarCodePrintEdit : Kingdee.BOS.Core.Bill.PlugIn.AbstractBillPlugIn
    {
        #region 查找分录行绑定单据数据
        /// <summary>
        /// 查找分录行绑定单据数据
        /// </summary>
        /// <param name="eRuleId">条码规则内码</param>
        /// <param name="eFieldRuleId">字段取值规则内码</param>
        /// <param name="row">选择行数，-1：全部，大于-1：具体行数</param>
        protected virtual void SetBillData(long eRuleId, long eFieldRuleId, int row)
        {
            // 单据分录名
            string sentryName = string.Empty;
            //序列号名称
            string sSeq = "FBILLSEQ";
            //客户物料名称
            string sCustmerNumber = string.Empty;
            // 获取当前单据分录名
            var oFormMetaData = (Kingdee.BOS.Core.Metadata.FormMetadata)Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Load(this.Context, this._sFormId, true);
            // sentryName stays empty unless the form was opened from a bill with a known entity
            // key. An empty name later switches off the trimming of unselected entry rows.
            if (this._isFromBill == 1 && oFormMetaData.BusinessInfo.GetEntity(this._sEntityKey) != null) sentryName = oFormMetaData.BusinessInfo.GetEntity(this._sEntityKey).EntryName;

            // 从列表页面打开
            if (this.listData != null && this.listData.Count > 0)
            {
                // 单据分录
                var sMainEntityKey = this.listData[0].EntryEntityKey;
                // When the form is opened from a list, the first list row's entry key replaces the
                // one taken from the bill, and it applies to every selected row.
                if (!string.IsNullOrWhiteSpace(sMainEntityKey) && oFormMetaData.BusinessInfo.GetEntity(sMainEntityKey) != null)
                {
                    sentryName = oFormMetaData.BusinessInfo.GetEntity(sMainEntityKey).EntryName;
                }

            }

            // Maps each barcode field key of the rule to the bill key it takes its value from.
            Dictionary<string, string> DicFieldStrMap = Kingdee.K3.BD.BarCode.ServiceHelper.BarCodeCommonServiceHelper.GetBarCodeItemFieldDic(this.Context, this._sFormId, eRuleId);

            // A field rule adds the field maps of further barcode rules. Each rule's map is merged
            // into the one built so far.
            if (eFieldRuleId > 0)
            {
                // 获取字段取值关系
                Dictionary<string, long> ePictureDestField = Kingdee.K3.BD.BarCode.ServiceHelper.BarCodeCommonServiceHelper.GetFieldRules(this.Context, Convert.ToInt64(eFieldRuleId));
                foreach (var item in ePictureDestField)
                {
                    var tmpMap = Kingdee.K3.BD.BarCode.ServiceHelper.BarCodeCommonServiceHelper.GetBarCodeItemFieldDic(this.Context, this._sFormId, Convert.ToInt32(item.Value));
                    // Union followed by GroupBy on the key keeps the value that appeared first, so
                    // a key from an earlier map is never overwritten. For example, {FLot:FLot}
                    // merged with {FLot:FLotX, FStock:FStock} gives {FLot:FLot, FStock:FStock}.
                    DicFieldStrMap = DicFieldStrMap.Union(tmpMap).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First().Value);
                }
            }

            /* -----------处理：BD_BarCodeRule->BD_BarCodeRuleEntry 对应的字段集合------------- */
            Dictionary<string, BarCodeBillCorrespondInfo> dicIdx = new Dictionary<string, BarCodeBillCorrespondInfo>();
            // 动态表单BD_BarCodeRule.BarCodeFieldKey.ToUpper()=单据包数据SqlParams.ParameterName.ToUpper()
            List<string> listKey = new List<string>();
            //条码对单据字段的扩充字段，并且需要获取数据的字段范围集合
            List<string> listExpandField = new List<string>();

            // 根据==条码字段==展开分录字段关系
            Kingdee.BOS.Core.Metadata.FieldElement.Field bctf = null;
            // dictf and eFilter are reused across the loop and later sections. dictf is reset to
            // the matching bill field on each pass.
            Kingdee.BOS.Core.Metadata.FieldElement.Field dictf = null;
            Kingdee.BOS.Core.Metadata.OQLFilter eFilter = null;
            // Only barcode keys that exist as fields on this form's FEntityToBill entity can
            // receive data.
            Kingdee.BOS.Core.Metadata.EntityElement.Entity oIdxentity = this.View.BillBusinessInfo.GetEntity("FEntityToBill");
            // The loop walks a copy of the keys because it adds control-field pairs to
            // DicFieldStrMap. Walking the live key collection would throw once the dictionary
            // changed, and pairs added this way are not visited by the loop.
            foreach (string sbarcodefield in DicFieldStrMap.Keys.ToList())
            {
                //字段可以为单据头和单据体
                bctf = oIdxentity.Fields.FirstOrDefault(p => string.Equals(p.Key, sbarcodefield, StringComparison.OrdinalIgnoreCase));
                // A key with no grid field gets no mapping entry, and its bill field is not
                // loaded.
                if (Kingdee.BOS.Util.ObjectUtils.IsNullOrEmpty(bctf))
                {
                    // 过滤
                    continue;
                }

                // 源单字段
                var scorrespondkey = DicFieldStrMap[sbarcodefield];
                // These three helper results split the correspondence key into the bill field to
                // load and a sub-key on that field. IsSubField decides which of the two metadata
                // lookups below is used.
                var sCorrespondBillFieldKey = this.GetBillBaseDataFieldKey(scorrespondkey);
                //元数据字段，因为值可能引用基础资料子字段
                var sCorrespondBaseDataSubkey = this.GetBaseDataSubFieldKey(scorrespondkey);
                var isSubFieldValue = this.IsSubField(scorrespondkey);
                var isBasepropField = false;

                // For a sub-field reference, the metadata looked up is the base data field itself
                // and not the full reference.
                if (isSubFieldValue)
                {
                    // 引用基础资料的子字段，例如物料.bomid，只能配置在基础数据上
                    dictf = this._billFormMetaData.BusinessInfo.GetField(sCorrespondBillFieldKey);
                }
                else
                {
                    // dictf can be null here when the key is not a field of the bill. In that case
                    // no mapping entry is created, but the key is still added to listKey below.
                    dictf = this._billFormMetaData.BusinessInfo.GetField(scorrespondkey);

                    //基础资料子字段
                    if (bctf is Kingdee.BOS.Core.Metadata.FieldElement.BasePropertyField
                        && dictf is Kingdee.BOS.Core.Metadata.FieldElement.BasePropertyField)
                    {
                        // Both sides show a property of a base data field. The controlling base
                        // data fields are paired as well, so the grid also receives the base data
                        // record and not only the shown property.
                        isBasepropField = true;
                        //从表体能选择基础资料的子字段，则也能选择基础信息
                        var barcodeControlField = bctf.ControlField;
                        var correspondControlField = dictf.ControlField;

                        // The control pair is added only when the barcode side's control field is
                        // not mapped yet. It is stored as a plain field with no sub-key.
                        if (!DicFieldStrMap.Keys.Contains(barcodeControlField.Key)
                           && barcodeControlField != null && correspondControlField != null)
                        {
                            //从条码规则中的基础资料字段，获取单据中的基础资料关键字段
                            DicFieldStrMap.Add(barcodeControlField.Key, correspondControlField.Key);

                            if (!dicIdx.ContainsKey(barcodeControlField.Key))
                            {
                                BarCodeBillCorrespondInfo oIdx = new BarCodeBillCorrespondInfo();
                                oIdx.BarCodeFieldKey = barcodeControlField.Key;
                                oIdx.BarCodeField = barcodeControlField;
                                oIdx.CorrespondFieldKey = correspondControlField.Key;
                                oIdx.BillFieldKey = correspondControlField.Key;
                                oIdx.BaseDataSubFieldKey = string.Empty;
                                oIdx.BillField = correspondControlField;
                                oIdx.IsBaseDataSubField = false;
                                oIdx.IsBaseDataPropFieldInBill = false;
                                dicIdx.Add(barcodeControlField.Key, oIdx);
                            }
                        }

                        // The bill's control field is always loaded, even when its pair already
                        // existed in the map.
                        if (!listKey.Contains(correspondControlField.Key))
                        {
                            listKey.Add(correspondControlField.Key);
                        }

                    }
                }

                // The first mapping recorded for a barcode key wins. An entry added earlier as a
                // control field is therefore not replaced.
                if (!dicIdx.ContainsKey(sbarcodefield) && dictf != null)
                {
                    BarCodeBillCorrespondInfo oIdx = new BarCodeBillCorrespondInfo();
                    oIdx.BarCodeFieldKey = sbarcodefield;
                    oIdx.BarCodeField = bctf;
                    oIdx.CorrespondFieldKey = scorrespondkey;
                    oIdx.BillFieldKey = sCorrespondBillFieldKey;
                    oIdx.BaseDataSubFieldKey = sCorrespondBaseDataSubkey;
                    oIdx.BillField = dictf;
                    oIdx.IsBaseDataSubField = isSubFieldValue;
                    oIdx.IsBaseDataPropFieldInBill = isBasepropField;

                    dicIdx.Add(sbarcodefield, oIdx);
                }

                // listKey holds distinct bill field keys that GetSourceBillData must return.
                if (!listKey.Contains(sCorrespondBillFieldKey))
                {
                    listKey.Add(sCorrespondBillFieldKey);
                }

                // 取字段所属分录名。

                if (dictf != null && !listExpandField.Contains(dictf.Entity.EntryName))
                {
                    // The entry holding each mapped field is expanded by GetDynamicRows. For a
                    // sub-entry, its parent entry is appended right after it, so both levels get
                    // expanded.
                    listExpandField.Add(dictf.Entity.EntryName);

                    // 子表扩展父表
                    if (dictf.Entity is Kingdee.BOS.Core.Metadata.EntityElement.SubEntryEntity &&
                        !listExpandField.Contains(((dictf.Entity as Kingdee.BOS.Core.Metadata.EntityElement.SubEntryEntity).ParentEntity as Kingdee.BOS.Core.Metadata.EntityElement.Entity).EntryName))
                    {
                        listExpandField.Add((dictf.Entity as Kingdee.BOS.Core.Metadata.EntityElement.SubEntryEntity).ParentEntity.EntryName);
                    }
                }
            }

            // 需要单独处理的表单ID
            string specfield = string.Empty;
            // Fixed asset cards need CardDetail expanded first and Allocation second. The
            // allocation asset number and ratio are always loaded, and specfield is handed to
            // GetDynamicRows.
            if (Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(this._sFormId, "FA_CARD"))
            {
                if (listExpandField.Contains("CardDetail"))
                {
                    listExpandField.Remove("CardDetail");
                    listExpandField.Insert(0, "CardDetail");
                }
                if (listExpandField.Contains("Allocation"))
                {
                    listExpandField.Remove("Allocation");
                    listExpandField.Insert(1, "Allocation");
                }
                specfield = "FWtAssetNumber";
                if (!listKey.Contains("FAllocAssetNO")) listKey.Add("FAllocAssetNO");
                if (!listKey.Contains("FAllocRatio")) listKey.Add("FAllocRatio");
            }
            else if (Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(this._sFormId, "STK_Inventory"))
            {
                // Inventory rows always load lot, base quantity and available base quantity,
                // whatever the rule maps.
                if (!listKey.Contains("FLot")) listKey.Add("FLot");
                if (!listKey.Contains("FBaseQty")) listKey.Add("FBaseQty");
                if (!listKey.Contains("FBaseAVBQty")) listKey.Add("FBaseAVBQty");
            }

            /* -----------处理：按组条码规则，获取客户物料关键字段：单据字段名称------------- */
            if (this.barcodeSysParm != null && this.barcodeSysParm.FTemplatePolicyType.Equals("3"))
            {
                // With template policy type "3", GetField returns the bill key of the customer
                // material. A non-blank key is loaded here and passed on at the end of the method.
                sCustmerNumber = this.GetField();
                if (!listKey.Contains(sCustmerNumber) && !Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(sCustmerNumber))
                    listKey.Add(sCustmerNumber);
            }

            //将条码规则，字段中对应的序列号字段，放入listKey 准备取对应单据数据中的SEQ
            if (DicFieldStrMap.Keys.Contains(sSeq))
            {
                //条码序列号字段
                bctf = this.View.BillBusinessInfo.GetField(sSeq);
                // FBILLSEQ has no ordinary bill field, so a field is built by hand from the mapped
                // key when the main loop produced none.
                if (!dicIdx.ContainsKey(sSeq))
                {
                    //根据查找分录

                    var li = _billFormMetaData.BusinessInfo.Entrys.Select(p => p.EntryName).ToList();
                    string seqEntitykey = string.Empty;
                    if (this._sFormId == "SFC_OperationPlanning")
                    {
                        // Operation planning also requires the entry name to equal the text before
                        // the first capital F. For "SubEntityFSeq" that text is "SubEntity". A key
                        // starting with F yields an empty name, and then no entry matches.
                        var entryKey = DicFieldStrMap[sSeq].Split(new char[] { 'F' })[0];
                        var dis = li.Where(p => DicFieldStrMap[sSeq].IndexOf(p + "F") > -1).ToList();

                        seqEntitykey = dis.Where(p => p.Equals(entryKey)).FirstOrDefault();
                    }
                    else
                    {
                        seqEntitykey = li.Where(p => DicFieldStrMap[sSeq].IndexOf(p + "F") > -1).FirstOrDefault();
                    }


                    if (!string.IsNullOrEmpty(seqEntitykey))
                    {
                        // The built field points at the entry's Seq property, which the sort below
                        // and GetDynamicRows read. Replace removes every occurrence of the entry
                        // name from the key.
                        dictf = new Kingdee.BOS.Core.Metadata.FieldElement.Field
                        {
                            EntityKey = seqEntitykey,
                            FieldName = DicFieldStrMap[sSeq].Replace(seqEntitykey, ""),
                            PropertyName = "Seq"
                        };


                        var scorrespondkey = DicFieldStrMap[sSeq];

                        BarCodeBillCorrespondInfo seqInfo = new BarCodeBillCorrespondInfo();
                        seqInfo.BarCodeFieldKey = sSeq;
                        seqInfo.BarCodeField = bctf;
                        seqInfo.CorrespondFieldKey = scorrespondkey;
                        seqInfo.BillFieldKey = scorrespondkey;
                        seqInfo.BaseDataSubFieldKey = string.Empty;

                        if (this._sFormId == "SFC_OperationPlanning")
                        {
                            // Only operation planning attaches the entry metadata to the built seq
                            // field.
                            dictf.Entity = _billFormMetaData.BusinessInfo.Entrys.Where(p => p.EntryName.Equals(seqEntitykey)).FirstOrDefault();
                        }

                        seqInfo.BillField = dictf;
                        seqInfo.IsBaseDataSubField = false;
                        seqInfo.IsBaseDataPropFieldInBill = false;
                        dicIdx.Add(sSeq, seqInfo);

                        // 取字段所属分录名。
                        if (dictf != null && !listExpandField.Contains(seqEntitykey))
                        {
                            // The seq entry is expanded even when none of the mapped fields lies
                            // in it.
                            listExpandField.Add(seqEntitykey);
                        }
                    }
                }
            }

            // 单据PK
            string pk = this._billFormMetaData.BusinessInfo.GetForm().PkFieldName;
            // FBillId holds the chosen bill form. Its MODELTYPEID tells how the bill's internal id
            // relates to the record id.
            var model = View.Model.GetValue("FBillId") as DynamicObject;//判断是否来自单据

            // With neither a bill form nor a form id there is nothing to load, and the grid is
            // left unchanged.
            if (model == null && string.IsNullOrWhiteSpace(this._sFormId))
            {
                return;
            }

            //添加SourceId没加上PK，在后续获取BaseDataID会取不到值
            if (model != null && model.DynamicObjectType.Properties.Contains("MODELTYPEID") && Convert.ToInt32(model["MODELTYPEID"]) == 400)
            {
                // For model type 400, FBASEDATAID is mapped to the bill's primary key through
                // property "Id". Its correspondence key is the mapped value if one exists and
                // "FBASEDATAID" otherwise.
                string baseDataKey = "FBASEDATAID";
                bctf = this.View.BillBusinessInfo.GetField(baseDataKey);
                if (!dicIdx.ContainsKey(baseDataKey))
                {
                    var bd = baseDataKey;
                    if (DicFieldStrMap.ContainsKey(baseDataKey))
                        bd = DicFieldStrMap[baseDataKey];
                    dictf = new Kingdee.BOS.Core.Metadata.FieldElement.Field
                    {
                        FieldName = pk,
                        PropertyName = "Id"
                    };

                    BarCodeBillCorrespondInfo seqInfo = new BarCodeBillCorrespondInfo();
                    seqInfo.BarCodeFieldKey = baseDataKey;
                    seqInfo.BarCodeField = bctf;
                    seqInfo.CorrespondFieldKey = bd;
                    seqInfo.BillFieldKey = bd;
                    seqInfo.BaseDataSubFieldKey = string.Empty;
                    seqInfo.BillField = dictf;
                    seqInfo.IsBaseDataSubField = false;
                    seqInfo.IsBaseDataPropFieldInBill = false;
                    dicIdx.Add(baseDataKey, seqInfo);
                }
            }

            /* -----------根据上层传递的参数，查找源单数据------------- */
            DynamicObject[] data = null;
            // Only the fields in listKey are loaded, limited to the bill ids and entry ids passed
            // in.
            data = this.GetSourceBillData(this._billFormMetaData, listKey, this._sourceId, this._sourceEntryId);

            // Rows of the seq entry are sorted by Seq in ascending order. This is done only when
            // that entry is a direct property of each loaded header object.
            Field seqField = dicIdx.ContainsKey(sSeq) ? dicIdx[sSeq].BillField : null;
            if (seqField != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(seqField.EntityKey))
            {
                foreach (DynamicObject dobj in data)
                {
                    DynamicObjectCollection entryColl = dobj.DynamicObjectType.Properties.ContainsKey(seqField.EntityKey) ? dobj[seqField.EntityKey] as DynamicObjectCollection : null;
                    if (entryColl != null && entryColl.Count > 0)
                    {
                        entryColl.Sort<int>((it) => Convert.ToInt32(it[seqField.PropertyName]), null);
                    }
                }
            }

            /* --- 根据单据类型获取单据内码对应单据ID，100单据内码和单据ID一致，400单据内码和单据ID不一致
             *     200源单加上传过来的EntryID，到后续是按照分录ID过滤的，增加了分录ID之后，取值取不到数据，在一单一分录的情况下没影响
             *     以采用上层传递过来的EntryID为主 ---- */
            Dictionary<int, string> sourceIdDic = new Dictionary<int, string>();

            // sourceIdDic maps a position to a selected entry id. Its order decides the order of
            // the final grid rows.
            if (this.listData == null || this.listData.Count() <= 0)
            {
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._sourceEntryId))
                {
                    // Empty parts are dropped. For example, "101,,102" gives {0:"101", 1:"102"}.
                    // If nothing remains, the bill ids are used in place of entry ids.
                    var lstSourceEntryId = this._sourceEntryId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (lstSourceEntryId == null || lstSourceEntryId.Count == 0)
                    {
                        lstSourceEntryId = this._sourceId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    }

                    var index = 0;
                    lstSourceEntryId.ForEach(e =>
                    {
                        sourceIdDic.Add(index, e);
                        index++;
                    });
                }
            }
            else if (this.listData != null && this.listData.Count() > 0)
            {
                // Each list row adds its entry key in list order. A blank key is stored as "" so
                // that positions stay aligned with the list rows.
                for (int index = 0; index < this.listData.Count; index++)
                {
                    // 主键ID空值会导致sourceIdDic.Count,记录数0
                    var entryPrimaryKeyValue = ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.listData[index].EntryPrimaryKeyValue) ? "" : this.listData[index].EntryPrimaryKeyValue;
                    // 根据业务要求，如果是工序计划，子表来源，所以需要明细单据头的SubENtity
                    if (this._sFormId.Equals("SFC_OperationPlanning") && this.listData[index].FieldValues.ContainsKey("FSubEntity"))
                        entryPrimaryKeyValue = this.listData[index].FieldValues["FSubEntity"];

                    sourceIdDic.Add(index, entryPrimaryKeyValue);
                }
            }

            /* ---- 根据上层传递的参数，如果是从选择确认打开，则需要先把不显示的数据过滤掉 ---- */
            if (!string.IsNullOrWhiteSpace(sentryName) && data.Count() > 0 && data[0].DynamicObjectType.Properties.Contains(sentryName))
            {
                foreach (DynamicObject dobj in data)
                {
                    DynamicObjectCollection childData = dobj[sentryName] as DynamicObjectCollection;
                    List<int> lstTempIndex = new List<int>();
                    // When opened from a bill, rows are picked in the order of _sourceEntryId. Ids
                    // that match no row are ignored, and empty parts never match.
                    if (this._isFromBill == 1 && (this.listData == null || this.listData.Count() <= 0)
                        && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._sourceEntryId))
                    {
                        var lstSourceEntryId = this._sourceEntryId.Split(new char[] { ',' }).ToList();
                        foreach (var s in lstSourceEntryId)
                        {
                            var tempIndex = 0;
                            foreach (DynamicObject item in childData)
                            {
                                var tempEntryId = Convert.ToString(item["Id"]);
                                if (tempEntryId == s)
                                {
                                    lstTempIndex.Add(tempIndex);
                                    break;
                                }
                                tempIndex += 1;
                            }
                        }
                    }
                    else
                    {
                        // When opened from a list, rows are picked in the order of the list rows.
                        for (int index = 0; this.listData != null && index < this.listData.Count; index++)
                        {
                            var sourceEntryId = this.listData[index].EntryPrimaryKeyValue;
                            var tempIndex = 0;
                            foreach (DynamicObject item in childData)
                            {
                                var eId = Convert.ToString(item["Id"]);
                                if (eId == sourceEntryId)
                                {
                                    lstTempIndex.Add(tempIndex);
                                    break;
                                }
                                tempIndex += 1;
                            }
                        }
                    }

                    // Ids of rows in the other expanded entries nested under each entry row are
                    // appended to sourceIdDic, unless present, at index Count. This pass covers
                    // every entry row, because the trimming happens afterwards.
                    foreach (DynamicObject item in childData)
                    {
                        foreach (var key in listExpandField)
                        {
                            if (key != sentryName && item.DynamicObjectType.Properties.Contains(key))
                            {
                                var entryRow = item[key] as DynamicObjectCollection;
                                foreach (DynamicObject entryItem in entryRow)
                                {
                                    //物料都要处理（新增物料用户多次会导致重复新增一条数据）
                                    if (!sourceIdDic.Values.Contains(Convert.ToString(entryItem["Id"])))
                                    {
                                        sourceIdDic.Add(sourceIdDic.Count(), Convert.ToString(entryItem["Id"]));
                                    }
                                }
                            }
                        }
                    }

                    // The collection is refilled with only the picked rows, in pick order. A row
                    // picked twice appears twice, and when nothing matched the collection ends
                    // empty.
                    List<DynamicObject> lstDynamicTempObject = new List<DynamicObject>();
                    foreach (var i in lstTempIndex)
                    {
                        lstDynamicTempObject.Add(childData[i]);
                    }
                    childData.Clear();
                    for (var i = 0; i < lstDynamicTempObject.Count; i++)
                    {
                        childData.Add(lstDynamicTempObject[i]);
                    }
                }
            }

            /* ---------根据条码字段关系，把需要的数据，放到条码打印用的分录数据集合，也就是对应bos的动态表单模型- --------- */
            Kingdee.BOS.Core.Metadata.EntityElement.Entity entity = this.View.BusinessInfo.GetEntity("FEntityToBill");
            this.View.BusinessInfo.GetEntryEntity("FEntityToBar");
            Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType dyResultType = entity.DynamicObjectType;

            // GetDynamicRows flattens the loaded bills and their expanded entries into rows typed
            // like FEntityToBill, filled through dicIdx.
            DynamicObject oSourceParent = new DynamicObject(dyResultType);
            DynamicObjectCollection oSourceResult = new DynamicObjectCollection(dyResultType, null);
            oSourceResult = this.GetDynamicRows(data, null, oSourceResult, dicIdx, listExpandField, dyResultType, oSourceParent, 0, 0, specfield);

            #region 是否汇总打印
            //打印指令中是否打枉总的栏位赋值
            var barCodeRule = this.View.Model.GetValue("FBarCodeRule") as DynamicObject;
            // Summary printing is driven by the rule's FPrintSummaryEntry flag. Bill number and
            // seq stay in the grouping key, so rows are combined only within one bill line set.
            if (barCodeRule != null && Kingdee.BOS.Util.DynamicObjectUtils.Contains(barCodeRule, "FPrintSummaryEntry")
                        && Convert.ToBoolean(barCodeRule["FPrintSummaryEntry"]))
            {
                oSourceResult = this.MergeSourceBill(dyResultType, oSourceResult.ToArray(), dicIdx);
            }
            #endregion

            //为解决一单多分录，选择了部分单据体单据行未选中的数据显示在正在打印的问题，当GetDynamicRows返回多分录数据后通过对sourceIdDic的过滤再进行赋值
            if (oSourceResult != null && oSourceResult.Count() > 0 && sourceIdDic != null && sourceIdDic.Count() > 0)
            {
                // For each selected id in order, the first result row with that SrcEntryId is
                // kept. Rows that no id matches are dropped.
                List<DynamicObject> myoSourceResulList = new List<DynamicObject>();
                foreach (var entryId in sourceIdDic.Values)
                {
                    var oDynamicOject = oSourceResult.Where(p => Convert.ToString(p["SrcEntryId"]).Equals(entryId)).FirstOrDefault();
                    if (oDynamicOject != null)
                    {
                        myoSourceResulList.Add(oDynamicOject);
                    }
                }

                // The filter applies only if at least one row matched, and never to serial number
                // or material forms, which keep all rows.
                if (myoSourceResulList != null
                    && myoSourceResulList.Count() > 0 && this._sFormId != "BD_SerialMainFile"
                    && this._sFormId != "BD_MATERIAL")
                {
                    oSourceResult.Clear();
                    for (int index = 0; index < myoSourceResulList.Count; index++)
                    {
                        oSourceResult.Add(myoSourceResulList[index]);
                    }
                }
            }

            /* ---------将oSourceResult的数据分组、排序，对应bos的动态表单模型 ： 首行 ---------- */
            bool isMerge = Convert.ToBoolean(this.View.Model.GetValue("FMergeBillData"));
            // row -1 rebuilds every grid row. Merging of rows across bills happens only in this
            // case.
            if (row == -1)
            {
                // 只有全部数据才需要分组
                if (isMerge) oSourceResult = this.MergeEntries(dyResultType, oSourceResult, dicIdx);
                Kingdee.BOS.Core.Metadata.EntityElement.EntryEntity oTargetEntity = (Kingdee.BOS.Core.Metadata.EntityElement.EntryEntity)this.View.BillBusinessInfo.GetEntity("FEntityToBill");
                this.CreateBillRows(oSourceResult, oTargetEntity, dicIdx);
            }
            else
            {
                // Refreshing a single row is skipped for model type 400 bills.
                DynamicObject dataObj = View.Model.GetValue("FBillId") as DynamicObject;
                bool isFromRelationBill = Convert.ToInt32(dataObj["MODELTYPEID"]) == 400;
                if (!isFromRelationBill)
                {
                    var entryInfo = Convert.ToString(this.View.Model.GetValue("FSrcEntryInfo", row));
                    if (!string.IsNullOrWhiteSpace(entryInfo))
                    {
                        DynamicObject soureObject = null;
                        var infos = entryInfo.Split(new char[] { ',' }).ToList();
                        // The row's SrcEntryInfo is matched, and on each miss the second-to-last
                        // part is dropped. For "A,B,C,D" the tries are "A,B,C,D", then "A,B,D",
                        // then "A,D". The last part is always kept.
                        while (soureObject == null && infos.Count > 1)
                        {
                            string temp = string.Join(",", infos);
                            soureObject = oSourceResult.FirstOrDefault(t => Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(temp, t.Get<string>("SrcEntryInfo")));
                            //剔除最后一个条码规则
                            infos.RemoveAt(infos.Count - 2);
                        }
                        // When no candidate matched, the row is left as it was.
                        if (soureObject != null) this.ModifyBillRow(soureObject, dicIdx, row);
                    }
                }
            }



            // The barcode rule is reloaded with its entries to see which barcode fields it prints.
            eFilter = Kingdee.BOS.Core.Metadata.OQLFilter.CreateHeadEntityFilter(string.Format("FID = '{0}'", eRuleId));
            DynamicObject objRule = BusinessDataServiceHelper.Load(this.Context, "BD_BarCodeRule", (List<Kingdee.BOS.Core.Metadata.SelectorItemInfo>)null, eFilter).FirstOrDefault();

            #region 包装指令打印客户物料
            if (objRule != null)
            {
                DynamicObjectCollection objRuleProps = objRule["BD_BARCODERULEENTRY"] as DynamicObjectCollection;
                // The barcode field keys are compared in upper case, as stored by the rule.
                List<string> bdBarCodeRuleFields = objRuleProps.Select(s => Convert.ToString((s["BarCodePropertyId"] as DynamicObject)["BARCODEFIELDKEY"])).ToList();
                //如果。打印的包装指令有"FBillCode"和"FOPBILLNO"
                if (bdBarCodeRuleFields != null && bdBarCodeRuleFields.Count > 0
                    && bdBarCodeRuleFields.Contains("FBILLCODE") && bdBarCodeRuleFields.Contains("FOPBILLNO"))
                {
                    // When the rule prints both FBILLCODE and FOPBILLNO, every grid row gets its
                    // bill code copied into FOPBILLNO.
                    int iRowCount = this.Model.GetEntryRowCount("FEntityToBill");
                    for (int i = 0; i < iRowCount; i++)
                    {
                        //则给客户物料赋值为单据编码
                        this.Model.SetValue("FOPBILLNO", this.Model.GetValue("FBILLCODE", i), i);
                    }
                }
            }
            #endregion

            // sCustmerNumber 在打印时增加客户物料传递
            if (this.barcodeSysParm != null && this.barcodeSysParm.FTemplatePolicyType.Equals("3") && !Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(sCustmerNumber))
                this.SetCustmerToBarcodePrint(sCustmerNumber, data);
        }

        #endregion
    
        /// <summary>
        /// 汇总打印：同一单据中除数量外取值相同的行合为一行，数量相加，源单行信息以逗号相连
        /// </summary>
        private DynamicObjectCollection MergeSourceBill(Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType rowType, DynamicObject[] rows, Dictionary<string, BarCodeBillCorrespondInfo> dicIdx)
        {
            // isAcrossBills false keeps FBILLCODE and FBILLSEQ in the grouping key.
            return MergeRows(rowType, rows, dicIdx, false);
        }

        /// <summary>
        /// 合并源单：不同单据中除数量、单据编号、行号外取值相同的行合为一行
        /// </summary>
        private DynamicObjectCollection MergeEntries(Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType rowType, DynamicObjectCollection rows, Dictionary<string, BarCodeBillCorrespondInfo> dicIdx)
        {
            // Bill number and seq are left out of the grouping key, so matching rows from
            // different bills or lines combine.
            return MergeRows(rowType, rows.ToArray(), dicIdx, true);
        }

        /// <summary>
        /// Groups rows on the string values of every mapped non-decimal barcode field, with base
        /// data fields compared through their "_Id" property. Decimal fields are summed. For
        /// example, two rows with equal keys and quantities 3 and 5 become one row with 8. The
        /// first row of each group is changed in place and kept, and groups appear in order of
        /// first occurrence.
        /// </summary>
        private DynamicObjectCollection MergeRows(Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType rowType, DynamicObject[] rows, Dictionary<string, BarCodeBillCorrespondInfo> dicIdx, bool acrossBills)
        {
            var fields = dicIdx.Values.Select(p => p.BarCodeField).Where(f => f != null).ToList();
            var sumFields = fields.Where(f => f is Kingdee.BOS.Core.Metadata.FieldElement.DecimalField).ToList();
            var keyFields = fields.Except(sumFields).Where(f => !acrossBills || !(f.Key.Equals("FBILLCODE", StringComparison.OrdinalIgnoreCase) || f.Key.Equals("FBILLSEQ", StringComparison.OrdinalIgnoreCase))).ToList();
            var result = new DynamicObjectCollection(rowType, null);
            foreach (var group in rows.GroupBy(r => string.Join("|", keyFields.Select(f => Convert.ToString(r[f is Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField ? f.PropertyName + "_Id" : f.PropertyName])))))
            {
                DynamicObject first = group.First();
                // A null decimal counts as zero in the sum.
                foreach (var f in sumFields) first[f.PropertyName] = group.Sum(r => Convert.ToDecimal(r[f.PropertyName] ?? 0m));
                // Source row infos are joined with commas, skipping empty ones. ModifyBillRow
                // matching later splits this string on the same commas.
                if (first.DynamicObjectType.Properties.Contains("SrcEntryInfo")) first["SrcEntryInfo"] = string.Join(",", group.Select(r => Convert.ToString(r["SrcEntryInfo"])).Where(v => v.Length > 0));
                result.Add(first);
            }
            return result;
        }
}
}

/*
 * Builds the rows of the barcode-print bill from the records of a source bill. GetSourceBillData
 * loads the source records by their primary keys. GetDynamicRows then walks down from header to
 * entry to sub-entry, copying each mapped field onto a working line. It emits one print line for
 * each deepest source row it reaches. Reference-data sub-properties, written as "field^subfield",
 * are read through per-instance caches of form metadata and loaded reference records
 * (_baseBusinessInfo, _baseDataInfo). GetField and SetCustmerToBarcodePrint fill the print bill's
 * FCustomer from the source field that the barcode configuration maps to FCUSTID.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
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
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 打印条码
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 获取配置的客户字段，关联到主单的
        /// </summary>
        /// <returns></returns>
        private string GetField()
        {
            // Returns the first configured FFIELDKEY for the current source form whose barcode
            // field key is FCUSTID. Returns an empty string when there is no such configuration
            // row.
            string strFiled = string.Empty;
            // The form id is put straight into the SQL text, so each single quote is doubled to
            // keep it inside the literal; a null _sFormId becomes an empty string.
            string str = string.Format(@"SELECT FFIELDKEY FROM T_BD_BARCODEITEM t1
                                         INNER JOIN T_BD_BARCODEITEMENTRY t2 ON t1.FID = t2.FID
                                         AND t1.FBARCODEFIELDKEY = 'FCUSTID'
                                         AND FBILLFORMID = '{0}' ", (_sFormId ?? string.Empty).Replace("'", "''"));
            // Only the first row is used; if several rows match, the rest are ignored.
            DynamicObject dy = KSql.ExecuteDynamicObject(Context, str).FirstOrDefault();
            if (dy != null)
            {
                strFiled = Convert.ToString(dy["FFIELDKEY"]);
            }
            return strFiled;
        }
        /// <summary>
        /// 设置主单的客户值
        /// </summary>
        /// <param name="keyCustomer"></param>
        /// <param name="dySoruceObjsColl"></param>
        private void SetCustmerToBarcodePrint(string keyCustomer, DynamicObject[] dySoruceObjsColl)
        {
            // The key is resolved against the source bill's metadata; if no field has that key,
            // FCustomer is left unchanged.
            Field customField = _billFormMetaData.BusinessInfo.GetField(keyCustomer);
            if (customField != null)
            {
                // The customer is read from the last loaded source record.
                DynamicObject dy = dySoruceObjsColl[dySoruceObjsColl.Count() - 1];
                Entity entity = customField.Entity;
                if (entity is EntryEntity)
                {
                    // For an entry field, the entity's object type, converted to a string, is used
                    // as the property name of its row collection on the record.
                    string key = Convert.ToString(entity.DynamicObjectType);
                    DynamicObjectCollection dynamicRows = dy[key] as DynamicObjectCollection;
                    if (dynamicRows != null && dynamicRows.Count > 0)
                    {
                        // Only the first entry row is read. The value is set only if that row's
                        // type actually has the field's property.
                        if (dynamicRows[0].DynamicObjectType.Properties.Contains(customField.PropertyName))
                        {
                            this.Model.SetValue("FCustomer", dynamicRows[0][customField.PropertyName]);
                        }
                    }
                }
                else
                {
                    // Header field: read straight from the record, again only when its type has
                    // the property.
                    if (dy.DynamicObjectType.Properties.Contains(customField.PropertyName))
                    {
                        this.Model.SetValue("FCustomer", dy[customField.PropertyName]);
                    }
                }
            }
        }
        /// <summary>
        /// 获取上游单据显示的行集合
        /// </summary>
        /// <param name="_billFormMetaData"></param>
        /// <param name="lstFieldKey"></param>
        /// <param name="sourceId"></param>
        /// <param name="sourceEntryId"></param>
        /// <returns></returns>
        protected virtual DynamicObject[] GetSourceBillData(FormMetadata _billFormMetaData, List<string> lstFieldKey, string sourceId, string sourceEntryId)
        {
            DynamicObject[] dyArr = null;
            // Inventory is matched case-insensitively and takes its own path: full records are
            // loaded and then reshaped by the barcode service instead of being filtered with OQL.
            if (StringUtils.EqualsIgnoreCase(_sFormId, "STK_Inventory"))
            {
                // sourceId is a comma-separated list of primary keys, for example "1001,1002"
                // gives two keys.
                object[] pkValues = sourceId.Split(',').ToArray();
                var dyCols = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(
                    this.Context, pkValues, _billFormMetaData.BusinessInfo.GetDynamicObjectType());
                // 获取结果数据集
                dyArr = BarCodeCommonServiceHelper.GetInventoryDatas(this.Context, dyCols);
            }
            else
            {
                // 常规流程
                // 主键的字段名称
                var pkFieldName = _billFormMetaData.BusinessInfo.GetForm().PkFieldName;
                var pkFieldType = _billFormMetaData.BusinessInfo.GetForm().PkFieldType;
                List<SelectorItemInfo> selectorItems = new List<SelectorItemInfo>() { };
                // Each field key becomes one selector, so only those fields are loaded; an empty
                // list is handled below by loading without selectors.
                foreach (var item in lstFieldKey)
                {
                    selectorItems.Add(new SelectorItemInfo(item));
                }
                var filterStr = "";
                if (pkFieldType.Equals(EnumPkFieldType.String))
                {
                    // String keys are quoted one by one, with embedded quotes doubled. For example
                    // "A1,B'2" gives "FID IN ( 'A1','B''2' )" when the key field is FID.
                    filterStr = string.Format("{0} IN ( '{1}' )", pkFieldName, string.Join("','", sourceId.Split(',').Select(id => id.Replace("'", "''")).ToList()));
                }
                else
                {
                    // Numeric keys keep only the items that parse as long after trimming. The kept
                    // items are joined as they were, so "1001, x,1002" gives "IN ( 1001,1002 )".
                    filterStr = string.Format("{0} IN ( {1} )", pkFieldName, string.Join(",", sourceId.Split(',').Where(id => long.TryParse(id.Trim(), out long parsedId))));
                }
                OQLFilter filter = OQLFilter.CreateHeadEntityFilter(filterStr);
                // A null selector list is passed when no field keys were given.
                if (selectorItems.Count > 0)
                {
                    dyArr = BusinessDataServiceHelper.Load(this.Context, _sFormId, selectorItems, filter);
                }
                else
                {
                    dyArr = BusinessDataServiceHelper.Load(this.Context, _sFormId, null, filter);
                }
            }
            return dyArr;
        }

        /// <summary>
        /// 判断该字段是否是辅助资料明细字段
        /// </summary>
        /// <param name="fieldKey"></param>
        /// <returns></returns>
        private bool IsSubField(string fieldKey)
        {
            // True only when "^" appears after the first character; a key that begins with "^"
            // counts as an ordinary field.
            int findIndex = fieldKey.IndexOf("^");
            if (findIndex > 0)
            {
                return true;
            }
            return false;
        }

        private string GetBillBaseDataFieldKey(string fieldKey)
        {
            // Returns the part before the first "^", for example "FMaterialId^FSpec" gives
            // "FMaterialId"; a key without "^" comes back unchanged.
            int findIndex = fieldKey.IndexOf("^");
            if (findIndex > 0)
            {
                return fieldKey.Substring(0, findIndex);
            }
            return fieldKey;
        }


        /// <summary>
        /// 获取辅助资料子属性字段
        /// </summary>
        /// <param name="fieldKey"></param>
        /// <returns></returns>
        private string GetBaseDataSubFieldKey(string fieldKey)
        {
            // Returns the part after the first "^", for example "FMaterialId^FSpec" gives "FSpec";
            // returns an empty string when there is no "^" or it is the first character.
            int findIndex = fieldKey.IndexOf("^");
            if (findIndex > 0)
            {
                return fieldKey.Substring(findIndex + 1, fieldKey.Length - findIndex - 1);
            }
            return "";
        }

        private Kingdee.BOS.Core.Metadata.BusinessInfo GetFormBusinessInfo(string formId)
        {
            // Metadata is loaded once for each form id and kept in _baseBusinessInfo for the rest
            // of this plug-in instance.
            if (!_baseBusinessInfo.ContainsKey(formId))
            {
                Kingdee.BOS.Core.Metadata.BusinessInfo businessInfo = (Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Load(
                    this.View.Context, formId, true) as FormMetadata).BusinessInfo;
                _baseBusinessInfo.Add(formId, businessInfo);
                return businessInfo;
            }
            else
            {
                return _baseBusinessInfo[formId];
            }
        }

        private Kingdee.BOS.Orm.DataEntity.DynamicObject GetBaseDataDynamicObject(string formId, string pkId)
        {
            // The cache key joins form id and primary key, for example "BD_MATERIAL#100" for form
            // BD_MATERIAL and primary key 100. The same id under two forms is kept apart.
            string key = string.Format("{0}#{1}", formId, pkId);
            if (!_baseDataInfo.ContainsKey(key))
            {
                Kingdee.BOS.Core.Metadata.BusinessInfo businessInfo = GetFormBusinessInfo(formId);
                // Whatever LoadSingle returns is cached, null included, so a record is fetched at
                // most once per key.
                Kingdee.BOS.Orm.DataEntity.DynamicObject dy = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(this.View.Context, pkId, businessInfo);
                _baseDataInfo.Add(key, dy);
                return dy;
            }
            else
            {
                return _baseDataInfo[key];
            }
        }

        private object GetBaseDataSubFieldValue(Kingdee.BOS.Orm.DataEntity.DynamicObject dy, BusinessInfo info, string key)
        {
            object val = null;
            // The sub-field key must exist in the reference form's metadata, because its entity is
            // read right away.
            Field field = info.GetField(key);

            string entryKey = field.Entity.EntryName;

            // If the object is itself a row of the field's entity, the value is read straight from
            // it.
            if (dy.DynamicObjectType.Name == entryKey)
            {
                val = field.DynamicProperty.GetValue(dy);
            }
            else if (dy.DynamicObjectType.Properties.Contains(entryKey))
            {
                // Otherwise the value comes from the first row of the matching child collection;
                // with no such collection, or an empty one, the result is null.
                Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection dycol = dy[entryKey] as Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection;
                if (!dycol.IsNullOrEmpty() && dycol.Count > 0)
                {
                    val = field.DynamicProperty.GetValue(dycol[0]);
                }
            }
            return val;
        }


        /// <summary>
        /// 获取明细
        /// </summary>
        /// <param name="dySoruceObjsColl"></param>
        /// <param name="dyRootSoruceObj"></param>
        /// <param name="dybillCol"></param>
        /// <param name="DicFieldCorresMap"></param>
        /// <param name="lEntryNames"></param>
        /// <param name="dotype"></param>
        /// <param name="dybill"></param>
        /// <param name="iCurLevel"></param>
        /// <param name="iMaxLevel"></param>
        /// <returns></returns>
        public DynamicObjectCollection GetDynamicRows(
            DynamicObject[] dySoruceObjsColl, DynamicObject dyRootSoruceObj, DynamicObjectCollection dybillCol,
            Dictionary<string, BarCodeBillCorrespondInfo> DicFieldCorresMap, List<string> lEntryNames,
            DynamicObjectType dotype, DynamicObject dybill, int iCurLevel, int iMaxLevel,
            string primaryField)
        {
            // Copies for the next level. They are made once per call, so removals made while
            // handling one source row also apply to later sibling rows in this call.
            List<string> lNextEntryNames = new List<string>(lEntryNames);
            // Mappings removed from this copy are already filled at this level, so deeper levels
            // do not overwrite them.
            Dictionary<string, BarCodeBillCorrespondInfo> nextDicFieldCorresMap = new Dictionary<string, BarCodeBillCorrespondInfo>(DicFieldCorresMap);
            DynamicObjectCollection dyColBillLines = new DynamicObjectCollection(dotype);

            // Only the top-level call has no root object; there each source row in turn becomes
            // the root.
            bool isRootSource = dyRootSoruceObj.IsNullOrEmptyOrWhiteSpace();

            // The quantity already on the working line; it is the base that allocation ratios are
            // applied to.
            decimal qty = Convert.ToDecimal(dybill["Qty"]);
            // Every level adds to the caller's output collection, and that same collection is
            // returned.
            dyColBillLines = dybillCol;
            // Holds the entry name to descend into. It is declared outside the row loop, so a row
            // that matches no entry keeps the value from the previous row.
            string isExecute = string.Empty;
            if (dySoruceObjsColl != null && dySoruceObjsColl.Count() > 0)
            {
                foreach (DynamicObject dySoruceObj in dySoruceObjsColl)
                {
                    // Each source row starts from a fresh line built from the values gathered at
                    // the higher levels.
                    DynamicObject dyBillLine = GetNewDynamicObject(dybill);
                    //  当前分录对象
                    if (isRootSource)
                    {
                        dyRootSoruceObj = dySoruceObj;
                    }
                    object primaryValue = null;
                    int column = 0;
                    // Counts how many of the remaining entry names this row owns; the count
                    // decides between leaf, descend and conflict.
                    foreach (string entryName in lEntryNames)
                    {
                        // With a primary field, the entry is chosen from the root object instead:
                        // the first remaining entry the root has is picked, and the search stops
                        // there.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(primaryField))
                        {
                            if (!dyRootSoruceObj.DynamicObjectType.Properties.Contains(entryName))
                            {
                                continue;
                            }
                            else
                            {
                                column++;
                                isExecute = entryName;
                                lNextEntryNames.Remove(entryName);
                                break;
                            }
                        }
                        // Without a primary field, each entry on the current row is counted, and
                        // the last one found is the one descended into.
                        if (dySoruceObj.DynamicObjectType.Properties.Contains(entryName))
                        {
                            column++;
                            isExecute = entryName;
                            lNextEntryNames.Remove(entryName);
                        }
                    }
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(primaryField))
                    {
                        // In primary-field mode, descending is allowed only into CardDetail or
                        // Allocation, or when no entry was chosen, and only while at most two
                        // entry names remain. Anything else is forced into the conflict case.
                        if (!new string[] { "", "CardDetail", "Allocation" }.Contains(isExecute) || lNextEntryNames.Count() > 2)
                        {
                            column = 2;
                        }
                    }
                    // Two or more child entries on one row cannot be flattened into single lines.
                    // The user is warned, and the break stops processing the remaining rows at
                    // this level.
                    if (column >= 2)
                    {
                        this.View.ShowWarnningMessage(
                            ResManager.LoadKDString("在同一个条码规则中的条码属性字段，需要符合一定的规则才能生成条码打印数据：\r\n1、各属性字段都在同一个单据头，如单据头上的所有字段；\r\n2、各属性字段都在同一个单据体，例如物料明细上的所有字段；\r\n3、各属性字段虽然处于不同的单据头或单据体，但它们之间具有关联关系，例如 单据头+物料、单据头+物料+序列号、物料+序列号等。",
                            "0011019000003272", Kingdee.BOS.Resource.SubSystemType.BASE));
                        break;
                    }
                    else if (column == 1)
                    {
                        // One child entry: copy every mapping this row can supply, then recurse
                        // into that entry's rows.
                        foreach (BarCodeBillCorrespondInfo fieldCorres in DicFieldCorresMap.Values.ToList())
                        {
                            string barCodeFieldKey = fieldCorres.BarCodeFieldKey;
                            Field barCodeField = fieldCorres.BarCodeField;
                            bool isBaseDataSubField = fieldCorres.IsBaseDataSubField;
                            Field billField = fieldCorres.BillField;

                            // Multi-select reference fields cannot be mapped to one print value,
                            // so they stop the build with an exception.
                            if (billField is MulBaseDataField || billField is MulAssistantField)
                            {
                                throw new Exception(String.Format(ResManager.LoadKDString("不支持多选资料字段（{0}）!", "4c6c1dcb8e6e4ea5", "APP_ISVPAAC2016062210550"), ((Field)billField)));
                            }
                            if (isBaseDataSubField)
                            {
                                // The mapping applies when the source field belongs to this row's
                                // entity, or has no entity, and the row has the property. It also
                                // needs a barcode field with a database field name.
                                if ((billField.Entity.IsNullOrEmpty() || (dySoruceObj.DynamicObjectType.Name).Equals(billField.Entity.EntryName) || (dySoruceObj.DynamicObjectType.Name).Equals(billField.Entity.DynamicObjectType.Name)) && (dySoruceObj.DynamicObjectType.Properties.Contains(billField.PropertyName) && !string.IsNullOrWhiteSpace(barCodeField.FieldName)))
                                {
                                    string billFieldKey_SubField = fieldCorres.BaseDataSubFieldKey;
                                    string billFieldKey_FormId = (billField as BaseDataField).LookUpObject.FormId;
                                    // The sub-property is read from a full reference record
                                    // fetched by Id through the caches; the embedded reference
                                    // object is not used.
                                    BusinessInfo businessInfo = GetFormBusinessInfo(billFieldKey_FormId);
                                    //dy下的辅助资料
                                    Kingdee.BOS.Orm.DataEntity.DynamicObject dy = dySoruceObj[billField.PropertyName] as Kingdee.BOS.Orm.DataEntity.DynamicObject;
                                    string baseDataId = dy == null ? null : Convert.ToString(dy["Id"]);

                                    //辅助资料对象
                                    Kingdee.BOS.Orm.DataEntity.DynamicObject dyBaseData = dy == null ? null : GetBaseDataDynamicObject(billFieldKey_FormId, baseDataId);
                                    //从辅助资料获取子属性的数据
                                    object val = dyBaseData == null ? null : GetBaseDataSubFieldValue(dyBaseData, businessInfo, billFieldKey_SubField);
                                    dyBillLine[barCodeField.PropertyName] = val;
                                    // Once filled here, the mapping is dropped for deeper levels.
                                    nextDicFieldCorresMap.Remove(barCodeFieldKey);
                                    // The cast assumes the sub-property value is itself a
                                    // reference object that carries an Id.
                                    if (val != null && dySoruceObj.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Id") && dyBillLine.DynamicObjectType.Properties.Contains(barCodeField.PropertyName + "_Id"))
                                    {
                                        dyBillLine[barCodeField.PropertyName + "_Id"] = (val as DynamicObject)["Id"];
                                    }
                                }
                            }
                            else
                            {
                                //字段是本单据实体            //字段关联单据体
                                if (billField.Entity.IsNullOrEmpty() || (dySoruceObj.DynamicObjectType.Name).Equals(billField.Entity.EntryName) || (dySoruceObj.DynamicObjectType.Name).Equals(billField.Entity.DynamicObjectType.Name))
                                {
                                    if (dySoruceObj.DynamicObjectType.Properties.Contains(billField.PropertyName) && !string.IsNullOrWhiteSpace(barCodeField.FieldName))
                                    {
                                        // Records the value of the primary field; it is used below
                                        // to filter the child rows by AllocAssetNO.
                                        if (StringUtils.EqualsIgnoreCase(barCodeFieldKey, primaryField))
                                        {
                                            primaryValue = dySoruceObj[billField.PropertyName];
                                        }
                                        // Multi-language values are stored as their string form.
                                        if (dySoruceObj[billField.PropertyName] != null && StringUtils.EqualsIgnoreCase(dySoruceObj[billField.PropertyName].GetType().Name, "OrmLocaleValue"))
                                        {
                                            dyBillLine[barCodeField.PropertyName] = dySoruceObj[billField.PropertyName].ToString();
                                        }
                                        else
                                        {
                                            //如果字段类型是DynamicObjectCollection的，那么复制它下面DynamicObjectCollection子项目
                                            if (dySoruceObj[billField.PropertyName] is DynamicObjectCollection)
                                            {
                                                // Collection-valued fields are merged by appending
                                                // each source item to the target collection. The
                                                // target collection is created with the source's
                                                // item type if missing.
                                                DynamicObjectCollection orignialSourceCol = dySoruceObj[billField.PropertyName] as DynamicObjectCollection;
                                                DynamicObjectCollection targetCol = dyBillLine[barCodeField.PropertyName] as DynamicObjectCollection;

                                                if (targetCol == null)
                                                {
                                                    targetCol = new DynamicObjectCollection(orignialSourceCol.DynamicCollectionItemPropertyType);
                                                    dyBillLine[barCodeField.PropertyName] = targetCol;
                                                }

                                                foreach (DynamicObject dyInCol in orignialSourceCol)
                                                {
                                                    targetCol.Add(dyInCol);
                                                }
                                            }
                                            else
                                            {
                                                dyBillLine[barCodeField.PropertyName] = dySoruceObj[billField.PropertyName];
                                            }
                                        }
                                        // Removed only when the row actually supplied the field;
                                        // otherwise deeper levels may still fill it.
                                        nextDicFieldCorresMap.Remove(barCodeFieldKey);
                                        // Reference fields also carry a "_Id" twin property,
                                        // copied when both sides have it.
                                        if (dySoruceObj.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Id") && dyBillLine.DynamicObjectType.Properties.Contains(barCodeField.PropertyName + "_Id"))
                                        {
                                            dyBillLine[barCodeField.PropertyName + "_Id"] = dySoruceObj[billField.PropertyName + "_Id"];
                                        }
                                        // Lot fields keep their display text in a "_Text"
                                        // property, copied when both sides have it.
                                        if (billField is LotField && barCodeField is LotField && dySoruceObj.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Text") && dyBillLine.DynamicObjectType.Properties.Contains(barCodeField.PropertyName + "_Text"))
                                        {
                                            dyBillLine[barCodeField.PropertyName + "_Text"] = dySoruceObj[billField.PropertyName + "_Text"];
                                        }
                                    }

                                }
                            }
                        }
                        // SrcEntryId is not set from root header rows. It is set from each deeper
                        // row that has an Id, so the deepest such row wins.
                        if (!isRootSource)
                        {
                            if (dyBillLine.DynamicObjectType.Properties.Contains("SrcEntryId") && dySoruceObj.DynamicObjectType.Properties.Contains("Id") && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(_sFormId))
                            {
                                // For SFC_OperationPlanning only SubEntity rows set it, and for
                                // FA_CARD (any case) it is never set.
                                if (!(_sFormId == "SFC_OperationPlanning") || (((IMetadata)dySoruceObj.GetDataEntityType()).Name.Equals("SubEntity") && _sFormId == "SFC_OperationPlanning"))
                                {
                                    if (!string.Equals(_sFormId, "FA_CARD", StringComparison.OrdinalIgnoreCase))
                                    {
                                        dyBillLine["SrcEntryId"] = Convert.ToString(dySoruceObj["Id"]);
                                    }
                                }
                            }
                        }
                        // Appends "TypeName:PrimaryKey," for each level passed, building a path
                        // such as "Head:1001,Entry:5,".
                        string rawFlow = dyBillLine.Get<string>("SrcEntryInfo");
                        rawFlow += $"{dySoruceObj.DynamicObjectType.Name}:{dySoruceObj[dySoruceObj.DynamicObjectType.PrimaryKey]},";
                        dyBillLine["SrcEntryInfo"] = rawFlow;

                        // iCurLevel and iMaxLevel are value parameters. Raising iMaxLevel here
                        // only affects deeper calls, which is how a line is emitted only at the
                        // deepest level.
                        iCurLevel++;
                        if (iCurLevel > iMaxLevel)
                        {
                            iMaxLevel = iCurLevel;
                        }

                        DynamicObjectCollection dyRows = null;
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(primaryField))
                        {
                            // In primary-field mode the child rows are always taken from the root
                            // object, not from the current row.
                            dyRows = (DynamicObjectCollection)dyRootSoruceObj[isExecute];
                        }
                        else
                        {
                            dyRows = (DynamicObjectCollection)dySoruceObj[isExecute];
                            // When IsCheck is 1 for SFC_OperationPlanning, only the sub-entity
                            // rows whose id is a key of SelectRowId are kept.
                            if (isExecute == "SubEntity" && _sFormId == "SFC_OperationPlanning" && this.IsCheck == 1)
                            {
                                // The first row is cloned only to obtain the row type for the
                                // filtered collection.
                                var originObj = OrmUtils.Clone(dyRows[0], false, true) as DynamicObject;
                                var dycltionObj = new DynamicObjectCollection(originObj.DynamicObjectType);
                                foreach (var rows in dyRows)
                                {
                                    var num = Convert.ToString(rows["id"]);
                                    if (SelectRowId.Keys.Contains(num))
                                    {
                                        dycltionObj.Add(rows);
                                    }
                                }
                                dyRows = dycltionObj;
                            }
                        }
                        List<DynamicObject> rowsList = dyRows.ToList();
                        if (!primaryValue.IsNullOrEmptyOrWhiteSpace())
                        {
                            // With a primary value, only child rows whose AllocAssetNO matches it,
                            // ignoring case, are passed down.
                            rowsList = rowsList.Where(p => StringUtils.EqualsIgnoreCase(p["AllocAssetNO"].ToString(), primaryValue.ToString())).ToList();
                        }
                        // Recurse with the filled line as the new template and with the reduced
                        // entry list and mappings.
                        GetDynamicRows(rowsList.ToArray(), dyRootSoruceObj, dyColBillLines, nextDicFieldCorresMap, lNextEntryNames, dotype, dyBillLine, iCurLevel, iMaxLevel, primaryField);
                        // Restores the level so the next sibling row starts at the same depth.
                        iCurLevel--;
                    }
                    else //当 $column==0 参数定义与单据体分录无关的属性
                    {
                        // No child entry: this row is a leaf, so its mappings are copied and the
                        // line may be emitted.
                        foreach (BarCodeBillCorrespondInfo fieldCorres in DicFieldCorresMap.Values.ToList())
                        {

                            string barCodeFieldKey = fieldCorres.BarCodeFieldKey;
                            Field barCodeField = fieldCorres.BarCodeField;
                            bool isBaseDataSubField = fieldCorres.IsBaseDataSubField;
                            Field billField = fieldCorres.BillField;
                            if (billField is MulBaseDataField || billField is MulAssistantField)
                            {
                                throw new Exception(String.Format(ResManager.LoadKDString("不支持多选资料字段（{0}）!", "4c6c1dcb8e6e4ea5", "APP_ISVPAAC2016062210550"), ((Field)billField)));
                            }
                            if (isBaseDataSubField)
                            {
                                if ((billField.Entity.IsNullOrEmpty() || (dySoruceObj.DynamicObjectType.Name).Equals(billField.Entity.EntryName) || (dySoruceObj.DynamicObjectType.Name).Equals(billField.Entity.DynamicObjectType.Name)) && (dySoruceObj.DynamicObjectType.Properties.Contains(billField.PropertyName) && !string.IsNullOrWhiteSpace(barCodeField.FieldName)))
                                {
                                    string billFieldKey_SubField = fieldCorres.BaseDataSubFieldKey;
                                    string billFieldKey_FormId = (billField as BaseDataField).LookUpObject.FormId;
                                    BusinessInfo businessInfo = GetFormBusinessInfo(billFieldKey_FormId);
                                    //dy下的辅助资料
                                    Kingdee.BOS.Orm.DataEntity.DynamicObject dy = dySoruceObj[billField.PropertyName] as Kingdee.BOS.Orm.DataEntity.DynamicObject;
                                    object val = null;
                                    // If the embedded reference object already holds the
                                    // sub-property, it is read directly. Only otherwise is the
                                    // full record loaded by Id.
                                    if (dy != null && dy.DynamicObjectType.Properties.Contains(businessInfo.GetField(billFieldKey_SubField).PropertyName))
                                    {
                                        val = GetBaseDataSubFieldValue(dy, businessInfo, billFieldKey_SubField);
                                    }
                                    else if (dy != null)
                                    {
                                        string baseDataId = Convert.ToString(dy["Id"]);
                                        //辅助资料对象
                                        Kingdee.BOS.Orm.DataEntity.DynamicObject dyBaseData = GetBaseDataDynamicObject(billFieldKey_FormId, baseDataId);

                                        val = GetBaseDataSubFieldValue(dyBaseData, businessInfo, billFieldKey_SubField);
                                    }
                                    //从辅助资料对象获取子属性的数据
                                    dyBillLine[barCodeField.PropertyName] = val;
                                    nextDicFieldCorresMap.Remove(barCodeFieldKey);
                                    if (dySoruceObj.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Id") && dyBillLine.DynamicObjectType.Properties.Contains(barCodeField.PropertyName + "_Id") && val != null)
                                    {
                                        dyBillLine[barCodeField.PropertyName + "_Id"] = (val as DynamicObject)["Id"];
                                    }
                                }
                            }
                            else
                            {
                                //字段是本单据实体
                                if (billField.Entity.IsNullOrEmpty() || (dySoruceObj.DynamicObjectType.Name).Equals(billField.Entity.EntryName) || (dySoruceObj.DynamicObjectType.Name).Equals(billField.Entity.DynamicObjectType.Name))
                                {
                                    if (dySoruceObj.DynamicObjectType.Properties.Contains(billField.PropertyName) && !string.IsNullOrWhiteSpace(barCodeField.FieldName))
                                    {
                                        if (dySoruceObj[billField.PropertyName] != null && StringUtils.EqualsIgnoreCase(dySoruceObj[billField.PropertyName].GetType().Name, "OrmLocaleValue"))
                                        {
                                            dyBillLine[barCodeField.PropertyName] = dySoruceObj[billField.PropertyName].ToString();
                                        }
                                        else
                                        {
                                            dyBillLine[barCodeField.PropertyName] = dySoruceObj[billField.PropertyName];
                                        }
                                        // Unlike the branch above, "_Text" is copied here without
                                        // checking that both objects have that property.
                                        if (billField is LotField && barCodeField is LotField)
                                        {
                                            dyBillLine[barCodeField.PropertyName + "_Text"] = dySoruceObj[billField.PropertyName + "_Text"];
                                        }
                                        nextDicFieldCorresMap.Remove(barCodeFieldKey);
                                        if (dySoruceObj.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Id") && dyBillLine.DynamicObjectType.Properties.Contains(barCodeField.PropertyName + "_Id"))
                                        {
                                            dyBillLine[barCodeField.PropertyName + "_Id"] = dySoruceObj[billField.PropertyName + "_Id"];
                                        }
                                    }

                                }
                            }
                        }
                        // Same SrcEntryId rule as above, but here it applies to root rows too.
                        // Here the FA_CARD test is case-sensitive.
                        if (dyBillLine.DynamicObjectType.Properties.Contains("SrcEntryId") && dySoruceObj.DynamicObjectType.Properties.Contains("Id") && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(_sFormId))
                        {
                            if (!(this._sFormId == "SFC_OperationPlanning") || (((IMetadata)dySoruceObj.GetDataEntityType()).Name.Equals("SubEntity") && this._sFormId == "SFC_OperationPlanning"))
                            {
                                if (_sFormId != "FA_CARD")
                                {
                                    dyBillLine["SrcEntryId"] = Convert.ToString(dySoruceObj["Id"]);
                                }
                            }
                        }
                        string rawFlow = dyBillLine.Get<string>("SrcEntryInfo");
                        rawFlow += $"{dySoruceObj.DynamicObjectType.Name}:{dySoruceObj[dySoruceObj.DynamicObjectType.PrimaryKey]},";
                        dyBillLine["SrcEntryInfo"] = rawFlow;

                        // Allocation rows split the inherited quantity by percentage, for example
                        // Qty 10 and AllocRatio 30 give 3.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(primaryField) && StringUtils.EqualsIgnoreCase(dySoruceObj.DynamicObjectType.Name, "Allocation"))
                        {
                            dyBillLine["Qty"] = qty * Convert.ToDecimal(dySoruceObj["AllocRatio"]) / 100;
                        }
                        // Extension hook for last adjustments to the line from its source row.
                        SetBillEntryValueExtend(dySoruceObj, dyBillLine);
                        // Only lines at the deepest level reached on this path are emitted.
                        if (iCurLevel == iMaxLevel)
                        {
                            dyColBillLines.Add(GetNewDynamicObject(dyBillLine));
                        }
                    }
                }
            }
            else
            {
                // An entry with no rows still gives one line carrying the parent's values, when at
                // the deepest level.
                if (iCurLevel == iMaxLevel)
                {
                    dyColBillLines.Add(GetNewDynamicObject(dybill));
                }
            }
            // The caller's collection, now holding every line emitted under this call.
            return dyColBillLines;
        }
    }
}

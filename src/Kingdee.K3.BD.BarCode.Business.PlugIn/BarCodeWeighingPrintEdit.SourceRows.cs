/*
 * Flattens a bill's data packets into barcode print rows by walking the source object and its
 * nested entries recursively. GetDynamicRows copies each mapped bill field into one shared barcode
 * row, dybill, going down one entry level per call. Each call passes on only the field mappings
 * and entry names not yet used. When the walk reaches a row with no further entry level, and the
 * current depth equals the deepest depth reached, GetNewDynamicObject snapshots dybill into a new
 * row appended to the caller's collection. Because dybill is reused and overwritten, each appended
 * row holds the values of the source path that led to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.Core.SCM.STK;
using Kingdee.K3.SCM.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Returns dybillCol with rows appended to it. iCurLevel and iMaxLevel are passed by value,
        /// so each call tracks depth for its own subtree, and a row is added only where the two are
        /// equal. Callers start with a null root, so on the first level each source object becomes
        /// the root. A non-empty primaryField switches to a mode where entries are looked up on the
        /// root and child rows are filtered by the primary field's value.
        /// </summary>
        public DynamicObjectCollection GetDynamicRows(
         DynamicObject[] dySoruceObjsColl,//这层单据包含的单据实体数据包给多个，是因为单据体可以多条数据
        DynamicObject dyRootSoruceObj,
        DynamicObjectCollection dybillCol,
        Dictionary<string, BarCodeBillCorrespondInfo> DicFieldCorresMap,
        List<string> lEntryNames,
        DynamicObjectType dotype,
        DynamicObject dybill,
        int iCurLevel,
        int iMaxLevel,
        string primaryField
        )
        {
            // Copied so that removing the matched entry leaves the caller's list alone. The
            // shortened copy is what deeper calls receive, which keeps a child level from matching
            // an entry already consumed above it.
            var lsEntryNames = new List<string>(lEntryNames); //当前待处理的单据体
            // Keys are removed from this copy once their field is filled, and the copy becomes the
            // child call's map. Deeper levels therefore only fill fields their ancestors didn't
            // supply, while the loops below still read the full incoming map.
            var dicFields = new Dictionary<string, BarCodeBillCorrespondInfo>(DicFieldCorresMap);  //转换映射关系
            DynamicObjectCollection dybillConv = new DynamicObjectCollection(dotype);

            //是否为顶层
            bool blsTop = ObjectUtils.IsNullOrEmptyOrWhiteSpace(dyRootSoruceObj);

            // Captured before any field is written, so every Allocation row below scales the same
            // starting quantity rather than the value written for a previous sibling.
            decimal Qty = Convert.ToDecimal(dybill["Qty"]);
            // Rows are appended to the caller's collection itself, so every recursion level adds
            // to one shared result.
            dybillConv = dybillCol;
            // Declared outside the source loop, so a name matched for one source object stays set
            // if a later object matches nothing.
            string curEntryName = string.Empty;// 生成打印数据的单据体标识
            // A null or empty set means the parent's entry had no rows; the else branch then emits
            // the row built so far.
            if (dySoruceObjsColl != null && dySoruceObjsColl.Count() > 0)
            {
                foreach (DynamicObject dysorce in dySoruceObjsColl)
                {
                    if (blsTop)
                    {//传入转换的第一层
                        dyRootSoruceObj = dysorce;//顶层为分录数据包
                    }
                    // Set to this row's value of the field mapped to primaryField, and used to
                    // filter child rows by AllocAssetNO.
                    object KeyValue = null;
                    int irEntryCount = 0;
                    //先记录当前单据体包含的字段
                    foreach (string sEntryName in lEntryNames)
                    {//循环当前单据包的所有单据体
                        // In primary-field mode the entry must exist on the root, and the first
                        // match wins. Otherwise every remaining entry present on the current
                        // source object is counted, so two matching entries give a count of two.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(primaryField))
                        { //条码规则中有主单据体字段
                            if (!dyRootSoruceObj.DynamicObjectType.Properties.Contains(sEntryName))
                            {
                                continue;
                            }
                            irEntryCount++;
                            curEntryName = sEntryName;
                            lsEntryNames.Remove(sEntryName);////将当前匹配到的单据体移除，再递归时就不会串到别的数据分录上
                            break;
                        }
                        else if (dysorce.DynamicObjectType.Properties.Contains(sEntryName))
                        {
                            irEntryCount++;
                            curEntryName = sEntryName;
                            lsEntryNames.Remove(sEntryName);////将当前匹配到的单据体移除，再递归时就不会串到别的数据分录上
                        }

                    }
                    // Primary-field mode accepts only no entry, CardDetail or Allocation as the
                    // match, with at most two entry names left. Anything else is forced into the
                    // warning path below.
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(primaryField))
                    {
                        if (!new string[] { "", "CardDetail", "Allocation" }.Contains(curEntryName) || lsEntryNames.Count() > 2)
                        {
                            irEntryCount = 2;
                        }
                    }
                    // Two or more sibling entries on one object can't be combined into one row.
                    // The user is warned, and the remaining source objects at this level are
                    // skipped; rows already appended are still returned.
                    if (irEntryCount >= 2)
                    {
                        View.ShowWarnningMessage(
                            ResManager.LoadKDString("在同一个条码规则中的条码属性字段，需要符合一定的规则才能生成条码打印数据：\r\n" +
                            "1、各属性字段都在同一个单据头，如单据头上的所有字段；\r\n" +
                            "2、各属性字段都在同一个单据体，例如物料明细上的所有字段；\r\n" +
                            "3、各属性字段虽然处于不同的单据头或单据体，但它们之间具有关联关系，例如 单据头+物料、单据头+物料+序列号、物料+序列号等。",
                            "0011019000003272", SubSystemType.BASE));
                        break;
                    }

                    // Exactly one entry lies below this object: fill the fields this object owns,
                    // then recurse into that entry's rows.
                    if (irEntryCount == 1)
                    { //属性字段在同一单据体（例如物料明细上的所有字段 ，物料信息）
                        List<BarCodeBillCorrespondInfo> tcor = DicFieldCorresMap.Values.ToList();
                        foreach (var fcor in tcor)
                        {
                            string key = fcor.BarCodeFieldKey;//条码属性字段key
                            Field barCodeField = fcor.BarCodeField;//条码属性字段
                            bool bls_isBaseDataSubField = fcor.IsBaseDataSubField;//属性字段类型是否为基础资料子字段
                            Field billField = fcor.BillField;//单据字段
                            // Base data sub-fields are read from the referenced base data record
                            // rather than from the source row. In this branch the record is always
                            // reloaded by its Id, and a null reference writes null.
                            if (bls_isBaseDataSubField)
                            {
                                if (dysorce.DynamicObjectType.Properties.Contains(billField.PropertyName) && !string.IsNullOrWhiteSpace(barCodeField.FieldName))
                                {
                                    string bdSubFieldKey = fcor.BaseDataSubFieldKey;//基础资料子字段key
                                    // Form id of the base data type that the bill field looks up,
                                    // used to load both its business info and the record.
                                    string bdFormId = (billField as Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField).LookUpObject.FormId;//基础资料formid
                                    BusinessInfo businessInfo = this.GetFormBusinessInfo(bdFormId);//基础资料的业务对象
                                    // base中基础资料字段值
                                    DynamicObject baseVal = dysorce[billField.PropertyName] as DynamicObject;
                                    var sbaseid = baseVal == null ? string.Empty : Convert.ToString(baseVal["Id"]);//基础资料id
                                    DynamicObject baseObj = baseVal == null ? null : GetBaseDataDynamicObject(bdFormId, sbaseid);
                                    var bdSubFieldVal = baseObj == null ? null : GetBaseDataSubFieldValue(baseObj, businessInfo, bdSubFieldKey);
                                    // Removing the key below means deeper levels won't overwrite
                                    // this value.
                                    dybill[barCodeField.PropertyName] = bdSubFieldVal;
                                    dicFields.Remove(key);
                                    // The Id companion is copied only when a value was found and
                                    // both the source and barcode types expose an _Id property.
                                    if (bdSubFieldVal != null
                                        && dysorce.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Id")
                                        && dybill.DynamicObjectType.Properties.Contains(barCodeField.PropertyName + "_Id"))
                                    {
                                        dybill[barCodeField.PropertyName + "_Id"] = (bdSubFieldVal as Kingdee.BOS.Orm.DataEntity.DynamicObject)["Id"];//ID类型的条码属性字段赋值
                                    }

                                }
                            }
                            else
                            {
                                if (dysorce.DynamicObjectType.Properties.Contains(billField.PropertyName) && !string.IsNullOrWhiteSpace(barCodeField.FieldName))
                                {
                                    // Remembers this row's primary field value so the child rows
                                    // below can be matched to it.
                                    if (StringUtils.EqualsIgnoreCase(key, primaryField))
                                    {
                                        KeyValue = dysorce[billField.PropertyName];
                                    }

                                    // Multi-language values are written as their string form;
                                    // other values are copied as they are.
                                    if (dysorce[billField.PropertyName] != null
                                        && StringUtils.EqualsIgnoreCase(dysorce[billField.PropertyName].GetType().Name, "OrmLocaleValue"))
                                    {
                                        dybill[barCodeField.PropertyName] = dysorce[billField.PropertyName].ToString();
                                    }
                                    else
                                    {
                                        dybill[barCodeField.PropertyName] = dysorce[billField.PropertyName];
                                    }
                                    // A stock inventory source gets extra handling. Missing
                                    // production or expiry dates come from the lot, and quantities
                                    // are converted with the material's stock unit ratio.
                                    if (StringUtils.EqualsIgnoreCase(_sFormId, "STK_Inventory"))
                                    {
                                        if (billField is DateTimeField)
                                        {
                                            object value = dysorce[billField.PropertyName];
                                            // Only an empty date on the source falls back to the
                                            // lot, and only for the production and expiry barcode
                                            // fields.
                                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(value) && (barCodeField.FieldName.Equals("FPRODUCTIONDATE") || barCodeField.FieldName.Equals("FEXPIRATIONDATE")))
                                            {
                                                DynamicObject lot = dysorce["Lot"] as DynamicObject;
                                                if (lot != null)
                                                {
                                                    if (barCodeField.FieldName.Equals("FPRODUCTIONDATE"))
                                                    {
                                                        dybill[barCodeField.PropertyName] = lot ["HProduceDate"];
                                                    }
                                                    if (barCodeField.FieldName.Equals("FEXPIRATIONDATE"))
                                                    {
                                                        dybill[barCodeField.PropertyName] = lot["HExpiryDate"];
                                                    }
                                                }
                                            }
                                        }
                                        else if (billField is QtyField)
                                        {
                                            var materialIDObj = dysorce["MaterialID"] as DynamicObject;
                                            if (materialIDObj != null)
                                            {
                                                // Numerator and denominator of the stock unit ratio,
                                                // taken from the first MaterialStock row of the
                                                // material.
                                                var materialunitnum = decimal.Parse((((materialIDObj["MaterialStock"] as DynamicObjectCollection)[0])["StoreURNum"]).ToString());
                                                var materialunitnom = decimal.Parse((((materialIDObj["MaterialStock"] as DynamicObjectCollection)[0])["StoreURNom"]).ToString());
                                                if (StringUtils.EqualsIgnoreCase(billField.Key, "FQty"))
                                                {//数量
                                                    var FBaseQty = decimal.Parse(dysorce["FBaseQty"].ToString());
                                                    // Example: FBaseQty 120 with numerator 1 and
                                                    // denominator 12 gives 120 × (1/12) = 10.
                                                    var totalqty = FBaseQty * (materialunitnum / materialunitnom);
                                                    dybill[barCodeField.PropertyName] = totalqty;
                                                }
                                                else if (StringUtils.EqualsIgnoreCase(billField.Key, "FAVBQty"))
                                                {//可用量   
                                                    var totalqty = 0m;
                                                    // Available quantity is base quantity minus locked
                                                    // quantity, taken from the first inventory record
                                                    // for this row's Id in the current organization. It
                                                    // is converted by the same ratio and stays 0 when no
                                                    // record is returned.
                                                    var result = StockServiceHelper.GetInventoryDatas(this.Context, dysorce["Id"].ToString(), Context.CurrentOrganizationInfo.ID).FirstOrDefault();
                                                    if (result != null)
                                                    {
                                                        var qty = result.BaseQty - result.BaseLockQty;
                                                        totalqty = qty * (materialunitnum / materialunitnom);
                                                    }
                                                    dybill[barCodeField.PropertyName] = totalqty;
                                                }
                                                else if (StringUtils.EqualsIgnoreCase(billField.Key, "FBaseAVBQty"))
                                                {//基本单位可用量   
                                                    var totalqty = 0m;
                                                    // Same available quantity as above, but left in base
                                                    // units without conversion.
                                                    var result = StockServiceHelper.GetInventoryDatas(this.Context, dysorce["Id"].ToString(), Context.CurrentOrganizationInfo.ID).FirstOrDefault();
                                                    if (result != null)
                                                    {
                                                        var qty = result.BaseQty - result.BaseLockQty;
                                                        totalqty = qty;
                                                    }
                                                    dybill[barCodeField.PropertyName] = totalqty;
                                                }
                                               
                                            }
                                        }
                                    }
                                    // Removed even when the stock inventory handling replaced the
                                    // copied value.
                                    dicFields.Remove(key);
                                    // Copies the reference's Id companion when both types carry an
                                    // _Id property.
                                    if (dysorce.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Id")
                                        && dybill.DynamicObjectType.Properties.Contains(barCodeField.PropertyName + "_Id"))
                                    {
                                        dybill[barCodeField.PropertyName + "_Id"] = dysorce[billField.PropertyName + "_Id"];//ID类型的条码属性字段赋值
                                    }

                                }

                            }
                        }

                        // SrcId always comes from the root object. SrcEntryId is overwritten at
                        // each level, so the emitted row keeps the Id of the deepest level.
                        if (dyRootSoruceObj != null)
                            dybill["SrcId"] = Convert.ToString(dyRootSoruceObj["Id"]);//来源单据内码
                        if (dysorce != null)
                            dybill["SrcEntryId"] = Convert.ToString(dysorce["Id"]);//来源单据体Id
                        // Depth goes up before recursing. On a new deepest level, max moves with
                        // it, so the child sees current equal to max and can emit rows.
                        iCurLevel = iCurLevel + 1;//递归深度加一
                        if (iCurLevel > iMaxLevel)
                            iMaxLevel = iCurLevel;

                        DynamicObjectCollection dinnerEntrys = null;
                        // In primary-field mode the child entry is taken from the root, so entries
                        // such as CardDetail and Allocation are sibling collections of the root
                        // rather than nested inside one another.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(primaryField))
                        {
                            dinnerEntrys = dyRootSoruceObj[curEntryName] as DynamicObjectCollection;
                        }
                        else
                        {
                            // Otherwise the child entry is read from the current source object,
                            // giving true nesting from entry to sub-entry.
                            dinnerEntrys = dysorce[curEntryName] as DynamicObjectCollection;
                        }

                        //循环完当前的单据体，接下来处理下级单据体 
                        List<DynamicObject> dinerColl = dinnerEntrys.ToList();
                        // Rows are visited in Seq order when the entry has a Seq property, so
                        // emitted rows follow line order.
                        if (dinnerEntrys.DynamicCollectionItemPropertyType.Properties.Contains("Seq"))
                        {
                            dinerColl = dinnerEntrys.OrderBy(a => Convert.ToInt32(a["Seq"])).ToList();
                        }

                        // When a primary value was found, only child rows whose AllocAssetNO
                        // equals it, ignoring case, are kept. For example, asset number A01 keeps
                        // just the rows for A01.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(KeyValue))
                        {
                            dinerColl = dinerColl.Where(p => StringUtils.EqualsIgnoreCase(p["AllocAssetNO"].ToString(), KeyValue.ToString())).ToList();
                        }


                        // The same dybill object is passed down and filled further. The reduced
                        // field map and entry list limit what the child may write or descend into.
                        GetDynamicRows(dinerColl.ToArray(),
                            dyRootSoruceObj,
                            dybillConv,
                            dicFields,
                            lsEntryNames,
                            dotype,
                            dybill,
                            iCurLevel,
                            iMaxLevel,
                            primaryField
                            );
                        // Restores this level's depth so the next source object recurses from the
                        // same starting depth.
                        iCurLevel = iCurLevel - 1;//递归深度减一
                    }
                    else
                    { //属性字段在表头或不同单据体（单据头+物料+序列号）
                        // No single entry lies below this object: copy the fields found on it and,
                        // at the deepest level, emit a row. Unlike the branch above, a base data
                        // sub-field is read from the loaded reference when it already has the
                        // property, and reloaded only otherwise.
                        List<BarCodeBillCorrespondInfo> tcor = DicFieldCorresMap.Values.ToList();
                        foreach (BarCodeBillCorrespondInfo fcor in tcor)
                        {
                            string key = fcor.BarCodeFieldKey;//条码属性字段key
                            Field barCodeField = fcor.BarCodeField;//条码属性字段
                            bool bls_isBaseDataSubField = fcor.IsBaseDataSubField;//属性字段类型是否为基础资料子字段
                            Field billField = fcor.BillField;//单据字段
                            if (bls_isBaseDataSubField)
                            {
                                if (dysorce.DynamicObjectType.Properties.Contains(billField.PropertyName) && !string.IsNullOrWhiteSpace(barCodeField.FieldName))
                                {
                                    string bdSubFieldKey = fcor.BaseDataSubFieldKey;//基础资料子字段key
                                    string bdFormId = (billField as Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField).LookUpObject.FormId;//基础资料formid
                                    BusinessInfo businessInfo = this.GetFormBusinessInfo(bdFormId);//基础资料的业务对象
                                    // base中基础资料字段值
                                    DynamicObject baseVal = dysorce[billField.PropertyName] as DynamicObject;
                                    // Placeholder that each of the three branches below replaces.
                                    var bdSubFieldVal = new object();
                                    if (baseVal == null)
                                    {
                                        bdSubFieldVal = null;
                                    }
                                    else if (baseVal.DynamicObjectType.Properties.Contains(businessInfo.GetField(bdSubFieldKey).PropertyName))
                                    {//基础资料子字段值直接能取到
                                        bdSubFieldVal = GetBaseDataSubFieldValue(baseVal, businessInfo, bdSubFieldKey);
                                    }
                                    else
                                    {//基础资料子字段值无法直接获取时的相应处理
                                        // The reference lacks the sub-field, so the full record is
                                        // loaded by Id before reading it.
                                        var sbaseid = Convert.ToString(baseVal["Id"]);//基础资料id
                                        DynamicObject baseObj = GetBaseDataDynamicObject(bdFormId, sbaseid);
                                        bdSubFieldVal = GetBaseDataSubFieldValue(baseObj, businessInfo, bdSubFieldKey);
                                    }

                                    dybill[barCodeField.PropertyName] = bdSubFieldVal;
                                    dicFields.Remove(key);
                                    if (dysorce.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Id")
                                        && dybill.DynamicObjectType.Properties.Contains(barCodeField.PropertyName + "_Id")
                                        && bdSubFieldVal != null)
                                    {
                                        dybill[barCodeField.PropertyName + "_Id"] = (bdSubFieldVal as Kingdee.BOS.Orm.DataEntity.DynamicObject)["Id"];//ID类型的条码属性字段赋值
                                    }

                                }
                            }
                            else
                            {
                                if (dysorce.DynamicObjectType.Properties.Contains(billField.PropertyName) && !string.IsNullOrWhiteSpace(barCodeField.FieldName))
                                {
                                    if (dysorce[billField.PropertyName] != null
                                        && StringUtils.EqualsIgnoreCase(dysorce[billField.PropertyName].GetType().Name, "OrmLocaleValue"))
                                    {
                                        dybill[barCodeField.PropertyName] = dysorce[billField.PropertyName].ToString();
                                    }
                                    else
                                    {
                                        dybill[barCodeField.PropertyName] = dysorce[billField.PropertyName];
                                    }
                                    if (StringUtils.EqualsIgnoreCase(_sFormId, "STK_Inventory"))
                                    {
                                        if (billField is DateTimeField)
                                        {
                                            object value = dysorce[billField.PropertyName];
                                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(value) && (barCodeField.FieldName.Equals("FPRODUCTIONDATE") || barCodeField.FieldName.Equals("FEXPIRATIONDATE")))
                                            {
                                                DynamicObject lot = dysorce["Lot"] as DynamicObject;
                                                if (lot != null)
                                                {
                                                    if (barCodeField.FieldName.Equals("FPRODUCTIONDATE"))
                                                    {
                                                        dybill[barCodeField.PropertyName] = lot["HProduceDate"];
                                                    }
                                                    if (barCodeField.FieldName.Equals("FEXPIRATIONDATE"))
                                                    {
                                                        dybill[barCodeField.PropertyName] = lot["HExpiryDate"];
                                                    }
                                                }
                                            }
                                        }
                                        else if (billField is QtyField)
                                        {
                                            var materialIDObj = dysorce["MaterialID"] as DynamicObject;
                                            if(materialIDObj != null)
                                            {
                                                var materialunitnum = decimal.Parse((((materialIDObj["MaterialStock"] as Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection)[0])["StoreURNum"]).ToString());
                                                var materialunitnom = decimal.Parse((((materialIDObj["MaterialStock"] as Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection)[0])["StoreURNom"]).ToString());
                                                if (StringUtils.EqualsIgnoreCase(billField.Key,"FQty"))
                                                {//数量
                                                    var FBaseQty = decimal.Parse(dysorce["FBaseQty"].ToString());
                                                    var totalqty = FBaseQty * (materialunitnum / materialunitnom);
                                                    dybill[barCodeField.PropertyName] = totalqty;
                                                }
                                                else if (StringUtils.EqualsIgnoreCase(billField.Key, "FAVBQty"))
                                                {//可用量   
                                                    var totalqty = 0m;
                                                    var result = StockServiceHelper.GetInventoryDatas(this.Context, dysorce["Id"].ToString(), Context.CurrentOrganizationInfo.ID).FirstOrDefault();
                                                    if (result != null)
                                                    {
                                                        var qty = result.BaseQty - result.BaseLockQty;
                                                        totalqty = qty * (materialunitnum / materialunitnom);
                                                    }
                                                    dybill[barCodeField.PropertyName] = totalqty;
                                                }
                                                else if (StringUtils.EqualsIgnoreCase(billField.Key, "FBaseAVBQty"))
                                                {//基本单位可用量   
                                                    var totalqty = 0m;
                                                    var result = StockServiceHelper.GetInventoryDatas(this.Context, dysorce["Id"].ToString(), Context.CurrentOrganizationInfo.ID).FirstOrDefault();
                                                    if (result != null)
                                                    {
                                                        var qty = result.BaseQty - result.BaseLockQty;
                                                        totalqty = qty;
                                                    }
                                                    dybill[barCodeField.PropertyName] = totalqty;
                                                }
                                            }
                                        }
                                    }
                                    // Removed even when the stock inventory handling replaced the
                                    // copied value, so children never refill this key.
                                    dicFields.Remove(key);
                                    if (dysorce.DynamicObjectType.Properties.Contains(billField.PropertyName + "_Id")
                                        && dybill.DynamicObjectType.Properties.Contains(barCodeField.PropertyName + "_Id"))
                                    {
                                        dybill[barCodeField.PropertyName + "_Id"] = dysorce[billField.PropertyName + "_Id"];//ID类型的条码属性字段赋值
                                    }

                                }

                            }
                        }
                        // In primary-field mode each Allocation row scales the quantity captured
                        // at entry by its ratio in percent. For example, Qty 10 with AllocRatio 30
                        // gives 10 × 30 / 100 = 3.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(primaryField) && StringUtils.EqualsIgnoreCase(dysorce.DynamicObjectType.Name,"Allocation"))
                        {
                            dybill["Qty"] = Qty * Convert.ToDecimal(dysorce["AllocRatio"])/100;
                        }
                        if (dyRootSoruceObj != null)
                            dybill["SrcId"] = Convert.ToString(dyRootSoruceObj["Id"]);//来源单据内码
                        if (dysorce != null)
                            dybill["SrcEntryId"] = Convert.ToString(dysorce["Id"]);//来源单据体Id
                        // Rows are emitted only when this call is at the deepest depth reached, so
                        // a shallower branch doesn't add a partly filled row.
                        if (iCurLevel == iMaxLevel)
                            dybillConv.Add(GetNewDynamicObject(dybill));//没有下级单据体了，挂条码数据包
                    }
                }
            }
            else
            {//没有下级单据体了，挂条码数据包
                // Empty child entry: the row filled by the ancestors is emitted as it stands,
                // provided this is the deepest depth.
                if (iCurLevel == iMaxLevel)
                    dybillConv.Add(GetNewDynamicObject(dybill));//没有下级单据体了，挂条码数据包
            }
            // The same collection instance the caller passed in, now holding any rows added by
            // this call and its recursion.
            return dybillConv;
        }

        /// <summary>
        /// 复制显示的字段到新带到条码生成的动态对象
        /// </summary>
        /// <param name="dybill"></param>
        /// <returns></returns>
        public DynamicObject GetNewDynamicObject(DynamicObject dybill)
        {
            // Creates a row of the same type and copies every property value into it. Later
            // assignments on the shared dybill therefore leave this row's properties unchanged.
            DynamicObject dyReturn = new DynamicObject(dybill.DynamicObjectType);

            // Walks the type's property list, so the copy has every property the source type
            // defines.
            foreach (DynamicProperty dyPro in dybill.DynamicObjectType.Properties)
            {
                dyReturn[dyPro] = dybill[dyPro];
            }
            return dyReturn;
        }
    }
}

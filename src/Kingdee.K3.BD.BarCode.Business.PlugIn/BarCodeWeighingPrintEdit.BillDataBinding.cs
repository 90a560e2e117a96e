/*
 * Builds the barcode-to-bill field mapping for the weighing print form and fills its FEntityToBill
 * entry from the source bills. SetBillData takes the entry named by the first selected list item
 * and merges the data rule's and field rules' field maps. It resolves each barcode field into a
 * BarCodeBillCorrespondInfo while collecting query columns and entry names, then adds
 * form-specific columns and synthetic sequence or base-data id mappings. It loads the source bills
 * by _sourceId, trims entry rows to the selected ones, converts them through GetDynamicRows, then
 * either creates every row or modifies one. The helpers parse "XXX^YY" correspond keys and cache
 * metadata and base-data objects in the shared _baseBusinessInfo and _baseDataInfo dictionaries.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码称重打印表单插件
    /// </summary>
    public partial class BarCodeWeighingPrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 根据数据规则设置单据数据包
        /// </summary>
        /// <param name="eRuleId"></param>
        /// <param name="eFieldRuleId"></param>
        /// <param name="row"></param>
        private void SetBillData(int eRuleId, int eFieldRuleId, int row)
        {
            // strEntryKey stays empty unless the first selected list item names an entry. It
            // serves both as the property name of the entry collection on the loaded bills and as
            // the switch that turns on row trimming further down.
            string strEntryKey = string.Empty;

            if (listData != null && listData.Count > 0)
            {
                string entryKey = listData[0].EntryEntityKey;
                if (!string.IsNullOrWhiteSpace(entryKey))
                {
                    // The entry name is looked up in the metadata of _sFormId, the same form later
                    // passed to BusinessDataServiceHelper.Load, so it matches a property name on
                    // the loaded objects.
                    FormMetadata meta = MetaDataServiceHelper.Load(this.Context, _sFormId, true) as FormMetadata;

                    if (meta.BusinessInfo.GetEntity(entryKey) != null)
                    {
                        strEntryKey = meta.BusinessInfo.GetEntity(entryKey).EntryName;
                    }
                }
            }
            //基础数据字段
            Dictionary<string, string> DicFieldStrMap = BarCode.ServiceHelper.BarCodeCommonServiceHelper.GetBarCodeItemFieldDic(this.Context, _sFormId, eRuleId);

            //将字段规则的字段合并到数据规则的字段中
            if (eFieldRuleId > 0)
            {
                // Each field rule's Value is converted to a rule id and its field map is merged
                // in. Union followed by GroupBy and First keeps the value already present, so on a
                // duplicate key the data rule wins over any field rule, and an earlier field rule
                // wins over a later one.
                var frules = BarCode.ServiceHelper.BarCodeCommonServiceHelper.GetFieldRules(this.Context, Convert.ToInt64(eFieldRuleId));
                foreach (var i in frules)
                {
                    var DicFields = BarCode.ServiceHelper.BarCodeCommonServiceHelper.GetBarCodeItemFieldDic(this.Context, _sFormId, Convert.ToInt32(i.Value));
                    DicFieldStrMap = DicFieldStrMap.Union(DicFields).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First().Value);
                }
            }

            Dictionary<string, BarCodeBillCorrespondInfo> dicBarCodeFileds = new Dictionary<string, BarCodeBillCorrespondInfo>();
            //需要查询的字段集合
            List<string> selectFileds = new List<string>();
            List<string> billEntities = new List<string>();

            Field barCodeField = null;
            Field inserteField = null;

            // The keys are copied with ToList because the loop body can add entries to
            // DicFieldStrMap; keys added that way are not visited by this loop.
            foreach (var key in DicFieldStrMap.Keys.ToList())
            {
                #region 条码字段以及对应的单据字段

                //条码字段
                barCodeField = this.View.BillBusinessInfo.GetField(key);

                // Barcode keys that are not fields of this print form are skipped entirely, so
                // they get no mapping and add no query column.
                if (ObjectUtils.IsNullOrEmpty(barCodeField))
                {
                    continue;
                }

                var correspondKey = DicFieldStrMap[key];

                //所填的对应字段
                var billFieldKey = GetBillBaseDataFieldKey(correspondKey);
                // For a correspond key "FMaterialId^FNumber" the three helpers give bill field
                // "FMaterialId", sub field "FNumber" and a sub-field flag of true; for a plain
                // "FMaterialId" they give "FMaterialId", "" and false.
                var baseDataSubFieldKey = GetBaseDataSubFieldKey(correspondKey);
                var isBaseDataSubField = IsSubField(correspondKey);
                bool isBaseDataPropFieldInBill = false;

                if (isBaseDataSubField)
                {
                    //单据字段不是属性
                    inserteField = _billFormMetaData.BusinessInfo.GetField(billFieldKey);
                }
                else
                {
                    //赋值符合结构的补处理
                    inserteField = _billFormMetaData.BusinessInfo.GetField(correspondKey);

                    //特殊处理：如果条码填写的对应字段是单据上的基础资料（没有至下子项元素选择）
                    //比如：条码的字段是物料：FMATERIAL，填写的对应字段也是单据上是：FMATERIAL，但是单据上这个基础资料是属性，会造成赋值不上
                    if (barCodeField is BasePropertyField && inserteField is BasePropertyField)
                    {
                        // When both the barcode field and the bill field are base-data property
                        // fields, the ControlField of each is also paired in the field map so the
                        // value can be carried through the controlling field.
                        isBaseDataPropFieldInBill = true;

                        //先将条码的对应字段，根据是否为属性处理，看是否为属性，如果是的话再添加一份
                        var barcodeControlFileld = barCodeField.ControlField;
                        var barcodeInserteFileld = inserteField.ControlField;

                        if (!DicFieldStrMap.Keys.Contains(barcodeControlFileld.Key) && barcodeControlFileld != null && barcodeInserteFileld != null)
                        {
                            //在对应关系中添加一份
                            DicFieldStrMap.Add(barcodeControlFileld.Key, barcodeInserteFileld.Key);

                            if (!dicBarCodeFileds.ContainsKey(barcodeControlFileld.Key))
                            {
                                BarCodeBillCorrespondInfo correspondInfo = new BarCodeBillCorrespondInfo();

                                correspondInfo.BarCodeFieldKey = barcodeControlFileld.Key;
                                correspondInfo.BarCodeField = barcodeControlFileld;
                                correspondInfo.CorrespondFieldKey = barcodeInserteFileld.Key;
                                correspondInfo.BillFieldKey = barcodeInserteFileld.Key;
                                correspondInfo.BaseDataSubFieldKey = "";
                                correspondInfo.BillField = barcodeInserteFileld;
                                correspondInfo.IsBaseDataSubField = false;
                                correspondInfo.IsBaseDataPropFieldInBill = false;

                                dicBarCodeFileds.Add(key, correspondInfo);
                            }
                        }

                        // The bill-side control field is queried whenever both fields are property
                        // fields, independent of whether a new mapping was added above.
                        if (!selectFileds.Contains(barcodeInserteFileld.Key))
                        {
                            selectFileds.Add(barcodeInserteFileld.Key);
                        }
                    }
                }

                // A mapping is recorded only once per barcode key and only when the bill field was
                // resolved; the column below is still queried either way.
                if (!dicBarCodeFileds.ContainsKey(key) && inserteField != null)
                {
                    BarCodeBillCorrespondInfo correspondInfo = new BarCodeBillCorrespondInfo();

                    correspondInfo.BarCodeFieldKey = key;
                    correspondInfo.BarCodeField = barCodeField;
                    correspondInfo.CorrespondFieldKey = correspondKey;
                    correspondInfo.BillFieldKey = billFieldKey;
                    correspondInfo.BaseDataSubFieldKey = baseDataSubFieldKey;
                    correspondInfo.BillField = inserteField;
                    correspondInfo.IsBaseDataSubField = isBaseDataSubField;
                    correspondInfo.IsBaseDataPropFieldInBill = isBaseDataPropFieldInBill;

                    dicBarCodeFileds.Add(key, correspondInfo);
                }

                //需要查询的列
                if (!selectFileds.Contains(billFieldKey))
                {
                    selectFileds.Add(billFieldKey);
                }

                //获取对应的单据体（为子单据体做准备：当子单据体时要先用setvalue为单据体赋值，再用setvalue给子单据体整体赋值）
                if (inserteField != null && !billEntities.Contains(inserteField.Entity.EntryName))
                {
                    billEntities.Add(inserteField.Entity.EntryName);

                    if (inserteField.Entity is SubEntryEntity && !billEntities.Contains((inserteField.Entity as SubEntryEntity).ParentEntity.EntryName))
                    {
                        billEntities.Add((inserteField.Entity as SubEntryEntity).ParentEntity.EntryName);
                    }
                }
                #endregion
            }

            string strEntryFieldKey = string.Empty;
            // For FA_CARD, CardDetail is moved to the front and Allocation to the second position
            // of billEntities. The allocation asset number and ratio columns are queried, and
            // strEntryFieldKey is set for GetDynamicRows.
            if (StringUtils.EqualsIgnoreCase(this._sFormId, "FA_CARD"))
            {
                //分摊信息需要回写到固定率页面
                if (billEntities.Contains("CardDetail"))
                {
                    billEntities.Remove("CardDetail");
                    billEntities.Insert(0, "CardDetail");
                }

                if (billEntities.Contains("Allocation"))
                {
                    billEntities.Remove("Allocation");
                    billEntities.Insert(1, "Allocation");
                }

                strEntryFieldKey = "FWtAssetNumber";
                if (!selectFileds.Contains("FAllocAssetNO"))
                {
                    selectFileds.Add("FAllocAssetNO");
                }
                if (!selectFileds.Contains("FAllocRatio"))
                {
                    selectFileds.Add("FAllocRatio");
                }
            }
            else if (StringUtils.EqualsIgnoreCase(this._sFormId, "STK_Inventory"))
            {
                // For STK_Inventory the lot and base quantity columns are always queried, whether
                // or not a barcode field maps to them.
                if (!selectFileds.Contains("FLot"))
                {
                    selectFileds.Add("FLot");
                }
                if (!selectFileds.Contains("FBaseQty"))
                {
                    selectFileds.Add("FBaseQty");
                }
                if (!selectFileds.Contains("FBaseAVBQty"))
                {
                    selectFileds.Add("FBaseAVBQty");
                }
            }

            // FBILLSEQ gets a synthetic Field, with the entry chosen by finding an entry name
            // followed by "F" inside the mapped value. For example, entry "FEntity" and mapped
            // value "FEntityFSeq" match, giving EntityKey "FEntity" and FieldName "FSeq". If no
            // entry name matches, no mapping is added.
            string sSeq = "FBILLSEQ";
            if (DicFieldStrMap.Keys.Contains(sSeq))
            {
                barCodeField = this.View.BillBusinessInfo.GetField(sSeq);

                if (!dicBarCodeFileds.ContainsKey(sSeq))
                {
                    List<string> lEntryKeys = _billFormMetaData.BusinessInfo.Entrys.Select(p => p.EntryName).ToList();
                    string entryKey = lEntryKeys.Where(p => DicFieldStrMap[sSeq].IndexOf(p + "F") > -1).FirstOrDefault();
                    if (!string.IsNullOrEmpty(entryKey))
                    {
                        Field SeqField = new Field
                        {
                            EntityKey = entryKey,
                            FieldName = DicFieldStrMap[sSeq].Replace(entryKey, ""),
                            PropertyName = "Seq"
                        };

                        string correspondKey = DicFieldStrMap[sSeq];

                        BarCodeBillCorrespondInfo correspondInfo = new BarCodeBillCorrespondInfo();

                        correspondInfo.BarCodeFieldKey = sSeq;
                        correspondInfo.BarCodeField = barCodeField;
                        correspondInfo.CorrespondFieldKey = correspondKey;
                        correspondInfo.BillFieldKey = correspondKey;
                        correspondInfo.BaseDataSubFieldKey = "";
                        correspondInfo.BillField = SeqField;
                        correspondInfo.IsBaseDataSubField = false;
                        correspondInfo.IsBaseDataPropFieldInBill = false;

                        dicBarCodeFileds.Add(sSeq, correspondInfo);

                        // The entry is registered so that rows of it are produced even when no
                        // other mapped field lives in that entry.
                        if (SeqField != null && !billEntities.Contains(entryKey))
                        {
                            billEntities.Add(entryKey);
                        }
                    }
                }
            }

            //取单据包主键字段
            string pkname = _billFormMetaData.BusinessInfo.GetForm().PkFieldName;
            //判断是否是基础资料打印
            DynamicObject view = (this.View.Model as IDynamicFormModel).GetValue("FSourceeBill") as DynamicObject;
            // Nothing is loaded when there is neither a source bill object on the model nor a form
            // id.
            if (view == null && string.IsNullOrWhiteSpace(this._sFormId))
            {
                return;
            }

            //如果是进入基础资料的单据打印，则需要特殊处理：条码字段内容对应的值是基础资料的主键，但是由于基础资料的设计，没有主键，
            //所以此处将该问题暂时用动态对象单据头对应的ID字段来解决

            //当来源单据是基础资料进入的（此时模型类型是基础资料模型，会记录ID）
            if (view != null && view.DynamicObjectType.Properties.Contains("MODELTYPEID") && Convert.ToInt32(view["MODELTYPEID"]) == 400)
            {
                //将单据包的保存的基础资料ID对应的字段，设置为条码要的字段赋上值，然后再查询，使用赋值过的字段查询
                string strbillFiled = "FBASEDATAID";
                barCodeField = this.View.BillBusinessInfo.GetField(strbillFiled);

                if (!dicBarCodeFileds.ContainsKey(strbillFiled))
                {
                    string correspondKey = strbillFiled;
                    if (DicFieldStrMap.ContainsKey(strbillFiled))
                    {
                        correspondKey = DicFieldStrMap[strbillFiled];
                    }

                    Field SeqField = new Field
                    {
                        FieldName = pkname,
                        PropertyName = "Id",
                    };

                    BarCodeBillCorrespondInfo correspondInfo = new BarCodeBillCorrespondInfo();

                    correspondInfo.BarCodeFieldKey = strbillFiled;
                    correspondInfo.BarCodeField = barCodeField;
                    correspondInfo.CorrespondFieldKey = correspondKey;
                    correspondInfo.BillFieldKey = correspondKey;
                    correspondInfo.BaseDataSubFieldKey = "";
                    correspondInfo.BillField = SeqField;
                    correspondInfo.IsBaseDataSubField = false;
                    correspondInfo.IsBaseDataPropFieldInBill = false;

                    dicBarCodeFileds.Add(strbillFiled, correspondInfo);
                }
            }

            // Each collected column becomes a selector, so only mapped fields plus the
            // form-specific extras are loaded.
            List<SelectorItemInfo> selectors = new List<SelectorItemInfo>();
            //添加下级单值属性
            foreach (var key in selectFileds)
            {
                selectors.Add(new SelectorItemInfo(key));
            }

            //查询条件
            string filterString = string.Format("{0} IN ( {1} )", pkname, this._sourceId);

            OQLFilter oqlFilter = OQLFilter.CreateHeadEntityFilter(filterString);

            //从列表中获取数据
            DynamicObject[] dynamicObjects = BusinessDataServiceHelper.Load(this.Context, this._sFormId, selectors, oqlFilter);

            //如果打印的是单据的某行的某分录的时候，就是这个判断条件
            if (!string.IsNullOrWhiteSpace(strEntryKey) && dynamicObjects.Count() > 0 && dynamicObjects[0].DynamicObjectType.Properties.Contains(strEntryKey))
            {
                //过滤当前的分录的行数据出来
                //比如当前的分录有4行，我们只选择了中间的3行，这个步骤就是过滤出来
                foreach (DynamicObject dynamicObject in dynamicObjects)
                {
                    //子单据体对应的数据包单据体集合
                    DynamicObjectCollection objectCollection = dynamicObject[strEntryKey] as DynamicObjectCollection;

                    //选中的子单据体（即CordList）行索引
                    List<int> selectRowIndexs = new List<int>();

                    // Each selected item's entry key is compared with the row Id values as
                    // strings; the first matching position is recorded and items with no match add
                    // nothing. Example: four rows with the selection matching rows 1, 2 and 3
                    // gives indexes [1,2,3], so only row 0 is removed.
                    for (int i = 0; i < listData.Count; i++)
                    {
                        string primaryKey = listData[i].EntryPrimaryKeyValue;
                        //选中子单据体（即CordList）的行索引位置
                        int index = 0;
                        foreach (DynamicObject o in objectCollection)
                        {
                            string keyValue = Convert.ToString(o["Id"]);

                            if (keyValue == primaryKey)
                            {
                                selectRowIndexs.Add(index);
                                break;
                            }
                            index++;
                        }
                    }

                    //取反
                    int j = 0;
                    // Rows to drop are gathered first and removed afterwards, because removing
                    // from the collection while enumerating it would invalidate the enumerator.
                    List<DynamicObject> removeObjects = new List<DynamicObject>();
                    foreach (var item in objectCollection)
                    {
                        if (!selectRowIndexs.Contains(j))
                        {
                            removeObjects.Add(item);
                        }
                        j++;
                    }

                    for (int k = 0; k < removeObjects.Count; k++)
                    {
                        objectCollection.Remove(removeObjects[k]);
                    }
                }
            }

            // FEntityToBill's dynamic type shapes both the empty collection and the seed row
            // handed to GetDynamicRows, whose returned collection is used below.
            Entity entryEntity = this.View.BusinessInfo.GetEntity("FEntityToBill");

            this.View.BusinessInfo.GetEntryEntity("FEntityToBar");

            DynamicObjectType dynamicObjectType = entryEntity.DynamicObjectType;
            DynamicObject dynamicObject1 = new DynamicObject(dynamicObjectType);

            DynamicObjectCollection dynamicObjectCollection = new DynamicObjectCollection(dynamicObjectType, null);

            dynamicObjectCollection = GetDynamicRows(dynamicObjects, null, dynamicObjectCollection, dicBarCodeFileds, billEntities, dynamicObjectType, dynamicObject1, 0, 0, strEntryFieldKey);

            #region 给单据体赋值
            //无行号（为-1）就全部赋值
            if (row == -1)
            {
                EntryEntity billEntryEntity = (EntryEntity)this.View.BillBusinessInfo.GetEntity("FEntityToBill");

                CreateBillRows(dynamicObjectCollection, billEntryEntity, dicBarCodeFileds);
            }
            else
            {
                //有行号，就只修改某行
                DynamicObject dynamicObject = dynamicObjectCollection[row];

                ModifyBillRow(dynamicObject, dicBarCodeFileds, row);
            }
            #endregion
        }

        /// <summary>
        /// 是否是子属性
        /// </summary>
        /// <param name="fieldKey"></param>
        /// <returns></returns>
        private bool IsSubField(string fieldKey)
        {
            // A caret at position 0 does not count, so "^FNumber" is not a sub field; only a caret
            // after at least one character does.
            int pos = fieldKey.IndexOf("^");

            if (pos > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 从条码填写的对应的字段中获取基础资料字段：类似XXX^YY，返回XXX
        /// </summary>
        /// <param name="fieldKey"></param>
        /// <returns></returns>
        private string GetBillBaseDataFieldKey(string fieldKey)
        {
            // Only the text before the first caret is returned; a key with no caret or with a
            // leading caret comes back unchanged.
            int pos = fieldKey.IndexOf("^");

            if (pos > 0)
            {
                //填写了下级对应的，就返回该对应字段
                return fieldKey.Substring(0, pos);
            }

            return fieldKey;
        }

        /// <summary>
        /// 从条码填写的对应的字段中获取基础资料下级对应字段：类型XXX^YY，返回YY
        /// </summary>
        /// <param name="fieldKey"></param>
        /// <returns></returns>
        private string GetBaseDataSubFieldKey(string fieldKey)
        {
            // Everything after the first caret is returned, so "A^B^C" gives "B^C"; with no caret
            // or a leading one the result is the empty string.
            int pos = fieldKey.IndexOf("^");

            if (pos > 0)
            {
                //填写了下级对应的，就返回该对应字段
                return fieldKey.Substring(pos + 1, fieldKey.Length - pos - 1);
            }

            return "";
        }

        /// <summary>
        /// 获取基础资料的元数据信息（先从Dic中获取不到，再通过加载TabelId的元数据信息）
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        private BusinessInfo GetFormBusinessInfo(string formId)
        {
            BusinessInfo info;

            // _baseBusinessInfo caches metadata per form id, so each form's metadata is loaded
            // once and reused for the life of this plugin instance.
            if (!_baseBusinessInfo.ContainsKey(formId))
            {
                FormMetadata meta = MetaDataServiceHelper.Load(this.View.Context, formId, true) as FormMetadata;
                info = meta.BusinessInfo;
                _baseBusinessInfo.Add(formId, info);
            }
            else
            {
                info = _baseBusinessInfo[formId];
            }

            return info;
        }

        /// <summary>
        /// 根据formid、TabelId获取当前要查询的基础资料的动态类型（先从Dic中获取不到，再通过KeyValue主键查询）
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="pkId"></param>
        /// <returns></returns>
        private DynamicObject GetBaseDataDynamicObject(string formId, string pkId)
        {
            // The cache key joins form id and primary key with "#", so form "BD_X" and key "100"
            // give "BD_X#100". Whatever LoadSingle returns, null included, is stored and handed
            // back on later calls without reloading.
            string key = string.Format("{0}#{1}", formId, pkId);

            DynamicObject obj;

            if (!_baseDataInfo.ContainsKey(key))
            {
                var info = GetFormBusinessInfo(formId);

                //加载动态对象
                obj = BusinessDataServiceHelper.LoadSingle(this.View.Context, pkId, info, null);

                _baseDataInfo.Add(key, obj);
            }
            else
            {
                obj = _baseDataInfo[key];
            }

            return obj;
        }

        /// <summary>
        /// 获取基础资料下级属性字段的值
        /// </summary>
        /// <param name="dy">基础资料的动态对象</param>
        /// <param name="info">基础资料元数据</param>
        /// <param name="key">当前要查询的Key，即该字段在元数据中的类型</param>
        /// <returns></returns>
        private object GetBaseDataSubFieldValue(DynamicObject dy, BusinessInfo info, string key)
        {
            object value = null;

            // The entry name of the field's entity decides where the value is read from.
            var field = info.GetField(key);

            //单值的话，也要加载FEntity0、FEntity1...

            string entryKey = field.Entity.EntryName;

            // When dy is itself an object of that entity, such as a header field read from the
            // header object, the value is read directly from dy.
            if (dy.DynamicObjectType.Name == entryKey)
            {
                value = field.DynamicProperty.GetValue(dy);
            }
            else if (dy.DynamicObjectType.Properties.Contains(entryKey))
            {
                // For a field inside an entry only the first row's value is used; an empty entry,
                // or an entity that dy does not contain, leaves the result null.
                DynamicObjectCollection rowData = dy[entryKey] as DynamicObjectCollection;

                if (!ObjectUtils.IsNullOrEmpty(rowData) && rowData.Count > 0)
                {
                    value = field.DynamicProperty.GetValue(rowData[0]);
                }
            }

            return value;
        }
    }
}

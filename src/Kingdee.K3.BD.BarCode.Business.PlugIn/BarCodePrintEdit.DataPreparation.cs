/*
 * Fills barcode-print bill fields from a source document row, and reads the material and system
 * settings that barcode printing depends on. setInventoryField handles one barcode field and its
 * matching source field. Empty dates fall back to the row's lot, and quantities are either
 * converted to the material's stock unit or read from inventory as base quantity minus locked
 * quantity. GetNewDynamicObject builds a new object of the same type whose collections are fresh
 * lists holding the original items. GetEnabled reads a switch from the system profile table, and
 * the two material queries return per-material serial, batch and shelf-life flags keyed by
 * material ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;

using Kingdee.K3.BD.ServiceHelper;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;
using Kingdee.K3.SCM.App.Core.Util;
using Kingdee.K3.SCM.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码打印单
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {

    
        #region 为条码打印准备数据
        /// <summary>
        /// Writes at most one value into dybill for barcodeField, chosen by the type of the source
        /// field billField; source fields that are neither date nor quantity fields leave dybill
        /// untouched.
        /// </summary>
        private void setInventoryField(DynamicObject dybill, DynamicObject dySoruceObjs, Field barcodeField, Field billField)
            {
                
              
                    // For date fields, dybill is written only when the source value is blank, and
                    // only for the production-date and expiration-date barcode fields.
                    if (billField is DateTimeField)
                    { 
                      object billValue = dySoruceObjs[billField.PropertyName];
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(billValue)&&
                           (barcodeField.FieldName.Equals("FPRODUCTIONDATE") || barcodeField.FieldName.Equals("FEXPIRATIONDATE")))
                        {
                            // The fallback date comes from the row's Lot object; with no lot, the
                            // barcode field keeps whatever value it already had.
                            DynamicObject lotObj = dySoruceObjs["Lot"] as DynamicObject;
                            if (lotObj != null)
                            {
                                if (barcodeField.FieldName.Equals("FPRODUCTIONDATE"))
                                {
                                    // Production date takes the lot's HProduceDate, while
                                    // expiration date takes HExpiryDate.
                                    dybill[barcodeField.PropertyName] = lotObj["HProduceDate"];
                                
                                }
                                if (barcodeField.FieldName.Equals("FEXPIRATIONDATE"))
                                {
                                    dybill[barcodeField.PropertyName] = lotObj["HExpiryDate"];
                                    return;
                                }
                            }
                        }
                    }
                    else if (billField is QtyField)
                    {
                        // Quantity fields need the material to find its units, so nothing is
                        // written when there is no MaterialID object.
                        DynamicObject dyMaterial = dySoruceObjs["MaterialID"] as DynamicObject;
                        if (dyMaterial != null)
                        {   //获取仓存单位
                            // Only the first MaterialStock and MaterialBase entries are read,
                            // giving the stock unit and the base unit; the conversion built below
                            // runs from the base unit to the stock unit.
                            DynamicObjectCollection dyoMaterialStock = dyMaterial["MaterialStock"] as DynamicObjectCollection;
                            DynamicObject dyoUnitID2 = dyoMaterialStock[0]["StoreUnitID"] as DynamicObject;
                            //获取基本单位
                            DynamicObjectCollection dyoMaterialBase = dyMaterial["MaterialBase"] as DynamicObjectCollection;
                            DynamicObject dyoUnitID1 = dyoMaterialBase[0]["BaseUnitId"] as DynamicObject;
                            //实例化单位换算参数
                            GetUnitConvertRateArgs rateArgs = new GetUnitConvertRateArgs
                            {
                                PrimaryKey = 1,
                                MasterId = Convert.ToInt64(dyMaterial["msterID"]),
                                SourceUnitId = Convert.ToInt64(dyoUnitID1["Id"]),
                                DestUnitId = Convert.ToInt64(dyoUnitID2["Id"])
                            };
                            //根据单位换算参数获取单位换算对象
                            UnitConvert convert = UnitConvertServiceHelper.GetUnitConvertRate(this.Context, rateArgs);
                            // FQty is recomputed from the source row's FBaseQty rather than
                            // copied, so the printed quantity is in the stock unit.
                            if (StringUtils.EqualsIgnoreCase(billField.Key, "FQty"))
                            {
                                //执行数量转换
                                decimal baseQty = decimal.Parse(dySoruceObjs["FBaseQty"].ToString());
                                decimal storeQty = convert.ConvertQty(baseQty, "");
                                dybill[barcodeField.PropertyName] = storeQty;
                            }
                            else if (StringUtils.EqualsIgnoreCase(billField.Key, "FAVBQty"))
                            {
                                decimal availableData = 0;
                                // Available quantity reads inventory records for the row's Id in
                                // the current organization and uses only the first record; with no
                                // record it prints 0.
                                var availableBaseQty = StockServiceHelper
                                   .GetInventoryDatas(this.Context,dySoruceObjs["Id"].ToString(), this.Context.CurrentOrganizationInfo.ID).FirstOrDefault();
                                if (availableBaseQty != null)
                                {
                                    // Available equals base quantity minus locked quantity, so 10
                                    // on hand with 3 locked gives 7, which is then converted to
                                    // the stock unit.
                                    var BaseQty = availableBaseQty.BaseQty - availableBaseQty.BaseLockQty;
                                    availableData = convert.ConvertQty(BaseQty, "");
                                }
                            
                                dybill[barcodeField.PropertyName] = availableData;

                            }
                            else if(StringUtils.EqualsIgnoreCase(billField.Key, "FBaseAVBQty"))
                            {
                                decimal availableData = 0;
                                // Same lookup as for FAVBQty, but the difference stays in the base
                                // unit with no conversion.
                                var availableBaseQty = StockServiceHelper.GetInventoryDatas(this.Context, dySoruceObjs["Id"].ToString(), this.Context.CurrentOrganizationInfo.ID).FirstOrDefault();
                                if (availableBaseQty != null)
                                {
                                    availableData = availableBaseQty.BaseQty - availableBaseQty.BaseLockQty;
                                }
                                dybill[barcodeField.PropertyName] = availableData;
                            }
                        }
                    }

                
                
            }


        /// <summary>
        /// 对dybill进行深拷贝
        /// </summary>
        /// <param name="dybill"></param>
        /// <returns></returns>
        public DynamicObject GetNewDynamicObject(DynamicObject dybill)
        {
            // The new object shares the type of dybill, so every property indexed below exists on
            // it.
            DynamicObject newDynamicObject = new DynamicObject(dybill.DynamicObjectType);
            foreach (DynamicProperty dynamicProperty in dybill.DynamicObjectType.Properties)
            {
                // Collection properties get their own collection; every other property is assigned
                // directly, so nested non-collection objects are the same instances as in dybill.
                if ((dybill[dynamicProperty] is DynamicObjectCollection))
                {
                    var collection = dybill[dynamicProperty] as DynamicObjectCollection;
                    var newCollection = newDynamicObject[dynamicProperty] as DynamicObjectCollection;
                    // A collection is created only if the new object does not already hold one for
                    // this property, and it is typed from the source collection's item type.
                    if (newCollection == null)
                    {
                        newCollection = new DynamicObjectCollection(collection.DynamicCollectionItemPropertyType,null);
                        newDynamicObject[dynamicProperty] = newCollection;
                        
                    }
                    foreach (DynamicObject item in collection)
                    {
                        // Items are added as the same DynamicObject references, so editing an
                        // entry's fields shows in both objects, while adding or removing entries
                        // affects only one.
                        newCollection.Add(item);
                      
                    }
                }
                else
                {
                    newDynamicObject[dynamicProperty] = dybill[dynamicProperty];
                }
                
            }
            return newDynamicObject;
        }

        /// <summary>
        /// 查询参数开启/禁用的状态
        /// </summary>
        /// <param name="name">参数key</param>
        /// <returns>返回参数状态 是否启用</returns>
        protected virtual bool GetEnabled(string name)
        {
            // Stays false when no profile row matches.
            bool value = false;
            // Settings are looked up under category UNSN, with the key passed as a parameter.
            string sql = $@"SELECT FVALUE FROM T_BAS_SYSTEMPROFILE WHERE FCATEGORY = 'UNSN' AND FKEY = @name";

            var param = new List<SqlParam>();
            param.Add(new SqlParam("@name", KDDbType.String, name));

            DynamicObjectCollection result = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, param.ToArray());
            if (result.Count() > 0)
            {
                string stored = Convert.ToString(result[0]["FVALUE"]).Trim();
                // The stored value counts as enabled when, after trimming, it is "true" in any
                // letter case or exactly "1"; any other text counts as disabled.
                value = StringUtils.EqualsIgnoreCase(stored, "true") || stored == "1";
            }

            return value;
        }
        /// <summary>
        /// Returns serial, batch and shelf-life management flags from T_BD_MATERIALSTOCK, keyed by
        /// material ID, passing the IDs as a table-typed parameter.
        /// </summary>
        private Dictionary<int, DynamicObject> GetMaterialParamsfilednull(List<int> materialIdlist)
        {
            Dictionary<int, DynamicObject> materialInfo = new Dictionary<int, DynamicObject>();
            // An empty list gets ID 0 added so the query always has an element; note that this
            // changes the caller's list.
            if (materialIdlist.Count() == 0)
            {
                materialIdlist.Add(0);
            }
            // fn_StrSplit expands the ID parameter into rows that join the stock table, and the
            // cardinality hint is sized from the ID count.
            string sql = string.Format(@"SELECT T1.FIsSNManage,T1.FISBATCHMANAGE,T1.FISKFPERIOD ,T1.FMATERIALID FROM   
                (SELECT {0} FID FROM TABLE(fn_StrSplit(@list,',',1))SS) T0 INNER JOIN T_BD_MATERIALSTOCK T1 ON T1.FMATERIALID = T0.FID;", SCMCommonUtil.GetCardinalityString(this.Context, "SS", materialIdlist.Count()));
            var list = new SqlParam("@list", KDDbType.udt_inttable, materialIdlist.ToArray());
            DynamicObjectCollection result = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, list);
            foreach (DynamicObject item in result)
            {
                int FID = Convert.ToInt32(item["FMATERIALID"]);
                // If a material returns more than one row, the first row is kept.
                if (!materialInfo.Keys.Contains(FID))
                {
                    materialInfo.Add(FID, item);
                }
            }

            return materialInfo;
        }
        /// <summary>
        /// 查询物料的辅助信息  以及 增加报检数量字段
        /// </summary>
        /// <param name="materialIdlist"></param>
        /// <returns>1、启用序列号 2、启用批次 3、启用保质期 4、报检数量</returns>
        private Dictionary<int, DynamicObject> GetMaterialParams(List<int> materialIdlist)
        {
            // Works like the method above but also returns FBOXQTY from purchase data, and puts
            // the IDs into an inline IN list.
            Dictionary<int, DynamicObject> materialInfo = new Dictionary<int, DynamicObject>();
            // Same empty-list rule as above: the caller's list gains a 0, giving IN (0).
            if (materialIdlist.Count() == 0)
            {
                materialIdlist.Add(0);
            }
            string sql = "";
            string random = string.Join(",", materialIdlist);
            // The inner join drops materials that have stock data but no purchase row, so callers
            // must allow for missing keys.
            sql =$@" SELECT S.FMATERIALID,S.FISSNMANAGE,S.FISBATCHMANAGE,S.FISKFPERIOD,P.FBOXQTY FROM T_BD_MATERIALSTOCK S
                                        INNER JOIN T_BD_MATERIALPURCHASE P ON S.FMATERIALID=P.FMATERIALID
                                       WHERE S.FMATERIALID in ({random}) ";
            DynamicObjectCollection result = DBUtils.ExecuteDynamicObject(this.Context, sql,null, null, CommandType.Text,new SqlParam[0]);
            foreach (DynamicObject item in result)
            {
                int FMATERIALID = Convert.ToInt32(item["FMATERIALID"]);
                // Duplicate rows for one material keep only the first row.
                if (!materialInfo.Keys.Contains(FMATERIALID))
                {
                    materialInfo.Add(FMATERIALID, item);
                }
            }

            return materialInfo;
        }
        #endregion
    
    }
}

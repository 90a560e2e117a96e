/*
 * Validation helpers for the barcode scan configuration form. Each one reads the form model,
 * mainly the target and source bill and the rows of the field entries, and returns a bool; two of
 * them also return a message through a ref string. Several methods turn each entry row's field key
 * into a barcode field key by loading the matching BD_BarCodeItem record for the target bill form.
 * Other methods load the target form's metadata to inspect the field's entity and type.
 * CheckModule reads the other saved scan configurations from the database so that module ids and
 * module names stay paired one to one.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 扫描配置表单插件
    /// </summary>
    public partial class BarCodeScanConfigEdit: AbstractBillPlugIn
    {
        /// <summary>
        /// 调入、调出检查明细单据名称和转单关键信息是否一致
        /// </summary>
        /// <returns></returns>
        public bool CheckIsStkStockConvert()
        {
            // Returns true when neither side is STK_StockConvert. If either side is, both sides
            // must be that form and the rows must map all four required barcode keys; otherwise
            // the result stays false.
            bool result = false;

            DynamicObject target = this.View.Model.GetValue("FTARGETBILL") as DynamicObject;//目标单据类型
            // A missing target becomes an empty string, so the comparisons below fail instead of
            // dereferencing null.
            string TargetFormId = null == target ? "" : target["Id"].ToString();//目标单据ID

            DynamicObject source = this.View.Model.GetValue("FSOURCEEBILL") as DynamicObject;//来源单据类型
            string SourceFormId = null == source ? "" : source["Id"].ToString();//来源单据ID

            if (TargetFormId == "STK_StockConvert" || SourceFormId == "STK_StockConvert")
            {
                // Reached when only one of the two bills is STK_StockConvert; in that case the
                // branch is skipped and the result stays false.
                if (TargetFormId == SourceFormId)
                {
                    Entity Enity = this.View.BusinessInfo.GetEntryEntity("FEntity");//物料
                    DynamicObjectCollection entryRows = this.View.Model.GetEntityDataObject(Enity);//分录集合
                    // Limits the BD_BarCodeItem load to the columns this check reads.
                    List<SelectorItemInfo> billSelector = new List<SelectorItemInfo>();
                    billSelector.Add(new SelectorItemInfo("FBARCODEFIELDKEY"));
                    billSelector.Add(new SelectorItemInfo("FName"));
                    billSelector.Add(new SelectorItemInfo("FType"));

                    // Each required barcode key is removed once a row maps to it, so the list ends
                    // empty only when every key is covered. A second row mapping the same key
                    // changes nothing.
                    List<string> filedsKey = new List<string>();
                    filedsKey.Add("FMATERIALID");  //物料
                    filedsKey.Add("FSTOCKID");      // 仓库
                    filedsKey.Add("FSTOCKSTATUSID");     // 库存状态
                    filedsKey.Add("FQTY");              // 数量对应的条码字段

                    foreach (DynamicObject row in entryRows)
                    {
                        // 根据单单据体字段关键帮到条码配置的字段，判断条码配置对应的条码字段是否存在
                        OQLFilter fil = OQLFilter.CreateHeadEntityFilter(string.Format("FBILLFORMID='{0}' AND FFIELDKEY='{1}'",
                            Convert.ToString(TargetFormId), Convert.ToString(row["FFIELDKEY"])));

                        // Makes one load per entry row, matched on the target form id and the
                        // row's field key; if several items match, the first one is used.
                        DynamicObject Item = BusinessDataServiceHelper.Load(this.Context, "BD_BarCodeItem", billSelector, fil).FirstOrDefault();

                        if (Item != null)
                        {
                            string barCodeFieldKey = Convert.ToString(Item["BARCODEFIELDKEY"]);
                            if (filedsKey.Contains(barCodeFieldKey))
                            {
                                filedsKey.Remove(barCodeFieldKey);
                            }
                        }
                    }
                    // Example: rows mapping FMATERIALID, FSTOCKID and FQTY leave FSTOCKSTATUSID in
                    // the list, so the result stays false.
                    if (filedsKey.Count() <= 0)
                    {
                        result = true;
                    }
                }
            }
            else
            {
                result = true;
            }


            return result;
        }

        /// <summary>
        /// 检查装箱规则和包装模板是否为空
        /// </summary>
        /// <returns></returns>
        public bool CheckSynchrPackage()
        {
            // Both a non-blank package print template and a box rule are required; if either is
            // missing the result is false.
            bool result = true;

            // Convert.ToString turns a null value into an empty string, so the Trim below gets a
            // string either way.
            string FPackagePrintTemplete = Convert.ToString(this.View.Model.GetValue("FPackagePrintTemplete"));
            DynamicObject FBarCodeBoxRule = this.View.Model.GetValue("FBarCodeBoxRule") as DynamicObject;

            if (FPackagePrintTemplete.Trim() == "" || FBarCodeBoxRule == null)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// 检查业务单据是否需要有数量和辅助数量的转换
        /// </summary>
        /// <returns></returns>
        public bool CheckIsAppQtyAuxiliaryQtyConvert()
        {
            // unNumber tracks the highest UNIndex over all rows, and currentunnumber holds the
            // UNIndex of the row mapped to FQTY. fQty and fQty1 record whether any row maps to
            // FQTY or to FAUXILIARYQTY.
            int unNumber = 0;
            int currentunnumber = 0;
            bool fQty = false;
            bool fQty1 = false;
            bool result = false;

            DynamicObject target = this.View.Model.GetValue("FTARGETBILL") as DynamicObject;//目标单据类型
            string TargetFormId = null == target ? "" : target["Id"].ToString();//目标单据ID

            Entity Enity = this.View.BusinessInfo.GetEntryEntity("FEntity");//物料
            DynamicObjectCollection entryRows = this.View.Model.GetEntityDataObject(Enity);//分录集合
            List<SelectorItemInfo> billSelector = new List<SelectorItemInfo>();
            billSelector.Add(new SelectorItemInfo("FBARCODEFIELDKEY"));
            billSelector.Add(new SelectorItemInfo("FName"));

            // Each row's field key is resolved to its barcode field key through BD_BarCodeItem. A
            // row with no match keeps an empty key and matches neither case.
            foreach (DynamicObject row in entryRows)
            {
                string barCodeFieldKey = "";

                // 根据单单据体字段关键帮到条码配置的字段，判断条码配置对应的条码字段是否存在
                OQLFilter fil = OQLFilter.CreateHeadEntityFilter(string.Format("FBILLFORMID='{0}' AND FFIELDKEY='{1}'",
                    TargetFormId, row["FFieldKey"].ToString()));

                DynamicObject Item = BusinessDataServiceHelper.Load(this.Context, "BD_BarCodeItem", billSelector, fil)
                    .FirstOrDefault();
                if (Item != null)
                {
                    barCodeFieldKey = Convert.ToString(Item["BARCODEFIELDKEY"]);
                }

                if (barCodeFieldKey == "FQTY")
                {
                    fQty = true;
                    // If several rows map to FQTY, the index of the last one is kept.
                    currentunnumber = Convert.ToInt32(row["UNIndex"]);
                }

                if (barCodeFieldKey == "FAUXILIARYQTY")
                {
                    fQty1 = true;
                }
                // The maximum starts at 0, so zero or negative indices never raise it.
                int i = Convert.ToInt32(row["UNIndex"]);
                if (unNumber < i)
                {
                    unNumber = i;
                }
            }


            // True only when the FQTY row holds the highest index, that index is non-zero, and
            // some row maps to FAUXILIARYQTY. Example: indices 1, 2 and 3 with FQTY at 3 and
            // auxiliary quantity at 1 gives true; FQTY at 2 gives false.
            if (unNumber == currentunnumber && unNumber != 0)
            {
                if (fQty)
                {
                    if (fQty1)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 检查业务单据是否存在库存字段
        /// </summary>
        /// <returns></returns>
        public bool CheckIsWarehouse()
        {
            // True when at least one entry row refers to a field on an entry entity of the target
            // form whose base data lookup form is BD_STOCK.
            bool result = false;

            DynamicObject target = this.View.Model.GetValue("FTARGETBILL") as DynamicObject;//目标单据类型
            string TargetFormId = null == target ? "" : target["Id"].ToString();//目标单据ID

            Entity Enity = this.View.BusinessInfo.GetEntryEntity("FEntity");//物料
            DynamicObjectCollection entryRows = this.View.Model.GetEntityDataObject(Enity);//分录集合
            foreach (DynamicObject row in entryRows)
            {
                // The target form metadata is loaded again for every row, with the same form id
                // each time.
                FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(this.Context, TargetFormId, true);
                Field field = meta.BusinessInfo.GetField((row["FFieldKey"]).ToString());
                Entity ent = field.Entity;
                string FieldName = field.FieldName;
                // Fields that belong to the header rather than an entry entity are ignored.
                if (ent is EntryEntity)
                {
                    Field f = meta.BusinessInfo.GetField(Convert.ToString(row["FFieldKey"].ToString()));
                    if (f is BaseDataField)
                    {
                        // 仓库
                        string str = ((BaseDataField)f).LookUpObject.FormId.ToString();
                        // The form id is compared case-insensitively. Once a stock field is found
                        // the result stays true while the remaining rows are still walked.
                        if (StringUtils.EqualsIgnoreCase(str, "BD_STOCK"))
                        {
                            result = true;

                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 关于单据体的物料编码排序分组排序
        /// </summary>
        /// <returns></returns>
        public bool CheckMaterialsOrderIsTop()
        {
            // Requires the material code row to come before every other entry-entity row in
            // UNIndex order. STK_StockCountInput targets, and configurations without a material
            // code row, pass.
            bool result = true;

            DynamicObject target = this.View.Model.GetValue("FTARGETBILL") as DynamicObject;//目标单据类型
            string TargetFormId = null == target ? "" : target["Id"].ToString();//目标单据ID

            if (TargetFormId != "STK_StockCountInput")
            {
                Entity Enity = this.View.BusinessInfo.GetEntryEntity("FEntity");//物料
                DynamicObjectCollection entryRows = this.View.Model.GetEntityDataObject(Enity);//分录集合
                foreach (DynamicObject row in entryRows)
                {
                    FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(this.Context, TargetFormId, true);
                    Field field = meta.BusinessInfo.GetField((row["FFieldKey"]).ToString());
                    Entity ent = field.Entity;
                }

                FormMetadata meta1;
                Field field1;
                Entity ent1;
                // Rows are matched on their displayed field name, compared with the localized
                // resource text for material code, rather than on a field key.
                if (entryRows.Where(m => Convert.ToString(m["Field"]) == ResManager.LoadKDString("物料编码",
                    "335cfe1101b34f89",
                    "APP_ISVPAAC2016062210550",
                    new object[]
                    {

                    })).ToList().Count() > 0)
                {
                    // Uses the UNIndex of the first material code row as the reference position.
                    int unnumber = Convert.ToInt32(entryRows.Where(m => Convert.ToString(m["Field"]) == ResManager.LoadKDString("物料编码",
                    "335cfe1101b34f89",
                    "APP_ISVPAAC2016062210550",
                    new object[]
                    {

                    })).Select(u => u["UNIndex"]).FirstOrDefault());
                    // Only rows whose field lies on an entry entity of the target form are
                    // compared; header fields may take any index.
                    foreach (DynamicObject i in entryRows)
                    {
                        meta1 = (FormMetadata)MetaDataServiceHelper.Load(this.Context, TargetFormId, true);
                        field1 = meta1.BusinessInfo.GetField((i["FFieldKey"]).ToString());
                        ent1 = field1.Entity;
                        if (ent1 is EntryEntity)
                        {
                            // Another entry field with an index equal to or lower than the
                            // material code's sets false. Example: material code at 2 and a stock
                            // field at 2 fails, while the stock field at 3 passes.
                            if (i["Field"].ToString() != ResManager.LoadKDString("物料编码", "335cfe1101b34f89",
                                "APP_ISVPAAC2016062210550", new object[]
                                {

                                }) && (Convert.ToInt32(i["UNIndex"]) <= unnumber))
                            {
                                result = false;
                            }
                        }
                    }

                }
            }
            return result;
        }


        /// <summary>
        /// Returns false when strModuleNumber already belongs to another configuration under a
        /// different name, or strModuleName already belongs to another configuration under a
        /// different number. Both comparisons ignore case.
        /// </summary>
        private bool CheckModule(string strModuleNumber, string strModuleName)
        {
            bool result = true;

            #region 判断功能信息

            // The record being edited is left out of the query, so its own stored module values
            // never count as a conflict.
            long FID = Convert.ToInt64(this.View.Model.DataObject["Id"]);
            Dictionary<string, string> ModuleDic = new Dictionary<string, string>();
            Dictionary<string, string> ModuleNameDic = new Dictionary<string, string>();
            string module_Id = string.Empty;
            string zx_module_Id = string.Empty;
            string module_Name = string.Empty;
            string zx_module_Name = string.Empty;
            string sql = @" SELECT s.FMODULEID,sl.FMODULE 
                                            FROM t_ScanConfiguration s
                                            inner join t_ScanConfiguration_L sl on s.FID=sl.FID
                                            where sl.FLocaleID=@LCID and s.FID<>@lFID";

            List<SqlParam> paramsInfo = new List<SqlParam>();
            // LCID selects the module name rows in the current user's language.
            paramsInfo.Add(new SqlParam("@LCID", KDDbType.Int64, this.Context.UserLocale.LCID));
            paramsInfo.Add(new SqlParam("@lFID", KDDbType.Int64, FID));

            using (IDataReader reader = DBUtils.ExecuteReader(this.View.Model.Context, sql, paramsInfo))
            {
                while (reader.Read())
                {
                    module_Id = reader["FMODULEID"].ToString();
                    module_Name = reader["FMODULE"].ToString();
                    // When an id or a name appears in several configurations, only the first
                    // pairing read is kept.
                    if (!ModuleDic.ContainsKey(module_Id))
                    {
                        ModuleDic.Add(module_Id, module_Name);
                    }
                    if (!ModuleNameDic.ContainsKey(module_Name))
                    {
                        ModuleNameDic.Add(module_Name, module_Id);
                    }
                }

                reader.Close();
            }

            //(单据编码对应的功能 不能为变更为已存在的其他功能) 
            if (ModuleDic != null && ModuleDic.Count > 0)
            {
                // On a miss TryGetValue leaves the name null, which the next test treats as a free
                // id.
                ModuleDic.TryGetValue(strModuleNumber, out zx_module_Name);
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(zx_module_Name) || StringUtils.EqualsIgnoreCase(zx_module_Name, strModuleName))
                {
                    result = true;
                }
                else
                {
                    // Example: with an existing pair A01 to Receive, passing A01 with Ship fails
                    // here, while A01 with receive passes because case is ignored.
                    result = false;
                    return result;
                }
            }

            //(功能对应的单据编码 不能为变更为已存在的其他单据编码) 
            if (result && ModuleNameDic != null && ModuleNameDic.Count > 0)
            {
                // Example: with the same existing pair, passing B02 with Receive fails here,
                // because that name already belongs to A01.
                ModuleNameDic.TryGetValue(strModuleName, out zx_module_Id);
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(zx_module_Id) || StringUtils.EqualsIgnoreCase(zx_module_Id, strModuleNumber))
                {
                    result = true;
                    return result;
                }
                else
                {
                    result = false;
                    return result;
                }
            }

            #endregion

            // Reached when no other configuration exists; the module is then accepted.
            return result;
        }

        /// <summary>
        /// 检查单据体字段和单据体的条码属性是否匹配，以及字段是否存在重复
        /// </summary>
        /// <param name="tagBillFormID"></param>
        /// <param name="FieldInfo"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private bool CheckField(string tagBillFormID, List<Field> FieldInfo, ref string msg)
        {
            // Walks the FEntity rows and stops at the first failure, filling msg with the
            // offending field's name from FieldInfo. Any exception is turned into a false result
            // with the exception's message.
            bool result = true;
            try
            {
                long Count = this.View.Model.GetEntryRowCount("FEntity");
                Dictionary<string, string> ReitrieveKeyCheck = new Dictionary<string, string>();
                // Maps field keys to barcode properties for the target form. When the map is null,
                // the rows are not checked and the result is true.
                Dictionary<string, string> BarCodePropertyDic = GetFieldAndBarCodeFieldRelation(tagBillFormID, FieldInfo);
                if (BarCodePropertyDic != null)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        string fieldkey = Convert.ToString(this.View.Model.GetValue("FFIELDKEY", i));
                        Field thefield = FieldInfo.FirstOrDefault(p => p.Key == (Convert.ToString(fieldkey)));
                        // Rows with a blank field key are skipped, so empty rows neither fail nor
                        // count as duplicates.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldkey))
                        {
                            //(条码属性是否合规条件) 
                            if (!BarCodePropertyDic.ContainsKey(fieldkey))
                            {
                                msg = string.Format(ResManager.LoadKDString("字段【{0}】没有维护对应的条码属性，不允许保存！",
                                    "5f10f3761f76495d", "APP_ISVPAAC2016062210550", new object[0]),
                                        thefield.Name);
                                result = false;
                                return result;
                            }
                            //是否存在重复条件
                            if (ReitrieveKeyCheck.ContainsKey(fieldkey))
                            {
                                msg = string.Format(ResManager.LoadKDString("存在重复字段【{0}】，不允许保存！", "5a301027b3954978", "APP_ISVPAAC2016062210550", new object[0]),
                                        thefield.Name);
                                result = false;
                                return result;
                            }
                            // A key is recorded only after it passes both checks, so the second
                            // row with the same key is the one reported.
                            ReitrieveKeyCheck.Add(fieldkey, fieldkey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                result = false;
            }

            return result;
        }

        /// <summary>
        /// 源单列表字段校验
        /// </summary>
        /// <param name="sourceBillFormID"></param>
        /// <param name="FieldInfo"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private bool CheckSourceField(string sourceBillFormID, List<Field> FieldInfo, ref string msg)
        {
            // Applies the same property and duplicate rules to the source list entry,
            // FEntitySourceField, reading FSrcFieldKey. Its messages name the APP source list.
            bool result = true;
            try
            {
                long Count = this.View.Model.GetEntryRowCount("FEntitySourceField");
                Dictionary<string, string> ReitrieveKeyCheck = new Dictionary<string, string>();
                // The relation map is built from the source bill form rather than the target bill
                // form.
                Dictionary<string, string> BarCodePropertyDic = GetFieldAndBarCodeFieldRelation(sourceBillFormID, FieldInfo);
                if (BarCodePropertyDic != null)
                {
                    ReitrieveKeyCheck = new Dictionary<string, string>();
                    for (int i = 0; i < Count; i++)
                    {
                        string fieldkey = Convert.ToString(this.View.Model.GetValue("FSrcFieldKey", i));
                        Field thefield = FieldInfo.FirstOrDefault(p => p.Key == (Convert.ToString(fieldkey)));
                        // Blank source field keys are skipped in the same way as in CheckField.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldkey))
                        {
                            //(条码属性是否合规条件) 
                            if (!BarCodePropertyDic.ContainsKey(fieldkey))
                            {

                                msg = string.Format(ResManager.LoadKDString("APP源单列表字段【{0}】没有维护对应的条码属性，不允许保存！",
                                    "88416c27e86249a5", "APP_ISVPAAC2016062210550", new object[0]),
                                       thefield.Name);
                                result = false;
                                return result;
                            }
                            //是否存在重复条件
                            if (ReitrieveKeyCheck.ContainsKey(fieldkey))
                            {
                                msg = string.Format(ResManager.LoadKDString("APP源单列表存在重复字段【{0}】，不允许保存！",
                                    "29ecd7c3717245ab", "APP_ISVPAAC2016062210550", new object[0]),
                                     thefield.Name);
                                result = false;
                                return result;
                            }
                            ReitrieveKeyCheck.Add(fieldkey, fieldkey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during the check becomes the returned message and a false result.
                msg = ex.Message;
                result = false;
            }

            return result;
        }

    }
}

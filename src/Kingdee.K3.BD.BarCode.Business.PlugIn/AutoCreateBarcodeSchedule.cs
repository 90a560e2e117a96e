/*
 * Scheduled job that creates barcodes automatically. For each organization returned for the
 * context's user, it rewrites the context's current organization. It then reads the enabled
 * auto-creation settings stored for that organization. For each setting whose bill form has
 * three-level packing enabled, it collects matching bills and creates barcodes one bill at a time.
 * It creates print data first and then the barcodes. GetAutoCreateSetting takes the organization
 * id from the context, so the organization switch must come first. GetBillInfo relies on
 * GetItemFieldKey to locate the bill date field and on GetExistBillNo to skip bills that already
 * have barcodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码自动生成插件
    /// </summary>
    public class AutoCreateBarcodeSchedule : IScheduleService
    {
        public void Run(Context context, Schedule schedule)
        {
            // The loop overwrites the organization info on the shared context in place. Every
            // later query and service call in an iteration therefore works for that organization,
            // and the context still holds the last organization after Run returns.
            var listOrg = PermissionServiceHelper.GetUserOrg(context);

            foreach (var org in listOrg)
            {
                context.CurrentOrganizationInfo.ID = org.Id;
                context.CurrentOrganizationInfo.Name = org.Name;
                context.CurrentOrganizationInfo.AcctOrgType = org.AcctOrgType;
                context.CurrentOrganizationInfo.FunctionIds = org.FunctionIds;

                var ruleSet = this.GetAutoCreateSetting(context).ToArray();
                if(ruleSet != null && ruleSet.Count() > 0)
                {
                    foreach(var item in ruleSet) 
                    {
                        var formId = Convert.ToString(item["FOBJECTTYPE"]);
                        var billDate = Convert.ToString(item["FBILLDATE"]);
                        // Settings with no bill system parameters, or without three-level packing,
                        // are skipped and create nothing.
                        var billSysParam = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(context, context.CurrentOrganizationInfo.ID, formId);
                        //3层条码直接生成
                        if(billSysParam != null && billSysParam.FThreeLevelPacking)
                        {
                            // GetBillInfo returns null when the entry entity lacks the packing
                            // quantity fields. It returns an empty list when no bill qualifies.
                            // Both cases move on to the next setting.
                            var billInfos = this.GetBillInfo(context, formId, billDate)?.ToArray();
                            if (billInfos == null || billInfos.Count() <= 0) continue;

                            //生成条码
                            var genArgs = new BarCodeCreateArgs();
                            genArgs.SourceChannel = "1";
                            genArgs.BillFormId = formId;
                            //第1层条码
                            genArgs.BarCodeRuleId1st = Convert.ToInt64(item["FBARCODERULE1ST"]);
                            genArgs.BarCodeRuleId2nd = Convert.ToInt64(item["FBARCODERULE2ND"]);
                            genArgs.BarCodeRuleId3rd = Convert.ToInt64(item["FBARCODERULE3RD"]);
                            genArgs.BarCodeTemplate1st = Convert.ToString(item["FBARCODEMODEL1ST"]);
                            //第2层条码
                            genArgs.BarCodeTemplate2nd = Convert.ToString(item["FBARCODEMODEL2ND"]);
                            //第3层条码
                            genArgs.BarCodeTemplate3rd = Convert.ToString(item["FBARCODEMODEL3RD"]);
                            
                            //生成条码
                            foreach (var billInfo in billInfos)
                            {
                                //生成每条记录的条码
                                var printDatas = BarCodeCreateServiceHelper.BarCodeCreatePrintByRule(context, genArgs, new List<DynamicObject> { billInfo });
                                BarCodeCreateServiceHelper.BarCodeCreateByRule(context, genArgs, printDatas);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取需要生成条码的数据
        /// </summary>
        /// <param name="context"></param>
        /// <param name="formId"></param>
        /// <param name="billDate"></param>
        /// <returns></returns>
        private IEnumerable<DynamicObject> GetBillInfo(Context context, string formId, string billDate)
        {
            // Loads the bill's metadata and the BD_BarCodeItem record with primary key 4. It then
            // picks that record's entry whose bill form id equals formId, ignoring case. If no
            // entry matches, it throws with the bill's localized name.
            FormMetadata billInfo = MetaDataServiceHelper.Load(context, formId, true) as FormMetadata;
            FormMetadata barCodeItemEntityMetaData = MetaDataServiceHelper.Load(context, Convert.ToString("BD_BarCodeItem"), true) as FormMetadata;
            DynamicObject barCodeItemEntity = BusinessDataServiceHelper.LoadSingle(context, 4, barCodeItemEntityMetaData.BusinessInfo.GetDynamicObjectType());
            DynamicObjectCollection barCodeItemEntries = barCodeItemEntity["BD_BARCODEITEMENTRY"] as DynamicObjectCollection;

            DynamicObject barCodeItemEntry = barCodeItemEntries
                .Where(p => StringUtils.EqualsIgnoreCase(Convert.ToString(p["BILLFORMID_ID"]), Convert.ToString(formId)))
                .FirstOrDefault();
            if (barCodeItemEntry == null)
            {
                //业务对象【{0}】请配置分录主属性的条码属性！
                throw new Exception(string.Format(ResManager.LoadKDString("业务对象【{0}】请配置分录主属性的条码属性！", "9dc27f8549ce4822",
                    "APP_ISVPAAC2016062210550"), billInfo.Name.ToString(context.UserLocale)));
            }
            string fieldKey = Convert.ToString(barCodeItemEntry["FieldKey"]);

            // The mapped field key identifies the entity that holds it. That entity's entries are
            // the ones filtered by MinPackCount below.
            Entity entity = billInfo.BusinessInfo.GetField(fieldKey).Entity;
            //不包含包装数量，装箱数量，装箱数量，则直接返回Null
            if (!entity.DynamicObjectType.Properties.Contains("MinPackCount") || !entity.DynamicObjectType.Properties.Contains("FCenterBoxQty") || !entity.DynamicObjectType.Properties.Contains("FBigBoxQty"))
            {
                return null;
            }

            Field billNoField = billInfo.BusinessInfo.GetBillNoField();
            Field documentStatusField = billInfo.BusinessInfo.GetBillStatusField();
            string itemBillDateKey = this.GetItemFieldKey(context, formId, "FBILLDATE");
            Field billDateItem = billInfo.BusinessInfo.GetField(itemBillDateKey);
            // Single quotes in the setting's date are doubled before it is embedded. For example,
            // with a date field FDate and status field FDocumentStatus, the filter reads FDate >=
            // '<setting date>' AND FDocumentStatus<>'Z', so bills in status 'Z' are never loaded.
            string filterString = string.Format(itemBillDateKey + " >= '{0}'", (billDate ?? "").Replace("'", "''"));
            filterString += string.Format($" AND {documentStatusField.Key}<>'Z'  ");

            //采购收料通知单过滤条件需要加上关闭状态处于未关闭
            List<string> checkBillFormIds = new List<string> { 
                "PUR_ReceiveBill"
            };
            // Only PUR_ReceiveBill gets the extra condition FCLOSESTATUS='A'. Other forms are
            // filtered by date and status alone.
            if (checkBillFormIds.Contains(formId))
            {
                filterString += " AND FCLOSESTATUS='A' ";
            }

            OQLFilter oqlFilter = OQLFilter.CreateHeadEntityFilter(filterString);
            DynamicObject[] billInfos = BusinessDataServiceHelper.Load(context, formId, null, oqlFilter);

            // The distinct bill numbers go to GetExistBillNo in one query. If the form has no bill
            // number field, the list is null, every billNo below becomes "", and the blank check
            // drops every bill.
            List<string> optBillNos = billNoField != null
                ? billInfos.Select(p => Convert.ToString(p[billNoField.PropertyName])).Distinct().ToList()
                : null;
            //获取已经生成条码的单据
            List<string> existBillNos = GetExistBillNo(context, formId, optBillNos);

            List<DynamicObject> dynamicObjects = new List<DynamicObject>();
            foreach (DynamicObject dynamicObject in billInfos)
            {
                string billNo = billNoField != null ? Convert.ToString(dynamicObject[billNoField.PropertyName]) : "";
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(billNo)
                    && (existBillNos == null || !existBillNos.Contains(billNo)))
                {
                    // Entries are filtered in place by clearing the collection and re-adding those
                    // with MinPackCount above zero. The returned bill therefore carries only those
                    // entries. For example, entries with 0, 10 and 5 leave two. A bill left with
                    // no entries is not returned.
                    DynamicObjectCollection billEntries = dynamicObject[entity.EntryName] as DynamicObjectCollection;
                    //过滤非条码单位的分录
                    DynamicObject[] packEntries = billEntries.Where((p => Convert.ToDecimal(p["MinPackCount"]) > 0)).ToArray();
                    billEntries.Clear();
                    foreach (DynamicObject packEntry in packEntries)
                        billEntries.Add(packEntry);
                    if (billEntries != null && billEntries.Count() > 0)
                    {
                        dynamicObjects.Add(dynamicObject);
                    }
                }
            }
            return dynamicObjects;
        }

        /// <summary>
        /// 获取已经生成条码的单据编码
        /// </summary>
        /// <param name="context"></param>
        /// <param name="formId"></param>
        /// <param name="billnos"></param>
        /// <returns></returns>
        private List<string> GetExistBillNo(Context context, string formId, List<string> billnos)
        {
            // Returns null for a null or empty list. The caller treats null the same as no
            // existing barcodes.
            if (billnos == null || billnos.Count <= 0) return null;

            // Bill numbers are inlined into the IN list with single quotes doubled, while the form
            // id is passed as a parameter. For example, A1 and B'2 become 'A1','B''2'.
            string billNoList = string.Join("','", billnos.Select(p => (p ?? "").Replace("'", "''")));
            // Counts barcode main rows per bill code from source channel 1, joined through the
            // bill type to the form id. Any bill code with at least one row is returned.
            string sql = $@"SELECT FBILLCODE,COUNT(1) as FCOUNT FROM T_BD_BARCODEMAIN T1
                                               INNER JOIN T_BAS_BILLTYPE T2 ON T1.FBILLTYPE=T2.FBILLTYPEID
                                        WHERE T2.FBILLFORMID=@formId AND T1.FSRCCHANNEL=1 AND T1.FBILLCODE IN ('{billNoList}')
                                        GROUP BY FBILLCODE
                                        HAVING COUNT(1)>0
                                        ;";
            DynamicObjectCollection objects = DBUtils.ExecuteDynamicObject(context, sql, null, null, System.Data.CommandType.Text,
                new SqlParam("@formId", KDDbType.String, formId));

            List<string> existBillNos = new List<string>();
            if (objects != null && objects.Count() > 0)
            {
                existBillNos = objects.Select(p => Convert.ToString(p["FBILLCODE"])).Distinct().ToList();
            }
            return existBillNos;
        }

        /// <summary>
        /// 获取自动生成条码的配置
        /// </summary>
        /// <returns></returns>
        private IEnumerable<DynamicObject> GetAutoCreateSetting(Context context)
        {
            // Reads only enabled settings (FENABLESTATUS '1') for the organization currently set
            // on the context.
            string sql = $@"SELECT FID, FOBJECTTYPE, FBARCODERULE1ST, FBARCODEMODEL1ST, FBARCODERULE2ND
	                       ,FBARCODEMODEL2ND, FBARCODERULE3RD, FBARCODEMODEL3RD, FBILLDATE
                          FROM T_UN_AUTOCREBARCODESET
                          WHERE FENABLESTATUS = '1'
                          AND FORGID=@ORGID;";


            List<SqlParam> sqlParams = new List<SqlParam>();
            sqlParams.Add(new SqlParam($"@ORGID", KDDbType.AnsiString, context.CurrentOrganizationInfo.ID));
            DynamicObjectCollection collection = DBUtils.ExecuteDynamicObject(context, sql, null, null, System.Data.CommandType.Text,sqlParams.ToArray());
            return collection.ToArray();
        }


        /// <summary>
        /// 根据单据ID，获取条码属性的实际属性
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billFormId"></param>
        /// <param name="barcodeFieldKey"></param>
        /// <returns></returns>
        private string GetItemFieldKey(Context ctx, string billFormId, string barcodeFieldKey)
        {
            // Finds the bill field mapped to a barcode attribute for a bill form. The join to the
            // localized table keeps only entries that have text for the user's locale. The method
            // uses the first row and returns "" when nothing matches.
            string sql = $@"SELECT t1.FFIELDKEY FROM T_BD_BARCODEITEM t
                                                inner join T_BD_BARCODEITEMENTRY t1 on t.FID = t1.FID
                                                inner join T_BD_BARCODEITEMENTRY_L t2 on t2.FENTRYID = t1.FENTRYID and t2.FLOCALEID = @localeid
                                                WHERE t1.FBILLFORMID=@billFormId AND FBARCODEFIELDKEY=@barcodeFieldKey";

            DynamicObject barcodeItem = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text,
                                                                               new SqlParam("@billFormId", KDDbType.String, billFormId),
                                                                               new SqlParam("@barcodeFieldKey", KDDbType.String, barcodeFieldKey),
                                                                               new SqlParam("@localeid", KDDbType.Int64, ctx.UserLocale.LCID)
                                                                               ).FirstOrDefault();
            string fieldKey = "";
            if (barcodeItem != null)
            {
                fieldKey = Convert.ToString(barcodeItem["FFIELDKEY"]);
            }
            return fieldKey;
        }
    }
}

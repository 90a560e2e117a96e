/*
 * Generates one barcode per storage location of a chosen stock from a form toolbar button. A click
 * checks that a stock and a barcode rule are entered and that the rule has the entries the code
 * needs, then runs the work as a background task. In that task, GetStockLocId resolves the stock's
 * location ids and inserts any missing flex-value combinations into T_BAS_FLEXVALUESDETAIL.
 * BarCodeCreatePrintByRule turns those ids into barcode print entry rows, and BarCodeCreateByRule
 * creates the barcodes from them. Progress is reported through the view session key
 * ProcessRateValue, raised in steps from 20 to 100.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using System.Data;

using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.CommonFilter.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Msg.PushMessage.WechatEntity;
using Kingdee.BOS.Core.MultiLanguage;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.ReportTemplate.Enum;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.NewCode.Core.Utils;

using Kingdee.K3.BD.BarCode.ServiceHelper;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// Dynamic form plug-in whose only custom behaviour is the TBCREATEBARCODE toolbar handler;
    /// OnInitialize just defers to the base class.
    /// </summary>
    [HotUpdate]
    [Description("创建库位条码插件")]
    public class LocationCodeEdit : AbstractDynamicFormPlugIn
    {
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
        }
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Button keys are upper-cased before the switch, so the key match is case-insensitive.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                // 生成条码
                case "TBCREATEBARCODE":
                    // Each check below shows its message, sets e.Cancel and returns, so nothing is
                    // queued unless the stock, the rule, rule entries with property ids 28 and 29,
                    // and a non-blank Seperator (where the entry declares one) are all present.
                    DynamicObject stockObj = View.Model.GetValue("FStockId") as DynamicObject;
                    if (stockObj == null)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("请先录入仓库", "b3563a4c38384d55", "APP_ISVPAAC2016062210550"));
                        e.Cancel = true;
                        return;
                    }
                    long stockId = Convert.ToInt64(stockObj["Id"]);
                    DynamicObject barcodeRuleObj = View.Model.GetValue("FBarcodeRuleId") as DynamicObject;
                    if (barcodeRuleObj == null)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("请先录入条码规则", "f066be7659ae4b3d", "APP_ISVPAAC2016062210550"));
                        e.Cancel = true;
                        return;
                    }
                    long ruleId = barcodeRuleObj != null ? Convert.ToInt64(barcodeRuleObj["Id"]) : 0;
                    // Looks up the rule entry whose BarCodePropertyId_Id is 28; a rule without
                    // such an entry is rejected with the missing-stock message.
                    var eRule = (barcodeRuleObj["BD_BARCODERULEENTRY"] as DynamicObjectCollection).Where(p => Convert.ToInt64(p["BarCodePropertyId_Id"]).Equals(28)).FirstOrDefault();
                    if (eRule == null)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("条码规则未包含仓库", "43caaa9b862040da", "APP_ISVPAAC2016062210550"));
                        e.Cancel = true;
                        return;
                    }
                    // Only applies when the entry type declares a Seperator property; entry types
                    // without that property pass this check.
                    if(eRule != null && eRule.DynamicObjectType.Properties.Contains("Seperator") && eRule["Seperator"].IsNullOrEmptyOrWhiteSpace())
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("条码规则中仓库必须设置分隔符", "f8116712cb444268", "APP_ISVPAAC2016062210550"));
                        e.Cancel = true;
                        return;
                    }
                    // Same lookup for property id 29, reported with the missing-location message.
                    var fRule = (barcodeRuleObj["BD_BARCODERULEENTRY"] as DynamicObjectCollection).Where(p => Convert.ToInt64(p["BarCodePropertyId_Id"]).Equals(29)).FirstOrDefault();
                    if (fRule == null)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("条码规则未包含仓位", "9899ac9ebf08453b", "APP_ISVPAAC2016062210550"));
                        e.Cancel = true;
                        return;
                    }

                    // The progress form is opened before the task is queued; its callback does
                    // nothing, so the outcome is shown by ShowMessage or ShowErrMessage from
                    // inside the task.
                    this.View.ShowProcessForm((formResult) => { }, true, ResManager.LoadKDString("正在生成条码", "6ec22066264d43d8", "APP_ISVPAAC2016062210550"));
                    // stockId and ruleId were read before queuing, so the background task does not
                    // read the model again.
                    MainWorker.QuequeTask(View.Context, () =>
                    {
                        try
                        {
                            // Any exception here, including the one GetStockLocId throws when the
                            // stock has no locations, is caught and shown as an error instead of
                            // the success message.
                            var data = GetStockLocId(this.Context, stockId);
                            this.View.Session["ProcessRateValue"] = 20;  // 读取msg进度进度，最大为100
                            Dictionary<long, List<object>> stockData = new Dictionary<long, List<object>>();
                            // Builds a one-entry map from stock id to its location ids, the shape
                            // BarCodeCreatePrintByRule iterates over.
                            stockData.Add(stockId, data.ToList());
                            CreatBarcode(this.Context, ruleId, stockData);
                            this.View.ShowMessage(ResManager.LoadKDString("生成条码成功!", "388b1259c2134ca1", "APP_ISVPAAC2016062210550"));
                        }
                        catch (Exception ex)
                        {
                            this.View.ShowErrMessage(ex.Message);
                        }
                        finally
                        {
                            // Runs whether or not the work failed, so the progress value always
                            // ends at 100 before SendDynamicFormAction is called with the view.
                            this.View.Session["ProcessRateValue"] = 100;  // 读取msg进度进度，最大为100
                            this.View.SendDynamicFormAction(this.View);
                        }
                    }, null);

                    break;
            }
        }

        /// <summary>
        /// Builds the print entry rows first, then passes them with the same rule id to
        /// BarCodeCreateServiceHelper; progress is set to 50 between the two steps, after the 25–31
        /// values set while the rows are built.
        /// </summary>
        private void CreatBarcode(Context ctx, long ruleId, Dictionary<long, List<object>> data)
        {
            var extData = this.BarCodeCreatePrintByRule(ctx, ruleId, data);
            this.View.Session["ProcessRateValue"] = 50;  // 读取msg进度进度，最大为100
            BarCodeCreateServiceHelper.BarCodeCreateByRule(ctx, ruleId, extData);

        }

        /// <summary>
        /// Returns the location ids of a stock. If T_BD_FLEXVALUESCOM already lists locations for
        /// it, those are returned directly. Otherwise every combination of the stock's flex-value
        /// entries is built, missing combinations are inserted into T_BAS_FLEXVALUESDETAIL, and the
        /// detail ids matching the stock's combinations are returned.
        /// </summary>
        private IEnumerable<object> GetStockLocId(Context ctx, long stockId)
        {
            // 获取仓库下所有启用仓位
            string sWard = string.Format(
@"SELECT T.FSTOCKID, T.FSTOCKLOCID FROM T_BD_FLEXVALUESCOM T
                                            LEFT JOIN T_BAS_FLEXVALUESDETAIL T1 ON T.FSTOCKLOCID = T1.FID
                                         WHERE T.FSTOCKID = @stockId;");
            SqlParam stockParam = new SqlParam("@stockId", KDDbType.Int64, stockId);
            var wards = KSql.ExecuteDynamicObject(ctx, sWard, new SqlParam[] { stockParam });
            // A non-empty result ends the method here; everything below runs only when no stored
            // locations exist for the stock.
            if (wards != null && wards.Count() > 0)
            {
                return wards.Select(p => p["FSTOCKLOCID"]);
            }

            string sFV = string.Format(
@"SELECT FFLEXID,FFLEXENTRYID FROM T_BD_STOCKFLEXITEM T
									            INNER JOIN T_BAS_FLEXVALUES A ON T.FFLEXID=A.FID  
	                                            LEFT JOIN  T_BD_STOCKFLEXDETAIL B on T.FENTRYID=B.FENTRYID                                                       
                                            WHERE T.FSTOCKID=@stockId ORDER BY T.FSEQ;");
            var flexItems = KSql.ExecuteDynamicObject(ctx, sFV, new SqlParam[] { stockParam });
            // A stock with no flex items has no locations, so the method throws and BarItemClick
            // shows the message.
            if (flexItems == null || flexItems.Count <= 0)
            {
                throw new Exception(ResManager.LoadKDString("该仓库未启用仓位", "1e33b6139d2d40a7", "APP_ISVPAAC2016062210550"));
            }
            List<string> flexItemList = new List<string>();
            // The FF prefix makes flex ids comparable with the flex numbers read next, which are
            // also used as column names of T_BAS_FLEXVALUESDETAIL.
            flexItemList = flexItems.Select(p => "FF" + Convert.ToString(p["FFLEXID"])).Distinct().ToList();
            string sql = string.Format(
@"SELECT T.FID, T.FFLEXNUMBER FROM T_BAS_FLEXVALUES T
                                                WHERE T.FDOCUMENTSTATUS = 'C' AND T.FFORBIDSTATUS = 'A'  ORDER BY T.FAUDITDATE;");
            // Only flex values with FDOCUMENTSTATUS 'C' and FFORBIDSTATUS 'A' are read, ordered by
            // FAUDITDATE; this order fixes the column order of the temp table, the MERGE and the
            // DataTable below.
            var flexValues = KSql.ExecuteDynamicObject(ctx, sql);
            var flexValueList = flexValues.Select(p => Convert.ToString(p["FFLEXNUMBER"])).ToList();
            string colSelect = "";
            StringBuilder join = new StringBuilder();
            int index = 0;
            // 关联条件
            string condition = "";
            string whereCondition = "";
            string create = "";
            // Each flex number adds one column. Example: numbers FF1 and FF2, with the stock using
            // only FF1 with entries 5 and 6. Then colSelect is ISNULL(T0.FENTRYID,0) AS FF1, 0 AS
            // FF2, join is FROM T_BAS_FLEXVALUESENTRY T0, condition is WHERE T0.FID=1 AND
            // T0.FENTRYID IN (5,6), whereCondition is FF1 IN (5,6) AND FF2=0, and create is
            // V.FF1=T.FF1 AND V.FF2=T.FF2.
            foreach (var item in flexValueList)
            {
                // The separator is prepended to every part except the first, so both strings stay
                // plain AND chains.
                whereCondition += string.IsNullOrWhiteSpace(whereCondition) ? "" : " AND ";
                create += string.IsNullOrWhiteSpace(create) ? "" : " AND ";
                create += string.Format("V.{0}=T.{0}", item);
                if (flexItemList.Contains(item))
                {
                    colSelect += string.Format(" ISNULL(T{0}.FENTRYID,0) AS {1},", index, item);
                    // Strips the two-character FF prefix to recover the flex id used in the FID
                    // filters.
                    var key = item.Substring(2, item.Length - 2);
                    // Keeps only entry ids that are present and positive; when none remain, that
                    // flex gets no entry restriction.
                    var flexs = flexItems.Where(p => Convert.ToString(p["FFLEXID"]).Equals(key) && !p["FFLEXENTRYID"].IsNullOrEmptyOrWhiteSpace() && Convert.ToInt32(p["FFLEXENTRYID"]) > 0).Select(p => p["FFLEXENTRYID"]).ToList();
                   
                    // With listed entries the column must be one of them; without them, any
                    // non-zero value of that flex is accepted.
                    whereCondition += flexs!=null && flexs.Count()>0 ? string.Format("{0} IN ({1})", item,string.Join(",",flexs)) : string.Format(" {0}<>0 ",item);

                    // The first used flex becomes the FROM table. Later ones are LEFT JOINed only
                    // on their own FID, so rows form the cross product of entries across flexes,
                    // and a joined flex with no rows yields 0 through ISNULL.
                    if (index == 0)
                    {
                        join.Append(string.Format(" FROM T_BAS_FLEXVALUESENTRY T{0}", index));
                        condition = string.Format(" WHERE T{0}.FID={1} ", index, key);
                        condition += flexs!=null && flexs.Count()>0 ? string.Format(" AND T{0}.FENTRYID IN ({1})", index,string.Join(",",flexs)): "";
                        index++;
                    }
                    else
                    {
                        join.AppendFormat(" LEFT JOIN T_BAS_FLEXVALUESENTRY T{0} ON T{0}.FID={1} {2}", index, key,(flexs!=null && flexs.Count()>0) ? string.Format(" AND T{0}.FENTRYID IN ({1})", index,string.Join(",",flexs)) : "");
                        index++;
                    }
                }
                else
                {
                    // A flex the stock does not use is fixed at 0 both in the generated rows and
                    // in the filter.
                    colSelect += string.Format(" 0 AS {0},", item);
                    whereCondition += string.Format(" {0}=0 ", item);
                }
            }
            // Every generated row starts with FSTOCKLOCID 0, which marks it as not yet matched to
            // a detail row.
            colSelect += "  0 AS FSTOCKLOCID ";
            // One temporary table name is requested; the finally block releases it even if a
            // statement fails.
            string tb = DBServiceHelper.CreateTemporaryTableName(ctx, 1).FirstOrDefault();
            try
            {
                List<string> sqlSelect = new List<string>();
                // SELECT DISTINCT ... INTO creates the temp table with one row per distinct
                // combination.
                sqlSelect.Add(string.Format(
@" SELECT DISTINCT {0} INTO
                                                {1} {2} {3} ;", colSelect, tb, join.ToString(), condition));

                // Matches each combination to a detail row, limited to rows passing
                // whereCondition, with equal values in every flex column, and stores that row's
                // FID as FSTOCKLOCID.
                sqlSelect.Add(string.Format(
@"MERGE INTO {0} T
                                        USING (SELECT t1.FID, {2} from T_BAS_FLEXVALUESDETAIL t1  {1}
                                        ) V ON ({3})
                                        WHEN MATCHED THEN UPDATE SET T.FSTOCKLOCID=V.FID;",
                                                                      tb, " WHERE " + whereCondition,
                                                                      string.Join(",t1.", flexValueList), create));
                // The list order matters: the table must be created before the MERGE can fill
                // FSTOCKLOCID.
                KSql.ExecuteBatch(ctx, sqlSelect, sqlSelect.Count);
                // Combinations still at 0 have no detail row yet and must be inserted.
                string sWhere = string.Format("SELECT {0}  FROM {1}  WHERE FSTOCKLOCID=0", string.Join(",", flexValueList), tb);
                var lostFlex = KSql.ExecuteDynamicObject(ctx, sWhere);
                if (lostFlex != null && lostFlex.Count() > 0)
                {
                    // The DataTable is named after the target table and has FID followed by the
                    // flex columns in flexValueList order, matching the value order of each row
                    // added below.
                    var dt = new DataTable();
                    dt.TableName = "T_BAS_FLEXVALUESDETAIL";
                    dt.Columns.Add("FID", typeof(long));
                    foreach (var item in flexValueList)
                    {
                        dt.Columns.Add(item, typeof(long));
                    }
                    dt.BeginLoadData();
                    var dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                    // One sequence id is reserved per missing combination, so fids[j] lines up
                    // with the j-th row of lostFlex.
                    var fids = dbService.GetSequenceInt64(ctx, "T_BAS_FLEXVALUESDETAIL",lostFlex.Count()).ToArray();
                    int j = 0;
                    foreach (var lost in lostFlex)
                    {
                        var fid = fids[j];
                        List<object> objList = new List<object>();
                        objList.Add(fid);
                        foreach (var item in flexValueList)
                        {
                            objList.Add(lost[item]);
                        }
                        dt.LoadDataRow(objList.ToArray(), true);
                        j++;
                    }
                    dt.EndLoadData();
                    // Inserts all new combinations at once; after this each generated combination
                    // has a detail row.
                    KSql.BulkCopy(ctx, dt);

                }

            }
            finally
            {
                DBServiceHelper.DeleteTemporaryTableName(ctx, new string[] { tb });
            }

            // 获取所有匹配的组合
            string select = string.Format("select t1.FID AS FSTOCKLOCID from T_BAS_FLEXVALUESDETAIL t1 WHERE " + whereCondition);
            // The select built just above uses the same whereCondition as the MERGE, so both
            // matched and newly inserted detail rows are returned.
            var locIds = KSql.ExecuteDynamicObject(ctx, select);
            
            return locIds.Select(p => p["FSTOCKLOCID"]);
        }
        /// <summary>
        /// Runs the same query as the first step of GetStockLocId but returns whole rows (FSTOCKID,
        /// FSTOCKLOCID) rather than only the location ids.
        /// </summary>
        private IEnumerable<object> GetStockLocIdByStockId(Context ctx, long stockId)
        {
            string sWard = string.Format(
@"SELECT T.FSTOCKID, T.FSTOCKLOCID FROM T_BD_FLEXVALUESCOM T
                                            LEFT JOIN T_BAS_FLEXVALUESDETAIL T1 ON T.FSTOCKLOCID = T1.FID
                                         WHERE T.FSTOCKID = @stockId;");
            SqlParam p = new SqlParam("@stockId", KDDbType.Int64, stockId);
            var wards = KSql.ExecuteDynamicObject(ctx, sWard, new SqlParam[] { p });
            return wards;
        }
        /// <summary>
        /// Returns the same flex number list GetStockLocId builds, as strings in audit-date order.
        /// </summary>
        private IEnumerable<object> GetAllFlexItem(Context ctx)
        {
            string sql = string.Format(
@"SELECT T.FID, T.FFLEXNUMBER FROM T_BAS_FLEXVALUES T
                                                WHERE T.FDOCUMENTSTATUS = 'C' AND T.FFORBIDSTATUS = 'A'  ORDER BY T.FAUDITDATE;");
            var flexValues = KSql.ExecuteDynamicObject(ctx, sql);
            var flexValueList = flexValues.Select(p => Convert.ToString(p["FFLEXNUMBER"])).ToList();
            return flexValueList;
        }
        /// <summary>
        /// Builds an in-memory BD_BarCodePrint bill with one entry row per location of each stock
        /// and returns the entry rows as extended data entities. Stock and location objects come
        /// from the business-data cache; the location type is taken from the FSTOCKLOCID field's
        /// complex property.
        /// </summary>
        private ExtendedDataEntity[] BarCodeCreatePrintByRule(Context context, long ruleId, Dictionary<long, List<object>> stockData)
        {
            var targetFormMetada = MetaDataServiceHelper.Load(context, "BD_BarCodePrint", true) as FormMetadata;
            var entryEntitype = targetFormMetada.BusinessInfo.GetEntryEntity("FEntityToBill");
            DynamicObjectType entryDynamicObjectType = entryEntitype.DynamicObjectType;

            DynamicObject printDataObj = new DynamicObject(targetFormMetada.BusinessInfo.GetDynamicObjectType());
            DynamicObjectCollection printEntrys = printDataObj["BD_BARCODEPRINTENTRYBILL"] as DynamicObjectCollection;
            // rowData is never added to the bill; it is a blank row whose writable property values
            // are copied into each new row as defaults.
            DynamicObject rowData = new DynamicObject(entryDynamicObjectType);

            // The rule is loaded by id so each row carries the rule object as well as its id.
            DynamicObject barCodeRule = BarCodeCommonServiceHelper.GetBarCodeRuleById(context, ruleId).FirstOrDefault();
            DynamicObjectType stockObjType = FormMetaDataCache.GetCachedFormMetaData(context, "BD_STOCK").BusinessInfo.GetDynamicObjectType();
            Field field = targetFormMetada.BusinessInfo.GetField("FSTOCKLOCID");
            DynamicObjectType sockLocType = (DynamicObjectType)((IComplexProperty)field.DynamicProperty).ComplexPropertyType;
            View.Session["ProcessRateValue"] = 25;  // 读取msg进度进度，最大为100
            int j = 1;
            foreach (var item in stockData)
            {
                var stock = BusinessDataServiceHelper.LoadFromCache(context, new object[] { item.Key }, stockObjType).FirstOrDefault();
                var locations = BusinessDataServiceHelper.LoadFromCache(context, item.Value.ToArray(), sockLocType);
                // Progress rises by 5 per stock starting at 30; with the single stock passed by
                // BarItemClick it is 30, then 31 for each row.
                View.Session["ProcessRateValue"] = 25 + j * 5;  // 读取msg进度进度，最大为100

                foreach (var location in locations)
                {
                    DynamicObject row = new DynamicObject(rowData.DynamicObjectType);
                    foreach (DynamicProperty prop in rowData.DynamicObjectType.Properties)
                    {
                        if (!prop.IsReadOnly)
                        {
                            row[prop] = rowData[prop];
                        }
                    }
                    // Reference fields are set twice, once as the _Id value and once as the loaded
                    // object.
                    row["StockId_Id"] = Convert.ToString(stock["Id"]);
                    row["StockId"] = stock;

                    row["FSTOCKLOCID_Id"] = Convert.ToString(location["Id"]);
                    row["FSTOCKLOCID"] = location;

                    row["BARCODERULE"] = barCodeRule;
                    row["BARCODERULE_Id"] = ruleId;

                    // Each location gets exactly one barcode: create count, minimum pack count and
                    // quantity are all 1.
                    row["CreateNumber"] = 1;
                    row["MinPackCount"] = 1;
                    row["Qty"] = 1;

                    View.Session["ProcessRateValue"] = 25 + j * 5 + 1;  // 读取msg进度进度，最大为100

                    printEntrys.Add(row);


                }
                j++;
            }

            var extEntitySet = new ExtendedDataEntitySet();
            // Parsing the bill against the form's business info lets the rows be fetched by the
            // entry entity key FEntityToBill.
            extEntitySet.Parse(new DynamicObject[] { printDataObj }, targetFormMetada.BusinessInfo);
            var dataEntities = extEntitySet.FindByEntityKey("FEntityToBill");
            return dataEntities;
        }

    }

}

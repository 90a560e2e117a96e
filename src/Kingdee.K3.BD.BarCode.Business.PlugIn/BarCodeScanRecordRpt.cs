/*
 * Builds the barcode scan record report for a set of bill numbers passed in through the form's
 * open parameter. BuilderReportSqlAndTempTable drives the work. It reads the filter and open
 * parameter, creates a session temp table and queues insert statements for live and archived scan
 * records, a cleanup delete and a final SELECT INTO the report table. It then runs the queue in
 * one batch and drops the temp table. The shared fields tmpRptName and sqlArray link these steps,
 * so the temp table must exist before any statement is built, and the batch must run last. When
 * each page is read, auxiliary property IDs become readable "label:value" text, with the loaded
 * objects cached per ID.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [Description("条码扫描记录报表服务端插件")]
    public class BarCodeScanRecordRpt : SysReportBaseService
    {
        protected bool _isShowForbidMaterial;
        /// <summary>
        /// Actual name of the session temp table returned by CreateRptTable; every SQL builder
        /// formats it into its statement, so it must be set before them.
        /// </summary>
        private string tmpRptName = "";
        private List<string> tbNameList = new List<string>();
        /// <summary>
        /// Statements queued by the Get*Sql builders in call order; SetRptData runs them as one
        /// batch and then empties the list.
        /// </summary>
        private List<string> sqlArray = new List<string>();
        private string _supperFilter;
        /// <summary>
        /// Raw bill number list taken from the open parameter's FBillNumber entry;
        /// BuildBillNumberInList turns it into SQL string literals.
        /// </summary>
        private object filterFNumberObj;
        /// <summary>
        /// Optional source form ID from the open parameter; when present it adds an FBILLFORMID
        /// condition to both inserts.
        /// </summary>
        private object filterSourceFormIdObj;
        protected FilterParameter filterParameter;
        /// <summary>
        /// Cache of loaded auxiliary property objects keyed by their ID, so each ID is loaded from
        /// the database at most once per report instance.
        /// </summary>
        private Dictionary<long, DynamicObject> auxPropDatas = new Dictionary<long, DynamicObject>();
        /// <summary>
        /// Map from flex field key to display label, loaded on first use by GetAuxPropExtValues
        /// through its ref parameter.
        /// </summary>
        private Dictionary<string, string> auxPropValues;
        private IViewService iserver;
        private FormMetadata flexMetadata;


        public override void Initialize()
        {
            base.Initialize();
            this.ReportProperty.ReportType = ReportType.REPORT_NORMAL;
            this.ReportProperty.IsUIDesignerColumns = true;
            // Registers the ID-to-text column swaps before any data is built.
            this.SetDspInsteadColumns();
        }

        public override ReportHeader GetReportHeaders(IRptParams filter)
        {
            ReportHeader header = new ReportHeader();
            // Column keys here must match the column names that GetRptDataSql copies into the
            // report table, apart from the swapped ID columns.
            header.AddChild("FBarCode", new LocaleValue(ResManager.LoadKDString("产品条码", "d7ddbdee6361443b", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header.AddChild("FMaterialId", new LocaleValue(ResManager.LoadKDString("物料编码", "c08fbf9387d94def", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header.AddChild("FMaterialName", new LocaleValue(ResManager.LoadKDString("物料名称", "c714a656d9404a36", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header.AddChild("FMaterialModel", new LocaleValue(ResManager.LoadKDString("规格型号", "0b62ce27bcc14e88", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header.AddChild("FAuxpropId", new LocaleValue(ResManager.LoadKDString("辅助属性", "1da9425ca5bc4307", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header.AddChild("FLot_Text", new LocaleValue(ResManager.LoadKDString("批号", "40a970e0a6ce43ff", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header.AddChild("FProductionDate", new LocaleValue(ResManager.LoadKDString("生产日期", "e3d14e0572d94898", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header.AddChild("FExpirationDate", new LocaleValue(ResManager.LoadKDString("有效期至", "d4c73d49f9f841f3", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header.AddChild("FUnitId", new LocaleValue(ResManager.LoadKDString("计量单位", "d273a79f3adf42bf", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header.AddChild("FQty", new LocaleValue(ResManager.LoadKDString("数量", "ca4834689d74476e", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            return header;
        }

        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            return BuildRptTitle(filter);
        }

        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            // Reads the filter first because it is stored in fields that later steps may use.
            SetFilter(filter);
            using (var sessionScope = new SessionScope())
            {
                // The bill numbers and source form ID come only from the OpenParameter custom
                // parameter, which is expected to be a string-keyed dictionary.
                if (filter.CustomParams.TryGetValue("OpenParameter", out object transResult) && transResult != null)
                {
                    Dictionary<string, object> transResultDic = transResult as Dictionary<string, object>;
                    transResultDic.TryGetValue("FBillNumber", out filterFNumberObj);
                    transResultDic.TryGetValue("SourceFormId", out filterSourceFormIdObj);
                }
                // The order matters. The temp table must exist before statements that name it are
                // built. The index runs at once, while the inserts, delete and final copy are only
                // queued until SetRptData runs them together.
                CreateRptTable();
                GetInsertDataSql(false);
                GetInsertDataSql(true);
                CreateStockBillTableIndex();//创建索引
                GetDeleteDataSql();
                GetRptDataSql(tableName);
                SetRptData();
                // The report data has already been copied into tableName by the batch, so the temp
                // table can be dropped at this point.
                DropSessionTemp(tmpRptName);
            }
        }

        protected override DataTable GetReportData(IRptParams filter)
        {
            DataTable retData = base.GetReportData(filter);
            return retData;
        }

        protected override DataTable GetReportData(string tablename, IRptParams filter)
        {
            DataTable retData = base.GetReportData(tablename, filter);
            // Post-processes only the rows of the current page, so auxiliary property text is
            // resolved for visible rows and not for the whole result.
            return GetThisRptPageData(retData);
        }

        public override int GetRowsCount(IRptParams filter)
        {
            int rowsCnt = base.GetRowsCount(filter);
            return rowsCnt;
        }

        protected override string BuilderFromWhereSQL(IRptParams filter)
        {
            string retFromWhere = base.BuilderFromWhereSQL(filter);
            return retFromWhere;
        }

        protected override string BuilderSelectFieldSQL(IRptParams filter)
        {
            string retSelectField = base.BuilderSelectFieldSQL(filter);
            return retSelectField;
        }

        public override void CloseReport()
        {
            base.CloseReport();
        }

        /// <summary>
        /// 特殊报表定义替换指定字段
        /// </summary>
        protected void SetDspInsteadColumns()
        {

            // Keys are upper-case column names. The grid shows material number in place of the
            // material ID, and the resolved auxiliary property text in place of its ID.
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns = new Dictionary<string, string>();
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FMATERIALID", "FMATERIALNUMBER");
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FAUXPROPID", "FAUXPROP");
        }

        /// <summary>
        /// 构建报表表头标题
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        protected ReportTitles BuildRptTitle(IRptParams filter)
        {
            // Returns an empty title collection, so the report shows no extra header titles.
            ReportTitles reportTitle = new ReportTitles();

            return reportTitle;
        }

        /// <summary>
        /// 获取过滤条件
        /// </summary>
        /// <param name="filter"></param>
        protected void SetFilter(IRptParams filter)
        {
            filterParameter = filter.FilterParameter;
            // Keeps the trimmed filter string with every "$$" marker removed.
            _supperFilter = filterParameter.FilterString.Trim().Replace("$$", "");
        }

        /// <summary>
        /// 构建报表数据过滤条件
        /// </summary>
        /// <returns></returns>
        protected string GetFilter()
        {
            StringBuilder builder = new StringBuilder();
            return builder.ToString();
        }

        private void CreateStockBillTableIndex()
        {
            // The KSQL_INDEXES check makes this idempotent. If the fixed index name already
            // exists, no second index is created. The statement runs immediately rather than
            // joining the queued batch.
            string sqlStock = string.Format(
                        @" IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{0}') CREATE INDEX {0} ON {1} (FMATERIALID)",
                        "IDX_TM_ProductBarCodeTrackRptTableMat", tmpRptName);
            DBUtils.Execute(this.Context, sqlStock);
        }

        private void CreateRptTable()
        {

            // Column layout of the working table. FAUXPROP is left blank by the inserts and filled
            // in per page later. FGUID identifies each row for the cleanup delete.
            string sqlPlan = @" (FGUID VARCHAR(36) NOT NULL DEFAULT ( NEWID() ) ,   --行唯一标识
                            FBARCODE NVARCHAR(2000) ,            --产品条码
                            FMATERIALID INT  NOT NULL DEFAULT(0),--物料ID
                            FMaterialNumber NVARCHAR(80) ,	--物料编码
                            FMaterialName NVARCHAR(255) ,		--物料名称
                            FMaterialModel NVARCHAR(510) ,    --规格型号
                            FAUXPROPID INT NOT NULL DEFAULT(0), --辅助属性ID
                            FAUXPROP NVARCHAR(255) , 
                            FLOT INT  NOT NULL DEFAULT(0),      --批号ID
                            FLOT_TEXT NVARCHAR(255) ,       --批号文本
                            FPRODUCTIONDATE DATETIME ,   --生产日期
                            FEXPIRATIONDATE DATETIME ,	 --有效期至
                            FUNITID  NVARCHAR(255),       --计量单位ID
                            FQTY DECIMAL(23,10) NOT NULL DEFAULT(0),  --数量
                            FBIZDATE DATETIME,--业务日期
                            FBILLFORMID VARCHAR(36),--单据对象ID
                            FBILLNUM NVARCHAR(255) ,--单据编号
                            FBILLNUMBER NVARCHAR(50), --单据编ID
                            FBoxBarCode NVARCHAR(255), --箱号条码
                            FSCANUSERID NVARCHAR(50) NOT NULL DEFAULT '',--扫描人
                            FSCANDATETIME DATETIME NULL,--扫描时间
                            FCREATEORGID INT  NOT NULL DEFAULT(0)--创建组织
                            ) ";
            tmpRptName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_BarCodeTrackRptTB", sqlPlan);
        }

        /// <summary>
        /// Queues one INSERT ... SELECT for a scan record source: the archived table when isArchive
        /// is true and the live scan header table otherwise. Both calls land in the same temp
        /// table.
        /// </summary>
        private void GetInsertDataSql(bool isArchive)
        {
            // Null-replacement function and GUID expression are chosen per database: ISNULL and
            // NEWID() on SQL Server, NVL and LOWER(SYS_GUID()) otherwise.
            string stringFunName = this.Context.DatabaseType == DatabaseType.MS_SQL_Server ? "ISNULL" : "NVL";

            string functionFGUID = this.Context.DatabaseType == DatabaseType.MS_SQL_Server ?
                                    "NEWID() FGUID" : "LOWER(SYS_GUID()) FGUID";

            string insertORG = string.Format(@"FGUID ,
                                            FBARCODE  ,
                                            FMATERIALID ,
                                            FMaterialNumber ,
                                            FMaterialName ,
                                            FMaterialModel ,
                                            FAUXPROPID ,
                                            FAUXPROP ,
                                            FLOT,
                                            FLOT_TEXT ,
                                            FPRODUCTIONDATE ,
                                            FEXPIRATIONDATE ,
                                            FUNITID ,
                                            FQTY,
                                            FBIZDATE,
                                            FBILLNUM,
                                            FBILLNUMBER,
                                            FBoxBarCode,
                                            FSCANUSERID,
                                            FSCANDATETIME,
                                            FCREATEORGID
                        ");

            StringBuilder sqlStr = new StringBuilder();
            // Placeholders: {0} temp table, {1} column list, {2} GUID expression, {3} null
            // function, {4} quoted bill numbers, {5} scan record source, {6} user locale. Barcode
            // details come from the live and archived barcode master tables combined with UNION
            // ALL. The scanner's user name falls back to a single space when no user matches.
            // Because the WHERE clause tests TML.FLOCALEID, rows with no material name in the
            // user's locale are excluded even though the join is LEFT.
            sqlStr.AppendFormat(@"/*dialect*/ 
                                  INSERT /*+ APPEND */ INTO {0} ({1})
                                   SELECT {2}, T1.FBARCODE, {3}(T.FMATERIALID,0),TM.FNUMBER AS FMATERIALNUMBER, 
                                 TML.FNAME AS FMATERIALNAME,TML.FSPECIFICATION AS FMATERIALMODEL , {3}(T.FAUXPROPID,0)  AS FAUXPROPID,'',{3}(T.FLOT,0)  AS FLOT,
		                        T.FLOT_TEXT , T.FPRODUCTIONDATE,T.FEXPIRATIONDATE,  TU.FNAME AS FUNITID, {3}(T1.FBARCODEQTY,0) AS FQTY,T1.FBIZDATE,T1.FBILLNUM,
                                T1.FBILLNUMBER,T1.FPACKAGEBARCODE ,{3}(T2.FNAME,' '),T1.FSCANDATETIME,T1.FCREATEORGID FROM {5} T1
		                        LEFT JOIN 
                                (select FBARCODE,FMATERIALID,FUNITID,FAUXPROPID,FLOT,FLOT_TEXT,FPRODUCTIONDATE,FEXPIRATIONDATE,FQTY from T_BD_BARCODEMAIN 
                                union all 
                                select FBARCODE,FMATERIALID,FUNITID,FAUXPROPID,FLOT,FLOT_TEXT,FPRODUCTIONDATE,FEXPIRATIONDATE,FQTY from T_BD_ARCHIVEMAINFILE)
                                T ON T.FBARCODE = T1.FBARCODE
                                LEFT join T_SEC_user T2 ON T1.FSCANUSERID=T2.FUSERID
		                        LEFT JOIN T_BD_MATERIAL TM ON T.FMATERIALID=TM.FMATERIALID
                                LEFT JOIN T_BD_MATERIAL_L TML ON T.FMATERIALID=TML.FMATERIALID
								LEFT JOIN T_BD_UNIT_L TU on TU.FUNITID=t.FUNITID AND TU.FLOCALEID={6}
								LEFT JOIN ( SELECT MAX(t.FID) AS FPKGID ,t.FENTRYBARCODE FROM 
                                (select FID,FENTRYBARCODE from T_UN_ARCHIVEPACKAGINGENTRY
                                union all
                                select FID,FENTRYBARCODE from t_UN_PackagingEntry)
                                t  GROUP BY T.FENTRYBARCODE) TPE ON  TPE.FENTRYBARCODE=T1.FBARCODE
								LEFT JOIN (select FID,FPACKAGING from T_UN_ARCHIVEPACKAGING
                                union all
                                select FID,FPACKAGING from t_UN_Packaging) tp on TP.FID=TPE.FPKGID
	                         WHERE T1.FBILLNUMBER in ({4}) AND TML.FLOCALEID={6} 
                                   ",
                                   tmpRptName, insertORG, functionFGUID, stringFunName, BuildBillNumberInList(filterFNumberObj), isArchive ? "T_UN_ARCHIVESCANRECORDSET" : "t_UN_SCANRSHead", this.Context.UserLocale.LCID);
            // Single quotes in the form ID are doubled so the value stays one SQL string literal.
            if (filterSourceFormIdObj != null)
            {
                sqlStr.AppendFormat(@"AND T1.FBILLFORMID='{0}'", Convert.ToString(filterSourceFormIdObj).Replace("'", "''"));
            }
            sqlStr.Append(" ORDER BY T1.FBIZDATE DESC;");
            sqlArray.Add(sqlStr.ToString());
            sqlStr.Clear();
        }

        private void GetRptDataSql(string tableName)
        {
            StringBuilder rptSql = new StringBuilder();
            // Copies the temp table into the report table with SELECT INTO. FIDENTITYID is
            // numbered by barcode, then material number.
            rptSql.AppendFormat(@"
                                 SELECT ROW_NUMBER() OVER(ORDER BY FBARCODE ASC,FMATERIALNUMBER ASC) FIDENTITYID,
		                                FBARCODE  ,
                                            FMATERIALID ,
                                            FMATERIALNUMBER ,
                                            FMATERIALNAME ,
                                            FMATERIALMODEL ,
                                            FAUXPROPID ,
                                            FAUXPROP ,
                                            FLOT,
                                            FLOT_TEXT ,
                                            FPRODUCTIONDATE ,
                                            FEXPIRATIONDATE ,
                                            FUNITID ,
                                            FQTY,
                                            FBIZDATE,
                                            FBILLNUM,
                                            FBILLNUMBER,
                                            FBoxBarCode,
                                            FSCANUSERID,
                                            FSCANDATETIME,
                                            FCREATEORGID
                                  INTO {0} FROM {1} ", tableName, tmpRptName).AppendLine();

            sqlArray.Add(rptSql.ToString());
            rptSql.Clear();
        }

        private void GetDeleteDataSql()
        {
            StringBuilder delSql = new StringBuilder();
            // The same quoted bill number list used by the inserts.
            string sqlFilter = $"  FBILLNUMBER in ({BuildBillNumberInList(filterFNumberObj)})";
            // Deletes each row whose own FGUID row has a bill number outside the requested list,
            // leaving only rows for the requested bills before the final copy.
            delSql.AppendFormat(@"/*dialect*/
                    DELETE FROM {0} WHERE NOT EXISTS (SELECT 1 FROM {0} b WHERE {0}.FGUID = b.FGUID AND {1} ) ",
                   tmpRptName, sqlFilter).AppendLine();

            sqlArray.Add(delSql.ToString());
            delSql.Clear();
        }

        /// <summary>
        /// 将单据编号列表（逗号分隔，可带单引号）转换为 IN 子句的字符串常量列表
        /// </summary>
        private static string BuildBillNumberInList(object value)
        {
            string text = Convert.ToString(value) ?? "";
            List<string> items = new List<string>();
            StringBuilder item = new StringBuilder();
            bool inQuote = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'')
                {
                    if (inQuote && i + 1 < text.Length && text[i + 1] == '\'')
                    {
                        item.Append(c);
                        i++;
                    }
                    else
                    {
                        // A quote that is not part of a doubled pair opens or closes a quoted
                        // section, and is itself dropped.
                        inQuote = !inQuote;
                    }
                }
                else if (c == ',' && !inQuote)
                {
                    items.Add(item.ToString().Trim());
                    item.Clear();
                }
                else
                {
                    item.Append(c);
                }
            }
            // Adds the last item, which has no trailing comma.
            items.Add(item.ToString().Trim());
            // Each item's quotes are doubled again, so the output is valid SQL string literals.
            return string.Join(",", items.Select(s => "'" + s.Replace("'", "''") + "'"));
        }

        private void SetRptData()
        {
            // Executes every queued statement in the order it was added: the inserts, the delete,
            // then the copy into the report table.
            DBUtils.ExecuteBatch(this.Context, sqlArray, sqlArray.Count);
            sqlArray.Clear();
        }

        protected void DropSessionTemp(string tableName)
        {
            if (!String.IsNullOrWhiteSpace(tableName))
            {
                DBUtils.DropSessionTemplateTable(this.Context, tableName);
                tableName = "";
            }
        }

        private DataTable GetThisRptPageData(DataTable dtPageData)
        {
            for (int i = 0; i < dtPageData.Rows.Count; i++)
            {
                // Only rows with a material and a positive auxiliary property ID are resolved;
                // other rows keep the empty FAUXPROP written by the inserts.
                if (dtPageData.Rows[i]["FAUXPROPID"] != DBNull.Value && dtPageData.Rows[i]["FMATERIALID"] != DBNull.Value
                        && Convert.ToInt64(dtPageData.Rows[i]["FAUXPROPID"]) > 0)
                {
                    // Joins the label:value pairs with semicolons, e.g. "Color:Red;Size:L". The
                    // caches are passed by ref so loaded values persist in the fields between rows
                    // and pages.
                    dtPageData.Rows[i]["FAUXPROP"] = string.Join(";", GetAuxPropExtValues(this.Context, flexMetadata, iserver, ref auxPropValues, ref auxPropDatas,
                            Convert.ToInt64(dtPageData.Rows[i]["FAUXPROPID"])));
                }

            }
            return dtPageData;
        }

        public List<string> GetAuxPropExtValues(Context ctx, FormMetadata flexMetadata, IViewService iserver, ref Dictionary<string, string> auxPropValues, ref Dictionary<long, DynamicObject> auxPropDatas, long axupropID)
        {
            // The flex field label map is loaded once and then reused through the ref parameter.
            if (auxPropValues == null)
            {
                auxPropValues = Kingdee.K3.BD.BarCode.ServiceHelper.BarCodeCommonServiceHelper.GetFlexValues(ctx, 1);
            }
            // Loads the BD_FLEXSITEMDETAILV form metadata and the view service when the passed
            // metadata is null.
            if (flexMetadata == null)
            {
                IMetaDataService metaService = ServiceFactory.GetService<IMetaDataService>(ctx);
                flexMetadata = (FormMetadata)metaService.Load(ctx, "BD_FLEXSITEMDETAILV", true);
                iserver = ServiceFactory.GetService<IViewService>(ctx);
            }
            List<string> result = new List<string>();
            // With a non-positive ID or no known flex fields, the result is a single empty string,
            // which joins to "".
            if (axupropID > 0 && auxPropValues.Count > 0)
            {
                DynamicObject auxpropObj = null;
                auxPropDatas.TryGetValue(axupropID, out auxpropObj);
                // Cache miss: load the auxiliary property object by ID and store it for later rows
                // with the same ID.
                if (auxpropObj == null)
                {
                    auxpropObj = iserver.LoadSingle(ctx, axupropID, flexMetadata.BusinessInfo.GetDynamicObjectType());
                    //缓存起来
                    auxPropDatas[axupropID] = auxpropObj;
                }
                foreach (string field in auxPropValues.Keys)
                {
                    // Drops the first character of the map key to get the property name looked up
                    // on the loaded object.
                    string tabField = field.Substring(1, field.Length - 1);
                    if (auxpropObj.DynamicObjectType.Properties.ContainsKey(tabField) && auxpropObj[tabField] != null)
                    {
                        // A referenced object shows its Name if it has one, otherwise FDataValue,
                        // otherwise DataValue.
                        if (auxpropObj[tabField] is DynamicObject)
                        {
                            if (((DynamicObject)auxpropObj[tabField]).DynamicObjectType.Properties.ContainsKey("Name"))
                            {
                                result.Add(auxPropValues[field] + ":" + Convert.ToString(((DynamicObject)auxpropObj[tabField])["Name"]));
                            }
                            else if (((DynamicObject)auxpropObj[tabField]).DynamicObjectType.Properties.ContainsKey("FDataValue"))
                            {
                                result.Add(auxPropValues[field] + ":" + ((DynamicObject)auxpropObj[tabField])["FDataValue"]);
                            }
                            else
                            {
                                result.Add(auxPropValues[field] + ":" + Convert.ToString(((DynamicObject)auxpropObj[tabField])["DataValue"]));
                            }

                        }
                        else if (auxpropObj[tabField] is bool)
                        {
                            // Boolean values are shown as localized yes or no text.
                            result.Add(auxPropValues[field] + ":" + (Convert.ToBoolean(auxpropObj[tabField]) ? ResManager.LoadKDString("是", "004102030005356", SubSystemType.BASE) : ResManager.LoadKDString("否", "004102030005359", SubSystemType.BASE)));
                        }
                        else
                        {
                            // Plain values are added only when their text is not blank, so empty
                            // flex fields produce no entry.
                            if (!string.IsNullOrWhiteSpace(Convert.ToString(auxpropObj[tabField])))
                            {
                                result.Add(auxPropValues[field] + ":" + Convert.ToString(auxpropObj[tabField]));
                            }

                        }
                    }
                }

            }
            else
            {
                result.Add("");
            }
            return result;
        }

    }
}

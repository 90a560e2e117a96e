/*
 * Copies barcode scan records from the live and the archive scan tables into a session temp table,
 * adding material, unit, lot and source-bill details. It then removes rows that fail the filter
 * and copies the rest into the table the report framework pages from. BuilderReportSqlAndTempTable
 * drives this: SetFilter fills the filter fields, CreateRptTable names the temp table, the
 * Get...Sql methods queue statements in sqlArray, and SetRptData runs them in order before the
 * temp table is dropped. When each page is read, GetThisRptPageData fills in the
 * auxiliary-property text and caches loaded records across pages.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.ServiceHelper;
using Kingdee.K3.FIN.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Linq;
namespace Kingdee.K3.BD.BarCode.Business.PlugIn {
    /// <summary>
    /// 条码流转报表
    /// </summary>
    public class RawMatBarCodeTrackRpt : SysReportBaseService {
        /// <summary>
        /// Filter values captured by SetFilter. Single quotes are doubled in the barcode and start
        /// date because both are later placed inside quoted SQL literals. The end date is kept as
        /// date text and moved forward by one day when present.
        /// </summary>
        protected string _startDate = "";
        protected string _endDate = "";
        /// <summary>
        /// Used inside LIKE '%...%' both at insert time and in the delete condition, so an empty
        /// barcode gives the pattern '%%', which matches every non-null barcode.
        /// </summary>
        protected string _barCodes = "";
        #region
        /// <summary>
        /// Picking bill number typed in the filter form. It is matched with LIKE against the scan's
        /// FBILLNUM during insertion and against FPrdPickMtrlBillNo during deletion. It is ignored
        /// whenever _parentFileterStr holds a list.
        /// </summary>
        protected string _prdPickMtrlBillNo = "";
        /// <summary>
        /// Name returned by CreateRptTable. Every queued statement and the index creation embed it,
        /// so CreateRptTable must run before any of them is built.
        /// </summary>
        private string tmpRptName = "";
        private List<string> tbNameList = new List<string>();
        /// <summary>
        /// Statements queued by the Get...Sql methods. SetRptData runs them as one batch, in the
        /// order added, and then empties the list.
        /// </summary>
        private List<string> sqlArray = new List<string>();
        /// <summary>
        /// Loaded auxiliary-property records keyed by their ID. GetAuxPropExtValues fills this by
        /// reference, so each ID is read from the database once for as long as this report object
        /// lives.
        /// </summary>
        private Dictionary<long, DynamicObject> auxPropDatas = new Dictionary<long, DynamicObject>();
        /// <summary>
        /// Bill-number list taken from the opening parameters when another form opens the report.
        /// It is spliced verbatim into IN (...) clauses, so it must already be a comma-separated
        /// list of SQL values. When it is non-empty, it replaces the typed bill number filter.
        /// </summary>
        private string _parentFileterStr = "";
        #endregion
        protected bool _isShowForbidMaterial;
        private string _supperFilter;
        protected FilterParameter filterParameter;
        /// <summary>
        /// 辅助属性
        /// </summary>
        private Dictionary<string, string> auxPropValues;
        /// <summary>
        /// Handed to GetAuxPropExtValues, which loads the flexible-item metadata and the view
        /// service itself when the metadata argument is null.
        /// </summary>
        private IViewService iserver;
        private FormMetadata flexMetadata;

        /// <summary>
        /// Sets the report to the normal type with designer-defined columns, and registers the
        /// ID-to-text display substitutions before any data is produced.
        /// </summary>
        public override void Initialize() {
            base.Initialize();
           this.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
            this.ReportProperty.IsUIDesignerColumns = true;
            SetDspInsteadColumns();
        }

        /// <summary>
        /// 报表表头
        /// </summary>
        /// <returns></returns>
        public override ReportHeader GetReportHeaders(IRptParams filter) {
            // Ten captions, each loaded in the user's locale. Each key names a column that
            // GetRptDataSql copies into the report table.
            ReportHeader header1 = new ReportHeader();
            header1.AddChild("FBarCode", new LocaleValue(ResManager.LoadKDString("条码", "00fd8b0c32f14a25", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header1.AddChild("FMaterialId", new LocaleValue(ResManager.LoadKDString("物料编码", "c08fbf9387d94def", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header1.AddChild("FMaterialName", new LocaleValue(ResManager.LoadKDString("物料名称", "c714a656d9404a36", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header1.AddChild("FMaterialModel", new LocaleValue(ResManager.LoadKDString("规格型号", "0b62ce27bcc14e88", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header1.AddChild("FAuxpropId", new LocaleValue(ResManager.LoadKDString("辅助属性", "1da9425ca5bc4307", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header1.AddChild("FLot_Text", new LocaleValue(ResManager.LoadKDString("批号", "40a970e0a6ce43ff", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header1.AddChild("FProductionDate", new LocaleValue(ResManager.LoadKDString("生产日期", "e3d14e0572d94898", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header1.AddChild("FExpirationDate", new LocaleValue(ResManager.LoadKDString("有效期至", "d4c73d49f9f841f3", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header1.AddChild("FUnitId", new LocaleValue(ResManager.LoadKDString("计量单位", "d273a79f3adf42bf", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            header1.AddChild("FQty", new LocaleValue(ResManager.LoadKDString("数量", "ca4834689d74476e", "APP_ISVPAAC2016062210550"), this.Context.UserLocale.LCID));
            return header1;
        }

        /// <summary>
        /// 报表标题
        /// </summary>
        /// <returns></returns>
        public override ReportTitles GetReportTitles(IRptParams filter) {
            // BuildRptTitle returns an empty set, so the report shows no title lines.
            return BuildRptTitle(filter);
        }

 /// <summary>
 /// The framework passes the name of the table to fill. The steps must keep this order: every
 /// queued statement needs the temp table created first, and each statement works on the rows left
 /// by the ones before it.
 /// </summary>
 public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            SetFilter(filter);
            using (var sessionScope = new Kingdee.BOS.App.Data.SessionScope())
            {
                object openparam;
                // When the report is opened from another form, the opening parameters may carry a
                // regular filter whose Filter string becomes the bill-number list.
                if (filter.CustomParams.TryGetValue("OpenParameter", out openparam) && openparam != null)
                {
                    Dictionary<string, object> openParameter = openparam as Dictionary<string, object>;
                    object filterParameter;
                    // Only a value implementing IRegularFilterParameter is used; any other value
                    // leaves _parentFileterStr unchanged.
                    if (openParameter.TryGetValue("sysreportfilterparameter", out filterParameter) && filterParameter is IRegularFilterParameter)
                    {
                        IRegularFilterParameter filterForm = filterParameter as IRegularFilterParameter;
                        _parentFileterStr = filterForm.Filter;
                    }
                }
                var tmpBasedataTempTable = filter.BaseDataTempTable;
                //获取报表数据集
                CreateRptTable();          
                // Queues the insert from the live scan table, then the one from the archive table.
                // Both write into the same temp table, so barcodes scanned in either place are
                // reported.
                GetInsertDataSql();
                GetInsertDataSql(true);
                #region 优化
                // Runs at once rather than being queued, so the FMATERIALID index exists on the
                // still-empty temp table before the batch inserts any rows.
                CreateStockBillTableIndex();
                #endregion
                // Queued after both inserts: it deletes rows that fail GetFilter, then
                // GetRptDataSql copies the survivors into tableName.
                GetDeleteDataSql();
                GetRptDataSql(tableName);
                // Executes the queued inserts, delete and copy as one batch. Until this point the
                // only statement run against the temp table is the index creation.
                SetRptData();
                // The temp table is dropped only after its rows have been copied into tableName,
                // which is what later page reads use.
                DropSessionTemp(tmpRptName);
            }
        }
        /// <summary>
        /// This overload returns the base data unchanged. Auxiliary-property text is filled only by
        /// the overload that takes a table name.
        /// </summary>
        protected override System.Data.DataTable GetReportData(IRptParams filter) {
            System.Data.DataTable dtPageData = base.GetReportData(filter);
            return dtPageData;
        }
        /// <summary>
        /// Each page from the base class still has the empty FAUXPROP written by the insert; it is
        /// filled row by row here before display.
        /// </summary>
        protected override System.Data.DataTable GetReportData(string tablename, IRptParams filter) {
            System.Data.DataTable dtPageData = base.GetReportData(tablename, filter);
            return GetThisRptPageData(dtPageData);
        }
        public override int GetRowsCount(IRptParams filter) {
            int i = base.GetRowsCount(filter);
            return i;
        }

        protected override string BuilderFromWhereSQL(IRptParams filter) {
            return base.BuilderFromWhereSQL(filter);
        }
        protected override string BuilderSelectFieldSQL(IRptParams filter) {
            return base.BuilderSelectFieldSQL(filter);
        }
        public override void CloseReport() {
            base.CloseReport();
        }

        /// <summary>
        /// The material ID column displays the material number, and the auxiliary-property ID
        /// column displays the FAUXPROP text filled per page.
        /// </summary>
        protected void SetDspInsteadColumns() {
            // 设置需要替换的列
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns = new Dictionary<string, string>();
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FMATERIALID", "FMATERIALNUMBER");
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FAUXPROPID", "FAUXPROP");
        }
        #region    
        /// <summary>
        /// 构建报表标题
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
      protected ReportTitles BuildRptTitle(IRptParams filter) {
            ReportTitles titles = new ReportTitles();
            return titles;
        }
        /// <summary>
        /// Reads the Barcode, DateStart, DateEnd and PrdPickMtrlBillNo custom fields into string
        /// fields. It must run before any SQL is built, because GetFilter and GetInsertDataSql read
        /// only these fields.
        /// </summary>
        protected void SetFilter(IRptParams filter) {
            // 获取通用条件过滤
            filterParameter = filter.FilterParameter;
            // The general filter string is kept trimmed, with every "$$" removed.
            this._supperFilter = this.filterParameter.FilterString.Trim().Replace("$$", "");
            this._barCodes = Convert.ToString(filterParameter.CustomFilter["Barcode"]).Replace("'", "''");
            this._startDate = Convert.ToString(filterParameter.CustomFilter["DateStart"]).Replace("'", "''");
            // An empty end date is stored as it is and removes the upper bound from the date
            // filters. Otherwise one day is added, so records timed late on the chosen day still
            // fall before the bound.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterParameter.CustomFilter["DateEnd"])) {
                this._endDate = Convert.ToString(filterParameter.CustomFilter["DateEnd"]);
            }
            else {
                // 截取 日期
                this._endDate = Convert.ToString(Convert.ToDateTime(filterParameter.CustomFilter["DateEnd"]).AddDays(1));
            }
            #region

            // Doubled quotes here as well, because the value is placed inside a LIKE pattern.
            this._prdPickMtrlBillNo = Convert.ToString(filterParameter.CustomFilter["PrdPickMtrlBillNo"]).Replace("'", "''");
            #endregion
        }
        /// <summary>
        /// 获取语句条件
        /// </summary>
        /// <returns></returns>
       protected string GetFilter()
        {

            // Builds the WHERE condition that GetDeleteDataSql applies to temp-table columns. The
            // barcode part is always present, so with an empty barcode the condition starts with
            // FBARCODE LIKE '%%'.
            string BarCodestr = "";

            BarCodestr = string.Format(" FBARCODE LIKE '%{0}%'", _barCodes);
            #region
            // This condition targets FPrdPickMtrlBillNo, which the insert fills only for
            // PRD_PickMtrl rows. Whenever a bill filter is active, every inbound-stock row, whose
            // value is null, fails and is deleted.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_parentFileterStr))
            {
                BarCodestr += string.Format(" AND FPrdPickMtrlBillNo in ({0})", _parentFileterStr);
            }
            else if(!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_prdPickMtrlBillNo))
            {
                BarCodestr += string.Format(" AND FPrdPickMtrlBillNo LIKE '%{0}%'", _prdPickMtrlBillNo);
            }
            #endregion
            // There are three cases, chosen by which dates are set. Both dates give an inclusive
            // BETWEEN, only a start gives >=, only an end gives <=, and neither adds no date
            // condition. SQL Server converts the text with CONVERT(DATETIME, ...); other databases
            // use to_date with a fixed 24-hour format.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_startDate) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(_endDate))
            {
                string startTime = this.Context.DatabaseType == DatabaseType.MS_SQL_Server ?
                                        string.Format("CONVERT(DATETIME, '{0}')", _startDate)
                                        : "to_date('" + _startDate + "','YYYY-MM-DD HH24:MI:SS')";
                string endTime = this.Context.DatabaseType == DatabaseType.MS_SQL_Server ?
                                        string.Format("CONVERT(DATETIME, '{0}')", _endDate)
                                        : "to_date('" + _endDate + "','YYYY-MM-DD HH24:MI:SS')";
                BarCodestr += string.Format(" AND FBIZDATE BETWEEN {0} AND {1}", startTime, endTime);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_startDate) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(_endDate))
            {
                string startTime = this.Context.DatabaseType == DatabaseType.MS_SQL_Server ?
                                        string.Format("CONVERT(DATETIME, '{0}')", _startDate)
                                        : "to_date('" + _startDate + "','YYYY-MM-DD HH24:MI:SS')";
                BarCodestr += string.Format(" AND FBIZDATE >={0}", startTime);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_endDate) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(_startDate))
            {
                string endTime = this.Context.DatabaseType == DatabaseType.MS_SQL_Server ?
                                        string.Format("CONVERT(DATETIME, '{0}')", _endDate)
                                        : "to_date('" + _endDate + "','YYYY-MM-DD HH24:MI:SS')";
                BarCodestr += string.Format(" AND FBIZDATE <={0}", endTime);
            }
            return BarCodestr;
        }

        /// <summary>
        /// Creates the FMATERIALID index on the temp table unless KSQL_INDEXES already lists an
        /// index with that name.
        /// </summary>
        private void CreateStockBillTableIndex()
        {
            // 出入库单，写法是借鉴标准KSQL，不确定在各数据库上适用
            string sqlText = string.Format(
                " IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{0}') CREATE INDEX {0} ON {1} (FMATERIALID)",
                "IDX_RawBarCodeTrackRptTbMat", this.tmpRptName);
            DBUtils.Execute(this.Context, sqlText);
        }

        /// <summary>
        /// 创建报表临时表
        /// </summary>
        private void CreateRptTable() {
            // There are two column layouts. On SQL Server, FGUID defaults to NEWID(); the other
            // layout has no default, which is why GetInsertDataSql always supplies FGUID itself.
            DatabaseType dbType = this.Context.DatabaseType;
            string tableSchema = "";
            if (dbType == DatabaseType.MS_SQL_Server) {
                // 建表语句
                tableSchema =@" (FGUID VARCHAR(36) NOT NULL DEFAULT ( NEWID() ) ,   --行唯一标识
                            FBARCODE NVARCHAR(255) ,            --产品条码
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
                            FBILLNUMBER NVARCHAR(50) ,--单据编ID
                            FPrdPickMtrlBillNo NVARCHAR(255) ,--生产领料单
                            FPrdPickMtrlDate DATETIME,--领料出库日期
                            FStkInstockBillNo NVARCHAR(255) ,--采购入库单
                            FStkInstockId NVARCHAR(50) ,--采购入库单ID
                            FStkInStockDate DATETIME --采购入库日期
            ) ";
                // The name returned here is the one stored in tmpRptName and used by all later
                // statements.
                tmpRptName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_RawMatBarCodeTrackRptTB", tableSchema);
            }
            //oracle
            else {
                // 建表语句
                tableSchema = @" (FGUID VARCHAR(36) NOT NULL , 
                            FBARCODE NVARCHAR(255) ,
                            FMATERIALID INT  NOT NULL DEFAULT(0),
                            FMaterialNumber NVARCHAR(80) ,	
                            FMaterialName NVARCHAR(255) ,		
                            FMaterialModel NVARCHAR(510) ,   
                            FAUXPROPID INT NOT NULL DEFAULT(0), 
                            FAUXPROP NVARCHAR(255) , 
                            FLOT INT  NOT NULL DEFAULT(0),      
                            FLOT_TEXT NVARCHAR(255) ,      
                            FPRODUCTIONDATE DATETIME,  
                            FEXPIRATIONDATE DATETIME,	 
                            FUNITID  NVARCHAR(255), 
                            FQTY DECIMAL(23,10) NOT NULL DEFAULT(0),  
                            FBIZDATE DATETIME,
                            FBILLFORMID VARCHAR(36),
                            FBILLNUM NVARCHAR(255) ,
                            FBILLNUMBER NVARCHAR(50) ,
                            FPrdPickMtrlBillNo NVARCHAR(255) ,
                            FPrdPickMtrlDate DATETIME,
                            FStkInstockBillNo NVARCHAR(255) ,
                            FStkInstockId NVARCHAR(50) ,
                            FStkInStockDate DATETIME 
            ) ";
                tmpRptName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_RawMatBarCodeTrackRptTB", tableSchema);
            }
        }

        /// <summary>
        /// Queues one INSERT ... SELECT that copies scan records into the temp table. isArchive
        /// picks the source: T_UN_ARCHIVESCANRECORDSET when true, t_UN_SCANRSHead when false. The
        /// barcode lookup combines the live and the archived barcode master tables with UNION ALL.
        /// </summary>
        private void GetInsertDataSql(bool isArchive = false) {
            DatabaseType dbType = this.Context.DatabaseType;
            // Database-specific pieces: the null-replacement function, a fresh row GUID
            // (lower-cased outside SQL Server), and the text form of a bill FID.
            string sqlIsNull = dbType == DatabaseType.MS_SQL_Server ? "ISNULL" : "NVL";
            string guid = dbType == DatabaseType.MS_SQL_Server ? "NEWID() FGUID" : "LOWER(SYS_GUID()) FGUID";
            string FIDTC = dbType == DatabaseType.MS_SQL_Server ? " CONVERT(varchar,TC.FID)" : "TO_CHAR(TC.FID)";
            string FIDTB = dbType == DatabaseType.MS_SQL_Server ? " CONVERT(varchar,TB.FID)" : "TO_CHAR(TB.FID)";
            string FIDTS = dbType == DatabaseType.MS_SQL_Server ? " CONVERT(varchar,TS.FID)" : "TO_CHAR(TS.FID)";

            // Target column list. Its order must match the SELECT list below column for column,
            // because the insert is positional.
            string fileName = string.Format(
                    @"FGUID ,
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
                                            FPrdPickMtrlBillNo ,
                                            FPrdPickMtrlDate ,
                                            FStkInstockBillNo ,
                                            FStkInstockId,
                                            FStkInStockDate 
                                            ");

            StringBuilder builder = new StringBuilder();
            // T1.FBILLNUMBER is joined to the FID of both bill tables, and the CASE on FBILLFORMID
            // decides which match fills each column. Material, auxiliary-property and lot IDs and
            // the quantity become 0 when the barcode has no master row. The condition on
            // TML.FLOCALEID drops any row whose material has no name in the user's locale,
            // including barcodes with no master row. A barcode found in both master tables yields
            // one row per match.
            builder.AppendFormat(
                                   @"/*dialect*/ 
                                  INSERT /*+ APPEND */ INTO {0} ({1})
                                  SELECT {2}, T1.FBARCODE, {7}(T.FMATERIALID,0) AS FMATERIALID,TM.FNUMBER AS FMATERIALNUMBER, 
                                 TML.FNAME AS FMATERIALNAME,TML.FSPECIFICATION AS FMATERIALMODEL , {7}(T.FAUXPROPID,0)  AS FAUXPROPID,'',{7}(T.FLOT,0)  AS FLOT,
		                        T.FLOT_TEXT  AS FLOT_TEXT, T.FPRODUCTIONDATE,T.FEXPIRATIONDATE,  TU.FNUMBER AS FUNITID, {7}(T1.FBARCODEQTY,0) AS FQTY,T1.FBIZDATE,T1.FBILLNUM,
                                (CASE
					                        WHEN  T1.FBILLFORMID ='PRD_PickMtrl' THEN  TP.FBILLNO
					                        ELSE NULL
					                        END ) AS FPRDPICKMTRLBILLNO ,	                        
		                        (CASE
					                        WHEN  T1.FBILLFORMID ='PRD_PickMtrl' THEN  TP.FDATE
					                        ELSE NULL
					                        END ) AS FPRDPICKMTRLDATE ,
		                        (CASE
					                        WHEN T1.FBILLFORMID ='STK_InStock' THEN  TB.FBILLNO
					                        ELSE NULL
					                        END ) AS FSTKINSTOCKBILLNO ,
		                        (CASE  
					                        WHEN T1.FBILLFORMID='STK_InStock' THEN  {4}
					                        ELSE ' '
					                        END ) AS FSTKINSTOCKID ,
		                        (CASE
					                        WHEN  T1.FBILLFORMID ='STK_InStock' THEN  TB.FDATE
					                        ELSE NULL
					                        END ) AS FSTKINSTOCKDATE 
	                        FROM {8} T1
		                        LEFT JOIN 
                                (select FBARCODE,FMATERIALID,FUNITID,FAUXPROPID,FLOT,FLOT_TEXT,FPRODUCTIONDATE,FEXPIRATIONDATE,FQTY from T_BD_BARCODEMAIN 
                                union all 
                                select FBARCODE,FMATERIALID,FUNITID,FAUXPROPID,FLOT,FLOT_TEXT,FPRODUCTIONDATE,FEXPIRATIONDATE,FQTY from T_BD_ARCHIVEMAINFILE)
                                T ON T.FBARCODE = T1.FBARCODE
		                        LEFT JOIN T_BD_MATERIAL TM ON T.FMATERIALID=TM.FMATERIALID
                                LEFT JOIN T_BD_MATERIAL_L TML ON T.FMATERIALID=TML.FMATERIALID
								LEFT JOIN T_BD_UNIT TU on TU.FUNITID=t.FUNITID
		                        LEFT JOIN T_STK_INSTOCK  TB ON TB.FID = T1.FBILLNUMBER
		                        LEFT JOIN T_PRD_PICKMTRL  TP ON TP.FID=T1.FBILLNUMBER
	                         WHERE T1.FBARCODE LIKE '%{6}%' AND  TML.FLOCALEID={9}
                                   ", tmpRptName, fileName, guid, FIDTC, FIDTB, FIDTS, _barCodes, sqlIsNull,isArchive?"T_UN_ARCHIVESCANRECORDSET":"t_UN_SCANRSHead", this.Context.UserLocale.LCID);
            #region
            // At insert time the bill filter applies to the scan's FBILLNUM, which covers picking
            // and inbound bills alike. With no list and an empty typed number, LIKE '%%' keeps
            // every scan whose FBILLNUM is not null.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_parentFileterStr))
            {
                builder.AppendFormat(
               @" AND  T1.FBILLNUM in ({0})",  _parentFileterStr);
            }
            else
            {
                builder.AppendFormat(
                   @" AND  T1.FBILLNUM LIKE '%{0}%'", _prdPickMtrlBillNo);
            }
            #endregion
            // Same three date cases as in GetFilter, applied here to the scan's FBIZDATE.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_startDate) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(_endDate)) {
                string startTime = this.Context.DatabaseType == DatabaseType.MS_SQL_Server ?
                                        string.Format("CONVERT(DATETIME, '{0}')", _startDate)
                                        : "to_date('" + _startDate + "','YYYY-MM-DD HH24:MI:SS')";
                string endTime = this.Context.DatabaseType == DatabaseType.MS_SQL_Server ?
                                        string.Format("CONVERT(DATETIME, '{0}')", _endDate)
                                        : "to_date('" + _endDate + "','YYYY-MM-DD HH24:MI:SS')";
                builder.AppendFormat(
                    @" AND T1.FBIZDATE BETWEEN {0} AND {1}", startTime, endTime);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_startDate) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(_endDate)) {
                string startTime = this.Context.DatabaseType == DatabaseType.MS_SQL_Server ?
                                        string.Format("CONVERT(DATETIME, '{0}')", _startDate)
                                        : "to_date('" + _startDate + "','YYYY-MM-DD HH24:MI:SS')";

                builder.AppendFormat(
                    @" AND T1.FBIZDATE >={0}", startTime);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_endDate) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(_startDate)) {
                string endTime = this.Context.DatabaseType == DatabaseType.MS_SQL_Server ?
                                        string.Format("CONVERT(DATETIME, '{0}')", _endDate)
                                        : "to_date('" + _endDate + "','YYYY-MM-DD HH24:MI:SS')";
                builder.AppendFormat(
                    @" AND T1.FBIZDATE <={0}", endTime);
            }
            builder.Append(" ORDER BY T1.FBIZDATE DESC");
            // Only queued; it runs when SetRptData executes the batch, after
            // CreateStockBillTableIndex has already run.
            this.sqlArray.Add(builder.ToString());
            builder.Clear();
        }

        /// <summary>
        /// 完美报表查询报表语句
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private void GetRptDataSql(string tableName) {
            // Queued last. It copies the rows that survived the delete into the framework's table
            // and numbers them 1, 2, 3 and so on as FIDENTITYID, ordered by barcode and then
            // material number.
            StringBuilder clumns = new StringBuilder();
            clumns.AppendFormat(
                @"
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
                                            FPrdPickMtrlBillNo ,
                                            FPrdPickMtrlDate ,
                                            FStkInstockBillNo ,
                                            FStkInstockId,
                                            FStkInStockDate 
                                  INTO {0} FROM {1} ", tableName, tmpRptName).AppendLine();
            this.sqlArray.Add(clumns.ToString());
            clumns.Clear();
        }
        /// <summary>
        /// 删除中间表语句
        /// </summary>
        /// <returns></returns>
        private void GetDeleteDataSql() {
            // The subquery matches each row with itself through FGUID, which gets a fresh GUID for
            // every inserted row. So a row is deleted exactly when it fails GetFilter; for
            // example, with only a start date set, a scan dated before it is removed.
            StringBuilder deleteSql = new StringBuilder();
            deleteSql.AppendFormat("/*dialect*/\r\n" +
                    "                    DELETE FROM {0} WHERE NOT EXISTS (SELECT 1 FROM {0} b WHERE {0}.FGUID = b.FGUID AND {1} ) ", tmpRptName, GetFilter()).AppendLine();
            this.sqlArray.Add(deleteSql.ToString());
            deleteSql.Clear();
        }
        private void SetRptData() {
            // Runs the statements in list order: live insert, archive insert, delete, then the
            // copy into tableName. Clearing the list afterwards keeps a later run from executing
            // them again.
            DBUtils.ExecuteBatch(this.Context, sqlArray, this.sqlArray.Count);
            sqlArray.Clear();
        }
        protected void DropSessionTemp(string tableName) {
            if (!String.IsNullOrWhiteSpace(tableName)) {
                DBUtils.DropSessionTemplateTable(this.Context, tableName);
                tableName = "";
            }
        }
        #region
        private DataTable GetThisRptPageData(DataTable dtPageData) {
           
                // 格式化辅助属性，采用批量加载辅助属性
                for (int i = 0; i < dtPageData.Rows.Count; i++) {
                    // Rows with a null material or auxiliary-property ID, or an ID of 0 or less,
                    // keep the empty text from the insert. Other rows get caption:value pairs
                    // joined by semicolons; for example, two properties give "A:x;B:y".
                    if (dtPageData.Rows[i]["FAUXPROPID"] != DBNull.Value && dtPageData.Rows[i]["FMATERIALID"] != DBNull.Value && Convert.ToInt64(dtPageData.Rows[i]["FAUXPROPID"]) > 0)
                        dtPageData.Rows[i]["FAUXPROP"] = String.Join(";", GetAuxPropExtValues(this.Context, flexMetadata, iserver, ref auxPropValues, ref auxPropDatas, Convert.ToInt64(dtPageData.Rows[i]["FAUXPROPID"])));
                }
       
                return dtPageData;
        }

       /// <summary>
        /// 获取辅助属性值列表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="flexMetadata"></param>
        /// <param name="iserver"></param>
        /// <returns></returns>
        public List<string> GetAuxPropExtValues(Context ctx, FormMetadata flexMetadata, IViewService iserver,
            ref Dictionary<string, string> auxPropValues, ref Dictionary<long, DynamicObject> auxPropDatas, long axupropID) {
            // Passed by reference from the field, so once fetched, the captions are reused for
            // later rows and pages.
            if (auxPropValues == null) // 1个报表生命周期内，
                auxPropValues = BarCodeCommonServiceHelper.GetFlexValues(ctx,1);
            // With no metadata passed in, the BD_FLEXSITEMDETAILV form metadata and the view
            // service are loaded here and used to read the record below.
            if (flexMetadata == null) {
                IMetaDataService metadataService;
                metadataService = Kingdee.BOS.Contracts.ServiceFactory.GetService<Kingdee.BOS.Contracts.IMetaDataService>(ctx);
                flexMetadata = (FormMetadata)metadataService.Load(ctx, "BD_FLEXSITEMDETAILV", true);
                iserver = Kingdee.BOS.Contracts.ServiceFactory.GetService<IViewService>(ctx);
            }
            List<string> auxpropValList = new List<string>();
            // With no captions or a non-positive ID, the result is a single empty string, so the
            // joined text is empty.
            if (axupropID > 0 && auxPropValues.Count > 0) {
                DynamicObject _auxprop = null;
                // A record is read from the database only on a cache miss; later rows with the
                // same ID reuse the stored object.
                auxPropDatas.TryGetValue(axupropID, out _auxprop);

                if (_auxprop == null) {
                    _auxprop = iserver.LoadSingle(ctx, axupropID, flexMetadata.BusinessInfo.GetDynamicObjectType());
                    auxPropDatas[axupropID] = _auxprop;
                }

                // Each caption key without its first character names a property on the loaded
                // record; for example, a key "XColor" reads the property "Color". Keys whose
                // property the record lacks, or whose value is null, add nothing.
                foreach (string key in auxPropValues.Keys) {
                    string propName = key.Substring(1, key.Length - 1);
                    if (_auxprop.DynamicObjectType.Properties.ContainsKey(propName)) {
                        if (_auxprop[propName] != null) {
                            // Referenced data shows its Name when its type has one, else
                            // FDataValue, else DataValue. Booleans show a localized yes or no, and
                            // any other value is added only when its text is not blank.
                            if (_auxprop[propName] is DynamicObject) {
                                if (((DynamicObject)_auxprop[propName]).DynamicObjectType.Properties.ContainsKey("Name"))
                                    auxpropValList.Add(auxPropValues[key] + ":" + Convert.ToString(((DynamicObject)_auxprop[propName])["Name"]));
                                else if (((DynamicObject)_auxprop[propName]).DynamicObjectType.Properties.ContainsKey("FDataValue"))
                                    auxpropValList.Add(auxPropValues[key] + ":" + ((DynamicObject)_auxprop[propName])["FDataValue"].ToString());
                                else
                                    auxpropValList.Add(auxPropValues[key] + ":" + Convert.ToString(((DynamicObject)_auxprop[propName])["DataValue"]));
                            }
                            else if (_auxprop[propName] is bool) {
                                auxpropValList.Add(auxPropValues[key] + ":" + (Convert.ToBoolean(_auxprop[propName]) ? ResManager.LoadKDString("是", "004102030005356", SubSystemType.SCM) : ResManager.LoadKDString("否", "004102030005359", SubSystemType.SCM)));
                            }
                            else if (!string.IsNullOrWhiteSpace(Convert.ToString(_auxprop[propName])))
                                auxpropValList.Add(auxPropValues[key] + ":" + Convert.ToString(_auxprop[propName]));
                        }
                    }

                }
            }
            else
                auxpropValList.Add("");
            // Entries follow the key order of auxPropValues, and this order is kept in the
            // semicolon-joined text.
            return auxpropValList;
        }
#endregion
        #endregion
    }
}

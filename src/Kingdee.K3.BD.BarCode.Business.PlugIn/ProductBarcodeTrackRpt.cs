/*
 * Builds a product barcode trace report: each scanned barcode is listed with its material,
 * auxiliary property, lot, dates, unit, quantity, and the production, purchase, sales, other-in,
 * other-out or transfer bill that recorded the scan. When the report framework asks for its table,
 * the filter values are read into fields and a session temp table is created. Inserts over the
 * live and the archived scan records, a delete of rows that fail the filter, and a numbered SELECT
 * INTO the framework's table are then queued in a list. The list runs as one batch, and afterwards
 * the temp table is dropped. The temp table name and the statement list are state shared by these
 * steps, so the steps must run in that order. When a page is read back, rows with an auxiliary
 * property id get their display text built from the flex item's values, and loaded values are kept
 * in dictionaries for reuse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 产品条码追溯报表
    /// </summary>
    [Kingdee.BOS.Util.HotUpdate]
    [Description("产品条码追溯报表服务端插件")]
    public class ProductBarcodeTrackRpt : SysReportBaseService
    {
        #region 查询参数
        /// <summary>
        /// Dates are kept as text and pasted into SQL date conversions; by the time GetFilter or
        /// GetInsertDataSql reads _endDate, SetFilter has already moved it one day later.
        /// </summary>
        protected string _startDate = "";//起始日期
        protected string _endDate = "";//截止日期
        /// <summary>
        /// Single quotes are already doubled by SetFilter, so the value can sit inside a quoted SQL
        /// literal; an empty string means no barcode condition in the insert.
        /// </summary>
        protected string _barCodes = "";//条码
        protected string _billNo = "";//单据编号

        /// <summary>
        /// Holds the Id of the selected base data object as text, or an empty string, which turns
        /// the matching SQL condition off; the supplier and customer fields work the same way.
        /// </summary>
        protected string _materialId = string.Empty;//物料ID
        protected string _supply = string.Empty;//供应商ID
        protected string _customer = string.Empty;//客户ID

        protected bool _isShowForbidMaterial;//标记:是否包含未使用的基础资料-用户设置的参数

        /// <summary>
        /// Name of the session temp table returned by CreateRptTable; every queued statement and
        /// the index and drop steps refer to it.
        /// </summary>
        private string tmpRptName = "";

        private List<String> tbNameList = new List<string>();

        /// <summary>
        /// Statements queued by the GetXxxSql methods and run together, in the order added, by
        /// SetRptData.
        /// </summary>
        private List<String> sqlArray = new List<string>();

        /// <summary>
        /// 上级单据传递的过滤条件
        /// </summary>
        private string _supperFilter;
        /// <summary>
        /// 查询参数
        /// </summary>
        protected FilterParameter filterParameter = null;

        /// <summary>
        /// Cache of loaded flex item objects keyed by auxiliary property id, filled by
        /// GetAuxPropExtValues through ref so one id is loaded only once while this instance serves
        /// pages.
        /// </summary>
        Dictionary<long, DynamicObject> auxPropDatas = new Dictionary<long, DynamicObject>();

        #endregion
        /// <summary>
        /// Filled on first use through ref in GetAuxPropExtValues; each key, minus its first
        /// character, is a property name on the flex item, and each value is the label shown before
        /// that property's value.
        /// </summary>
        private Dictionary<string, string> auxPropValues;
        private IViewService iserver;
        private FormMetadata flexMetadata;
        public override void Initialize()
        {
            // Base initialization runs first; then the report is set to a normal report, columns
            // can be arranged in the UI designer, and the id columns get display substitutes.
            base.Initialize();

            this.ReportProperty.ReportType = ReportType.REPORT_NORMAL;//报表类型
            this.ReportProperty.IsUIDesignerColumns = true;//开启界面设置
            SetDspInsteadColumns();
        }

        /// <summary>
        /// 返回报表头信息
        /// </summary>
        public override ReportHeader GetReportHeaders(IRptParams filter)
        {
            ReportHeader header = new ReportHeader();
            // Ten header columns, each labelled with a resource string in the current user's
            // language; the keys are column names of the report table built by GetRptDataSql.
            header.AddChild("FBarCode", new LocaleValue(ResManager.LoadKDString("产品条码", "d7ddbdee6361443b", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FMaterialId", new LocaleValue(ResManager.LoadKDString("物料编码", "c08fbf9387d94def", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FMaterialName", new LocaleValue(ResManager.LoadKDString("物料名称", "c714a656d9404a36", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FMaterialModel", new LocaleValue(ResManager.LoadKDString("规格型号", "0b62ce27bcc14e88", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FAuxpropId", new LocaleValue(ResManager.LoadKDString("辅助属性", "1da9425ca5bc4307", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FLot_Text", new LocaleValue(ResManager.LoadKDString("批号", "40a970e0a6ce43ff", "APP_ISVPAAC2016062210550"), Context.UserLocale.LCID));
            header.AddChild("FProductionDate", new LocaleValue(ResManager.LoadKDString("生产日期", "e3d14e0572d94898", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FExpirationDate", new LocaleValue(ResManager.LoadKDString("有效期至", "d4c73d49f9f841f3", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FUnitId", new LocaleValue(ResManager.LoadKDString("计量单位", "d273a79f3adf42bf", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FQty", new LocaleValue(ResManager.LoadKDString("数量", "ca4834689d74476e", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            return header;
        }

        /// <summary>
        /// 返回默认报表标题信息
        /// </summary>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            // Titles come from BuildRptTitle, which returns an empty title set.
            return BuildRptTitle(filter);
        }

        /// <summary>
        /// 生成报表表及查询sql
        /// </summary>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            // 更新过滤条件
            SetFilter(filter);

            // The session temp table is created, filled, read into the framework's table and
            // dropped inside this scope.
            using (SessionScope sessionScope = new SessionScope())
            {
                string tempTableNameFrom = filter.BaseDataTempTable;
                //将入库单据、出库单据的数据插入到临时表                                 
                CreateRptTable();

                // false reads the live scan records and true reads the archived scan records; both
                // calls only queue their insert statements.
                GetInsertDataSql(false);
                GetInsertDataSql(true);
                // Runs immediately, not through the queue, so the index on FMATERIALID exists
                // before the queued inserts run.
                CreateStockBillTableIndex();
                //删除数据
                GetDeleteDataSql();
               
                //查询数据
                GetRptDataSql(tableName);

                // Nothing queued has run until this batch; the drop must follow it because the
                // final SELECT INTO reads from the temp table.
                SetRptData();
                DropSessionTemp(tmpRptName);
            }
        }

        /// <summary>
        /// 获取当前页数据（临时表创建后第二次的数据获取）
        /// </summary>
        protected override DataTable GetReportData(IRptParams filter)
        {
            // Defers to the base class; auxiliary property text is added only in the overload that
            // takes a table name.
            DataTable dt = base.GetReportData(filter);
            return dt;
        }

        /// <summary>
        /// 获取当前页数据（临时表创建后第二次的数据获取），并补充辅助属性显示值
        /// </summary>
        protected override DataTable GetReportData(string tablename, IRptParams filter)
        {
            // The base class returns the current page of the report table; the auxiliary property
            // text is filled in on those rows only, not on the whole table.
            DataTable dtPageData = base.GetReportData(tablename, filter);
            return GetThisRptPageData(dtPageData);
        }

        /// <summary>
        /// 获取总行数（临时表创建后第一次的数据获取）
        /// </summary>
        public override int GetRowsCount(IRptParams filter)
        {
            // Row count comes straight from the base class over the table filled by
            // BuilderReportSqlAndTempTable.
            int count = base.GetRowsCount(filter);
            return count;
        }

        /// <summary>
        /// 返回报表的表名和查询条件
        /// </summary>
        protected override string BuilderFromWhereSQL(IRptParams filter)
        {
            // Uses the base class's FROM and WHERE text unchanged.
            string sql = base.BuilderFromWhereSQL(filter);
            return sql;
        }

        /// <summary>
        /// 生成查询字段SQL语句
        /// </summary>
        protected override string BuilderSelectFieldSQL(IRptParams filter)
        {
            // Uses the base class's select list unchanged.
            string sql = base.BuilderSelectFieldSQL(filter);
            return sql;
        }

        /// <summary>
        /// 关闭报表时要做的动作
        /// </summary>
        public override void CloseReport()
        {
            // Only the base close behaviour runs; the session temp table was already dropped at
            // the end of BuilderReportSqlAndTempTable.
            base.CloseReport();
        }
        /// <summary>
        /// 界面设置替换显示列
        /// </summary>
        protected void SetDspInsteadColumns()
        {
            // A new dictionary replaces any defaults, so the grid shows the material number in
            // place of FMATERIALID and the auxiliary property text in place of FAUXPROPID.
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns = new Dictionary<string, string>();
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FMATERIALID", "FMATERIALNUMBER"); //物料
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FAUXPROPID", "FAUXPROP"); //辅助属性
        }

        protected ReportTitles BuildRptTitle(IRptParams filter)
        {
            // An empty title set, so the report shows no extra title fields.
            ReportTitles title = new ReportTitles();
            return title;
        }
        #region 公共方法

        /// <summary>
        /// 设置查询条件
        /// </summary>
        /// <param name="filter">过滤条件</param>
        protected void SetFilter(IRptParams filter)
        {
            // Must run before any SQL is built, because every GetXxxSql method reads the fields
            // set here.
            this.filterParameter = filter.FilterParameter;
            this._supperFilter = this.filterParameter.FilterString.Trim().Replace("$$", "");//上级单据传递的过滤条件 $$在BOS框架中认为是参数，需要过滤掉

            // Convert.ToString turns a missing value into an empty string, and doubling quotes
            // keeps input such as A'B as A''B inside a SQL literal.
            this._barCodes = Convert.ToString(this.filterParameter.CustomFilter["Barcode"]).Replace("'", "''");
            this._startDate = Convert.ToString(this.filterParameter.CustomFilter["DateStart"]);
            //对结束日期就行特殊处理，因为截取的日期没有时间信息，使用等于截取日期会查询不到晚上的数据
            //所以对于截取的日期都需要 +1 天
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.filterParameter.CustomFilter["DateEnd"]))
            {
                // A blank end date is stored as its plain text, so the date conditions later treat
                // it as absent.
                this._endDate = Convert.ToString(this.filterParameter.CustomFilter["DateEnd"]);
            }
            else
            {
                // Moving the end one day later means, for a chosen end day D read as midnight, the
                // bound becomes midnight of D+1, so a scan at 21:30 on D still passes the date
                // condition.
                _endDate = Convert.ToString(Convert.ToDateTime(this.filterParameter.CustomFilter["DateEnd"]).AddDays(1));
            }
            this._billNo = Convert.ToString(this.filterParameter.CustomFilter["BillNo"]).Replace("'", "''");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.filterParameter.CustomFilter["FItemID"]))
            {
                // The custom filter holds the selected material as a base data object; only its Id
                // is kept, as text, for comparison with the text column FITEMID.
                _materialId = ((DynamicObject)this.filterParameter.CustomFilter["FItemID"])["Id"].ToString();
            }
            else
            {
                _materialId = "";
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.filterParameter.CustomFilter["FSupply"]))
            {
                // Same pattern as the material: the supplier's Id is kept as text, and an empty
                // string drops the supplier condition.
                _supply = ((DynamicObject)this.filterParameter.CustomFilter["FSupply"])["Id"].ToString();
            }
            else
            {
                _supply = "";
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.filterParameter.CustomFilter["FCustomer"]))
            {
                // Same pattern for the customer; the value is compared against the text column
                // FCUSTOMER.
                _customer = ((DynamicObject)this.filterParameter.CustomFilter["FCustomer"])["Id"].ToString();
            }
            else
            {
                _customer = "";
            }
        }

        /// <summary>
        /// 获取条件sql
        /// </summary>
        protected string GetFilter()
        {
            string filter = "";

            // Barcode matching here is a contains test, so with an empty barcode the pattern is
            // '%%' and every row with a non-null barcode passes.
            filter = string.Format(" FBARCODE like '%{0}%' ", this._barCodes);

            // Exactly one of the three date branches applies: both dates give BETWEEN, only a
            // start gives >=, and only an end gives <=; SQL Server gets CONVERT(DATETIME, ...),
            // while other databases get to_date with a year-month-day hour-minute-second mask.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._startDate) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._endDate))
            {
                string startDate = Context.DatabaseType == DatabaseType.MS_SQL_Server ? string.Format("CONVERT(DATETIME, '{0}')", this._startDate) : "to_date('" + this._startDate + "','YYYY-MM-DD HH24:MI:SS')";
                string endDate = Context.DatabaseType == DatabaseType.MS_SQL_Server ? string.Format("CONVERT(DATETIME, '{0}')", this._endDate) : "to_date('" + this._endDate + "','YYYY-MM-DD HH24:MI:SS')";

                filter = filter + string.Format(" AND FBIZDATE BETWEEN {0} AND {1}", startDate, endDate);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._startDate) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._endDate))
            {
                string startDate = Context.DatabaseType == DatabaseType.MS_SQL_Server ? string.Format("CONVERT(DATETIME, '{0}')", this._startDate) : "to_date('" + this._startDate + "','YYYY-MM-DD HH24:MI:SS')";

                filter = filter + string.Format(" AND FBIZDATE >={0}", startDate);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._endDate) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._startDate))
            {
                string endDate = Context.DatabaseType == DatabaseType.MS_SQL_Server ? string.Format("CONVERT(DATETIME, '{0}')", this._endDate) : "to_date('" + this._endDate + "','YYYY-MM-DD HH24:MI:SS')";

                filter = filter + string.Format(" AND FBIZDATE <={0}", endDate);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._billNo))
            {
                // A bill number passes when it equals any of the six bill-number columns, so a
                // search finds the barcode whichever kind of bill recorded it.
                filter = filter + string.Format(" AND (FPRDINSTOCKBILLNO='{0}' OR FSTKINSTOCKBILLNO='{0}' OR FSALOUTSTOCKBILLNO='{0}' OR FMISDELIVERYBILLNO='{0}' OR FMISCELLANEOUSBILLNO='{0}' OR FTRANSFERDIRECTBILLNO='{0}')"
                    , this._billNo);
            }

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._materialId))
            {
                // Ids are compared as quoted text because FITEMID, FSUPPLY and FCUSTOMER are
                // NVARCHAR columns in the temp table.
                filter = filter + "AND FITEMID='" + _materialId + "'";
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._supply))
            {
                filter = filter + "AND FSUPPLY='" + _supply + "'";
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._customer))
            {
                filter = filter + "AND FCUSTOMER='" + _customer + "'";
            }

            return filter;
        }
        /// <summary>
        /// 创建索引
        /// </summary>
        private void CreateStockBillTableIndex()
        {
            
            // The IF NOT EXISTS check against KSQL_INDEXES skips creation when an index with this
            // name already exists.
            string indexName = "IDX_PrdBarCodeTrackRptTbMat";
            string strSql = string.Format(@" IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{0}')    CREATE INDEX {0} ON {1} (FMATERIALID)", indexName, tmpRptName);
            DBUtils.Execute(Context, strSql);
        }
        #endregion
        #region 创建临时表
        
        /// <summary>
        /// Creates the session temp table with the same columns on each database; only the FGUID
        /// default differs between the two branches.
        /// </summary>
        private void CreateRptTable()
        {
            DatabaseType dbType = Context.DatabaseType;
            string strSQL = "";
            if (dbType == DatabaseType.MS_SQL_Server)
            {

                // FGUID defaults to NEWID() here, and GetDeleteDataSql relies on FGUID to tell
                // rows apart. FUNITID is text because the insert fills it with the unit's number,
                // not its id.
                strSQL = @" (FGUID VARCHAR(36) NOT NULL DEFAULT ( NEWID() ) ,   --行唯一标识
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
                            FBILLNUMBER NVARCHAR(50) ,--单据编ID
                            FPrdInstockBillNo NVARCHAR(255) ,--生产入库单
                            FPrdInstockId NVARCHAR(50),--生产入库单ID
                            FPrdInstockDate DATETIME,--生产入库日期
                            FStkInstockBillNo NVARCHAR(255) ,--采购入库单
                            FStkInstockId NVARCHAR(50) ,--采购入库单ID
                            FStkInStockDate DATETIME,--采购入库日期
                            FSalOutStockBillNo NVARCHAR(255) ,--销售出库单
                            FSalOutStockId NVARCHAR(50) ,--销售出库单ID
                            FSalOutStockDate DATETIME, --销售出库日期
                            FMISDELIVERYBILLNO NVARCHAR(255) ,--其他出库单
                            FMISDELIVERYBILLID NVARCHAR(50) ,--其他出库单ID
                            FMISDELIVERYDATE DATETIME, --其他出库日期
                            FMISCELLANEOUSBILLNO NVARCHAR(255) ,--其他入库单
                            FMISCELLANEOUSBILLID NVARCHAR(50) ,--其他入库单ID
                            FMISCELLANEOUSDATE DATETIME, --其他入库日期
                            FTRANSFERDIRECTBILLNO NVARCHAR(255) ,--直接调拨单
                            FTRANSFERDIRECTBILLID NVARCHAR(50) ,--直接调拨单ID
                            FTRANSFERDIRECTDATE DATETIME --直接调拨日期
                            , FITEMID NVARCHAR(50) 
                            , FSUPPLY  NVARCHAR(50) 
                            , FCUSTOMER  NVARCHAR(50) 
            ) ";

                // The name returned by the platform replaces tmpRptName and is used by every
                // statement queued afterwards.
                tmpRptName = DBUtils.CreateSessionTemplateTable(Context, "TM_ProductBarCodeTrackRptTB", strSQL);
            }
            else
            {
                // FGUID has no default on this branch; GetInsertDataSql always supplies one with
                // LOWER(SYS_GUID()).
                strSQL = @" (FGUID VARCHAR(36) NOT NULL , 
                            FBARCODE NVARCHAR(2000) ,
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
                            FPrdInstockBillNo NVARCHAR(255) ,
                            FPrdInstockId NVARCHAR(50),
                            FPrdInstockDate DATETIME,
                            FStkInstockBillNo NVARCHAR(255) ,
                            FStkInstockId NVARCHAR(50) ,
                            FStkInStockDate DATETIME,
                            FSalOutStockBillNo NVARCHAR(255) ,
                            FSalOutStockId NVARCHAR(50) ,
                            FSalOutStockDate DATETIME,
                            FMISDELIVERYBILLNO NVARCHAR(255) ,
                            FMISDELIVERYBILLID NVARCHAR(50) ,
                            FMISDELIVERYDATE DATETIME,
                            FMISCELLANEOUSBILLNO NVARCHAR(255) ,
                            FMISCELLANEOUSBILLID NVARCHAR(50) ,
                            FMISCELLANEOUSDATE DATETIME, 
                            FTRANSFERDIRECTBILLNO NVARCHAR(255) ,
                            FTRANSFERDIRECTBILLID NVARCHAR(50) ,
                            FTRANSFERDIRECTDATE DATETIME  
                            , FITEMID NVARCHAR(50) 
                            , FSUPPLY  NVARCHAR(50) 
                            , FCUSTOMER  NVARCHAR(50) 
            ) ";

                tmpRptName = DBUtils.CreateSessionTemplateTable(Context, "TM_ProductBarCodeTrackRptTB", strSQL);
            }
        }
        #endregion

        #region 生成临时基础数据 临时表插入sql语句
        /// <summary>
        /// Queues one INSERT ... SELECT from either the live scan records or the archive, applying
        /// the date, barcode, bill number, material, supplier and customer conditions directly on
        /// the scan rows.
        /// </summary>
        private void GetInsertDataSql(bool isArchive)
        {

            // Because the statement is sent in the database's own dialect, the null function, GUID
            // generator and number-to-text conversion for each bill's FID are chosen per database
            // type.
            string NVLFunction = Context.DatabaseType == DatabaseType.MS_SQL_Server ? "ISNULL" : "NVL";
            string guid = Context.DatabaseType == DatabaseType.MS_SQL_Server ? "NEWID() FGUID" : "LOWER(SYS_GUID()) FGUID";
            string prdId = Context.DatabaseType == DatabaseType.MS_SQL_Server ? " CONVERT(varchar,TC.FID)" : "TO_CHAR(TC.FID)";
            string stkId = Context.DatabaseType == DatabaseType.MS_SQL_Server ? " CONVERT(varchar,TB.FID)" : "TO_CHAR(TB.FID)";
            string salId = Context.DatabaseType == DatabaseType.MS_SQL_Server ? " CONVERT(varchar,TS.FID)" : "TO_CHAR(TS.FID)";
            string misDevId = Context.DatabaseType == DatabaseType.MS_SQL_Server ? " CONVERT(varchar,TSMD.FID)" : "TO_CHAR(TSMD.FID)";
            string misCellId = Context.DatabaseType == DatabaseType.MS_SQL_Server ? " CONVERT(varchar,TSMC.FID)" : "TO_CHAR(TSMC.FID)";
            string misTranId = Context.DatabaseType == DatabaseType.MS_SQL_Server ? " CONVERT(varchar,TSST.FID)" : "TO_CHAR(TSST.FID)";
            // The column order must match the SELECT list below item by item, since the insert
            // relies on position and not on names.
            string insertSql = string.Format(@"FGUID ,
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
                                            FPrdInstockBillNo ,
                                            FPrdInstockId ,
                                            FPrdInstockDate ,
                                            FStkInstockBillNo ,
                                            FStkInstockId,
                                            FStkInStockDate ,
                                            FSalOutStockBillNo ,
                                            FSalOutStockId ,
                                            FSalOutStockDate,
                                            FMISDELIVERYBILLNO,
                                            FMISDELIVERYBILLID,
                                            FMISDELIVERYDATE,
                                            FMISCELLANEOUSBILLNO,
                                            FMISCELLANEOUSBILLID,
                                            FMISCELLANEOUSDATE, 
                                            FTRANSFERDIRECTBILLNO,
                                            FTRANSFERDIRECTBILLID,
                                            FTRANSFERDIRECTDATE
                                          , FITEMID
                                          , FSUPPLY
                                          , FCUSTOMER
                                            ");

            StringBuilder sb = new StringBuilder();

            // Each scan row T1 is joined to its barcode master, searched in both the live and the
            // archive barcode tables, then to the material, its name in the user's locale, the
            // unit, and all six bill tables by T1.FBILLNUMBER. The CASE columns keep only the
            // group matching T1.FBILLFORMID: for SAL_OUTSTOCK the sales bill number, id text and
            // date are filled, and the other five groups get NULL numbers and dates and a single
            // space for ids. FAUXPROP starts empty and is filled per page later.
            sb.AppendFormat(@"/*dialect*/ INSERT INTO {0} ({1})
                                  SELECT {2}, T1.FBARCODE, {7}(T.FMATERIALID,0) AS FMATERIALID,TM.FNUMBER AS FMATERIALNUMBER, 
                                 TML.FNAME AS FMATERIALNAME,TML.FSPECIFICATION AS FMATERIALMODEL , {7}(T.FAUXPROPID,0)  AS FAUXPROPID,'',{7}(T.FLOT,0)  AS FLOT,
		                        T.FLOT_TEXT  AS FLOT_TEXT, T.FPRODUCTIONDATE,T.FEXPIRATIONDATE,  TU.FNUMBER AS FUNITID, {7}(T1.FBARCODEQTY,0) AS FQTY,T1.FBIZDATE,T1.FBILLNUM,T1.FBILLNUMBER,
                                (CASE  
			                        WHEN T1.FBILLFORMID='PRD_INSTOCK' THEN  TC.FBILLNO
			                        ELSE NULL
			                        END ) AS FPRDINSTOCKBILLNO ,		                        
		                        (CASE
			                        WHEN  T1.FBILLFORMID ='PRD_INSTOCK' THEN  {3}
			                        ELSE ' '
			                        END ) AS FPRDINSTOCKBILLID ,		                        
		                        (CASE 
			                        WHEN  T1.FBILLFORMID='PRD_INSTOCK' THEN  TC.FDATE
			                        ELSE NULL
			                        END ) AS FPRDINSTOCKDATE ,
		                        (CASE 
			                        WHEN T1.FBILLFORMID ='STK_InStock' THEN  TB.FBILLNO
			                        ELSE NULL
			                        END ) AS FSTKINSTOCKBILLNO ,
		                        (CASE
			                        WHEN  T1.FBILLFORMID ='STK_InStock' THEN  {4}
			                        ELSE ' '
			                        END ) AS FSTKINSTOCKBILLID ,
		                        (CASE 
			                        WHEN T1.FBILLFORMID ='STK_InStock' THEN  TB.FDATE
			                        ELSE NULL
			                        END ) AS FSTKINSTOCKDATE ,		
		                        (CASE  
			                        WHEN T1.FBILLFORMID='SAL_OUTSTOCK' THEN  TS.FBILLNO
			                        ELSE NULL
			                        END ) AS FSALOUTSTOCKBILLNO ,
		                        (CASE 
			                        WHEN T1.FBILLFORMID ='SAL_OUTSTOCK' THEN  {5}
			                        ELSE ' '
			                        END ) AS FSALOUTSTOCKBILLID ,
		                        (CASE 
			                        WHEN  T1.FBILLFORMID='SAL_OUTSTOCK' THEN  TS.FDATE
			                        ELSE NULL
			                        END ) AS FSALOUTSTOCKDATE,

								(CASE  
			                        WHEN T1.FBILLFORMID='STK_MisDelivery' THEN  TSMD.FBILLNO
			                        ELSE NULL
			                        END ) AS FMISDELIVERYBILLNO ,
		                        (CASE 
			                        WHEN T1.FBILLFORMID ='STK_MisDelivery' THEN {10}
			                        ELSE ' '
			                        END ) AS FMISDELIVERYBILLID ,
		                        (CASE 
			                        WHEN  T1.FBILLFORMID='STK_MisDelivery' THEN  TSMD.FDATE
			                        ELSE NULL
			                        END ) AS FMISDELIVERYDATE ,
								(CASE  
			                        WHEN T1.FBILLFORMID='STK_MISCELLANEOUS' THEN  TSMC.FBILLNO
			                        ELSE NULL
			                        END ) AS FMISCELLANEOUSBILLNO ,
		                        (CASE 
			                        WHEN T1.FBILLFORMID ='STK_MISCELLANEOUS' THEN {11}
			                        ELSE ' '
			                        END ) AS FMISCELLANEOUSBILLID ,
		                        (CASE 
			                        WHEN  T1.FBILLFORMID='STK_MISCELLANEOUS' THEN  TSMC.FDATE
			                        ELSE NULL
			                        END ) AS FMISCELLANEOUSDATE ,
								(CASE  
			                        WHEN T1.FBILLFORMID='STK_TransferDirect' THEN  TSST.FBILLNO
			                        ELSE NULL
			                        END ) AS FTRANSFERDIRECTBILLNO ,
		                        (CASE 
			                        WHEN T1.FBILLFORMID ='STK_TransferDirect' THEN {12}
			                        ELSE ' '
			                        END ) AS FTRANSFERDIRECTBILLID ,
		                        (CASE 
			                        WHEN  T1.FBILLFORMID='STK_TransferDirect' THEN  TSST.FDATE
			                        ELSE NULL
			                        END ) AS FTRANSFERDIRECTDATE 
                                     , T1.FITEMID
                                     , T1.FSUPPLY
                                     , T1.FCUSTOMER
	                        FROM {9} T1
		                        LEFT JOIN 
                                (select FBARCODE,FMATERIALID,FUNITID,FAUXPROPID,FLOT,FLOT_TEXT,FPRODUCTIONDATE,FEXPIRATIONDATE,FQTY from T_BD_BARCODEMAIN 
                                union all 
                                select FBARCODE,FMATERIALID,FUNITID,FAUXPROPID,FLOT,FLOT_TEXT,FPRODUCTIONDATE,FEXPIRATIONDATE,FQTY from T_BD_ARCHIVEMAINFILE)
                                T ON T.FBARCODE = T1.FBARCODE
		                        LEFT JOIN T_BD_MATERIAL TM ON T.FMATERIALID=TM.FMATERIALID
                                LEFT JOIN T_BD_MATERIAL_L TML ON T.FMATERIALID=TML.FMATERIALID AND TML.FLOCALEID={8}
								LEFT JOIN T_BD_UNIT TU on TU.FUNITID=t.FUNITID
		                        LEFT JOIN T_STK_INSTOCK TB ON TB.FID = T1.FBILLNUMBER
		                        LEFT JOIN T_PRD_INSTOCK TC ON TC.FID=T1.FBILLNUMBER
		                        LEFT JOIN T_SAL_OUTSTOCK TS ON TS.FID=T1.FBILLNUMBER
                                LEFT JOIN T_STK_MISDELIVERY TSMD ON TSMD.FID = T1.FBILLNUMBER
								LEFT JOIN T_STK_MISCELLANEOUS TSMC ON TSMC.FID = T1.FBILLNUMBER
								LEFT JOIN T_STK_STKTRANSFERIN TSST ON TSST.FID = T1.FBILLNUMBER
	                         WHERE T1.FID>0  
                                   ", ObjectUtils.IsNullOrEmptyOrWhiteSpace(tmpRptName) ? "TM_ProductBarCodeTrackRptTB" : tmpRptName
                                        , insertSql, guid, prdId, stkId,
                                          salId, _barCodes, NVLFunction, Context.UserLocale.LCID, isArchive ? "T_UN_ARCHIVESCANRECORDSET" : "t_UN_SCANRSHead"
                                         , misDevId, misCellId, misTranId);
            // Same three exclusive date cases as GetFilter, applied to the scan date T1.FBIZDATE.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._startDate) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._endDate))
            {
                string startDate = Context.DatabaseType == DatabaseType.MS_SQL_Server ? string.Format("CONVERT(DATETIME, '{0}')", this._startDate) : "to_date('" + this._startDate + "','YYYY-MM-DD HH24:MI:SS')";
                string endDate = Context.DatabaseType == DatabaseType.MS_SQL_Server ? string.Format("CONVERT(DATETIME, '{0}')", this._endDate) : "to_date('" + this._endDate + "','YYYY-MM-DD HH24:MI:SS')";

                sb.AppendFormat(" AND T1.FBIZDATE BETWEEN {0} AND {1}", startDate, endDate);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._startDate) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._endDate))
            {
                string startDate = Context.DatabaseType == DatabaseType.MS_SQL_Server ? string.Format("CONVERT(DATETIME, '{0}')", this._startDate) : "to_date('" + this._startDate + "','YYYY-MM-DD HH24:MI:SS')";

                sb.AppendFormat(" AND T1.FBIZDATE >={0}", startDate);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._endDate) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._startDate))
            {
                string endDate = Context.DatabaseType == DatabaseType.MS_SQL_Server ? string.Format("CONVERT(DATETIME, '{0}')", this._endDate) : "to_date('" + this._endDate + "','YYYY-MM-DD HH24:MI:SS')";

                sb.AppendFormat(" AND T1.FBIZDATE <={0}", endDate);
            }
            // Barcode matching here is exact, while GetFilter later applies a contains test on the
            // rows that are left.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._barCodes))
            {
                sb.AppendFormat(" AND  T1.FBARCODE = '{0}'", this._barCodes);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._billNo))
            {
                // Only the scan row's own bill number is checked here; the delete step checks it
                // against all six bill-number columns.
                sb.AppendFormat(" AND T1.FBILLNUM='{0}'", this._billNo);
            }

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._materialId))
            {
                // Material, supplier and customer conditions are skipped when SetFilter left the
                // field empty.
                sb.AppendFormat(" AND T1.FITEMID='{0}'", _materialId);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._supply))
            {
                sb.AppendFormat(" AND T1.FSUPPLY='{0}'", _supply);
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._customer))
            {
                sb.AppendFormat(" AND T1.FCUSTOMER='{0}'", _customer);
            }

            sb.Append(" ORDER BY T1.FBIZDATE DESC");

            // Queued only; the statement runs when SetRptData executes the batch, after
            // CreateRptTable and CreateStockBillTableIndex have run.
            this.sqlArray.Add(sb.ToString());
            sb.Clear();
        }

        /// <summary>
        /// 生成临时基础数据查询sql
        /// </summary>
        private void GetRptDataSql(string tableName)
        {
            // Copies the filtered temp table into the framework's report table with SELECT INTO
            // and numbers the rows as FIDENTITYID, ordered by barcode and then material number.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(@"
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
                                            FPrdInstockBillNo ,
                                            FPrdInstockId ,
                                            FPrdInstockDate ,
                                            FStkInstockBillNo ,
                                            FStkInstockId,
                                            FStkInStockDate ,
                                            FSalOutStockBillNo ,
                                            FSalOutStockId ,
                                            FSalOutStockDate,
                                            FMISDELIVERYBILLNO,
                                            FMISDELIVERYBILLID,
                                            FMISDELIVERYDATE,
                                            FMISCELLANEOUSBILLNO,
                                            FMISCELLANEOUSBILLID,
                                            FMISCELLANEOUSDATE, 
                                            FTRANSFERDIRECTBILLNO,
                                            FTRANSFERDIRECTBILLID,
                                            FTRANSFERDIRECTDATE
                                           ,FITEMID
                                           , FSUPPLY
                                           , FCUSTOMER
                                  INTO {0} FROM {1} ", tableName, this.tmpRptName).AppendLine();
            // Queued after the delete statement, so only the rows that survive the filter are
            // copied.
            this.sqlArray.Add(sb.ToString());
            sb.Clear();
        }
        #endregion
        #region 删除临时表数据
        /// <summary>
        /// Queues a delete that removes every temp row whose own FGUID row does not satisfy
        /// GetFilter's conditions.
        /// </summary>
        private void GetDeleteDataSql()
        {
            StringBuilder sb = new StringBuilder();
            // The self-join by FGUID checks the filter row by row; a row whose barcode, dates,
            // bill numbers or ids fail the conditions has no match and is deleted.
            sb.AppendFormat(@"/*dialect*/
                    DELETE FROM {0} WHERE NOT EXISTS (SELECT 1 FROM {0} b WHERE {0}.FGUID = b.FGUID AND {1} ) ", this.tmpRptName, this.GetFilter()).AppendLine();
            sqlArray.Add(sb.ToString());
            sb.Clear();
        }
        #endregion
        

        #region 批量执行SQL

        private void SetRptData()
        {
            // Runs every queued statement in one batch, in the order added; the list is cleared so
            // a later run starts with an empty queue.
            DBUtils.ExecuteBatch(Context, sqlArray, sqlArray.Count);
            sqlArray.Clear();
        }

        #endregion

        #region 删除临时表        
        /// <summary>
        /// 删除临时表
        /// </summary>
        protected void DropSessionTemp(string tableName)
        {
            // A blank name means no table was created, so no drop is attempted.
            if (!string.IsNullOrWhiteSpace(tableName))
            {
                //删除临时表
                DBUtils.DropSessionTemplateTable(Context, tableName);
                tableName = "";
            }
        }
        #endregion

        #region 扩展辅助属性

        private DataTable GetThisRptPageData(DataTable dtPageData)
        {
            
            // Only the rows of the current page are visited, so flex items are loaded for the ids
            // that page needs.
            for (int i = 0; i < dtPageData.Rows.Count; i++)
            {
                // Rows with a null or non-positive auxiliary property id, or a null material, keep
                // the empty FAUXPROP written at insert time.
                if (dtPageData.Rows[i]["FAUXPROPID"] != DBNull.Value && dtPageData.Rows[i]["FMATERIALID"] != DBNull.Value && Convert.ToInt64(dtPageData.Rows[i]["FAUXPROPID"]) > 0)
                {
                    // The label:value pairs are joined with ';', so a flex item with two set
                    // values becomes, for example, Color:Red;Size:L.
                    dtPageData.Rows[i]["FAUXPROP"] = string.Join(";",
                        GetAuxPropExtValues(Context, flexMetadata,iserver, ref auxPropValues, ref auxPropDatas
                        , Convert.ToInt64(dtPageData.Rows[i]["FAUXPROPID"])));
                }
            }
            return dtPageData;
        }

        /// <summary>
        /// 根据辅助属性Id优化切分
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="flexMetadata"></param>
        /// <param name="iserver"></param>
        /// <param name="auxPropValues"></param>
        /// <param name="auxPropDatas"></param>
        /// <param name="axupropID"></param>
        /// <returns></returns>
        public List<string> GetAuxPropExtValues(Context ctx, FormMetadata flexMetadata, IViewService iserver, ref Dictionary<string, string> auxPropValues, ref Dictionary<long, DynamicObject> auxPropDatas, long axupropID)
        {
            // Loaded on the first call; later calls reuse the dictionary that came back through
            // ref.
            if (auxPropValues == null)
            {
                auxPropValues = BarCodeCommonServiceHelper.GetFlexValues(ctx, 1);
            }
            // When no metadata is passed in, the flex item form metadata and the view service are
            // loaded for use within this call.
            if (flexMetadata == null)
            {
                IMetaDataService data = ServiceFactory.GetService<IMetaDataService>(ctx);
                flexMetadata = data.Load(ctx, "BD_FLEXSITEMDETAILV", true) as FormMetadata;
                iserver = ServiceFactory.GetService<IViewService>(ctx);
            }

            List<string> resultData = new List<string>();
            // With an id of 0 or below, or no flex value definitions, the result is a single empty
            // string, so the joined text is empty.
            if (axupropID > 0 && auxPropValues.Count > 0)
            {
                DynamicObject auxpropData = null;
                // A cached flex item is reused; otherwise it is loaded once by id and stored under
                // that id.
                auxPropDatas.TryGetValue(axupropID, out auxpropData);
                if (auxpropData == null)
                {
                    auxpropData = iserver.LoadSingle(ctx, axupropID, flexMetadata.BusinessInfo.GetDynamicObjectType());
                    auxPropDatas[axupropID] = auxpropData;
                }
                string propName;
                foreach (var key in auxPropValues.Keys)
                {
                    // Drops the first character of the key, so a key FF100001 looks up the
                    // property F100001 on the flex item.
                    propName = key.Substring(1, key.Length - 1);
                    // Properties that the flex item does not have, or whose value is null, add
                    // nothing to the result.
                    if (auxpropData.DynamicObjectType.Properties.ContainsKey(propName) && auxpropData[propName] != null)
                    {
                        // Base data values show their Name when they have one, otherwise
                        // FDataValue, otherwise DataValue.
                        if (auxpropData[propName] is DynamicObject)
                        {
                            //基础资料属性
                            if (((DynamicObject)auxpropData[propName]).DynamicObjectType.Properties.ContainsKey("Name"))
                            {
                                resultData.Add(auxPropValues[key] + ":" + Convert.ToString(((DynamicObject)auxpropData[propName])["Name"]));
                            }
                            else if (((DynamicObject)auxpropData[propName]).DynamicObjectType.Properties.ContainsKey("FDataValue"))
                            {
                                resultData.Add(auxPropValues[key] + ":" + ((DynamicObject)auxpropData[propName])["FDataValue"].ToString());
                            }
                            else
                            {
                                resultData.Add(auxPropValues[key] + ":" + Convert.ToString(((DynamicObject)auxpropData[propName])["DataValue"]));
                            }
                        }
                        else if (auxpropData[propName] is bool)
                        {
                            // Boolean values are shown as the localized yes or no text.
                            resultData.Add(auxPropValues[key] + ":" + (Convert.ToBoolean(auxpropData[propName]) ? ResManager.LoadKDString("是", "004102030005356", SubSystemType.SCM) : ResManager.LoadKDString("否", "004102030005359", SubSystemType.SCM)));
                        }
                        else if (!string.IsNullOrWhiteSpace(Convert.ToString(auxpropData[propName])))
                        {
                            resultData.Add(auxPropValues[key] + ":" + Convert.ToString(auxpropData[propName]));
                        }
                    }
                }
            }
            else
            {
                // The placeholder keeps the list non-empty, and string.Join turns it into an empty
                // string.
                resultData.Add("");
            }
            return resultData;
        }

        #endregion
    }
}

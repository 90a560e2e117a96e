/*
 * Builds a barcode inventory report: for the current stock organization it reads inventory rows,
 * picks one matching barcode for each material, lot, warehouse and location, and fills the report
 * table. BuilderReportSqlAndTempTable drives the run. SetFilter copies the filter form into string
 * fields, and CreateRptTable makes a session temp table whose name is kept in tmpRptName. The
 * Get...Sql methods then queue statements in sqlArray, SetRptData runs them in one batch, and the
 * temp table is dropped. When the platform fetches a page, GetThisRptPageData turns auxiliary
 * property IDs into readable label:value text, caching lookups in auxPropValues and auxPropDatas
 * across rows.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Text;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// Server-side report service whose per-run state lives in instance fields. The filter fields
    /// are refilled by every SetFilter call, and sqlArray is emptied after each batch.
    /// </summary>
    [Description("条码库存报表服务端插件")]
    public class BarcodeInventoryRpt : SysReportBaseService
    {
        protected bool _isShowForbidMaterial;
        private string _supperFilter;
        protected FilterParameter filterParameter;
        /// <summary>
        /// Map from flex field key to display label, loaded on first use by GetAuxPropExtValues and
        /// then reused for every later row.
        /// </summary>
        private Dictionary<string, string> auxPropValues;
        private IViewService iserver;
        private FormMetadata flexMetadata;

        public override void Initialize()
        {
            base.Initialize();
            this.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
            // Columns do not come from the UI designer, so GetReportHeaders below is the only
            // column definition.
            this.ReportProperty.IsUIDesignerColumns = false;
        }


        /// <summary>
        /// 报表表头
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override Kingdee.BOS.Core.Report.ReportHeader GetReportHeaders(IRptParams filter)
        {
            // Each header key matches a column that GetRptDataSql selects into the report table.
            ReportHeader header = new ReportHeader();
            header.AddChild("FBARCODE", new LocaleValue(ResManager.LoadKDString("条码", "d7ddbdee6361443b", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FCHECKSTATUS", new LocaleValue(ResManager.LoadKDString("检验状态", "86be765f86a24198", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FBARCODEINVSTATUS", new LocaleValue(ResManager.LoadKDString("条码状态", "77f4b31d9edb4eae", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FMATERIALID", new LocaleValue(ResManager.LoadKDString("物料编码", "c08fbf9387d94def", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FMATERIALNAME", new LocaleValue(ResManager.LoadKDString("物料名称", "c714a656d9404a36", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FSPECIFICATION", new LocaleValue(ResManager.LoadKDString("规格型号", "c714a656d9404a36", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FLOT", new LocaleValue(ResManager.LoadKDString("批号", "40a970e0a6ce43ff", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FAUXPROPID", new LocaleValue(ResManager.LoadKDString("辅助属性", "40a970e0a6ce43ff", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FSTOCKNAME", new LocaleValue(ResManager.LoadKDString("仓库名称", "d9fdcc2362b144bc", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FSTOCKLOCID", new LocaleValue(ResManager.LoadKDString("仓位", "0b62ce27bcc14e88", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            header.AddChild("FBASEAVBQTY", new LocaleValue(ResManager.LoadKDString("库存量（主单位）", "3dae7539971148db", "APP_ISVPAAC2016062210550"), base.Context.UserLocale.LCID));
            return header;
        }

        /// <summary>
        /// 报表标题
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override Kingdee.BOS.Core.Report.ReportTitles GetReportTitles(IRptParams filter)
        {
            // BuildRptTitle returns an empty ReportTitles, so no title fields are set.
            return BuildRptTitle(filter);
        }

        /// <summary>
        /// 绑定报表查询过滤条件
        /// </summary>
        /// <param name="filter">打开报表用户录入的过滤条件</param>
        /// <param name="tableName">报表数据表名</param>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            // SetFilter must run first, because GetFilter and GetInsertDataSql read the fields it
            // fills.
            SetFilter(filter);

            using (new SessionScope())
            { 
                // Creates the temp table and sets tmpRptName, which every later step uses as its
                // source or target.
                CreateRptTable();
                // The Get...Sql calls only queue statements in sqlArray and execute nothing. The
                // queue order (insert, delete, select-into) is therefore the order in which
                // SetRptData runs them.
                GetInsertDataSql();
              
                // The index is created at once on the still empty temp table, before the queued
                // insert fills it.
                CreateStockBillTableIndex();
                GetDeleteDataSql();
                GetRptDataSql(tableName);
                SetRptData();
                // The temp table is dropped only after the batch has copied its rows into
                // tableName.
                DropSessionTemp(tmpRptName);
            }

          

        }

        /// <summary>
        /// 获得主表数据；
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        protected override System.Data.DataTable GetReportData(IRptParams filter)
        {
            DataTable table = base.GetReportData(filter);//获取报表数据表
            return table;
        }

        /// <summary>
        /// 实现报表数据分页
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        protected override System.Data.DataTable GetReportData(string tablename, IRptParams filter)
        {
            DataTable table = base.GetReportData(tablename, filter);
            // Only the rows of the requested page pass through GetThisRptPageData, so auxiliary
            // property lookups happen per page, not for the whole result.
            return GetThisRptPageData(table);
        }

        /// <summary>
        /// 获得报表行数
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override int GetRowsCount(IRptParams filter)
        {
            return base.GetRowsCount(filter);
        }

        /// <summary>
        /// 获取报表的数据过滤条件
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        protected override string BuilderFromWhereSQL(IRptParams filter)
        {
            string strFilter = base.BuilderFromWhereSQL(filter);
            return strFilter;
        }

        protected override string BuilderSelectFieldSQL(IRptParams filter)
        {
            string strSelect = base.BuilderSelectFieldSQL(filter);

            return strSelect;
        }

        /// <summary>
        /// 界面关闭事件
        /// </summary>
        public override void CloseReport()
        {
            base.CloseReport();
        }

        protected void SetDspInsteadColumns()
        {
        }

        protected ReportTitles BuildRptTitle(IRptParams filter)
        {
            ReportTitles reportTitles = new ReportTitles();

            return reportTitles;
        }
        /// <summary>
        /// Copies the filter form's values into the string fields that GetFilter and
        /// GetInsertDataSql read later.
        /// </summary>
        protected void SetFilter(IRptParams filter)
        {
            this.filterParameter = filter.FilterParameter;


            // FilterString is trimmed and its "$$" markers removed before it is kept in
            // _supperFilter.
            this._supperFilter = this.filterParameter.FilterString.Trim().Replace("$$", "");
            // Barcode is plain text. Convert.ToString turns a null into an empty string, which
            // GetInsertDataSql treats as no barcode filter.
            this._barCodes = Convert.ToString(this.filterParameter.CustomFilter["Barcode"]);
            // Base data fields arrive as DynamicObjects and only their Id is kept, as text. A
            // blank field becomes an empty string, which GetFilter skips.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterParameter.CustomFilter["FMATERIALID"]))
            {
                this._FMATERIALID = ((((filterParameter.CustomFilter["FMATERIALID"] as DynamicObject)["Id"])).ToString());
            }
            else
            {
                this._FMATERIALID = "";
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterParameter.CustomFilter["FLOT"]))
            {
                this._FLOT = ((((filterParameter.CustomFilter["FLOT"] as DynamicObject)["Id"])).ToString());
            }
            else
            {
                this._FLOT = "";
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterParameter.CustomFilter["FSTOCKID"]))
            {
                this._FSTOCKID = ((((filterParameter.CustomFilter["FSTOCKID"] as DynamicObject)["Id"])).ToString());
            }
            else
            {
                this._FSTOCKID = "";
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterParameter.CustomFilter["FSTOCKLOCID"]))
            {
                this._FSTOCKLOCID = ((((filterParameter.CustomFilter["FSTOCKLOCID"] as DynamicObject)["Id"])).ToString());
            }
            else
            {
                this._FSTOCKLOCID = "";
            }
        }


        protected string GetFilter()
        {
            // Starting from " 1=1 " lets each chosen field be appended with AND. With material 100
            // and warehouse 5 chosen, the result is " 1=1  AND FMATERIALID =100  AND FSTOCKID =5".
            // The condition goes inside GetInsertDataSql's inner query, so it tests the raw ID
            // columns of T_STK_INVENTORY.
            string filter = " 1=1 ";
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._FMATERIALID))
            {
                // Material, lot and warehouse Ids are parsed with Convert.ToInt64 and written as
                // numbers. An Id that is not numeric throws FormatException.
                filter = filter + string.Format(" AND FMATERIALID ={0} ", Convert.ToInt64(this._FMATERIALID.Trim()));
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._FLOT))
            {
                filter = filter + string.Format(" AND FLOT ={0}", Convert.ToInt64(this._FLOT.Trim()));
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._FSTOCKID))
            {
                filter = filter + string.Format(" AND FSTOCKID ={0}", Convert.ToInt64(this._FSTOCKID.Trim()));
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._FSTOCKLOCID))
            {
                // Location is written as a quoted string, with its single quotes doubled.
                filter = filter + string.Format(" AND FSTOCKLOCID ='{0}' ", this._FSTOCKLOCID.Replace("'", "''"));
            }

            return filter;
        }

        #region 创建存储临时表
        private void CreateStockBillTableIndex()
        {
            // The index name is fixed. The KSQL_INDEXES lookup skips creation when an index with
            // that name already exists.
            string indexName = "IDX_PrdBarCodeTrackRptTbMat";
            string sql = string.Format(" IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{0}') " +
                                      "CREATE INDEX {0} ON {1} (FMATERIALID)", indexName, this.tmpRptName
                                      );
            DBUtils.Execute(this.Context, sql);
        }


        #endregion


        #region 构建本地表数据
        /// <summary>
        /// 临时数据表
        /// </summary>
        private void CreateRptTable()
        {
            //创建报表表
            var dbType = this.Context.DatabaseType;
            string sqlCreate = "";
            // The SQL Server table fills FGUID by default with NEWID(). The other branch has no
            // default, so GetInsertDataSql supplies FGUID itself in both branches.
            if (dbType == Kingdee.BOS.DatabaseType.MS_SQL_Server)
            {
                sqlCreate = @" (FGUID VARCHAR(36) NOT NULL DEFAULT ( NEWID() ) ,      --行唯一标识
                            FBARCODE NVARCHAR(255),                             --产品条码
                            FCHECKSTATUS NVARCHAR(20),                          --检验状态
                            FBARCODEINVSTATUS NVARCHAR(20),                     --条码状态
                            FMATERIALID NVARCHAR(255),               --条码物料ID
                            FMATERIALNAME NVARCHAR(255),                        --条码物料名称
                            FSPECIFICATION  NVARCHAR(255),                      --规格型号
                            FLOT NVARCHAR(255),                            --批号文本
                            FAUXPROPID NVARCHAR(20),                            --辅助属性
                            FSTOCKNAME NVARCHAR(255),                           --仓库名称
                            FSTOCKLOCID NVARCHAR(20),                           --仓位
                            FBASEAVBQTY DECIMAL(23,10) NOT NULL DEFAULT(0)     --库存量（主单位）
            ) ";
                //将新增表名加入临时表集合，并返回新增的报表名
                this.tmpRptName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_BarcodeInventoryRptTB", sqlCreate);
            }
            else
            {
                sqlCreate = @"
                           (FGUID VARCHAR(36) NOT NULL , 
                            FBARCODE NVARCHAR(255),                             --产品条码
                            FCHECKSTATUS NVARCHAR(20),                          --检验状态
                            FBARCODEINVSTATUS NVARCHAR(20),                     --条码状态
                            FMATERIALID NVARCHAR(255),               --条码物料ID
                            FMATERIALNAME NVARCHAR(255),                        --条码物料名称
                            FSPECIFICATION  NVARCHAR(255),                      --规格型号
                            FLOT NVARCHAR(255),                            --批号文本
                            FAUXPROPID NVARCHAR(20),                            --辅助属性
                            FSTOCKNAME NVARCHAR(255),                           --仓库名称
                            FSTOCKLOCID NVARCHAR(20),                           --仓位
                            FBASEAVBQTY DECIMAL(23,10) NOT NULL DEFAULT(0)    --库存量（主单位）
            ) ";
                // CreateSessionTemplateTable returns the generated session table name, which
                // becomes tmpRptName.
                this.tmpRptName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_BarcodeInventoryRptTB", sqlCreate);
            }
        }
        #endregion

        #region 构建SQL语句
        List<string> tbNameList  = new List<string>();
        //最终返回的数据集表名
        string tmpRptName = "";
        //生成报表sql数据语句
        List<string> sqlArray = new List<string>();
        //前台传送过来的条码
        protected string _barCodes = string.Empty;
        //前台传送过来的物料
        protected string _FMATERIALID = string.Empty;
        //前台传送过来的批号
        protected string _FLOT = string.Empty;
        //前台传送过来的仓库
        protected string _FSTOCKID = string.Empty;
        //前台传送过来的仓位
        protected string _FSTOCKLOCID = string.Empty;

        //辅助属性缓存
        Dictionary<long, DynamicObject> auxPropDatas = new Dictionary<long, DynamicObject>();
        /// <summary>
        /// Queues the INSERT that fills the temp table from T_STK_INVENTORY. The inner query turns
        /// each stock row's material, lot, warehouse and location IDs into number and name text, so
        /// FMATERIALID, FLOT and FSTOCKLOCID in the temp table hold display text, not IDs. The
        /// outer query joins T_BD_BARCODEMAIN on the chosen barcode to get check status and barcode
        /// status, and applies the barcode text filter.
        /// </summary>
        private void GetInsertDataSql() 
        {
            //数据库类型
            string sqlGUID = this.Context.DatabaseType == DatabaseType.MS_SQL_Server ? "NEWID() FGUID" : "LOWER(SYS_GUID()) FGUID";
            // Only stock whose FSTOCKORGID equals the current organization is read.
            long orgId = Context.CurrentOrganizationInfo.ID; //库存组织
            string filterStr = " 1=1 ";
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_barCodes))
            {
                // The entered text may match anywhere in the code, so "123" matches "A1234".
                // Single quotes are doubled, while % and _ in the input still act as LIKE
                // wildcards.
                filterStr = string.Format(" inv.FBARCODE like '%{0}%' ", _barCodes.Replace("'", "''"));
            }
            var InsertColumns = string.Format(@"FGUID ,
                                            FBARCODE,                           
                                            FCHECKSTATUS,                         
                                            FBARCODEINVSTATUS,                    
                                            FMATERIALID,               
                                            FMATERIALNAME,                       
                                            FSPECIFICATION,                     
                                            FLOT,                           
                                            FAUXPROPID,                                        
                                            FSTOCKNAME,                          
                                            FSTOCKLOCID,                                       
                                            FBASEAVBQTY    
                                            ");

            StringBuilder sb = new StringBuilder();
            // The non-SQL Server branch is the same query in Oracle syntax: rownum=1 instead of
            // TOP 1, and SYS_GUID for the row key.
            if (Context.DatabaseType == Kingdee.BOS.DatabaseType.MS_SQL_Server)
            {
                // FBASEAVBQTY is the stock base quantity times FSTOREURNUM/FSTOREURNOM from the
                // material's stock settings, e.g. 10 × 1/2 = 5. The outer WHERE drops a row when
                // no barcode matched, when the result is 0, or when it is NULL because there is no
                // settings row, since NULL <> 0 is not true. If tmpRptName were empty, the
                // statement would target TM_ProductBarCodeTrackRptTB.
                sb.AppendFormat(@"/*dialect*/ INSERT INTO {0} ({1})
                SELECT {2},
                inv.FBARCODE,
                BAR.FCHECKSTATUS, --检验状态
                BAR.FBARCODEINVSTATUS,  --条码状态     
                inv.FMATERIALID,
                inv.FMATERIALNAME,
                inv.FSPECIFICATION,
                inv.FLOT, 
                inv.FAUXPROPID,
                inv.FSTOCKNAME  ,
                inv.FSTOCKLOCID,                          
                inv.FBASEAVBQTY  
                FROM(
                SELECT                 
                FBARCODE=(SELECT TOP 1 FBARCODE FROM T_BD_BARCODEMAIN AS BC  WHERE STK.FMATERIALID=BC.FMATERIALID AND STK.FLOT=BC.FLOT AND STK.FSTOCKID=BC.FSTOCKID AND STK.FSTOCKLOCID=BC.FSTOCKLOCID ),
                FMATERIALID=(SELECT TOP 1 FNUMBER FROM T_BD_MATERIAL WHERE FMATERIALID=STK.FMATERIALID), 						  --条码物料ID
                FMATERIALNAME=(SELECT TOP 1 FNAME FROM T_BD_MATERIAL_L WHERE FMATERIALID=STK.FMATERIALID),                        --条码物料名称
                FSPECIFICATION=(SELECT TOP 1 FSPECIFICATION FROM T_BD_MATERIAL_L WHERE FMATERIALID=STK.FMATERIALID ),                      --规格型号
                FLOT=(SELECT TOP 1 FNAME  FROM T_BD_LOTMASTER_L WHERE FLOTID=STK.FLOT),                            --批号文本
                STK.FAUXPROPID ,  --辅助属性 
                FSTOCKNAME=(SELECT TOP 1 FNAME FROM T_BD_STOCK_L WHERE FSTOCKID=STK.FSTOCKID),--仓库                  
                FSTOCKLOCID=(SELECT TOP 1 FNAME FROM T_BAS_FLEXVALUESENTRY_L  WHERE FPKID=STK.FSTOCKLOCID),                            --仓位
                --FBASEAVBQTY                           --库存量（主单位）
                FBASEAVBQTY=(STK.FBASEQTY *( SELECT TOP 1 (FSTOREURNUM/FSTOREURNOM) FROM  t_BD_MaterialStock WHERE FMATERIALID=STK.FMATERIALID ))
                FROM T_STK_INVENTORY  STK WHERE  STK.FSTOCKORGID={3} AND {4} ) AS inv  INNER JOIN T_BD_BARCODEMAIN BAR ON BAR.FBARCODE=inv.FBARCODE
                WHERE inv.FBARCODE IS NOT NULL AND inv.FBASEAVBQTY <> 0 AND {5}
                ", ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.tmpRptName) ? "TM_ProductBarCodeTrackRptTB" : this.tmpRptName, InsertColumns, sqlGUID, orgId, GetFilter(), filterStr);
            }
            else
            {
                sb.AppendFormat(@"/*dialect*/ INSERT INTO {0} ({1})
                SELECT {2},
                inv.FBARCODE,
                BAR.FCHECKSTATUS,
                BAR.FBARCODEINVSTATUS,     
                inv.FMATERIALID,
                inv.FMATERIALNAME,
                inv.FSPECIFICATION,
                inv.FLOT, 
                inv.FAUXPROPID,
                inv.FSTOCKNAME  ,
                inv.FSTOCKLOCID,                          
                inv.FBASEAVBQTY  
                FROM(
                SELECT                 
                (SELECT FBARCODE FROM T_BD_BARCODEMAIN  WHERE STK.FMATERIALID=T_BD_BARCODEMAIN.FMATERIALID AND STK.FLOT=T_BD_BARCODEMAIN.FLOT AND STK.FSTOCKID=T_BD_BARCODEMAIN.FSTOCKID AND STK.FSTOCKLOCID=T_BD_BARCODEMAIN.FSTOCKLOCID AND rownum=1) AS FBARCODE,
                (SELECT FNUMBER FROM T_BD_MATERIAL WHERE FMATERIALID=STK.FMATERIALID AND rownum=1) FMATERIALID , 						  --条码物料ID
                (SELECT FNAME FROM T_BD_MATERIAL_L WHERE FMATERIALID=STK.FMATERIALID AND rownum=1) FMATERIALNAME,                        --条码物料名称
                (SELECT FSPECIFICATION FROM T_BD_MATERIAL_L WHERE FMATERIALID=STK.FMATERIALID  AND rownum=1) FSPECIFICATION,                      --规格型号
                (SELECT FNAME  FROM T_BD_LOTMASTER_L WHERE FLOTID=STK.FLOT AND rownum=1) FLOT,                            --批号文本
                STK.FAUXPROPID ,  --辅助属性 
                (SELECT FNAME FROM T_BD_STOCK_L WHERE FSTOCKID=STK.FSTOCKID AND rownum=1) FSTOCKNAME ,--仓库                  
                (SELECT FNAME FROM T_BAS_FLEXVALUESENTRY_L  WHERE FPKID=STK.FSTOCKLOCID AND rownum=1) FSTOCKLOCID,                            --仓位
                (STK.FBASEQTY *( SELECT (FSTOREURNUM/FSTOREURNOM) FROM  t_BD_MaterialStock WHERE FMATERIALID=STK.FMATERIALID  AND rownum=1)) FBASEAVBQTY
                FROM T_STK_INVENTORY  STK WHERE  STK.FSTOCKORGID={3} AND {4} ) inv  INNER JOIN T_BD_BARCODEMAIN BAR ON BAR.FBARCODE=inv.FBARCODE
                WHERE inv.FBARCODE IS NOT NULL AND inv.FBASEAVBQTY <> 0 AND {5} 
                ", ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.tmpRptName) ? "TM_ProductBarCodeTrackRptTB" : this.tmpRptName, InsertColumns, sqlGUID, orgId, GetFilter(), filterStr);
            }
            // This ordering only affects insert order, because GetRptDataSql numbers the rows by
            // ascending barcode on its own.
            sb.Append(" ORDER BY inv.FBARCODE DESC");
            sqlArray.Add(sb.ToString());
            sb.Clear();
        }

        /// <summary>
        /// Queues a SELECT ... INTO that copies every temp row into the report table tableName.
        /// FIDENTITYID numbers the rows 1, 2, 3 … by ascending FBARCODE, and FGUID is not copied.
        /// </summary>
        private void GetRptDataSql(string tableName)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(@"
                                SELECT ROW_NUMBER() OVER(ORDER BY FBARCODE ASC) FIDENTITYID,
                                FBARCODE,                           
                                FCHECKSTATUS,                         
                                FBARCODEINVSTATUS,                    
                                FMATERIALID,               
                                FMATERIALNAME,                       
                                FSPECIFICATION,                     
                                FLOT,                           
                                FAUXPROPID,                                        
                                FSTOCKNAME,                          
                                FSTOCKLOCID,                                       
                                FBASEAVBQTY      
                                INTO {0} FROM {1} ", tableName, this.tmpRptName).AppendLine();
            sqlArray.Add(sb.ToString());
            sb.Clear();
        }

        private void GetDeleteDataSql()
        {
            StringBuilder sb = new StringBuilder();
            // Removes temp rows that have no row with the same FGUID satisfying the condition
            // placed in {1}. With " 1=1 ", each row's non-null FGUID matches itself, so the row
            // stays.
            sb.AppendFormat(@"/*dialect*/
                    DELETE FROM {0} WHERE NOT EXISTS (SELECT 1 FROM {0} b WHERE {0}.FGUID = b.FGUID AND {1} ) ", this.tmpRptName, " 1=1 ").AppendLine();
            sqlArray.Add(sb.ToString());
            sb.Clear();
        }

        #endregion

        #region 数据处理

        private void SetRptData()
        {
            // Runs every queued statement in one batch, in queue order. The list is then cleared
            // so a later run does not repeat them.
            DBUtils.ExecuteBatch(this.Context,sqlArray, this.sqlArray.Count);
            this.sqlArray.Clear();
        }

        protected void DropSessionTemp(string tableName)
        {
            // tmpRptName starts as an empty string, and a blank name means there is no table to
            // drop.
            if (!string.IsNullOrWhiteSpace(tableName))
            {
                DBUtils.DropSessionTemplateTable(base.Context, tableName);
                tableName = "";
            }
        }

        /// <summary>
        /// 设置报表转换列字段
        /// </summary>
        /// <param name="dtPageData"></param>
        /// <returns></returns>
        private DataTable GetThisRptPageData(DataTable dtPageData)
        {
            // Rows are changed in place. An aux property ID of 0 becomes empty text. A positive ID
            // with a material becomes label:value pairs joined by ";", e.g. "Color:Red;Size:L".
            // NULL or negative IDs are left as they are.
            for (int i = 0; i < dtPageData.Rows.Count; i++)
            {
                // The DBNull check must come first, because Convert.ToInt64 cannot convert DBNull.
                // The column is NVARCHAR, so the ID is parsed from text.
                if (dtPageData.Rows[i]["FAUXPROPID"] != DBNull.Value && Convert.ToInt64(dtPageData.Rows[i]["FAUXPROPID"]) == 0)
                {
                    dtPageData.Rows[i]["FAUXPROPID"] = "";
                }
                else if (dtPageData.Rows[i]["FAUXPROPID"] != DBNull.Value &&
                         dtPageData.Rows[i]["FMATERIALID"] != DBNull.Value &&
                       Convert.ToInt64(dtPageData.Rows[i]["FAUXPROPID"]) > 0)
                {
                    // The two caches are passed by ref, so whatever GetAuxPropExtValues loads is
                    // kept for the next row.
                    dtPageData.Rows[i]["FAUXPROPID"] = String.Join(";",
                        GetAuxPropExtValues(
                            base.Context
                            , flexMetadata
                            , iserver
                            , ref auxPropValues
                            , ref auxPropDatas
                            , Convert.ToInt64(dtPageData.Rows[i]["FAUXPROPID"]))
                            );
                }
                
            }

            return dtPageData;
        }


        /// <summary>
        /// Turns one auxiliary property ID into a list of "label:value" strings. The label map is
        /// loaded once through the ref parameter. Loaded property records are cached in
        /// auxPropDatas by ID, so an ID repeated across rows is loaded once. An ID of 0 or less, or
        /// an empty label map, gives a single empty string, which joins to "".
        /// </summary>
        public List<String> GetAuxPropExtValues(Context ctx, FormMetadata flexMetadata, IViewService iserver, ref Dictionary<string, string> auxPropValues, ref Dictionary<long, DynamicObject> auxPropDatas, long axupropID)
        {
            if (auxPropValues == null)
            {
                auxPropValues = BarCodeCommonServiceHelper.GetFlexValues(ctx, 1);
            }
            if (flexMetadata == null)
            {
                var srv = ServiceFactory.GetService<IMetaDataService>(ctx);
                // When no metadata is passed in, the BD_FLEXSITEMDETAILV form metadata and the
                // view service used by LoadSingle below are fetched here.
                flexMetadata = (FormMetadata)srv.Load(ctx, "BD_FLEXSITEMDETAILV", true);
                iserver = ServiceFactory.GetService<IViewService>(ctx);
            }
            List<String> result2 = new List<String>();

            if (axupropID > 0 && auxPropValues.Count > 0)
            {
                DynamicObject auxPropData = null;
                // On a cache miss the record is loaded and stored under its ID.
                auxPropDatas.TryGetValue(axupropID, out auxPropData);
                if (auxPropData == null)
                {
                    auxPropData = iserver.LoadSingle(ctx, axupropID, flexMetadata.BusinessInfo.GetDynamicObjectType());
                    auxPropDatas[axupropID] = auxPropData;
                }
                foreach (String key in auxPropValues.Keys)
                {
                    // Each key has one leading character before the property name, and Substring
                    // drops it, so key "XAB" looks up property "AB". A field missing from the
                    // record, or holding null, adds nothing.
                    String fieldName = key.Substring(1, key.Length - 1);
                    if (auxPropData.DynamicObjectType.Properties.ContainsKey(fieldName)
                        && auxPropData[fieldName] != null)
                    {
                        // A referenced object shows its Name if it has one, otherwise FDataValue,
                        // otherwise DataValue.
                        if (auxPropData[fieldName] is DynamicObject)
                        {
                            if (((DynamicObject)auxPropData[fieldName]).DynamicObjectType.Properties.ContainsKey("Name"))
                            {
                                result2.Add(auxPropValues[key] + ":" + Convert.ToString(((DynamicObject)auxPropData[fieldName])["Name"]));
                            }
                            else if (((DynamicObject)auxPropData[fieldName]).DynamicObjectType.Properties.ContainsKey("FDataValue"))
                            {
                                result2.Add(auxPropValues[key] + ":" + ((DynamicObject)auxPropData[fieldName])["FDataValue"].ToString());
                            }
                            else
                            {
                                result2.Add(auxPropValues[key] + ":" + Convert.ToString(((DynamicObject)auxPropData[fieldName])["DataValue"]));
                            }
                        }
                        else if (auxPropData[fieldName] is bool)
                        {
                            // Booleans are shown as the localized yes or no text.
                            result2.Add(auxPropValues[key] + ":" + (Convert.ToBoolean(auxPropData[fieldName]) ? ResManager.LoadKDString("是", "004102030005356", Kingdee.BOS.Resource.SubSystemType.BASE) : ResManager.LoadKDString("否", "004102030005359", Kingdee.BOS.Resource.SubSystemType.BASE)));
                        }
                        else if (!String.IsNullOrWhiteSpace(Convert.ToString(auxPropData[fieldName])))
                        {
                            // Any other value is added only when its text is not blank.
                            result2.Add(auxPropValues[key] + ":" + Convert.ToString(auxPropData[fieldName]));
                        }
                    }
                }
            }
            else
            {
                result2.Add("");
            }
            return result2;
        }
        #endregion
    }
}

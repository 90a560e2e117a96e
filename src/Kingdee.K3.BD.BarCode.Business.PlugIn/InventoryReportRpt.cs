/*
 * Builds a stock-count status report with one row per barcode count list, count number, warehouse,
 * location, material and lot, showing book, scanned, remaining, counted and difference quantities.
 * BuilderReportSqlAndTempTable joins material count-job entries with scanned barcode inventory
 * entries and writes the whole result into the report table the framework names, adding a sequence
 * column ordered by the user's sort. GetReportData then reads pages of that table by the sequence
 * column, fills in location names in memory and renumbers the rows. Headers, titles and summed
 * columns come straight from the filter parameters. On Oracle the rows first go into a generated
 * staging table, which is copied into the report table and then dropped.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Stock.Report;
using Kingdee.K3.SCM.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
	/// <summary>
	/// 盘点情况报表 服务端插件
	/// </summary>
	[HotUpdate]
	[Description("盘点情况报表 服务端插件")]
	public class InventoryReportRpt : SysReportBaseService
	{
		/// <summary>
		/// Cache of location display values. It is passed by ref into
		/// RptCommon.GetStockLocExtValues on every lookup, so later rows and pages of this service
		/// instance share it.
		/// </summary>
		protected Dictionary<string, KeyValuePair<string, string>> stockLocValues;

		/// <summary>
		/// Location flex-field metadata, handed unchanged to RptCommon.GetStockLocExtValues for
		/// each location lookup.
		/// </summary>
		protected FormMetadata flexStockLocMetadata;

		/// <summary>
		/// Location data keyed by location ID. It starts empty and is passed by ref to the same
		/// helper as stockLocValues, which decides what goes in it.
		/// </summary>
		protected Dictionary<long, DynamicObject> stockLocDatas = new Dictionary<long, DynamicObject>();

		/// <summary>
		/// View service that is only passed through to RptCommon.GetStockLocExtValues.
		/// </summary>
		protected IViewService iserver;

		/// <summary>
		/// Name of the staging table, used only on Oracle. BuilderReportSqlAndTempTable replaces
		/// this default with a generated temporary name before creating the table.
		/// </summary>
		private string tmpRptName = "TM_InventoryReportRptTB";

		/// <summary>
		/// 初始化
		/// </summary>
		public override void Initialize()
		{
			base.Initialize();
			base.ReportProperty.ReportName = new LocaleValue(ResManager.LoadKDString("盘点情况报表", "b7aca3455b1d4989", "APP_ISVPAAC2016062210550", new object[0]), base.Context.UserLocale.LCID);
			base.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
			// Columns are taken from the filter's ColumnInfo in GetReportHeaders, not from a
			// designer layout.
			base.ReportProperty.IsUIDesignerColumns = false;
			// Leaves building and filling the report table to BuilderReportSqlAndTempTable in this
			// class.
			IsCreateTempTableByPlugin = true;
		}

		/// <summary>
		/// 报表表头
		/// </summary>
		/// <param name="filter">过滤条件</param>
		/// <returns></returns>
		public override ReportHeader GetReportHeaders(IRptParams filter)
		{
			ReportHeader reportHeader = new ReportHeader();
			// Each chosen column becomes a header with its field name, caption and type. ColIndex
			// keeps the column order the user picked.
			foreach (ColumnField item in filter.FilterParameter.ColumnInfo)
			{
				ListHeader listHeader = reportHeader.AddChild(item.FieldName, item.Caption, item.ColType, true);
				listHeader.Index = item.ColIndex;
			}
			return reportHeader;
		}

		/// <summary>
		/// 报表页眉
		/// </summary>
		/// <param name="filter">过滤条件</param>
		/// <returns>报表头部</returns>
		public override ReportTitles GetReportTitles(IRptParams filter)
		{
			ReportTitles reportTitles = new ReportTitles();
			DynamicObject customFilter = filter.FilterParameter.CustomFilter;
			// A title is added only when the filter field exists and holds a value. The text
			// filters are also skipped when empty, so a blank bill number adds no title.
			if (DynamicObjectUtils.Contains(customFilter, "FOrgId") && customFilter["FOrgId"] != null)
			{
				DynamicObject org = customFilter["FOrgId"] as DynamicObject;
				reportTitles.AddTitle("FOrgId", Convert.ToString(org["Name"]));
			}
			if (DynamicObjectUtils.Contains(customFilter, "FBillNo") && customFilter["FBillNo"] != null)
			{
				string billNo = customFilter["FBillNo"].ToString();
				if (!string.IsNullOrEmpty(billNo))
				{
					reportTitles.AddTitle("FBillNo", billNo);
				}
			}
			if (DynamicObjectUtils.Contains(customFilter, "FStockCountNumber") && customFilter["FStockCountNumber"] != null)
			{
				string stockCountNumber = customFilter["FStockCountNumber"].ToString();
				if (!string.IsNullOrEmpty(stockCountNumber))
				{
					reportTitles.AddTitle("FStockCountNumber", stockCountNumber);
				}
			}
			// The material title appears only when a material object is selected, and it shows
			// that material's number.
			DynamicObject material = customFilter["FMaterialNumber"] as DynamicObject;
			if (material != null)
			{
				reportTitles.AddTitle("FMaterialNumber", Convert.ToString(material["Number"]));
			}
			return reportTitles;
		}

		/// <summary>
		/// 获取合计的字段
		/// </summary>
		/// <param name="filter"></param>
		/// <returns></returns>
		public override List<Kingdee.BOS.Core.Report.SummaryField> GetSummaryColumnInfo(IRptParams filter)
		{
			List<Kingdee.BOS.Core.Report.SummaryField> list = new List<Kingdee.BOS.Core.Report.SummaryField>();
			// Every summary row chosen in the filter is totalled with SUM. No other aggregate is
			// offered.
			foreach (Kingdee.BOS.Core.CommonFilter.SummaryField summaryRow in filter.FilterParameter.SummaryRows)
			{
				list.Add(new Kingdee.BOS.Core.Report.SummaryField(summaryRow.FieldName, BOSEnums.Enu_SummaryType.SUM));
			}
			return list;
		}

		protected override DataTable GetReportData(string tablename, IRptParams filter)
		{
			// Checks for a first row. An empty report table is returned as is, so the paging
			// queries below never run against an empty table.
			string sql = $"SELECT TOP 1 * FROM {tablename} ";
			DataTable firstRowTable = DBUtils.ExecuteDataSet(base.Context, sql).Tables[0];
			if (firstRowTable.Rows == null || firstRowTable.Rows.Count < 1)
			{
				return firstRowTable;
			}
			string groupLevelFieldName = base.ReportProperty.GroupSummaryInfoData.GroupLevelFieldName;
			long startRow = filter.StartRow;
			long endRow = filter.EndRow;
			// An EndRow of -1 asks for the whole table, with no paging.
			if (endRow == -1)
			{
				sql = $" SELECT * FROM {tablename} ";
			}
			else
			{
				// When only group rows count as visible rows (sum-only queries, or hidden subtotal
				// or grand-total rows) and grouping is set, the page bounds are converted from
				// group-row positions into identity values.
				if ((filter.IsOnlyQuerySumData || IsNoDspSubtotalRow(filter) || IsNoDspSumtotalRow(filter)) && !string.IsNullOrWhiteSpace(filter.FilterParameter.GroupbyString))
				{
					ConvertStartEndRow(tablename, groupLevelFieldName, ref startRow, ref endRow);
				}
				// Both bounds are -1 only when ConvertStartEndRow found the page starting past the
				// last group row. WHERE 1 <> 1 then returns the columns with no rows.
				if (startRow < 0 && endRow < 0)
				{
					sql = $"SELECT * FROM {tablename} WHERE 1 <> 1";
				}
				else
				{
					// The lower bound is the largest identity at or below startRow, or startRow
					// itself when there is none. For example, with identities 1 to 30, startRow 11
					// and endRow 20 read identities 11 through 20.
					sql = $" SELECT * FROM {tablename} t0 WHERE {base.ReportProperty.IdentityFieldName} BETWEEN \r\n                (SELECT ISNULL(MAX({base.ReportProperty.IdentityFieldName}),{startRow.ToString()}) FROM {tablename} WHERE {base.ReportProperty.IdentityFieldName} <= {startRow.ToString()})  AND {endRow.ToString()} ";
				}
			}
			DataTable pageTable = DBUtils.ExecuteDataSet(base.Context, sql).Tables[0];
			// Clone copies only the column layout, so resultTable starts empty and receives the
			// page rows further down.
			DataTable resultTable = pageTable.Clone();
			resultTable.TableName = "tmp_" + resultTable.TableName;
			if (pageTable == null || pageTable.Rows.Count == 0)
			{
				return pageTable;
			}
			// An empty filter selects every row, and sorting by identity makes the renumbering
			// below follow table order.
			DataRow[] rows = pageTable.Select("", base.ReportProperty.IdentityFieldName);
			for (int i = 0; i < rows.Length; i++)
			{
				// The build SQL writes location names as ''. Rows with a positive location ID get
				// their display text from RptCommon.GetStockLocExtValues, which shares the cached
				// values across rows.
				if (rows[i]["FSTOCKLOCID"] != DBNull.Value && Convert.ToInt64(rows[i]["FSTOCKLOCID"]) > 0)
				{
					rows[i]["FSTOCKLOCNAME"] = RptCommon.GetStockLocExtValues(base.Context, flexStockLocMetadata, iserver, ref stockLocValues, ref stockLocDatas, Convert.ToInt64(rows[i]["FSTOCKLOCID"]));
				}
			}
			// Drops any row below startRow. After ConvertStartEndRow, startRow holds an identity
			// value rather than a position.
			DataRow[] pageRows = (from w in rows
			where Convert.ToInt32(w[base.ReportProperty.IdentityFieldName]) >= startRow
			select w).ToArray();
			// Renumbers the kept rows from the requested StartRow. For example, if group
			// conversion turned positions 2 to 3 into identities 7 to 12, the six rows read come
			// back numbered 2 through 7.
			long rowSeq = filter.StartRow;
			DataRow[] rowsToImport = pageRows;
			foreach (DataRow dataRow in rowsToImport)
			{
				dataRow[base.ReportProperty.IdentityFieldName] = rowSeq;
				resultTable.ImportRow(dataRow);
				rowSeq++;
			}
			return resultTable;
		}

		private void ConvertStartEndRow(string tablename, string sumGroupKey, ref long startRow, ref long endRow)
		{
			// Counts the group rows, which are the rows whose group-level field is greater than 0.
			string sql = " SELECT ISNULL(COUNT(1), 0) FCNT FROM " + tablename + " WHERE " + sumGroupKey + " > 0 ";
			List<SqlParam> list = new List<SqlParam>();
			int groupRowCount = DBUtils.ExecuteScalar(base.Context, sql, 0, list.ToArray());
			// A page starting past the last group row gets -1 for both bounds. For example, with 4
			// group rows and startRow 5, GetReportData then returns no rows.
			if (startRow > groupRowCount)
			{
				startRow = -1L;
				endRow = -1L;
				return;
			}
			// Finds the identity of the Nth group row in identity order. The placeholders are {0}
			// the identity column, {1} N, {2} the table and {3} the group-level field.
			sql = " SELECT MAX({0}) FROM (SELECT TOP {1} {0} FROM {2} WHERE {3} > 0  ORDER BY {0} ) T1 ";
			// A startRow of 1 or less is left unchanged. Otherwise the old value is passed as the
			// scalar default.
			if (startRow > 1)
			{
				startRow = DBUtils.ExecuteScalar(base.Context, string.Format(sql, base.ReportProperty.IdentityFieldName, startRow.ToString(), tablename, sumGroupKey), startRow);
			}
			// Example: with group-row identities 3, 7, 12 and 20, startRow 2 and endRow 3 become 7
			// and 12. An endRow of 9 takes TOP 9, returns all four rows and gives 20.
			if (endRow != -1)
			{
				endRow = DBUtils.ExecuteScalar(base.Context, string.Format(sql, base.ReportProperty.IdentityFieldName, endRow.ToString(), tablename, sumGroupKey), endRow);
			}
		}

		public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
		{
			// seqColumn is the base KSQL_SEQ text formatted with the sort order. The outer SELECT
			// lists FIDENTITYID, and among T4's columns only this expression can supply it.
			string filterWhere = GetFilterWhere(filter);
			string seqColumn = string.Format(KSQL_SEQ, OrderColumn(filter));
			// The session scope wraps every statement below: the Oracle staging create, the main
			// insert or select, the copy and the drop.
			using (new SessionScope())
			{
				if (base.Context.DatabaseType == DatabaseType.Oracle)
				{
					// Oracle gets a generated table name and an explicitly created table. Its
					// INSERT INTO has no column list, so it fills the columns by position.
					tmpRptName = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>().CreateTemporaryTableName(base.Context, 1)[0];
					CreateRptTable(tmpRptName);
				}
				StringBuilder stringBuilder = new StringBuilder();
				// The statement is assembled per database. Oracle uses INSERT INTO the staging
				// table, while other databases use SELECT ... INTO tableName, which creates the
				// report table from the query.
				stringBuilder.AppendLine("/*dialect*/ ");
				if (base.Context.DatabaseType == DatabaseType.Oracle)
				{
					stringBuilder.AppendLine($"INSERT INTO {tmpRptName} ");
				}
				// These nineteen columns must stay in the same order as the definition in
				// CreateRptTable, because the Oracle insert matches them by position.
				stringBuilder.AppendLine("SELECT \r\n                                         FBILLNO -- 单据编号\r\n                                        ,FSTOCKCOUNTNUMBER -- 盘点单号\r\n                                        ,FORGNAME -- 组织\r\n                                        ,FSTOCKID -- 仓库ID\r\n                                        ,FSTOCKNUMBER -- 仓库编码\r\n                                        ,FSTOCKNAME -- 仓库名称\r\n                                        ,FSTOCKLOCID -- 仓位ID\r\n                                        ,FSTOCKLOCNUMBER -- 仓位编码\r\n                                        ,FSTOCKLOCNAME -- 仓位名称\r\n                                        ,FMATERIALNUMBER -- 物料编码\r\n                                        ,FMATERIALNAME -- 物料名称\r\n                                        ,FLOTTEXT -- 批号\r\n                                        ,FACCTQTY-- 账存数量\r\n                                        ,FUNQTY -- 未盘数量\r\n                                        ,FQTY -- 已盘数量\r\n                                        ,FCOUNTQTY -- 实盘数量\r\n                                        ,FDIFFQTY-- 差异数量\r\n                                        ,FCREATEDATE -- 创建时间\r\n                                        ,FIDENTITYID\r\n                                        ");
				if (base.Context.DatabaseType != DatabaseType.Oracle)
				{
					stringBuilder.AppendLine($"INTO {tableName} ");
				}
				// T4 adds the sequence column and removes duplicate rows. T3 still carries FORGID
				// and FMATERIALID so the filter built by GetFilterWhere can test them, and the
				// outer list drops both.
				stringBuilder.AppendLine($" FROM \r\n                            (\r\n                                SELECT DISTINCT\r\n                                                FBILLNO -- 单据编号\r\n                                                ,FSTOCKCOUNTNUMBER -- 盘点单号\r\n                                                ,FORGID -- 组织ID\r\n                                                ,FORGNAME -- 组织\r\n                                                ,FSTOCKID -- 仓库ID\r\n                                                ,FSTOCKNUMBER -- 仓库编码\r\n                                                ,FSTOCKNAME -- 仓库名称\r\n                                                ,FSTOCKLOCID -- 仓位ID\r\n                                                ,FSTOCKLOCNUMBER -- 仓位编码\r\n                                                ,FSTOCKLOCNAME -- 仓位名称\r\n                                                ,FMATERIALID -- 物料ID\r\n                                                ,FMATERIALNUMBER -- 物料编码\r\n                                                ,FMATERIALNAME -- 物料名称\r\n                                                ,FLOTTEXT -- 批号\r\n                                                ,FACCTQTY-- 账存数量\r\n                                                ,FUNQTY -- 未盘数量\r\n                                                ,FQTY -- 已盘数量\r\n                                                ,FCOUNTQTY -- 实盘数量\r\n                                                ,FDIFFQTY-- 差异数量\r\n                                                ,FCREATEDATE -- 创建时间\r\n                                                ,{seqColumn}\r\n                                    FROM (\r\n                                        SELECT \r\n        \t                                BID.FBILLNO -- 单据编号\r\n        \t                                ,BID.FSTOCKCOUNTNUMBER -- 盘点单号\r\n        \t                                ,BID.FORGID -- 组织ID\r\n        \t                                ,OL.FNAME AS FORGNAME -- 组织\t\t\t\t\r\n                                            ,T2.FSTOCKID -- 仓库ID\r\n        \t                                ,T2.FSTOCKNUMBER -- 仓库编码\r\n        \t                                ,T2.FSTOCKNAME -- 仓库名称\r\n        \t                                ,T2.FSTOCKLOCID -- 仓位ID\r\n        \t                                ,T2.FSTOCKLOCNUMBER -- 仓位编码\r\n        \t                                ,T2.FSTOCKLOCNAME -- 仓位名称\r\n        \t                                ,T2.FMATERIALID -- 物料ID\r\n        \t                                ,T2.FMATERIALNUMBER -- 物料编码\r\n        \t                                ,T2.FMATERIALNAME -- 物料名称\r\n        \t                                ,T2.FLOT_Text AS FLOTTEXT -- 批号\t\t\r\n                                    ");
				string qtyColumns = ",ISNULL(CIE.FACCTQTY,0) AS FACCTQTY -- 账存数量\r\n        \t                                ,CASE WHEN ISNULL(CIE.FACCTQTY,0) - SUM(CAST(ISNULL(BIDE.FQTY,0) AS INT)) > 0 THEN  ISNULL(CIE.FACCTQTY,0) - SUM(CAST(ISNULL(BIDE.FQTY,0) AS INT))\r\n        \t                                ELSE 0 END\r\n        \t                                AS FUNQTY -- 未盘数量\r\n        \t                                ,SUM(ISNULL(BIDE.FQTY,0)) AS FQTY -- 已盘数量\r\n        \t                                ,ISNULL(CIE.FCOUNTQTY,0) AS FCOUNTQTY -- 实盘数量\r\n        \t                                ,ISNULL(CIE.FACCTQTY,0) - ISNULL(CIE.FCOUNTQTY,0) AS FDIFFQTY-- 差异数量\r\n                                            ,C.FCREATEDATE -- 创建时间\r\n                                            ";
				if (base.Context.DatabaseType == DatabaseType.Oracle)
				{
					// Oracle takes NVL in place of ISNULL. This quantity block is the only part of
					// the statement containing ISNULL, so it is the only part rewritten.
					stringBuilder.AppendLine(qtyColumns.Replace("ISNULL", "NVL"));
				}
				else
				{
					stringBuilder.AppendLine(qtyColumns);
				}
				// T1 merges two sources: count-job entries, and barcode entries flagged
				// FISINVENTORY = 1 mapped to their count job's ID and bill number. UNION removes
				// identical keys, so a material, warehouse, location and lot found on both sides
				// appears once. Location number and name are left as '' here.
				stringBuilder.AppendLine("FROM (\r\n        \t                                SELECT T1.FID\r\n        \t                                ,T1.FBILLNO\r\n        \t                                ,SO.FSTOCKID -- 仓库ID\r\n        \t                                ,SO.FNUMBER AS FSTOCKNUMBER -- 仓库编码\r\n        \t                                ,SOL.FNAME AS FSTOCKNAME -- 仓库名称\r\n        \t                                ,T1.FSTOCKLOCID -- 仓位ID\r\n        \t                                --,FVE.FNUMBER AS FSTOCKLOCNUMBER -- 仓位编码\r\n        \t                                ,'' AS FSTOCKLOCNUMBER -- 仓位编码\r\n        \t                                --,FVEL.FNAME AS FSTOCKLOCNAME -- 仓位名称\r\n        \t                                ,'' AS FSTOCKLOCNAME -- 仓位名称\r\n        \t                                ,M.FMATERIALID -- 物料ID\r\n        \t                                ,M.FNUMBER AS FMATERIALNUMBER -- 物料编码\r\n        \t                                ,ML.FNAME AS FMATERIALNAME -- 物料名称\r\n        \t                                ,T1.FLOT_Text -- 批号\t\t\r\n\r\n        \t                                FROM (\r\n        \t\t                                SELECT\r\n        \t\t                                CI.FID -- 物料盘点作业ID\r\n        \t\t                                ,CI.FBILLNO -- 物料盘点作业单号\r\n        \t\t                                ,CIE.FMATERIALID -- 物料ID\r\n        \t\t                                ,CIE.FSTOCKID -- 仓库ID\r\n        \t\t                                ,CIE.FSTOCKLOCID -- 仓位ID\r\n                                                , CIE.FLOT_TEXT-- 批号\r\n                                                FROM T_STK_STKCOUNTINPUT CI-- 物料盘点作业\r\n                                                LEFT JOIN T_STK_STKCOUNTINPUTENTRY CIE ON CI.FID = CIE.FID-- 物料盘点作业.明细信息\r\n                                                WHERE CIE.FMATERIALID IS NOT NULL\r\n\r\n                                                UNION\r\n\r\n                                                SELECT\r\n                                                CI.FID-- 物料盘点作业ID\r\n                                                , CI.FBILLNO-- 物料盘点作业单号\r\n                                                , BIDE.FMATERIALID-- 物料ID\r\n                                                , BIDE.FINVENTORYSTOCKID AS FSTOCKID-- 仓库ID\r\n                                                , BIDE.FINVENTORYSTOCKLOCID AS FSTOCKLOCID-- 仓位ID\r\n                                                ");
				if (base.Context.DatabaseType == DatabaseType.Oracle)
				{
					// On Oracle the barcode lot text is cast to NVARCHAR2(255) before it joins the
					// UNION with the count-entry lot column.
					stringBuilder.AppendLine(",CAST(BIDE.FINVENTORYLOT_TEXT AS NVARCHAR2(255)) AS FLOT_TEXT ");
				}
				else
				{
					stringBuilder.AppendLine(", BIDE.FINVENTORYLOT_TEXT AS FLOT_TEXT ");
				}
				// Material and warehouse names use the user's locale. T2 is joined back to the
				// count entries and the scanned barcode lines on bill, material, warehouse,
				// location and lot, so book and count quantities and the scanned sum come from
				// matching lines. GROUP BY gives one row per barcode list, count number,
				// organization, item key, book and count quantity, and scheme creation date, and
				// the filter applies to the grouped T3.
				stringBuilder.AppendLine($@"
                                                FROM T_BD_BARCODEINVENTORYDATA BID-- 条码盘点清单

                                                LEFT JOIN T_BD_BARCODEINVENTORYDATAENTRY BIDE ON BID.FID = BIDE.FID AND BIDE.FISINVENTORY = 1--条码盘点清单.条码明细

                                                LEFT JOIN T_STK_STKCOUNTINPUT CI ON BID.FSTOCKCOUNTID = CI.FID-- 物料盘点作业

                                                WHERE BIDE.FMATERIALID IS NOT NULL
                                            ) T1
        	                                LEFT JOIN T_BD_MATERIAL M ON T1.FMATERIALID = M.FMATERIALID -- 物料
        	                                LEFT JOIN T_BD_MATERIAL_L ML ON M.FMATERIALID = ML.FMATERIALID AND ML.FLOCALEID = {base.Context.UserLocale.LCID} -- 物料（多语言）

        	                                LEFT JOIN T_BD_STOCK SO ON SO.FSTOCKID = T1.FSTOCKID -- 仓库
        	                                LEFT JOIN T_BD_STOCK_L SOL ON SO.FSTOCKID = SOL.FSTOCKID AND SOL.FLOCALEID = {base.Context.UserLocale.LCID} -- 仓库（多语言）

        	                                --LEFT JOIN T_BAS_FLEXVALUESDETAIL FVD ON T1.FSTOCKLOCID = FVD.FID -- 仓位
        	                                --LEFT JOIN T_BAS_FLEXVALUESENTRY FVE ON ( FVD.FF100001 = FVE.FENTRYID )
        	                                --LEFT JOIN T_BAS_FLEXVALUESENTRY_L FVEL ON ( FVEL.FENTRYID = FVE.FENTRYID AND FVEL.FLOCALEID = {base.Context.UserLocale.LCID} ) 

                                        ) T2
                                        LEFT JOIN T_STK_STKCOUNTINPUT CI ON T2.FBILLNO = CI.FBILLNO -- 物料盘点作业
                                        LEFT JOIN T_STK_STKCOUNTINPUTENTRY CIE ON CI.FID = CIE.FID 
        								                                AND CIE.FMATERIALID = T2.FMATERIALID 
        								                                AND CIE.FSTOCKID = T2.FSTOCKID 
        								                                AND CIE.FSTOCKLOCID = T2.FSTOCKLOCID 
        								                                AND CIE.FLOT_Text = T2.FLOT_Text -- 物料盘点作业.明细信息

                                        LEFT JOIN T_BD_BARCODEINVENTORYDATA BID  ON BID.FSTOCKCOUNTID = T2.FID  -- 条码盘点清单
                                        LEFT JOIN T_BD_BARCODEINVENTORYDATAENTRY BIDE ON BID.FID = BIDE.FID AND BIDE.FISINVENTORY = 1 --条码盘点清单.条码明细
        								                                AND BIDE.FMATERIALID = T2.FMATERIALID 
        								                                AND BIDE.FINVENTORYSTOCKID = T2.FSTOCKID 
        								                                AND BIDE.FINVENTORYSTOCKLOCID = T2.FSTOCKLOCID 
        								                                AND BIDE.FINVENTORYLOT_Text = T2.FLOT_Text -- 条码盘点清单.条码明细-- 条码盘点清单.条码明细

                                        LEFT JOIN T_ORG_ORGANIZATIONS O ON BID.FORGID = O.FORGID -- 组织
                                        LEFT JOIN T_ORG_ORGANIZATIONS_L OL ON O.FORGID = OL.FORGID AND OL.FLOCALEID = {base.Context.UserLocale.LCID} -- 组织(多语言)

        								                                LEFT JOIN T_STK_STKCOUNTSCHEME C ON CI.FSCHEMEID = C.FID -- 盘点方案

                                        --WHERE T2.FBILLNO = 'PDZY000020'
                                        GROUP BY BID.FBILLNO -- 单据编号
                                                                    ,BID.FSTOCKCOUNTNUMBER -- 盘点单号
                                                                    ,BID.FORGID -- 组织ID
                                                                    ,OL.FNAME -- 组织
                                                                    ,T2.FMATERIALID -- 物料ID
                                                                    ,T2.FMATERIALNUMBER -- 物料编码
                                                                    ,T2.FMATERIALNAME -- 物料名称
                                                                    ,T2.FLOT_Text -- 批号
                                                                    ,CIE.FACCTQTY -- 账存数量
                                                                    ,CIE.FCOUNTQTY -- 实盘数量
                                                                    ,T2.FSTOCKID -- 仓库ID
                                                                    ,T2.FSTOCKNUMBER -- 仓库编码
                                                                    ,T2.FSTOCKNAME -- 仓库名称
                                                                    ,T2.FSTOCKLOCID -- 仓位ID
                                                                    ,T2.FSTOCKLOCNUMBER -- 仓位编码
                                                                    ,T2.FSTOCKLOCNAME -- 仓位名称
                                                                    ,C.FCREATEDATE -- 创建时间

                                ) T3 {filterWhere}
                            ) T4
                        ");
				// Runs the whole statement in one call. It fills either the report table or the
				// Oracle staging table.
				DBUtils.ExecuteDynamicObject(base.Context, stringBuilder.ToString());
				if (base.Context.DatabaseType == DatabaseType.Oracle)
				{
					// Copies the staging rows into a new report table under the framework's name,
					// then drops the staging table so only tableName remains.
					DBUtils.ExecuteDynamicObject(base.Context, string.Format("/*dialect*/ CREATE TABLE {0} AS SELECT * FROM {1}", tableName, tmpRptName));
					DropSessionTemp(tmpRptName);
				}
			}
		}

		private string GetFilterWhere(IRptParams filter)
		{
			DynamicObject customFilter = filter.FilterParameter.CustomFilter;
			StringBuilder stringBuilder = new StringBuilder();
			// Starting with 1 = 1 lets every condition below be appended with AND, and with no
			// filters set every row passes.
			stringBuilder.AppendLine("Where 1 = 1 ");
			if (DynamicObjectUtils.Contains(customFilter, "FOrgId_Id") && customFilter["FOrgId_Id"] != null)
			{
				int orgId = Convert.ToInt32(customFilter["FOrgId_Id"]);
				if (orgId > 0)
				{
					// Organization and material filters apply only for IDs above 0. The numeric
					// value is written straight into the SQL.
					stringBuilder.AppendLine($" AND FORGID  = {orgId}");
				}
			}
			if (DynamicObjectUtils.Contains(customFilter, "FBillNo") && customFilter["FBillNo"] != null)
			{
				string billNo = customFilter["FBillNo"].ToString();
				if (!string.IsNullOrEmpty(billNo))
				{
					// Single quotes are doubled and the value is matched anywhere in the bill
					// number. For example, A'B becomes LIKE '%A''B%'.
					stringBuilder.AppendLine($" AND FBILLNO LIKE '%{billNo.Replace("'", "''")}%' ");
				}
			}
			if (DynamicObjectUtils.Contains(customFilter, "FStockCountNumber") && customFilter["FStockCountNumber"] != null)
			{
				string stockCountNumber = customFilter["FStockCountNumber"].ToString();
				if (!string.IsNullOrEmpty(stockCountNumber))
				{
					stringBuilder.AppendLine($" AND FSTOCKCOUNTNUMBER LIKE '%{stockCountNumber.Replace("'", "''")}%' ");
				}
			}
			if (DynamicObjectUtils.Contains(customFilter, "FMaterialNumber_Id") && customFilter["FMaterialNumber_Id"] != null)
			{
				int materialId = Convert.ToInt32(customFilter["FMaterialNumber_Id"]);
				if (materialId > 0)
				{
					stringBuilder.AppendLine($" AND FMATERIALID  = {materialId}");
				}
			}
			// The platform's filter string is appended as given, so its column names must be T3
			// columns.
			if (!string.IsNullOrEmpty(filter.FilterParameter.FilterString))
			{
				stringBuilder.AppendLine($" AND {filter.FilterParameter.FilterString}");
			}
			return stringBuilder.ToString();
		}

		private string OrderColumn(IRptParams filter)
		{
			string orderBy = "";
			string sortString = Convert.ToString(filter.FilterParameter.SortString);
			// A null or empty sort string falls back to FBILLNO DESC, since Convert.ToString(null)
			// returns "". Any other value is used as the sequence ordering unchanged.
			orderBy = ((!(sortString != "")) ? " FBILLNO DESC " : (" " + sortString + " "));
			return orderBy;
		}

		private void CreateRptTable(string tableName)
		{
			string createSql;
			if (base.Context.DatabaseType == DatabaseType.Oracle)
			{
				// Drops any existing table of that name before creating it. The column order
				// matches the outer SELECT of BuilderReportSqlAndTempTable.
				createSql = string.Format("IF EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}' ) \r\n                            BEGIN\r\n                           DROP TABLE {0};\r\n                            END\r\n                           CREATE TABLE {0} (\r\n                                    FBILLNO NVARCHAR(255) -- 单据编号\r\n                                    ,FSTOCKCOUNTNUMBER NVARCHAR(255) -- 盘点单号\r\n                                    ,FORGNAME NVARCHAR(255) -- 组织\r\n                                    ,FSTOCKID INT NOT NULL DEFAULT(0) -- 仓库ID\r\n                                    ,FSTOCKNUMBER NVARCHAR(255) -- 仓库编码\r\n                                    ,FSTOCKNAME NVARCHAR(255) -- 仓库名称\r\n                                    ,FSTOCKLOCID INT NOT NULL DEFAULT(0) -- 仓位ID\r\n                                    ,FSTOCKLOCNUMBER NVARCHAR(255)  -- 仓位编码\r\n                                    ,FSTOCKLOCNAME NVARCHAR(255) -- 仓位名称\r\n                                    ,FMATERIALNUMBER NVARCHAR(255) -- 物料编码\r\n                                    ,FMATERIALNAME NVARCHAR(255) -- 物料名称\r\n                                    ,FLOTTEXT NVARCHAR(255)  -- 批号\r\n                                    ,FACCTQTY DECIMAL(18,2)-- 账存数量\r\n                                    ,FUNQTY DECIMAL(18,2) -- 未盘数量\r\n                                    ,FQTY DECIMAL(18,2) -- 已盘数量\r\n                                    ,FCOUNTQTY DECIMAL(18,2) -- 实盘数量\r\n                                    ,FDIFFQTY DECIMAL(18,2)-- 差异数量\r\n                                    ,FCREATEDATE DATETIME -- 创建日期\r\n                                    ,FIDENTITYID INT NOT NULL DEFAULT(0)\r\n                                    )", tableName);
				DBUtils.Execute(base.Context, createSql);
				return;
			}
			string sql = "(\r\n                                    FBILLNO NVARCHAR(255) -- 单据编号\r\n                                    ,FSTOCKCOUNTNUMBER NVARCHAR(255) -- 盘点单号\r\n                                    ,FORGNAME NVARCHAR(255) -- 组织\r\n                                    ,FSTOCKID INT NOT NULL DEFAULT(0) -- 仓库ID\r\n                                    ,FSTOCKNUMBER NVARCHAR(255) -- 仓库编码\r\n                                    ,FSTOCKNAME NVARCHAR(255) -- 仓库名称\r\n                                    ,FSTOCKLOCID INT NOT NULL DEFAULT(0) -- 仓位ID\r\n                                    ,FSTOCKLOCNUMBER NVARCHAR(255)  -- 仓位编码\r\n                                    ,FSTOCKLOCNAME NVARCHAR(255) -- 仓位名称\r\n                                    ,FMATERIALNUMBER NVARCHAR(255) -- 物料编码\r\n                                    ,FMATERIALNAME NVARCHAR(255) -- 物料名称\r\n                                    ,FLOTTEXT NVARCHAR(255)  -- 批号\r\n                                    ,FACCTQTY DECIMAL(18,2)-- 账存数量\r\n                                    ,FUNQTY DECIMAL(18,2) -- 未盘数量\r\n                                    ,FQTY DECIMAL(18,2) -- 已盘数量\r\n                                    ,FCOUNTQTY DECIMAL(18,2) -- 实盘数量\r\n                                    ,FDIFFQTY DECIMAL(18,2)-- 差异数量\r\n                                    ,FCREATEDATE DATETIME -- 创建日期\r\n                                    ,FIDENTITYID INT NOT NULL DEFAULT(0)\r\n                                    )";
			// On other databases the same column list is created through the platform's session
			// template table helper.
			DBUtils.CreateSessionTemplateTable(base.Context, tableName, sql);
		}

		/// <summary>
		/// 删除临时表
		/// </summary>
		/// <param name="tableName">临时表</param>
		protected void DropSessionTemp(string tableName)
		{
			// A null or blank name does nothing.
			if (!string.IsNullOrWhiteSpace(tableName))
			{
				if (base.Context.DatabaseType == DatabaseType.Oracle)
				{
					// Oracle tables are dropped with a plain DROP TABLE. Other databases go
					// through the platform's session temp-table drop.
					DBUtils.Execute(base.Context, $"DROP TABLE {tableName}");
				}
				else
				{
					DBUtils.DropSessionTemplateTable(base.Context, tableName);
				}
			}
		}
	}
}

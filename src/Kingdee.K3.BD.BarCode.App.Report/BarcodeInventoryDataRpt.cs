/*
 * Server side of the barcode inventory result report. Initialize makes it a normal report whose
 * columns are defined in code. GetReportHeaders and GetReportTitles give the columns and the
 * title, and BuilderReportSqlAndTempTable fills the table named tableName with the rows to show.
 * All of them read the open parameters through GetParameter, from the OpenParameter entry of
 * CustomParams. The rows are one inventory list's entries, chosen by bill number and filtered by a
 * condition picked from Type, with names in the user's language.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.BD.BarCode.App.Report
{
    /// <summary>
    /// 条码盘点清单结果报表服务端插件：按打开参数 FBarcodeInventoryNumber（盘点清单单号）和 Type 列出清单的条码行。
    /// ZC 正常：已盘，盘点仓库仓位与账存一致；WZYC 位置异常：已盘，盘点仓库或仓位与账存不同；
    /// WPPK 未盘（盘亏）：未盘点；PY 盘盈：已盘，账存无仓库
    /// </summary>
    [Description("条码盘点清单结果报表服务端插件")]
    public class BarcodeInventoryDataRpt : SysReportBaseService
    {
        public override void Initialize()
        {
            base.Initialize();
            this.ReportProperty.ReportType = ReportType.REPORT_NORMAL;
            // The columns are the ones GetReportHeaders adds in code; the designer-columns flag is
            // off.
            this.ReportProperty.IsUIDesignerColumns = false;
        }

        /// <summary>
        /// 报表表头
        /// </summary>
        public override ReportHeader GetReportHeaders(IRptParams filter)
        {
            ReportHeader header = new ReportHeader();
            // Header text uses the user's locale id. Each key matches a column selected in
            // BuilderReportSqlAndTempTable, so renaming a column means changing both places.
            int lcid = this.Context.UserLocale.LCID;
            header.AddChild("FBARCODE", new LocaleValue(ResManager.LoadKDString("条码", "d7ddbdee6361443b", "APP_ISVPAAC2016062210550"), lcid));
            header.AddChild("FMATERIALNUMBER", new LocaleValue(ResManager.LoadKDString("物料编码", "c08fbf9387d94def", "APP_ISVPAAC2016062210550"), lcid));
            header.AddChild("FMATERIALNAME", new LocaleValue(ResManager.LoadKDString("物料名称", "c714a656d9404a36", "APP_ISVPAAC2016062210550"), lcid));
            header.AddChild("FLOT_TEXT", new LocaleValue(ResManager.LoadKDString("批号", "40a970e0a6ce43ff", "APP_ISVPAAC2016062210550"), lcid));
            header.AddChild("FQTY", new LocaleValue(ResManager.LoadKDString("数量", "ca4834689d74476e", "APP_ISVPAAC2016062210550"), lcid));
            header.AddChild("FSTOCKNAME", new LocaleValue(ResManager.LoadKDString("账存仓库", "5b0f3c1e8a2d4e71", "APP_ISVPAAC2016062210550"), lcid));
            header.AddChild("FSTOCKLOCNAME", new LocaleValue(ResManager.LoadKDString("账存仓位", "7c41d2a9e6b04f38", "APP_ISVPAAC2016062210550"), lcid));
            header.AddChild("FINVENTORYSTOCKNAME", new LocaleValue(ResManager.LoadKDString("盘点仓库", "2e9a6b5d13c84f07", "APP_ISVPAAC2016062210550"), lcid));
            header.AddChild("FINVENTORYSTOCKLOCNAME", new LocaleValue(ResManager.LoadKDString("盘点仓位", "9d3f7e0b4a6c4185", "APP_ISVPAAC2016062210550"), lcid));
            return header;
        }

        /// <summary>
        /// 报表标题：盘点清单单号
        /// </summary>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            ReportTitles titles = new ReportTitles();
            // The title shows the bill number; a missing parameter gives an empty string.
            titles.AddTitle("FBarcodeInventoryNumber", this.GetParameter(filter, "FBarcodeInventoryNumber"));
            return titles;
        }

        /// <summary>
        /// 按盘点清单单号和类型取清单分录到报表数据表
        /// </summary>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            // 已盘点且盘点仓库（或仓位）有值并与账存不同：位置异常
            string moved = "((E.FINVENTORYSTOCKID > 0 AND E.FINVENTORYSTOCKID <> E.FSTOCKID) OR (E.FINVENTORYSTOCKLOCID > 0 AND E.FINVENTORYSTOCKLOCID <> E.FSTOCKLOCID))";
            string condition;
            // FSTOCKID > 0 means the entry has book stock. A missing or unknown Type gives 1 = 0:
            // no rows, but the columns are kept.
            switch (this.GetParameter(filter, "Type"))
            {
                case "ZC":
                    // Example: inventoried, stock 10, inventory stock 10, inventory location 0.
                    // The location test needs a value above 0, so the entry is not moved and falls
                    // here; inventory stock 12 would send it to WZYC.
                    condition = "E.FISINVENTORY = '1' AND E.FSTOCKID > 0 AND NOT " + moved;
                    break;
                case "WZYC":
                    condition = "E.FISINVENTORY = '1' AND E.FSTOCKID > 0 AND " + moved;
                    break;
                case "WPPK":
                    // A null FISINVENTORY counts as not inventoried. FSTOCKID is not checked, so
                    // uninventoried entries without book stock are included too.
                    condition = "ISNULL(E.FISINVENTORY, '0') <> '1'";
                    break;
                case "PY":
                    // An inventoried entry with a null FSTOCKID matches none of ZC, WZYC or PY.
                    condition = "E.FISINVENTORY = '1' AND E.FSTOCKID = 0";
                    break;
                default:
                    condition = "1 = 0";
                    break;
            }
            // KSQL_SEQ, formatted with E.FSEQ, numbers the rows in entry order, and SELECT ...
            // INTO creates tableName. Names are joined from the _L tables in the user's language;
            // because these are left joins, a missing translation gives a null name and the row is
            // kept.
            string sql = string.Format(@"SELECT {0}, E.FBARCODE, M.FNUMBER AS FMATERIALNUMBER, ML.FNAME AS FMATERIALNAME, E.FLOT_TEXT, E.FQTY,
                                SL.FNAME AS FSTOCKNAME, LL.FNAME AS FSTOCKLOCNAME, ISL.FNAME AS FINVENTORYSTOCKNAME, ILL.FNAME AS FINVENTORYSTOCKLOCNAME
                                INTO {1} FROM T_BD_BARCODEINVENTORYDATA H
                                INNER JOIN T_BD_BARCODEINVENTORYDATAENTRY E ON E.FID = H.FID
                                LEFT JOIN T_BD_MATERIAL M ON M.FMATERIALID = E.FMATERIALID
                                LEFT JOIN T_BD_MATERIAL_L ML ON ML.FMATERIALID = E.FMATERIALID AND ML.FLOCALEID = {2}
                                LEFT JOIN T_BD_STOCK_L SL ON SL.FSTOCKID = E.FSTOCKID AND SL.FLOCALEID = {2}
                                LEFT JOIN T_BAS_FLEXVALUESENTRY_L LL ON LL.FPKID = E.FSTOCKLOCID AND LL.FLOCALEID = {2}
                                LEFT JOIN T_BD_STOCK_L ISL ON ISL.FSTOCKID = E.FINVENTORYSTOCKID AND ISL.FLOCALEID = {2}
                                LEFT JOIN T_BAS_FLEXVALUESENTRY_L ILL ON ILL.FPKID = E.FINVENTORYSTOCKLOCID AND ILL.FLOCALEID = {2}
                                WHERE H.FBILLNO = @FBillNo AND {3}",
                string.Format(this.KSQL_SEQ, "E.FSEQ"), tableName, this.Context.UserLocale.LCID, condition);
            // Only the bill number is a bound parameter; the locale id and the condition are put
            // into the SQL text.
            DBUtils.Execute(this.Context, sql, new List<SqlParam> { new SqlParam("@FBillNo", KDDbType.String, this.GetParameter(filter, "FBarcodeInventoryNumber")) });
        }

        /// <summary>
        /// 打开报表时传入的自定义参数
        /// </summary>
        private string GetParameter(IRptParams filter, string key)
        {
            // OpenParameter must be a Dictionary<string, object>. Any other type, or a missing
            // key, gives an empty string, because Convert.ToString(null) is empty.
            object value = null;
            if (filter.CustomParams.TryGetValue("OpenParameter", out object openParameter) && openParameter is Dictionary<string, object> parameters)
            {
                parameters.TryGetValue(key, out value);
            }
            return Convert.ToString(value);
        }
    }
}

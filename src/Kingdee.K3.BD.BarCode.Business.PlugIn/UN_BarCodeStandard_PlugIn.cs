/*
 * Provides plug-ins that update the barcode master table T_BD_BARCODEMAIN from list selections,
 * plus two setup forms. Each list plug-in reacts to its operation code, opens a dialog form and,
 * inside the dialog's close callback, writes the chosen changes to the master table. The dialog
 * plug-ins confirm with the user and pass a ReturnInfo back through ReturnToParentWindow, with
 * State 1 for a confirmed submit and 0 otherwise. Selected barcodes are staged in a temporary
 * table that the UPDATE or MERGE joins against, and that table is truncated afterwards. The last
 * two plug-ins filter a bill-type lookup by business object and load the current user's latest
 * saved update settings into check boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.Util;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.List;
using Kingdee.K3.BD.BarCode.ServiceHelper.Excel;
using System.ComponentModel;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    #region 条码主档库存状态更新插件

    /// <summary>
    /// Dialog that picks a barcode inventory status; UN_ScanRecordList reads the State and
    /// ComboStatus of its result by property name and writes ComboStatus into FBARCODEINVSTATUS.
    /// </summary>
    [Description("条码主档库存状态更新插件")]
    public class BarCodeStatusUpdateStock : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 底部按钮事件
        /// </summary>
        /// <param name="e"></param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            // Nothing is returned when submit is clicked; the result is sent only from the message
            // box callback, after the user answers the irreversible-update warning.
            if (StringUtils.EqualsIgnoreCase(e.Key, "FSUBMIT"))
            {
                this.View.ShowMessage(
                    ResManager.LoadKDString("更新过后的条码更新不可逆，确认设置正确，确认操作吗？", "16be439445c94dea", "APP_ISVPAAC2016062210550"),
                    MessageBoxOptions.YesNo, result =>
                    {
                        if (result == MessageBoxResult.Yes)
                        {
                            // The selected combo value is returned as text; the caller turns an
                            // empty value into an SQL empty-string literal.
                            object ComboStatus = this.Model.GetValue("FComboStatus");
                            ReturnInfo returnInfo = new ReturnInfo();
                            returnInfo.ComboStatus = ComboStatus.ToString();
                            returnInfo.State = 1;
                            // The result has to be handed to the parent before Close, so that the
                            // parent's ShowForm callback receives it.
                            this.View.ReturnToParentWindow(new FormResult(returnInfo));

                            this.View.Close();
                        }
                        else
                        {
                            // Answering No still returns a result, with State 0, so the caller's
                            // callback runs and skips the update.
                            ReturnInfo returnInfo = new ReturnInfo();
                            returnInfo.State = 0;
                            this.View.ReturnToParentWindow(new FormResult(returnInfo));
                            this.View.Close();
                        }
                    });
            }
            // Cancel returns State 0 at once, without asking for confirmation.
            if (StringUtils.EqualsIgnoreCase(e.Key, "FCANCEL"))
            {
                ReturnInfo returnInfo = new ReturnInfo();
                returnInfo.State = 0;
                this.View.ReturnToParentWindow(new FormResult(returnInfo));

                this.View.Close();
            }
        }

        /// <summary>
        /// Result object for the dialog: State 1 means the user confirmed, 0 means no change;
        /// ComboStatus is only filled when State is 1.
        /// </summary>
        public class ReturnInfo
        {
            public string ComboStatus { get; set; }
            public int State { get; set; }

        }
    }
    #endregion

    #region 即时库存列表插件

    /// <summary>
    /// List plug-in for the inventory list: the INVUPDATEMAIN operation opens the
    /// BD_BarCodeInvUpdateMain dialog and then updates the barcodes that match each selected
    /// inventory row.
    /// </summary>
    [Description("即时库存列表插件")]
    public class InventoryUpdateMainList : AbstractListPlugIn
    {
        /// <summary>
        /// 列表操作执行后事件
        /// 该事件在列表插件中处理操作的执行回调
        /// 如果执行的是已实现接口的操作，插件调用操作接口执行后，将调用当前事件
        /// 如果执行的是未实现接口的操作，插件调用该操作后，平台将自动调用当前事件
        /// </summary>
        /// <param name="e">操作执行后事件</param>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            // The operation code is upper-cased, so the match does not depend on case.
            switch (e.Operation.Operation.ToUpper())
            {
                case "INVUPDATEMAIN":
                    // The selected rows are captured here and used later inside the dialog
                    // callback.
                    ListSelectedRowCollection ThisSelectRows = ListView.SelectedRowsInfo as ListSelectedRowCollection;
                    if (ThisSelectRows.Count == 0)
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("没有选择任何数据，请先选择数据！", "0011019000003154", SubSystemType.BASE), MessageBoxType.Notice);
                    }
                    else
                    {
                        CheckStatusList(ThisSelectRows);
                    }
                    break;
                default:
                    break;
            }
            base.AfterDoOperation(e);
        }

        /// <summary>
        /// Handles one selected row at a time: builds a filter from the dimensions ticked in the
        /// dialog, selects the matching barcodes, stages them in a temporary table, updates the
        /// master rows that join to it and empties the table. The dialog result is cast straight to
        /// BarCodeInvUpdateMain.ReturnInfo.
        /// </summary>
        private void CheckStatusList(ListSelectedRowCollection ThisSelectRows)
        {
            DynamicFormShowParameter parameter = new DynamicFormShowParameter();
            parameter.FormId = "BD_BarCodeInvUpdateMain";
            this.View.ShowForm(parameter, formResult =>
            {
                if (formResult != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(formResult.ReturnData))
                {
                    BarCodeInvUpdateMain.ReturnInfo returnInfo = (BarCodeInvUpdateMain.ReturnInfo)formResult.ReturnData;

                    if (returnInfo.State == 1)
                    {
                        for (int i = 0; i < ThisSelectRows.Count; i++)
                        {
                            // "0" is the stock and location written when the list row has no such
                            // column.
                            string FSTOCKID = "0";
                            string FSTOCKLOCID = "0";
                            // Material is always part of the filter, which matches FMaterial being
                            // forced to true in the dialog.
                            string StrWhere = $" FMATERIALID='{SqlText(ThisSelectRows[i].DataRow["FMaterialId_Id"])}' ";
                            // Each optional dimension narrows the filter only if it is ticked and
                            // the list row has that column. For example, with stock and lot ticked
                            // but no FLot_Id column, the filter is FMATERIALID='m' AND
                            // FSTOCKID='s'.
                            if (returnInfo.FStock&& ThisSelectRows[i].DataRow.ColumnContains("FStockId_Id"))
                            {
                                FSTOCKID = ThisSelectRows[i].DataRow["FStockId_Id"].ToString();
                                StrWhere += $" AND FSTOCKID='{SqlText(ThisSelectRows[i].DataRow["FStockId_Id"])}'";
                            }
                            if (returnInfo.FStockLoc&& ThisSelectRows[i].DataRow.ColumnContains("FSTOCKLOCID"))
                            {
                                FSTOCKLOCID = ThisSelectRows[i].DataRow["FSTOCKLOCID"].ToString();
                                StrWhere += $" AND FSTOCKLOCID='{SqlText(ThisSelectRows[i].DataRow["FSTOCKLOCID"])}'";
                            }
                            if (returnInfo.FLot && ThisSelectRows[i].DataRow.ColumnContains("FLot_Id"))
                            {
                                StrWhere += $" AND FLOT='{SqlText(ThisSelectRows[i].DataRow["FLot_Id"])}'";
                            }
                            if (returnInfo.FAuxProp && ThisSelectRows[i].DataRow.ColumnContains("FAUXPROPID"))
                            {
                                StrWhere += $" AND FAUXPROPID='{SqlText(ThisSelectRows[i].DataRow["FAUXPROPID"])}'";
                            }
                            if (returnInfo.FProductionDate&& ThisSelectRows[i].DataRow.ColumnContains("FPRODUCEDATE"))
                            {
                                // The list's FPRODUCEDATE value is compared with the master's
                                // FPRODUCTIONDATE as the text that Convert.ToString gives for it.
                                StrWhere += $" AND FPRODUCTIONDATE='{SqlText(ThisSelectRows[i].DataRow["FPRODUCEDATE"])}'";
                            }
                            // One SELECT runs per selected row; a row with no matching barcode is
                            // skipped with no update and no temporary table.
                            DataTable table = DBUtils.ExecuteDataSet(this.Context, $"SELECT FBARCODE FROM T_BD_BARCODEMAIN WHERE {StrWhere}").Tables[0];
                            if (table.Rows.Count > 0)
                            {
                                IDBService dBSvr = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                                // A temporary table name is requested for each row that has
                                // matches. The CREATE statement only runs when KSQL_USERTABLES has
                                // no table of that name.
                                string strTableName = dBSvr.CreateTemporaryTableName(this.Context, 1).FirstOrDefault();
                                string strSql = $"IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{strTableName}' )  CREATE TABLE {strTableName} (FBARCODE VARCHAR(255) NOT NULL); ";
                                // The DataTable is renamed to the temporary table so that
                                // BulkInserts loads the selected FBARCODE values into it.
                                table.TableName = strTableName;
                                DBServiceHelper.BulkInserts(this.Context, string.Empty, strSql, table);
                                // Even when stock was not used to filter, the row's own stock and
                                // location are taken here, so a storehouse update writes the row's
                                // values and falls back to "0" only when the column is absent.
                                if (!returnInfo.FStock && ThisSelectRows[i].DataRow.ColumnContains("FStockId_Id"))
                                {
                                    FSTOCKID = ThisSelectRows[i].DataRow["FStockId_Id"].ToString();
                                }
                                if (!returnInfo.FStockLoc && ThisSelectRows[i].DataRow.ColumnContains("FSTOCKLOCID"))
                                {
                                    FSTOCKLOCID = ThisSelectRows[i].DataRow["FSTOCKLOCID"].ToString();
                                }
                                string strUpdate = "";
                                // Each ticked option adds a "col=value," fragment. The trailing
                                // comma is cut off below, for example " FBARCODEINVSTATUS=1,"
                                // becomes " FBARCODEINVSTATUS=1".
                                if (returnInfo.FStorehouse)
                                {
                                    strUpdate+=$" FSTOCKID='{SqlText(FSTOCKID)}' , FSTOCKLOCID='{SqlText(FSTOCKLOCID)}',";
                                }
                                if (returnInfo.FStockStatus)
                                {
                                    strUpdate += " FBARCODEINVSTATUS=1,";
                                }
                                // When neither storehouse nor stock status is ticked, no UPDATE
                                // runs, but the staged rows are still truncated.
                                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(strUpdate))
                                {
                                    
                                    // EXISTS limits the update to barcodes that were staged for
                                    // this row.
                                    string sql = $@"UPDATE T_BD_BARCODEMAIN SET {strUpdate.Substring(0, strUpdate.Length-1)} WHERE EXISTS ( SELECT 1 FROM {strTableName} t2 
                                        WHERE T_BD_BARCODEMAIN.FBARCODE=t2.FBARCODE );";
                                    DBUtils.Execute(Context, sql);
                                }
                                // Truncating clears this row's barcodes from the temporary table
                                // once the update has run.
                                string sqlTruncate = $"truncate TABLE {strTableName};";
                                DBUtils.Execute(Context, sqlTruncate);
                            }
                        }
                        // The list is refreshed once, after all selected rows have been processed.
                        this.View.Refresh();
                       
                        
                    }
                }
            });
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, for example O'Neil
        /// becomes O''Neil; a null value becomes an empty string.
        /// </summary>
        private static string SqlText(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }
    }
    #endregion

    #region 即时库存更新主档

    /// <summary>
    /// Dialog that asks which inventory dimensions to match and which master fields to overwrite;
    /// InventoryUpdateMainList consumes its ReturnInfo.
    /// </summary>
    [Description("即时库存更新主档")]
    public class BarCodeInvUpdateMain: AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 底部按钮事件
        /// </summary>
        /// <param name="e"></param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.Key, "FSUBMIT"))
            {
                this.View.ShowMessage(
                    ResManager.LoadKDString("更新过后的条码更新不可逆，确认设置正确，确认操作吗？", "16be439445c94dea", "APP_ISVPAAC2016062210550"),
                    MessageBoxOptions.YesNo, result =>
                    {
                        if (result == MessageBoxResult.Yes)
                        {
                            // Each check box value is read as an object and turned into a bool via
                            // ToString and Convert.ToBoolean, which parses "True"/"False" text.
                            object FStorehouse = this.Model.GetValue("FStorehouse");
                            object FStockStatus = this.Model.GetValue("FStockStatus");
                            object FStock = this.Model.GetValue("FStock");
                            object FStockLoc = this.Model.GetValue("FStockLoc");
                            object FLot = this.Model.GetValue("FLot");
                            object FAuxProp = this.Model.GetValue("FAuxProp");
                            object FProductionDate = this.Model.GetValue("FProductionDate");
                            ReturnInfo returnInfo = new ReturnInfo();
                            returnInfo.FStorehouse = Convert.ToBoolean(FStorehouse.ToString());
                            returnInfo.FStockStatus = Convert.ToBoolean(FStockStatus.ToString());
                            // Material is always set, because the list plug-in always filters by
                            // material.
                            returnInfo.FMaterial = true;
                            returnInfo.FStock = Convert.ToBoolean(FStock.ToString());
                            returnInfo.FStockLoc = Convert.ToBoolean(FStockLoc.ToString());
                            returnInfo.FLot = Convert.ToBoolean(FLot.ToString());
                            returnInfo.FAuxProp = Convert.ToBoolean(FAuxProp.ToString());
                            returnInfo.FProductionDate = Convert.ToBoolean(FProductionDate.ToString());
                            returnInfo.State = 1;
                            this.View.ReturnToParentWindow(new FormResult(returnInfo));

                            this.View.Close();
                        }
                        else
                        {
                            // Answering No returns State 0 with every flag false, and the list
                            // plug-in then skips all updates.
                            ReturnInfo returnInfo = new ReturnInfo();
                            returnInfo.State = 0;
                            this.View.ReturnToParentWindow(new FormResult(returnInfo));
                            this.View.Close();
                        }
                    });
            }
            if (StringUtils.EqualsIgnoreCase(e.Key, "FCANCEL"))
            {
                ReturnInfo returnInfo = new ReturnInfo();
                returnInfo.State = 0;
                this.View.ReturnToParentWindow(new FormResult(returnInfo));
                this.View.Close();
            }
        }
        /// <summary>
        /// Result object: FStock, FStockLoc, FLot, FAuxProp and FProductionDate pick the match
        /// dimensions; FStorehouse and FStockStatus pick what is written; State 1 means confirmed.
        /// </summary>
        public class ReturnInfo
        {
            public bool FStorehouse { get; set; }
            public bool FStockStatus { get; set; }
            public bool FMaterial { get; set; }
            public bool FStock { get; set; }
            public bool FStockLoc { get; set; }
            public bool FLot { get; set; }
            public bool FAuxProp { get; set; }
            public bool FProductionDate { get; set; }
            public int State { get; set; }
        }
    }
    #endregion

    #region  扫描记录列表插件

    /// <summary>
    /// List plug-in for scan records: the UPDATESTOCKSTATES operation sets the inventory status of
    /// the selected scan barcodes and their package barcodes in the master table.
    /// </summary>
    [Description("扫描记录列表插件")]
    [HotUpdate]
    public class UN_ScanRecordList : AbstractListPlugIn
    {
        /// <summary>
        /// 列表操作执行后事件
        /// 该事件在列表插件中处理操作的执行回调
        /// 如果执行的是已实现接口的操作，插件调用操作接口执行后，将调用当前事件
        /// 如果执行的是未实现接口的操作，插件调用该操作后，平台将自动调用当前事件
        /// </summary>
        /// <param name="e">操作执行后事件</param>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            switch (e.Operation.Operation.ToUpper())
            {
                case "UPDATESTOCKSTATES":
                    ListSelectedRowCollection ThisSelectRows = ListView.SelectedRowsInfo as ListSelectedRowCollection;
                    if (ThisSelectRows.Count == 0)
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("没有选择任何数据，请先选择数据！", "0011019000003154", SubSystemType.BASE), MessageBoxType.Notice);
                    }
                    else
                    {
                        // The irreversible-update warning is shown here before the status dialog
                        // opens, and the dialog asks again on submit.
                        this.View.ShowMessage(
                            ResManager.LoadKDString("更新过后的条码更新不可逆，确认设置正确，确认操作吗？", "16be439445c94dea", "APP_ISVPAAC2016062210550"),
                            MessageBoxOptions.YesNo, result =>
                            {
                                if (result == MessageBoxResult.Yes)
                                {
                                    CheckStatusList(ThisSelectRows);

                                }
                            });
                       
                        
                    }
                    break;
                default:
                    break;
            }
            base.AfterDoOperation(e);
        }

        private void CheckStatusList(ListSelectedRowCollection ThisSelectRows)
        {
            string BillFormIDID = Convert.ToString(ThisSelectRows[0].DataRow["FBillFormID_Id"]);
            // The barcode system parameters for the current organization are loaded before the
            // dialog opens; AllowOutQty decides later whether FOUTQTY is adjusted.
            BarCodeSysParamsModel barcodecreatesysparam = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(this.Context, this.Context.CurrentOrganizationInfo.ID, "");
            DynamicFormShowParameter parameter = new DynamicFormShowParameter();
            parameter.FormId = "BD_BarCodeStatusUpdateStock";
            this.View.ShowForm(parameter, formResult =>
            {
                if (formResult != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(formResult.ReturnData))
                {
                    BarCodeStatusUpdateStock.ReturnInfo returnInfo = new BarCodeStatusUpdateStock.ReturnInfo();
                    // State and ComboStatus are read by property name rather than by a cast, so
                    // any returned object with those properties works.
                    returnInfo.State = Convert.ToInt32(PropertyUtil.GetPropertyValue(formResult.ReturnData, "State"));
                    returnInfo.ComboStatus = Convert.ToString(PropertyUtil.GetPropertyValue(formResult.ReturnData, "ComboStatus"));
                    if (returnInfo.State == 1)
                    {
                        string ComboStatus = returnInfo.ComboStatus;
                        // An empty status is replaced by the SQL literal '' so that the MERGE
                        // writes an empty string.
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(ComboStatus))
                        {
                            ComboStatus = "''";
                        }
                        IDBService dBSvr = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                        string strTableName = dBSvr.CreateTemporaryTableName(this.Context, 1).FirstOrDefault();
                        string strSql = $@"IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{strTableName}' ) 
                            CREATE TABLE {strTableName}
                            (FBARCODE VARCHAR(255) NOT NULL,
                           FSCANQTY DECIMAL(15,8) DEFAULT 0); ";
                        // The DataTable columns mirror the temporary table: barcode plus scanned
                        // quantity.
                        DataTable dataTable = new DataTable();
                        dataTable.TableName = strTableName;
                        dataTable.Columns.Add("FBARCODE", typeof(string));
                        dataTable.Columns.Add("FSCANQTY", typeof(decimal));
                        List<string> ListBarCode = new List<string>();
                        dataTable.BeginLoadData();
                        for (int i = 0; i < ThisSelectRows.Count; i++)
                        {
                            // ListBarCode removes duplicates. A barcode selected in several scan
                            // rows is staged once, with the quantity of its first row.
                            if (!ListBarCode.Contains(Convert.ToString(ThisSelectRows[i].DataRow["FBARCODE"])))
                            {
                                dataTable.LoadDataRow(new object[] { ThisSelectRows[i].DataRow["FBARCODE"], ThisSelectRows[i].DataRow["FBarCodeQty"] }, true);
                                ListBarCode.Add(Convert.ToString(ThisSelectRows[i].DataRow["FBARCODE"]));
                            }
                            // A non-empty package barcode on the row is staged as well, with
                            // quantity 0, so it gets the same status and its FOUTQTY is left
                            // unchanged.
                            if (ThisSelectRows[i].DataRow.ColumnContains("FPACKAGEBARCODE") && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(ThisSelectRows[i].DataRow["FPACKAGEBARCODE"])
                                && !ListBarCode.Contains(Convert.ToString(ThisSelectRows[i].DataRow["FPACKAGEBARCODE"])))
                            {
                                dataTable.LoadDataRow(new object[] { ThisSelectRows[i].DataRow["FPACKAGEBARCODE"], 0 }, true);
                                ListBarCode.Add(Convert.ToString(ThisSelectRows[i].DataRow["FPACKAGEBARCODE"]));
                            }
                        }
                        dataTable.EndLoadData();
                        DBServiceHelper.BulkInserts(this.Context, string.Empty, strSql, dataTable);
                        List<string> lstSQL = new List<string>();
                        // The current-time function depends on the database: getdate() on SQL
                        // Server and sysdate otherwise.
                        string updatedate = this.Context.DatabaseType == Kingdee.BOS.DatabaseType.MS_SQL_Server ? "getdate()" : "sysdate";
                        StringBuilder sb = new StringBuilder();
                        if (ComboStatus == "")
                        {
                            ComboStatus = this.Context.DatabaseType == Kingdee.BOS.DatabaseType.MS_SQL_Server ? ComboStatus : " ";
                        }
                        // A real status is escaped and quoted, for example 2 becomes '2'; the ''
                        // literal is used as is.
                        string statusValue = ComboStatus == "''" ? ComboStatus : $"'{SqlText(ComboStatus)}'";
                        // MERGE touches only master rows whose FBARCODE is in the temporary table;
                        // unmatched staged barcodes are ignored.
                        sb.Append($@"MERGE INTO T_BD_BARCODEMAIN AS t 
                                                              USING {strTableName} AS u ON u.FBARCODE=t.FBARCODE
                                                              WHEN MATCHED THEN
                                                              UPDATE set t.FBARCODEINVSTATUS={statusValue}, t.FMODIFYDATE= {updatedate}");
                        //判定如果是期初状态则修改可用量和累计扣减量
                        if (barcodecreatesysparam.AllowOutQty&& ComboStatus.Equals("1"))
                        {
                            // When the new status is 1 and AllowOutQty is set, rows whose status
                            // was '2' before the update have FOUTQTY reduced by the scanned
                            // quantity, floored at 0. For example, FOUTQTY 5 with scan 3 gives 2,
                            // and with scan 7 gives 0.
                            sb.Append($@" ,t.FOUTQTY= (CASE WHEN t.FBARCODEINVSTATUS='2' 
                                                            THEN( CASE WHEN t.FOUTQTY-u.FSCANQTY > 0 THEN t.FOUTQTY-u.FSCANQTY ELSE 0 END) ELSE t.FOUTQTY END)");
                        }
                        sb.Append($";");
                        lstSQL.Add(sb.ToString());
                        lstSQL.Add($"truncate TABLE {strTableName};");
                        // The MERGE and the truncate are sent together as one batch, and the list
                        // is refreshed afterwards.
                        DBUtils.ExecuteBatch(this.Context, lstSQL, lstSQL.Count);
                        this.View.Refresh();
                    }
                }
            });
        }

        private static string SqlText(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }
    }
    #endregion
    #region 物料SN条码管理-表单插件 
    /// <summary>
    /// Bill plug-in for the material SN barcode form: it limits the business object lookup when
    /// data binds and filters the bill-type lookup by the chosen business object.
    /// </summary>
    [Description("物料SN条码管理-表单插件")]
    public class UN_BillSnBarcodeManage : AbstractBillPlugIn
    {
        private int row;

        public override void AfterBindData(EventArgs e)
        {
            // 根据单据类型加载单据名称下拉框中的选项
            InitBillNameFilter();
        }
        /// <summary>
        /// 当用户单击某一F7字段并开始打开F7窗口前之前时引发
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            // The field key is upper-cased, so the match does not depend on case.
            switch (e.FieldKey.ToUpperInvariant())
            {
                case "FBILLTYPE":
                    {
                        // The business object is read from the same entry row as the bill-type
                        // field being opened.
                        var typeObj = this.View.Model.GetValue("FBusinessObject", e.Row) as DynamicObject;
                        var objID = typeObj == null ? "" : Convert.ToString(typeObj["Id"]);
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(objID))
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("请先选择业务对象！", "0011019000003170", SubSystemType.BASE), MessageBoxType.Notice);
                            // Cancelling stops the lookup window from opening until a business
                            // object has been chosen.
                            e.Cancel = true;
                            return;
                        }
                        // 指定根据业务对象查找单据类型过滤条件
                        List<string> lstBillTypeId = BarCodeScanServiceHelper.GetBillTypesByBillName(this.Context, objID);
                        // When the service returns no bill types, no filter is set and the lookup
                        // opens unfiltered.
                        if (!ObjectUtils.IsNullOrEmpty(lstBillTypeId) && lstBillTypeId.Count > 0)
                        {
                            // Builds an IN list from the ids, for example ids a and b give
                            // FBILLTYPEID IN ('a','b').
                            string filter = string.Format("FBILLTYPEID IN ('{0}')", string.Join<string>("','", (IEnumerable<string>)lstBillTypeId));
                            e.ListFilterParameter.Filter = filter;
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// 根据单据类型加载单据名称下拉框中的选项
        /// </summary>
        private void InitBillNameFilter()
        {
            // The FBusinessObject field is passed as a BaseDataField to the service helper, which
            // sets up the options of that field.
            Field field = this.View.BusinessInfo.GetField("FBusinessObject");
            BarCodeCommonServiceHelper.GetBarCodeBillFilter(this.Context, (BaseDataField)field);
        }
    }
    #endregion
    #region 更新条码主档设置表单插件 
    /// <summary>
    /// Bill plug-in for the master-update settings form: it preloads the current user's newest
    /// saved settings and stamps the user id into FUserID.
    /// </summary>
    [Description("更新条码主档设置表单插件")]
    [HotUpdate]
    public class UpdateMainSetEdit : AbstractBillPlugIn
    {
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // FUserID is set after binding, so the record is tied to the logged-in user, the same
            // key GetSetByUserId reads by.
            this.Model.SetValue("FUserID", Convert.ToString(this.Context.UserId));
        }
        public override void OnLoad(EventArgs e)
        {
            
            base.OnLoad(e);
            // Settings are loaded in OnLoad, after the base load.
            GetSetByUserId();
        }

        private void GetSetByUserId()
        {
            // Ordering by FID descending with TOP 1 picks the user's most recently created
            // settings row.
            string sqlBillSet = $"SELECT  TOP 1 * FROM T_UN_UPDATEMAINSET WHERE FUSERID='{Convert.ToString(this.Context.UserId)}' order by FID desc";
            var dyn = DBUtils.ExecuteDynamicObject(Context, sqlBillSet).FirstOrDefault();
            if (dyn != null)
            {
                // Each stored flag becomes true only when its text is exactly "1"; any other
                // value, including null, becomes false.
                this.Model.SetValue("FStockStatus", (Convert.ToString(dyn["FSTOCKSTATUS"]).Equals("1") == true ? true : false));
                this.Model.SetValue("FStockAndStockLocaid", (Convert.ToString(dyn["FSTOCKANDSTOCKLOCALID"]).Equals("1") == true ? true : false));
                this.Model.SetValue("FQty", (Convert.ToString(dyn["FQTY"]).Equals("1") == true ? true : false));
                this.Model.SetValue("FContainerInStock", (Convert.ToString(dyn["FCONTAINERINSTOCK"]).Equals("1") == true ? true : false));
                this.Model.SetValue("FContainerUseStatus", (Convert.ToString(dyn["FCONTAINERUSESTATUS"]))=="1"?true:false);
                this.Model.SetValue("FStockStatusOfUnBook", (Convert.ToString(dyn["FSTOCKSTATUSOFUNBOOK"]) == "1" ? true : false));
                this.Model.SetValue("FContainerInStockOfUnBook", (Convert.ToString(dyn["FCONTAINERINSTOCKOFUNBOOK"]) == "1" ? true : false));
                this.Model.SetValue("FContainerUseStatusUnBook", (Convert.ToString(dyn["FCONTAINERUSESTATUSUNBOOK"]) == "1" ? true : false));
                this.Model.SetValue("FTypeOfRepeatCode", Convert.ToString(dyn["FTYPEOFREPEATCODE"]));
            }
            else
            {
                // With no saved row, every option defaults to checked and the repeat-code type
                // defaults to "1".
                this.Model.SetValue("FStockStatus", true);
                this.Model.SetValue("FStockAndStockLocaid", true);
                this.Model.SetValue("FQty", true);
                this.Model.SetValue("FContainerInStock", true);
                this.Model.SetValue("FContainerUseStatus", true);
                this.Model.SetValue("FStockStatusOfUnBook", true);
                this.Model.SetValue("FContainerInStockOfUnBook", true);
                this.Model.SetValue("FContainerUseStatusUnBook", true);
                this.Model.SetValue("FTypeOfRepeatCode", "1");
            }
        }
    }
    #endregion


}

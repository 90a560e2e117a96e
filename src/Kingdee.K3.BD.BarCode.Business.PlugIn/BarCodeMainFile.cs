/*
 * List plug-in for barcode master records and the barcode pool that adds behaviour around
 * printing, status changes and filtering. After a successful print it raises the print counters
 * and last-print stamps on the printed records, and on the pool form it also calls
 * UpdatePrintCountToMain for each barcode. While print data is prepared, it copies lot numbers
 * from the stored records into the print rows. Forbid and enable stamp or clear who forbade a
 * record and when. Check-status and clear-scanning bulk-load the selected barcodes into a
 * temporary table and update T_BD_BARCODEMAIN through a join on it, and when the list is opened
 * from SCP outside the pool the filter limits rows to creators linked to the user's suppliers.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Model.Report.PrintManagement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.BarCodePool;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.NewCode.Core.Model_NEW;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.SCM.App.Core.Util;
using Kingdee.K3.SCM.App.Stock.Report.Mark;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Web;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码主档业务端列表插件
    /// </summary>
    [Description("条码主档业务端列表插件")]
    public class BarCodeMainFileList : AbstractListPlugIn
    {
        /// <summary>
        /// Form metadata used to load full records; GetDynamicObjectCollection sets it on first use
        /// from the opened form ID and keeps it for the life of this plug-in, so the choice between
        /// pool and main file is made only once.
        /// </summary>
        private FormMetadata _SOOrderMetadata;
        
        /// <summary>
        /// Records loaded for the current print run by OnPrepareNotePrintData; cleared before each
        /// operation.
        /// </summary>
        private DynamicObject[] _printDynamicobjs;

        /// <summary>
        /// 列表过滤书
        /// </summary>
        /// <param name="e"></param>
        public override void PrepareFilterParameter(FilterArgs e)
        {
            base.PrepareFilterParameter(e);
            // Supplier filtering is added on top of the base filter only for SCP requests outside
            // the barcode pool; see IsFromScm.
            if(IsFromScm()) FilterBySupplier(e);
        }

        /// <summary>
        /// 操作之前
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);
            // Dropping the records of an earlier print keeps a new operation from working on a
            // stale set.
            _printDynamicobjs = null;
        }

        /// <summary>
        /// 打印后事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnAfterPrint(AfterPrintEventArgs e)
        {
            base.OnAfterPrint(e);
            // The print result is read as JSON; without a result object nothing is updated and the
            // refresh check below is skipped as well.
            var jo = BarCodePrintService.GetJsonObj(e);
            if (jo != null)
            {
                if (jo["Items"] != null)
                {
                    JArray items = jo["Items"] as JArray;

                    // Only the first item flagged successful triggers the update, and then the
                    // loop breaks, so the counters rise by one per print event however many items
                    // succeeded.
                    foreach (var item in items)
                    {
                        if (Convert.ToString(item["isSuccessfull"]).Equals("True"))
                        {
                            // One user ID and one timestamp are shared by every record updated in
                            // this pass.
                            long pkValue = this.View.Context.UserId;
                            DateTime datetime = DateTime.Now;
                            if (e.NoteIDPairs.Count > 0)
                            {
                                // The printed records are reloaded as full records by the keys in
                                // NoteIDPairs, not taken from the list rows.
                                var us = GetDynamicObjectCollection(e.NoteIDPairs.Select(p => p.Key).ToArray());
                                foreach (var u in us)
                                {
                                    
                                    // Both counters rise by one per successful print; for example,
                                    // PrintCount 2 and PrintNumber 2 become 3 and 3.
                                    int count = Convert.ToInt32(u["PrintCount"]);
                                    // 打印次数
                                    int num = Convert.ToInt32(u["PrintNumber"]);
                                    var barcode = Convert.ToString(u["BarCode"]);
                                    var printnum = Convert.ToInt32(u["PrintNumber"]);
                                    var barCodeRule = u["BarCodeRule"] as DynamicObject;
                                    // A record without a barcode rule passes 0 as the rule ID.
                                    long FID = (barCodeRule == null) ? 0 : Convert.ToInt64(barCodeRule["Id"]);
                                    u["LastPrintUserId_Id"] = pkValue;
                                    u["LastPrintDate"] = datetime;
                                    u["PrintCount"] = count + 1;
                                    u["PrintNumber"] = num + 1;
                                    // Only when this list is the barcode pool is the same print
                                    // also passed on by barcode text, with the user, time and rule
                                    // ID.
                                    if (View.BillBusinessInfo.GetForm().Id == "BD_BarCodePool") // 对条码池进行更新                                    
                                    {
                                        BarCodePrintServiceHelper.UpdatePrintCountToMain(View.Context, barcode, pkValue, datetime, FID, 1, 1);
                                    }
                                }
                                // All changed records are saved in one call after the loop.
                                BusinessDataServiceHelper.Save(this.View.Context, us);
                            }
                            break;
                        }
                    }
                }
                // When the IsPrintNoCanPrint parameter of the current organization is set, the
                // list is refreshed after printing.
                BarCodeSysParamsModel param = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(base.Context, base.Context.CurrentOrganizationInfo.ID, "");
                if (param.IsPrintNoCanPrint)
                {
                    this.View.InvokeFormOperation("Refresh");
                }
            }
        }

        /// <summary>
        /// 获取传入的单据对象
        /// </summary>
        /// <param name="e"></param>
        public override void OnPrepareNotePrintData(PreparePrintDataEventArgs e)
        {
            // Loads the full records for the bills being printed; they feed the lot lookup below
            // and are kept in _printDynamicobjs.
            _printDynamicobjs= GetDynamicObjectCollection(e.BillIds.ToArray());

            if (e.DynamicObjectType != null)
            {
                foreach (var dy in _printDynamicobjs)
                {
                    DynamicObject dobject = null;
                    // Each stored record is paired with its print row by matching the row's FID to
                    // the record's Id as text; a record with no matching print row is skipped.
                    if (e.DataObjects.Count() > 0) dobject = e.DataObjects.FirstOrDefault(p => Convert.ToString(p["FID"]).Equals(Convert.ToString(dy["Id"])));
                    if (!ObjectUtils.IsNullOrEmpty(dobject))
                    {
                        if (e.Fields != null)
                        {
                            foreach (var item in e.Fields)
                            {
                                if (item == null)
                                {
                                    UNWLogger.Info(this.Context, "OnPrepareNotePrintData：", "item：null");
                                    continue;
                                }
                                var key = item.ToString();
                                string pName = "";
                                object val = "";

                                if (key.Contains(".")) // 字段包含判断“.”，是为了打印批号、序列号等，截取字段ID，去父管理关系中寻找
                                {
                                    // Only the first two parts are used; for example, FLot.FNumber
                                    // gives fKey FLot and childKey FNumber, and the value is
                                    // written to the print column FLot_FNumber.
                                    var keys = key.Split('.');
                                    string fKey = keys[0];
                                    string childKey = keys[1];
                                    // The property name comes from the list's field metadata, and
                                    // only properties named Lot or FLot are filled; other dotted
                                    // fields and fields without a dot are left untouched here.
                                    pName = ListView.BillBusinessInfo.GetField(fKey).PropertyName;
                                    if (StringUtils.EqualsIgnoreCase(pName, "Lot") || StringUtils.EqualsIgnoreCase(pName, "FLot"))
                                    {
                                        if (dy.DynamicObjectType.Properties.Contains(pName))
                                        {
                                            var lot = dy[pName] as DynamicObject; // 引用形态的值
                                            if (lot == null) // 批号作为文本使用                                            
                                            {
                                                // With no lot reference, the text property Lot_Text
                                                // is used, or an empty string when the record has no
                                                // such property.
                                                val = dy.DynamicObjectType.Properties.Contains("Lot_Text") ? dy["Lot_Text"] : "";
                                                key = string.Format("{0}_{1}", fKey, childKey);
                                                // The value is only written when the print row has
                                                // that combined column; otherwise the field is
                                                // skipped.
                                                if (!dobject.DynamicObjectType.Properties.Contains(key))
                                                    continue;
                                                dobject[key] = val; // 批号单列使用
                                                continue;
                                            }
                                            else // 批号作为实体使用
                                            {
                                                key = string.Format("{0}_{1}", fKey, childKey);
                                                if (!dobject.DynamicObjectType.Properties.Contains(key))
                                                    continue;
                                                // A referenced lot supplies its Number.
                                                dobject[key] = lot["Number"]; // 批号单列使用
                                                continue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The base handler runs after the lot columns have been filled.
            base.OnPrepareNotePrintData(e);
        }

        /// <summary>
        /// 跳转到归档窗口
        /// </summary>
        private void ShowArchiveList()
        {
            // Opens the archive list in a new main tab with single selection, under this page as
            // parent.
            ListShowParameter paramm = new ListShowParameter();
            paramm.ParentPageId = base.View.PageId;
            paramm.MultiSelect = false;
            paramm.FormId = "BD_ArchiveMainFile";
            paramm.OpenStyle.ShowType = Kingdee.BOS.Core.DynamicForm.ShowType.MainNewTabPage;
            paramm.OpenStyle.TagetKey = "FMainTab";
            base.View.ShowForm(paramm);
        }

        /// <summary>
        /// 点击操作后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            // Operation codes are compared upper-cased; each branch that needs rows shows a notice
            // and stops when nothing is selected.
            switch (e.Operation.Operation.ToUpper())
            {
                case "CHECKSTATUS":
                    var ThisSelectRows = ListView.SelectedRowsInfo; //当前选择的行
                    if (ThisSelectRows.Count == 0)  //没有选择行
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("没有选择任何数据，请先选择数据！", "0011019000003154", SubSystemType.BASE), MessageBoxType.Notice);
                        break;
                    }
                    CheckStatusList(ThisSelectRows);
                    break;
                case "ARCHIVELIST":
                    ShowArchiveList();
                    break;
                case "FORBID":
                    var forbidSelectRows = ListView.SelectedRowsInfo; //当前选择的行
                    if (forbidSelectRows.Count == 0)  //没有选择行
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("没有选择任何数据，请先选择数据！", "0011019000003154", SubSystemType.BASE), MessageBoxType.Notice);
                        break;
                    }
                    // The stamps are written only when the forbid operation itself succeeded; the
                    // selected keys are reloaded as full records so the change is saved through
                    // the business data service.
                    if (e.OperationResult.IsSuccess)
                    {
                        long pkValue = this.View.Context.UserId;
                        DateTime datetime = DateTime.Now;
                        List<object> inList = new List<object>();
                        for (int i = 0; i < ListView.SelectedRowsInfo.Count; i++)
                        {
                            inList.Add(ListView.SelectedRowsInfo[i].PrimaryKeyValue);
                        }
                        var us = GetDynamicObjectCollection(inList.ToArray());
                        foreach (var u in us)
                        {
                            u["ForbidDate"] = datetime;
                            u["ForbidUserId_Id"] = pkValue;
                        }
                        BusinessDataServiceHelper.Save(this.View.Context, us);
                    }
                    break;
                case "ENABLE":
                    var enableSelectRows = ListView.SelectedRowsInfo; //当前选择的行
                    if (enableSelectRows.Count == 0)  //没有选择行
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("没有选择任何数据，请先选择数据！", "0011019000003154", SubSystemType.BASE), MessageBoxType.Notice);
                        break;
                    }
                    if (e.OperationResult.IsSuccess)
                    {
                        List<object> inList = new List<object>();
                        for (int i = 0; i < ListView.SelectedRowsInfo.Count; i++)
                        {
                            inList.Add(ListView.SelectedRowsInfo[i].PrimaryKeyValue);
                        }
                        var us = GetDynamicObjectCollection(inList.ToArray());
                        foreach (var u in us)
                        {
                            // Enabling clears the forbid stamps: the date becomes null and the
                            // user ID 0.
                            u["ForbidDate"] = null;
                            u["ForbidUserId_Id"] = 0;
                        }
                        BusinessDataServiceHelper.Save(this.View.Context, us);
                    }
                    break;
                case "CLEARSCANNING":
                    var selectRows = ListView.SelectedRowsInfo; //当前选择的行
                    if (selectRows.Count == 0)  //没有选择行
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("没有选择任何数据，请先选择数据！", "0011019000003154", SubSystemType.BASE), MessageBoxType.Notice);
                        break;
                    }
                    // CancleScanning updates rows directly in the database and refreshes the view
                    // itself.
                    CancleScanning(selectRows);
                    break;
                default:
                    break;
            }
            // The base handler runs after the branch for the operation.
            base.AfterDoOperation(e);

        }

        /// <summary>
        /// // 获取动态对象集合
        /// </summary>
        /// <param name="fid">单据内码</param>
        /// <returns>单据对象集合</returns>
        private DynamicObject[] GetDynamicObjectCollection(object[] fid)
        {
            // The metadata is loaded once: BD_BarCodePool when the list was opened on that form,
            // otherwise BD_BarCodeMainFile.
            if (_SOOrderMetadata == null)
			{
				if("BD_BarCodePool".Equals(this.View.OpenParameter.FormId))
                {
					_SOOrderMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.View.Context, "BD_BarCodePool", true);
				}
                else
                {
					_SOOrderMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.View.Context, "BD_BarCodeMainFile", true);
				}
				
			}
            DynamicObject[] objs = BusinessDataServiceHelper.Load(this.Context, fid, _SOOrderMetadata.BusinessInfo.GetDynamicObjectType());
            return objs;
        }

        /// <summary>
        /// 检查状态弹出窗口
        /// </summary>
        private void CheckStatusList(ListSelectedRowCollection ThisSelectRows)
        {
            // All work happens in the dialog's close callback, and only when it returns data with
            // State 1; the chosen ComboStatus is then applied to every selected barcode.
            DynamicFormShowParameter param = new DynamicFormShowParameter();
            param.FormId = "BD_BarCodeStatusUpdateCheck";
            base.View.ShowForm(param, (d) =>
            {
                if (d != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(d.ReturnData))
                {
                    if (((BarCodeStatusUpdateCheck.ReturnInfo)d.ReturnData).State == 1)
                    {
                        var status = ((BarCodeStatusUpdateCheck.ReturnInfo)d.ReturnData).ComboStatus;

                        IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                        // One temporary table name is requested; the DDL below creates the table
                        // only when KSQL_USERTABLES does not list it yet, and it is handed to
                        // BulkInserts together with the rows.
                        var tmpTableName = dbService.CreateTemporaryTableName(this.Context, 1).FirstOrDefault();
                        // Step 1: 创建UserTable
                        var dynamicProperty = $@"IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{tmpTableName}' ) 
                            CREATE TABLE {tmpTableName}
                            (FBARCODE NVARCHAR(2000) NOT NULL); ";

                        DataTable paramListTable = new DataTable();
                        paramListTable.TableName = tmpTableName;
                        paramListTable.Columns.Add("FBARCODE", typeof(string));
                        paramListTable.BeginLoadData();
                        // One row per selected list row, taking that row's FBARCODE; a barcode
                        // selected twice gives two rows, which the EXISTS join below tolerates.
                        for (int i = 0; i < ThisSelectRows.Count; i++)
                        {
                            paramListTable.LoadDataRow(new object[]{
                                ThisSelectRows[i].DataRow["FBARCODE"] }, true);
                        }
                        paramListTable.EndLoadData();
                        DBServiceHelper.BulkInserts(this.Context, string.Empty, dynamicProperty, paramListTable);

                        // Both update forms double any single quote in the status so it stays
                        // inside the SQL literal, and each T_BD_BARCODEMAIN row whose FBARCODE is
                        // in the temporary table is updated.
                        List<string> updateSql = new List<string>();
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(status) && Context.DatabaseType!= DatabaseType.Oracle)
                        { 
                            // Step 2: 批量更新

                            updateSql.Add(string.Format(@"UPDATE T_BD_BARCODEMAIN  SET FCHECKSTATUS=' {0} ' WHERE EXISTS (  SELECT 1 FROM {1} t2  WHERE T_BD_BARCODEMAIN.FBARCODE=t2.FBARCODE );", status?.Replace("'", "''"), tmpTableName)); //批量更新     
                        }
                        else
                        {
                            updateSql.Add(string.Format(@"UPDATE T_BD_BARCODEMAIN  SET FCHECKSTATUS='{0}' WHERE EXISTS (  SELECT 1 FROM {1} t2  WHERE T_BD_BARCODEMAIN.FBARCODE=t2.FBARCODE );", status?.Replace("'", "''"), tmpTableName)); //批量更新     
                        }
                        
                        // The temporary table is emptied in the same batch, after the update, so
                        // its rows do not remain.
                        updateSql.Add($"truncate TABLE\u00A0{tmpTableName};");

                        // Both statements run as one batch, then the list is refreshed to show the
                        // new status.
                        DBUtils.ExecuteBatch(this.Context, updateSql, updateSql.Count);
                        this.View.Refresh();
                    }
                }
            });
        }

        /// <summary>
        /// 清除扫描状态
        /// </summary>
        private void CancleScanning(ListSelectedRowCollection ThisSelectRows)
        {
            // Same temporary-table pattern as CheckStatusList, without a dialog: FSCANNING becomes
            // '0' and FMODIFIERID the current user on every matching T_BD_BARCODEMAIN row,
            // whichever form the list shows.
            IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            var tmpTableName = dbService.CreateTemporaryTableName(this.Context, 1).FirstOrDefault();
            // Step 1: 创建UserTable
            var dynamicProperty = $@"IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{tmpTableName}' ) 
                            CREATE TABLE {tmpTableName}
                            (FBARCODE NVARCHAR(2000) NOT NULL); ";

            DataTable paramListTable = new DataTable();
            paramListTable.TableName = tmpTableName;
            paramListTable.Columns.Add("FBARCODE", typeof(string));
            paramListTable.BeginLoadData();
            for (int i = 0; i < ThisSelectRows.Count; i++)
            {
                paramListTable.LoadDataRow(new object[]{
                                ThisSelectRows[i].DataRow["FBARCODE"] }, true);
            }
            paramListTable.EndLoadData();
            DBServiceHelper.BulkInserts(this.Context, string.Empty, dynamicProperty, paramListTable);

            List<string> updateSql = new List<string>();
            updateSql.Add(string.Format(@"UPDATE T_BD_BARCODEMAIN  SET FSCANNING='0',FMODIFIERID={1} WHERE EXISTS (  SELECT 1 FROM {0} t2  WHERE T_BD_BARCODEMAIN.FBARCODE=t2.FBARCODE );", tmpTableName, Context.UserId)); //批量更新     
                                                                                                                        
            // Emptied after the update, in the same batch.
            updateSql.Add($"truncate TABLE\u00A0{tmpTableName};");
            DBUtils.ExecuteBatch(this.Context, updateSql, updateSql.Count);
            this.View.Refresh();
        }

        /// <summary>
        /// 判断当前是否业务端请求
        /// </summary>
        /// <returns></returns>
        private bool IsFromScm()
        {
            // Returns true only when the subsystem ID is SCP, compared ignoring case, and the list
            // is not the barcode pool; a missing subsystem ID returns false.
            var subSystemId = Model.OpenParameter.SubSystemId;
            if (subSystemId == null) return false;
            if (subSystemId.ToString().Equals("SCP", StringComparison.OrdinalIgnoreCase) && !this.Model.OpenParameter.FormId.Equals("BD_BarCodePool"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 企业业务端根据供应商过滤
        /// </summary>
        /// <param name="e"></param>
        private void FilterBySupplier(FilterArgs e)
        {
            // A null argument leaves the filter unchanged.
            if (e == null) return;
            // The permitted organizations are looked up for this form's ID; with none, the
            // supplier lookup is skipped and the list ends up empty below.
            var formID = View.BillBusinessInfo.GetForm().Id;
            //获取有权限的组织
            var orgIdList = CommonServiceHelper.GetPermissionOrgIdList(this.Context, formID, "6e44119a58cb4a8e86f6c385e14a17ad");
            //获取当前用户所属供应商
            var supplierIDs = orgIdList.Any() ? SupplierServiceHelper.GetSupplierIdsByUserIdAndOrgIds(this.Context, Context.UserId, orgIdList):new List<long>();
            // With organizations but no supplier, the user's T_SEC_user row with FUSERTYPE '1' is
            // read; meeting the condition below returns with no supplier filter at all.
            if(!supplierIDs.Any() && orgIdList.Any())
            {
                //是否为超级管理员或者管理员
                var tmpobj = DBUtils.ExecuteDynamicObject(this.Context, "SELECT TOP 1 FTYPE,FLINKOBJECT FROM T_SEC_user WHERE FUSERID=@userId AND FUSERTYPE='1'", null, null, System.Data.CommandType.Text, new SqlParam("@userId", KDDbType.Int64, Context.UserId));
                if(tmpobj != null && tmpobj.Count() > 0)
                {
                    string ftype = Convert.ToString(tmpobj[0]["FTYPE"]);
                    long flinkObject = Convert.ToInt64(tmpobj[0]["FLINKOBJECT"]);
                    //FTYPE=''且FLINKOBJECT=0是超级管理员
                    if(string.IsNullOrWhiteSpace(ftype) && flinkObject == 0)
                    {
                        return;
                    }
                }
            }
            // Otherwise a missing organization or supplier set makes the filter 1=2, so no rows
            // are shown; this replaces any earlier filter string rather than joining it.
            if (!orgIdList.Any() || !supplierIDs.Any())
            {
                e.FilterString = " 1=2 ";
                return;
            }
            //查询用户
            var usersql = $"SELECT DISTINCT UD.FUSERID FROM T_BD_SUPPLIER T INNER JOIN T_SCP_USERDATA UD ON UD.FSUPPLIERID = T.FMASTERID WHERE T.FSUPPLIERID IN (SELECT {SCMCommonUtil.GetCardinalityString(this.Context, "SS", supplierIDs.Count())} FID FROM TABLE(fn_StrSplit(@supplierIDs,',',1))SS)";
            // The supplier IDs go in as one table-valued parameter and are split back by
            // fn_StrSplit; the query returns each distinct user linked through T_SCP_USERDATA to
            // the master of any of those suppliers.
            var users = DBUtils.ExecuteEnumerable(this.Context, usersql, System.Data.CommandType.Text, new SqlParam("@supplierIDs", KDDbType.udt_inttable, supplierIDs.ToArray()));
            long[] userIDs = users.Select(item => Convert.ToInt64(item.GetValue(0))).ToArray();
            // No linked user also gives 1=2.
            if (!userIDs.Any())
            {
                e.FilterString = " 1=2 ";
                return;
            }
            // For example, linked users 101 and 205 give FCREATORID IN (101,205), ANDed with the
            // existing filter, so only barcodes those users created are listed.
            var str = $" FCREATORID IN ({string.Join(",", userIDs)}) ";
            e.FilterString = StringUtils.JoinFilterString(e.FilterString, str, "AND");
        }
    }
}

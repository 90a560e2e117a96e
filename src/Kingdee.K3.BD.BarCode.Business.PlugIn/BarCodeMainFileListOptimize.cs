/*
 * List plug-in derived from the barcode main file list that writes trace rows to T_UN_BARCODELOG
 * around printing. Before any print or print-preview operation, single or batch, it starts a new
 * correlation GUID and logs the operation with the selected rows. When print data is prepared, it
 * logs the data source and bill IDs. Its print-data handler only logs and does not call the base
 * handler, so the parent's record loading and lot-number filling do not run for this list.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.BarCodePool;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.SCM.App.Core.Util;
using Kingdee.K3.SCM.App.Stock.Report.Mark;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public class BarCodeMainFileListOptimize : BarCodeMainFileList
    {

        /// <summary>
        /// Correlation value written with every log row; it is replaced at the start of each print
        /// operation, so the rows of one print share it.
        /// </summary>
        private string _Guid = Guid.NewGuid().ToString();
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            if (e.Operation.FormOperation.OperationId == FormOperation.Operation_PrintPreview
                || e.Operation.FormOperation.OperationId == FormOperation.Operation_Print
                || e.Operation.FormOperation.OperationId == FormOperation.Operation_PatchSelectedPrint
                || e.Operation.FormOperation.OperationId == FormOperation.Operation_PatchSelectedPrintPreview
                || e.Operation.FormOperation.OperationId == FormOperation.Operation_PatchAllPrint
                || e.Operation.FormOperation.OperationId == FormOperation.Operation_PatchAllPrintPreview)
            {
                _Guid = Guid.NewGuid().ToString();
                var operation = e.Operation.FormOperation.ToString();
                // Each selected row is logged as key:billNo; for example, key 1001 with bill
                // number BC001 gives 1001:BC001.
                var billIds = ListView.SelectedRowsInfo.Select(p=>p.PrimaryKeyValue+":"+p.BillNo).ToArray();
                Log("BarCodeMainFileListOptimize", "BeforeDoOperation=" + operation + " List=" + string.Join(",", billIds));
            }
            // The base call then clears the parent's cached print records.
            base.BeforeDoOperation(e);
        }

        public override void OnPrepareNotePrintData(PreparePrintDataEventArgs e)
        {
            var sid = e.DataSourceId; // 取到数据标识
            Log("BarCodePrintEditOptimize", "OnPrepareNotePrintData：DataSourceId=" + sid + " BillId="+string.Join(",",e.BillIds));
        }

        /// <summary>
        /// 保存条码日志
        /// </summary>
        /// <param name="message"></param>
        private void Log(string section, string message)
        {
            IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            // One new ID is drawn from the T_UN_BARCODELOG sequence per call, so each call inserts
            // exactly one row.
            long id = dbService.GetSequenceInt64(this.Context, "T_UN_BARCODELOG", 1).FirstOrDefault();

            // The section name fills both FIMEI and FMETHOD, and the GUID fills both FGUID and
            // FBILLNO; start and end are both the current time and the cost time is 0, so a row
            // marks a moment, not a duration.
            string sql = @"
                INSERT INTO T_UN_BARCODELOG(FID, FFORMID, FIMEI, FVERSION, FOPERATOR, FCONTENT, FBEGINTIME, FENDTIME, FCOSTTIME, FGUID, FMETHOD, FBILLNO)
                VALUES(@pk, 'UN_BarCodeLog', @imei, @version, @user, @content, @startime, @endtime, @costtime, @uk, @method, @uk)";
            List<SqlParam> param = new List<SqlParam>();
            param.Add(new SqlParam("@pk", KDDbType.Int64, id));
            param.Add(new SqlParam("@imei", KDDbType.String, section));
            param.Add(new SqlParam("@version", KDDbType.String, "0.0.0.0"));
            param.Add(new SqlParam("@user", KDDbType.Int64, this.Context.UserId));
            param.Add(new SqlParam("@content", KDDbType.String, message));
            param.Add(new SqlParam("@startime", KDDbType.DateTime, DateTime.Now));
            param.Add(new SqlParam("@endtime", KDDbType.DateTime, DateTime.Now));
            param.Add(new SqlParam("@costtime", KDDbType.Int32, 0));
            param.Add(new SqlParam("@uk", KDDbType.String, _Guid));
            param.Add(new SqlParam("@method", KDDbType.String, section));

            // Every value is passed as a parameter, so message text needs no quoting.
            DBUtils.Execute(Context, sql, param);
        }
    }
}

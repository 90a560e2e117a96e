/*
 * Runs the archive form's archive operation as background work and checks the form before it is
 * saved. After the ARCHIVE operation, Archive shows a progress form and queues a task that does up
 * to four archive steps inside one transaction: barcode main-file rows, scan records, print logs
 * and packaging. Each step runs only if its checkbox is ticked and uses its own start and end date
 * fields. The task reports progress through the view session key ProcessRateValue as 0, 25, 50, 75
 * and 100. The completion callback then sets it to 101, closes the progress form, and on success
 * stamps the archive status and archiver and saves the form. BeforeSave enforces the same rule
 * list that main-file archiving filters on.
 */
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    using Kingdee.BOS;
    using Kingdee.BOS.App.Data;
    using Kingdee.BOS.Core;
    using Kingdee.BOS.Core.Bill.PlugIn;
    using Kingdee.BOS.Core.Bill.PlugIn.Args;
    using Kingdee.BOS.Core.DynamicForm;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
    using Kingdee.BOS.KDThread;
    using Kingdee.BOS.Orm.DataEntity;
    using Kingdee.BOS.Resource;
    using Kingdee.K3.BD.BarCode.App.Core;
    using Kingdee.K3.BD.BarCode.ServiceHelper;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Text;
    using System.Transactions;

    /// <summary>
    /// 条码归档业务端表单插件
    /// </summary>
    [Description("条码归档业务端表单插件")]
    public class BarCodeArchiveEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// The base handler runs first, and the operation code is upper-cased so any casing of
        /// "Archive" starts the archive.
        /// </summary>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            switch (e.Operation.Operation.ToUpper())
            {
                case "ARCHIVE":
                    Archive();
                    break;
            }
        }

        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);
            // If main-file archiving is ticked, at least one entry row must hold a rule, and rows
            // with an empty rule are ignored. Otherwise the save is cancelled with a message, so
            // the main-file step never runs without a rule filter.
            bool checkMainFile = Convert.ToBoolean(this.View.Model.GetValue("FBarCodeMainFile"));
            if (checkMainFile)
            {
                List<DynamicObject> rules = new List<DynamicObject>();
                int entryRowNum = this.View.Model.GetEntryRowCount("FEntity");
                for (int i = 0; i < entryRowNum; i++)
                {
                    DynamicObject rule = this.View.Model.GetValue("FBarCodeRule", i) as DynamicObject;
                    if (rule != null)
                    {
                        rules.Add(rule);
                    }
                }
                if (rules.Count <= 0)
                {
                    string text = ResManager.LoadKDString("请填写适用条码规则！", "199031e891f04e9b", "APP_ISVPAAC2016062210550");
                    this.View.ShowMessage(text);
                    e.Cancel = true;
                    return;
                }
            }
        }

        public void Archive()
        {
            // The progress form's close callback does nothing; the form is closed from the
            // completion callback further down.
            DynamicFormShowParameter processForm = ViewUtils.ShowProcessForm(this.View, delegate (FormResult t)
            {
            }, true, ResManager.LoadKDString("正在归档中", "d837da765dc443b4", "APP_ISVPAAC2016062210550"));
            // Progress is reset before queuing, so a value left from an earlier run in the same
            // session is not shown.
            this.View.Session["ProcessRateValue"] = 0;
            // The first delegate is the background work and the second runs once it has finished,
            // with the outcome in AsynResult.
            MainWorker.QuequeTask(this.Context, delegate ()
           {
               using (new SessionScope())
               {
                   // With TransactionScopeOption.Required, all four steps share one transaction.
                   // It commits only if Complete is reached, so if any step throws, the steps
                   // before it are not committed either.
                   using (KDTransactionScope db = new KDTransactionScope(TransactionScopeOption.Required))
                   {
                       try
                       {
                           UNWLogger.Info(this.Context, "BarCodeArchiveEdit：", ResManager.LoadKDString("开始-1", "9bc0dc7db7d2438b", "APP_ISVPAAC2016062210550"));

                           bool checkMainFile = Convert.ToBoolean(this.View.Model.GetValue("FBarCodeMainFile"));
                           UNWLogger.Info(this.Context, "BarCodeArchiveEdit", "mainFile：" + checkMainFile);
                           if (checkMainFile)
                           {
                               DateTime mainDateStart = Convert.ToDateTime(this.View.Model.GetValue("FMainDateStart"));
                               DateTime mainDateEnd = Convert.ToDateTime(this.View.Model.GetValue("FMainDateEnd"));

                               List<DynamicObject> rules = new List<DynamicObject>();
                               int entryRowNum = this.View.Model.GetEntryRowCount("FEntity");
                               for (int i = 0; i < entryRowNum; i++)
                               {
                                   DynamicObject rule = this.View.Model.GetValue("FBarCodeRule", i) as DynamicObject;
                                   // Unlike BeforeSave, empty rule cells are added here as nulls;
                                   // ArchiveBarCodeMainFile skips nulls when it builds its rule
                                   // filter.
                                   rules.Add(rule);
                               }

                               ArchiveBarCodeMainFile(mainDateStart, mainDateEnd, rules);
                           }

                           // Progress moves in fixed quarters after each step, whether or not that
                           // step was ticked.
                           this.View.Session["ProcessRateValue"] = 25;

                           bool checkScan = Convert.ToBoolean(this.View.Model.GetValue("FSCANRecord"));
                           if (checkScan)
                           {
                               DateTime scanDateStart = Convert.ToDateTime(this.View.Model.GetValue("FScanDateStart"));
                               DateTime scanDateEnd = Convert.ToDateTime(this.View.Model.GetValue("FScanDateEnd"));

                               BarCodeArchiveServiceHelper.ArchiveBarCodeScanRecord(this.Context, scanDateStart, scanDateEnd);
                           }

                           this.View.Session["ProcessRateValue"] = 50;

                           bool checkPrint = Convert.ToBoolean(this.View.Model.GetValue("FBarCodePrint"));
                           if (checkPrint)
                           {
                               DateTime printDateStart = Convert.ToDateTime(this.View.Model.GetValue("FPrintDateStart"));
                               DateTime printDateEnd = Convert.ToDateTime(this.View.Model.GetValue("FPrintDateEnd"));

                               BarCodeArchiveServiceHelper.ArchiveBarCodePrintLog(this.Context, printDateStart, printDateEnd);
                           }

                           this.View.Session["ProcessRateValue"] = 75;

                           bool checkPack = Convert.ToBoolean(this.View.Model.GetValue("FPackaging"));
                           if (checkPack)
                           {
                               DateTime packDateStart = Convert.ToDateTime(this.View.Model.GetValue("FPackDateStart"));
                               DateTime packDateEnd = Convert.ToDateTime(this.View.Model.GetValue("FPackDateEnd"));

                               BarCodeArchiveServiceHelper.ArchiveBarCodePackaging(this.Context, packDateStart, packDateEnd);
                           }

                           // Complete must come before the scope is disposed, or the work is
                           // rolled back.
                           db.Complete();
                           this.View.Session["ProcessRateValue"] = 100;
                       }
                       catch (Exception ex)
                       {
                           db.Dispose();
                           // Progress is forced to 100 on failure too, and the exception is
                           // rethrown so the completion callback sees an unsuccessful result.
                           this.View.Session["ProcessRateValue"] = 100;
                           UNWLogger.Info(this.Context, "BarCodeArchiveEdit", ResManager.LoadKDString("归档错误", "5c7e8a237d0f4e39", "APP_ISVPAAC2016062210550") + ex.Message + ex.StackTrace);
                           throw ex;
                       }
                   }
               }
           }, delegate (AsynResult result)
           {
               // The callback always sets 101 first, whatever the outcome of the task.
               this.View.Session["ProcessRateValue"] = 101;

               // The progress form may already be gone, so it is looked up by page id.
               // SendDynamicFormAction pushes the close to the client.
               IDynamicFormView view = this.View.GetView(processForm.PageId);
               if (view != null)
               {
                   view.Close();
                   this.View.SendDynamicFormAction(view);
               }

               // On failure the inner exception's message is shown when there is one, then the
               // outer message, then a generic "archive failed" text. The form is left unchanged.
               if (!result.Success)
               {
                   if (result.Exception != null)
                   {
                       if (result.Exception.InnerException != null)
                       {
                           this.View.ShowErrMessage(result.Exception.InnerException.Message);
                       }
                       else
                       {
                           this.View.ShowErrMessage(result.Exception.Message);
                       }
                   }
                   else
                   {
                       this.View.ShowErrMessage(ResManager.LoadKDString("归档失败", "b43dba9dc724431d", "APP_ISVPAAC2016062210550"));
                   }
                   return;
               }
               // Only after success is the status set to B and the current user recorded as
               // archiver. The Save operation persists these values and UpdateView refreshes the
               // form.
               this.View.Model.SetValue("FArchiveStatus", "B");
               this.View.Model.SetValue("FArchiver", this.Context.UserId);

               this.View.InvokeFormOperation("Save");
               this.View.UpdateView();
           });
        }

        /// <summary>
        /// Validates the date range, then builds one SQL batch that copies matching main-file rows
        /// into T_BD_ARCHIVEMAINFILE and deletes the same rows from T_BD_BARCODEMAIN. It returns
        /// what DBUtils.Execute returns; Archive ignores this value.
        /// </summary>
        public int ArchiveBarCodeMainFile(DateTime startDate, DateTime endDate, List<DynamicObject> rules)
        {
            BarCodeArchiveService service = new BarCodeArchiveService();
            // Convert.ToDateTime yields DateTime.MinValue for a null field value, so a blank start
            // or end date fails here.
            if (startDate <= DateTime.MinValue)
            {
                throw new Exception(ResManager.LoadKDString("条码主档归档，请填写创建日期从！", "a28f9167e4244139", "APP_ISVPAAC2016062210550"));
            }
            if (endDate <= DateTime.MinValue)
            {
                throw new Exception(ResManager.LoadKDString("条码主档归档，请填写创建日期至！", "bf76b2507d484f10", "APP_ISVPAAC2016062210550"));
            }
            Dictionary<string, List<string>> ret = service.GetTableField(this.Context, "BD_ArchiveMainFile");
            try
            {

                string startDteStr = service.GetDateSql(this.Context, startDate);
                // The end date is made exclusive by adding a day: an end of day D becomes
                // "FCREATEDATE < D+1", which includes all of day D.
                string endDateStr = service.GetDateSql(this.Context, endDate.AddDays(1));
                string rulesNumStr = "";
                // With rule ids 101 and 102 this builds " AND FBARCODERULE in(101,102)"; the
                // Substring drops the trailing comma. An empty rule list adds no filter, so every
                // row in the date window qualifies.
                if (rules.Count() > 0)
                {
                    rulesNumStr = " AND FBARCODERULE in(";
                    foreach (DynamicObject rule in rules)
                    {
                        if (rule != null)
                        {
                            rulesNumStr += $"{rule["Id"]},";
                        }
                    }
                    rulesNumStr = rulesNumStr.Substring(0, rulesNumStr.Length - 1);
                    rulesNumStr += ")";
                }

                List<string> field = ret["T_BD_ARCHIVEMAINFILE"];
                string colmu = string.Join(",", field);
                // The insert and the delete use the same status '2', date and rule predicate, so
                // the delete removes exactly the rows just copied. The insert must come first. The
                // FFORMID column is filled with the literal 'BD_ArchiveMainFile'.
                string sql = new StringBuilder().AppendFormat("insert into T_BD_ARCHIVEMAINFILE(FID,FMASTERID,FFORMID,{0}) select FID,FMASTERID,'BD_ArchiveMainFile',{0} from T_BD_BARCODEMAIN where FBARCODEINVSTATUS = '2' AND FCREATEDATE >= {1} AND FCREATEDATE< {2} {3};", colmu, startDteStr, endDateStr, rulesNumStr).ToString() +
                    new StringBuilder().AppendFormat("delete from T_BD_BARCODEMAIN where FBARCODEINVSTATUS = '2' AND FCREATEDATE >= {0} AND FCREATEDATE< {1} {2};", startDteStr, endDateStr, rulesNumStr);

                 UNWLogger.Info(this.Context, "BarCodeArchiveEdit ArchiveBarCodeMainFile", "sql：" + sql);
                int result = DBUtils.Execute(this.Context, sql);
                 UNWLogger.Info(this.Context, "BarCodeArchiveEdit ArchiveBarCodeMainFile", "result：" + result);
                return result;
            }
            catch (Exception e)
            {
                // The error is logged and rethrown so the caller's transaction rolls back and the
                // task reports failure.
                BarCodeLog.Error("BarCode ArchiveBarCodeMainFile", ResManager.LoadKDString("条码主档归档,错误：", "af1c9924fdea4fa2", "APP_ISVPAAC2016062210550") + e.Message, e);
                throw e;
            }
        }
    }
}

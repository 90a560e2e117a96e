/*
 * Generates barcodes for a bill's rows from a barcode rule, in pages of at most 1000 source rows,
 * either on the calling thread or queued on a background worker behind a progress form; it also
 * handles the print-complete event. Both paths send each page to
 * BarCodeCreateServiceHelper.BarCodeCreateByRule and bind good results into the FEntityToBar entry
 * through SetBarCodeValue unless _ctrlBatchCreate is set. Page timings are recorded in Msg through
 * CaculateTime. Both paths use the plugin's _sRuleId, _sFormId and barcodeSysParm fields, then
 * write barcodes back to the bill, lock the source rows and auto-save the print record when the
 * system parameter asks for it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

using Kingdee.BOS.App.Data;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Newtonsoft.Json.Linq;
using Kingdee.BOS.KDThread;
using Resources = Kingdee.BOS.Resource.ResManager;




namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码打印(编辑界面)
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 根据条码规则ID获取字段KEY集合
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        private List<string> GetRuleBarcodeItem(long ruleId)
        {
            // Gives one field key per rule entry, in the order the database returns them;
            // duplicates are kept, and a rule with no entries yields an empty list rather than
            // null.
            List<string> lstItems = new List<string>();
            #region 查询SQL

            //查询规则条码项字段
            string sql = @"SELECT T.FBARCODEFIELDKEY FROM T_BD_BARCODERULEENTRY R 
                          INNER JOIN T_BD_BARCODEITEM T ON R.FBARCODEPROPERTYID = T.FID 
                        WHERE R.FID = @ruleId;";
            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@ruleId", KDDbType.Int64, ruleId));

            // The rule id is bound as an Int64 parameter rather than concatenated into the SQL
            // text.
            DynamicObjectCollection rulerules = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, pars.ToArray());

            #endregion

            if (rulerules != null && rulerules.Count() > 0)
            {
                foreach (DynamicObject rule in rulerules)
                {
                    lstItems.Add(Convert.ToString(rule["FBARCODEFIELDKEY"]));
                }
            }

            return lstItems;
        }

        /// <summary>
        /// 条码生成(与调整前逻辑一致,同步生成)
        /// </summary>
        /// <param name="entitys"></param>
        /// <param name="iCount"></param>
        private void SyncCreateBarCode(ExtendedDataEntity[] entitys, int iCount, string sType)
        {
	        // Any exception from paging, binding, saving or write-back lands in the catch below,
	        // which clears FEntityToBar so no partial result stays on screen.
	        try
	        {
		        DateTime currfirstTime = System.DateTime.Now;
		        UNWLogger.Info(this.Context, "BarCodePrintEdit", "CreateBarCode Start");
		        BarCodeCreateResult barcode = new BarCodeCreateResult();
		        // Pages are counted by integer division. For example, iCount 2500 gives page 2, so
		        // the loop runs three times (1000, 1000 and 500 rows); iCount 2000 gives page 1
		        // and two loops of 1000; iCount 0 gives page 0 and one loop with an empty array.
		        int page = (iCount - 1) / 1000;
		        // This one buffer is refilled for every full page, so each call reuses the same
		        // array instance.
		        ExtendedDataEntity[] entity = new ExtendedDataEntity[1000];
		        for (int i = 1; i <= page + 1; i++)
		        {
			        // The strict less-than sends the last page, even an exact 1000-row one, to the
			        // else branch, which sizes the array to the rows that remain.
			        if (1000 * i < iCount)
			        {
				        DateTime dtstart = System.DateTime.Now;
				        Array.ConstrainedCopy(entitys, (i - 1) * 1000, entity, 0, 1000);
				        // Each call covers only the current page; barcode is overwritten per page,
				        // so code after the loop sees only the last page's result.
				        barcode = BarCodeCreateServiceHelper.BarCodeCreateByRule(this.Context, this.View.BusinessInfo, _sRuleId,
					        entity, this._sFormId);
				        CaculateTime(dtstart, i, Resources.LoadKDString("条码生成完成", "8b2aa21f52404b8f", "APP_ISVPAAC2016062210550"));
				        if (barcode.AllDataRight)
				        {
					        // On full pages the quantity update runs before the _ctrlBatchCreate
					        // check, so it happens even when grid binding is skipped.
					        UpdateQtyToQuaty(barcode);
					        if (_ctrlBatchCreate == false)
					        {
						        // (i-1)*1000 is the page's starting index in entitys, for example
						        // 2000 on the third page.
						        SetBarCodeValue(barcode.BoxContrastNumbers, barcode.SecurityCodes, sType,
							        barcode.FieldCodes, barcode.CodeQtyDic, barcode.BarCodeCorrespondings,(i-1)*1000,
							        barcode.ExistedNumbers);
						        CaculateTime(dtstart, i, Resources.LoadKDString("条码明细绑定完成", "039a8fe456064630", "APP_ISVPAAC2016062210550"));
						        UNWLogger.Info(this.Context, "BarCodePrintEdit",
							        Resources.LoadKDString("CreateBarCode SetBarCodeValue 完成", "a6f0846f8a86458c", "APP_ISVPAAC2016062210550"));
					        }
				        }
				        else
				        {
					        // A failed page stops the run here without clearing FEntityToBar, so
					        // rows bound from earlier pages stay in the grid.
					        this.View.ShowErrMessage(barcode.ErrInfo);
					        return;

				        }
			        }
			        else
			        {
				        DateTime dtstart = System.DateTime.Now;
				        // For iCount 2500 and i 3 this allocates 2500 - 2000 = 500 slots and
				        // copies rows 2000 to 2499.
				        entity = new ExtendedDataEntity[iCount - (i - 1) * 1000];
				        Array.ConstrainedCopy(entitys, (i - 1) * 1000, entity, 0, iCount - (i - 1) * 1000);
				        barcode = BarCodeCreateServiceHelper.BarCodeCreateByRule(this.Context, this.View.BusinessInfo, _sRuleId,
					        entity, this._sFormId);
				        CaculateTime(dtstart, i, Resources.LoadKDString("条码生成完成", "8b2aa21f52404b8f", "APP_ISVPAAC2016062210550"));
				        if (barcode.AllDataRight)
				        {
					        if (_ctrlBatchCreate == false)
					        {
						        SetBarCodeValue(barcode.BoxContrastNumbers, barcode.SecurityCodes, sType,
							        barcode.FieldCodes, barcode.CodeQtyDic, barcode.BarCodeCorrespondings, (i - 1) * 1000,
							        barcode.ExistedNumbers);
						        CaculateTime(dtstart, i, Resources.LoadKDString("条码明细绑定完成", "039a8fe456064630", "APP_ISVPAAC2016062210550"));
					        }
				        }
				        else
				        {
					        this.View.ShowErrMessage(barcode.ErrInfo);
					        return;
				        }
			        }
		        }
		        // The steps after the loop run only when every page succeeded, because each
		        // failure branch returns first.
		        SetComboItems();
		        // System parameters are reloaded for the current organization and form just before
		        // deciding whether to auto-save.
		        barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(Context, Context.CurrentOrganizationInfo.ID, _sFormId);
		        if (barcodeSysParm.AutoSavePrintRecord == true)
		        {
			        OperateOption option = OperateOption.Create();
			        OperateOptionUtils.SetCacheMetadata(option, false);
			        DynamicObject dataObjects = this.Model.DataObject;
			        // FFormId is stamped with the bill form's id before saving, so the saved
			        // record carries the form it was printed from.
			        dataObjects["FFormId"] = this.Model.BillBusinessInfo.GetForm().Id;
			        BusinessDataServiceHelper.Save(Context, this.Model.BillBusinessInfo, dataObjects, option, "");

			        this.View.UpdateView("FBILLCODEHEAD");
			        // Clearing DataChanged after the save keeps the view from treating the saved
			        // data as unsaved edits.
			        this.Model.DataChanged = false;
		        }
		        WriteBackBarcodeToBill();
		        DateTime currlastTime = System.DateTime.Now;
		        TimeSpan ts = currlastTime - currfirstTime;
		        UNWLogger.Info(this.Context, "BarCodePrintEdit", "CreateBarCode End" + ts.ToString("g"));

		        this.View.GetControl<TabControl>("FTab").SelectedIndex = 1;

		        // Source rows are identified by their Seq values, which SetBillRowLocked uses to
		        // lock those bill rows against change.
		        var indexs = Enumerable.ToList(Enumerable.Select(entitys,
			        p => Convert.ToInt32(p.DataEntity["Seq"])));
		        SetBillRowLocked(indexs);
		        this.View.UpdateView("FEntityToBar");
		        this.View.ShowMessage(Resources.LoadKDString("条码生成成功", "c7bb1e5475fc4589", "APP_ISVPAAC2016062210550"),
			        MessageBoxType.Notice);
		        UpdateQtyToQuaty(barcode);
	        }
	        catch (Exception ex)
	        {
		        UNWLogger.Info(this.Context, "BarCodePrintEdit", string.Format(
			        Resources.LoadKDString("CreateBarCode错误：{0}", "b0e764f5c3874f24", "APP_ISVPAAC2016062210550"), ex.Message));
				

		        this.Model.DeleteEntryData("FEntityToBar");
		        this.View.ShowErrMessage(ex.Message);

	        }


			   
        }

        /// <summary>
        /// Adds one localized line to Msg holding the page number i, the step description and the
        /// elapsed seconds. Duration() keeps the span non-negative; for example 1500 ms is written
        /// as 1.5.
        /// </summary>
        void CaculateTime(DateTime dtstart, int i, string desc)
        {
	        DateTime dtend = System.DateTime.Now;
	        TimeSpan tsub = dtend.Subtract(dtstart).Duration();
	        double dtp = tsub.TotalMilliseconds / 1000;
	        Msg += string.Format("{0}{1}{2}{3}{4}{5}{6}", 
		        Environment.NewLine, 
		        Resources.LoadKDString("第", "5e2976b208924f20", "APP_ISVPAAC2016062210550"),
		        i,
		        Resources.LoadKDString("页", "963b741b750d4763", "APP_ISVPAAC2016062210550"),
		        desc,
		        Resources.LoadKDString("，耗时", "e8940ad77237459a", "APP_ISVPAAC2016062210550"),
		        Convert.ToString(dtp) + Resources.LoadKDString("秒", "1c66015500d04260", "APP_ISVPAAC2016062210550"));
        }

		/// <summary>
		/// 异步生成条码
		/// </summary>
		/// <param name="entitys"></param>
		/// <param name="iCount"></param>
		/// <param name="sType"></param>
		private void AsyncCreateBarCode(ExtendedDataEntity[] entitys, int iCount, string sType)
        {
			DateTime currfirstTime = System.DateTime.Now;

			// The progress form reads Session["ProcessRateValue"], so the value is reset to 0
			// before the worker starts.
			var loadingForm =
                ViewUtils.ShowProcessForm(this.View, t => { }, true, Resources.LoadKDString("正在加载界面", "cabf052101c44f41", "APP_ISVPAAC2016062210550"));
            this.View.Session["ProcessRateValue"] = 0;
            // The first delegate runs on a worker thread and the second gets its result, so grid
            // refresh, row locking, tab switching and saving wait for the callback.
            MainWorker.QuequeTask(this.Context, () =>
            {
                try
                {
                    UNWLogger.Info(this.Context, "BarCodePrintEdit", "AsyncCreateBarCode Start");
					BarCodeCreateResult barcode = new BarCodeCreateResult();
                    int page = (iCount - 1) / 1000;
                    ExtendedDataEntity[] entity = new ExtendedDataEntity[1000];
                    // Sets the progress added per page; page 2, for example, gives 99 / 2 = 49.
                    // With a single page, 99 avoids dividing by zero.
                    _proIncrement = (page > 0) ? (99 / (page)) : 99;

                    for (int i = 1; i <= page + 1; i++)
                    {
						if (1000 * i < iCount)
                        {
							Array.ConstrainedCopy(entitys, (i - 1) * 1000, entity, 0, 1000);
							DateTime dtstart = System.DateTime.Now;
							barcode = BarCodeCreateServiceHelper.BarCodeCreateByRule(this.Context, this.View.BusinessInfo, _sRuleId,
								entity, this._sFormId);
							CaculateTime(dtstart, i, Resources.LoadKDString("条码生成完成", "8b2aa21f52404b8f", "APP_ISVPAAC2016062210550"));
							if (barcode.AllDataRight)
							{
								UpdateQtyToQuaty(barcode);
								// In batch mode the continue skips binding and also skips the
								// progress update at the end of the loop body.
								if (_ctrlBatchCreate)
								{
									continue;
								}
								DateTime dtstartTemp = System.DateTime.Now;
								SetBarCodeValue(barcode.BoxContrastNumbers, barcode.SecurityCodes, sType,
									barcode.FieldCodes, barcode.CodeQtyDic, barcode.BarCodeCorrespondings, (i - 1) * 1000,
									barcode.ExistedNumbers);
								UNWLogger.Info(this.Context, "BarCodePrintEdit",
									Resources.LoadKDString("AsyncCreateBarCode SetBarCodeValue 结束", "e68d6317957045b2", "APP_ISVPAAC2016062210550"));
								CaculateTime(dtstartTemp, i, Resources.LoadKDString("条码明细绑定完成", "039a8fe456064630", "APP_ISVPAAC2016062210550"));
							}
							else
							{
								// Failures are thrown rather than shown, because the callback
								// reports the error through result.Exception.
								throw new Exception(barcode.ErrInfo);

							}
						}
                        else
                        {
                            entity = new ExtendedDataEntity[(iCount - (i - 1) * 1000)];
                            Array.ConstrainedCopy(entitys, (i - 1) * 1000, entity, 0, iCount - (i - 1) * 1000);

                            DateTime dtstart = System.DateTime.Now;
                            barcode = BarCodeCreateServiceHelper.BarCodeCreateByRule(this.Context, this.View.BusinessInfo,
                            _sRuleId, entity, this._sFormId);
                            CaculateTime(dtstart, i, Resources.LoadKDString("条码生成完成", "8b2aa21f52404b8f", "APP_ISVPAAC2016062210550"));
                            UNWLogger.Info(this.Context, "BarCodePrintEdit", Resources.LoadKDString("AsyncCreateBarCode BarCodeCreateByRule 结束", "83caaae197f245ca", "APP_ISVPAAC2016062210550"));
                            if (barcode.AllDataRight)
                            {
                                if (_ctrlBatchCreate)
                                {
                                    continue;
                                }
								DateTime dtstart1 = System.DateTime.Now;
                                SetBarCodeValue(barcode.BoxContrastNumbers, barcode.SecurityCodes, sType,
                                    barcode.FieldCodes, barcode.CodeQtyDic, barcode.BarCodeCorrespondings, (i - 1) * 1000,barcode.ExistedNumbers);
								CaculateTime(dtstart1, i, Resources.LoadKDString("条码明细绑定完成", "039a8fe456064630", "APP_ISVPAAC2016062210550"));
							}
							else
							{
								throw new Exception(barcode.ErrInfo);
							}
                        }

                        // Progress is cumulative: with an increment of 49, page 1 sets 49 and page
                        // 2 sets 98.
                        this.View.Session["ProcessRateValue"] = i * _proIncrement;
                    }

                    WriteBackBarcodeToBill();
                    SetComboItems();
                    UpdateQtyToQuaty(barcode);
                }
                catch (Exception ex)
                {
                    UNWLogger.Info(this.Context, "BarCodePrintEdit", string.Format(
                        Resources.LoadKDString("CreateBarCode错误：{0}", "b0e764f5c3874f24", "APP_ISVPAAC2016062210550"), ex.Message));
                    // Rethrowing marks the queued task as failed, so the callback takes its error
                    // branch.
                    throw ex;
                }

            }, (result) =>
            {
                // 101 is a value above every per-page figure, which the progress form receives
                // once the work has ended, whether it succeeded or failed.
                this.View.Session["ProcessRateValue"] = 101;
                var viewTemp = this.View.GetView(loadingForm.PageId);
                if (viewTemp != null)
                {
                    viewTemp.Close();
                    this.View.SendDynamicFormAction(viewTemp);
                }

                // On failure the partly bound FEntityToBar rows are removed, and the inner
                // exception's message is shown first when there is one.
                if (!result.Success)
                {
                    this.Model.DeleteEntryData("FEntityToBar");
                    if (result.Exception != null)
                    {
                        if (result.Exception.InnerException != null)
							this.View.ShowErrMessage(result.Exception.InnerException.Message);
						else
							this.View.ShowErrMessage(result.Exception.Message);
					}
                }
                else
                {
					this.View.UpdateView("FEntityToBar");
                    var indexs = Enumerable.ToList(Enumerable.Select(entitys, p => Convert.ToInt32(p.DataEntity["Seq"])));
                    SetBillRowLocked(indexs);
                    this.View.GetControl<TabControl>("FTab").SelectedIndex = 1;
                    barcodeSysParm = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(Context, Context.CurrentOrganizationInfo.ID, _sFormId);
                    if (barcodeSysParm.AutoSavePrintRecord == true)
                    {
                        OperateOption option = OperateOption.Create();
                        OperateOptionUtils.SetCacheMetadata(option, false);
                        DynamicObject dataObjects = this.Model.DataObject;
                        dataObjects["FFormId"] = this.Model.BillBusinessInfo.GetForm().Id;
                        BusinessDataServiceHelper.Save(Context, this.Model.BillBusinessInfo, dataObjects, option, "");
                        this.View.UpdateView("FBILLCODEHEAD");
                        this.Model.DataChanged = false;
                    }
                }
				DateTime currlastTime = System.DateTime.Now;
				TimeSpan ts = currlastTime - currfirstTime;
				UNWLogger.Info(this.Context, "BarCodePrintEdit", 
					Resources.LoadKDString("AsyncCreateBarCode End 耗时：", "af1a7988425d4c2a", "APP_ISVPAAC2016062210550") + ts.ToString("g"));
			});

        }

        /// <summary>
        /// 更新规则中的数量字段
        /// </summary>
        /// <param name="barcode"></param>
        private void UpdateQtyToQuaty(BarCodeCreateResult barcode)
        {
            StringBuilder sb = new StringBuilder();

            #region 查询SQL

            //查询规则条码项字段
            var sql = "SELECT * FROM T_BD_BARCODERULEENTRY WHERE FID=@ruleId AND FBARCODEPROPERTYID =61";
            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@ruleId", KDDbType.Int64, _sRuleId));

            DynamicObjectCollection qtyrules = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, pars.ToArray());

            #endregion

            var codeQtys = barcode.CodeQtyDic;

            // Only these three operation forms get their FQuaQty rewritten; for every other form
            // the method does nothing.
            if (this._sFormId == "SFC_OperationPlanning" || this._sFormId == "SFC_OperationReport" || this._sFormId == "SFC_OperationTransfer")
            {
                if (qtyrules.Count() == 0)
                {
                    for (int i = 0; i < Enumerable.Count(barcode.CodeNumbers); i++)
                    {
                        foreach (var codeqty in codeQtys)
                        {
                            // Each CodeQtyDic entry becomes an UPDATE of the matching FBARCODE
                            // row. Single quotes in the key are doubled because the value is
                            // placed directly in the SQL text.
                            sb.AppendFormat("UPDATE T_BD_BARCODEMAIN SET FQuaQty = {0} WHERE FBARCODE = '{1}'", codeqty.Value,
                               codeqty.Key == null ? null : codeqty.Key.Replace("'", "''"));
                        }
                    }
                    // All generated statements run as one batch through a single Execute call.
                    DBUtils.Execute(this.Context, sb.ToString());
                }
            }
        }

        public override void OnAfterPrint(AfterPrintEventArgs e)
        {
            try
            {
                base.OnAfterPrint(e);

                JObject jsonObj = BarCodePrintService.GetJsonObj(e);
                // The print result is read from the event as JSON; a missing object or a missing
                // Items array means no print state changes.
                if (jsonObj != null && jsonObj["Items"] != null)
                {
                    JArray itemsObjs = jsonObj["Items"] as JArray;
                    foreach (var itemObj in itemsObjs)
                    {
                        #region 如果打印成功，更新打印的MAIN表数据

                        // JSON booleans turn into the strings "True" or "False", so only items the
                        // printer reported as successful update counts.
                        if (Convert.ToString(itemObj["isSuccessfull"]).Equals("True"))
                        {
                            this.UpdatePrintCountAfterPrintOP();

                            // After counts are updated, the pending print operation type and both
                            // print data lists are cleared, ready for the next print.
                            printOperationType = string.Empty;
                            printDatas = new List<DynamicObject>();
                            newPrintDatas = new List<DynamicObject>();
                        }
                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                // The message and stack trace are logged before the exception is rethrown to the
                // caller.
                UNWLogger.Error(Context, "BarCodePrintEdit", "OnAfterPrint error:" + ex.Message + ex.StackTrace, ex);
                throw ex;
            }
        }
    }
}

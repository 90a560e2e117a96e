/*
 * Handles list operations on asynchronous scan barcode records: BeforeDoOperation sends the
 * selected ids to a handler for Delete, ComfrimInv or BatchEdit. Delete keeps only ids whose
 * loaded record is not committed and gives that shorter array back to the operation. ComfrimInv
 * loads each record, may correct its stock and location through UpdateBarCodeStock, then updates
 * the barcode's inventory and forbid status through service calls. BatchEdit opens a child form,
 * and AfterShowLock writes the stock and location it returns to the selected rows. Each handler
 * reports results per record by adding rows to the same operation result, numbered by a running
 * message index.
 */
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.List;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Newtonsoft.Json.Linq;
using Kingdee.BOS.App.Data;
using System;
using Kingdee.BOS.DataEntity;
using System.Linq;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Contracts;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [System.ComponentModel.Description("异步盘点条码明细列表插件")]
    public class AsyncBillScanBarCodeList : AbstractListPlugIn
    {

        #region 列表函数

        /// <summary>
        /// 执行操作前，按操作类型处理所选数据
        /// </summary>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);

            // opResult refers to e.Result; the handlers take it by ref and add OperateResult rows
            // to its OperateResult list.
            IOperationResult opResult = e.Result;

            // Upper-casing makes the match ignore case; any other operation code passes through
            // untouched.
            string operation = e.Operation.FormOperation.Operation.ToUpper();
            switch (operation)
            {
                // Replacing e.Ids means the delete goes on only with the ids DeleteBarCode
                // returns; committed records are reported instead of removed.
                case "DELETE":
                    //删除操作
                    e.Ids = DeleteBarCode(e.Ids, ref opResult);
                    break;
                // ComfrimInv makes its updates here, before the operation itself runs, and leaves
                // e.Ids unchanged.
                case "COMFRIMINV":
                    //确认在库
                    ComfrimInv(e.Ids, ref opResult);
                    break;

                // Only the child form is opened here; the update of the rows happens later, in the
                // AfterShowLock callback.
                case "BATCHEDIT":
                    //批量修改
                    OpenBatchEdit(e.Ids, ref opResult);
                    break;
            }
        }


        /// <summary>
        /// 删除按钮
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="opResult"></param>
        /// <returns></returns>
        public object[] DeleteBarCode(object[] ids, ref IOperationResult opResult)
        {
            // Collects the ids allowed to be deleted. An id whose record cannot be loaded is
            // neither kept nor reported, so it silently drops out of the delete.
            var rst = new List<object>();

            // With nothing selected, an error box is shown and an empty array is returned, so the
            // delete has no ids to act on.
            if (ids == null || ids.Length == 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要刪除的数据！", "b08fbd87c4ab4963", "APP_ISVPAAC2016062210550"));
                return rst.ToArray();
            }
            // Numbers the result rows from 1. It is incremented in the initializer before Number
            // is read, so Number is one higher than RowIndex: the first blocked barcode gets
            // RowIndex 1 and Number "2".
            var messageindex = 1;
            for (int i = 0; i < ids.Length; i++)
            {
                var id = Convert.ToInt64(ids[i]);

                // Each id is loaded on its own with the list's business object type, one service
                // call per selected row.
                var data = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(this.Context, new object[] { id }, this.ListView.BillBusinessInfo.GetDynamicObjectType()).FirstOrDefault();
                if (data != null)
                {
                    string barCode = Convert.ToString(data["BarCode"]);
                    decimal commitstatus = Convert.ToDecimal(data["CommitStatus"]);
                    // CommitStatus 1 blocks deletion; any other value lets the id through,
                    // including 0, which Convert.ToDecimal returns for a null field.
                    if (commitstatus == 1)
                    {
                        opResult.OperateResult.Add(new OperateResult
                        {
                            RowIndex = messageindex++,
                            PKValue = ResManager.LoadKDString("条码：", "ec44f0770d28449a", "APP_ISVPAAC2016062210550") + barCode,
                            Name = ResManager.LoadKDString("条码：", "ec44f0770d28449a", "APP_ISVPAAC2016062210550") + barCode,
                            Number = messageindex.ToString(),
                            Message = ResManager.LoadKDString("已执行成功或未执行，不可删除条码！", "fb668f5d482d48bc", "APP_ISVPAAC2016062210550"),
                            MessageType = MessageType.Normal,
                            SuccessStatus = false
                        });
                    }
                    else
                    {
                        rst.Add(id);
                    }
                }
            }

            return rst.ToArray();
        }

        /// <summary>
        /// 确认在库按钮
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="opResult"></param>
        public void ComfrimInv(object[] ids, ref IOperationResult opResult)
        {
            if (ids == null || ids.Length == 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要修改的数据！", "9cf6aa998ae34f4d", "APP_ISVPAAC2016062210550"));
                return;
            }

            // System parameters are read once for the current organization and reused for every
            // selected record. Their FCheckStore, FUpdateNotStockIn and FUpdateClearOutQty values
            // steer the steps below.
            var sysparams = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(Context, Context.CurrentOrganizationInfo.ID, "");

            var messageindex = 1;
            for (int i = 0; i < ids.Length; i++)
            {
                var id = Convert.ToInt64(ids[i]);
                var data = BusinessDataServiceHelper.Load(Context, new object[] { id }, this.ListView.BillBusinessInfo.GetDynamicObjectType()).FirstOrDefault();
                if (data != null)
                {
                    //是否盘点模式
                    var isInventory = Convert.ToBoolean(data["FIsInventory"]);
                    // A record not in inventory mode gets one failure row and skips every later
                    // step, the stock correction included.
                    if (!isInventory)
                    {
                        opResult.OperateResult.Add(new OperateResult
                        {
                            RowIndex = messageindex++,
                            PKValue = ResManager.LoadKDString("非盘点模式不允许使用确认在库", "2325b9b4950d4707", "APP_ISVPAAC2016062210550"),
                            Name = ResManager.LoadKDString("非盘点模式不允许使用确认在库", "2325b9b4950d4707", "APP_ISVPAAC2016062210550"),
                            Number = messageindex.ToString(),
                            Message = ResManager.LoadKDString("非盘点模式不允许使用确认在库", "2325b9b4950d4707", "APP_ISVPAAC2016062210550"),
                            MessageType = MessageType.Normal,
                            SuccessStatus = false
                        });
                        continue;
                    }

                    var errorType = Convert.ToString(data["ErrorType"]);

                    // The stock correction runs only when this parameter is on and the record
                    // either has error type J, compared ignoring case, or lacks a stock or
                    // location reference.
                    if (sysparams.FCheckStore)
                    {
                        var StockId = data["StockId"] as DynamicObject;
                        var StockLocId = data["StockLocId"] as DynamicObject;
                        if (StringUtils.EqualsIgnoreCase(errorType, "J") || StockId == null || StockLocId == null)
                        {
                            UpdateBarCodeStock(data, messageindex, ref opResult);
                            // messageindex goes up even when UpdateBarCodeStock adds no row, for
                            // instance when nothing differs, so row numbers can skip a value.
                            messageindex++;
                        }
                    }

                    var barCode = Convert.ToString(data["BarCode"]);
                    // Looks up the barcode's current forbid and inventory status. If no row comes
                    // back, neither status is touched and no message is added for this record.
                    var sampleob = BarCodeScanServiceHelper.GetBarCodeForbidAndInvStatus(this.View.Context, barCode);
                    if (sampleob != null)
                    {

                        var fforbidstatus = sampleob["FFORBIDSTATUS"].ToString();
                        var fbarcodeinvstatus = sampleob["FBarCodeInvStatus"].ToString();

                        // Inventory status "2" is always updated, and a blank status only when
                        // FUpdateNotStockIn is on; FUpdateClearOutQty is passed on to the update.
                        // Any other non-blank status gets no update and no message.
                        if (fbarcodeinvstatus.Equals("2") || (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fbarcodeinvstatus) && sysparams.FUpdateNotStockIn))
                        {

                            BarCodeScanServiceHelper.UpdateBarCodeInvStatus(this.View.Context, id, barCode, sysparams.FUpdateClearOutQty);

                            opResult.OperateResult.Add(new OperateResult
                            {
                                RowIndex = messageindex++,
                                PKValue = ResManager.LoadKDString("条码库存状态：", "4f59465b242c4f8c", "APP_ISVPAAC2016062210550") + barCode,
                                Name = ResManager.LoadKDString("条码库存状态：", "4f59465b242c4f8c", "APP_ISVPAAC2016062210550") + barCode,
                                Number = messageindex.ToString(),
                                Message = ResManager.LoadKDString("成功修改库存状态为入库！", "7b925312751e4022", "APP_ISVPAAC2016062210550"),
                                MessageType = MessageType.Info,
                                SuccessStatus = true
                            });
                        }
                        else if ((ObjectUtils.IsNullOrEmptyOrWhiteSpace(fbarcodeinvstatus) && !sysparams.FUpdateNotStockIn))
                        {

                            // Reached only for a blank status while FUpdateNotStockIn is off: the
                            // record is reported as not stocked in, and its inventory status is
                            // left as it is.
                            opResult.OperateResult.Add(new OperateResult
                            {
                                RowIndex = messageindex++,
                                PKValue = ResManager.LoadKDString("条码库存状态：", "4f59465b242c4f8c", "APP_ISVPAAC2016062210550") + barCode,
                                Name = ResManager.LoadKDString("条码库存状态：", "4f59465b242c4f8c", "APP_ISVPAAC2016062210550") + barCode,
                                Number = messageindex.ToString(),
                                Message = ResManager.LoadKDString("未入库，不可修改库存状态为入库！", "eeee977c37bd47cf", "APP_ISVPAAC2016062210550"),
                                MessageType = MessageType.Normal,
                                SuccessStatus = false
                            });
                        }

                        //标记了禁用的条码 要解除
                        if (fforbidstatus.Equals("B"))
                        {
                            // This check does not depend on the inventory-status outcome above, so
                            // one record can yield both an inventory-status row and a
                            // forbid-status row, each with its own index.
                            BarCodeScanServiceHelper.UpdateBarCodeForbidStatus(this.View.Context, id, barCode);

                            opResult.OperateResult.Add(new OperateResult
                            {
                                RowIndex = messageindex++,
                                PKValue = ResManager.LoadKDString("条码状态：", "a1689ac341024d3a", "APP_ISVPAAC2016062210550") + barCode,
                                Name = ResManager.LoadKDString("条码状态：", "a1689ac341024d3a", "APP_ISVPAAC2016062210550") + barCode,
                                Number = messageindex.ToString(),
                                Message = ResManager.LoadKDString("成功修改条码状态为可用！", "03a99a35cdf645b4", "APP_ISVPAAC2016062210550"),
                                MessageType = MessageType.Info,
                                SuccessStatus = true
                            });
                        }
                    }

                }
            }

        }

        /// <summary>
        /// 打开批量修改
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="opResult"></param>
        private void OpenBatchEdit(object[] ids, ref IOperationResult opResult)
        {

            if (ids == null || ids.Length == 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要修改的数据！", "9cf6aa998ae34f4d", "APP_ISVPAAC2016062210550"));
                return;
            }

            // Opens the batch edit form for a single selection; ParentPageId makes this list view
            // its parent.
            DynamicFormShowParameter createform = new DynamicFormShowParameter();
            createform.MultiSelect = false;
            createform.ParentPageId = this.View.PageId;
            createform.FormId = "BarcodeBatchEdit";

            // Selected ids go to the child form as one comma-separated string under "ids", e.g.
            // 101,102,105. AfterShowLock reads the target rows from the Ids value the form
            // returns, not from this parameter.
            createform.CustomParams.Add("ids", string.Join(",", ids));

            this.View.ShowForm(createform, AfterShowLock);
        }

        #endregion

        #region 其他函数

        /// <summary>
        /// 批量修改返回后更新盘点仓库仓位
        /// </summary>
        /// <param name="result"></param>
        protected void AfterShowLock(FormResult result)
        {
            // A null ReturnData leaves the rows unchanged and shows no message.
            if (result.ReturnData != null)
            {
                // The returned data is cast to a JObject and must carry FSTOCKID, FSTOCKLODID and
                // Ids; the stock and location values are converted to long.
                Newtonsoft.Json.Linq.JObject obj = (Newtonsoft.Json.Linq.JObject)result.ReturnData;

                var stockid = Convert.ToInt64(obj["FSTOCKID"].ToString());
                var stocklodid = Convert.ToInt64(obj["FSTOCKLODID"].ToString());
                // Only entries that parse as long are kept, trimmed and joined again, so " 12,
                // x,15" becomes "12,15". This list is what goes into the IN clause.
                var ids = string.Join(",", obj["Ids"].ToString().Split(',')
                    .Select(x => { long v; return long.TryParse(x.Trim(), out v) ? v.ToString() : null; })
                    .Where(x => x != null));
                // If no valid id remains, no update runs.
                if (ids.Length == 0)
                {
                    return;
                }

                // Sets FInventoryStockId and FInventoryStockLocId for all selected rows in one
                // statement.
                string updatesql = string.Format("UPDATE T_BD_ASYNCBILLSCANBARCODE SET FInventoryStockId={0} ,FInventoryStockLocId={1} WHERE FID IN ({2}) ;", stockid, stocklodid, ids);

                var flag = DBUtils.Execute(base.Context, updatesql);

                // Success is announced only when at least one row was affected; zero rows gives no
                // message.
                if (flag > 0)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("更新成功！", "386ceed719de4540", "APP_ISVPAAC2016062210550"));
                }
            }
        }



        /// <summary>
        /// 更新条码的仓库
        /// </summary>
        /// <param name="opResult"></param>
        private void UpdateBarCodeStock(DynamicObject dynamicObject, int messageindex, ref IOperationResult opResult)
        {
            var barCode = Convert.ToString(dynamicObject["BarCode"]);
            try
            {
                // The outer dictionary holds only this barcode, mapped to the fields to change,
                // which is the shape the service call takes.
                Dictionary<string, Dictionary<string, long>> unitConvertRateDic = new Dictionary<string, Dictionary<string, long>>();

                var stocklocidobj = dynamicObject["StockId"] as DynamicObject;
                var nstocklocidobj = dynamicObject["InventoryStockId"] as DynamicObject;
                var stocklocidobj1 = dynamicObject["StockLocId"] as DynamicObject;
                var nstocklocidobj1 = dynamicObject["InventoryStockLocId"] as DynamicObject;

                Dictionary<string, long> stockIds = new Dictionary<string, long>();

                // Records whether the stock itself will change, which decides below whether a
                // missing inventory location clears the location.
                var hasstockid = false;
                // The inventory stock is used when the current stock is missing or has a different
                // Id; equal Ids add nothing.
                if (nstocklocidobj != null)
                {
                    var nstocklocid = Convert.ToInt64(nstocklocidobj["Id"]);

                    if (stocklocidobj != null)
                    {
                        var stocklocid = Convert.ToInt64(stocklocidobj["Id"]);
                        if (nstocklocid != stocklocid)
                        {
                            stockIds.Add("StockId", nstocklocid);
                            hasstockid = true;
                        }
                        
                    }
                    else
                    {
                        stockIds.Add("StockId", nstocklocid);
                        hasstockid = true;
                    }
                }

                // The location follows the same rule: the inventory location is used when the
                // current one is missing or has a different Id.
                if (nstocklocidobj1 != null)
                {
                    var nstocklocid = Convert.ToInt64(nstocklocidobj1["Id"]);

                    if (stocklocidobj1 != null)
                    {
                        var stocklocid = Convert.ToInt64(stocklocidobj1["Id"]);
                        if (nstocklocid != stocklocid)
                            stockIds.Add("StockLocId", nstocklocid);
                    }
                    else
                    {
                        stockIds.Add("StockLocId", nstocklocid);
                    }
                }
                else if(hasstockid)
                {
                    // When the stock changes but there is no inventory location, StockLocId is set
                    // to 0 so the old location is not kept with the new stock. For example,
                    // StockId 100, InventoryStockId 200 and no InventoryStockLocId give StockId
                    // 200 and StockLocId 0.
                    stockIds.Add("StockLocId", 0);
                }


                // Nothing differs, so the service is not called and no result row is added.
                if (stockIds.Count == 0)
                {
                    return;
                }
                unitConvertRateDic.Add(barCode, stockIds);

                BarCodeScanServiceHelper.UpdateBarCodeStock(this.Context, unitConvertRateDic);

                // RowIndex and Number both use the caller's index as passed, unlike the rows built
                // in the caller, where Number is one higher.
                opResult.OperateResult.Add(new OperateResult
                {
                    RowIndex = messageindex,
                    PKValue = ResManager.LoadKDString("条码仓库：", "b51d9aa7f1a84978", "APP_ISVPAAC2016062210550") + barCode,
                    Name = ResManager.LoadKDString("条码仓库：", "b51d9aa7f1a84978", "APP_ISVPAAC2016062210550") + barCode,
                    Number = messageindex.ToString(),
                    Message = ResManager.LoadKDString("更新条码仓库仓位成功！", "f9780d42ae534402", "APP_ISVPAAC2016062210550"),
                    MessageType = MessageType.Info,
                    SuccessStatus = true
                });

            }
            catch (Exception ex)
            {
                // Any exception from building the changes or from the service call becomes a
                // failure row carrying its message. ComfrimInv then goes on with its next steps
                // and records.
                opResult.OperateResult.Add(new OperateResult
                {
                    RowIndex = messageindex,
                    PKValue = ResManager.LoadKDString("条码仓库：", "b51d9aa7f1a84978", "APP_ISVPAAC2016062210550") + barCode,
                    Name = ResManager.LoadKDString("条码仓库：", "b51d9aa7f1a84978", "APP_ISVPAAC2016062210550") + barCode,
                    Number = messageindex.ToString(),
                    Message = ResManager.LoadKDString("更新条码仓库仓位失败：", "09bf1a22f8d449c1", "APP_ISVPAAC2016062210550") + ex.Message,
                    MessageType = MessageType.Normal,
                    SuccessStatus = false
                });
            }

        }


        #endregion
    }
}

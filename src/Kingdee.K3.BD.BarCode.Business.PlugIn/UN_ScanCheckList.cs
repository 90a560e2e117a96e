/*
 * Lists every scan configuration stored in form "UN_SCAN" in the "FEntity" grid, ordered by
 * module, and checks the ones the user ticks. OnLoad fills the grid through GetScanConfigList. The
 * check toolbar button collects the ticked rows, runs CheckScanConfig for each configuration id
 * and writes the returned text into that row's FErrorMsg column. Double-clicking a row opens that
 * configuration read-only in a new tab. The FScanConfigId column written during loading is what
 * links a grid row back to its configuration, both for the check and for the double-click.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Resource;
using Kingdee.BOS.DataEntity.Metadata;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Filter;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.BarCode.Core.DataModel;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.KDThread;
using Kingdee.K3.BD.BarCode.App.Core;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 说    明： 条码扫描配置检查动态表单
    /// </summary>
    [Description("条码扫描配置检查动态表单")]
    public class UN_ScanCheckList : AbstractDynamicFormPlugIn
    {
        #region Override
        /// <summary>
        /// 初始化设置
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);


        }

        /// <summary>
        /// 页面加载
        /// </summary>
        /// <param name="e"></param>
        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            //获取动态表单列表中的条码配置
            GetScanConfigList();
        }
        #endregion

        /// <summary>
        /// 获取动态表单列表中的条码配置
        /// </summary>
        public void GetScanConfigList()
        {
            //获取单据类型 Start
            DynamicObject[] dynamicObjects = BusinessDataServiceHelper.Load(this.Context, "UN_SCAN", null, null);
            // Sorting by FMODULEID puts configurations of the same module next to each other. Rows
            // are written from this sorted list, while the loop count comes from the unsorted
            // array, which has the same length.
            var sqlOrder = dynamicObjects.OrderBy(p => p["FMODULEID"]);
            var newdynamicObjects = sqlOrder.ToList();
            //获取单据类型 End


            //加载动态表单
            if (dynamicObjects != null && dynamicObjects.Count() > 0)
            {
                // Existing rows are cleared first, so each call rebuilds the grid instead of
                // appending to it.
                View.Model.DeleteEntryData("FEntity");

                for (int i = 0; i < dynamicObjects.Count(); i++)
                {
                    var dynamicObj = newdynamicObjects[i];

                    // Row i is inserted at position i and every SetValue below targets the same
                    // index, so the grid order follows the FMODULEID ordering.
                    Model.InsertEntryRow("FEntity", i);

                    Model.SetValue("FModuleID", Convert.ToString(dynamicObj["FMODULEID"]), i);

                    Model.SetValue("FModule", Convert.ToString(dynamicObj["FMODULE"]), i);

                    Model.SetValue("FBillNo", Convert.ToString(dynamicObj["FBILLNO"]), i);

                    Model.SetValue("FName", Convert.ToString(dynamicObj["FNAME"]), i);

                    // The source and target bill columns receive the reference ids stored in the
                    // _Id properties; the source one is read from the FSOURCEEBILL_Id property.
                    Model.SetValue("FSOURCEBILL", Convert.ToString(dynamicObj["FSOURCEEBILL_Id"]), i);

                    Model.SetValue("FTARGETBILL", Convert.ToString(dynamicObj["FTARGETBILL_Id"]), i);

                    Model.SetValue("FIsCheck", Convert.ToBoolean(dynamicObj["FCHECK"]), i);

                    // The configuration primary key is kept in each row; BarItemClick and
                    // EntityRowDoubleClick read it back to tell which configuration a row stands
                    // for.
                    Model.SetValue("FScanConfigId", Convert.ToString(dynamicObj["Id"]), i);

                }
            }
            // The grid is refreshed whether or not any configuration was found.
            View.UpdateView("FEntity");
        }

        /// <summary>
        /// BarItemClick
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);

            // The key is compared in upper case, so "TBCHECK" matches however the toolbar item's
            // case was defined.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                //检查
                case "TBCHECK":

                    var entity = View.BusinessInfo.GetEntity("FEntity");

                    ExtendedDataEntitySet items = new ExtendedDataEntitySet();

                    // The whole form data object is wrapped in an ExtendedDataEntitySet, so entry
                    // rows can be looked up by entity key together with their DataEntity.
                    items.Parse(new DynamicObject[] { this.View.Model.DataObject }, this.View.Model.BusinessInfo);

                    // A row counts as selected only when FChoose converts to the string "True",
                    // ignoring case. For example, a ticked checkbox gives True and is kept, while
                    // an unticked one gives False and is dropped.
                    var selectEntry = items.FindByEntityKey("FEntity").Where(p => StringUtils.EqualsIgnoreCase(p.DataEntity["FChoose"].ToString(), "True")).ToArray();
                    if (selectEntry.Count() < 1)
                    {
                        // With no selected rows the warning is shown, and the loop and the
                        // assignment below then do nothing because selectEntry is empty.
                        View.ShowWarnningMessage(ResManager.LoadKDString("请选择需要检查的数据!", "eec23f2f424046a3", "APP_ISVPAAC2016062210550"),
                            "", MessageBoxOptions.OK, null, MessageBoxType.Advise); ;
                    }

                    // Maps each configuration id to its accumulated error text; an empty text
                    // means no rule in CheckScanConfig was triggered.
                    Dictionary<long, string> dictionary = new Dictionary<long, string>();

                    for (int i = 0; i < selectEntry.Count(); i++)
                    {
                        var oDynamicObject = selectEntry[i].DataEntity;
                        var Id = Convert.ToInt64(oDynamicObject["FScanConfigId"]);
                        //检查
                        string error = CheckScanConfig(Id);

                        // The key is the configuration id, so Add throws if two selected rows
                        // carry the same id.
                        dictionary.Add(Id, error);

                    }

                    //给提示信息赋值
                    if (dictionary != null && dictionary.Count() > 0) 
                    {
                        foreach (var keyPair in dictionary)
                        {

                            // The grid row is found again by matching its FScanConfigId to the
                            // dictionary key, and its index in FEntity is then taken so the
                            // message lands on the right row.
                            var KDynamic = selectEntry.Where(p => Convert.ToInt64(p["FScanConfigId"].ToString()).Equals(keyPair.Key)).FirstOrDefault().DataEntity;
                            var index = (this.View.Model.GetRowIndex(entity, KDynamic));
                            // Empty text is written as well, which overwrites any message left
                            // from an earlier check.
                            View.Model.SetValue("FErrorMsg", keyPair.Value, index);
                     
                        }
                        View.UpdateView("FEntity");
                    }
                    break;
            }
        }


        /// <summary>
        /// 双击行事件
        /// </summary>
        /// <param name="e"></param>
        public override void EntityRowDoubleClick(EntityRowClickEventArgs e)
        {
            base.EntityRowDoubleClick(e);

            int currentRow = e.Row;

            // The id held in the double-clicked row becomes the primary key of the UN_SCAN bill to
            // open.
            var scanConfigId = Convert.ToInt64(View.Model.GetValue("FScanConfigId", currentRow));


            BillShowParameter showParameter = new BillShowParameter();
            showParameter.FormId = "UN_SCAN";
            showParameter.PKey = Convert.ToString(scanConfigId);
            // A new Guid gives the opened form a page id of its own.
            showParameter.PageId = Guid.NewGuid().ToString();

            // 弹出形式
            showParameter.OpenStyle.ShowType = ShowType.MainNewTabPage;

            //弹出查看界面
            showParameter.Status = OperationStatus.VIEW;

            View.ShowForm(showParameter);
        }

        /// <summary>
        /// 检查数据
        /// </summary>
        public string CheckScanConfig(long id)
        {

            // The stored configuration supplies the mapping entries and the source and target form
            // ids. createBillArgs supplies the resolved target fields, which are matched to
            // mapping entries by field key.
            BarCodeScanConfigModel barCodeScanConfigModel = BarCodeBillServiceHelper.GetScanConfig(this.Context, id);

            //生成目标单字段
            var createBillArgs = BarCodeBillServiceHelper.InitCreateBillArgs(this.Context, id);

            //非数量类型并且都没做 “匹配项”将出现的警告语句（盘点单、资产盘点时只允许：单据编号、数量类型字段）
            int num = 0;

            // Set when any mapping entry resolves to the target's bill number field; it is used
            // after the loop for bills generated without a source.
            bool isHavingBill = false;

            string Error = string.Empty;

            // Each mapping entry is checked three ways: a barcode item must exist for its target
            // form and field key, count-type targets count unmatched non-quantity fields, and bill
            // number fields are noted.
            for (int i = 0; i < createBillArgs.ScanConfigEntryObjs.Count; i++)
            {
                //条码映射属性将繁忙以下内容
                List<SelectorItemInfo> SelectorVlaue = new List<SelectorItemInfo>()
                { 
                    new SelectorItemInfo("FBARCODEFIELDKEY"),
                    new SelectorItemInfo("FName")
                };

                //先获取映射的目标单字段
                var fieldKey = Convert.ToString(barCodeScanConfigModel.ScanConfigEntryObjs[i]["FFIELDKEY"]);

                //获取 条码映射属性
                var oQLFilter = OQLFilter.CreateHeadEntityFilter(string.Format("FBILLFORMID='{0}' AND FFIELDKEY='{1}'", Convert.ToString(barCodeScanConfigModel.TargetBillFormId).Replace("'", "''"), fieldKey.Replace("'", "''")));
                // Quotes in the form id and field key are doubled before being placed in the
                // filter text, so a value containing ' stays inside its literal.
                var dynamic = BusinessDataServiceHelper.Load(this.Context, "BD_BarCodeItem", SelectorVlaue, oQLFilter).FirstOrDefault();

                //匹配目标单字段
                var createBillField = createBillArgs.TargetFieldList.Where(p => StringUtils.EqualsIgnoreCase(p.Key, fieldKey)).FirstOrDefault();

                // When no barcode item exists for this field key, the mapping entry's field name
                // is appended to the message.
                if (dynamic == null)
                {
                    Error += string.Format(ResManager.LoadKDString("字段映射中维护的目标字段【{0}】，不存在对应的条码属性", "386e4fc5c3e6436a", "APP_ISVPAAC2016062210550")
                        , Convert.ToString(barCodeScanConfigModel.ScanConfigEntryObjs[i]["FFIELDNAME"]));
                }

                //检查isMatch项 是否都做匹配
                bool isMatch = Convert.ToBoolean(barCodeScanConfigModel.ScanConfigEntryObjs[i]["ISMATCH"]);
                //当是盘点单类型生成时
                if (barCodeScanConfigModel.TargetBillFormId.Equals("STK_StockCountInput") || barCodeScanConfigModel.TargetBillFormId.Equals("FA_CountingReport"))
                {
                    //检测不是数量类型 + 不是单据编号  + 未匹配
                    if (!(createBillField is DecimalField)
                        && !(createBillField is BillNoField)
                        && !isMatch)
                    {
                        // Example: on STK_StockCountInput, a text field with ISMATCH false raises
                        // num to 1, while a decimal quantity field or the bill number field never
                        // counts.
                        num++;
                    }
                }

                if (createBillField is BillNoField) 
                {
                    isHavingBill = true;
                }

            }


            //单据编号、物料编码对应条码属性依次为
            if (!createBillArgs.TargetBillFormId.Equals(createBillArgs.SourceBillFormId))
            {

                List<SelectorItemInfo> ItemInfoMachingSource = new List<SelectorItemInfo>()
                {
                    new SelectorItemInfo("FFIELDKEY"),
                };

                // This runs only when the source and target forms differ. It looks for barcode
                // items on the source form whose barcode field key is FMATERIALID or FBILLCODE; a
                // single hit of either passes, since only an empty result adds the message.
                var condition = OQLFilter.CreateHeadEntityFilter(string.Format("FBILLFORMID='{0}' AND FBARCODEFIELDKEY IN ('FMATERIALID','FBILLCODE')", Convert.ToString(barCodeScanConfigModel.SourceBillFormId).Replace("'", "''")));

                //检查源单映射关系当中是否满足单据编号对应单据编号 物料编码 对应物料编码
                var sourceMachingDynamic = BusinessDataServiceHelper.Load(this.Context, "BD_BarCodeItem", ItemInfoMachingSource, condition).ToArray();

                if (sourceMachingDynamic == null || sourceMachingDynamic.Count() <= 0)
                {
                    Error += ResManager.LoadKDString("源单的单据编号、物料编码未分别对应条码属性“单据编号、物料编码”;", "33dea86dd4ee4b5c", "APP_ISVPAAC2016062210550");
                }
            }

            if ((barCodeScanConfigModel.TargetBillFormId.Equals("STK_StockCountInput") || barCodeScanConfigModel.TargetBillFormId.Equals("FA_CountingReport")))
            {
                if (num > 0)
                {
                    // A single message is added however many fields were counted in num.
                    Error += ResManager.LoadKDString("除单据编号、数量类型字段外，其余字段都需设置为匹配项；", "9f493352dcaf43f3", "APP_ISVPAAC2016062210550");
                }
            }

            //判断是否有源单
            if (createBillArgs.IsHavingSource == false)
            {
                if (isHavingBill)
                {
                    // When IsHavingSource is false, any mapping that resolved to a bill number
                    // field adds this message.
                    Error += ResManager.LoadKDString("无源单生成单据模式,字段映射页签不需设置单据编号字段;", "290cfce20db848ad", "APP_ISVPAAC2016062210550");
                }
            }

            // Messages are joined end to end with no separator beyond the punctuation inside the
            // resource texts; for example, a missing barcode item plus unmatched count fields
            // yields both texts in one string.
            return Error;
        }

    }
}

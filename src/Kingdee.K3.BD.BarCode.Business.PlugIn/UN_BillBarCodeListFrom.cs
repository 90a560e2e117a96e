/*
 * A bill plug-in that opens the barcode list form "UN_BillBarcodeList" from the current bill,
 * through two toolbar buttons. The entry toolbar button works on the current row of the main entry
 * grid, which GetMainEntity chooses. It uses GetBillBarCodeListId to find an existing
 * T_UN_BILLBARCODELIST record for that row, then opens the record for editing or starts a new one.
 * The main toolbar button uses GetBillBarCodeId to check that a record exists for the whole bill.
 * It then opens a single-select lookup list of those records, filtered by bill id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 单据条码清单对应单-表单插件
    /// </summary>
    [Description("单据条码清单对应单-表单插件")]
    public class UN_BillBarCodeListFrom : AbstractBillPlugIn
    {
        /// <summary>
        /// Handles clicks on the entry grid toolbar, where only the EDITBILLBARCODELIST key does
        /// anything.
        /// </summary>
        public override void AfterEntryBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterEntryBarItemClick(e);
            // The key is upper-cased first, so each case label must be written in upper case to
            // match.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "EDITBILLBARCODELIST":
                    //打包标签
                    string PackagingFormId = this.View.BillBusinessInfo.GetForm().Id;
                    // The status is read as text and compared with single letters below; any
                    // status outside the three listed throws and nothing is opened.
                    string DocuStatus = this.Model.DataObject["DocumentStatus"].ToString();
                    if (DocuStatus != "D" && DocuStatus != "A" && DocuStatus != "Z")
                    {
                        throw new Exception(ResManager.LoadKDString("该状态单据不能编辑单据条码清单！", "d0c61ce579f54507", "APP_ISVPAAC2016062210550"));
                    }
                    //单据主键
                    long PackagingpkId = Convert.ToInt64(this.Model.DataObject["Id"]);
                    // The key of the chosen entry entity is needed twice: once to find the current
                    // row index, and once to read that row's primary key.
                    string mainEntity = GetMainEntity(PackagingFormId);
                    //打包条码明细ID
                    long fentryid = this.Model.GetEntryCurrentRowIndex(mainEntity);
                    // This row primary key is the value matched against FBILLENTRYID in
                    // GetBillBarCodeListId, so each entry row has its own barcode list record.
                    string Fentity = this.View.Model.GetEntryPKValue(mainEntity, (int)fentryid).ToString();
                    string layoutId = Guid.NewGuid().ToString();
                    // Returns 0 when no record matches the form id and row key, and that 0 decides
                    // between create and edit below.
                    Int64 BarCodeListId = GetBillBarCodeListId(Fentity, PackagingFormId);
                    BillShowParameter billShowParameter = new BillShowParameter();
                    // The primary key is set even when it is 0; in that case the status below is
                    // ADDNEW.
                    billShowParameter.PKey = BarCodeListId.ToString();
                    //表单Id
                    billShowParameter.FormId = "UN_BillBarcodeList";
                    //布局Id
                    billShowParameter.LayoutId = layoutId;
                    //父页面标识
                    billShowParameter.ParentId = this.View.PageId;

                    // Example: if the lookup returns 1005, the form opens record "1005" in EDIT;
                    // if it returns 0, it opens in ADDNEW.
                    billShowParameter.Status = (BarCodeListId > 0) ? OperationStatus.EDIT : OperationStatus.ADDNEW;

                    //传单据主键值参数，在新增时会自动带出收据单的信息
                    if (BarCodeListId == 0)
                    {
                        //打开方式，0-新增,1-编辑
                        billShowParameter.CustomParams.Add("_src_isedit", "0");
                        //源表单IDv
                        billShowParameter.CustomParams.Add("_src_pkId", PackagingpkId.ToString());
                        //源表单单据体明细行内码
                        billShowParameter.CustomParams.Add("_src_rowId", Fentity.ToString());
                        //源表单标识
                        billShowParameter.CustomParams.Add("_src_formId", PackagingFormId);
                    }
                    else
                    {
                        // On edit only the mode flag is passed, because the record already exists
                        // and carries its own source links.
                        billShowParameter.CustomParams.Add("_src_isedit", "1");
                    }
                    this.View.ShowForm(billShowParameter);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles clicks on the main bill toolbar, where only the SELECTBILLBARCODELIST key does
        /// anything.
        /// </summary>
        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "SELECTBILLBARCODELIST":
                    //打包标签
                    string PackagingFormId = this.View.BillBusinessInfo.GetForm().Id;
                    //单据主键
                    long PackagingpkId = Convert.ToInt64(this.Model.DataObject["Id"]);
                    // An Id of 0 stops the click here with a message, before any query runs.
                    if (PackagingpkId == 0)
                    {
                        throw new Exception(ResManager.LoadKDString("请选择单据！", "6cec7c66124b4b82", "APP_ISVPAAC2016062210550"));
                    }
                    string layoutId = Guid.NewGuid().ToString();
                    // Checks by bill id rather than entry row, so any record linked to this bill
                    // lets the list open.
                    Int64 BarCodeListId = GetBillBarCodeId(PackagingpkId.ToString(), PackagingFormId);
                    if (BarCodeListId == 0)
                    {
                        throw new Exception(ResManager.LoadKDString("不存在对应的条码清单！", "9d05b1754f074fd6", "APP_ISVPAAC2016062210550"));
                    }

                    ListShowParameter listShowParameter = new ListShowParameter();
                    ListRegularFilterParameter listfilter = new ListRegularFilterParameter();
                    //过滤条件
                    listfilter.Filter = " FBILLID='" + Convert.ToInt64(PackagingpkId) + "' ";
                    //标识
                    listShowParameter.FormId = "UN_BillBarcodeList";
                    //父页面标识
                    listShowParameter.ParentPageId = this.View.PageId;
                    //布局Id
                    listShowParameter.PageId = layoutId;
                    //指定宿主打开
                    listShowParameter.OpenStyle.TagetKey = layoutId;
                    //过滤参数
                    listShowParameter.ListFilterParameter = listfilter;
                    // Opens as a lookup showing only approved records, with one row selectable at
                    // a time.
                    listShowParameter.IsLookUp = true;
                    listShowParameter.ListType = (int)BOSEnums.Enu_ListType.BD;
                    listShowParameter.IsShowUsed = false;
                    listShowParameter.IsShowApproved = true;
                    listShowParameter.MultiSelect = false;
                    //打开列表
                    this.View.ShowForm(listShowParameter);
                    break;
                default:
                    break;
            }
        }

        //获取打包条码清单明细ID
        public int GetBillBarCodeListId(string FentityId, string FromType)
        {
            // Defaults to 0, which both callers read as "no record found".
            int TableId = 0;
            // Both values are bound as string parameters; if several rows match, TOP 1 keeps only
            // the first one returned.
            string sql = " SELECT TOP 1 FID FROM [T_UN_BILLBARCODELIST] WHERE [FBILLFORMID]=@FromType AND FBILLENTRYID=@FentityId";
            SqlParam[] pars = new List<SqlParam>() {
                new SqlParam("@FromType", KDDbType.String, FromType),
                new SqlParam("@FentityId", KDDbType.String, FentityId)
            }.ToArray();
            DynamicObjectCollection TableIds = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, System.Data.CommandType.Text, pars);
            if (TableIds.Count > 0)
            {
                TableId = Convert.ToInt32(TableIds[0]["FID"]);
            }
            return TableId;
        }

        //获取打包条码清单ID
        public int GetBillBarCodeId(string FId, string FromType)
        {
            // Same lookup as GetBillBarCodeListId, but it matches the bill header id in FBILLID
            // instead of the entry row id.
            int TableId = 0;
            string sql = " SELECT TOP 1 FID FROM [T_UN_BILLBARCODELIST] WHERE [FBILLFORMID]=@FromType AND [FBILLID]=@FId ";
            SqlParam[] pars = new List<SqlParam>() {
                new SqlParam("@FromType", KDDbType.String, FromType),
                new SqlParam("@FId", KDDbType.String, FId)
            }.ToArray();
            DynamicObjectCollection TableIds = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, System.Data.CommandType.Text, pars);
            if (TableIds.Count > 0)
            {
                TableId = Convert.ToInt32(TableIds[0]["FID"]);
            }
            return TableId;
        }

        /// <summary>
        /// 根据表单标识获取单据主键
        /// </summary>
        /// <param name="ViewName"></param>
        /// <returns></returns>
        public string GetMainEntity(string ViewName)
        {

            // Takes the entry entity flagged IsKeyEntry; if none is flagged, it falls back to the
            // first entry entity in the form's business info.
            var entryEntities = this.View.BusinessInfo.Entrys.Where(p => p is EntryEntity).Cast<EntryEntity>();
            EntryEntity myEntryEntity = entryEntities.FirstOrDefault(p => p.IsKeyEntry == true);
            if (myEntryEntity == null)
            {
                myEntryEntity = entryEntities.FirstOrDefault();
            }
            string myKey = myEntryEntity.Key;
            return myKey;
        }

    }
}

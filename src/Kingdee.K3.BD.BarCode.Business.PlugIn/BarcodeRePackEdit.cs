/*
 * Dynamic-form plug-in for a barcode repacking screen. Each non-empty value entered in FScanCode
 * is kept out of the field and sent to the packing barcode explain service with box type 3. When
 * the FDelteBarcode box is off, the returned barcodes are appended to the FScanDataEntity grid;
 * when it is on, matching grid rows are deleted. On the DOCOMFIRM operation all grid rows are sent
 * as one item set to the repack service. On success the UN_Packaging list opens filtered to the
 * package holding the scanned barcodes, and the grid and the working lists are cleared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Core.DataModel;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.Core.DataModel.WebApi;
using Kingdee.K3.BD.BarCode.Core.Utils;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.SCM.App.Core.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    ///  描述: 条码重装箱业务端表单插件
    /// </summary>
    [Description("条码重装箱业务端表单插件")]
    public class BarcodeRePackEdit : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 重装的条码
        /// </summary>
        List<string> rePackDetile = new List<string>();
        /// <summary>
        /// Barcodes marked for deletion by the current scan. GetBarcodes fills it, Remove reads it,
        /// and it is cleared right after each delete scan and after a successful repack.
        /// </summary>
        List<string> barcodes = new List<string>();
        /// <summary>
        ///重装后的条码
        /// </summary>
        List<string> reBarcode = new List<string>();
        /// <summary>
        /// 是否删除
        /// </summary>
        bool isdelete = false;

        public override void BeforeUpdateValue(BeforeUpdateValueEventArgs e)
        {
            base.BeforeUpdateValue(e);
            // Scanning runs before the value is stored. For a non-empty FScanCode the code is
            // processed, focus returns to the field, and the update is cancelled with an empty
            // value, so the field never holds the code and is ready for the next scan. An empty
            // string falls through to the normal update.
            switch (e.Key.ToUpperInvariant())
            {
                case "FSCANCODE":
                    {
                        var code = e.Value.ToString();
                        if (!code.Equals(""))
                        {
                            Scan(e.Value.ToString());
                            var control = View.GetControl("FScanCode");
                            control.SetFocus();//定焦
                            e.Value = "";
                            e.Cancel = true;
                        }
                        break;
                    }
                default:
                    break;
            }
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            switch (e.Field.Key.ToUpperInvariant())
            {
                case "FDELTEBARCODE":
                    // isdelete mirrors the FDELTEBARCODE check box and decides which path
                    // SetValues takes on later scans.
                    isdelete = Convert.ToBoolean(e.NewValue);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 扫描
        /// </summary>
        private void Scan(string code)
        {
            UNWLogger.Info(this.Context, "BarcodeRePackEdit Scan", "解析开始");
            var vms = this.BuildScanArgs(code);
            JArray array = BarCodeExplainServiceHelper.PackingBarcodeExplain(vms);

            // When the service returns null or an empty array the grid is left unchanged and no
            // message is shown.
            if (array != null && array.Count > 0 )
            {
                UNWLogger.Info(this.Context, "BarcodeRePackEdit Scan", "解析结束");
                this.SetValues(array,isdelete,code);
            }
        }
        /// <summary>
        /// 组织请求参数
        /// </summary>
        /// <param name="barcode">扫描码</param>
        /// <returns></returns>
        BarcodeExplainArgs BuildScanArgs(string barcode)
        {
            // The single scanned code is sent both as Barcode and as a one-element Barcodes list,
            // with box type 3, IsDetail -1 and the current organization as main org.
            var args = new BarcodeExplainArgs();
            List<string> codes = new List<string>();
            codes.Add(barcode);
            args.Barcode = barcode;
            args.Context = this.Context;
            args.BoxType = "3";//重装箱类型
            args.Barcodes = codes;
            args.IsDetail = -1;
            args.MainOrgId = this.Context.CurrentOrganizationInfo.ID;
            return args;
        }
        private void SetValues(JArray array, bool isdelete, string code)
        {
            UNWLogger.Info(this.Context, "BarcodeRePackEdit SetValues", "绑定重装箱明细开始");
            var entity = View.BusinessInfo.GetEntity("FScanDataEntity");
            // index starts at the current row count, so new rows are appended after existing ones.
            // It is incremented per added row so each SetValue targets the row just created.
            var index = Model.GetEntryRowCount(entity.Key);
            var control = View.GetControl("FScanCode");
            List<string> scannedlist = new List<string>();
            var entryCollection = View.Model.DataObject["FScanDataEntity"] as DynamicObjectCollection;

            
            // Scan guarantees the array is non-empty, so array[0] exists. If that first element
            // has type packagebarcode (case-insensitive), its value is kept for messages and the
            // element is removed, leaving only barcode elements.
            JToken jToken = array[0];

            string packagebarcode = string.Empty;
            if(string.Equals(jToken.Value<string>("type"), "packagebarcode", StringComparison.OrdinalIgnoreCase))
            {
                packagebarcode = Convert.ToString(jToken["value"]);

                array.RemoveAt(0);
            }


            // A zero barcodeQty only raises a notification and does not stop the scan.
            // Zero-quantity elements are filtered out below on both the add and the delete path.
            if (array.Any(p => p.Value<decimal>("barcodeQty") == 0))
            {
                View.ShowNotificationMessage(ResManager.LoadKDString("条码数量必需录入大于0的值", "9d2239a42d3f49b1", "APP_ISVPAAC2016062210550", new System.Object[0]));
                control.SetFocus();
            }



            if (!isdelete)
            {
                var sublist = array.Where(p => p.Value<decimal>("barcodeQty") != 0).ToList();
                foreach (var item in sublist)
                {
                    var barcodes = Convert.ToString(item["value"]);
                    // A barcode counts as already scanned when a grid row's FBarcode equals the
                    // returned value exactly.
                    if (entryCollection != null && entryCollection.Count > 0)
                    {
                        //已扫描过的条码
                        scannedlist = entryCollection.Where(p => p["FBarcode"].Equals(barcodes)).Select(p => p["FBarcode"].ToString()).ToList();
                    }
                    if (scannedlist != null && scannedlist.Count > 0)
                    {

                        //提示包装条码已存在重装明细中，不允许重复扫描
                        if (!string.IsNullOrEmpty(packagebarcode))
                        {

                            View.ShowNotificationMessage(string.Format(ResManager.LoadKDString("包装条码【{0}】已存在重装明细中，不允许重复扫描", "85f99b647e3a4b63", "APP_ISVPAAC2016062210550", new System.Object[0]), packagebarcode));
                            control.SetFocus();
                        }
                        else
                        {
                            View.ShowNotificationMessage(string.Format(ResManager.LoadKDString("条码【{0}】已存在重装明细中，不允许重复扫描", "d107b6dbd3f44338", "APP_ISVPAAC2016062210550", new System.Object[0]), string.Join(",",scannedlist)));
                            control.SetFocus();
                        }
                    }
                    else
                    {
                        // The row is created first, and its four fields are then set at the index
                        // of that new row.
                        Model.CreateNewEntryRow("FScanDataEntity");
                        View.Model.SetValue("FBarcode", Convert.ToString(item["value"]), index);
                        View.Model.SetValue("FQty", Convert.ToString(item["barcodeQty"]), index);
                        View.Model.SetValue("FMaterialNumbers", Convert.ToString(item["materialNumber"]), index);
                        View.Model.SetValue("FisPackageBarCode", Convert.ToString(item["isPackageBarCode"]), index);
                        index++;
                    }
                }
            }
            else if (isdelete)
            {
                // GetBarcodes collects the codes and reports the ones not found. DeleteBarcode
                // removes the matching rows. Clearing barcodes afterwards makes the next delete
                // scan start empty.
                GetBarcodes(array);
                DeleteBarcode();
                barcodes.Clear();
            }
            UNWLogger.Info(this.Context, "BarcodeRePackEdit SetValues", "绑定重装箱明细结束");
        }

        /// <summary>
        ///删除某一行条码
        /// </summary>
        void DeleteBarcode()
        {
            var dydatas = View.Model.DataObject["FScanDataEntity"] as DynamicObjectCollection;

            Remove(dydatas);

        }

        void Remove(DynamicObjectCollection data)
        {
            // Rows are walked from last to first, so a deletion does not shift the rows still to
            // be checked. The match on FBARCODE ignores case. Example: for rows [X,Y,Z] and
            // barcodes {y}, index 2 (Z) is kept, index 1 (Y) is deleted and index 0 (X) is kept.
            for (int index = data.Count - 1; index >= 0; index--)
            {
                var item = data[index];
                if (barcodes.Any(x => string.Equals(item.Get<string>("FBARCODE"), x, StringComparison.OrdinalIgnoreCase)))
                {
                    // The deleted code is also dropped from rePackDetile.
                    rePackDetile.Remove(Convert.ToString(item["FBARCODE"]));
                    this.Model.DeleteEntryRow("FScanDataEntity", index);
                }
            }
        }

        /// <summary>
        /// 获取条码
        /// </summary>
        void GetBarcodes(JArray array)
        {
            var contorol = View.GetControl("FScanCode");
            var dydatas = View.Model.DataObject["FScanDataEntity"] as DynamicObjectCollection;

            if (dydatas != null && dydatas.Count > 0)
            {
                // Every non-zero-quantity barcode is added to barcodes even when no grid row
                // matches it. A barcode without a matching row only produces a notification, one
                // per such barcode.
                var sublist = array.Where(p => p.Value<decimal>("barcodeQty") != 0).ToList();
                foreach (JObject jobject in sublist)
                {
                    //条码
                    var barcode = Convert.ToString(jobject["value"]);
                    barcodes.Add(barcode);

                    var entryrows = dydatas.Where(x => Convert.ToString(x["FBARCODE"]).Equals(barcode)).ToList();

                    if (entryrows.Count == 0 && isdelete)
                    {
                        View.ShowNotificationMessage(ResManager.LoadKDString("删除失败，当前界面不存在匹配的条码", "b41c9f2785ac405e", "APP_ISVPAAC2016062210550", new System.Object[0]));
                        contorol.SetFocus();
                    }
                }
            }
            else if (dydatas.Count == 0 && isdelete)
            {
                View.ShowNotificationMessage(ResManager.LoadKDString("删除失败，当前界面不存在匹配的条码", "b41c9f2785ac405e", "APP_ISVPAAC2016062210550", new System.Object[0]));
                contorol.SetFocus();
            }
        }
        /// <summary>
        /// Adds each grid row's FBARCODE to rePackDetile once, skipping codes already in it. It
        /// must run while the grid still holds the rows.
        /// </summary>
        private void GetEntry()
        {
            {
                var dydatas = View.Model.DataObject["FScanDataEntity"] as DynamicObjectCollection;

                foreach (DynamicObject item in (IEnumerable<DynamicObject>)dydatas)
                {
                    var code = Convert.ToString(item["FBARCODE"]);
                    if (!rePackDetile.Contains(code))
                    {
                        rePackDetile.Add(Convert.ToString(item["FBARCODE"]));
                    }

                }
            }



        }
        /// <summary>
        /// 重装箱操作
        /// </summary>
        /// <param name="dynamics"></param>
        void RepackOfCus(DynamicObjectCollection dynamics)
        {

            // Builds the import payload as one group with _tempId 1. Its _items holds one object
            // per grid row with the package flag, material number, quantity and barcode, all as
            // strings.
            JArray jArry = new JArray();
            JObject jsonObj = new JObject();
            jArry.Add(jsonObj);
            JArray items = new JArray();
            jsonObj["_tempId"] = "1";
            jsonObj["_items"] = items;

            foreach (DynamicObject item in dynamics)
            {
                JObject itemjsonObj = new JObject();
                items.Add(itemjsonObj);
                itemjsonObj["_ispackagebarcode"] = item["FisPackageBarCode"].ToString();
                itemjsonObj["_materialNum"] = item["FMaterialNumbers"].ToString();
                itemjsonObj["_qty"] = Convert.ToString(item["FQty"]);
                itemjsonObj["_value"] = item["FBarcode"].ToString();

            }

            // The request asks for creation (_IsCreate 1) without printing, with an empty bill
            // type.
            BarcodeImportArgs barcodeImportArgs = new BarcodeImportArgs
            {
                _Billtype = "",
                _IsCreate = "1",
                _IsPrint = false,
                _Info = jArry
            };
            if (barcodeImportArgs != null)
            {
                try
                {
                    ServiceOutArgs serviceOutArgs = BarCodePackingServiceHelper.InvokeRePackAndPrintOfPda(Context, barcodeImportArgs);
                    // A non-success result is turned into an exception carrying the service
                    // message, which the catch shows to the user. In that case the grid and the
                    // lists are kept as they are.
                    if (serviceOutArgs._code == OutCodeItem.Sucess)//重装成功，标签返回的状态1是成功、2是失败
                    {
                        // ShowPackList has to run before DeleteEntryData, because it reads the
                        // grid rows through GetEntry to find the package code.
                        this.ShowPackList();
                        Model.DeleteEntryData("FScanDataEntity");
                        rePackDetile.Clear();
                        barcodes.Clear();
                    }
                    else
                    {
                        throw new Exception(serviceOutArgs._msg);
                    }
                }
                catch (Exception ex)
                {
                    View.ShowMessage(ex.Message);

                }
            }

        }

        /// <summary>
        /// 显示重装箱列表
        /// </summary>
        void ShowPackList()
        {

            this.GetEntry();
            // The filter uses the first package code found, or an empty string when none is found.
            // Single quotes are doubled before the code is placed in the filter text.
            var packCode = this.GetPackCode(this.Context, this.rePackDetile);
            ListShowParameter listShowParameter = new ListShowParameter();
            ListRegularFilterParameter isVisParameter = new ListRegularFilterParameter
            {
                Filter = $"FPACKAGING ='{packCode.Replace("'", "''")}'"
            };
            listShowParameter.ListFilterParameter = isVisParameter;
            listShowParameter.IsLookUp = false;
            listShowParameter.ListType = Convert.ToInt32(Kingdee.BOS.Core.Enums.BOSEnums.Enu_ListType.PageDefaultStyle);
            listShowParameter.IsShowUsed = false;
            listShowParameter.IsShowApproved = false;//终审的就可显示
            listShowParameter.ParentPageId = this.View.PageId;
            listShowParameter.MultiSelect = true;
            listShowParameter.FormId = "UN_Packaging";
            this.View.ShowForm(listShowParameter);
        }


        private string GetPackCode(Context context,List<string> borcodes)
        {
            string result = string.Empty;
            if (borcodes != null && borcodes.Count > 0)
            {
                // The barcodes are passed as one table-valued parameter and split by fn_StrSplit,
                // with a cardinality string built from their count. They are joined to packaging
                // entries by entry barcode. Only the first distinct FPACKAGING row is used, so
                // barcodes spread over several packages yield a single package code.
                string sql = $@"SELECT DISTINCT  FPACKAGING  FROM (SELECT {SCMCommonUtil.GetCardinalityString(context, "SS", borcodes.Count())} FID FROM TABLE(fn_StrSplit(@FCode,',',3))SS) T0
                         INNER JOIN T_UN_PACKAGINGENTRY T1 ON T1.FENTRYBARCODE=T0.FID
                         INNER JOIN T_UN_PACKAGING T2 ON T2.FID=T1.FID";
                SqlParam param = new SqlParam("@FCode", KDDbType.udt_nvarchartable, borcodes.ToArray());
                var packCode = DBUtils.ExecuteDynamicObject(context, sql, null, null, commandType: CommandType.Text, param).FirstOrDefault();
                if(packCode!=null)
                {
                    result = Convert.ToString(packCode["FPACKAGING"]);
                }
            }
            return result;

        }
        /// <summary>
        /// 操作执行后触发
        /// </summary>
        /// <param name="e"></param>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            switch (e.Operation.Operation.ToUpper())
            {
                // This runs after the DOCOMFIRM operation. A non-empty grid is repacked; an empty
                // one raises an exception asking the user to scan barcodes first.
                case "DOCOMFIRM":
                    {
                        var entryCollection = View.Model.DataObject["FScanDataEntity"] as DynamicObjectCollection;

                        if (entryCollection != null && entryCollection.Count > 0)
                        {

                            RepackOfCus(entryCollection);

                        }
                        else
                        {
                            throw new System.Exception(ResManager.LoadKDString("请先扫描条码！", "88580af5b1074729", "APP_ISVPAAC2016062210550", new System.Object[0]));
                        }
                        break;
                    }
                default:
                    break;
            }
        }

    }
}

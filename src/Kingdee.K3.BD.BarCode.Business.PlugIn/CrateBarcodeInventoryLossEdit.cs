/*
 * A bill plug-in that embeds a filter-condition form for barcode master file data, then uses that
 * filter to build rows in T_UN_INVERTYLOSS for the stocktaking bill given by the "ID" open
 * parameter. AfterBindData makes sure the bill has a schema id, looks up the saved condition for
 * it and shows or reloads the embedded filter view. AfterSave first saves that embedded view and
 * then, once the user confirms, runs CreateData. CreateData resolves the filter string, fills a
 * temporary table from the barcode master file and the stocktaking entries, and copies the result
 * into T_UN_INVERTYLOSS. PageId_PO is the shared link that lets both events find the same embedded
 * view.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.NewCode.Core.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 创建条码盘点盘亏表-处理条码主档过滤条件
    /// </summary>
    [HotUpdate]
    [Description("创建条码盘点盘亏表-处理条码主档过滤条件")]
    public class CrateBarcodeInventoryLossEdit : AbstractBillPlugIn
    {
        #region 页签
        /// <summary>
        /// Generated once per plug-in instance; GetView(PageId_PO) in RelaxConditionControl and
        /// AfterSave finds the embedded filter view only through this value.
        /// </summary>
        private string PageId_PO = Guid.NewGuid().ToString();
        /// <summary>
        /// Container key that hosts the embedded filter form; it is used both as the parent page id
        /// and as the open-style target key.
        /// </summary>
        private static readonly string ParentId_P0 = "FFilterSchema";
        #endregion

        #region 字段
        /// <summary>
        /// 方案ID
        /// </summary>
        private string SchemaId
        {
            // Null, empty or whitespace values all come back as string.Empty, so callers can
            // simply compare with "".
            get
            {
                object obj = this.Model.GetValue("FSchemaId");
                if (!obj.IsNullOrEmptyOrWhiteSpace())
                {
                    return obj.ToString();
                }
                return string.Empty;
            }
            set
            {
                this.Model.SetValue("FSchemaId", value);
            }
        }
        #endregion

        #region 重写方法
        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
        }

        /// <summary>
        /// 放松重算控制
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            // A new bill has no schema id yet, so a fresh GUID is stored before any lookup; the
            // embedded filter receives the same id, which ties its condition row to this bill.
            if (this.SchemaId == "")
            {
                SchemaId = Guid.NewGuid().ToString();
            }

            string conditionId = GetConditionId(SchemaId);

            //放松重算控制
            this.RelaxConditionControl(conditionId);
            base.AfterBindData(e);
        }
        
        private string GetConditionId(string schemaId)
        {
            string querySql = "SELECT FID FROM T_UN_PICKCONDITION WHERE FSCHEMAID = @schemaId";
            // Returns the FID of the T_UN_PICKCONDITION row for the schema; RelaxConditionControl
            // treats a blank result as "no condition saved yet".
            var dy = DBServiceHelper.ExecuteScalar<string>(this.Context, querySql, "", new SqlParam("@schemaId", KDDbType.String, schemaId));
            return dy;
        }
        /// <summary>
        ///  放松重算控制
        /// </summary>
        private void RelaxConditionControl(string conditionId = null)
        {
            var view = this.View.GetView(PageId_PO);

            // The first call creates the embedded view; later calls reuse it and only reload its
            // data.
            if (view == null)
            {
                BillShowParameter showParameter = new BillShowParameter();
                showParameter.Caption = new LocaleValue(ResManager.LoadKDString("过滤条件", "26245ca0592b4e7e", "APP_ISVPAAC2016062210550"), Context.DefaultLocale.LCID);
                showParameter.FormId = "BusinessFilter";
                showParameter.ParentPageId = ParentId_P0;
                showParameter.PageId = PageId_PO;
                // Without a saved condition the filter opens as a new record; otherwise it opens
                // in edit mode on that FID, passed as PKey below.
                showParameter.Status = conditionId.IsNullOrEmptyOrWhiteSpace() ? OperationStatus.ADDNEW : OperationStatus.EDIT;
                showParameter.OpenStyle.ShowType = ShowType.InContainer;
                showParameter.OpenStyle.TagetKey = ParentId_P0;
                showParameter.PKey = conditionId;
                // These parameters tell the filter form to offer fields of the barcode master file
                // and which schema to attach the condition to.
                showParameter.CustomComplexParams.Add("FormId", "BD_BarCodeMainFile");
                showParameter.CustomComplexParams.Add("SchemaId", this.SchemaId);

                this.View.ShowForm(showParameter);
            }
            else
            {
                // The parameters are refreshed on the existing view so a newly assigned schema id
                // reaches it before the reload.
                view.OpenParameter.SetCustomParameter("FormId", "BD_BarCodeMainFile");
                view.OpenParameter.SetCustomParameter("SchemaId", this.SchemaId);
                // Loads the saved condition when one exists, otherwise resets the embedded model
                // to a blank new record.
                if (!conditionId.IsNullOrEmptyOrWhiteSpace())
                {
                    (view as IBillView).Model.Load(conditionId);
                }
                else
                {
                    (view as IBillView).Model.CreateNewData();
                }
                // UpdateView refreshes the child view, and SendDynamicFormAction pushes its
                // changes out through the parent view.
                view.UpdateView();
                this.View.SendDynamicFormAction(view);
            }
        }

        /// <summary>
        /// Despite the name, this returns a filter string rather than an id: it is the resolved
        /// data-rule filter of the schema's condition row, or "" when there is no row, no FID or no
        /// rule.
        /// </summary>
        private string GetScanConfigfilterId(Context context, string SchemaId)
        {
            var rst = string.Empty;
            var filter = "";
            var sql = string.Format(@"SELECT * from T_UN_PICKCONDITION WHERE FSCHEMAID=@Id");
            var parmaeter = new SqlParam("@Id",KDDbType.String,SchemaId);
            var T = Kingdee.K3.BD.NewCode.Core.Utils.KSql.ExecuteDynamicObject(context, sql, new SqlParam[] { parmaeter }).FirstOrDefault();
            if (T != null)
            {
               rst =Convert.ToString(T["FID"]);
                var DataRule = rst.IsNullOrEmptyOrWhiteSpace()? null: GetFilterDataRule(context, rst);
                 filter = DataRule == null ? "" : DataRule.FilterString;
            }
            return filter;
        }

        /// <summary>
        /// Describes the condition as a data rule stored in T_UN_PICKCONDITION with primary key FID
        /// and lets the permission service resolve it, including its FilterString.
        /// </summary>
        private DataRule GetFilterDataRule(Context context, string pKValue)
        {
            DataRule result;
            DataRule dataRule = new DataRule
            {
                Id = ((pKValue != null) ? pKValue.ToString() : ""),
                DataRuleFormId = "BusinessFilter",
                DataRuleTable = "T_UN_PICKCONDITION",
                PrimaryKey = "FID"
            };
            result = PermissionServiceHelper.GetDataRule(context, dataRule);
            return result;
        }

        public override void AfterSave(AfterSaveEventArgs e)
        {
            //保存 更新视图数据
            var view = this.View.GetView(PageId_PO);
            if (view != null)
            {
                // The embedded condition is saved before the confirmation, so
                // GetScanConfigfilterId in the callback reads the condition as it is now.
                view.InvokeFormOperation(FormOperationEnum.Save);
            }
            base.AfterSave(e);
            //提示用户
            this.View.ShowMessage(ResManager.LoadKDString("为确保账存条码数据准确，建议正确设置过滤条件。请确认是否创建条码盘点盈亏表？", "6a67225bcaf54f5e", "APP_ISVPAAC2016062210550"), MessageBoxOptions.OKCancel, (result) =>
             {
                 if (result == MessageBoxResult.OK)
                 {
                     string schemaId = Convert.ToString(this.Model.GetValue("FSchemaId"));
                     string filter = GetScanConfigfilterId(this.Context, schemaId);
                     // pid is the stocktaking bill id; it selects the source entries and tags the
                     // generated loss rows via FMATHID.
                     var pid = this.View.OpenParameter.GetCustomParameter("ID").ToString();
                     CreateData(this.Context, filter, pid);
                 }
             });
        }
        #endregion


        #region 方法
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
        }

        //创建和账存测试的物料
        private void CreateData(Context context, string filter, string pid)
        {
            //生成物料数据的查询语句
            var builder = GetParemeter(filter);
            // The query object is turned into plain SQL so it can be embedded as a subquery in the
            // INSERT below.
            var query = QueryServiceHelper.GetQueryObject(context, builder);
            var querysql = QueryUtilExtend.ToSqlQueryString(query);

            //创建中间表，只会创建一次
            var tempname = DBServiceHelper.CreateTemporaryTableName(context, 1).FirstOrDefault();
            // The table is created only if KSQL_USERTABLES does not already list it. FISBOOK and
            // FISGAIN default to 0, so rows taken from the master file start as neither booked nor
            // gained.
            var createtablesql = string.Format(@"IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}' ) 
                           CREATE TABLE {0}(
                                FBARCODE NVARCHAR(2000) NOT NULL,
                                FID INT NOT NULL DEFAULT(0),	                           
	                            FMATERIALID INT NOT NULL,
	                            FISBOOK INT NOT NULL DEFAULT(0),
	                            FISGAIN INT NOT NULL DEFAULT(0)); ", tempname);
            DBUtils.Execute(context, createtablesql);

            //临时表插入次物料信息
            string insertsql = string.Format(@"INSERT  INTO {0}(FBARCODE,FMATERIALID) SELECT FBARCODE,FMATERIALID FROM({1}) x", tempname, querysql);
            // The number of master-file barcodes inserted decides the branch: zero asks the user
            // whether to continue, otherwise the stocktaking entries are merged in.
            int count = DBUtils.Execute(context, insertsql);
            if (count == 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("不存在符合条件的条码主档数据，请确认是否继续创建？", "a5b34a91a4f8438a", "APP_ISVPAAC2016062210550"), MessageBoxOptions.OKCancel, (result) =>
                {
                    if (result == MessageBoxResult.OK)
                    {
                        //盘点执行中是否存在条码数据
                        var T = GetBaseInfo(1);
                        // GetBaseInfo(1) returns a row only when the stocktaking bill has CE
                        // entries, so a null result means there is no barcode data from either
                        // source.
                        if (T == null)
                        {
                            throw new Exception(ResManager.LoadKDString("创建失败，无符合条件的条码主档数据且盘点执行未存在条码数据", "96b578680d5a4f0a", "APP_ISVPAAC2016062210550"));
                        }
                        else
                        {
                            // With no master-file rows, the temp table is filled only from
                            // stocktaking entries, each marked FISBOOK=1 and FISGAIN=1.
                            CreateTempDataOfNoMath(tempname, pid);
                            CreateInventoryProfitAndLoss(pid, tempname);
                        }
                    }
                });

            }
            else
            {
                CreateTempDataOfMath(tempname, pid);
                CreateInventoryProfitAndLoss(pid, tempname);
            }
        }

        /// <summary>
        /// Builds a distinct query over the barcode master file with Limit 0 and StartRow 1. When
        /// no filter is configured, it falls back to excluding package barcodes.
        /// </summary>
        private QueryBuilderParemeter GetParemeter(string filter)
        {
            var builder = new QueryBuilderParemeter();
            builder.FormId = "BD_BarCodeMainFile";
            builder.StartRow = 1;
            builder.Limit = 0;
            builder.IsDistincted = true;
            builder.CreateItems("FBARCODE, FMATERIALID, FMATERIALID.FNAME AS FNAME,FMATERIALID.FSpecification AS FSPECIFICATION");
            builder.FilterClauseWihtKey = filter.IsNullOrEmptyOrWhiteSpace() ? "FBARCODETYPE !='PackageBarCode'" : filter;
            return builder;
        }

        /// <summary>
        /// 获取盘点执行或后者单据信息
        /// </summary>
        /// <param name="type">1-盘点执行 2-盘点结果</param>
        /// <returns></returns>
        private DynamicObject GetBaseInfo(int type)
        {
            // Stays null when the "ID" parameter is missing or blank, or when type is neither 1
            // nor 2.
            DynamicObject dy = null;
            var pid = this.View.OpenParameter.GetCustomParameter("ID");
            string sql = string.Empty;
            if (pid != null && !StringUtils.IsEmpty(pid.ToString()))
            {
                SqlParam pidParam = new SqlParam("@pid", KDDbType.String, pid.ToString());
                if (type == 1)
                {
                    // The inner join with the CE table means type 1 yields a row only if the bill
                    // has at least one CE entry.
                    sql = @"select FBILLNO,FSTOCKCOUNTNO from T_UN_BARCODESTOCKTAKING    t1
                                              INNER JOIN T_UN_BARCODESTOCKTAKING_CE t2 ON t1.fid=t2.fid AND T1.FID=@pid";
                    dy = KSql.ExecuteDynamicObject(this.Context, sql, new SqlParam[] { pidParam }).FirstOrDefault();
                }
                else if (type == 2)
                {
                    sql = @"select FBILLNO,FSTOCKCOUNTNO from T_UN_BARCODESTOCKTAKING   WHERE FID=@pid";
                    dy = KSql.ExecuteDynamicObject(this.Context, sql, new SqlParam[] { pidParam }).FirstOrDefault();
                }
            }
            return dy;
        }

        private void CreateTempDataOfNoMath(string tempname, string pid)
        {
            // Takes each distinct barcode from ME entries matched to CE entries through
            // FMATCHENTRYID, with FID fixed at 0.
            string sql = string.Format(@" INSERT  INTO {0}(FBARCODE,FID,FMATERIALID,FISBOOK,FISGAIN)
							 SELECT DISTINCT t2.FBARCODE,0,FMATERIALID,1,1 FROM T_UN_BARCODESTOCKTAKING_ME T1
							 INNER JOIN T_UN_BARCODESTOCKTAKING_CE t2 ON t1.FID=t2.FID 
                                             AND t1.FENTRYID=t2.FMATCHENTRYID     AND t1.FID=@pid", tempname, pid);
            SqlParam Pid = new SqlParam("@pid", KDDbType.String, pid);
            DBUtils.Execute(this.Context, sql, Pid);
        }

        private void CreateTempDataOfMath(string tempname, string pid)
        {
            // Barcodes already in the temp table from the master file keep FISGAIN=0 and get
            // FISBOOK=1; stocktaking barcodes missing from the table are inserted with both flags
            // set to 1. Example: master A,B and stocktaking A,C give A(1,0), B(0,0), C(1,1).
            string sql = string.Format(@"MERGE INTO {0} AS M 
                                         USING (SELECT DISTINCT FBARCODE,FMATERIALID FROM T_UN_BARCODESTOCKTAKING_ME    t1
                                         INNER JOIN T_UN_BARCODESTOCKTAKING_CE t2 ON t1.fid=t2.fid  AND t1.fentryid=t2.FMATCHENTRYID  AND T1.FID=@pid) AS P  
                                         ON M.FBARCODE=P.FBARCODE
                                         WHEN MATCHED THEN UPDATE SET M.FISBOOK=1
                                         WHEN NOT MATCHED THEN
                                         INSERT (FBARCODE,FMATERIALID,FISBOOK,FISGAIN)VALUES(p.FBARCODE,p.FMATERIALID,1,1);", tempname);

            SqlParam Pid = new SqlParam("@pid", KDDbType.String, pid);
            DBUtils.Execute(this.Context, sql, Pid);
        }

        /// <summary>
        /// 创建条码盘点盈亏表
        /// </summary>
        private void CreateInventoryProfitAndLoss(string pid,string tempname)
        {
            IDBService dBService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();

            // The row count sets how many sequence values to reserve from T_UN_INVERTYLOSS.
            string gimit = string.Format(@"SELECT COUNT(1) count FROM  {0}", tempname);
            var countdt =DBUtils.ExecuteDynamicObject(this.Context, gimit);
            int count = 0;
            if (countdt != null && countdt.Count > 0)
            {
                count = Convert.ToInt32(countdt[0]["count"]);
            }
            // The first reserved id is used as a base: each new row gets base + row number - 1, so
            // with base 1000 and 3 rows the FIDs are 1000, 1001 and 1002.
            long id_dp = dBService.GetSequenceInt64(this.Context, "T_UN_INVERTYLOSS", count).FirstOrDefault();
            // The header supplies the bill number and stock count number written on every new row.
            var T = GetBaseInfo(2);
            string sql = string.Format(@"INSERT INTO T_UN_INVERTYLOSS(FID,FBARCODE, FMATERIALID,FISBOOK,FISGAIN,FBILLNO, FSTOCKCOUNTNO,FMATHID,FFORMID)
                                            SELECT {0}+FROWID - 1, FBARCODE,FMATERIALID,FISBOOK,FISGAIN,@billNo, @stockCountNo,@mathId,'UN_TMPDPKB'
                                            FROM(SELECT ROW_NUMBER() OVER(ORDER BY FID) AS FROWID, FBARCODE,FMATERIALID ,FISBOOK,FISGAIN FROM {1}) y",
                 id_dp, tempname);
            List<SqlParam> insertParams = new List<SqlParam>
            {
                new SqlParam("@billNo", KDDbType.String, Convert.ToString(T["FBILLNO"])),
                new SqlParam("@stockCountNo", KDDbType.String, Convert.ToString(T["FSTOCKCOUNTNO"])),
                new SqlParam("@mathId", KDDbType.String, pid)
            };
            // Rows already created for this stocktaking bill are deleted first, so running the
            // step again replaces them instead of adding duplicates.
            string delsql= string.Format(@"DELETE FROM T_UN_INVERTYLOSS WHERE FMATHID=@pid", pid);
            SqlParam Pid = new SqlParam("@pid", KDDbType.String, pid);
            DBUtils.Execute(this.Context, delsql, Pid);
            int c = DBUtils.Execute(this.Context, sql, insertParams);
            // The success message and the temp table drop both happen only when at least one row
            // was inserted.
            if (c > 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("创建成功！", "3af26dc9c173484a", "APP_ISVPAAC2016062210550"));
                string dropsql = string.Format(@" DROP TABLE {0}", tempname);
                KSql.Execute(this.Context, dropsql);
            }
        }
        #endregion
    }
}

/*
 * Lets a user of the barcode stocktaking loss list write results back into the barcode master
 * table (T_BD_barcodemain), driven by the user's latest saved update-master settings.
 * BeforeDoOperation picks one of three actions: open the settings form, update only the selected
 * loss rows, or update every loss row in scope. Both update paths load the settings row, have
 * UpdateFilterSQL build one batch of MERGE statements from the option flags, and then bind array
 * parameters for the placeholders that batch contains. GetEntryIDOfDistinct and GetEntryID split
 * the stocktaking entries into barcodes counted more than once and barcodes counted once. Both the
 * SQL builder and the callers query these lists, and they must agree on which placeholders are
 * present.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core.Interface;
using Kingdee.K3.BD.BarCode.Core.Util;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Extension.ExportExcelPubExtension;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.SCM.App.Core.Util;
using Kingdee.K3.SCM.App.Stock.Report;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码盘点盘亏表列表
    /// </summary>
    [Description("条码盘点盘亏表列表插件")]
    [HotUpdate]
    public class InventoryLossList : AbstractListPlugIn
    {
        /// <summary>
        /// 处理更新主档相关操作
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            List<string> ids;
            // The operation code is upper-cased before matching, so case does not matter; any code
            // not listed falls through and nothing extra is done.
            string Oprtaion = e.Operation.FormOperation.Operation.ToUpper();
            switch (Oprtaion)
            {
                // Only opens the settings form; no database write happens here.
                case "UPDATEMAINSET":
                    ShowUpdateMain(); break;
                case "UPDATEFILTER":
                    // An update of selected rows with no selection shows an error and returns
                    // before any settings or SQL work.
                    if (e.Ids == null || e.Ids.Length == 0)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要执行的数据！", "930241d097144fa0", "APP_ISVPAAC2016062210550"));
                        return;
                    }
                    // The selected IDs are turned into strings because they are bound as an array
                    // to @FCode and split by fn_StrSplit inside the SQL.
                    ids = new List<string>();
                    foreach(object id in e.Ids)
                    {
                        ids.Add(id.ToString());
                    }
                    UpdateFilterMain(ids); break;
                // The update-all path needs no selection; its scope comes from the ID open
                // parameter alone.
                case "UPDATEALL":
                    UpdateAllMain();break;

            }
        }

        /// <summary>
        /// 展示更新主档属性设置
        /// </summary>
        private void ShowUpdateMain()
        {
            // The settings form opens modally and single-select, with this list as its parent
            // page.
            BillShowParameter showParameter = new BillShowParameter();
            showParameter.ParentPageId = base.View.PageId;
            showParameter.MultiSelect = false;
            showParameter.FormId = "UN_GXZDSZ"; //更新主档表单标识
            showParameter.OpenStyle.ShowType = Kingdee.BOS.Core.DynamicForm.ShowType.Modal;
            showParameter.Width = 800;
            showParameter.Height = 600;
            this.View.ShowForm(showParameter);
        }

        /// <summary>
        /// 获取更新主档属性设置
        /// </summary>
        /// <param name="id">用户ID</param>
        /// <returns></returns>
        private DynamicObjectCollection GetUpdateMainSet(string id)
        {
            // Filters on the context's current user ID and orders by FID descending, so TOP 1
            // gives that user's most recently saved settings row.
            string sql = string.Format("SELECT  TOP 1 * FROM T_UN_UPDATEMAINSET WHERE FUSERID='{0}' order by FID desc",
                Convert.ToString(this.Context.UserId));
            // Returns an empty collection when the user has no settings; callers take
            // FirstOrDefault and treat null as missing settings.
            return KSql.ExecuteDynamicObject(this.Context, sql);
        }

        /// <summary>
        /// 更新主档按条码更新
        /// </summary>
        /// <param name="ids">条码ID数组</param>
        private void UpdateFilterMain(List<string> ids)
        {
            // Without a settings row the operation is aborted with an exception, so no SQL is
            // built or run.
            DynamicObject setDyn = GetUpdateMainSet(Convert.ToString(this.Context.UserId)).FirstOrDefault();
            if(setDyn == null)
            {
                throw new Exception(ResManager.LoadKDString("当前用户没有设置对应的更新主档设置!请先在【更新主档设置】完成设置", "f1c7a55a863542d2", "APP_ISVPAAC2016062210550"));
            }
            // Type 1 restricts every statement to the selected loss rows through the @FCode
            // subquery.
            StringBuilder sqlStr = UpdateFilterSQL(setDyn, 1, ids);
            // An empty builder means no option flag equals "1"; nothing is executed and no message
            // is shown.
            if (sqlStr.Length > 0)
            {
                List<SqlParam> dbParams = new List<SqlParam>();
                // These lists are queried again here, separately from UpdateFilterSQL. The
                // branches below must add exactly the placeholders that the SQL builder embedded
                // under the same conditions: @FEtryIdOfD only when duplicate entries exist and
                // FTYPEOFREPEATCODE is "2", and @FEtryIdsOfN only when single-entry barcodes
                // exist.
                List<int> entryIds = GetEntryIDOfDistinct();
                List<int> entryIds2 = GetEntryID();//仅有一行
                // Both entry lists apply, so both entry placeholders are bound alongside @FCode.
                if (entryIds != null && entryIds.Count > 0 && Convert.ToString(setDyn["FTYPEOFREPEATCODE"]).Equals("2") && entryIds2 != null && entryIds2.Count > 0)
                {
                               dbParams.Add(new SqlParam("@FCode", KDDbType.Object, ids.ToArray()));
                    dbParams.Add(new SqlParam("@FEtryIdOfD", KDDbType.Object, entryIds.ToArray())); 
                    dbParams.Add(new SqlParam("@FEtryIdsOfN", KDDbType.Object, entryIds2.ToArray())); 
                    }else if( entryIds != null && entryIds.Count > 0 && Convert.ToString(setDyn["FTYPEOFREPEATCODE"]).Equals("2")   )
                {
                    dbParams.Add(new SqlParam("@FCode", KDDbType.Object, ids.ToArray()));
                    dbParams.Add(new SqlParam("@FEtryIdOfD", KDDbType.Object, entryIds.ToArray()));
                }
                else if(entryIds2 != null && entryIds2.Count > 0)
                {
                    // Only single-entry barcodes exist, or duplicates exist but mode "2" is off,
                    // so only the single-entry list is bound.
                    dbParams.Add(new SqlParam("@FCode", KDDbType.Object, ids.ToArray()));
                    dbParams.Add(new SqlParam("@FEtryIdsOfN", KDDbType.Object, entryIds2.ToArray()));
                }
                else
                {
                    // No entry lists apply; @FCode is the only placeholder in the batch.
                    dbParams.Add(new SqlParam("@FCode", KDDbType.Object, ids.ToArray()));
                }
              
                // All appended MERGE statements run as one batch; the success message appears only
                // when a positive count comes back, otherwise the user sees nothing.
                var successCount = DBUtils.Execute(this.Context, sqlStr.ToString(), dbParams);
                if (successCount > 0)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("所选条码更新主档成功！", "cc8662a0035b4266", "APP_ISVPAAC2016062210550"));
                }

            }
        }

        /// <summary>
        /// 生成条码按条件更新的sql
        /// </summary>
        /// <param name="data">更新属性</param>
        /// <param name="type">更新范围类型 1更新filter 2 更新全部</param>
        /// <param name="ids">条码id的集合 type=1时</param>
        /// <returns></returns>
        private StringBuilder UpdateFilterSQL(DynamicObject data, int type, List<string> ids)
        {
            // The ID open parameter is compared against FMATHID in T_UN_INVERTYLOSS and against
            // FID in T_UN_BARCODESTOCKTAKING_CE, tying the loss rows to one stocktaking document.
            int ID = Convert.ToInt32( base.View.OpenParameter.GetCustomParameter("ID"));

            StringBuilder sqlStr = new StringBuilder();

            // These subquery fragments stay empty unless their condition holds, and each is
            // embedded only in statements appended under that same condition.
            string idsStr = string.Empty;
            string distinctIdsStr = string.Empty;
            string nonDistinctIdsStr= string.Empty;
            List<int> entryIds = GetEntryIDOfDistinct();
            List<int> entryIds2 = GetEntryID();
            // For type 1 this subquery turns the @FCode array into loss-row FIDs; the cardinality
            // hint is sized from the number of selected IDs.
            if (type == 1)
            {
                idsStr = string.Format(@"SELECT t1. FID FROM(SELECT {0} FID FROM TABLE(fn_StrSplit(@FCode,',',3))SS) t0
											INNER JOIN T_UN_INVERTYLOSS t1
											ON T1.FID=t0.FID", SCMCommonUtil.GetCardinalityString(this.Context, "SS", ids.Count()));
            }
            // The first-row entries of duplicated barcodes are used only in repeat-code mode "2".
            if (Convert.ToString(data["FTYPEOFREPEATCODE"]).Equals("2")&&entryIds!=null&&entryIds.Count>0)
            {
                distinctIdsStr = string.Format(@"SELECT t1. FEntryID FROM(SELECT {0} FID FROM TABLE(fn_StrSplit(@FEtryIdOfD,',',3))SS) t0
											INNER JOIN T_UN_BARCODESTOCKTAKING_CE t1
											ON T1.FEntryID=t0.FID", SCMCommonUtil.GetCardinalityString(this.Context, "SS", entryIds.Count()));
            }
            // Entries of barcodes that appear once in the stocktaking document.
            if (entryIds2 != null&&entryIds2.Count>0)
            {
                nonDistinctIdsStr = string.Format(@"SELECT t1. FEntryID FROM(SELECT {0} FID FROM TABLE(fn_StrSplit(@FEtryIdsOfN,',',3))SS) t0
											INNER JOIN T_UN_BARCODESTOCKTAKING_CE t1
											ON T1.FEntryID=t0.FID", SCMCommonUtil.GetCardinalityString(this.Context, "SS", entryIds2.Count()));
            }

            //更新条码状态-盘点状态
            if (Convert.ToString(data["FSTOCKSTATUS"]).Equals("1"))
            {
                // Every booked-row block (FISBOOK=1) follows the same three-part pattern. If
                // duplicates exist and the mode is "2", one statement is limited to barcodes of
                // the first-by-FSEQ duplicate entries. If duplicates exist in any other mode, no
                // statement covers duplicated barcodes. If there are no duplicates, one statement
                // covers every booked barcode in scope. A separate statement then covers the
                // single-entry barcodes whenever any exist.
                if (entryIds != null && entryIds.Count > 0)
                {
                    if (Convert.ToString(data["FTYPEOFREPEATCODE"]).Equals("2"))
                    {
                        // Example: barcode A counted at FSEQ 1 (entry 101) and FSEQ 3 (entry 103)
                        // gives @FEtryIdOfD = [101], so A is updated once, from entry 101 only.
                        sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
															 SELECT DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=1 
															 AND FBARCODE IN (SELECT FBARCODE FROM T_UN_BARCODESTOCKTAKING_CE WHERE FEntryID IN({1}))) P
														     ON M.FBARCODE=P.FBARCODE
														     WHEN MATCHED THEN UPDATE SET FBARCODEINVSTATUS=1;"
                            , type == 1 ? string.Format(@"FID IN({0}) AND FMATHID={1}", idsStr, ID) : string.Format(@"FMATHID={0}", ID), distinctIdsStr);
                    }
                }
                else
                {
                    // Reached only when no barcode repeats, so each barcode has one stocktaking
                    // row and the unrestricted source cannot match a master row twice.
                    sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
														 SELECT DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=1) P
														 ON M.FBARCODE=P.FBARCODE
														 WHEN MATCHED THEN UPDATE SET FBARCODEINVSTATUS=1;"
                        , type == 1 ? string.Format(@"FID IN({0})", idsStr) : string.Format(@"FMATHID={0}", ID));
                }
                // Appended even after the unrestricted statement above; in that case it rewrites
                // the same value for the single-entry barcodes.
                if (entryIds2 != null && entryIds2.Count > 0)
                {
                    sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
														     SELECT DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=1 
															 AND FBARCODE IN (SELECT FBARCODE FROM T_UN_BARCODESTOCKTAKING_CE WHERE FEntryID IN({1}))) P
														     ON M.FBARCODE=P.FBARCODE
														    WHEN MATCHED THEN UPDATE SET FBARCODEINVSTATUS=1;"
                           , type == 1 ? string.Format(@"FID IN({0}) AND FMATHID={1}", idsStr, ID) : string.Format(@"FMATHID={0}", ID), nonDistinctIdsStr);
                    }
               
            }

            //更新仓库仓位
            if (Convert.ToString(data["FSTOCKANDSTOCKLOCALID"]).Equals("1"))
            {
                // Stock and location come from the matched entry in T_UN_BARCODESTOCKTAKING_ME
                // that the stocktaking entry points to through FMATCHENTRYID.
                if (entryIds != null && entryIds.Count > 0)
                {
                    if (Convert.ToString(data["FTYPEOFREPEATCODE"]).Equals("2"))
                    {
                        // Limiting V.FENTRYID to one entry per duplicated barcode keeps each
                        // master row matched by at most one source row, which a MERGE update
                        // requires.
                        sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
                                     USING(
                                         SELECT DISTINCT v.FBARCODE, u.FSTOCKID, u.FSTOCKLOCID, U.FENTRYID
						     FROM T_UN_BARCODESTOCKTAKING_CE V
						     INNER JOIN T_UN_BARCODESTOCKTAKING_ME U ON(v.FMATCHENTRYID = U.FENTRYID)
						     AND u. FENTRYID IN (SELECT FMATCHENTRYID FROM  T_UN_BARCODESTOCKTAKING_CE WHERE FBARCODE IN(SELECT FBARCODE FROM T_UN_INVERTYLOSS WHERE FISBOOK=1 {0}) AND FID={1})   AND V.FENTRYID IN({2})) P
                                         ON M.FBARCODE=P.FBARCODE
                                         WHEN MATCHED THEN UPDATE SET  FSTOCKID=P.FSTOCKID,FSTOCKLOCID=P.FSTOCKLOCID ;"
                                            , type == 1 ? string.Format(@"  AND FID IN({0})", idsStr) : string.Format(@"  AND FMATHID={0}", ID),ID, distinctIdsStr);
                    }
                }
                else
                {
                    // With no duplicates, every matched entry of the stocktaking document whose
                    // barcode is in the booked loss rows supplies its stock and location.
                    sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
                                     USING(
                                         SELECT DISTINCT v.FBARCODE, u.FSTOCKID, u.FSTOCKLOCID, U.FENTRYID
						     FROM T_UN_BARCODESTOCKTAKING_CE V
						     INNER JOIN T_UN_BARCODESTOCKTAKING_ME U ON(v.FMATCHENTRYID = U.FENTRYID)
						     AND u. FENTRYID IN (SELECT FMATCHENTRYID FROM  T_UN_BARCODESTOCKTAKING_CE WHERE FBARCODE IN(SELECT FBARCODE FROM T_UN_INVERTYLOSS WHERE FISBOOK=1 {0}) AND FID={1})) P
                                         ON M.FBARCODE=P.FBARCODE
                                         WHEN MATCHED THEN UPDATE SET  FSTOCKID=P.FSTOCKID,FSTOCKLOCID=P.FSTOCKLOCID ;"
                                            , type == 1 ? string.Format(@"  AND FID IN({0})", idsStr) : string.Format(@"  AND FMATHID={0}", ID),ID);
                }
                if (entryIds2 != null && entryIds2.Count > 0)
                {
                    // Same source as the mode "2" statement, restricted to the single-entry
                    // barcodes' entries.
                    sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
                                     USING(
                                         SELECT DISTINCT v.FBARCODE, u.FSTOCKID, u.FSTOCKLOCID, U.FENTRYID
						     FROM T_UN_BARCODESTOCKTAKING_CE V
						     INNER JOIN T_UN_BARCODESTOCKTAKING_ME U ON(v.FMATCHENTRYID = U.FENTRYID)
						     AND u. FENTRYID IN (SELECT FMATCHENTRYID FROM  T_UN_BARCODESTOCKTAKING_CE WHERE FBARCODE IN(SELECT FBARCODE FROM T_UN_INVERTYLOSS WHERE FISBOOK=1 {0}) AND FID={1})   AND V.FENTRYID IN({2})) P
                                         ON M.FBARCODE=P.FBARCODE
                                         WHEN MATCHED THEN UPDATE SET  FSTOCKID=P.FSTOCKID,FSTOCKLOCID=P.FSTOCKLOCID ;"
                                            , type == 1 ? string.Format(@"  AND FID IN({0})", idsStr) : string.Format(@"  AND FMATHID={0}", ID),ID, nonDistinctIdsStr);
                    }
      }

            //更新数量
            if (Convert.ToString(data["FQTY"]).Equals("1"))
            {
                // The quantity update sets the master FQTY to the counted FCODEQTY of the
                // stocktaking entry and resets FOUTQTY to 0.
                if (entryIds != null && entryIds.Count > 0)
                {
                    if (Convert.ToString(data["FTYPEOFREPEATCODE"]).Equals("2"))
                    {
                        // The counted quantity is taken only from the first-by-FSEQ entry of each
                        // duplicated barcode. Example: entries 101 (qty 5) and 103 (qty 7) for
                        // barcode A write FQTY=5.
                        sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
                                     USING(
                                         SELECT DISTINCT FBARCODE,FCODEQTY
						 FROM T_UN_BARCODESTOCKTAKING_CE
						 WHERE FBARCODE IN(SELECT FBARCODE FROM T_UN_INVERTYLOSS WHERE FISBOOK=1 {0} ) AND FID={1}  AND FENTRYID IN({2})) P
                                         ON M.FBARCODE=P.FBARCODE
                                         WHEN MATCHED THEN UPDATE SET  FQTY=P.FCODEQTY,FOUTQTY=0 ;"
                                             , type == 1 ? string.Format(@"  AND FID IN({0})", idsStr) : string.Format(@"  AND FMATHID={0}", ID),ID, distinctIdsStr);
                    }
                }
                else
                {
                    // With no duplicates, each booked barcode's single stocktaking row supplies
                    // its quantity.
                    sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
                                     USING(
                                         SELECT DISTINCT FBARCODE,FCODEQTY
						 FROM T_UN_BARCODESTOCKTAKING_CE
						 WHERE FBARCODE IN(SELECT FBARCODE FROM T_UN_INVERTYLOSS WHERE FISBOOK=1 {0} ) AND FID={1}) P
                                         ON M.FBARCODE=P.FBARCODE
                                         WHEN MATCHED THEN UPDATE SET  FQTY=P.FCODEQTY,FOUTQTY=0 ;"
                                             , type == 1 ? string.Format(@"  AND FID IN({0})", idsStr) : string.Format(@"  AND FMATHID={0}", ID),ID);
                }
                // The quantity statement for barcodes counted once.
                if (entryIds2 != null && entryIds2.Count > 0)
                {
                    sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
                                     USING(
                                         SELECT DISTINCT FBARCODE,FCODEQTY
						 FROM T_UN_BARCODESTOCKTAKING_CE
						 WHERE FBARCODE IN(SELECT FBARCODE FROM T_UN_INVERTYLOSS WHERE FISBOOK=1 {0} ) AND FID={1}  AND FENTRYID IN({2})) P
                                         ON M.FBARCODE=P.FBARCODE
                                         WHEN MATCHED THEN UPDATE SET  FQTY=P.FCODEQTY,FOUTQTY=0 ;"
                                             , type == 1 ? string.Format(@"  AND FID IN({0})", idsStr) : string.Format(@"  AND FMATHID={0}", ID),ID, nonDistinctIdsStr);
                    }
               
            }
            
            //更新容器入库状态-是否入库--已入库状态
            if (Convert.ToString(data["FCONTAINERINSTOCK"]).Equals("1"))
            {
                // Booked rows get container in-stock status '2'; the entry restrictions follow the
                // same pattern as the stock-status block.
                if (entryIds != null && entryIds.Count > 0)
                {
                    if (Convert.ToString(data["FTYPEOFREPEATCODE"]).Equals("2"))
                    {
                        // The duplicated-barcode case in mode "2", limited to first-row entries.
                        sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
															 SELECT DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=1 
															 AND FBARCODE IN (SELECT FBARCODE FROM T_UN_BARCODESTOCKTAKING_CE WHERE FEntryID IN({1}))) P
														     ON M.FBARCODE=P.FBARCODE
														     WHEN MATCHED THEN UPDATE SET FINSTOCKSTATUSID='2';"
                            , type == 1 ? string.Format(@"FID IN({0}) AND FMATHID={1}", idsStr, ID) : string.Format(@"FMATHID={0}", ID), distinctIdsStr);
                    }
                }
                else
                {
                    sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
														 SELECT  DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=1) P
														 ON M.FBARCODE=P.FBARCODE
														 WHEN MATCHED THEN UPDATE SET FINSTOCKSTATUSID='2';"
                        , type == 1 ? string.Format(@"FID IN({0})", idsStr) : string.Format(@"FMATHID={0}", ID));
                }
                if (entryIds2 != null && entryIds2.Count > 0)
                {
                    sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
														     SELECT DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=1 
															 AND FBARCODE IN (SELECT FBARCODE FROM T_UN_BARCODESTOCKTAKING_CE WHERE FEntryID IN({1}))) P
														     ON M.FBARCODE=P.FBARCODE
														    WHEN MATCHED THEN UPDATE SET FINSTOCKSTATUSID='2';"
                           , type == 1 ? string.Format(@"FID IN({0}) AND FMATHID={1}", idsStr, ID) : string.Format(@"FMATHID={0}", ID), nonDistinctIdsStr);
                    }
               
            }

            //更新容器使用状态-已使用
            if (Convert.ToString(data["FCONTAINERUSESTATUS"]).Equals("1"))
            {
                // Booked rows get container usage status '1', using the same duplicate and
                // single-entry split.
                if (entryIds != null && entryIds.Count > 0)
                {
                    if (Convert.ToString(data["FTYPEOFREPEATCODE"]).Equals("2"))
                    {
                        // The duplicated-barcode case in mode "2", limited to first-row entries.
                        sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
															 SELECT DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=1 
															 AND FBARCODE IN (SELECT FBARCODE FROM T_UN_BARCODESTOCKTAKING_CE WHERE FEntryID IN({1}))) P
														     ON M.FBARCODE=P.FBARCODE
														     WHEN MATCHED THEN UPDATE SET FCONTAINERSTATUS='1';"
                            , type == 1 ? string.Format(@"FID IN({0}) AND FMATHID={1}", idsStr, ID) : string.Format(@"FMATHID={0}", ID), distinctIdsStr);
                    }
                }
                else
                {
                    sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
														 SELECT  DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=1) P
														 ON M.FBARCODE=P.FBARCODE
														 WHEN MATCHED THEN UPDATE SET FCONTAINERSTATUS='1';"
                        , type == 1 ? string.Format(@"FID IN({0})", idsStr) : string.Format(@"FMATHID={0}", ID));
                }
                if (entryIds2 != null && entryIds2.Count > 0)
                {
                    sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
														     SELECT DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=1 
															 AND FBARCODE IN (SELECT FBARCODE FROM T_UN_BARCODESTOCKTAKING_CE WHERE FEntryID IN({1}))) P
														     ON M.FBARCODE=P.FBARCODE
														     WHEN MATCHED THEN UPDATE SET FCONTAINERSTATUS='1';"
                           , type == 1 ? string.Format(@"FID IN({0}) AND FMATHID={1}", idsStr, ID) : string.Format(@"FMATHID={0}", ID), nonDistinctIdsStr);
                    }
               
            }

            //盘点未过账-盘点状态-未盘点
            if (Convert.ToString(data["FSTOCKSTATUSOFUNBOOK"]).Equals("1"))
            {
                // Unbooked rows (FISBOOK=0) get FBARCODEINVSTATUS=2 with no entry filter. The
                // statement is appended after the booked ones, so a barcode in both booked and
                // unbooked loss rows keeps this value when both flags are set.
                sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
														 SELECT DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=0) P
														 ON M.FBARCODE=P.FBARCODE
														 WHEN MATCHED THEN UPDATE SET FBARCODEINVSTATUS=2;"
                    , type == 1 ? string.Format(@"FID IN({0})", idsStr) : string.Format(@"FMATHID={0}", ID));
            }

            //容器入库状态-是否入库--未入库状态
            if (Convert.ToString(data["FCONTAINERINSTOCKOFUNBOOK"]).Equals("1"))
            {
                // Unbooked rows get container in-stock status '0', covering all unbooked barcodes
                // in scope.
                sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
														 SELECT DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=0) P
														 ON M.FBARCODE=P.FBARCODE
														 WHEN MATCHED THEN UPDATE SET FINSTOCKSTATUSID='0';"
                    , type == 1 ? string.Format(@"FID IN({0})", idsStr) : string.Format(@"FMATHID={0}", ID));
            }

            //容器使用状态-未使用
            if (Convert.ToString(data["FCONTAINERUSESTATUSUNBOOK"]).Equals("1"))
            {
                // Unbooked rows get container usage status '0'; this is the last statement of the
                // batch.
                sqlStr.AppendFormat(@"MERGE INTO T_BD_barcodemain AS M 
														 USING(
														 SELECT  DISTINCT FBARCODE FROM T_UN_INVERTYLOSS WHERE {0} AND FISBOOK=0) P
														 ON M.FBARCODE=P.FBARCODE
														 WHEN MATCHED THEN UPDATE SET FCONTAINERSTATUS='0';"
                    , type == 1 ? string.Format(@"FID IN({0})", idsStr) : string.Format(@"FMATHID={0}", ID));
            }

            // Returns an empty builder when no flag equals "1", which both callers treat as
            // nothing to do.
            return sqlStr;
        }

        /// <summary>
        /// 全部更新主档
        /// </summary>
        private void UpdateAllMain()
        {
            // Same missing-settings rule as the selected-rows path: throw before building SQL.
            DynamicObject setDyn = GetUpdateMainSet(Convert.ToString(this.Context.UserId)).FirstOrDefault();
            if (setDyn == null)
            {
                throw new Exception(ResManager.LoadKDString("当前用户没有设置对应的更新主档设置!请先在【更新主档设置】完成设置", "f1c7a55a863542d2", "APP_ISVPAAC2016062210550"));
            }
            // Queried here to decide which placeholders to bind; the conditions below mirror the
            // ones UpdateFilterSQL used.
            List<int> entryIds2 = GetEntryID();
            List<int> entryIds = GetEntryIDOfDistinct();

            // Type 2 scopes every statement by FMATHID alone, so idsStr is never built and null
            // ids are never read.
            StringBuilder sqlStr = UpdateFilterSQL(setDyn, 2, null);
            if (sqlStr.Length > 0)
            {
                //存在N对1和1対N
                List<SqlParam> dbParams = new List<SqlParam>();
                int successCount=0;
                // No @FCode is bound here because type 2 SQL never references it.
                if (entryIds != null && entryIds.Count > 0 && Convert.ToString(setDyn["FTYPEOFREPEATCODE"]).Equals("2")&& entryIds2 != null && entryIds2.Count > 0)
                {
                    dbParams.Add(new SqlParam("@FEtryIdOfD", KDDbType.Object, entryIds.ToArray()));
                    dbParams.Add(new SqlParam("@FEtryIdsOfN", KDDbType.Object, entryIds2.ToArray()));
                    successCount = DBUtils.Execute(this.Context, sqlStr.ToString(), dbParams);
                }
                else if (entryIds != null && entryIds.Count > 0 && Convert.ToString(setDyn["FTYPEOFREPEATCODE"]).Equals("2"))
                {
                    dbParams.Add(new SqlParam("@FEtryIdOfD", KDDbType.Object, entryIds.ToArray()));
                    successCount = DBUtils.Execute(this.Context, sqlStr.ToString(), dbParams);
                }
                else if (entryIds2 != null&& entryIds2.Count>0)
                {
                    dbParams.Add(new SqlParam("@FEtryIdsOfN", KDDbType.Object, entryIds2.ToArray()));
                    successCount = DBUtils.Execute(this.Context, sqlStr.ToString(), dbParams);
                }
                else
                {
                    // No placeholders appear in the batch in this case, so it is executed without
                    // parameters.
                    successCount = KSql.Execute(this.Context, sqlStr.ToString());
                }
                // Reports success only on a positive count; a zero count shows nothing.
                if (successCount > 0)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("全部条码更新主档成功！", "f0d5c476beb34d7d", "APP_ISVPAAC2016062210550"));
                }
            }
        }
        /// <summary>
        /// 获取重复条码的首行分录ID集合
        /// </summary>
        /// <returns></returns>
        private List<int> GetEntryIDOfDistinct() {
           
            List<int> entryIds = new List<int>();
            // Reads the document ID from the open parameter each time, rather than receiving it
            // from the caller.
            int ID = Convert.ToInt32(base.View.OpenParameter.GetCustomParameter("ID"));
            // Ranks each barcode's rows by FSEQ and keeps rank 1 for barcodes with more than one
            // row. Example: A at seq 1 (entry 101) and seq 3 (entry 103), B at seq 2 (entry 102)
            // returns [101].
            string sqlCountBarCode = string.Format(@"SELECT x.* FROM 
                                        (SELECT FBARCODE,FEntryID,  FID,ROW_NUMBER() OVER(partition by FBARCODE ORDER BY FSEQ ASC ) AS group_index  FROM T_UN_BARCODESTOCKTAKING_CE WHERE FID={0}) x
                                        WHERE group_index=1  AND FBARCODE IN(
                                        SELECT FBARCODE FROM T_UN_BARCODESTOCKTAKING_CE WHERE FID = {1} GROUP BY FBARCODE
                                        HAVING COUNT(1)>1)",ID, ID);
            DynamicObjectCollection furInfo = DBUtils.ExecuteDynamicObject(this.Context, sqlCountBarCode);
            if (furInfo != null && furInfo.Count > 0)
            {
                // FEntryID is converted to int for each row; when no barcode repeats, the list
                // stays empty rather than null.
                entryIds=furInfo.Select(p => Convert.ToInt32(p["FEntryID"])).ToList();
            }
            return entryIds;
        }

        /// <summary>
        /// Returns the stocktaking entry IDs of barcodes that appear exactly once in the document,
        /// with an empty list when there are none. Using the same data as above (A at 101 and 103,
        /// B at 102), it returns [102].
        /// </summary>
        private List<int> GetEntryID()
        {

            List<int> entryIds = new List<int>();
            int ID = Convert.ToInt32(base.View.OpenParameter.GetCustomParameter("ID"));
            // HAVING COUNT(1)=1 leaves one row per barcode, so the rank-1 filter keeps that single
            // row.
            string sqlCountBarCode = string.Format(@"SELECT x.* FROM 
                                        (SELECT FBARCODE,FEntryID,  FID,ROW_NUMBER() OVER(partition by FBARCODE ORDER BY FSEQ ASC ) AS group_index  FROM T_UN_BARCODESTOCKTAKING_CE WHERE FID={0}) x
                                        WHERE group_index=1  AND FBARCODE IN(
                                        SELECT FBARCODE FROM T_UN_BARCODESTOCKTAKING_CE WHERE FID = {1} GROUP BY FBARCODE
                                        HAVING COUNT(1)=1)",ID, ID);
            DynamicObjectCollection furInfo = DBUtils.ExecuteDynamicObject(this.Context, sqlCountBarCode);
            if (furInfo != null && furInfo.Count > 0)
            {
                entryIds=furInfo.Select(p => Convert.ToInt32(p["FEntryID"])).ToList();
            }
            return entryIds;
        }
    }
}

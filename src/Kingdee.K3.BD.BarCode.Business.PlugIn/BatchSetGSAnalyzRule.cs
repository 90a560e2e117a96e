/*
 * Assigns one GS1 barcode parse rule to many materials at once from a dynamic form. On the save
 * button, AfterBarItemClick picks materials by the chosen mode: every material of an organization,
 * the materials of selected groups and their sub-groups within that organization, or materials
 * listed row by row. WriteRule then updates FGSBARCODERULE on rows already in T_UN_MATERIAL_ATTR
 * and inserts new rows with sequence keys for the rest, using GetIsHaveMaterialIdList to split the
 * two. IDs built into SQL text pass through ToSqlId, while the organization-only lookup uses a
 * parameter. _src_rowId decides whether the form returns to its parent or stays open with a
 * message.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [HotUpdate]
    [Description("批量设置GS1条码解析规则-普通动态表单")]
    public class BatchSetGSAnalyzRule : AbstractDynamicFormPlugIn
    {
        #region 插件事件
        /// <summary>
        /// Button keys are compared in upper case, so the letter case of the form's keys does not
        /// matter; only the save and exit buttons are handled.
        /// </summary>
        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            switch (e.BarItemKey.ToUpperInvariant())
            {

                case "TBBUTTONADD":  //保存
                    string modeText = this.Model.GetValue("FDistributionMode").ToString();
                    // Convert.ToString gives an empty text for a missing value, and the checks
                    // below treat that like "0".
                    string orgid = Convert.ToString(this.Model.DataObject["FOrgId_Id"]);
                    string rule = Convert.ToString(this.Model.DataObject["GSRule_Id"]);
                    UNWLogger.Info(Context, "GSRule：", rule);
                    // Read again on every save click from the form's open parameters.
                    _src_rowId = Convert.ToString(View.OpenParameter.GetCustomParameter("_src_rowId"));
                    // A rule of empty text or "0" means none was picked; the else branch throws
                    // with a prompt to choose one, and nothing is written.
                    if (rule != null && rule != "" && rule != "0")
                    {
                        UNWLogger.Info(Context, "DistributionMode：", modeText);
                        //选项-选择组织，则获取该组织下所有物料  
                        if (modeText == "1" && orgid != "" && orgid != "0")
                        {
                            // Mode 1 needs a real organization ID; with none chosen nothing is
                            // written, but the success path below still runs.
                            List<string> MaterialIdList = this.GetMaterialList(Context, orgid);
                            if (MaterialIdList.Count() > 0)
                            {
                                this.WriteRule(Context, rule, MaterialIdList);
                            }

                        }
                        //选项-选择物料分类
                        if (modeText == "2")
                        {
                            // Mode 2 expands the chosen groups to their sub-groups and then keeps
                            // only materials used by the chosen organization; an empty orgid
                            // becomes FUSEORGID=0 through ToSqlId.
                            List<string> ModeIdList = this.GetMode(modeText);
                            if (ModeIdList.Count() > 0)
                            {
                                List<string> GroupList = this.GetGroupList(Context, ModeIdList);
                                List<string> MaterialIdList = this.GetMaterialList(Context, GroupList, orgid);
                                if (MaterialIdList.Count() > 0)
                                {
                                    this.WriteRule(Context, rule, MaterialIdList);
                                }
                            }
                        }
                        //选项-选择物料
                        if (modeText == "3")
                        {
                            // Mode 3 writes the listed materials directly, without any
                            // organization filter.
                            List<string> MaterialIdList = this.GetMode(modeText);
                            if (MaterialIdList.Count() > 0)
                            {
                                this.WriteRule(Context, rule, MaterialIdList);
                            }
                        }
                        // The modes are separate ifs, so an unknown mode writes nothing yet still
                        // reaches this point. A caller that passes the fixed marker value gets a
                        // result back and the form closes; any other caller sees a message and the
                        // form stays open.
                        if (_src_rowId == "xiaoxiaoxiao")
                        {
                            View.ReturnToParentWindow(new FormResult(ResManager.LoadKDString("成功", "f7a0249b4d0f4b2e", "APP_ISVPAAC2016062210550")));
                            View.Close();
                            break;
                        }
                        else
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("更新成功，可在条码物料中查看。", "0477b6ce9bef4800", "APP_ISVPAAC2016062210550"));
                        }
                        
                    }
                    else
                    {
                        throw new Exception(ResManager.LoadKDString("请选择GS1条码解析规则。", "0923b1d63a0d4927", "APP_ISVPAAC2016062210550"));
                    }
                    break;
                // Exit returns a null result to the parent before closing.
                case "TBTUICHU":
                    View.ReturnToParentWindow(new FormResult(null));
                    View.Close();
                    break;
            }
        }
        #endregion

        #region 配方类型转换

        /// <summary>
        /// 根据物料分类ID 获取后级分类  
        /// </summary>
        public List<string> GetGroupList(Context context, List<string> GroupList)
        {
            // Builds one SELECT per group ID and joins them with UNION, which also drops duplicate
            // rows. Each SELECT matches the group itself, its direct children, and any group whose
            // FFULLPARENTID plus '.' contains the ID between dots. Example: for ID 12, a row with
            // FFULLPARENTID "5.12.30" becomes "5.12.30." and matches '%.12.%', so deeper levels
            // are included.
            List<string> stringList = new List<string>();
            StringBuilder str = new StringBuilder();
            // i marks the first ID, which gets the dialect prefix and no UNION.
            int i = 0;
            GroupList.ForEach(X =>
            {
                string groupId = ToSqlId(X);
                if (i == 0)
                {
                    str.Append("/*dialect*/select FID,FPARENTID,FFULLPARENTID+'.' FULLPARENTID from T_BD_MATERIALGROUP where  FID in (" + groupId + ") or FPARENTID in (" + groupId + ") or FFULLPARENTID + '.' like('%." + groupId + ".%')");
                }
                else
                {
                    str.Append(" union select FID,FPARENTID,FFULLPARENTID+'.' FULLPARENTID from T_BD_MATERIALGROUP where  FID in (" + groupId + ") or FPARENTID in (" + groupId + ") or FFULLPARENTID + '.' like('%." + groupId + ".%')");
                }
                i++;
            });
            UNWLogger.Info(Context, "GetGroupList str：", str.ToString());
            DynamicObjectCollection datas = DBUtils.ExecuteDynamicObject(Context, str.ToString());
            if (datas.Count() > 0)
            {
                // Only FID is kept, and after the UNION each matching group appears once.
                stringList = datas.Select(u => Convert.ToString(u["FID"])).ToList();
            }
            return stringList;
        }

        #endregion

        #region 插入数据
        /// <summary>
        /// 写入数据
        /// </summary>
        public void WriteRule(Context context, string Rule, List<string> MaterialIdList)
        {
            //获取已存在表里数据
            List<string> noHaveMaterialIdList = new List<string>();
            // Splits the IDs into those that already have a row and those that don't; the second
            // list comes back through the out parameter.
            List<string> IsHaveMaterialIdList = GetIsHaveMaterialIdList(context, MaterialIdList, out noHaveMaterialIdList);
            StringBuilder updatesql = new StringBuilder();
            // All updates go into one batch of statements separated by ';' and run in a single
            // Execute call.
            IsHaveMaterialIdList.ForEach(X =>
            {
                updatesql.Append(" update T_UN_MATERIAL_ATTR set FGSBARCODERULE=" + ToSqlId(Rule) + " where FMATERIALID=" + ToSqlId(X) + ";");
            });
            // With no existing rows the update text is empty and no call is made.
            if (updatesql.ToString() != "")
            {
                DBUtils.Execute(context, updatesql.ToString());
            }
            int iCount = noHaveMaterialIdList.Count();
            if (iCount > 0)
            {
                IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                //物料扩展表主键List
                List<long> idlist = dbService.GetSequenceInt64(context, "T_UN_MATERIAL_ATTR", iCount).ToList<long>();
                StringBuilder insertsql = new StringBuilder();
                int i = 0;
                noHaveMaterialIdList.ForEach(X =>
                {
                    // New rows get FISKEYPARTS 0 alongside the rule.
                    insertsql.Append("insert into T_UN_MATERIAL_ATTR(FMATERIALID,FEntryID,FISKEYPARTS,FGSBARCODERULE)values(" + ToSqlId(X) + "," + idlist[i] + ",0," + ToSqlId(Rule) + ");");
                    i++;
                });
                UNWLogger.Info(Context, "WritePickPlot str：", insertsql.ToString());
                if (insertsql.ToString() != "")
                {
                    DBUtils.Execute(context, insertsql.ToString());
                }
            }
        }

        /// <summary>
        /// 获取数据库里已经存在的物料记录
        /// </summary>
        public List<String> GetIsHaveMaterialIdList(Context context, List<string> MaterialIdList, out List<String> noHaveMaterialIdList)
        {
            noHaveMaterialIdList = new List<string>();
            List<String> IsHaveMaterialIdList = new List<string>();
            StringBuilder updatemodesql = new StringBuilder();
            // An empty input list becomes '0', so the IN clause is never empty.
            String strMaterialIdList = ListToIntString(MaterialIdList);
            updatemodesql.Append(" select FMATERIALID,FEntryId from T_UN_MATERIAL_ATTR where  FMATERIALID in (" + strMaterialIdList + ")");
            DynamicObjectCollection datas = DBUtils.ExecuteDynamicObject(Context, updatemodesql.ToString());
            if (datas.Count() > 0)
            {
                // If the table holds several rows for one material, its ID appears that many times
                // here, and WriteRule updates it once per copy.
                IsHaveMaterialIdList = datas.Select(u => Convert.ToString(u["FMATERIALID"])).ToList();
            }
            // Input IDs are matched by their exact text against the returned IDs; any input not
            // found goes to the missing list, duplicates included.
            foreach (String materialid in MaterialIdList)
            {
                if (!IsHaveMaterialIdList.Contains(materialid))
                {
                    noHaveMaterialIdList.Add(materialid);
                }
            }
            return IsHaveMaterialIdList;
        }
        #endregion

        #region 方法 
        /// <summary>
        /// 根据物料分类获取指定组织下所有物料ID
        /// </summary>
        public List<string> GetMaterialList(Context Context, List<string> GroupList, string Orgid)
        {
            List<string> listMaterialId = new List<string>();
            // Group IDs are quoted as text values, such as '12','15'.
            string groupid = ListToString(GroupList);
            // Returns materials whose use organization matches and whose group is in the list;
            // without DISTINCT, repeated rows from the view stay in the result.
            String strsql = @" select FMATERIALID,FUSEORGID,FMATERIALGROUP from V_BARCODE_MATERIAL where FUSEORGID="
            + ToSqlId(Orgid) + " and FMATERIALGROUP IN (" + groupid + ") ; ";
            UNWLogger.Info(Context, "GetMaterialList str：", strsql.ToString());
            DynamicObjectCollection datas = DBUtils.ExecuteDynamicObject(Context, strsql);
            if (datas.Count() > 0)
            {
                listMaterialId = datas.Select(u => Convert.ToString(u["FMATERIALID"])).ToList();
            }
            return listMaterialId;
        }
        /// <summary>
        /// 根据组织获取指定物料ID集合
        /// </summary>
        public List<string> GetMaterialList(Context Context, string Orgid)
        {
            List<string> listMaterialId = new List<string>();
            // Same result shape as the group overload, but the organization goes in as a string
            // parameter and DISTINCT removes repeated rows.
            string strsql = @" select distinct FMATERIALID,FUSEORGID from V_BARCODE_MATERIAL where FUSEORGID=@Orgid; ";
            List<SqlParam> param = new List<SqlParam>();
            param.Add(new SqlParam("@Orgid", KDDbType.String, Orgid));
            DynamicObjectCollection datas = DBUtils.ExecuteDynamicObject(Context, strsql, null, null, CommandType.Text, param.ToArray());
            if (datas.Count() > 0)
            {
                listMaterialId = datas.Select(u => Convert.ToString(u["FMATERIALID"])).ToList();
            }
            return listMaterialId;
        }
        /// <summary>
        /// 列表转字符串
        /// </summary>
        public string ListToString(List<string> strList)
        {
            // Each entry passes through ToSqlId and is wrapped in quotes, so ["7","x"] gives
            // '7','0'.
            StringBuilder barcodestr = new StringBuilder();
            int i = 0;
            strList.ForEach(X =>
            {
                if (i == 0)
                {
                    barcodestr.Append("'" + ToSqlId(X) + "'");
                }
                else
                {
                    barcodestr.Append(",'" + ToSqlId(X) + "'");
                }
                i++;
            });
            // An empty list gets a fixed placeholder literal, so the IN clause still has one value
            // and the SQL stays valid.
            if (strList.Count() <= 0)
            {
                barcodestr.Append("'0X0V0C0B0N0M0E0R0T0U0Y0E0W0J'");
            }
            return barcodestr.ToString();
        }
        /// <summary>
        /// 列表转整数字符串
        /// </summary>
        public string ListToIntString(List<string> strList)
        {
            // Same as ListToString but unquoted: ["7","8"] gives 7,8, while an empty list yields
            // the quoted '0'.
            StringBuilder barcodestr = new StringBuilder();
            int i = 0;
            strList.ForEach(X =>
            {
                if (i == 0)
                {
                    barcodestr.Append("" + ToSqlId(X) + "");
                }
                else
                {
                    barcodestr.Append("," + ToSqlId(X) + "");
                }
                i++;
            });
            if (strList.Count() <= 0)
            {
                barcodestr.Append("'0'");
            }
            return barcodestr.ToString();
        }
        /// <summary>
        /// 将ID转换为可安全拼入SQL的数字文本
        /// </summary>
        private static string ToSqlId(string value)
        {
            // Any text that long.TryParse rejects, including null, decimals such as "1.5" or
            // values past the long range, becomes "0"; surrounding spaces are accepted, so " 12"
            // becomes "12".
            long id;
            return long.TryParse(value, out id) ? id.ToString() : "0";
        }
        /// <summary>
        /// 获取单据体里的转序
        /// </summary>
        public List<Plot> GetPlot()
        {
            // Reads the Entity1 rows and skips those without a FPickPlot or with an empty Id.
            DynamicObjectCollection listData = (DynamicObjectCollection)this.Model.DataObject["Entity1"];
            List<Plot> listPlot = new List<Plot>();
            foreach (DynamicObject item in listData)
            {
                var itemPlot = item["FPickPlot"] as DynamicObject;
                if (itemPlot != null && Convert.ToString(itemPlot["Id"]) != "")
                {
                    int plotid = Convert.ToInt32(itemPlot["Id"]);
                    // Only the first row for each plot is kept, so seq is the Seq of its first
                    // occurrence in row order.
                    if (listPlot.Where(u => u.PlotId == plotid).Count() <= 0)
                    {
                        var Plot = new Plot();
                        Plot.seq = Convert.ToInt32(item["Seq"]);
                        Plot.PlotId = Convert.ToInt32(itemPlot["Id"]);
                        listPlot.Add(Plot);
                    }
                }
            }
            return listPlot;
        }
        /// <summary>
        /// 转序类型转换
        /// </summary>
        public List<string> GetMode(string type)
        {
            List<string> stringList = new List<string>();
            // Both modes read the Entity rows: type "2" collects group IDs and type "3" collects
            // material IDs, skipping empty and "0" values. Duplicates stay, and any other type
            // returns an empty list.
            DynamicObjectCollection listData = (DynamicObjectCollection)this.Model.DataObject["Entity"];
            if (type == "2")
            {
                stringList = listData.Where(u => Convert.ToString(u["MaterialGroup_Id"]) != "" && Convert.ToString(u["MaterialGroup_Id"]) != "0").Select(u => Convert.ToString(u["MaterialGroup_Id"])).ToList();
            }
            if (type == "3")
            {
                stringList = listData.Where(u => Convert.ToString(u["FMaterialID_Id"]) != "" && Convert.ToString(u["FMaterialID_Id"]) != "0").Select(u => Convert.ToString(u["FMaterialID_Id"])).ToList();
            }
            return stringList;
        }
        /// <summary>
        /// Pairs a plot ID with the row sequence where GetPlot first saw it.
        /// </summary>
        public class Plot
        {
            public int seq { get; set; }
            public int PlotId { get; set; }
        }
        #endregion

        /// <summary>
        /// Set from the open parameter on each save click and compared with a fixed marker to
        /// choose between returning to the parent and showing a message.
        /// </summary>
        private string _src_rowId = "";
    }
}

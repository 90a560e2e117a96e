/*
 * Numbers the rows of the barcode print entry as "n/total" strings, with a separate running
 * counter for each group of rows. setCaculate reads a mode number from GetCaculateCount. The mode
 * decides which row values (material, auxiliary property, tracking number, barcode rule) identify
 * a group. Each row is matched to an entry in the shared caculateCountInfos list, whose index is
 * incremented and written with its caculateCount. For the rule-based modes, CheckBarcodeIsHaveBox
 * queries the packaging entry table to decide whether a row may use its fallback group.
 */
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    using System;
    using System.Data;
    using System.Collections.Generic;
    using System.Linq;

    using Kingdee.BOS;
    using Kingdee.BOS.Core;
    using Kingdee.BOS.Core.Bill;
    using Kingdee.BOS.Core.Bill.PlugIn;
    using Kingdee.BOS.Core.DynamicForm.PlugIn;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
    using Kingdee.BOS.Core.List;
    using Kingdee.BOS.Core.List.PlugIn;
    using Kingdee.BOS.Core.List.PlugIn.Args;
    using Kingdee.BOS.Core.Metadata;
    using Kingdee.BOS.Orm.DataEntity;
    using Kingdee.BOS.Orm.Metadata.DataEntity;
    using Kingdee.BOS.ServiceHelper;
    using Kingdee.BOS.Util;
    using Kingdee.BOS.Orm;
    using Kingdee.BOS.App;
    using Kingdee.BOS.App.Data;
    using Kingdee.BOS.Core.Metadata.FieldElement;
    using Kingdee.BOS.Core.DynamicForm;
    

    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Writes FCaculateCountTobar on each matched row as "&lt;counter&gt;/&lt;total&gt;", for
        /// example "2/5". Rows are visited in collection order, so that order decides the
        /// numbering. A row that matches no entry keeps its previous value. The counters are the
        /// index fields of the shared caculateCountInfos entries, which this method only increments
        /// and never resets. Running it twice on the same list therefore continues from the last
        /// counter rather than restarting at 1.
        /// </summary>
        private void setCaculate() {
            // Selects which of the fifteen branches below runs. Any value outside 1 to 15 leaves
            // every row untouched.
            int caculate = this.GetCaculateCount();
            // The entry collection whose rows receive the sequence text. Each branch reads its
            // grouping keys from these same rows.
            DynamicObjectCollection dyc = (DynamicObjectCollection)this.Model.DataObject["BD_BARCODEPRINTENTRYBAR"];
            // Mode 1 groups rows by material only and ignores box rules, as the Chinese comment in
            // the loop notes.
            if (caculate == 1)
            {
                // Only rows whose material id converts to exactly the string "0" are counted here.
                // That count becomes the total for rows with no material.
                int count = dyc.Where(p => Convert.ToString(p["MaterialIdToBar_Id"]).Equals("0")).Count();
                CaculateCountInfo caculateCountInfo = new CaculateCountInfo();
                caculateCountInfo.bigRule = "0";
                caculateCountInfo.midRule = "0";
                caculateCountInfo.materialId = 0;
                caculateCountInfo.index = 0;
                caculateCountInfo.caculateCount = count;
                // Appends a group for material 0 so that rows without a material are numbered too.
                // Lookups use FirstOrDefault, so if the list already holds a material-0 entry,
                // that earlier entry is the one matched.
                caculateCountInfos.Add(caculateCountInfo);
                // Each row is looked up by material id. Convert.ToInt32 turns a null id into 0,
                // which sends such rows to the material-0 group.
                for (int i = 0; i < dyc.Count(); i++) {
                    int materialId = Convert.ToInt32(dyc[i]["MaterialIdToBar_Id"]);
                    //数量算法，无涉及箱规则，不考虑箱规则
                        CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.materialId == materialId).FirstOrDefault();
                        // The counter is incremented before it is written, so numbering starts at
                        // 1. With index 0 and caculateCount 4, the first row gets "1/4".
                        if (caculateCountInfofind != null)
                        {
                            caculateCountInfofind.index = caculateCountInfofind.index + 1;
                            dyc[i]["FCaculateCountTobar"] = caculateCountInfofind.index + "/" + caculateCountInfofind.caculateCount;
                    }

                }

                
            }
            // Mode 4 uses no grouping: the row's position plus one is shown over the first list
            // entry's total. With three rows and a total of 3 this gives "1/3", "2/3" and "3/3".
            // The list must not be empty, or indexing [0] throws.
            if (caculate == 4)
            {
                for (int i = 0; i < dyc.Count(); i++)
                {
                    int index = i + 1;
                        dyc[i]["FCaculateCountTobar"] = index + "/" + caculateCountInfos[0].caculateCount;
                }
            }

            // Mode 7 groups by material plus auxiliary property and adds a material-0,
            // auxiliary-property-0 group built the same way as in mode 1.
            if (caculate == 7)
            {
                int count = dyc.Where(p => Convert.ToString(p["MaterialIdToBar_Id"]).Equals("0")).Count();
                CaculateCountInfo caculateCountInfo = new CaculateCountInfo();
                caculateCountInfo.bigRule = "0";
                caculateCountInfo.midRule = "0";
                caculateCountInfo.materialId = 0;
                caculateCountInfo.auxPropId = 0;
                caculateCountInfo.index = 0;
                caculateCountInfo.caculateCount = count;
                // A row matches only when both its material id and its auxiliary property id equal
                // those of an entry.
                caculateCountInfos.Add(caculateCountInfo);
                for (int i = 0; i < dyc.Count(); i++)
                {
                    int materialId = Convert.ToInt32(dyc[i]["MaterialIdToBar_Id"]);
                    int auxPropId = Convert.ToInt32(dyc[i]["AuxPropIdToBar_Id"]);
                    // Because of the appended entry, a row with both ids at 0 finds a group unless
                    // an earlier entry with the same keys comes first in the list.
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.materialId == materialId && u.auxPropId == auxPropId).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        caculateCountInfofind.index = caculateCountInfofind.index + 1;
                        dyc[i]["FCaculateCountTobar"] = caculateCountInfofind.index + "/" + caculateCountInfofind.caculateCount;
                    }

                }
            }

            // Mode 10 groups by auxiliary property and tracking number, not by material.
            if (caculate == 10)
            {
                for (int i = 0; i < dyc.Count; i++)
                {
                    DynamicObject row = dyc[i];
                    // The row may lack the auxiliary property field. In that case 0 is used, so
                    // the row can still match an entry whose auxPropId is 0.
                    int auxProp = DynamicObjectUtils.Contains(row, "AuxPropIdToBar_Id") ? Convert.ToInt32(row["AuxPropIdToBar_Id"]) : 0;
                    string mtoNo = DynamicObjectUtils.Contains(row, "TRACKINGNUMBERToBar") ? Convert.ToString(row["TRACKINGNUMBERToBar"]) : string.Empty;
                    // Tracking numbers compare as exact strings, so an absent field (empty string)
                    // only matches an entry whose mtoNo is also empty.
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.auxPropId == auxProp && u.mtoNo == mtoNo).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        // The assignment inside the parentheses stores the incremented counter and
                        // yields the new value. With index 3 and caculateCount 7 the row shows
                        // "4/7", and index is left at 4.
                        row["FCaculateCountTobar"] = (caculateCountInfofind.index = caculateCountInfofind.index + 1) + "/" + caculateCountInfofind.caculateCount;
                    }
                }
            }
            // Mode 13 groups by material, auxiliary property and tracking number together.
            if (caculate == 13)
            {
                for (int i = 0; i < dyc.Count; i++)
                {
                    DynamicObject row = dyc[i];
                    int materialId = Convert.ToInt32(row["MaterialIdToBar_Id"]);
                    int auxProp = DynamicObjectUtils.Contains(row, "AuxPropIdToBar_Id") ? Convert.ToInt32(row["AuxPropIdToBar_Id"]) : 0;
                    string mtoNo = DynamicObjectUtils.Contains(row, "TRACKINGNUMBERToBar") ? Convert.ToString(row["TRACKINGNUMBERToBar"]) : string.Empty;
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.auxPropId == auxProp && u.mtoNo == mtoNo && u.materialId == materialId).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        row["FCaculateCountTobar"] = (caculateCountInfofind.index = caculateCountInfofind.index + 1) + "/" + caculateCountInfofind.caculateCount;
                    }
                }
            }

            // Mode 2 groups by material and the row's barcode rule id, which is compared as an
            // integer against barcodeboxrule.
            if (caculate == 2)
            {
                for (int i = 0; i < dyc.Count(); i++)
                {
                    int materialId = Convert.ToInt32(dyc[i]["MaterialIdToBar_Id"]);
                    int barCodeRuleId = Convert.ToInt32(dyc[i]["BarCodeRule_Id"]);
                    //数量算法，涉及箱规则，要考虑箱规则
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.materialId == materialId && u.barcodeboxrule == barCodeRuleId).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        caculateCountInfofind.index = caculateCountInfofind.index + 1;
                        dyc[i]["FCaculateCountTobar"] = caculateCountInfofind.index + "/" + caculateCountInfofind.caculateCount;
                    }
                }
            }
            // Mode 5 groups by barcode rule id alone. Every row with the same rule shares one
            // counter regardless of material.
            if (caculate == 5)
            {
                for (int i = 0; i < dyc.Count(); i++)
                {
                    int barCodeRuleId = Convert.ToInt32(dyc[i]["BarCodeRule_Id"]);
                    //数量算法，涉及箱规则，要考虑箱规则
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.barcodeboxrule == barCodeRuleId).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        caculateCountInfofind.index = caculateCountInfofind.index + 1;
                        dyc[i]["FCaculateCountTobar"] = caculateCountInfofind.index + "/" + caculateCountInfofind.caculateCount;
                    }
                }
            }
            // Mode 8 groups by material, auxiliary property and barcode rule id.
            if (caculate == 8)
            {
                for (int i = 0; i < dyc.Count(); i++)
                {
                    int materialId = Convert.ToInt32(dyc[i]["MaterialIdToBar_Id"]);
                    int auxPropId = Convert.ToInt32(dyc[i]["AuxPropIdToBar_Id"]);
                    int barCodeRuleId = Convert.ToInt32(dyc[i]["BarCodeRule_Id"]);
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.materialId == materialId && u.barcodeboxrule == barCodeRuleId && u.auxPropId == auxPropId).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        caculateCountInfofind.index = caculateCountInfofind.index + 1;
                        dyc[i]["FCaculateCountTobar"] = caculateCountInfofind.index + "/" + caculateCountInfofind.caculateCount;
                    }
                }
            }
            // Mode 11 groups by barcode rule, auxiliary property and tracking number. The optional
            // fields fall back to 0 and empty string as in mode 10.
            if (caculate == 11)
            {
                for (int i = 0; i < dyc.Count; i++)
                {
                    DynamicObject row = dyc[i];
                    int barCodeRuleId = Convert.ToInt32(row["BarCodeRule_Id"]);
                    int auxProp = DynamicObjectUtils.Contains(row, "AuxPropIdToBar_Id") ? Convert.ToInt32(row["AuxPropIdToBar_Id"]) : 0;
                    string mtoNo = DynamicObjectUtils.Contains(row, "TRACKINGNUMBERToBar") ? Convert.ToString(row["TRACKINGNUMBERToBar"]) : string.Empty;
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.auxPropId == auxProp && u.mtoNo == mtoNo && u.barcodeboxrule == barCodeRuleId).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        row["FCaculateCountTobar"] = (caculateCountInfofind.index = caculateCountInfofind.index + 1) + "/" + caculateCountInfofind.caculateCount;
                    }
                }
            }

            // Mode 14 uses all four keys: barcode rule, material, auxiliary property and tracking
            // number.
            if (caculate == 14)
            {
                for (int i = 0; i < dyc.Count; i++)
                {
                    DynamicObject row = dyc[i];
                    int barCodeRuleId = Convert.ToInt32(row["BarCodeRule_Id"]);
                    int materialId = Convert.ToInt32(row["MaterialIdToBar_Id"]);
                    int auxProp = DynamicObjectUtils.Contains(row, "AuxPropIdToBar_Id") ? Convert.ToInt32(row["AuxPropIdToBar_Id"]) : 0;
                    string mtoNo = DynamicObjectUtils.Contains(row, "TRACKINGNUMBERToBar") ? Convert.ToString(row["TRACKINGNUMBERToBar"]) : string.Empty;
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.auxPropId == auxProp && u.mtoNo == mtoNo && u.materialId == materialId && u.barcodeboxrule == barCodeRuleId).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        row["FCaculateCountTobar"] = (caculateCountInfofind.index = caculateCountInfofind.index + 1) + "/" + caculateCountInfofind.caculateCount;
                    }
                }
            }

            // Mode 3 groups by material and compares the rule id as a string against bigRule
            // first, then midRule. A null rule id becomes an empty string, which matches an entry
            // only if that entry's rule string is also empty.
            if (caculate == 3)
            {
                for (int i = 0; i < dyc.Count(); i++)
                {
                    int materialId = Convert.ToInt32(dyc[i]["MaterialIdToBar_Id"]);
                    string barCodeRuleId = Convert.ToString(dyc[i]["BarCodeRule_Id"]);
                    string barCode = Convert.ToString(dyc[i]["BarCode"]);
                    // A match on bigRule always numbers the row, whether or not its barcode
                    // appears in a packaging entry.
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.materialId == materialId && u.bigRule == barCodeRuleId).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        caculateCountInfofind.index = caculateCountInfofind.index + 1;
                        dyc[i]["FCaculateCountTobar"] = caculateCountInfofind.index + "/" + caculateCountInfofind.caculateCount;
                    }
                    else
                    {
                        // This fallback is tried only when no bigRule group matched.
                        CaculateCountInfo caculateCountInfofinds = caculateCountInfos.Where(u => u.materialId == materialId && u.midRule == barCodeRuleId).FirstOrDefault();
                        
                        // A row counts toward a midRule group only when its barcode appears in no
                        // packaging entry. A barcode already found there is skipped and keeps its
                        // old text. This adds one database query per row that reaches this check.
                        if (caculateCountInfofinds != null && CheckBarcodeIsHaveBox(barCode)==false)
                        {
                            caculateCountInfofinds.index = caculateCountInfofinds.index + 1;
                            dyc[i]["FCaculateCountTobar"] = caculateCountInfofinds.index + "/" + caculateCountInfofinds.caculateCount;
                        }
                    }


                }
            }

            // Mode 6 works like mode 3, but groups by rule strings only. Material does not take
            // part in either lookup.
            if (caculate == 6)
            {
                for (int i = 0; i < dyc.Count(); i++)
                {
                    int materialId = Convert.ToInt32(dyc[i]["MaterialIdToBar_Id"]);
                    string barCodeRuleId = Convert.ToString(dyc[i]["BarCodeRule_Id"]);
                    // bigRule is matched first for every row. The barcode read on the next line is
                    // only used by the midRule fallback.
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.bigRule == barCodeRuleId).FirstOrDefault();
                    string barCode = Convert.ToString(dyc[i]["BarCode"]);
                    if (caculateCountInfofind != null)
                    {
                        caculateCountInfofind.index = caculateCountInfofind.index + 1;
                        dyc[i]["FCaculateCountTobar"] = caculateCountInfofind.index + "/" + caculateCountInfofind.caculateCount;
                    }
                    else
                    {
                        CaculateCountInfo caculateCountInfofinds = caculateCountInfos.Where(u => u.midRule == barCodeRuleId).FirstOrDefault();
                        if (caculateCountInfofinds != null && CheckBarcodeIsHaveBox(barCode) == false)
                        {
                            caculateCountInfofinds.index = caculateCountInfofinds.index + 1;
                            dyc[i]["FCaculateCountTobar"] = caculateCountInfofinds.index + "/" + caculateCountInfofinds.caculateCount;
                        }
                    }

                }
            }

            // Mode 9 follows the bigRule-then-midRule order of mode 3, with auxiliary property
            // added to both lookups.
            if (caculate == 9)
            {
                for (int i = 0; i < dyc.Count(); i++)
                {
                    int materialId = Convert.ToInt32(dyc[i]["MaterialIdToBar_Id"]);
                    int auxPropId = Convert.ToInt32(dyc[i]["AuxPropIdToBar_Id"]);
                    string barCodeRuleId = Convert.ToString(dyc[i]["BarCodeRule_Id"]);
                    string barCode = Convert.ToString(dyc[i]["BarCode"]);
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.materialId == materialId && u.bigRule == barCodeRuleId && u.auxPropId == auxPropId).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        caculateCountInfofind.index = caculateCountInfofind.index + 1;
                        dyc[i]["FCaculateCountTobar"] = caculateCountInfofind.index + "/" + caculateCountInfofind.caculateCount;
                    }
                    else
                    {
                        CaculateCountInfo caculateCountInfofinds = caculateCountInfos.Where(u => u.materialId == materialId && u.midRule == barCodeRuleId && u.auxPropId == auxPropId).FirstOrDefault();
                        if (caculateCountInfofinds != null && CheckBarcodeIsHaveBox(barCode) == false)
                        {
                            caculateCountInfofinds.index = caculateCountInfofinds.index + 1;
                            dyc[i]["FCaculateCountTobar"] = caculateCountInfofinds.index + "/" + caculateCountInfofinds.caculateCount;
                        }
                    }

                }
            }

            // Mode 12 follows the same bigRule-then-midRule order, keyed by rule string, auxiliary
            // property and tracking number.
            if (caculate == 12)
            {
                for (int i = 0; i < dyc.Count; i++)
                {
                    DynamicObject row = dyc[i];
                    string barCodeRuleId = Convert.ToString(row["BarCodeRule_Id"]);
                    string barCode = Convert.ToString(row["BarCode"]);
                    int auxProp = DynamicObjectUtils.Contains(row, "AuxPropIdToBar_Id") ? Convert.ToInt32(row["AuxPropIdToBar_Id"]) : 0;
                    string mtoNo = DynamicObjectUtils.Contains(row, "TRACKINGNUMBERToBar") ? Convert.ToString(row["TRACKINGNUMBERToBar"]) : string.Empty;
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.bigRule == barCodeRuleId && u.auxPropId == auxProp && u.mtoNo == mtoNo).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        row["FCaculateCountTobar"] = (caculateCountInfofind.index = caculateCountInfofind.index + 1) + "/" + caculateCountInfofind.caculateCount;
                    }
                    else
                    {
                        CaculateCountInfo caculateCountInfofinds = caculateCountInfos.Where(u => u.midRule == barCodeRuleId && u.auxPropId == auxProp && u.mtoNo == mtoNo).FirstOrDefault();
                        if (caculateCountInfofinds != null && CheckBarcodeIsHaveBox(barCode) == false)
                        {
                            row["FCaculateCountTobar"] = (caculateCountInfofinds.index = caculateCountInfofinds.index + 1) + "/" + caculateCountInfofinds.caculateCount;
                        }
                    }

                }
            }

            // Mode 15 follows the same order with every key: rule string, auxiliary property,
            // tracking number and material.
            if (caculate == 15)
            {
                for (int i = 0; i < dyc.Count; i++)
                {
                    DynamicObject row = dyc[i];
                    string barCodeRuleId = Convert.ToString(row["BarCodeRule_Id"]);
                    string barCode = Convert.ToString(row["BarCode"]);
                    int materialId = Convert.ToInt32(row["MaterialIdToBar_Id"]);
                    int auxProp = DynamicObjectUtils.Contains(row, "AuxPropIdToBar_Id") ? Convert.ToInt32(row["AuxPropIdToBar_Id"]) : 0;
                    string mtoNo = DynamicObjectUtils.Contains(row, "TRACKINGNUMBERToBar") ? Convert.ToString(row["TRACKINGNUMBERToBar"]) : string.Empty;
                    CaculateCountInfo caculateCountInfofind = caculateCountInfos.Where(u => u.bigRule == barCodeRuleId && u.auxPropId == auxProp && u.mtoNo == mtoNo && u.materialId == materialId).FirstOrDefault();
                    if (caculateCountInfofind != null)
                    {
                        row["FCaculateCountTobar"] = (caculateCountInfofind.index = caculateCountInfofind.index + 1) + "/" + caculateCountInfofind.caculateCount;
                    }
                    else
                    {
                        CaculateCountInfo caculateCountInfofinds = caculateCountInfos.Where(u => u.midRule == barCodeRuleId && u.auxPropId == auxProp && u.mtoNo == mtoNo && u.materialId == materialId).FirstOrDefault();
                        if (caculateCountInfofinds != null && CheckBarcodeIsHaveBox(barCode) == false)
                        {
                            row["FCaculateCountTobar"] = (caculateCountInfofinds.index = caculateCountInfofinds.index + 1) + "/" + caculateCountInfofinds.caculateCount;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Returns true when at least one packaging entry row has this barcode as its entry
        /// barcode, and false otherwise. The rule-based modes use it to keep packed barcodes out of
        /// their midRule groups.
        /// </summary>
        private bool CheckBarcodeIsHaveBox(string barcode) {
            bool flag = false;
            // The barcode is passed as the @barcode parameter, not concatenated into the SQL text.
            // Any character in it is therefore treated as data.
            string seletcsql = @"select * from t_UN_PackagingEntry where FENTRYBARCODE=@barcode;";
            List<SqlParam> parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@barcode", KDDbType.String, barcode));
            // Runs the query in the plug-in's own context and returns the matched rows as dynamic
            // objects. Only the number of rows is used afterwards.
            DynamicObjectCollection datas = DBUtils.ExecuteDynamicObject(base.Context, seletcsql, null, null, System.Data.CommandType.Text, parameters.ToArray());

            // A null result is treated the same as an empty one, so the method returns false.
            if (datas!=null&&datas.Count()>0)
            {
                flag = true;
            }

            return flag;
        }
    }

}

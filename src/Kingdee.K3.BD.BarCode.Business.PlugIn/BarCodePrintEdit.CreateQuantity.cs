/*
 * Works out, for each row of a barcode print form, how much of a source bill line can still get
 * barcodes and how many barcode, box, center-box and big-box labels the row needs, and fills lot
 * numbers from the source bill. CalcCanCreateQty and CheckCreateQty read the barcode system
 * parameters and subtract the quantity already created (GetCreatedQty or GetCreatedQtyByRule) from
 * the source quantity. The CalcCreateNumber methods and CalcPackCount derive FCreateNumber,
 * FMinPackCount and FCreateBoxNumber from one another. CenterCalcCreateNumber must run before
 * BigCalcCreateNumber when three-level packing counts big boxes from center boxes. The shared
 * fields _sFormId, barcodeSysParm, _isEditQty, listData, MergeID and the source ids must be set
 * before these methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.Core.SCM.STK;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel;
using Kingdee.K3.BD.BarCode.Core.DataModel.Metadata;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.Core.Services;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Const;
using Kingdee.BOS.Core.Filter;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Query;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.File;
using Kingdee.BOS.KDSerialization;
using Kingdee.BOS.Orm;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.SCM.ServiceHelper;
using Kingdee.BOS.ServiceHelper.DataEntity;
using Kingdee.BOS.SqlDom;
using Kingdee.K3.Core.BD.NewCode.Param;
using Kingdee.K3.BD.NewCode.Extension.DataModel;
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Looks up one FFIELDKEY from the barcode item entries for the given bill form. Forms
        /// listed in FORMIDTOENTRYMAINFIELD are matched on either of two barcode field keys. Those
        /// keys are read from FORMIDTOENTRYMAINFIELD and FORMIDTOENTRYMAINFIELD2, so the form id
        /// must be a key in both maps or the second indexer throws KeyNotFoundException. Every
        /// other form is matched by entry FID instead.
        /// </summary>
        private string GetMainFieldKey(Context ctx, string billFormId)
        {
            string sql = BarCodeConst.FORMIDTOENTRYMAINFIELD.ContainsKey(billFormId) ? "SELECT T0.FFIELDKEY FROM T_BD_BARCODEITEMENTRY T0\r\n                             INNER JOIN T_BD_BARCODEITEM T1 ON T0.FID=T1.FID\r\n                             WHERE (T1.FBARCODEFIELDKEY=@FBARCODEFIELDKEY OR T1.FBARCODEFIELDKEY=@FBARCODEFIELDKEYTWO) AND T0.FBILLFORMID=@billFormId;" : "SELECT T0.FFIELDKEY FROM T_BD_BARCODEITEMENTRY T0  where t0.FID=@MaterialId and t0.FBILLFORMID=@billFormId;";
            List<SqlParam> parameter = new List<SqlParam>();
            if (BarCodeConst.FORMIDTOENTRYMAINFIELD.ContainsKey(billFormId))
            {
                parameter.Add(new SqlParam("@FBARCODEFIELDKEY", KDDbType.String, BarCodeConst.FORMIDTOENTRYMAINFIELD[billFormId]));
                parameter.Add(new SqlParam("@FBARCODEFIELDKEYTWO", KDDbType.String, BarCodeConst.FORMIDTOENTRYMAINFIELD2[billFormId]));
            }
            else
            {
                // The FID is bound to the constant 4, so this branch only reads the entry rows of
                // the barcode item whose FID is 4.
                parameter.Add(new SqlParam("@MaterialId", KDDbType.Int32, 4));
            }
            parameter.Add(new SqlParam("@billFormId", KDDbType.String, billFormId));
            // ExecuteScalar takes the first column of the first row, with an empty string passed
            // as the fallback value.
            string FieldKey = DBUtils.ExecuteScalar<string>(ctx, sql, "", parameter.ToArray());
            return FieldKey;
        }

        /// <summary>
        /// Checks a table for a column by counting matching rows in the KSQL_USERCOLUMNS catalog
        /// view. The count is logged, and the method returns true when at least one row matches.
        /// Both names are bound as parameters and compared as given.
        /// </summary>
        private bool IsContainField(Context ctx, string tableName, string fieldName)
        {
            bool result = false;
            string sql = " SELECT count(1) FROM KSQL_USERCOLUMNS WHERE KSQL_COL_TABNAME =@tbName AND KSQL_COL_NAME IN (@fieldName) ";
            List<SqlParam> parameter = new List<SqlParam>();
            parameter.Add(new SqlParam("@tbName", KDDbType.String, tableName));
            parameter.Add(new SqlParam("@fieldName", KDDbType.String, fieldName));
            int count = DBUtils.ExecuteScalar<int>(base.Context, sql, 0, parameter.ToArray());
            BarCodeLog.Info("Barcode IsCreBarcode ", string.Format(ResManager.LoadKDString("单据体中是否包含自定义字段【FISCREBARCODE】字段{0}", "d7acf135203349b7", "APP_ISVPAAC2016062210550", new object[0]), count));
            if (count > 0)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Sets FISCREBARCODE to '1' on the source entry rows named in billCodeToSeqDic, which maps
        /// a bill number to its row sequence values. Each pair becomes one bracketed condition, and
        /// the conditions are joined with OR. For example, {"A01": ["1","2"]} becomes
        /// (T0.FBILLNO='A01' AND T1.FSEQ IN ('1','2')) when the field names are FBILLNO and FSEQ.
        /// Single quotes in bill numbers and sequences are doubled, and a null sequence becomes ''.
        /// An empty dictionary runs no SQL.
        /// </summary>
        private void UpdateIsCreBarcode(Context ctx, string headTableName, string entryTableName, string billNoFieldName, string seqFieldName, Dictionary<string, List<string>> billCodeToSeqDic)
        {
            StringBuilder whereStr = new StringBuilder();
            foreach (KeyValuePair<string, List<string>> item in billCodeToSeqDic)
            {
                // The builder is still empty before the first condition, so " OR " only goes
                // between conditions, never in front of the first one.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(whereStr))
                {
                    whereStr.Append(" OR ");
                }
                whereStr.AppendFormat(" (T0.{0}='{1}' AND T1.{2} IN ({3})) ", billNoFieldName, item.Key.Replace("'", "''"), seqFieldName, string.Join(",", item.Value.Select(seq => "'" + (seq ?? string.Empty).Replace("'", "''") + "'")));
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(whereStr))
            {
                string updateBillCodeSql = string.Empty;
                // Operation planning keeps its detail rows under T_SFC_OPERPLANNINGSEQ. That
                // branch therefore joins through the sequence table and matches on FDETAILID
                // rather than on FID and FENTRYID.
                if (headTableName.Equals("T_SFC_OPERPLANNING"))
                {
                    updateBillCodeSql = $"MERGE INTO {entryTableName} TA\r\n                                        USING (\r\n\t                                        SELECT FDETAILID  FROM {headTableName} T0\r\n                                                INNER JOIN T_SFC_OPERPLANNINGSEQ T2 ON T0.FID = T2.FID\r\n\t                                            INNER JOIN {entryTableName} T1 ON T1.FENTRYID = t2.FENTRYID\r\n                                            WHERE {whereStr}\r\n                                         ) TB ON (TA.FDETAILID=TB.FDETAILID)\r\n                                        WHEN MATCHED THEN \r\n                                        UPDATE SET TA.FISCREBARCODE='1'";
                }
                else
                {
                    updateBillCodeSql = $"MERGE INTO {entryTableName} TA\r\n                                        USING (\r\n\t                                        SELECT T1.FID, T1.FENTRYID  FROM {headTableName} T0\r\n\t                                          INNER JOIN {entryTableName} T1 ON T0.FID=T1.FID\r\n                                            WHERE {whereStr}\r\n                                         ) TB ON (TA.FID=TB.FID AND TA.FENTRYID=TB.FENTRYID)\r\n                                        WHEN MATCHED THEN \r\n                                        UPDATE SET TA.FISCREBARCODE='1'";
                }
                DBUtils.Execute(ctx, updateBillCodeSql);
            }
        }

        /// <summary>
        /// Runs only when the parameters turn on creation-quantity control. It reduces the row's
        /// FQty to what can still be created and keeps the original amount in FSourceQty so
        /// CheckCreateQty can recheck it later. For example, source 100 with 30 already created
        /// writes FCanCreateQty 70, FQty 70 and FSourceQty 100. The row must carry a bill number
        /// and a nonzero bill sequence, or it throws asking for those fields in the barcode rule.
        /// </summary>
        private void CalcCanCreateQty(int RowIndex, BarCodeSysParamsModel barcodecreatesysparam)
        {
            if (barcodecreatesysparam.FControlCreateNumber)
            {
                decimal sourceQty = Convert.ToDecimal(base.View.Model.GetValue("FQty", RowIndex));
                string BillCode = Convert.ToString(base.View.Model.GetValue("FBILLCODE", RowIndex));
                string BillSeq = Convert.ToString(base.View.Model.GetValue("FBILLSEQ", RowIndex));
                DynamicObject codeRule = base.View.Model.GetValue("FBARCODERULEToBill", RowIndex) as DynamicObject;
                // With no barcode rule on the row, the rule id stays 0 and is passed on as 0 to
                // GetCreatedQtyByRule.
                long bARCODERULE = 0L;
                if (codeRule != null)
                {
                    bARCODERULE = Convert.ToInt64(codeRule["Id"]);
                }
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(BillCode))
                {
                    throw new Exception(ResManager.LoadKDString("条码生成规则中必须添加【单据编号】字段!", "cee4617af5b84c12", "APP_ISVPAAC2016062210550", new object[0]));
                }
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(BillSeq) || BillSeq.Equals("0"))
                {
                    throw new Exception(ResManager.LoadKDString("条码生成规则中必须添加【单据行号】字段!", "19fbc253a64640f5", "APP_ISVPAAC2016062210550", new object[0]));
                }
                decimal qty = new decimal(0);
                // Isolation "1" or blank counts barcodes created under any rule. Any other value
                // counts only those created under this row's rule.
                if (barcodecreatesysparam.FCreateIsolation.Equals("1") || ObjectUtils.IsNullOrEmptyOrWhiteSpace(barcodecreatesysparam.FCreateIsolation))
                {
                    qty = GetCreatedQty(BillCode, BillSeq, barcodecreatesysparam.FGeneratorType);
                }
                else
                {
                    qty = GetCreatedQtyByRule(BillCode, BillSeq, bARCODERULE, barcodecreatesysparam.FGeneratorType);
                }
                decimal val4 = sourceQty - qty;
                base.View.Model.SetValue("FCanCreateQty", val4, RowIndex);
                base.View.Model.SetValue("FQty", val4, RowIndex);
                base.View.Model.SetValue("FSourceQty", sourceQty, RowIndex);
            }
        }

        /// <summary>
        /// Validates the row before creation when quantity control is on, and throws with a 1-based
        /// row number. FQty must be above zero and must not exceed FSourceQty minus the quantity
        /// already created. For example, FSourceQty 100, created 30 and FQty 80 gives 70 &lt; 80,
        /// so it throws. Parameters are loaded for the current organization and _sFormId only when
        /// the caller passes none.
        /// </summary>
        public void CheckCreateQty(int RowIndex, BarCodeSysParamsModel barcodecreatesysparam = null)
        {
            if (barcodecreatesysparam == null)
            {
                barcodecreatesysparam = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(base.Context, base.Context.CurrentOrganizationInfo.ID, _sFormId);
            }
            if (barcodecreatesysparam.FControlCreateNumber)
            {
                string BillCode = base.View.Model.GetValue("FBILLCODE", RowIndex).ToString();
                string BillSeq = base.View.Model.GetValue("FBILLSEQ", RowIndex).ToString();
                decimal FQty = Convert.ToDecimal(base.View.Model.GetValue("FQty", RowIndex));
                decimal FSourceQty = Convert.ToDecimal(base.View.Model.GetValue("FSourceQty", RowIndex));
                DynamicObject codeRule = base.View.Model.GetValue("FBARCODERULEToBill", RowIndex) as DynamicObject;
                long bARCODERULE = 0L;
                if (codeRule != null)
                {
                    bARCODERULE = Convert.ToInt64(codeRule["Id"]);
                }
                decimal qty = new decimal(0);
                // The same isolation rule as in CalcCanCreateQty chooses whether the created
                // quantity is counted across all rules or for this row's rule only.
                if (barcodecreatesysparam.FCreateIsolation.Equals("1") || ObjectUtils.IsNullOrEmptyOrWhiteSpace(barcodecreatesysparam.FCreateIsolation))
                {
                    qty = GetCreatedQty(BillCode, BillSeq, barcodecreatesysparam.FGeneratorType);
                }
                else
                {
                    qty = GetCreatedQtyByRule(BillCode, BillSeq, bARCODERULE, barcodecreatesysparam.FGeneratorType);
                }
                if (FQty <= 0)
                {
                    throw new Exception(string.Format(ResManager.LoadKDString("第【{0}】行，生成数量必须大于零！", "84111187b34f44be", "APP_ISVPAAC2016062210550", new object[0]), RowIndex + 1));
                }
                if (FSourceQty - qty < FQty)
                {
                    throw new Exception(string.Format(ResManager.LoadKDString("第【{0}】行，生成数量超过可生成数量！", "ca891099848e4078", "APP_ISVPAAC2016062210550", new object[0]), RowIndex + 1));
                }
            }
        }

        /// <summary>
        /// Keeps a running count per key in the caller's dictionary and returns the new value. The
        /// first call for a key yields 1, and each later call adds one. For example, calls with
        /// "X", "X", "Y" return 1, 2, 1. The dictionary is changed in place, so reusing it keeps
        /// numbering from earlier calls.
        /// </summary>
        public int GetBoxNumber(Dictionary<string, int> keyValues, string key)
        {
            if (keyValues.ContainsKey(key))
            {
                keyValues[key] = keyValues[key] + 1;
            }
            else
            {
                keyValues.Add(key, 1);
            }
            return keyValues[key];
        }

        /// <summary>
        /// Sums FQTY over every barcode already made for one bill number and row sequence.
        /// Generator type blank or "1" reads the barcode master table T_BD_BARCODEMAIN. Type "2"
        /// reads the print entry bill table. Zero is passed to ExecuteScalar as the fallback value.
        /// </summary>
        public decimal GetCreatedQty(string billNo, string entrySeq, string generatorType)
        {
            string sql = string.Empty;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(generatorType) || generatorType.Equals("1"))
            {
                sql = "select sum(FQTY) from T_BD_BARCODEMAIN where FBILLCODE=@billNo and FBILLSEQ=@entrySeq";
            }
            else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(generatorType) && generatorType.Equals("2"))
            {
                sql = "select sum(FQTY) from T_BD_BARCODEPRINTENTRYBILL where FBILLCODE=@billNo and FBILLSEQ=@entrySeq";
            }
            List<SqlParam> parameter = new List<SqlParam>();
            parameter.Add(new SqlParam("@billNo", KDDbType.String, billNo));
            parameter.Add(new SqlParam("@entrySeq", KDDbType.String, entrySeq));
            decimal qty = DBUtils.ExecuteScalar<decimal>(base.Context, sql, new decimal(0), parameter.ToArray());
            return qty;
        }

        /// <summary>
        /// Does the same as GetCreatedQty but also filters on the barcode rule. For type "2" it
        /// joins each print bill entry to its barcode rows and sums the barcode-row quantities
        /// where that rule was used. The rule id is bound as a string parameter.
        /// </summary>
        public decimal GetCreatedQtyByRule(string billNo, string entrySeq, long ruleId, string generatorType)
        {
            string sql = string.Empty;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(generatorType) || generatorType.Equals("1"))
            {
                sql = "select sum(FQTY) from T_BD_BARCODEMAIN where FBILLCODE=@billNo and FBILLSEQ=@entrySeq and FBARCODERULE=@ruleId";
            }
            else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(generatorType) && generatorType.Equals("2"))
            {
                sql = "SELECT SUM(t2.FQTY) FROM T_BD_BARCODEPRINTENTRYBILL t1\r\n                       INNER JOIN T_BD_BARCODEPRINTENTRYBAR t2\r\n                       ON t1.FENTRYID=t2.FENTRYID\r\n                       WHERE t1.FBILLCODE=@billNo  AND t1.FBILLSEQ=@entrySeq AND  t2.FBARCODERULE=@ruleId";
            }
            List<SqlParam> parameter = new List<SqlParam>();
            parameter.Add(new SqlParam("@billNo", KDDbType.String, billNo));
            parameter.Add(new SqlParam("@entrySeq", KDDbType.String, entrySeq));
            parameter.Add(new SqlParam("@ruleId", KDDbType.String, ruleId));
            decimal qty = DBUtils.ExecuteScalar<decimal>(base.Context, sql, new decimal(0), parameter.ToArray());
            return qty;
        }

        /// <summary>
        /// Works out how many barcodes and boxes a row needs. It reloads the system parameters on
        /// each call. Count rule "1" splits the quantity into minimum packs and rounds up. Any
        /// other rule makes one barcode for the whole quantity.
        /// </summary>
        private void CalcCreateNumber(int RowIndex)
        {
            decimal boxQty = Convert.ToDecimal(base.View.Model.GetValue("FBoxQty", RowIndex));
            BarCodeSysParamsModel barcodeSysParam = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(base.Context, base.Context.CurrentOrganizationInfo.ID, _sFormId);
            if (barcodeSysParam.CreateCountRule.Equals("1"))
            {
                decimal qty = Convert.ToDecimal(base.View.Model.GetValue("FQty", RowIndex));
                decimal minPackCount = new decimal(0);
                // A zero or negative quantity is treated as 1, so the division below always gives
                // at least one barcode.
                qty = ((qty <= 0) ? new decimal(1) : qty);
                // minPackCount is still 0 here, so the lookup on the material's first purchase
                // entry always runs. A null MinPackCount there counts as 1.
                if (minPackCount <= 0)
                {
                    DynamicObject material = base.View.Model.GetValue("FMaterialId", RowIndex) as DynamicObject;
                    if (material != null)
                    {
                        DynamicObjectCollection materialPurchases = material["MaterialPurchase"] as DynamicObjectCollection;
                        if (materialPurchases != null && materialPurchases.Count > 0)
                        {
                            DynamicObject materialPurchase = materialPurchases.FirstOrDefault();
                            if (materialPurchase != null)
                            {
                                minPackCount = ((materialPurchase["MinPackCount"] != null) ? Convert.ToDecimal(materialPurchase["MinPackCount"]) : new decimal(1));
                            }
                        }
                    }
                }
                // Falls back to the row's own FMinPackCount only when the material gave no
                // positive pack size. If that is not positive either, nothing is written.
                if (minPackCount <= 0)
                {
                    minPackCount = Convert.ToDecimal(base.View.Model.GetValue("FMinPackCount", RowIndex));
                }
                if (minPackCount > 0)
                {
                    // Convert.ToInt32 rounds to the nearest even number instead of truncating, so
                    // the comparison gives a true ceiling. For example, 10/4 = 2.5 rounds to 2,
                    // which is below 2.5, so the result is 3. 11/4 = 2.75 rounds to 3, which is
                    // not below 2.75, so it stays 3.
                    decimal Number = qty / minPackCount;
                    int CreateNumber = 0;
                    int NumberValue = Convert.ToInt32(Number);
                    if ((decimal)NumberValue < Number)
                    {
                        CreateNumber = NumberValue + 1;
                    }
                    else
                    {
                        CreateNumber = NumberValue;
                    }
                    // A box count is written only when a box holds more than one pack. For
                    // example, qty 10 with box 6 gives ceiling(10/6) = 2. Otherwise the count is
                    // 0.
                    if (boxQty > minPackCount)
                    {
                        decimal BoxCreateNumber = Math.Ceiling(qty / boxQty);
                        base.View.Model.SetValue("FCreateBoxNumber", BoxCreateNumber, RowIndex);
                    }
                    else
                    {
                        base.View.Model.SetValue("FCreateBoxNumber", 0, RowIndex);
                    }
                    base.View.Model.SetValue("FCreateNumber", CreateNumber, RowIndex);
                    base.View.Model.SetValue("FMinPackCount", minPackCount, RowIndex);
                    return;
                }
            }
            else
            {
                decimal qty2 = Convert.ToDecimal(base.View.Model.GetValue("FQty", RowIndex));
                decimal minPackCount2 = Convert.ToDecimal(base.View.Model.GetValue("FMinPackCount", RowIndex));
                // When the row has no pack size, the whole quantity is one pack, which matches the
                // single barcode written below.
                if (minPackCount2 <= 0)
                {
                    minPackCount2 = qty2;
                }
                base.View.Model.SetValue("FMinPackCount", minPackCount2, RowIndex);
                base.View.Model.SetValue("FCreateNumber", 1, RowIndex);
                // Because the box must hold more than the whole quantity, a positive quantity here
                // always gives one box. For example, qty 10 with box 12 gives ceiling(10/12) = 1.
                if (boxQty > qty2)
                {
                    decimal BoxCreateNumber2 = Math.Ceiling(qty2 / boxQty);
                    base.View.Model.SetValue("FCreateBoxNumber", BoxCreateNumber2, RowIndex);
                }
                else
                {
                    base.View.Model.SetValue("FCreateBoxNumber", 0, RowIndex);
                }
            }
        }

        /// <summary>
        /// Overridable hook with an empty body, so the base class adds nothing here.
        /// </summary>
        protected virtual void SetBillEntryValueExtend(DynamicObject souceBillDy, DynamicObject printBilEntry)
        {
        }

        /// <summary>
        /// Overridable hook with an empty body. The base class does nothing with the row index or
        /// detail object.
        /// </summary>
        protected virtual void CalcCreateNumberExtend(int RowIndex, DynamicObject detil)
        {
        }

        /// <summary>
        /// Does the reverse of CalcCreateNumber. When the user sets the barcode count, the pack
        /// size becomes quantity divided by that count without rounding. For example, qty 10 with 3
        /// barcodes gives about 3.333. A count of zero or less changes nothing, which also avoids
        /// dividing by zero.
        /// </summary>
        private void CalcPackCount(int RowIndex)
        {
            decimal qty = Convert.ToDecimal(base.View.Model.GetValue("FQty", RowIndex));
            decimal boxQty = Convert.ToDecimal(base.View.Model.GetValue("FBoxQty", RowIndex));
            int createNumber = Convert.ToInt32(base.View.Model.GetValue("FCreateNumber", RowIndex));
            if (createNumber > 0)
            {
                qty = ((qty <= 0) ? new decimal(1) : qty);
                decimal minPackCount = qty / createNumber;
                base.View.Model.SetValue("FMinPackCount", minPackCount, RowIndex);
                if (boxQty > minPackCount)
                {
                    decimal BoxCreateNumber = Math.Ceiling(qty / boxQty);
                    base.View.Model.SetValue("FCreateBoxNumber", BoxCreateNumber, RowIndex);
                }
                else
                {
                    base.View.Model.SetValue("FCreateBoxNumber", 0, RowIndex);
                }
            }
        }

        /// <summary>
        /// Recomputes the barcode count from the row's own FMinPackCount using the same rounding-up
        /// method as CalcCreateNumber, but with 64-bit integers. Nothing changes unless the pack
        /// size is positive.
        /// </summary>
        private void CalcCreateNumber2(int RowIndex)
        {
            decimal qty = Convert.ToDecimal(base.View.Model.GetValue("FQty", RowIndex));
            decimal minPackCount = Convert.ToDecimal(base.View.Model.GetValue("FMinPackCount", RowIndex));
            decimal boxQty = Convert.ToDecimal(base.View.Model.GetValue("FBoxQty", RowIndex));
            if (minPackCount > 0)
            {
                qty = ((qty <= 0) ? new decimal(1) : qty);
                decimal number = qty / minPackCount;
                long createNumber = 0L;
                long numberValue = Convert.ToInt64(number);
                if ((decimal)numberValue < number)
                {
                    createNumber = numberValue + 1;
                }
                else
                {
                    createNumber = numberValue;
                }
                // The shared _isEditQty flag is raised before FCreateNumber is written, not after.
                _isEditQty = true;
                base.View.Model.SetValue("FCreateNumber", createNumber, RowIndex);
                // This check uses >= where the other methods use >. With box 5 and pack 5, qty 12
                // gives ceiling(12/5) = 3 boxes here, while CalcPackCount would write 0.
                if (boxQty >= minPackCount)
                {
                    decimal BoxCreateNumber = Math.Ceiling(qty / boxQty);
                    base.View.Model.SetValue("FCreateBoxNumber", BoxCreateNumber, RowIndex);
                }
                else
                {
                    base.View.Model.SetValue("FCreateBoxNumber", 0, RowIndex);
                }
            }
        }

        /// <summary>
        /// Counts center boxes for three-level packing by rounding up. With create order "1" it
        /// divides the barcode count. For example, 25 barcodes with 10 per center box gives 3.
        /// Otherwise it divides FQTY. A center box quantity of zero or less clears the center
        /// count, the center box quantity and the big-box count. barcodeSysParm must already be
        /// loaded.
        /// </summary>
        private void CenterCalcCreateNumber(int RowIndex)
        {
            decimal centerBoxQty = Convert.ToDecimal(base.View.Model.GetValue("FCenterBoxQty", RowIndex));
            if (centerBoxQty > 0)
            {
                decimal number = new decimal(0);
                if (barcodeSysParm.FThreeLevelPacking && barcodeSysParm.FCreateOrder.Equals("1"))
                {
                    decimal FCreateNumber = Convert.ToDecimal(base.View.Model.GetValue("FCreateNumber", RowIndex));
                    number = FCreateNumber / centerBoxQty;
                }
                else
                {
                    decimal FQTY = Convert.ToDecimal(base.View.Model.GetValue("FQTY", RowIndex));
                    number = FQTY / centerBoxQty;
                }
                int fCenterCreateNumber = 0;
                int numberValue = Convert.ToInt32(number);
                if ((decimal)numberValue < number)
                {
                    fCenterCreateNumber = numberValue + 1;
                }
                else
                {
                    fCenterCreateNumber = numberValue;
                }
                base.View.Model.SetValue("FCenterCreateNumber", fCenterCreateNumber, RowIndex);
            }
            else
            {
                base.View.Model.SetValue("FCenterCreateNumber", 0, RowIndex);
                base.View.Model.SetValue("FCenterBoxQty", 0, RowIndex);
                base.View.Model.SetValue("FBigCreateNumber", 0, RowIndex);
            }
        }

        /// <summary>
        /// Counts big boxes by rounding up. With three-level packing and create order "1" it
        /// divides the center-box count, so CenterCalcCreateNumber must run first. For example, 3
        /// center boxes with 2 per big box gives 2. Otherwise it divides FQTY. Nothing is written
        /// unless the big box quantity is positive and FBigBoxRule is set. A base of zero or less
        /// writes 0.
        /// </summary>
        private void BigCalcCreateNumber(int RowIndex)
        {
            decimal centerResultQty = new decimal(0);
            if (barcodeSysParm.FThreeLevelPacking && barcodeSysParm.FCreateOrder.Equals("1"))
            {
                centerResultQty = Convert.ToDecimal(base.View.Model.GetValue("FCenterCreateNumber", RowIndex));
            }
            else
            {
                centerResultQty = Convert.ToDecimal(base.View.Model.GetValue("FQTY", RowIndex));
            }
            decimal bigBoxQty = Convert.ToDecimal(base.View.Model.GetValue("FBigBoxQty", RowIndex));
            if (bigBoxQty > 0 && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(base.View.Model.GetValue("FBigBoxRule", RowIndex)))
            {
                if (bigBoxQty > 0 && centerResultQty > 0)
                {
                    decimal number = centerResultQty / bigBoxQty;
                    int fBigCreateNumber = 0;
                    int numberValue = Convert.ToInt32(number);
                    if ((decimal)numberValue < number)
                    {
                        fBigCreateNumber = numberValue + 1;
                    }
                    else
                    {
                        fBigCreateNumber = numberValue;
                    }
                    base.View.Model.SetValue("FBigCreateNumber", fBigCreateNumber, RowIndex);
                }
                else
                {
                    base.View.Model.SetValue("FBigCreateNumber", 0, RowIndex);
                }
            }
        }

        /// <summary>
        /// Fills the row lot field named flotkey with lot numbers generated from the source bill.
        /// It returns early when the bill metadata lacks that field or the form is STK_Inventory.
        /// It then loads the source rows for _sourceId and _sourceEntryId, narrows them to the
        /// chosen entry, and generates lot masters from the lot code rule. Results are written back
        /// only when the whole batch succeeds.
        /// </summary>
        public void GetFlotBill(Context ctx, IDynamicFormView view, string flotkey)
        {
            string EntryKey = string.Empty;
            if (!_billFormMetaData.BusinessInfo.ContainsKey(flotkey))
            {
                return;
            }
            if (_sFormId == "STK_Inventory")
            {
                return;
            }
            FormMetadata metas = (FormMetadata)MetaDataServiceHelper.Load(base.Context, _sFormId, true);
            if (_isFromBill == 1 && metas.BusinessInfo.GetEntity(_sEntityKey) != null)
            {
                EntryKey = metas.BusinessInfo.GetEntity(_sEntityKey).EntryName;
            }
            // When listData has rows, the entry table of the first row's entity replaces the one
            // taken from _sEntityKey.
            if (this.listData != null && this.listData.Count > 0)
            {
                string EntityKey = this.listData[0].EntryEntityKey;
                if (!string.IsNullOrWhiteSpace(EntityKey) && metas.BusinessInfo.GetEntity(EntityKey) != null)
                {
                    EntryKey = metas.BusinessInfo.GetEntity(EntityKey).EntryName;
                }
            }
            LotField lotField = _billFormMetaData.BusinessInfo.GetField(flotkey) as LotField;
            ExtendedDataEntitySet extendedDataEntities = new ExtendedDataEntitySet();
            DynamicObject[] array = GetSourceBillData(_billFormMetaData, new List<string>(), _sourceId, _sourceEntryId);
            GetEnrtysfilterEntryIds(EntryKey, array);
            extendedDataEntities.Parse(array, _billFormMetaData.BusinessInfo);
            ExtendedDataEntity[] arrs1 = extendedDataEntities.FindByEntityKey(lotField.EntityKey);
            ExtendedDataEntity[] FilterDataEntity;
            DynamicObject barcodeRule = base.View.Model.GetValue("FBarCodeRule") as DynamicObject;
            if (barcodeRule != null && barcodeRule.Contains("FPrintSummaryEntry") && System.Convert.ToBoolean(barcodeRule["FPrintSummaryEntry"]))
            {
                // For summary printing, only source entities whose Id appears in MergeID are kept,
                // in their original order. The array is sized to the MergeID count.
                FilterDataEntity = new ExtendedDataEntity[MergeID.Count()];
                int s1 = 0;
                foreach (var item in arrs1)
                {
                    if (MergeID.Contains(System.Convert.ToString(item.DataEntity["Id"])))
                    {
                        FilterDataEntity[s1++] = item;
                    }
                }
            }
            else
            {
                FilterDataEntity = arrs1;
            }

            CodeAppResult Result = StockServiceHelper.GenerateLotMasterByCodeRule(ctx, _billFormMetaData.BusinessInfo, lotField, FilterDataEntity);
            {
                if (Result.AllDataRight)
                {
                    List<KeyValuePair<int, string[]>> codenumbers = Result.CodeNumbers;
                    for (int i = 0; i < codenumbers.Count; i++)
                    {
                        KeyValuePair<int, string[]> KeyValuePair = codenumbers[i];
                        // Code result i is written to print row i. An existing lot value is left
                        // in place, and a result with no numbers is skipped. Only the first number
                        // of each result is used.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(KeyValuePair.Value))
                        {
                            DynamicObject _entityDataObject = (base.View.Model.GetValue(flotkey, i) as DynamicObject);
                            if (_entityDataObject == null)
                            {
                                base.View.Model.SetItemValueByNumber(flotkey, codenumbers[i].Value[0], i);
                            }
                        }
                    }
                    // The field is refreshed once after all rows are set, so the view shows the
                    // new lot values.
                    view.UpdateView(flotkey);
                }
            }
        }
    }

}

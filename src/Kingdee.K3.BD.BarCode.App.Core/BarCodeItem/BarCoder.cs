/*
 * Manages the barcode pool table T_BD_BARCODEPOOL, where FPRINTID holds a print key that groups
 * rows. CreateBarCodePool writes one row per barcode row under a key, and DeleteBarCodePool
 * removes one key's rows. DeleteBarCodePoolAtRegularTime removes unprinted rows more than a day
 * old. CreatePackageBarCode just passes its arguments to the service helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Core;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    /// <summary>
    /// 条码池：按打印键暂存待打印的条码行（T_BD_BARCODEPOOL）
    /// </summary>
    public class BarCoder
    {
        /// <summary>
        /// 删除一天前仍未打印的条码池资源
        /// </summary>
        public void DeleteBarCodePoolAtRegularTime(Context ctx)
        {
            // A null FPRINTCOUNT counts as not printed. The cutoff is the server's current time
            // minus 24 hours, not the start of a day.
            DBUtils.Execute(ctx, "DELETE FROM T_BD_BARCODEPOOL WHERE COALESCE(FPRINTCOUNT,0)=0 AND FCREATEDATE < @date",
                new List<SqlParam> { new SqlParam("@date", KDDbType.DateTime, DateTime.Now.AddDays(-1)) });
        }

        /// <summary>
        /// 删除某打印键的条码池资源
        /// </summary>
        public void DeleteBarCodePool(Context ctx, string key)
        {
            DBUtils.Execute(ctx, "DELETE FROM T_BD_BARCODEPOOL WHERE FPRINTID=@key", new List<SqlParam> { new SqlParam("@key", KDDbType.String, key) });
        }

        /// <summary>
        /// 把条码行按同名列写入条码池（每行一条，FPRINTSEQ 为行序）
        /// </summary>
        public void CreateBarCodePool(Context ctx, string key, DynamicObject[] rows, List<Field> rowFields, FormMetadata poolMetadata,
            DynamicObjectType poolType, List<Field> poolFields, string fieldNames)
        {
            // fieldNames is a comma-separated list of column names; empty items and names ending
            // in _Text are dropped. Example: "FBARCODE,FLOT,FLOT_Text," gives FBARCODE and FLOT.
            var columns = fieldNames.Split(',').Where(c => c.Length > 0 && !c.EndsWith("_Text")).ToList();
            // FPRINTSEQ counts from 1 in the order of rows.
            int seq = 0;
            foreach (DynamicObject row in rows)
            {
                // Each row takes one new id from the table's sequence.
                var pars = new List<SqlParam> { new SqlParam("@FID", KDDbType.Int64, Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IDBService>().GetSequenceInt64(ctx, "T_BD_BARCODEPOOL", 1)[0]),
                    new SqlParam("@FPRINTID", KDDbType.String, key), new SqlParam("@FPRINTSEQ", KDDbType.Int32, ++seq),
                    new SqlParam("@FCREATEDATE", KDDbType.DateTime, DateTime.Now) };
                foreach (string column in columns)
                {
                    // A column with no matching row field (compared without regard to case) is
                    // left out of the insert, not written as null.
                    Field field = rowFields.FirstOrDefault(f => string.Equals(f.FieldName, column, StringComparison.OrdinalIgnoreCase));
                    if (field == null) continue;
                    // Base-data fields write their _Id value; other fields write their value.
                    object value = row[field is BaseDataField ? field.PropertyName + "_Id" : field.PropertyName];
                    // int and long values are bound as Int64; everything else, null included, as
                    // String.
                    pars.Add(new SqlParam("@" + column, value is long || value is int ? KDDbType.Int64 : KDDbType.String, value));
                }
                // Column names come from the parameter names with the @ removed, so names and
                // values stay in the same order, with the four fixed columns first.
                string names = string.Join(",", pars.Select(p => p.Name.Substring(1)));
                DBUtils.Execute(ctx, string.Format("INSERT INTO T_BD_BARCODEPOOL ({0}) VALUES ({1})", names, string.Join(",", pars.Select(p => p.Name))), pars);
            }
        }

        /// <summary>
        /// 为一组条码生成一个箱码（见 BarCodeCreateServiceHelper.CreatePackageBarCode）
        /// </summary>
        public BarCodeCreateResult CreatePackageBarCode(Context ctx, BusinessInfo info, ExtendedDataEntity row, string formId, Dictionary<string, decimal> children)
        {
            return BarCodeCreateServiceHelper.CreatePackageBarCode(ctx, info, row, formId, children);
        }
    }
}

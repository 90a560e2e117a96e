// Stand-in of the K3 Cloud platform and its supply-chain module: the services the print bill calls beside the data ones.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm
{
    public static class OperateOptionUtils
    {
        public static void SetCacheMetadata(Kingdee.BOS.Orm.OperateOption option, bool value) { }
        public static void SetIgnoreWarning(Kingdee.BOS.Orm.OperateOption option, bool value) { }
    }

    public class OperateOption
    {
        public static OperateOption Create() { return new OperateOption(); }
        public void SetIgnoreInteractionFlag(bool value) { }
        public void AddInteractionFlag(string flag) { }
    }

    public static class OrmUtils
    {
        public static object GetPrimaryKeyValue(DynamicObject obj, bool throwOnNull) { return obj["Id"]; }

        /// <summary>A copy of the object and its entry rows; the keys are cleared when asked.</summary>
        public static object Clone(DynamicObject source, bool onlyDbProperty, bool clearPrimaryKeyValue)
        {
            var copy = new DynamicObject(source.DynamicObjectType);
            foreach (var p in source.DynamicObjectType.Properties)
            {
                if (source[p.Name] is DynamicObjectCollection rows)
                {
                    var target = (DynamicObjectCollection)copy[p.Name];
                    foreach (var row in rows) target.Add((DynamicObject)Clone(row, onlyDbProperty, clearPrimaryKeyValue));
                }
                else copy[p.Name] = source[p.Name];
            }
            foreach (var extra in new[] { "Id", "Seq" }) copy[extra] = source[extra];
            if (clearPrimaryKeyValue) copy["Id"] = 0L;
            return copy;
        }
    }
}

namespace Kingdee.BOS.Core
{
}

namespace Kingdee.BOS.KDThread
{
    public class AsynResult
    {
        public bool Success { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>Runs a background task; the stand-in runs it at once and then its callback.</summary>
    public static class MainWorker
    {
        public static void QuequeTask(Context ctx, Action task, Action<AsynResult> callback)
        {
            var result = new AsynResult { Success = true };
            try { task(); }
            catch (Exception ex) { result.Success = false; result.Exception = ex; }
            callback?.Invoke(result);
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class DBServiceHelper
    {
        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] ps) { return DBUtils.ExecuteScalar(ctx, sql, defaultValue, ps); }

        /// <summary>Fills each base-data property of the objects from its id ("Prop_Id").</summary>
        public static void LoadReferenceObject(Context ctx, DynamicObject[] objects, DynamicObjectType type, bool onlyDbProperty)
        {
            var entity = MetadataStore.FormIds().Select(id => MetadataStore.Load(id).BusinessInfo).SelectMany(i => i.Entrys).FirstOrDefault(e => e.DynamicObjectType == type);
            if (entity == null) return;
            foreach (var obj in objects)
            {
                foreach (var field in entity.Fields.OfType<BaseDataField>()) DataStore.SetFieldValue(obj, field, obj[field.PropertyName + "_Id"]);
            }
        }

        public static string[] CreateTemporaryTableName(Context ctx, int count)
        {
            return Enumerable.Range(0, count).Select(i => "TMP" + Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant()).ToArray();
        }

        /// <summary>Creates the table by the statement and inserts the rows of the data table.</summary>
        public static void BulkInserts(Context ctx, string dbRouteKey, string createSql, DataTable data)
        {
            DBUtils.Execute(ctx, createSql);
            foreach (DataRow row in data.Rows)
            {
                var ps = data.Columns.Cast<DataColumn>().Select(c => new SqlParam("@" + c.ColumnName, c.DataType == typeof(string) ? KDDbType.String : KDDbType.Int64, row[c])).ToArray();
                Database.Execute(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", data.TableName, string.Join(",", data.Columns.Cast<DataColumn>().Select(c => c.ColumnName)), string.Join(",", ps.Select(p => p.Name))), ps);
            }
        }

        public static void DeleteTemporaryTableName(Context ctx, string[] tableNames)
        {
            foreach (var name in tableNames) Database.Execute("DROP TABLE IF EXISTS " + name);
        }
    }

    public static class PrintServiceHelper
    {
        public static Kingdee.BOS.Core.NotePrint.PrintTemplateSetting GetPrintTemplateSetting(Context ctx, string formId, long userId)
        {
            return new Kingdee.BOS.Core.NotePrint.PrintTemplateSetting();
        }
    }
}

namespace Kingdee.BOS.Core.NotePrint
{
    /// <summary>A user's print template settings: no template is turned off for a user here.</summary>
    public class PrintTemplateSetting
    {
        public bool NoteTemplateEnable(string templateId) { return true; }
    }
}

namespace Kingdee.BOS.Core.Bill
{
    using Kingdee.BOS.Core.DynamicForm;

    public static class AssociatedCopyRowUtil
    {
        /// <summary>Copies an entry row to a new row at the position (the source row's values, a new row key).</summary>
        public static void CopyRow(IDynamicFormView view, string entityKey, int srcIndex, int insertIndex, bool copyLink)
        {
            var entity = view.BusinessInfo.GetEntity(entityKey);
            var source = view.Model.GetEntityDataObject(entity, srcIndex);
            view.Model.InsertEntryRow(entityKey, insertIndex);
            var target = view.Model.GetEntityDataObject(entity, insertIndex);
            foreach (var p in entity.DynamicObjectType.Properties) target[p.Name] = source[p.Name];
            foreach (var field in entity.Fields.OfType<BaseDataField>()) target[field.PropertyName + "_Id"] = source[field.PropertyName + "_Id"];
        }
    }
}

namespace Kingdee.BOS.FileServer.Core.Object
{
    public class TFileInfo
    {
        public string FileId { get; set; }
        public Context CTX { get; set; }
    }
}

namespace Kingdee.BOS.FileServer.ProxyService
{
    /// <summary>No file server is set up beside the stand-in: a file has no data.</summary>
    public class UpDownloadService
    {
        public byte[] GetFileData(Kingdee.BOS.FileServer.Core.Object.TFileInfo fileInfo) { return null; }
    }
}

namespace Kingdee.K3.Core.BD.ServiceArgs
{
    public class GetUnitConvertRateArgs
    {
        public long PrimaryKey { get; set; }
        public long MasterId { get; set; }
        public long SourceUnitId { get; set; }
        public long DestUnitId { get; set; }
    }
}

namespace Kingdee.K3.Core.BD
{
    public class UnitConvert
    {
        public decimal ConvertNumerator { get; set; } = 1;
        public decimal ConvertDenominator { get; set; } = 1;
        public decimal ConvertQty(decimal qty, string unitPrecision) { return qty * ConvertNumerator / ConvertDenominator; }
    }
}

namespace Kingdee.K3.Core.SCM.STK
{
    public class CodeAppResult
    {
        public bool AllDataRight { get; set; }
        public List<KeyValuePair<int, string[]>> CodeNumbers { get; set; } = new List<KeyValuePair<int, string[]>>();
    }
}

namespace Kingdee.K3.SCM.ServiceHelper
{
    using Kingdee.K3.Core.BD;
    using Kingdee.K3.Core.BD.ServiceArgs;
    using Kingdee.K3.Core.SCM.STK;

    /// <summary>Stand-in of the K3 Cloud base-data unit service: a unit converts to itself one to one; other pairs by T_BD_UNITCONVERTRATE.</summary>
    public static class UnitConvertServiceHelper
    {
        public static UnitConvert GetUnitConvertRate(Context ctx, GetUnitConvertRateArgs args)
        {
            var rate = new UnitConvert();
            if (args.SourceUnitId == args.DestUnitId) return rate;
            var row = Database.Query("SELECT FCONVERTNUMERATOR, FCONVERTDENOMINATOR FROM T_BD_UNITCONVERTRATE WHERE FCURRENTUNITID=@s AND FDESTUNITID=@d",
                new[] { new SqlParam("@s", KDDbType.Int64, args.SourceUnitId), new SqlParam("@d", KDDbType.Int64, args.DestUnitId) });
            if (row.Rows.Count > 0) { rate.ConvertNumerator = Convert.ToDecimal(row.Rows[0][0]); rate.ConvertDenominator = Convert.ToDecimal(row.Rows[0][1]); }
            return rate;
        }
    }

    public class InventoryData
    {
        public decimal BaseQty { get; set; }
        public decimal BaseLockQty { get; set; }
    }

    /// <summary>Stand-in of the K3 Cloud stock service.</summary>
    public static class StockServiceHelper
    {
        /// <summary>No lot coding rule is set up beside the stand-in: no lot numbers are made.</summary>
        public static CodeAppResult GenerateLotMasterByCodeRule(Context ctx, BusinessInfo info, Field lotField, ExtendedDataEntity[] rows)
        {
            return new CodeAppResult { AllDataRight = false };
        }

        /// <summary>The stock of an inventory row (T_STK_INVENTORY by FID).</summary>
        public static List<InventoryData> GetInventoryDatas(Context ctx, string inventoryId, long orgId)
        {
            var rows = Database.Query("SELECT FBASEQTY, FBASELOCKQTY FROM T_STK_INVENTORY WHERE FID=@id", new[] { new SqlParam("@id", KDDbType.String, inventoryId) });
            return rows.Rows.Cast<DataRow>().Select(r => new InventoryData { BaseQty = Convert.ToDecimal(r[0]), BaseLockQty = Convert.ToDecimal(r[1]) }).ToList();
        }
    }
}

namespace Kingdee.BOS.Collections.Generic
{
    /// <summary>The platform's list of objects to write.</summary>
    public class ForWriteList<T> : System.Collections.Generic.List<T> { }
}

namespace Kingdee.K3.FIN.ServiceHelper
{
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Kingdee.BOS;
    using Kingdee.BOS.App.Data;

    public static class CommonServiceHelper
    {
        /// <summary>The organisations where the user holds the permission item on the form; permission checks grant: all of them.</summary>
        public static List<long> GetPermissionOrgIdList(Context ctx, string formId, string permissionItemId)
        {
            return Database.Query("SELECT FORGID FROM T_ORG_ORGANIZATIONS ORDER BY FORGID").Rows.Cast<DataRow>().Select(r => System.Convert.ToInt64(r[0])).ToList();
        }
    }

    public static class SupplierServiceHelper
    {
        /// <summary>The suppliers (of those organisations) whose portal users include the user (T_SCP_USERDATA by supplier master id).</summary>
        public static List<long> GetSupplierIdsByUserIdAndOrgIds(Context ctx, long userId, List<long> orgIds)
        {
            var sql = "SELECT S.FSUPPLIERID FROM T_BD_SUPPLIER S INNER JOIN T_SCP_USERDATA U ON U.FSUPPLIERID=S.FMASTERID WHERE U.FUSERID=@user AND S.FUSEORGID IN (" + string.Join(",", orgIds) + ")";
            return Database.Query(sql, new[] { new SqlParam("@user", KDDbType.Int64, userId) }).Rows.Cast<DataRow>().Select(r => System.Convert.ToInt64(r[0])).ToList();
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    using System.Linq;
    using Kingdee.BOS.App.Data;
    using Kingdee.BOS.Core.Metadata;
    using Kingdee.BOS.Orm.DataEntity;

    public static class FlexServiceHelper
    {
        /// <summary>The id of the stored flex value combination with the same values as the data, 0 when there is none.</summary>
        public static long GetFlexDataId(Context ctx, DynamicObject flexData, string formId)
        {
            var head = MetadataStore.Load(formId ?? "BD_FLEXVALUESDETAIL").BusinessInfo.Entrys[0];
            var fields = head.Fields.Where(f => f.FieldName != null).ToList();
            var ps = fields.Select(f => new SqlParam("@" + f.FieldName, KDDbType.String, DataStore.ValueOf(flexData, f))).ToArray();
            var where = fields.Count == 0 ? "1=0" : string.Join(" AND ", fields.Select(f => "CAST(" + f.FieldName + " AS varchar)=@" + f.FieldName));
            return System.Convert.ToInt64(Database.Scalar("SELECT MIN(" + head.EntryPkFieldName + ") FROM " + head.TableName + " WHERE " + where, ps) ?? 0L);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 条码公共服务
    /// </summary>
    public static class BarCodeCommonServiceHelper
    {
        /// <summary>
        /// 条码系统参数表单标识
        /// </summary>
        public const string BarCodeParameterFormId = "BD_BarCodeParameter";

        /// <summary>
        /// 获取单据有效（未禁用）的套打模板，作为下拉列表项
        /// </summary>
        public static List<EnumItem> GetValidNoteTemplatesByBillId(Context ctx, string formId)
        {
            string sql = "SELECT FID, FNAME FROM T_META_NOTETEMPLATE WHERE FFORMID=@FFORMID AND FFORBIDSTATUS='A' ORDER BY FID";
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam("@FFORMID", KDDbType.String, formId))
                .Select(t => new EnumItem { Value = Convert.ToString(t["FID"]), Caption = new LocaleValue(Convert.ToString(t["FNAME"]), ctx.UserLocale.LCID) })
                .ToList();
        }

        /// <summary>
        /// 单据名称只能选择设置了条码属性的单据
        /// </summary>
        public static void GetBarCodeBillFilter(Context ctx, BaseDataField field)
        {
            field.Filter = "FID IN (SELECT FBILLFORMID FROM T_BD_BARCODEITEMENTRY)";
        }

        /// <summary>
        /// 按内码加载单据（含分录）
        /// </summary>
        public static IEnumerable<DynamicObject> LoadBillData(Context ctx, string formId, long id)
        {
            string pk = MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo.Entrys[0].EntryPkFieldName;
            return BusinessDataServiceHelper.Load(ctx, formId, null, OQLFilter.CreateHeadEntityFilter(string.Format("{0}={1}", pk, id)));
        }

        /// <summary>
        /// 获取组织的条码系统参数：单据参数分录中该单据的行优先，其余取表头
        /// </summary>
        public static BarCodeSysParamsModel GetBarCodeBillSystemParameters(Context ctx, long orgId, string formId)
        {
            DynamicObject parameter = SystemParameterServiceHelper.Load(ctx, orgId, 0, BarCodeParameterFormId);
            DynamicObject billParameter = ((DynamicObjectCollection)parameter["BillParameterEntity"])
                .FirstOrDefault(row => !string.IsNullOrEmpty(formId) && Convert.ToString(row["BillName_Id"]) == formId);
            BarCodeSysParamsModel model = new BarCodeSysParamsModel();
            foreach (var property in typeof(BarCodeSysParamsModel).GetProperties())
            {
                object value = billParameter?[property.Name] ?? parameter[property.Name];
                property.SetValue(model, property.PropertyType == typeof(bool) ? (object)Convert.ToBoolean(value ?? false) : Convert.ToString(value));
            }
            return model;
        }
    }
}

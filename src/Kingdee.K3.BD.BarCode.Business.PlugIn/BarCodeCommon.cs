/*
 * Static helper that asks the permission service whether the user in the given context passes a
 * function permission check on a form, returning only the pass flag.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码功能公共方法
    /// </summary>
    public class BarCodeCommon
    {
        /// <summary>
        /// 验证权限
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="formId"></param>
        /// <param name="permissionId"></param>
        /// <returns></returns>
        public static bool CheckPermission(Context ctx, string formId, string permissionId)
        {
            // Only the form id is filled into the business object passed to the check.
            var result = PermissionServiceHelper.FuncPermissionAuth(ctx, new BusinessObject() { Id = formId }, permissionId);
            return result.Passed;
        }
    }
}

/*
 * Save-operation service plugin that checks each saved scan material-management record inside the
 * save transaction, according to its Dimensionality. A value of 1 checks material entries, 2
 * checks material attribute entries and 3 checks material group entries. For the chosen dimension,
 * the selected ids are collected and CheckList throws on an empty list or a repeated id, which
 * stops the save.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [HotUpdate]
    [Description("条码扫描物料管理-保存操作服务插件")]
    public class ScanMatManagementPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            // Every record is checked before the base handler runs; the first exception ends the
            // loop and the operation.
            foreach (DynamicObject data in e.DataEntitys)
            {
                Confirm(data);
            }
            base.BeginOperationTransaction(e);
        }

        /// <summary>
        /// 保存时规则校验
        /// </summary>
        /// <param name="data"></param>
        public void Confirm(DynamicObject data)
        {
            int id = Convert.ToInt32(data["Id"]);
            // Any Dimensionality other than 1, 2 or 3 matches no branch, so no check runs.
            var Dimensionality = data["Dimensionality"].ToString();
            List<string> list = new List<string>();
            if (Dimensionality == "1")
            {
                DynamicObjectCollection entity = (DynamicObjectCollection)data["FEntity"];
                // Rows whose id is empty or 0 count as unselected and are dropped before checking.
                list = entity.Where(u => Convert.ToString(u["MaterialId_Id"]) != "" && Convert.ToString(u["MaterialId_Id"]) != "0").Select(u => Convert.ToString(u["MaterialId_Id"])).ToList();
                CheckList(list, ResManager.LoadKDString("物料", "38e671142c444757", "APP_ISVPAAC2016062210550"));
            }
            if (Dimensionality == "2")
            {
                DynamicObjectCollection entity = (DynamicObjectCollection)data["Entityattribute"];
                list = entity.Where(u => Convert.ToString(u["ErpClsID"]) != "" && Convert.ToString(u["ErpClsID"]) != "0").Select(u => Convert.ToString(u["ErpClsID"])).ToList();
                CheckList(list, ResManager.LoadKDString("物料属性", "8de76bacd912419c", "APP_ISVPAAC2016062210550"));
            }
            if (Dimensionality == "3")
            {
                DynamicObjectCollection entity = (DynamicObjectCollection)data["EntityGroup"];
                list = entity.Where(u => Convert.ToString(u["FMaterialGroup_Id"]) != "" && Convert.ToString(u["FMaterialGroup_Id"]) != "0").Select(u => Convert.ToString(u["FMaterialGroup_Id"])).ToList();
                CheckList(list, ResManager.LoadKDString("物料分组", "448c6c41ca4845bb", "APP_ISVPAAC2016062210550"));
            }
        }

        private void CheckList(List<string> entryList, string Dimensionality)
        {
            // An empty list throws with the dimension label placed before the message, such as the
            // material-group label when no group row is filled.
            if (entryList.Count() <= 0) throw new Exception(Dimensionality + ResManager.LoadKDString("不可以为空，请核实", "0195d561b75b4dfd", "APP_ISVPAAC2016062210550"));
            {
                List<string> objList = new List<string>();
                // The first repeated id throws; for example, 5, 7, 5 fails at the third entry.
                entryList.ForEach(X =>
                {
                    if (objList.Contains(X)) throw new Exception(ResManager.LoadKDString("同一表单中不允许选择相同的", "56b42cf67ef54328", "APP_ISVPAAC2016062210550") + Dimensionality);
                    objList.Add(X);
                });
            }
        }
    }
}

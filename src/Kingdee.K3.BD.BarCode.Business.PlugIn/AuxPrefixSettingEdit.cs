/*
 * Maintains the single auxiliary-property prefix setting bill. An entry toolbar button refills the
 * FEntity grid with every auxiliary property. Because the refill deletes any existing rows, it
 * first asks for confirmation when the grid is not empty. BeforeSave cancels the save when another
 * record already exists in T_UN_AUXPREFIXSETTING, or when every row's FPrefix is blank.
 */
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 辅助属性前缀设置插件
    /// </summary>
    [Description("辅助属性前缀设置表单插件")]
    public class AuxPrefixSettingEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 分录条码按钮点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            // Keys are compared upper-cased, so "tbGetAux" and "TBGETAUX" both start the refill.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBGETAUX":
                    SetAuxValueCheck();//获取辅助属性
                    break;
            }
            base.EntryBarItemClick(e);
        }
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);
            object pkValue = this.View.Model.GetPKValue();

            // A new, unsaved bill has no key, so 0 is used and every stored row counts as another
            // record. For a saved bill with key 1001, only rows whose FID differs from 1001 count.
            object sFID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(pkValue) ? 0
                            : pkValue;
            string HaveSchemeLinkSql = "select count(1) from T_UN_AUXPREFIXSETTING where FID <> @strWhere";
            var paras = new List<SqlParam>();
            paras.Add(new SqlParam("@strWhere", KDDbType.String, sFID));
            int iRst = DBUtils.ExecuteScalar<int>(this.Context, HaveSchemeLinkSql, 0, paras.ToArray());
            // The prefix check below still runs after this check cancels, so one save can show two
            // error messages.
            if (iRst > 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("仅允许存在一个“辅助属性前缀设置”数据", "dcf30ef0e4aa405b", "APP_ISVPAAC2016062210550"));
                e.Cancel = true;
            }
            //验证
            bool bool_isAllNull = true;
            int entryRowCount = this.View.Model.GetEntryRowCount("FEntity");
            // One non-blank prefix is enough. Rows with prefixes "", " " and "A" pass, because
            // whitespace counts as blank and "A" does not; if every prefix is blank, the save is
            // cancelled.
            for (int i = 0; i < entryRowCount; i++)
            {
                string prefix = Convert.ToString(this.View.Model.GetValue("FPrefix", i));
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(prefix))
                {
                    bool_isAllNull = false;//辅助属性前缀均为空时不允许保存
                }
            }
            if (bool_isAllNull)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("至少填写一个辅助属性前缀", "806329b50f92462b", "APP_ISVPAAC2016062210550"));
                e.Cancel = true;
            }
        }
        #region 私有方法
        private void SetAuxValueCheck()
        {
            // SetAuxValue deletes every existing row, so a non-empty grid gets a Yes/No prompt.
            // The refill then runs inside the callback, only after the user answers Yes.
            var rowCount = this.Model.GetEntryRowCount("FEntity");
            if (rowCount > 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("当前分录已有数据，是否继续", "6ec779f5e8cf42c4", "APP_ISVPAAC2016062210550"),
                MessageBoxOptions.YesNo, (result) =>
                {
                    if (result == MessageBoxResult.Yes)
                    {
                        SetAuxValue();
                    }
                });
            }
            else
            {
                SetAuxValue();
            }
        }
        /// <summary>
        /// 获取辅助属性
        /// </summary>
        private void SetAuxValue()
        {
            // Loads all auxiliary-property records with no filter or sort. The grid is cleared
            // first so that each new row's index matches k: with three properties, rows 0, 1 and 2
            // receive dobjs[0], dobjs[1] and dobjs[2].
            DynamicObject[] dobjs = BusinessDataServiceHelper.Load(this.Context, "BD_AuxPty_Select", null, null);
            if (dobjs.Count() > 0)
            {
                this.View.Model.DeleteEntryData("FEntity");
                for (int k = 0; k < dobjs.Count(); k++)
                {
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dobjs))
                    {
                        this.View.Model.CreateNewEntryRow("FEntity");
                        this.View.Model.SetValue("FAuxPropertyId", dobjs[k], k);
                    }
                }
                // Redraws the grid once, after all rows have been added to the model.
                this.View.UpdateView("FEntity");
            }
            else
            {
                // When nothing is loaded, the grid is still emptied, so no rows are left before
                // the warning appears.
                this.View.Model.DeleteEntryData("FEntity");
                this.View.ShowWarnningMessage(ResManager.LoadKDString("未获取到辅助属性！", "42ec6a46464143f8", "APP_ISVPAAC2016062210550"));
            }
        }
        #endregion
    }
}

/*
 * Bill plugin for resetting barcode serial numbers; it fills an entry grid when the entry
 * toolbar's tbLoad button is clicked. Load reads the selected barcode rule and asks
 * GetRuleFlowType which serial-number type the rule defines. GetRuleFlowStore then reads the
 * stored maximum number per key value for that rule and type, and the result becomes one FEntity
 * row per key. Every failure during loading is caught and shown to the user as an error message.
 * The rule id is read fresh from the FRULEID field on each access.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Log;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using System.Text;
using Kingdee.BOS.Resource;
using System.Data;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    [HotUpdate]
    [Description("重置条码流水号表单插件")]
    public class ResetCodeFlowEdit : AbstractBillPlugIn
    {

        /// <summary>
        /// 条码规则Id
        /// </summary>
        private int RuleId
        {
            // Returns 0 when no rule is selected, and Load treats 0 as a missing rule.
            get
            {
                DynamicObject ruleData = this.Model.GetValue("FRULEID") as DynamicObject;
                if (ruleData != null)
                {
                    return Convert.ToInt32(ruleData["Id"]);
                }
                return 0;
            }
        }

        #region 自定义事件
        /// <summary>
        /// 单据体操作
        /// </summary>
        /// <param name="e"></param>
        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            // Exceptions from Load, including its validation messages, are shown through
            // ShowErrMessage instead of propagating; the base handler still runs afterwards.
            try
            {
                if (e.BarItemKey == "tbLoad")
                {
                    Load();
                }
            }
            catch (Exception ex)
            {
                this.View.ShowErrMessage(ex.Message);
            }
            base.EntryBarItemClick(e);
          
        }

        /// <summary>
        /// 载入
        /// </summary>
        private void Load()
        {
            // The rule is checked first, then the serial type, then the stored numbers. Each
            // failed precondition throws with a localized message.
            int ruleId = RuleId;
            if (ruleId == 0)
            {
                throw new Exception(ResManager.LoadKDString("请输入条码规则！", "5e9645e40f6f463b", "APP_ISVPAAC2016062210550"));
            }
            string flowType = GetRuleFlowType(ruleId);
            if (String.IsNullOrWhiteSpace(flowType))
            {
                throw new Exception(ResManager.LoadKDString("当前条码规则没有配置流水号！", "ad5fcb630f5f4cf2", "APP_ISVPAAC2016062210550"));
            }
            Dictionary<string, int> dict = GetRuleFlowStore(ruleId, flowType);
            int dictCount = dict.Count;
            // Existing rows are cleared even when the store is empty, so an empty store leaves the
            // grid empty.
            this.Model.DeleteEntryData("FEntity");
            if (dictCount > 0)
            {
                // All rows are created in one batch and then filled by position, from 0 up to
                // count minus one, in dictionary enumeration order.
                this.Model.BatchCreateNewEntryRow("FEntity", dictCount);
                int currRowIndex = 0;
                foreach (var item in dict)
                {
                    this.Model.SetValue("FKEY", item.Key, currRowIndex);
                    this.Model.SetValue("FNUM", item.Value, currRowIndex);
                    currRowIndex++;
                }
                // Refreshes the entry so the values written by SetValue are shown.
                this.View.UpdateView("FEntity");
            }
        }

        /// <summary>
        /// 获取条码规则流水号类型（YEAR/MONTH/DAY/LOWNO）
        /// </summary>
        /// <param name="ruleId">条码规则Id</param>
        /// <returns></returns>
        private string GetRuleFlowType(int ruleId)
        {
            // Looks for one of four serial-related property ids on the rule's entries, with 0
            // given as the default result. A 0 falls through to the empty-string case.
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendFormat(@"
            SELECT FBARCODEPROPERTYID 
            FROM T_BD_BARCODERULEENTRY u
            WHERE u.FID = {0} AND u.FBARCODEPROPERTYID IN(44,45,46,47)", ruleId);
            int barcodeProperty = DBUtils.ExecuteScalar<int>(this.Context, sbSql.ToString(), 0);
            // For example, property 45 maps to MONTH. Any other value gives an empty string, which
            // Load reports as a rule without a serial number.
            switch (barcodeProperty)
            {
                case 44://年
                    return "YEAR";
                case 45://月份
                    return "MONTH";
                case 46://日
                    return "DAY";
                case 47://流水
                    return "LOWNO";
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// 获取条码规则流水号字典
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private Dictionary<string, int> GetRuleFlowStore(int ruleId,string type)
        {
            StringBuilder sbSql = new StringBuilder();
            // The rule id is an int and the type is one of the four fixed strings from
            // GetRuleFlowType, formatted straight into the query text.
            sbSql.AppendFormat(@"
            SELECT FBYVALUE,FNUMMAX FROM T_BD_BARCODEFLOWNUM 
            WHERE FBARCODERULEID = {0} AND FTYPE = '{1}'
            ORDER BY FBYVALUE", ruleId, type);
            Dictionary<string, int> retDict = new Dictionary<string, int>();
            DynamicObjectCollection dynamicObjects = DBUtils.ExecuteDynamicObject(this.Context, sbSql.ToString());
            foreach (var item in dynamicObjects)
            {
                // Uses the indexer rather than Add, so a repeated FBYVALUE keeps the later row's
                // FNUMMAX instead of throwing.
                retDict[item["FBYVALUE"].ToString()] = Convert.ToInt32(item["FNUMMAX"]);
            }
            return retDict;
        }

        #endregion

    }
}

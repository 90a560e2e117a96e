/*
 * Renumbers PDA menu rows in place through their MenuSeq field.
 */
using System;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.BarCode.Core
{
    /// <summary>
    /// PDA菜单调整
    /// </summary>
    public static class PdaMenuAdjust
    {
        /// <summary>
        /// 设置PDA菜单的显示顺序：未设顺序的菜单排在最后，顺序重排为1、2、3...
        /// </summary>
        public static void MenuSetValue(DynamicObjectCollection menuRows)
        {
            // DefaultIfEmpty keeps Max from throwing on an empty collection; Convert.ToInt32 makes
            // a null MenuSeq 0, so it counts as unset.
            int maxSeq = menuRows.Select(row => Convert.ToInt32(row["MenuSeq"])).DefaultIfEmpty(0).Max();
            foreach (DynamicObject row in menuRows.Where(row => Convert.ToInt32(row["MenuSeq"]) <= 0))
            {
                // Unset rows get numbers above the maximum in collection order: 3, 0, 5, 0 becomes
                // 3, 6, 5, 7.
                row["MenuSeq"] = ++maxSeq;
            }
            int seq = 1;
            // The sort is materialised before its key is rewritten; 3, 6, 5, 7 becomes 1, 3, 2, 4,
            // and ties keep collection order.
            foreach (DynamicObject row in menuRows.OrderBy(row => Convert.ToInt32(row["MenuSeq"])).ToList())
            {
                row["MenuSeq"] = seq++;
            }
        }
    }
}

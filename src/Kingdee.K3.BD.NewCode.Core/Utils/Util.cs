/*
 * Loop helpers that run an action on each item in order, one of them also passing a zero-based
 * index.
 */
using System;
using System.Collections.Generic;

namespace Kingdee.K3.BD.NewCode.Core.Utils
{
    /// <summary>
    /// 通用工具
    /// </summary>
    public static class Util
    {
        public static void ForEach<T>(IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items) action(item);
        }

        /// <summary>
        /// 遍历并带出序号
        /// </summary>
        public static void ForEach<T>(IEnumerable<T> items, Action<T, int> action)
        {
            int index = 0;
            // The first item gets 0, the next 1, and so on.
            foreach (T item in items) action(item, index++);
        }
    }
}

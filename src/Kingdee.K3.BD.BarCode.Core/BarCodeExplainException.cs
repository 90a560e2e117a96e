/*
 * Carries only a message, so callers tell explanation failures apart from other errors by catching
 * this type.
 */
using System;

namespace Kingdee.K3.BD.BarCode.Core
{
    /// <summary>
    /// 条码解析失败：条码主档中没有，也不符合条码规则
    /// </summary>
    public class BarCodeExplainException : Exception
    {
        public BarCodeExplainException(string message) : base(message)
        {
        }
    }
}

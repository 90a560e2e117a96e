namespace Kingdee.K3.BD.BarCode.Core
{
    /// <summary>
    /// 条码规则解析类型（条码规则的 FRULETYPE）
    /// </summary>
    public enum BarCodeExplainTypeEnum
    {
        /// <summary>常规解析</summary>
        Normal,
        /// <summary>动态解析：按条码长度和优先级匹配规则</summary>
        DynamicExp
    }
}

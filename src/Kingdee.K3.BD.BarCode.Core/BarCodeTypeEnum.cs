namespace Kingdee.K3.BD.BarCode.Core
{
    /// <summary>
    /// 条码类型（条码规则的 FBarCodeType）
    /// </summary>
    public enum BarCodeTypeEnum
    {
        /// <summary>物品条码</summary>
        MaterialBarCode = 0,
        /// <summary>包装条码</summary>
        PackageBarCode = 1,
        /// <summary>序列号条码</summary>
        SNBarCode = 2,
        /// <summary>外部条码</summary>
        Outer = 3,
        /// <summary>库位条码</summary>
        StockBarCode = 4,
        /// <summary>批号条码</summary>
        LotBarCode = 8,
        /// <summary>容器条码</summary>
        ContainerBarCode = 9
    }
}

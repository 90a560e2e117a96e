namespace Kingdee.K3.BD.BarCode.Business.PlugIn.ConnectUnint
{
    /// <summary>
    /// 同步至防伪防窜平台的数据类型（T_UN_SYNCUNINTRECORD.FTYPEID）
    /// </summary>
    public enum SYNCTYPE
    {
        /// <summary>客户</summary>
        Customer = 1,
        /// <summary>条码</summary>
        Barcode = 2,
        /// <summary>箱码关系</summary>
        Packaging = 3,
        /// <summary>发货扫描记录</summary>
        ScanRecord = 4
    }
}

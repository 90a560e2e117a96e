namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
    /// <summary>
    /// 重要参数的分区
    /// </summary>
    public enum MajorSection
    {
        /// <summary>用户自定义参数</summary>
        USERDEFINE
    }
}

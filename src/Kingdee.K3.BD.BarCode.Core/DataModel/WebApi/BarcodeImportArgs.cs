using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.BarCode.Core.DataModel.WebApi
{
    /// <summary>
    /// 条码导入（PDA 重装箱等）参数：_Info 为 [{ _tempId, _items: [{ _value, _qty, _materialNum, _ispackagebarcode }] }]
    /// </summary>
    public class BarcodeImportArgs
    {
        public string _Billtype { get; set; }
        /// <summary>"1" 生成新箱</summary>
        public string _IsCreate { get; set; }
        public bool _IsPrint { get; set; }
        public JArray _Info { get; set; }
    }

    /// <summary>服务返回：状态与信息</summary>
    public class ServiceOutArgs
    {
        public OutCodeItem _code { get; set; }
        public string _msg { get; set; }
    }

    /// <summary>服务返回状态：1 成功，2 失败</summary>
    public enum OutCodeItem
    {
        Sucess = 1,
        Fail = 2
    }
}

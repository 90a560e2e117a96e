/*
 * Holds the per-form state of a barcode-printing bill plug-in and trims the entry rows of source
 * data objects down to the rows the user chose. GetEnrtysfilterEntryIds works in place: for each
 * source object it finds the positions of the entry rows to keep, then removes every other row
 * from that object's entry collection. The kept Ids come from the comma-separated _sourceEntryId
 * string when _isFromBill is 1 and listData is empty, and otherwise from the EntryPrimaryKeyValue
 * of each row in listData. Two plain data classes sit beside it: one maps a barcode-rule field to
 * a bill field, the other carries the values used to work out print quantities.
 */
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码打印插件
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 条码打印时生效的条码
        /// </summary>
        private string barcodeToPrint = string.Empty;

        /// <summary>
        /// 需要打印的数据源集合
        /// </summary>
        private List<DynamicObject> printDatas = new List<DynamicObject>();

        /// <summary>
        /// 生成新条码后的打印数据源
        /// </summary>
        private List<DynamicObject> newPrintDatas = new List<DynamicObject>();

        /// <summary>
        /// 操作类型
        /// </summary>
        private string printOperationType = string.Empty;

        /// <summary>
        /// 当前正在打印的数据
        /// </summary>
        private int currPrintIndex = -1;

        /// <summary>
        /// 页面认可打印方式，用于手动选择和自动选择
        /// </summary>
        private string flagPrintType = string.Empty;

        /// <summary>
        /// 打印权限方案Controller
        /// </summary>
        private string _permissionConst = string.Empty;
        /// <summary>
        /// 来源表单标识
        /// </summary>
        protected string _sFormId = string.Empty;

        /// <summary>
        /// 需要的话用来储存后台选的行
        /// </summary>
        protected Dictionary<string, string> SelectRowId = new Dictionary<string, string>();
        /// <summary>
        /// 条码号来源单据内码
        /// </summary>
        protected string _sourceId = string.Empty;
        /// <summary>
        /// 条码号来源单据分录内码
        /// </summary>
        protected string _sourceEntryId = string.Empty;
        protected string _sEntityKey = string.Empty;
        /// <summary>
        /// 条码号来源列表选中数据
        /// </summary>
        private ListSelectedRowCollection listData = new ListSelectedRowCollection();
        /// <summary>
        /// 来源单据页面标识
        /// </summary>
        private string billPageId = string.Empty;
        /// <summary>
        /// 串联消息队列
        /// </summary>
        public string Msg = "";
        /// <summary>
        /// 表单配置基础信息
        /// </summary>
        private Dictionary<string, BusinessInfo> _baseBusinessInfo = new Dictionary<string, BusinessInfo>();
        /// <summary>
        /// 表单空值
        /// </summary>
        private Dictionary<string, DynamicObject> _baseDataInfo = new Dictionary<string, DynamicObject>();
        /// <summary>
        /// 合并ID存储
        /// </summary>
        private List<Object> MergeID = new List<Object>();

        ///<summary>按选中的分录过滤单据分录，移除未选中的分录行</summary>
        public void GetEnrtysfilterEntryIds(string entryName, DynamicObject[] dySoruceObjsColl)
        {
            //过滤条件
            if (!string.IsNullOrWhiteSpace(entryName) && dySoruceObjsColl.Count() > 0 && dySoruceObjsColl[0].DynamicObjectType.Properties.Contains(entryName))
            {
                // Each source object is filtered on its own, and its entry collection is changed
                // directly, so the caller's objects lose their unselected rows.
                foreach (var dyDataObj in dySoruceObjsColl)
                {
                    // Only the first object's type is checked for the entry property above; the
                    // other objects are assumed to share that type.
                    var entRows = dyDataObj[entryName] as DynamicObjectCollection;
                    // Holds the zero-based positions of the rows to keep, not their Ids.
                    List<int> currentIdxs = new List<int>();
                    // The source-entry Id string is used only when the data comes from a bill,
                    // nothing was picked in a list, and the string is not blank; otherwise the
                    // list selection decides.
                    if (this._isFromBill == 1 && (this.listData == null || this.listData.Count() <= 0) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(_sourceEntryId))
                    {
                        // For example, "101,105" gives ["101","105"]. Parts are not trimmed, so
                        // "101, 105" gives " 105", which matches no row.
                        List<string> sum = this._sourceEntryId.Split(new char[] { ',' }).ToList();
                        foreach (string str in sum)
                        {
                            int idx = 0;
                            // This is a linear scan. The break keeps only the first row whose Id
                            // equals the wanted value.
                            foreach (var ent1 in entRows)
                            {
                                // Ids are compared as strings, so a numeric Id of 101 matches the
                                // text "101".
                                var entid = Convert.ToString(ent1["Id"]);
                                if (entid == str)
                                {
                                    currentIdxs.Add(idx);
                                    break;
                                }
                                idx++;
                            }
                        }
                    }
                    else
                    {
                        // If listData is null, the loop does not run and nothing is kept, so every
                        // entry row is removed below.
                        for (int i = 0; this.listData != null && i < this.listData.Count; i++)
                        {
                            // Rows from a list selection are matched by their entry key, not their
                            // header key.
                            var entKey = this.listData[i].EntryPrimaryKeyValue;
                            int idx = 0;
                            foreach (var ent in entRows)
                            {
                                var entid = Convert.ToString(ent["Id"]);
                                if (entid == entKey)
                                {
                                    currentIdxs.Add(idx); break;
                                }
                                idx++;
                            }
                        }
                    }
                    // Rows are gathered first and removed afterwards, because removing from the
                    // collection while looping over it with foreach would break the loop.
                    int inde = 0;
                    List<DynamicObject> currentRows = new List<DynamicObject>();
                    foreach (var ent in entRows)
                    {
                        // For example, with rows whose Ids are 1, 2 and 3 and a selection of "2",
                        // currentIdxs is [1]. Rows 1 and 3 are gathered here and removed, so only
                        // row 2 remains.
                        if (!currentIdxs.Contains(inde))
                        {
                            currentRows.Add(ent);
                        }
                        inde++;
                    }
                    // Rows are removed by object reference, so their positions shifting during
                    // removal does not matter.
                    for (int i = 0; i < currentRows.Count; i++)
                    {
                        entRows.Remove(currentRows[i]);
                    }
                }
            }
        }

        /// <summary>
        /// 进度条增量,初始化为100
        /// </summary>
        private int _proIncrement = 100;
        private string _pPageId = string.Empty;
    }

    /// <summary>
    /// 条码字段与单据字段的对应信息
    /// </summary>
    public class BarCodeBillCorrespondInfo
    {
        /// <summary>
        /// 条码规则中指定的条码字段标识
        /// </summary>
        public string BarCodeFieldKey;
        /// <summary>
        /// 是否为基础资料的子字段
        /// </summary>
        public bool IsBaseDataSubField;
        /// <summary>
        /// 是否为基础资料的指定显示属性字段
        /// </summary>
        public bool IsBaseDataPropFieldInBill;
        /// <summary>
        /// 制单界面与条码规则要求的字段对应内容(如果是，则取出值同时赋值到条码规则要求的字段内)
        /// </summary>
        public string CorrespondFieldKey;
        /// <summary>
        /// 制单界面配置中的条码对应的字段内容
        /// </summary>
        public string BillFieldKey;
        /// <summary>
        /// 基础资料中是指定显示属性的字段
        /// </summary>
        public string BaseDataSubFieldKey;
        /// <summary>
        /// 条码规则中指定的条码字段
        /// </summary>
        public Field BarCodeField;
        /// <summary>
        /// 当前制单界面配置中的条码字段
        /// </summary>
        public Field BillField;
    }

    #region 定义打印规则计算数量所需内容

    /// <summary>
    /// 打印规则中用于计算打印数量的各个字段所需内容
    /// </summary>
    public class CaculateCountInfo
    {
        /// <summary>
        /// A plain property holder with no checks, so zero or negative values are stored as given.
        /// </summary>
        public int materialId { get; set; }
        public int caculateCount { get; set; }
        public int index { get; set; }
        public int barcodeboxrule { get; set; }
        public string bigRule { get; set; }
        public string midRule { get; set; }
        public string mtoNo { get; set; }
        public int auxPropId { get; set; }
    }
    #endregion

}

/*
 * Parameters for explaining barcodes. It takes one scanned Barcode or a Barcodes list, an optional
 * single rule (0 for all rules), and the source bill identity. It also takes a box type, an
 * IsDetail switch that expands package barcodes, and the main business organisation.
 */
using System.Collections.Generic;
using Kingdee.BOS;

namespace Kingdee.K3.BD.BarCode.Core.DataModel.Service
{
    /// <summary>
    /// 条码解析参数
    /// </summary>
    public class BarcodeExplainArgs
    {
        /// <summary>
        /// The caller's session context, used for any database access during explanation.
        /// </summary>
        public Context Context { get; set; }

        /// <summary>扫描的条码</summary>
        public string Barcode { get; set; }

        /// <summary>要解析的条码（为空时解析 Barcode）</summary>
        public List<string> Barcodes { get; set; }

        /// <summary>指定的条码规则内码，0 为按所有规则解析</summary>
        public long BarcodeRule { get; set; }

        /// <summary>源单表单标识</summary>
        public string BillTypeName { get; set; }

        /// <summary>源单编号</summary>
        public string BillNo { get; set; }

        /// <summary>装箱类型（3 重装箱）</summary>
        public string BoxType { get; set; }

        /// <summary>非 0 时包装条码展开为其中的子条码</summary>
        public int IsDetail { get; set; }

        /// <summary>主业务组织</summary>
        public long MainOrgId { get; set; }
    }
}

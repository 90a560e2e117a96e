/*
 * Adds an entry toolbar action that deletes each row of the entity holding FScanQty whose quantity
 * is zero, collecting the indexes first, deleting them with an offset, then redrawing that entity.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码删除扫描数量为0的分录
    /// </summary>
    [Description("删除扫描数量为零的分录"), HotUpdate]
    public class BarCodeDeleteZeroScanQtyEntry:AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 按钮点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            base.EntryBarItemClick(e);
            switch (e.BarItemKey.ToUpper())
            {
                case "DELETEZEROSCANENTRY":
                    // If the form has no FScanQty field the action does nothing.
                    var scanQtyField = this.View.BusinessInfo.GetField("FScanQty");
                    if (scanQtyField == null)
                    {
                        return;
                    }
                    var entity = scanQtyField.Entity;
                    var rowCount = this.View.Model.GetEntryRowCount(entity.Key);
                    List<int> rowIndexes = new List<int>();
                    for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
                    {
                        // A null value converts to 0, so rows with an empty quantity are deleted
                        // too.
                        decimal qty = Convert.ToDecimal(this.View.Model.GetValue(scanQtyField.Key, rowIndex));
                        if (qty == 0)
                        {
                            rowIndexes.Add(rowIndex);
                        }
                    }
                    // Indexes were collected before any deletion and each deletion shifts later
                    // rows up by one, so the offset subtracts the rows already removed: zero rows
                    // at 1, 3 and 4 are deleted at 1, 2 and 2.
                    var temp = 0;
                    for (var i = 0; i < rowIndexes.Count(); i++)
                    {
                        this.View.Model.DeleteEntryRow(entity.Key, rowIndexes[i] - temp);
                        temp++;
                    }
                    // Redraws only the edited entity so the removed rows disappear from the grid.
                    this.View.UpdateView(entity.Key);
                    break;
            }
        }
    }
}

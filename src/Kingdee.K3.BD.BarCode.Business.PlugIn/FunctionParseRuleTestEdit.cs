/*
 * Lets a user try barcode parsing rules handed over by the calling form and see each field's
 * parsed result. On load, InitData reads a separator and two rule collections from the "DataObj"
 * open parameter; SetQrcodeParseRuleEntry then fills the FEntity grid. Switching FRadioGroup
 * between "1" and "2" rebuilds the grid from the QR-code rules or the field rules. Pressing Enter
 * or the FBTNTEST button runs TestRule, which parses FBarcode under the chosen mode and writes
 * each result into that row's FResult. InitData must run before either fill method, because both
 * read only the fields it sets.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.NewCode.Extension.Accessors;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
  [HotUpdate]
  [Description("函数解析规则测试动态表单插件")]
  public class FunctionParseRuleTestEdit : AbstractDynamicFormPlugIn
  {
    /// <summary>
    /// Starts empty, so mode "1" reports a missing separator until InitData assigns it. InitData
    /// always gives it at least one character, and only the first character is used for splitting.
    /// </summary>
    private char[] SplitChar = new char[0];
    /// <summary>
    /// Stays null when the form opens without "DataObj"; the fill methods then leave the grid
    /// empty.
    /// </summary>
    private DynamicObjectCollection QrcodeParseRuleEntry;
    private DynamicObjectCollection FieldParseRuleEntry;

    public override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      // The rule fields have to be loaded before the grid is filled, and mode "1" is shown first.
      this.InitData();
      this.SetQrcodeParseRuleEntry();
    }

    public override void DataChanged(DataChangedEventArgs e)
    {
      base.DataChanged(e);
      string upperKey = ((AbstractElement) e.Field).Key.ToUpperInvariant();
      // Only a change to the mode radio group rebuilds the grid; edits to other fields are ignored
      // here.
      if (upperKey == null || !(upperKey == "FRADIOGROUP"))
        return;
      string radioValue = Convert.ToString(e.NewValue).ToUpperInvariant();
      if (radioValue == null)
        return;
      // Any value other than "1" or "2" leaves the current grid rows unchanged.
      switch (radioValue)
      {
        case "1":
          this.SetQrcodeParseRuleEntry();
          return;
        case "2":
          this.SetFieldParseRuleEntry();
          return;
        default:
          return;
      }
    }

    public override void CustomEvents(CustomEventsArgs e)
    {
      base.CustomEvents(e);
      string upper = e.EventName.ToUpper();
      // A custom event with this name runs the same test as the button, so Enter in the form
      // parses the barcode.
      if (upper == null || !(upper == "ENTERKEYPRESSED"))
        return;
      this.TestRule();
    }

    public override void ButtonClick(ButtonClickEventArgs e)
    {
      base.ButtonClick(e);
      string upperInvariant = e.Key.ToUpperInvariant();
      if (upperInvariant == null || !(upperInvariant == "FBTNTEST"))
        return;
      this.TestRule();
    }

    private void TestRule()
    {
      string barcode = Convert.ToString(this.Model.GetValue("FBarcode"));
      // A blank barcode does nothing, so no rows are cleared and no error is shown.
      if (string.IsNullOrWhiteSpace(barcode))
        return;
      DynamicObjectCollection dynamicObjectCollection = this.Model.DataObject["FEntity"] as DynamicObjectCollection;
      string parseMode = Convert.ToString(this.Model.GetValue("FRadioGroup"));
      string fieldCaption = string.Empty;
      try
      {
        if (parseMode == "1")
        {
          if (this.SplitChar.Length <= 0)
          {
            this.View.ShowErrMessage(ResManager.LoadKDString("请输入数据分隔符！", "f2c0ffbd7b7a4df9", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
          }
          else
          {
            // The barcode is split on the first separator character only. For example, "A|B|C"
            // with separator "|" gives ["A","B","C"].
            string[] strArray = barcode.Split(this.SplitChar[0]);
            for (int index = 0; index < dynamicObjectCollection.Count; ++index)
            {
              string fieldName = Convert.ToString((dynamicObjectCollection[index]["FField"] as DynamicObject)["Name"]);
              fieldCaption = string.Format(ResManager.LoadKDString("【{0}】字段", "c116930d3ac24375", "APP_ISVPAAC2016062210550"), fieldName);
              // FArrayIndex counts from 1, and both 0 and 1 map to element 0. With the array
              // above, an index of 3 reads strArray[2] = "C". An index past the end throws, and
              // the catch below names this row's field.
              int arrayIndex = Convert.ToInt32(dynamicObjectCollection[index]["FArrayIndex"]);
              if (arrayIndex > 0)
                --arrayIndex;
              string fieldValue = strArray[arrayIndex];
              string processFunction = Convert.ToString(dynamicObjectCollection[index]["FProcessFunction"]);
              // When a process function is set, it is applied to the raw split element under the
              // name "v". Otherwise the element is used as it is.
              if (!string.IsNullOrWhiteSpace(processFunction))
                fieldValue = ParsingScriptAccessor.Execute("v", strArray[arrayIndex], processFunction);
              // The grid was built from the rules in the same order, so row index matches the rule
              // being tested.
              this.Model.SetValue("FResult", fieldValue.Trim(), index);
            }
          }
        }
        else
        {
          // In field mode, only the selected row is parsed, and the whole barcode is its input
          // rather than a split element.
          string fieldValue = barcode;
          int entryCurrentRowIndex = this.Model.GetEntryCurrentRowIndex("FEntity");
          string fieldName = Convert.ToString((this.Model.GetValue("FField", entryCurrentRowIndex) as DynamicObject)["Name"]);
          fieldCaption = string.Format(ResManager.LoadKDString("【{0}】字段", "c116930d3ac24375", "APP_ISVPAAC2016062210550"), fieldName);
          string processFunction = Convert.ToString(this.Model.GetValue("FProcessFunction", entryCurrentRowIndex));
          if (!string.IsNullOrWhiteSpace(processFunction))
            fieldValue = ParsingScriptAccessor.Execute("v", barcode, processFunction);
          this.Model.SetValue("FResult", fieldValue.Trim(), entryCurrentRowIndex);
          // The flag is stored as a number, so it goes through Convert.ToInt32 before the boolean
          // test.
          if (Convert.ToBoolean(Convert.ToInt32(this.Model.GetValue("FIsAnalyseTogether", entryCurrentRowIndex))))
          {
            int groupNo = Convert.ToInt32(this.Model.GetValue("FGroupNo", entryCurrentRowIndex));
            string fieldNumber = Convert.ToString((this.Model.GetValue("FField", entryCurrentRowIndex) as DynamicObject)["Number"]);
            // Picks the other rows that are also flagged, share the same group number and have a
            // different field number (case-insensitive). One barcode therefore fills a whole group
            // of fields at once.
            List<DynamicObject> togetherRows = dynamicObjectCollection.Where<DynamicObject>((Func<DynamicObject, bool>) (d => Convert.ToBoolean(Convert.ToInt32(d["FIsAnalyseTogether"])) && !StringUtils.EqualsIgnoreCase(Convert.ToString((d["FField"] as DynamicObject)["Number"]), fieldNumber) && Convert.ToInt32(d["FGroupNo"]) == groupNo)).ToList<DynamicObject>();
            for (int index = 0; index < togetherRows.Count; ++index)
            {
              string togetherValue = barcode;
              // The filtered list holds the row objects, so their grid positions are looked up to
              // write the results back.
              int togetherRowIndex = dynamicObjectCollection.IndexOf(togetherRows[index]);
              string togetherFieldName = Convert.ToString((this.Model.GetValue("FField", togetherRowIndex) as DynamicObject)["Name"]);
              fieldCaption = string.Format(ResManager.LoadKDString("【{0}】字段", "c116930d3ac24375", "APP_ISVPAAC2016062210550"), togetherFieldName);
              string togetherFunction = Convert.ToString(this.Model.GetValue("FProcessFunction", togetherRowIndex));
              if (!string.IsNullOrWhiteSpace(togetherFunction))
                togetherValue = ParsingScriptAccessor.Execute("v", barcode, togetherFunction);
              this.Model.SetValue("FResult", togetherValue.Trim(), togetherRowIndex);
            }
          }
        }
      }
      catch (Exception ex)
      {
        // fieldCaption holds the field being processed when the error occurred. It stays empty if
        // the failure happens before any field is reached.
        this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("{0}解析异常：{1}", "951d9b52dd764954", "APP_ISVPAAC2016062210550"), fieldCaption, ex), "", MessageBoxType.Notice);
      }
    }

    private void InitData()
    {
      // Without a DynamicObject under "DataObj", every field keeps its default: no separator and
      // no rule collections.
      if (!(this.Model.OpenParameter.GetCustomParameter("DataObj") is DynamicObject customParameter))
        return;
      string dataSplitChar = Convert.ToString(customParameter["FDataSplitChar"]);
      // A blank separator falls back to a single space.
      if (string.IsNullOrWhiteSpace(dataSplitChar))
        dataSplitChar = " ";
      this.SplitChar = dataSplitChar.ToCharArray();
      this.QrcodeParseRuleEntry = customParameter["FQrcodeParseRuleEntity"] as DynamicObjectCollection;
      this.FieldParseRuleEntry = customParameter["FFieldParseRuleEntity"] as DynamicObjectCollection;
    }

    private void SetQrcodeParseRuleEntry()
    {
      // Existing rows are removed first so that rows from the other mode never remain. The new
      // rows are then created in one batch and filled by index.
      this.Model.DeleteEntryData("FEntity");
      if (this.QrcodeParseRuleEntry != null && this.QrcodeParseRuleEntry.Count > 0)
      {
        this.Model.BatchCreateNewEntryRow("FEntity", this.QrcodeParseRuleEntry.Count);
        for (int i = 0; i < this.QrcodeParseRuleEntry.Count; ++i)
        {
          long fieldId = Convert.ToInt64(this.QrcodeParseRuleEntry[i]["FQrcodeRuleField_Id"]);
          int arrayIndex = Convert.ToInt32(this.QrcodeParseRuleEntry[i]["FArrayIndex"]);
          string processFunction = Convert.ToString(this.QrcodeParseRuleEntry[i]["FQrcodeProcessFunction"]);
          this.Model.SetItemValueByID("FField", fieldId, i);
          this.Model.SetItemValueByID("FProcessFunction", processFunction, i);
          // The array position is copied only for QR-code rules; field mode never reads it.
          this.Model.SetItemValueByID("FArrayIndex", arrayIndex, i);
        }
      }
      this.View.UpdateView("FEntity");
    }

    private void SetFieldParseRuleEntry()
    {
      // Same clear-and-rebuild pattern as the QR-code fill, but it copies the group number and the
      // parse-together flag used by field-mode testing.
      this.Model.DeleteEntryData("FEntity");
      if (this.FieldParseRuleEntry != null && this.FieldParseRuleEntry.Count > 0)
      {
        this.Model.BatchCreateNewEntryRow("FEntity", this.FieldParseRuleEntry.Count);
        for (int i = 0; i < this.FieldParseRuleEntry.Count; ++i)
        {
          long fieldId = Convert.ToInt64(this.FieldParseRuleEntry[i]["FFieldField_Id"]);
          string processFunction = Convert.ToString(this.FieldParseRuleEntry[i]["FFieldProcessFunction"]);
          bool isAnalyseTogether = Convert.ToBoolean(Convert.ToInt32(this.FieldParseRuleEntry[i]["FIsAnalyseTogether"]));
          int groupNo = Convert.ToInt32(this.FieldParseRuleEntry[i]["FGroupNo"]);
          this.Model.SetItemValueByID("FField", fieldId, i);
          this.Model.SetItemValueByID("FProcessFunction", processFunction, i);
          this.Model.SetValue("FGroupNo", groupNo, i);
          this.Model.SetValue("FIsAnalyseTogether", isAnalyseTogether, i);
        }
      }
      // Refreshes the grid so the rebuilt rows, or the emptied grid, show on screen.
      this.View.UpdateView("FEntity");
    }
  }
}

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
    private char[] SplitChar = new char[0];
    private DynamicObjectCollection QrcodeParseRuleEntry;
    private DynamicObjectCollection FieldParseRuleEntry;

    public override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      this.InitData();
      this.SetQrcodeParseRuleEntry();
    }

    public override void DataChanged(DataChangedEventArgs e)
    {
      base.DataChanged(e);
      string upperKey = ((AbstractElement) e.Field).Key.ToUpperInvariant();
      if (upperKey == null || !(upperKey == "FRADIOGROUP"))
        return;
      string str = Convert.ToString(e.NewValue).ToUpperInvariant();
      if (str == null)
        return;
      switch (str)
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
      string str1 = Convert.ToString(this.Model.GetValue("FBarcode"));
      if (string.IsNullOrWhiteSpace(str1))
        return;
      DynamicObjectCollection dynamicObjectCollection = this.Model.DataObject["FEntity"] as DynamicObjectCollection;
      string str2 = Convert.ToString(this.Model.GetValue("FRadioGroup"));
      string str3 = string.Empty;
      try
      {
        if (str2 == "1")
        {
          if (this.SplitChar.Length <= 0)
          {
            this.View.ShowErrMessage(ResManager.LoadKDString("请输入数据分隔符！", "f2c0ffbd7b7a4df9", "APP_ISVPAAC2016062210550"), "", MessageBoxType.Notice);
          }
          else
          {
            string[] strArray = str1.Split(this.SplitChar[0]);
            for (int index = 0; index < dynamicObjectCollection.Count; ++index)
            {
              string str4 = Convert.ToString((dynamicObjectCollection[index]["FField"] as DynamicObject)["Name"]);
              str3 = string.Format(ResManager.LoadKDString("【{0}】字段", "c116930d3ac24375", "APP_ISVPAAC2016062210550"), (object) str4);
              int num1 = Convert.ToInt32(dynamicObjectCollection[index]["FArrayIndex"]);
              if (num1 > 0)
                --num1;
              string str6 = strArray[num1];
              string str7 = Convert.ToString(dynamicObjectCollection[index]["FProcessFunction"]);
              if (!string.IsNullOrWhiteSpace(str7))
                str6 = ParsingScriptAccessor.Execute("v", strArray[num1], str7);
              this.Model.SetValue("FResult", (object) str6.Trim(), index);
            }
          }
        }
        else
        {
          string str8 = str1;
          int entryCurrentRowIndex = this.Model.GetEntryCurrentRowIndex("FEntity");
          string strA = Convert.ToString((this.Model.GetValue("FField", entryCurrentRowIndex) as DynamicObject)["Name"]);
          str3 = string.Format(ResManager.LoadKDString("【{0}】字段", "c116930d3ac24375", "APP_ISVPAAC2016062210550"), (object) strA);
          string v = Convert.ToString(this.Model.GetValue("FProcessFunction", entryCurrentRowIndex));
          if (!string.IsNullOrWhiteSpace(v))
            str8 = ParsingScriptAccessor.Execute("v", str1, v);
          this.Model.SetValue("FResult", (object) str8.Trim(), entryCurrentRowIndex);
          if (Convert.ToBoolean(Convert.ToInt32(this.Model.GetValue("FIsAnalyseTogether", entryCurrentRowIndex))))
          {
            int groupNo = Convert.ToInt32(this.Model.GetValue("FGroupNo", entryCurrentRowIndex));
            string fieldNumber = Convert.ToString((this.Model.GetValue("FField", entryCurrentRowIndex) as DynamicObject)["Number"]);
            List<DynamicObject> list1 = dynamicObjectCollection.Where<DynamicObject>((Func<DynamicObject, bool>) (d => Convert.ToBoolean(Convert.ToInt32(d["FIsAnalyseTogether"])) && !StringUtils.EqualsIgnoreCase(Convert.ToString((d["FField"] as DynamicObject)["Number"]), fieldNumber) && Convert.ToInt32(d["FGroupNo"]) == groupNo)).ToList<DynamicObject>();
            for (int index = 0; index < list1.Count; ++index)
            {
              string str9 = str1;
              int num = dynamicObjectCollection.IndexOf(list1[index]);
              string str10 = Convert.ToString((this.Model.GetValue("FField", num) as DynamicObject)["Name"]);
              str3 = string.Format(ResManager.LoadKDString("【{0}】字段", "c116930d3ac24375", "APP_ISVPAAC2016062210550"), (object) str10);
              string v1 = Convert.ToString(this.Model.GetValue("FProcessFunction", num));
              if (!string.IsNullOrWhiteSpace(v1))
                str9 = ParsingScriptAccessor.Execute("v", str1, v1);
              this.Model.SetValue("FResult", (object) str9.Trim(), num);
            }
          }
        }
      }
      catch (Exception ex)
      {
        this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("{0}解析异常：{1}", "951d9b52dd764954", "APP_ISVPAAC2016062210550"), (object) str3, (object) ex), "", MessageBoxType.Notice);
      }
    }

    private void InitData()
    {
      if (!(this.Model.OpenParameter.GetCustomParameter("DataObj") is DynamicObject customParameter))
        return;
      string str = Convert.ToString(customParameter["FDataSplitChar"]);
      if (string.IsNullOrWhiteSpace(str))
        str = " ";
      this.SplitChar = str.ToCharArray();
      this.QrcodeParseRuleEntry = customParameter["FQrcodeParseRuleEntity"] as DynamicObjectCollection;
      this.FieldParseRuleEntry = customParameter["FFieldParseRuleEntity"] as DynamicObjectCollection;
    }

    private void SetQrcodeParseRuleEntry()
    {
      this.Model.DeleteEntryData("FEntity");
      if (this.QrcodeParseRuleEntry != null && this.QrcodeParseRuleEntry.Count > 0)
      {
        this.Model.BatchCreateNewEntryRow("FEntity", this.QrcodeParseRuleEntry.Count);
        for (int i = 0; i < this.QrcodeParseRuleEntry.Count; ++i)
        {
          long int64 = Convert.ToInt64(this.QrcodeParseRuleEntry[i]["FQrcodeRuleField_Id"]);
          int num = Convert.ToInt32(this.QrcodeParseRuleEntry[i]["FArrayIndex"]);
          string str = Convert.ToString(this.QrcodeParseRuleEntry[i]["FQrcodeProcessFunction"]);
          this.Model.SetItemValueByID("FField", (object) int64, i);
          this.Model.SetItemValueByID("FProcessFunction", (object) str, i);
          this.Model.SetItemValueByID("FArrayIndex", (object) num, i);
        }
      }
      this.View.UpdateView("FEntity");
    }

    private void SetFieldParseRuleEntry()
    {
      this.Model.DeleteEntryData("FEntity");
      if (this.FieldParseRuleEntry != null && this.FieldParseRuleEntry.Count > 0)
      {
        this.Model.BatchCreateNewEntryRow("FEntity", this.FieldParseRuleEntry.Count);
        for (int i = 0; i < this.FieldParseRuleEntry.Count; ++i)
        {
          long int64 = Convert.ToInt64(this.FieldParseRuleEntry[i]["FFieldField_Id"]);
          string str = Convert.ToString(this.FieldParseRuleEntry[i]["FFieldProcessFunction"]);
          bool flag = Convert.ToBoolean(Convert.ToInt32(this.FieldParseRuleEntry[i]["FIsAnalyseTogether"]));
          int num = Convert.ToInt32(this.FieldParseRuleEntry[i]["FGroupNo"]);
          this.Model.SetItemValueByID("FField", (object) int64, i);
          this.Model.SetItemValueByID("FProcessFunction", (object) str, i);
          this.Model.SetValue("FGroupNo", (object) num, i);
          this.Model.SetValue("FIsAnalyseTogether", (object) flag, i);
        }
      }
      this.View.UpdateView("FEntity");
    }
  }
}

/*
 * Shows the fields of another form, the one named by the FORMID parameter, as a selectable list in
 * entry "FFieldInfo", and returns the ticked field keys to the calling window. OnInitialize reads
 * the FORMID, HEADENTITY and IgnoreFieldType parameters into fields. AfterBindData then calls
 * FillData, which loads that form's metadata and writes one row for each eligible field of the
 * chosen entities. The OK button runs ReturnData, which gathers the keys of rows with FIsSelect
 * set and hands them back as a JSON object under "FieldKey" before closing; the exit button only
 * closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Util;
using Kingdee.BOS.Resource;

using Kingdee.BOS.Contracts;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.DataEntity.Metadata.FormElement;
using Kingdee.BOS.JSON;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.App.Core.Versions;
using Kingdee.BOS.Core.Metadata.FieldElement;


namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 说    明： 获取数据
    /// 功    能： 实现数据初始化设置
    /// </summary>
    [Description("扫描配置字段选择插件")]
    public class UN_ScanConfigFiledsInfoEdit : AbstractDynamicFormPlugIn
    {
        #region ------ 变量声明 ------
        /// <summary>
        /// 基础资料主键
        /// </summary>
        string strFormId = string.Empty;

        /// <summary>
        /// 分录实体标识
        /// </summary>
        string strEntryMarkID = string.Empty;

        /// <summary>
        /// 单据对象变量
        /// </summary>
        BusinessInfo businessInfo;

        /// <summary>
        /// Holds the field keys of ticked rows. GetSelectData fills it and ReturnData sends it
        /// back; it is reset to an empty list after binding.
        /// </summary>
        List<string> lstSelectField = new List<string>();

        /// <summary>
        /// 单据类型（多个以，分开）
        /// </summary>
        string entity = string.Empty;

        /// <summary>
        /// 忽略的字段类型
        /// </summary>
        List<string> listIgnoreFieldType = new List<string>();

        #endregion

        #region ------ PlugIn事件 ------

        /// <summary>
        /// 事件初始化
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            //获取父API传入的参数
            //获取单据编号
            object objFormId = e.Paramter.GetCustomParameter("FORMID");
            // HEADENTITY may name one entity or several separated by commas; when it is absent,
            // all entries of the form are listed.
            object objHeadEntity = e.Paramter.GetCustomParameter("HEADENTITY");
            if (objFormId != null)
            {

                strFormId = objFormId.ToString();
            }
            if (objHeadEntity != null)
            {
                entity = objHeadEntity.ToString();
            }

            if (string.IsNullOrWhiteSpace(strFormId))
            {
                // Only a message is shown here, and initialization continues with an empty form
                // id.
                View.ShowErrMessage(ResManager.LoadKDString("没有传递单据的唯一标识！", "002014030005245", SubSystemType.SCM), "");     //"没有传递单据的唯一标识！"
            }

            //指定忽略的字段类型
            object ignoreFieldTypeValue = e.Paramter.GetCustomParameter("IgnoreFieldType");
            if (ignoreFieldTypeValue != null)
            {
                // The names are compared with field.GetType().Name in FillData; for example,
                // "TextField" hides every text field.
                listIgnoreFieldType = ignoreFieldTypeValue as List<string>;
            }
        }

        /// <summary>
        /// 表数据加载完成后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            FillData();
            // The selection list is emptied after filling, so it collects only keys picked on this
            // page.
            lstSelectField = new List<string>();
        }

        /// <summary>
        /// 按钮点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            switch (e.BarItemKey.ToUpperInvariant())
            {
                //确认
                case "TBBUTTON_OK":
                    ReturnData();
                    break;
                //关闭窗口
                case "TBBUTTON_EXIT":
                    View.Close();
                    break;
            }
        }
        #endregion ------ Override ------

        #region ------ 自定义函数  ------

        private void FillData()
        {
            // This is the metadata of the form whose fields are offered. It is distinct from
            // View.BusinessInfo, which describes this selection form itself.
            businessInfo = MetaDataServiceHelper.GetFormMetaData(this.Context, strFormId).BusinessInfo;

            Entity entity = View.BusinessInfo.GetEntity("FFieldInfo");// 获取界面数据实体

            //初始化开始
            View.Model.BeginIniti();

            // Rows are rebuilt from scratch between BeginIniti and EndIniti, so repeated binding
            // does not stack rows.
            View.Model.DeleteEntryData("FFieldInfo");

            //过滤实体数量
            IList<Entity> entitiesFilter = null;

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.entity))
            {
                var filterEntity = this.entity.Split(new char[] { ',' });
                List<Entity> listEntity = new List<Entity>();

                // The exact value FBillHead, in any case, takes only the header entity. Any other
                // value is split on commas and each part is looked up as an entity key; for
                // example, "FEntity,FSubHeadEntity" yields two entities.
                if (StringUtils.EqualsIgnoreCase(this.entity, "FBillHead"))
                {
                    var headinfo = this.businessInfo.GetEntity("FBillHead");
                    listEntity.Add(headinfo);
                }
                else
                {
                    foreach (var item in filterEntity)
                    {
                        var filterInfo = this.businessInfo.GetEntity(item);
                        listEntity.Add(filterInfo);
                    }
                }
                entitiesFilter = listEntity;
            }
            else
            {
                entitiesFilter = this.businessInfo.Entrys;
            }

            int index = 0;

            // The edition check decides below whether organization fields are offered.
            IVersionChanged versionChanged = VersionChangedFactory.Creator(this.Context);

            bool isStandardEdition = versionChanged.IsStandardEdition(this.Context);

            for (int i = 0; i < entitiesFilter.Count; i++)
            {
                //排除掉BOM分录 
                if (!(entitiesFilter[i] is HeadEntity) && !(entitiesFilter[i] is EntryEntity))
                {
                    continue;
                }

                //排除子分录实体
                if (entitiesFilter[i] is SubEntryEntity)
                {
                    continue;
                }

                //排除内表实体
                if (entitiesFilter[i].EntryPkFieldName.ToUpperInvariant() == "FLINKID")
                {
                    continue;
                }

                List<Field> fields = entitiesFilter[i].Fields;

                if (fields == null)
                    continue;

                foreach (Field field in fields)
                {
                    //排除掉代理字段（用于辅助属性对外提供取不同类型的值，纯粹代码生成出来的）
                    if (field is ProxyField)
                    {
                        continue;
                    }

                    //文本
                    if (!(field is TextField)
                        //标准启用资料
                        && !(field is ItemClassTypeField)
                        //下拉
                        && !(field is ComboField)
                        //多语言
                        && !(field is MultiLangTextField)
                        //数值
                        && !(field is DecimalField)
                        //日期
                        && !(field is DateTimeField)
                        //单据编号
                        && !(field is BillNoField)
                        //关联弹出框
                        && !(field is RelatedFlexGroupField)
                        //辅助属性
                        && !(field is MulAssistantField)
                        //基础资料
                        && !(field is BaseDataField)
                        //基础资料属性
                        && !(field is BasePropertyField)
                        //辅助资料
                        && !(field is AssistantField)
                        //是否
                        && !(field is CheckBoxField))
                    {
                        continue;
                    }

                    //对于标准版排除多公司相关字段
                    if (field is OrgField && isStandardEdition)
                    {
                        continue;
                    }

                    //对于表头分录，其原标识是空的，则不显示
                    if (StringUtils.EqualsIgnoreCase(this.entity, "HeadEntity") && ObjectUtils.IsNullOrEmptyOrWhiteSpace(field.FieldName))
                    {
                        continue;
                    }

                    if (listIgnoreFieldType.Contains(field.GetType().Name))
                    {
                        continue;
                    }

                    // index counts only fields that pass every filter, so rows stay contiguous.
                    // FLocal and FEntityName both receive the entity name.
                    View.Model.CreateNewEntryRow(entity, index);
                    View.Model.SetValue("FIsSelect", false, index);
                    View.Model.SetValue("FLocal", field.Entity.Name.ToString(), index);
                    View.Model.SetValue("FEntityName", field.Entity.Name.ToString(), index);
                    View.Model.SetValue("FFieldKey", field.Key, index);
                    View.Model.SetValue("FFieldName", field.Name.ToString(), index);

                    index++;
                }

            }
            //初始化结束
            View.Model.EndIniti();
            View.UpdateView("FFieldInfo");
        }

        /// <summary>
        /// 获取被选中的实体
        /// </summary>
        /// <returns></returns>
        private void GetSelectData()
        {
            int count = View.Model.GetEntryRowCount("FFieldInfo");   //分录行数
            // The field objects come from the selection form's own metadata,
            // UN_ScanConfigFiledsInfo, so values are read by field object rather than by key.
            Field IsSelectField = MetaDataServiceHelper.GetFormMetaData(this.Context, "UN_ScanConfigFiledsInfo").BusinessInfo.GetField("FIsSelect");    //是否选择字段对象
            Field FieldKey = MetaDataServiceHelper.GetFormMetaData(this.Context, "UN_ScanConfigFiledsInfo").BusinessInfo.GetField("FFieldKey");           //字段标识字段对象
            for (int idx = 0; idx < count; idx++)
            {
                // A row is taken when FIsSelect converts to true, and its key is appended to
                // lstSelectField.
                if (Convert.ToBoolean(View.Model.GetValue(IsSelectField, idx)))   //判断打印模版是否选择
                {
                    lstSelectField.Add(View.Model.GetValue(FieldKey, idx).ToString());  //选择的字段添加到字段列表中
                }
            }
        }

        private void ReturnData()
        {
            GetSelectData();

            // With nothing ticked, the window stays open with a notice so the user can choose
            // again.
            if (lstSelectField.Count == 0)
            {
                View.ShowMessage(ResManager.LoadKDString("字段选择错误，请重新选择！", "002014030005248", SubSystemType.SCM), MessageBoxType.Notice);     //"字段选择错误，请重新选择！"
                return;
            }
            //创建JSON对象
            JSONObject paramObj = new JSONObject();
            // The whole key list goes under a single "FieldKey" property for the parent window to
            // read.
            paramObj.Add("FieldKey", lstSelectField);

            View.ReturnToParentWindow(paramObj);
            // The window closes only after the data has been handed to the parent.
            View.Close();
        }
        #endregion
    }
}

/*
 * Builds the data rows for reprinting barcode labels. When the print engine asks for the
 * "FEntityToBar" data source, OnPrepareNotePrintData takes one prepared row from newPrintDatas and
 * copies each requested print field into a new object of the print's type. Dotted keys such as
 * entity.property[.sub] are resolved through referenced base-data and flex objects, with several
 * fallbacks. Helper methods fill a missing material image from the create-organization record
 * (RepackData), read a base-data property through its form metadata or a reload
 * (GetBaseDataPropByBaseData), format related flex group values (GetElementValue) and turn an
 * image reference into bytes (GetImageByte). newPrintDatas must already hold the rows when the
 * event fires; if it is null or empty the data source gets an empty array.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.FileServer.ProxyService;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 补打标签
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Other data sources pass straight to the base handler. Any exception is only logged. It
        /// skips the base call and leaves e.DataObjects as it was, so printing goes on without an
        /// error reaching the user.
        /// </summary>
        public override void OnPrepareNotePrintData(PreparePrintDataEventArgs e)
        {
            UNWLogger.Info(base.Context, "OnPrepareNotePrintData：", "Start DataSourceId=" + e.DataSourceId + " Id=" + string.Join(",", e.BillIds.ToList()));
            try
            {
                if (e.DataSourceId.Equals("FEntityToBar", StringComparison.OrdinalIgnoreCase))
                {
                    var dynamicObjects = new List<DynamicObject>();
					// Only the first bill id is used, as an index into newPrintDatas. For example,
					// bill id 2 selects the third prepared row. An index outside the list throws,
					// and the outer catch logs it.
					var billId = e.BillIds.FirstOrDefault();
					if(newPrintDatas!=null && newPrintDatas.Count > 0)
					{
						DynamicObject printItem = newPrintDatas[Convert.ToInt32(billId)];
						if (printItem != null)
						{
							UNWLogger.Info(base.Context, "OnPrepareNotePrintData：", printItem["BarCode"].ToString());
							DynamicObject dynamicObject = new DynamicObject(e.DynamicObjectType);
							foreach (object field in e.Fields)
							{
								string name = field.ToString();
								// FExpPeriod is never filled here, so it keeps whatever default
								// the print object type gives it.
								if (!(name == "FExpPeriod"))
								{
									object value = "";
									string fieldKey = "";
									var isMdEntity = false;
									var isFlexEntity = false;
									string rightPropName = string.Empty;

									if (name.Contains("."))
									{
										string[] parts = name.Split('.');
										string entityKey = parts[0];
										string propName = parts[1];
										if (parts.Count() > 2)
										{
											rightPropName = parts[2];
										}
										// Keys whose first part is not a field of this form are
										// skipped without writing anything.
										if (base.View.BusinessInfo.GetField(entityKey) == null) continue;
										fieldKey = base.View.BusinessInfo.GetField(entityKey).PropertyName;
										// When the referenced value is not an object, such as
										// null, nothing is printed for the key. The lot field is
										// the exception: its "_Text" property is written under
										// entityKey_propName.
										if (!(printItem[fieldKey] is DynamicObject itemValue))
										{
											//字段设置为是文本（例如：批号bar上设置为否，txt_lot设置为是）
											if (fieldKey.EqualsIgnoreCase("LotToBar") || entityKey.EqualsIgnoreCase("FLotToBar"))
											{
												value = printItem[fieldKey + "_Text"];
												name = string.Format("{0}_{1}", entityKey, propName);
												dynamicObject[name] = value;
											}
											continue;
										}
										// The image is repaired before any property is read, so an
										// image key on the same object sees the value RepackData
										// filled in.
										if (itemValue.DynamicObjectType.Properties.Contains("Image") && itemValue["Image"] == null)
										{//解决跨组织,对象图片服务器类型字段为空
											RepackData(itemValue);
										}
										// These two type-name checks only set flags. The flags
										// later pick the default sub-property and decide which id
										// and reference fields are copied.
										if (itemValue.DynamicObjectType.Name.ToUpperInvariant() == "BD_FLEXSITEMDETAILV")
										{
											isMdEntity = true;
										}
										if (itemValue.DynamicObjectType.Name.ToUpperInvariant() == "BD_FLEXVALUESDETAIL")
										{
											isFlexEntity = true;
										}
										name = string.Format("{0}_{1}{2}", entityKey, propName, ObjectUtils.IsNullOrEmptyOrWhiteSpace(rightPropName) ? "" : "_" + rightPropName);
										// Print keys carry a leading "F". "FName" is tried first
										// as "Name", then as "FName". For stock place only, the
										// first MaterialStock row is the last fallback.
										if (itemValue.DynamicObjectType.Properties.Contains(propName.Remove(0, 1)))
										{
											value = itemValue[propName.Remove(0, 1)];
										}
										else if (itemValue.DynamicObjectType.Properties.Contains(propName))
										{
											value = itemValue[propName];
										}
										else if (field.Equals("FMaterialIdToBar.FStockPlaceId") && itemValue.DynamicObjectType.Properties.Contains("MaterialStock") && itemValue["MaterialStock"] is DynamicObjectCollection materialStockCol)
										{
											value = materialStockCol.FirstOrDefault();//默认取第一个物料库位关系数据
										}
										// Still empty after the lookups, a base-data field falls
										// back to reading propName through the lookup form's
										// metadata.
										if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(value) && base.View.BusinessInfo.GetField(entityKey) is BaseDataField baseDataField)
										{//文本值为空则 默认取基础资料默认数据包中的数据
											string formId = baseDataField.LookUpObject.FormId;
											value = GetBaseDataPropByBaseData(formId, propName, itemValue);
										}
									}
									else if (base.View.BusinessInfo.GetField(name) is BasePropertyField basePropertyField)
									{
										string entityControlKey = base.View.BusinessInfo.GetField(name).ControlFieldKey;
										fieldKey = base.View.BusinessInfo.GetField(name).PropertyName;
										string BaseDataPropName = base.View.BusinessInfo.GetField(name).ControlField.DynamicProperty.Name;
										if (printItem[BaseDataPropName] is DynamicObject tmpItemValue)
										{
											value = Convert.ToString(tmpItemValue[fieldKey]);
										}
									}
									else if (base.View.BusinessInfo.GetField(name) != null)
									{
										fieldKey = base.View.BusinessInfo.GetField(name).PropertyName;
										value = printItem[fieldKey];
									}

									//处理附表中基础资料类型字段，填基础资料ID的问题
									if (value is DynamicObject)
									{
										// For flexible item detail the default sub-property is
										// FDataValue. The part of name before the first "_" is
										// also set to the "_Id" value from printItem, and the
										// material reference and id are copied so the label keeps
										// its material link.
										if (isMdEntity)
										{
											rightPropName = ObjectUtils.IsNullOrEmptyOrWhiteSpace(rightPropName) ? "FDataValue" : rightPropName;
											if ((value as DynamicObject).DynamicObjectType.Properties.Contains(rightPropName))
											{
												dynamicObject[name] = (value as DynamicObject)[rightPropName].ToString();
												var targetField = name.Split('_')[0];
												if (dynamicObject.DynamicObjectType.Properties.Contains(targetField))
												{
													var idField = base.View.BusinessInfo.GetField(targetField).PropertyName;
                                                    if (printItem.DynamicObjectType.Properties.Contains(idField + "_Id"))
                                                    {
                                                        dynamicObject[targetField] = printItem[idField + "_Id"];
                                                    }
                                                }
                                                if (dynamicObject.DynamicObjectType.Properties.Contains("FMaterialIdToBar_Ref"))
                                                {
                                                    var materialPropName = base.View.BusinessInfo.GetField("FMaterialIdToBar").PropertyName;
                                                    if (printItem.DynamicObjectType.Properties.Contains(materialPropName) && printItem.DynamicObjectType.Properties.Contains(materialPropName + "_Id"))
                                                    {
                                                        dynamicObject["FMaterialIdToBar_Ref"] = printItem[materialPropName];
                                                        dynamicObject["FMaterialIdToBar_Id"] = printItem[materialPropName + "_Id"];
                                                    }
                                                }
											}
											else
											{
												// Without that property, a requested key containing
												// "Number" maps to Number; any other key maps to
												// Name.
												if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(rightPropName) && rightPropName.Contains("Number"))
												{
													rightPropName = "Number";
												}
												else
												{
													rightPropName = "Name";
												};
												if ((value as DynamicObject).DynamicObjectType.Properties.Contains(rightPropName))
												{
													dynamicObject[name] = (value as DynamicObject)[rightPropName].ToString();
												}
											}

										}
										else if (isFlexEntity)
										{
											// For flex value detail the default sub-property is
											// Name.
											rightPropName = ObjectUtils.IsNullOrEmptyOrWhiteSpace(rightPropName) ? "Name" : rightPropName;
											//#103203 bug。源单带出的辅助属性包含仓库辅助属性数据，打印标签时辅助属性优先取仓库辅助属性
											if (name.StartsWith("FSTOCKLOCIDToBar_FF") && name.EndsWith("_FNumber"))
											{
												rightPropName = rightPropName.Remove(0, 1);
											}
											if ((value as DynamicObject).DynamicObjectType.Properties.Contains(rightPropName))
											{
												dynamicObject[name] = (value as DynamicObject)[rightPropName].ToString();
												var targetField = name.Split('_')[0];
												if (dynamicObject.DynamicObjectType.Properties.Contains(targetField))
												{
													var idField = base.View.BusinessInfo.GetField(targetField).PropertyName;
													if (printItem.DynamicObjectType.Properties.Contains(idField + "_Id"))
													{
														dynamicObject[targetField] = printItem[idField + "_Id"];
													}
												}
												// The stock and in-stock references and ids are
												// copied only when both the reference property and
												// its "_Id" companion exist on printItem.
												if (dynamicObject.DynamicObjectType.Properties.Contains("FStockIdToBar_Ref"))
												{
													var materialPropName = base.View.BusinessInfo.GetField("FStockIdToBar").PropertyName;
													if (printItem.DynamicObjectType.Properties.Contains(materialPropName) && printItem.DynamicObjectType.Properties.Contains(materialPropName + "_Id"))
													{
														dynamicObject["FStockIdToBar_Ref"] = printItem[materialPropName];
														dynamicObject["FStockIdToBar_Id"] = printItem[materialPropName + "_Id"];
													}
												}
												if (dynamicObject.DynamicObjectType.Properties.Contains("FINSTOCKIDToBar_Ref"))
												{
													var materialPropName = base.View.BusinessInfo.GetField("FINSTOCKIDToBar").PropertyName;
													if (printItem.DynamicObjectType.Properties.Contains(materialPropName) && printItem.DynamicObjectType.Properties.Contains(materialPropName + "_Id"))
													{
														dynamicObject["FINSTOCKIDToBar_Ref"] = printItem[materialPropName];
														dynamicObject["FINSTOCKIDToBar_Id"] = printItem[materialPropName + "_Id"];
													}
												}

											}
										}
										else if (field.ToString() == "FSTOCKLOCIDToBar" || field.ToString().Equals("FAuxPropIdToBar"))
										{
											//解决：补打仓库辅助属性标签，辅助可能带出空的关系组值，导致报错
											var id = (value as DynamicObject)["Id"].ToString();
											dynamicObject[name] = id;
										}
										else
										{
											// Any other object prints its Name unless a
											// sub-property was requested. The stock-place key
											// copies the material reference when neither exists.
											rightPropName = ObjectUtils.IsNullOrEmptyOrWhiteSpace(rightPropName) ? "Name" : rightPropName;
											if ((value as DynamicObject).DynamicObjectType.Properties.Contains(rightPropName))
											{
												dynamicObject[name] = (value as DynamicObject)[rightPropName].ToString();
											}
											else if (field.Equals("FMaterialIdToBar.FStockPlaceId") && dynamicObject.DynamicObjectType.Properties.Contains("FMaterialIdToBar_Ref"))
											{
												var materialPropName = base.View.BusinessInfo.GetField("FMaterialIdToBar").PropertyName;
												if (printItem.DynamicObjectType.Properties.Contains(materialPropName) && printItem.DynamicObjectType.Properties.Contains(materialPropName + "_Id"))
												{
													dynamicObject["FMaterialIdToBar_Ref"] = printItem[materialPropName];
													dynamicObject["FMaterialIdToBar_Id"] = printItem[materialPropName + "_Id"];
												}
											}
										}
									}
									else if (dynamicObject.DynamicObjectType.Properties.Contains(name))
									{
										//值为null时，解决出入会计科目要根据科目属性采取不同取值的问题
										if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(value) && name.Contains("_"))
										{
											var fs = name.Split('_');
											var propNumber = "";
											propNumber = fs[1].Remove(0, 1);
											if (!propNumber.Equals("") && printItem.DynamicObjectType.Properties.Contains(propNumber))
											{
												value = printItem[propNumber];
											}
										}

										dynamicObject[name] = value;
										// This is reached only when a dotted flex item key
										// produced a non-object value. It repeats the id and
										// material copying from the object branch above.
										if (isMdEntity)
										{
											dynamicObject[name] = value;
											var themeType = name.Split('_')[0];
											var field2 = base.View.BusinessInfo.GetField(themeType);
											// A related flex group field with a non-string value
											// is replaced by the dotted display text from
											// GetElementValue.
											if (field2 is RelatedFlexGroupField && value != null && !value.GetType().Name.Equals("String"))
											{//#2009361处理基础资料设置了附表显示规则
												var element = (RelatedFlexGroupField)field2;
												dynamicObject[name] = GetElementValue(element, value);
											}

											if (dynamicObject.DynamicObjectType.Properties.Contains(themeType))
											{
												var idField = base.View.BusinessInfo.GetField(themeType).PropertyName;
												if (printItem.DynamicObjectType.Properties.Contains(idField + "_Id"))
												{
													dynamicObject[themeType] = printItem[idField + "_Id"];
												}
											}
											if (dynamicObject.DynamicObjectType.Properties.Contains("FMaterialIdToBar_Ref"))
											{
												var materialPropName = base.View.BusinessInfo.GetField("FMaterialIdToBar").PropertyName;
												if (printItem.DynamicObjectType.Properties.Contains(materialPropName) && printItem.DynamicObjectType.Properties.Contains(materialPropName + "_Id"))
												{
													dynamicObject["FMaterialIdToBar_Ref"] = printItem[materialPropName];
													dynamicObject["FMaterialIdToBar_Id"] = printItem[materialPropName + "_Id"];
												}
											}
										}
									}

									// Non-empty localized values are wrapped in a one-element
									// list.
									if (dynamicObject[name] is LocaleValue && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(dynamicObject[name]))
									{
										var list = new List<LocaleValue> { dynamicObject[name] as LocaleValue };
										dynamicObject[name] = list;
									}
								}
							}
							//获取图片
							if (DynamicObjectUtils.Contains(dynamicObject, "FMaterialIdToBar_FImageFileServer"))
							{
								object tmp = new object();
								GetImageByte(dynamicObject["FMaterialIdToBar_FImageFileServer"], ref tmp);
								dynamicObject["FMaterialIdToBar_FImageFileServer"] = tmp;
							}
							dynamicObjects.Add(dynamicObject);
						}
					}
                    // At most one row is produced per call. An empty array is still assigned when
                    // no row was found.
                    e.DataObjects = dynamicObjects.ToArray();
                }
                base.OnPrepareNotePrintData(e);
            }
            catch (Exception ex)
            {
                UNWLogger.Error(base.Context, "BarCodePrintEdit", "OnPrepareNotePrintData error:" + ex.Message + ex.StackTrace, ex);
            }
            UNWLogger.Info(base.Context, "OnPrepareNotePrintData：", "End DataSourceId=" + e.DataSourceId + " Id=" + string.Join(",", e.BillIds.ToList()));
        }
        /// <summary>
        /// Each field of the related flex form is bound into one JSON array in Tabindex order. The
        /// display names are then joined with ".", so the value reads in the order of the form's
        /// tabs.
        /// </summary>
        private object GetElementValue(RelatedFlexGroupField element, object data)
        {
            //附表数据按Tabindex排序
            var dfs = element.RelateFlexBusinessInfo.GetFieldList().OrderBy(p => { return p.Tabindex; });
            JSONArray jArray = new JSONArray();
            foreach (Field df in dfs)
            {
                element.GetBindSinleValue(df.Key, data as DynamicObject, jArray, 0, false);
            }
            return element.GetDisplayName(jArray, ".");
        }

        /// <summary>
        ///  导入储存文件服务图片根据附件路径或者内部名称获取图片格式
        /// </summary>
        /// <param name="value"></param>
        /// <param name="ret"></param>
        public void GetImageByte(object value, ref object ret)
        {
            Guid gid = Guid.Empty;
            bool isGuid = Guid.TryParse(Convert.ToString(value), out gid);
            if (!isGuid)//直接是文件路径
            {
                string sUrl = ObjectUtils.Object2String(value);
                if (!string.IsNullOrWhiteSpace(sUrl))
                {
                    // Switching the query parameter from "nail=1" to "nail=0" is done before
                    // downloading; only that text is rewritten, and the rest of the URL stays as
                    // given.
                    sUrl = sUrl.Replace("nail=1", "nail=0");
                    UriBuilder builder = new UriBuilder(sUrl);
                    Uri uri = builder.Uri;
                    using (WebClient webClient = new WebClient())
                    {
                        try
                        {
                            byte[] data = webClient.DownloadData(uri);
                            ret = data;
                        }
                        catch (Exception e)
                        {
                            e.StackTrace.ToString();
                        }
                    }
                }
            }
            else
            {
                try
                {

                    var fileInfo = new TFileInfo
                    {
                        FileId = value.ToString(),
                        CTX = base.View.Context
                    };
                    // The file is fetched with the view's context, so the file service works in
                    // the current user's session.
                    ret = new UpDownloadService().GetFileData(fileInfo);
                }
                catch (Exception e)
                {
                    e.StackTrace.ToString();
                }
            }
        }
		/// <summary>
		/// 解决功能组织与物料主组织不一致时，图片服务器类型字段为空的问题
		/// </summary>
		/// <param name="tempObj"></param>
		/// <exception cref="Exception"></exception>
		private void RepackData(DynamicObject tempObj)
		{
			try
			{
				var sql = "SELECT FUSEORGID,FCREATEORGID FROM T_BD_MATERIAL WHERE FMATERIALID=@materilId AND FNUMBER=@number";
				SqlParam param = new SqlParam("@materilId", KDDbType.Int64, Convert.ToInt64(tempObj["Id"]));
				SqlParam param2 = new SqlParam("@number", KDDbType.String, Convert.ToString(tempObj["Number"]));
                var dobj = DBUtils.ExecuteDynamicObject(base.Context, sql, null, null, CommandType.Text, param, param2).FirstOrDefault();
				if (dobj != null)
				{
					bool flag = Convert.ToInt64(dobj["FUSEORGID"]) != Convert.ToInt64(dobj["FCREATEORGID"]);
					if (flag)
					{
						// The source image is the row with the same number whose create and use
						// organizations match. The first such row wins, and no row leaves Image
						// null.
						var sql2 = "SELECT FIMAGE  FROM T_BD_MATERIAL WHERE FCREATEORGID=FUSEORGID AND FNUMBER=@number";
						SqlParam sqlParam2 = new SqlParam("@number", KDDbType.String, Convert.ToString(tempObj["Number"]));
						var dobj2 = DBUtils.ExecuteDynamicObject(base.Context, sql2, null, null, CommandType.Text, sqlParam2).FirstOrDefault();
						if (dobj2 != null)
						{
							tempObj["Image"] = dobj2["FIMAGE"];
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}
		/// <summary>
		/// 传入formId 将formId转化为BaseData传入BarCodeCommonService中
		/// </summary>
		/// <param name="formId"></param>
		/// <param name="fieldProp"></param>
		/// <param name="itemValue"></param>
		/// <returns></returns>
		private object GetBaseDataPropByBaseData(string formId, string fieldProp, DynamicObject itemValue)
		{
			try
			{
				var form = (FormMetadata)MetaDataServiceHelper.Load(base.View.Context, Convert.ToString(formId), true);
				var businessInfo = form.BusinessInfo;
				var field = businessInfo.GetField(fieldProp);
				//从基础资料默认数据包取值
				var oriValue = BarCodeCommonService.GetItemValueFromBaseData(field, itemValue);
				// A combo box returns its stored value, which is replaced by the matching enum
				// caption in the user's locale. If no item matches, the raw value stays.
				if (field is ComboField)//如果是下拉字段，数据包返回的是value，需要根据枚举找到名称
				{
					var comboField = field as ComboField;
					EnumObject enumObject = (EnumObject)comboField.EnumObject;
					var items = enumObject.Items;
					var enumItem = items.FirstOrDefault(p => p.Value.Equals(oriValue));
					if (enumItem != null && enumItem.Caption != null)
					{
						oriValue = enumItem.Caption.ToString(base.Context.UserLocale);
					}
				}
				else if (field is GroupField || oriValue != null)
				{

				}
				else
				{//从自身获取值
					var dObj = businessInfo.GetDynamicObjectType();
					// A null value on a non-group field triggers a full reload of the object by
					// its Id. The field is then read again from the reloaded data, which may still
					// give null.
					itemValue = BusinessDataServiceHelper.Load(base.Context, new object[] { itemValue["Id"] }, dObj).FirstOrDefault();
					oriValue = BarCodeCommonService.GetItemValueFromBaseData(field, itemValue);
				}
				return oriValue;
			}
			catch (Exception ex)
			{
				UNWLogger.Error(base.Context, "BarCode OnPrepareNotePrintData", "error:" + ex.Message + ex.StackTrace, ex);
				return null;
			}
			
		}
	}
}

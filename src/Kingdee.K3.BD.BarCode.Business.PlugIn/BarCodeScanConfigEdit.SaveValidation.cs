/*
 * Validates a barcode scan configuration bill before it is saved, and cancels the save at the
 * first rule that fails. BeforeSave reads header options from the view model and loads the target
 * form's metadata. It also loads the source form's metadata, unless multi-source mixed scanning
 * runs without a source. It then walks the field-mapping rows in ascending sequence order,
 * collecting presence, order, match and required flags that drive a long series of cross-checks
 * per target form, scan mode and option. Each failure shows a message, sets e.Cancel and returns,
 * so the order of the checks decides which message the user sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.FileServer;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    public partial class BarCodeScanConfigEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Runs on every save of the configuration. The checks run strictly one after another; a
        /// failing check shows its message, sets e.Cancel and returns. Only the first broken rule
        /// is reported, and rules further down are not evaluated in that pass.
        /// </summary>
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            // Base handling runs first, so anything it sets on the event is already in place
            // before the configuration rules below are evaluated.
            base.BeforeSave(e);
            // Called before any rule; no return value is read from it here, so it does not cancel
            // this save by itself.
            CheckMatchLoclFormEnable();
           
            // Fixed conversion between auxiliary and main unit on the APP is read as a boolean.
            // When it is on, CheckIsAppQtyAuxiliaryQtyConvert must pass; per the message, both the
            // auxiliary and the main quantity must be mapped, with the main quantity on the last
            // row.
            bool FAppQtyAuxiliaryQtyConvert = Convert.ToBoolean(this.View.Model.GetValue("FAppQtyAuxiliaryQtyConvert"));

            if (FAppQtyAuxiliaryQtyConvert && !CheckIsAppQtyAuxiliaryQtyConvert())
            {
                var errMsg = ResManager.LoadKDString("APP辅单位与主单位固定换算勾选，字段映射需要配置辅单位数量和主单位数量，且主单位数量必须在最后一行！", "0031029000003910", SubSystemType.BASE);
                View.ShowErrMessage(errMsg);
                e.Cancel = true;
                return;
            }

            // Source serial number checking is refused only when three conditions hold together:
            // the option is ticked, check mode (FCHECK) is off, and CheckIsNoSrc reports the
            // no-source mode.
            if (Convert.ToBoolean(this.View.Model.GetValue("FScanCheckSrcSerNum")) == true && !Convert.ToBoolean(this.View.Model.GetValue("FCHECK")) && CheckIsNoSrc())
            {
                var msg = ResManager.LoadKDString("无源单模式不可以勾选扫描校验源单序列号。", "0031029000000010", SubSystemType.BASE);
                View.ShowErrMessage(msg);
                e.Cancel = true;
                return;
            }

            // CheckBillConvertEdit returns false when a material code field or a base data
            // property field is marked editable after conversion, which the message forbids.
            if (!CheckBillConvertEdit())
            {
                var msg = ResManager.LoadKDString("物料编码字段或基础资料属性类型字段不允许勾选转换后编辑。", "0031011000000010", SubSystemType.BASE);
                View.ShowErrMessage(msg);
                e.Cancel = true;
                return;
            }

            // The stock status conversion rule is enforced whenever CheckIsStkStockConvert returns
            // false. Per its message, that bill only works in no-source mode, with material,
            // warehouse, stock status and conversion quantity mapped.
            if (!CheckIsStkStockConvert())
            {
                var msg = ResManager.LoadKDString("库存状态转换单只支持无源单模式且映射字段包含【物料编码】、【仓库】、【库存状态】、【转换数量】。", "0031029000000010", SubSystemType.BASE);
                View.ShowErrMessage(msg);
                e.Cancel = true;
                return;
            }
            // Automatic matching of source data from the barcode is read once here and reused
            // further down, where multi-source mixed scanning also requires it.
            bool IsMatchFromBarCode = Convert.ToBoolean(this.View.Model.GetValue("FMatchFromBarCode"));
            // With barcode matching on, the bill number mapping row must be a match item;
            // CheckBillIsMatch makes that decision.
            if (IsMatchFromBarCode && !CheckBillIsMatch())
            {
                var msg = ResManager.LoadKDString("勾选了【根据条码自动匹配源单数据】则字段映射页签里单据编号字段必须勾选匹配项！", "0031029000011110", SubSystemType.BASE);
                View.ShowErrMessage(msg);
                e.Cancel = true;
                return;
            }
            // Second barcode-matching rule: besides the bill number, no header field may be
            // mapped. The same restriction is applied again after the mapping loop for
            // multi-target and multi-source scanning, through the isincludebill flag.
            if (IsMatchFromBarCode && !CheckNoBillIsHave())
            {
                var msg = ResManager.LoadKDString("勾选了【根据条码自动匹配源单数据】则字段映射页签里不能配置除了单据编号以外的单据头字段！", "0031029000011110", SubSystemType.BASE);
                View.ShowErrMessage(msg);
                e.Cancel = true;
                return;
            }

            #region 称重设置
            // Weighing print rule validation. CheckBarCodeWeighingPrintRule returns an empty
            // string when the rule passes and message text otherwise; that text is passed through
            // LoadKDString before display.
            if (Convert.ToBoolean(this.View.Model.GetValue("FBarCodeWeighingPrintRule")))
            {
                // The bill's Id is handed to the weighing check; 0 is used when the event carries
                // no data objects. Only the first data object is read.
                int fid = e.DynamicObjects == null ? 0 : Convert.ToInt32(e.DynamicObjects[0]["Id"]);
                string msg = CheckBarCodeWeighingPrintRule(fid);
                if (msg.Length > 0)
                {
                    string erroMsg = ResManager.LoadKDString(msg, "0031029000911110", SubSystemType.BASE);
                    View.ShowErrMessage(erroMsg);
                    e.Cancel = true;
                    return;
                }
            }
            #endregion

            #region 物料库区
            // Material stock area option. Both checks are called for their own handling. This
            // method does not inspect any result from them and sets no e.Cancel around them.
            if (Convert.ToBoolean(this.View.Model.GetValue("FMaterialStockGroupId")))
            {
                checkMaterialStockGroupIdTargetBill();
                checkMaterialStockGroupId();
            }
            #endregion
            #region PDA装箱同步
            // PDA package synchronisation needs both a packing rule and a packing template;
            // CheckSynchrPackage returns false when either is missing.
            if (Convert.ToBoolean(this.View.Model.GetValue("FSynchrPackage")))
            {
                if (!CheckSynchrPackage())
                {
                    string msg = ResManager.LoadKDString("勾选了【PDA同步装箱扫描】，【装箱规则、装箱模板】都要有值！", "0031029000003910", SubSystemType.BASE);
                    View.ShowErrMessage(msg);
                    e.Cancel = true;
                    return;
                }

            }


            #endregion

            // Collects every field-mapping sequence number (UNIndex) seen in the loop below. It
            // serves both to detect duplicate sequence numbers and, afterwards, to find the
            // highest sequence, which the quantity field must hold.
            List<long> unindex = new List<long>();
            // Source and target form references. When no target is chosen, control goes to the
            // final else branch and shows the generic "select source and target" message.
            DynamicObject sources = this.View.Model.GetValue("FSOURCEEBILL") as DynamicObject;
            DynamicObject target = this.View.Model.GetValue("FTARGETBILL") as DynamicObject;
            // Row counts of the bill-type mapping grid, the field mapping grid and the APP source
            // list grid. entryCount drives both the no-source and the source-mode bill type rules.
            long entryCount = this.View.Model.GetEntryRowCount("FScanConfigBillType");
            long fentitycount = this.View.Model.GetEntryRowCount("FEntity");
            long fEntitySourceFieldcount = this.View.Model.GetEntryRowCount("FEntitySourceField");
            Entity FEntity = this.View.BusinessInfo.GetEntryEntity("FEntity");
            var entityData = this.View.Model.GetEntityDataObject(FEntity);
            // Mapping rows are sorted ascending by sequence number before the loop, and several
            // checks rely on that order. An organisation field must be met before the fields that
            // use it, and a warehouse default before a location default. The last quantity row met
            // is the one with the highest sequence.
            var listNew1 = entityData.OrderBy(p => p["UNIndex"]);
            List<DynamicObject> listNew = listNew1.ToList();
            var Module_Id = Convert.ToString(this.View.Model.GetValue("FMODULEID"));
            var Module = Convert.ToString(this.View.Model.GetValue("FMODULE"));
            // CheckModule compares the PDA module code with the PDA module; per the message, one
            // module code must always name the same module.
            var CheckModuleResult = CheckModule(Module_Id, Module);
            if (!CheckModuleResult)
            {
                //相同【PDA模块编码】对应的【PDA模块】不一致，请检查！
                var errMsg = ResManager.LoadKDString("相同【PDA模块编码】对应的【PDA模块】不一致，请检查！", "0011019000003910", SubSystemType.BASE);
                // This branch uses ShowMessage while others use ShowErrMessage; both cancel the
                // save in the same way.
                this.View.ShowMessage(errMsg);
                e.Cancel = true;
                return;
            }
            if (target != null)
            {
                // With no source selected, sourceid is empty. Multi-source mixed scanning accepts
                // that; every other path rejects an empty source further down.
                var sourceid = sources != null ? Convert.ToString(sources["Id"]) : "";
                var targetid = Convert.ToString(target["Id"]);
                // All header options are read up front, as booleans or strings. Convert.ToString
                // turns a null value into an empty string, so the Equals calls on these strings
                // below work when an option is unset, and empty counts as "not chosen".
                var ischeck = Convert.ToBoolean(this.View.Model.GetValue("FCHECK"));
                var isAudit = Convert.ToBoolean(this.View.Model.GetValue("FIsAudit"));
                var isAutoBulid = Convert.ToBoolean(this.View.Model.GetValue("FIsAutoBulid"));
                var isBoxUpByBill = Convert.ToBoolean(this.View.Model.GetValue("FIsBoxUpByBill"));
                var isAllowMix = Convert.ToBoolean(this.View.Model.GetValue("FIsAllowMix"));
                var crossOrgScan = Convert.ToBoolean(this.View.Model.GetValue("FCrossOrgScan"));
                var FMultiSrcBillScan = Convert.ToBoolean(this.View.Model.GetValue("FMultiSrcBillScan"));
                var FPushMultiTargetBill = Convert.ToBoolean(this.View.Model.GetValue("FPushMultiTargetBill"));
                var FIsPrint = Convert.ToBoolean(this.View.Model.GetValue("FIsPrint"));
                var FBillPrintTemplete = Convert.ToString(this.View.Model.GetValue("FBillPrintTemplete"));
                var FAppPrintCode = Convert.ToString(this.View.Model.GetValue("FAppPrintCode"));
                var FIsCustNumVerifier = Convert.ToBoolean(this.View.Model.GetValue("FIsCustNumVerifier"));
                var FCheckAuditBill = Convert.ToBoolean(this.View.Model.GetValue("FCheckAuditBill"));
                var FIsAutoPackScan = Convert.ToBoolean(this.View.Model.GetValue("FIsAutoPackScan"));
                var FOptReportByProcess = Convert.ToBoolean(this.View.Model.GetValue("FOptReportByProcess"));
                var FWholeAppointWare = Convert.ToBoolean(this.View.Model.GetValue("FWholeAppointWare"));
                var FCarryLocationOpt = Convert.ToString(this.View.Model.GetValue("FCarryLocationOpt"));
                var FIsCarryInventoryQty = Convert.ToBoolean(this.View.Model.GetValue("FIsCarryInventoryQty"));
                var FIsAuxPropSpit = Convert.ToBoolean(this.View.Model.GetValue("FIsAuxPropSpit"));
                var FMultiSrcMixScan = Convert.ToBoolean(this.View.Model.GetValue("FMultiSrcMixScan"));
                var outFIFOScan = Convert.ToString(this.View.Model.GetValue("FOutStockFIFOScan"));
                var updateInventoryStatus = Convert.ToString(this.View.Model.GetValue("FUpdateInventoryStatus"));
                var updateQtyControl = Convert.ToString(this.View.Model.GetValue("FUpdateQtyControl"));
                var authCode = Convert.ToString(this.View.Model.GetValue("FAuthCode"));
                var FOpTransferScanMode = Convert.ToString(this.View.Model.GetValue("FOpTransferScanMode"));
                var FPdaScanAndPrint = Convert.ToBoolean(this.View.Model.GetValue("FPdaScanAndPrint"));
                var FLocaUserFilterSrcMsg = Convert.ToBoolean(this.View.Model.GetValue("FLocaUserFilterSrcMsg"));
                var FRatios = Convert.ToString(this.View.Model.GetValue("FRatios"));
                var FCheckEntryQtyRatio = Convert.ToBoolean(this.View.Model.GetValue("FCheckEntryQtyRatio"));
                var dataFormSource = Convert.ToBoolean(this.View.Model.GetValue("FDataFormSource"));
                var FQueryInventorySet = Convert.ToString(this.View.Model.GetValue("FQueryInventorySet"));
                var isMatchAuth = Convert.ToBoolean(this.View.Model.GetValue("FIsmatchAuth"));
                var analyQtySet = Convert.ToString(this.View.Model.GetValue("FAnalyQtySet")); 
                var FIsEnableFunctionAnalysis = Convert.ToBoolean(this.View.Model.GetValue("FIsEnableFunctionAnalysis"));
                var FPackcodeScanCtrl = Convert.ToString(this.View.Model.GetValue("FPackcodeScanCtrl"));
                var FScanSubType = Convert.ToString(this.View.Model.GetValue("FScanSubType"));
                var FPreScanWorkflow = Convert.ToBoolean(this.View.Model.GetValue("FPreScanWorkflow"));
                // Pre-business object and document type are read as references, so null means not
                // chosen; the pre-workflow check below relies on that.
                var FPreBusinessObj = this.View.Model.GetValue("FPreBusinessObj") as DynamicObject;
                var FDocumentType = this.View.Model.GetValue("FDocumentType") as DynamicObject;
                var FBarCodeModel = Convert.ToString(this.View.Model.GetValue("FBarCodeModel"));
                var FTemplateValue = Convert.ToString(this.View.Model.GetValue("FTemplateValue"));
                var PkgTemplet = Convert.ToString(this.View.Model.GetValue("FPackagePrintTemplete"));
                bool isHasSourceAddMaterial = Convert.ToBoolean(this.View.Model.GetValue("FIsHasSourceAddMaterial"));

                // Target form metadata is loaded by form id. Its field list resolves each mapping
                // row's key to a typed field (bill number, quantity, base data and so on), and its
                // main organisation field feeds the cross-organisation rules.
                FormMetadata tmp = (FormMetadata)MetaDataServiceHelper.Load(this.Context, Convert.ToString(targetid), true);
                var objectTypeFields = tmp.BusinessInfo;
                var fieldlist = objectTypeFields.GetFieldList();
                OrgField mainOrgField = objectTypeFields.MainOrgField;

                // The display name of the chosen barcode model is written into FBarCodeModelName
                // before the remaining checks run. It is therefore set even when a later rule
                // cancels the save.
                string FBarCodeModelName = GetBarcodeModelName(this.Context, FBarCodeModel);
                this.Model.SetValue("FBarCodeModelName", FBarCodeModelName);
                // Except in multi-source mixed scanning, both a source and a target form are
                // required.
                if (!FMultiSrcMixScan)
                {
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sourceid) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(targetid))
                    {
                        var errMsg = ResManager.LoadKDString("请选择源单和目标单！", "0011019000003910", SubSystemType.BASE);
                        this.View.ShowMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }
                }


                // Source metadata is skipped only when mixed scanning runs without a source;
                // sourcefieldlist is then null. The APP source list loop and CheckSourceField are
                // skipped under the same mixed-scan flag.
                FormMetadata sourceTmp = (FMultiSrcMixScan && ObjectUtils.IsNullOrEmptyOrWhiteSpace(sourceid)) ? null : (FormMetadata)MetaDataServiceHelper.Load(this.Context, Convert.ToString(sourceid), true);
                var sourcefieldlist = sourceTmp != null ? sourceTmp.BusinessInfo.GetFieldList() : null;

                // Mixed scanning requires the target id to be a key in KEY2INVTYPE whose value is
                // "1"; a target absent from the map also fails. The message calls this an
                // inbound-type bill.
                if (FMultiSrcMixScan)
                {
                    if (!(BarCodeConst.KEY2INVTYPE.ContainsKey(targetid) && BarCodeConst.KEY2INVTYPE[targetid].Equals("1")))
                    {

                        var errMsg = ResManager.LoadKDString("多类源单条码混合扫描入库，目标单须为入库类型单据", "1e14e1ec79a141f9", "APP_ISVPAAC2016062210550");
                        this.View.ShowErrMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }
                }

                // Outbound FIFO control with value "1" or "2" needs an outbound target. The target
                // id must be a key in KEY2INVTYPE, and then it must either be STK_TransferDirect
                // (whatever its map value) or map to "2". Value "3" skips this test but requires
                // an authorisation code below.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(outFIFOScan))
                {
                    if (outFIFOScan.Equals("1") || outFIFOScan.Equals("2"))
                    {
                        if (!(BarCodeConst.KEY2INVTYPE.ContainsKey(targetid)
                            && (StringUtils.EqualsIgnoreCase(targetid, "STK_TransferDirect") ||
                            BarCodeConst.KEY2INVTYPE[targetid].Equals("2"))))
                        {

                            var errMsg = ResManager.LoadKDString("启用出库先进先出管控，目标单须为出库类型单据", "2573f385caaa4631", "APP_ISVPAAC2016062210550");
                            this.View.ShowErrMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }

                    }
                }

                // Mixed scanning cannot run without automatic matching of source data from the
                // barcode, so the combination is refused.
                if (FMultiSrcMixScan && !IsMatchFromBarCode)
                {
                    var errMsg = ResManager.LoadKDString("多类源单条码混合扫描入库，必须勾选根据条码自动匹配源单信息", "e0598e7aec264ec7", "APP_ISVPAAC2016062210550");
                    this.View.ShowErrMessage(errMsg);
                    e.Cancel = true;
                    return;
                }

                // Updating barcode stock status on successful audit (value "1") requires automatic
                // audit (FIsAudit) to be ticked.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(updateInventoryStatus))
                {
                    if (updateInventoryStatus.Equals("1") && !isAudit)
                    {
                        var errMsg = ResManager.LoadKDString("参数【更新条码库存状态】为审核成功，必须勾选支持自动审核", "5dd5bdf4d1054f50", "APP_ISVPAAC2016062210550");
                        this.View.ShowErrMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }
                }
                //给授权码添加验证
                if (updateQtyControl.Equals("2") || outFIFOScan.Equals("3") || isMatchAuth)
                {
                    // An authorisation code is mandatory when quantity control is "2", FIFO
                    // control is "3", or authorisation matching is on; in every other case it may
                    // stay blank.
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(authCode))
                    {
                        var errMsg = ResManager.LoadKDString("【授权码】不许为空！", "5dd5bdf4d1054f50", "APP_ISVPAAC2016062210550");
                        this.View.ShowErrMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }
                }

                // Applied to every code, blank ones included. Any character in the range U+4E00 to
                // U+9FA5 (CJK unified ideographs) makes the code fail. Only that range is tested,
                // so characters outside it pass this rule.
                if (Regex.IsMatch(authCode, "[\u4e00-\u9fa5]"))
                {
                    var errMsg = ResManager.LoadKDString("【授权码】只允许输入字母和数字！", "5dd5bdf4d1054f50", "APP_ISVPAAC2016062210550");
                    this.View.ShowErrMessage(errMsg);
                    e.Cancel = true;
                    return;
                }

                // Entry quantity ratio checking needs a ratio value, which must then be a whole
                // number from 1 to 100.
                if (FCheckEntryQtyRatio)
                {
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(FRatios))
                    {
                        var errMsg = ResManager.LoadKDString("勾选了【校验核对分录数量比例】，分录数量比例不能为空！", "a84d4f06120a4776", "APP_ISVPAAC2016062210550");
                        this.View.ShowErrMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }

                    // 正则表达式校验：1到100的整数（含100，不含小数）
                    bool isValid = Regex.IsMatch(FRatios, @"^([1-9]|[1-9]\d|100)$");
                    // The anchored pattern accepts 1 to 9, 10 to 99, or exactly 100. For example
                    // "7" and "100" pass, while "0", "07", "101" and "50.5" fail.
                    if (!isValid)
                    {
                        var errMsg = ResManager.LoadKDString("【分录数量比例】只允许输入1-100之间的数值！", "d80d3a580b454fa9", "APP_ISVPAAC2016062210550");
                        this.View.ShowErrMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }
                }

                // Package code scan control "2" (follow the scan configuration) needs a scan
                // submit control type to be chosen.
                if (FPackcodeScanCtrl.Equals("2") && ObjectUtils.IsNullOrEmptyOrWhiteSpace(FScanSubType))
                {
                    var errMsg = ResManager.LoadKDString("【包装条码扫描控制】选择'按扫描配置设置'时，【扫描提交控制方式】值不能为空！", "7f09deff97fa4b5a", "APP_ISVPAAC2016062210550");
                    this.View.ShowErrMessage(errMsg);
                    e.Cancel = true;
                    return;
                }
                #region 扫描控制前置作业流程
                // The pre-workflow option needs both a pre-business object and a document type.
                // The three branches only choose which message names the missing part. When both
                // are set, msg stays empty and the check passes.
                if (FPreScanWorkflow)
                {
                    string msg = string.Empty;
                    if (FPreBusinessObj == null && FDocumentType == null)
                    {
                        msg = ResManager.LoadKDString("【扫描校验前置作业流程】勾选时，【前置业务对象】和【单据类型】不能为空！", "435170b102354c9b", "APP_ISVPAAC2016062210550");
                    }
                    else if (FPreBusinessObj == null && FDocumentType != null)
                    {
                        msg = ResManager.LoadKDString("【扫描校验前置作业流程】勾选且【单据类型】选择时，【前置业务对象】不能为空！", "8afc7c081dc947e1", "APP_ISVPAAC2016062210550");
                    }
                    else if (FDocumentType == null && FPreBusinessObj != null)
                    {
                        msg = ResManager.LoadKDString("【扫描校验前置作业流程】勾选且【前置对象】选择时，【单据类型】不能为空！", "5fe4e3ea84134263", "APP_ISVPAAC2016062210550");
                    }

                    if (!StringUtils.IsEmpty(msg))
                    {
                        View.ShowErrMessage(msg);
                        e.Cancel = true;
                        return;
                    }

                }

                #endregion

                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(FTemplateValue))
                {
                    // Template source "1" (from the scan configuration) requires a packaging print
                    // template.
                    if (FTemplateValue.Equals("1") && ObjectUtils.IsNullOrEmptyOrWhiteSpace(PkgTemplet))
                    {
                        var errMsg = ResManager.LoadKDString("【模板取值】选择'扫描配置设置'时，【装箱模板】不能为空！", "7ebfb82a0573444e", "APP_ISVPAAC2016062210550");
                        this.View.ShowErrMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }

                }
                if (targetid != null)
                {
                    // Marks the fixed asset change and barcode master file targets, which several
                    // mapping requirements below exempt. Both comparisons ignore case.
                    bool isfaTarget = StringUtils.EqualsIgnoreCase(targetid, "FA_CHANGE");
                    bool isbdTarget = StringUtils.EqualsIgnoreCase(targetid, "BD_BarCodeMainFile");
                    //批号调整单仅支持无源单模式
                    if (StringUtils.EqualsIgnoreCase(sourceid, "STK_LOTADJUST"))
                    {
                        // With the lot adjustment bill as source, the target must be the same bill
                        // and check mode must be off; in other words, only no-source mode is
                        // allowed.
                        if (!StringUtils.EqualsIgnoreCase(sourceid, targetid) || ischeck)
                        {
                            var errMsg = ResManager.LoadKDString("批号调整单仅支持无源单模式", "8eeb199025f94059", "APP_ISVPAAC2016062210550");
                            this.View.ShowErrMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }
                    }
                    // No-source mode means source equal to target with check mode off. It needs at
                    // least one bill-type mapping row. The fixed asset change, barcode master
                    // file, stock count, asset counting and packaging forms are exempt.
                    if (StringUtils.EqualsIgnoreCase(sourceid, targetid) && !ischeck && !isfaTarget && !isbdTarget && !StringUtils.EqualsIgnoreCase(sourceid, "STK_StockCountInput")
                        && !StringUtils.EqualsIgnoreCase(sourceid, "FA_CountingReport") && entryCount <= 0 && !StringUtils.EqualsIgnoreCase(targetid, "UN_Packaging"))
                    {
                        //无源单模式，单据类型映射关系必须录入！
                        var errMsg = ResManager.LoadKDString("无源单模式，单据类型映射关系必须录入！", "0011019000003910", SubSystemType.BASE);
                        this.View.ShowMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }
                    // Same-form push lifts the one-row limit. Without it, no-source mode may keep
                    // just one target bill type, so an entryCount of 2 fails. The two counting
                    // forms are exempt.
                    bool FSameFormPush = Convert.ToBoolean(this.View.Model.GetValue("FSameFormPush"));
                    //无源单模式，生成单据只允许维护一个目标单据类型！
                    if (!FSameFormPush && StringUtils.EqualsIgnoreCase(sourceid, targetid) && entryCount > 1 && !StringUtils.EqualsIgnoreCase(sourceid, "STK_StockCountInput")
                        && !StringUtils.EqualsIgnoreCase(sourceid, "FA_CountingReport"))
                    {
                        var errMsg = ResManager.LoadKDString("无源单模式，生成单据只允许维护一个目标单据类型！", "0011019000003910", SubSystemType.BASE);
                        this.View.ShowMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }
                    // && binds tighter than ||, so the branch runs for no-source mode with a print
                    // code set, or for a barcode master file target with scan-and-print on. Codes
                    // "1", "2", "4", "5" and "6" are then refused unless same-form push is on; "3"
                    // or an empty code passes.
                    if (StringUtils.EqualsIgnoreCase(sourceid, targetid) && !ischeck && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(FAppPrintCode) || (StringUtils.EqualsIgnoreCase(targetid, "BD_BarCodeMainFile") && FPdaScanAndPrint != false))
                    {
                        if (FAppPrintCode.Equals("1") || FAppPrintCode.Equals("2") || FAppPrintCode.Equals("4") || FAppPrintCode.Equals("5") || FAppPrintCode.Equals("6"))
                        {
                            if (!FSameFormPush)
                            {
                                var errMsg = ResManager.LoadKDString("保存失败，无源单生成模式或已勾选【PDA扫描生成及打印】且目标单为“条码主档”时，【APP物料条码打印】字段只允许设置为空或者选择“APP配置界面数据”。", "ee6808c2f1104232", "APP_ISVPAAC2016062210550");
                                this.View.ShowMessage(errMsg);
                                e.Cancel = true;
                                return;
                            }
                        }
                    }
                    // Source and target differ here, so ticking check mode is refused; check mode
                    // only works when both are the same form.
                    if (!StringUtils.EqualsIgnoreCase(sourceid, targetid))
                    {
                        // 校验模式
                        if (ischeck)
                        {
                            //如果勾选校验模式，源单和目标单必须相同
                            var errMsg = ResManager.LoadKDString("勾选校验模式，源单和目标单必须一致！", "0011019000003910", SubSystemType.BASE);
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;

                        }
                    }
                    // Stock count input and asset counting report are counting modes. Check mode
                    // is refused in this block, and a target differing from the source is refused
                    // in the next; both blocks test the same two source ids.
                    if (StringUtils.EqualsIgnoreCase(sourceid, "STK_StockCountInput") || StringUtils.EqualsIgnoreCase(sourceid, "FA_CountingReport"))
                    {
                        // 盘点模式
                        if (ischeck)
                        {
                            var errMsg = ResManager.LoadKDString("盘点功能不能勾选校验模式！", "0011019000003910", SubSystemType.BASE);
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }
                    }
                    if (StringUtils.EqualsIgnoreCase(sourceid, "STK_StockCountInput") || StringUtils.EqualsIgnoreCase(sourceid, "FA_CountingReport"))
                    {
                        // 盘点模式
                        if (!StringUtils.EqualsIgnoreCase(sourceid, targetid))
                        {
                            var errMsg = ResManager.LoadKDString("盘点功能,源单和目标单必须一致！", "0011019000003910", SubSystemType.BASE);
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }

                    }
                    // Fixed asset change target follows the same two rules as counting: no check
                    // mode, and the source must equal the target.
                    if (isfaTarget)
                    {
                        if (ischeck)
                        {
                            var errMsg = ResManager.LoadKDString("固定资产变更功能不能勾选校验模式！", "2311b4f66f014714", "APP_ISVPAAC2016062210550");
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;

                        }
                        if (!StringUtils.EqualsIgnoreCase(sourceid, targetid))
                        {

                            var errMsg = ResManager.LoadKDString("固定资产变更功能,源单和目标单必须一致！", "c4129bcdfc3046fe", "APP_ISVPAAC2016062210550");
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }
                    }
                    // Source mode (source differs from target) needs bill-type mapping rows, and
                    // each source bill type may appear only once. Rows with either type empty are
                    // skipped. For example, rows A→X then A→Y fail on the second row, while A→X
                    // and B→X pass because target types may repeat.
                    if (!StringUtils.EqualsIgnoreCase(sourceid, targetid))
                    {
                        var EntityForSource = new Dictionary<string, string>();
                        string s = string.Empty;
                        string t = string.Empty;
                        string msg = string.Empty;
                        if (entryCount <= 0)
                        {
                            msg = ResManager.LoadKDString("有源单模式，单据类型映射关系必须录入！", "0011019000003910", SubSystemType.BASE);
                            this.View.ShowMessage(msg);
                            e.Cancel = true;
                            return;
                        }
                        for (int index = 0; index < entryCount; index++)
                        {
                            if (this.View.Model.GetValue("FSOURCEBILLTYPE", index) != null && this.View.Model.GetValue("FTARGETBILLTYPE", index) != null)
                            {
                                DynamicObject sourcetype = this.View.Model.GetValue("FSOURCEBILLTYPE", index) as DynamicObject;
                                DynamicObject targettype = this.View.Model.GetValue("FTARGETBILLTYPE", index) as DynamicObject;
                                s = Convert.ToString(sourcetype["Id"]);
                                t = Convert.ToString(targettype["Id"]);
                                if (!EntityForSource.ContainsKey(s))
                                {
                                    EntityForSource.Add(s, t);
                                }
                                else
                                {
                                    msg = ResManager.LoadKDString("有源单模式，单据类型映射关系：一个源单类型只能对应一个目标单类型！", "0011019000003910", SubSystemType.BASE);
                                    this.View.ShowMessage(msg);
                                    e.Cancel = true;
                                    return;
                                }
                            }
                        }


                    }

                    //启用校验扫描审核状态单据时,目标单须包含自定义字段FScanQty
                    if (FCheckAuditBill && !FIsAutoPackScan)
                    {
                        // Checking the audit status of scanned bills, unless auto-pack scanning is
                        // on, needs the target form to have a field keyed FScanQty. The key
                        // comparison is case-sensitive.
                        var _tempScanQty = fieldlist.Where(p => p.Key.Equals("FScanQty")).FirstOrDefault();
                        if (_tempScanQty == null)
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("启用校验扫描审核状态单据,目标单须包含自定义字段【FScanQty】", "e1ed823b46ca434f", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;

                        }


                    }

                    #region 遍历条码单据字段

                    // 是否包含单据编码
                    bool isHaveBillNo = false;
                    // 单据编码的序号
                    long isHaveBillNoIndex = 0;
                    // 是否包含数量
                    bool isHaveQty = false;
                    // 数量的序号
                    long qtyIndex = 0;
                    // 是否包含物料
                    bool isHaveFItemID = false;
                    // 物料是否勾选库存查询维度
                    bool isInvQueryDimension = false;
                    // 物料序号
                    long isHaveFItemIDIndex = 0;
                    // Asset number and card number presence flags; fixed asset counting needs both
                    // of them.
                    bool isHaveFAssetNumber = false;
                    bool isHaveFCardNumber = false;
                    // 是否包含工序号
                    bool isHaveOper = false;
                    // Ends as the sequence of the last operation-number row; split-card transfer
                    // compares the plan number row against it.
                    long operidindex = 0;
                    // 是否包含工序序列
                    bool isHaveSeqNumber = false;
                    // 物料是否匹配项
                    bool isHaveFItemIDMatched = false;
                    // 工序号、工序序列是否都为匹配项
                    bool isOperSeqAllMatch = true;
                    // 是否包含作业
                    bool isHaveProcess = false;
                    // 作业、工序号、工序序列是否都为匹配项
                    bool isOperAllMatch = true;
                    // 作业、工序号、工序序列是否都为必填项
                    bool isOperAllRequired = true;
                    // 分录固定显示的字段个数
                    long fixedCount = 0;
                    // Receive/deliver check type. When it is set and check mode is on, the
                    // mandatory quantity and material rules are lifted.
                    var FRecvDelvCheck = Convert.ToString(this.View.Model.GetValue("FRecvDelvCheck"));
                    // Warehouse presence, sequence and match flags, paired with the stock location
                    // flags below for ordering and match checks.
                    bool isHaveWarehouse = false;
                    long isHaveWarehouseIndex = 0;
                    bool isWarehouseMatch = false;
                    bool isHaveStockLoc = false;
                    long isHaveStockLocIndex = 0;
                    bool isStockLocMatch = false;
                    // Batch presence and sequence, used for the "material before batch" rule, for
                    // lot adjustment and for FIFO control.
                    bool isHavebatchid = false;
                    long isHavebatchidindex = 0;
                    // 是否包含生产日期
                    bool isHaveProduceDate = false;
                    // 不允许设置默认值的字段是否设置了默认值
                    bool isHaveForbiddenDefValue = false;
                    // 仓库是否设置了默认值
                    bool isHaveWarehouseDefValue = false;
                    // Set when a stock location default is met, then cleared right after its
                    // check. Each location default is therefore judged only against the warehouse
                    // default seen before it.
                    bool isHaveStockLocDefvalue = false;
                    // 默认仓库是否启用仓位管理
                    bool isDefStockOpenLocation = false;
                    // Show flags of the material row and of the last quantity row, each of which
                    // must be shown on the PDA.
                    bool isMaterialShow = false;
                    bool isQtyShow = false;
                    // Cross-organisation state. isHaveOrg is set by the single allowed
                    // organisation field, and crossOrgKey holds that field's key. crossOrgFields
                    // collects the keys of base data fields bound to it.
                    bool isHaveOrg = false;
                    string crossOrgKey = string.Empty;
                    //跨组织相关的组织字段列表
                    List<string> crossOrgFields = new List<string>();
                    // Packaging-target flags: package code, FQty sequence, entry barcode, box
                    // capacity and installed quantity, all required for UN_Packaging.
                    bool isHavePackaging = false;
                    long fpackagingIndex = 0;
                    bool isHaveEntryBarCode = false;
                    bool isHaveBoxCapacity = false;
                    bool isHaveInstalledQty = false;
                    bool isHaveFQty = false;
                    long fQtyIndex = 0;
                    // Bill code and detail bill code presence, required when packing by bill; box
                    // material and item presence, required when mixing is not allowed.
                    bool isHaveBillcode = false;
                    bool isHaveDetailBillcode = false;
                    bool IsBoxMaterialId = false;//箱物料是否存在
                    bool IsItem = false;//物料是否存在
                    // From-source and from-inventory flags of the warehouse and location rows,
                    // plus the last quantity row's, feed the value-source conflict checks after
                    // the loop.
                    bool isHaveWarehouseFromSource = false;
                    bool isHaveStockLocFromSource = false;
                    bool isHaveWarehouseFromInventory = false;
                    bool isHaveStockLocFromInventory = false;
                    bool isQtyFromSourceOrInventory = false;
                    // Auxiliary property presence, match and editable flags, used by the segmented
                    // auxiliary property rule.
                    bool isHaveAuxProp = false;
                    bool isAuxPropMatch = false;
                    bool isAuxPropEnable = false;
                    // Starts true and becomes false when any FQty, material, warehouse or batch
                    // row is not marked required; lot adjustment needs it to stay true.
                    bool isHaveRequired = true;
                    // Source and destination warehouse and location flags, set only when the
                    // target is STK_TransferDirect.
                    bool isHaveSrcStockward = false;
                    bool isHaveSrcLocation = false;
                    bool isHaveSrcWarehouseFromInventory = false;
                    bool isHaveSrcLocationFromInventory = false;
                    bool isHaveDestStockward = false;
                    bool isHaveDestLocation = false;
                    bool isHaveDestWarehouseFromInventory = false;
                    bool isHaveDestLocationFromInventory = false;
                    // 是否包含单据编号以外的单据头字段
                    bool isincludebill = false;
                    // Work plan number row: sequence, presence and match. The match flag starts
                    // true and is cleared by a row not marked as match.
                    long inOPBillNoindex = 0;
                    bool isHaveInOPBillNo = false;
                    bool isInOPBillNoMatch = true;
                    // Customer presence in the mapping and in the APP source list; either one
                    // satisfies the customer tare deduction rule.
                    bool isHaveCustomer = false;
                    bool isHaveSrcCustomer = false;
                    // FListIndex values seen so far; list display order must be unique and
                    // positive.
                    List<long> listIndexes = new List<long>();
                    // Book and recount fields that are refused when the target is the asset
                    // counting report.
                    List<string> faBookFields = new List<string>() { "FBookQty", "FBookPositionId", "FBookUseDeptid", "FBookUserId", "FReQty", "FRePositionId", "FReUseDeptId", "FReUserId", "FReCheckerId", "FReDate" };
                    // Initial-count fields and the remark, which are exempt from the match
                    // requirement for asset counting.
                    List<string> faInitFields = new List<string>() { "FInitPositionId", "FInitUseDeptId", "FInitUserId", "FEntryDescription" };
                    // Maps each field key to its row. Duplicate keys are refused, and the fixed
                    // asset change rules look rows up by key afterwards. Keys compare
                    // case-sensitively.
                    Dictionary<string, DynamicObject> fieldKeyMap = new Dictionary<string, DynamicObject>();
                    // Each mapping row is checked in ascending sequence order. Inside the loop the
                    // order is: duplicate key, forbidden counting fields, duplicate sequence, list
                    // index rules, positive sequence, then classification by field type.
                    for (int index = 0; index < listNew.Count(); index++)
                    {
                        var isShow = Convert.ToString(listNew[index]["FIsShow"]);
                        var num = Convert.ToString(listNew[index]["FFieldKey"]);
                        var ListIndexNo = Convert.ToInt64(listNew[index]["UNIndex"]);
                        var DefaultValue = Convert.ToString(listNew[index]["DefaultValue"]);
                        // The cross-organisation mark is cleared on every row before
                        // classification, so only rows that qualify in this pass end up true.
                        listNew[index]["CrossOrgField"] = false;
                        var FListIndex = Convert.ToInt64(listNew[index]["FListIndex"]);
                        if (fieldKeyMap.ContainsKey(num))
                        {
                            var dupFieldName = Convert.ToString(listNew[index]["Field"]);
                            this.View.ShowErrMessage(ResManager.LoadKDString("请勿维护重复字段，重复字段为：" + dupFieldName, "0adeb16d82ac4a47", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                        fieldKeyMap.Add(num, listNew[index]);
                        // targetid.Equals is case-sensitive here, unlike the EqualsIgnoreCase
                        // comparisons used elsewhere.
                        if (targetid.Equals("FA_CountingReport") && faBookFields.Contains(num))
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("资产盘点表扫描配置不允许配置账存数量、账存使用人、账存使用部门、账存资产位置、复盘数量、复盘资产位置、复盘使用部门、复盘使用人、复盘人、复盘日期等字段", "0adeb16d82ac4a47", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                        // Sequence numbers must be unique. The duplicate test runs before the
                        // "greater than 0" test further down, so two rows with sequence 0 are
                        // reported as duplicates.
                        if (unindex.Contains(ListIndexNo))
                        {
                            var errMsg = string.Format(ResManager.LoadKDString(@"顺序号不能重复!", "52367bb0aae34256", "APP_ISVPAAC2016062210550"));
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }
                        unindex.Add(ListIndexNo);
                        // List display order must be positive and unique; it is checked on its
                        // own, apart from the sequence number.
                        if (FListIndex <= 0)
                        {
                            var errMsg = string.Format(ResManager.LoadKDString(@"列表顺序号必须大于0!", "9afaa913c3274063", "APP_ISVPAAC2016062210550"));
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }
                        if (listIndexes.Contains(FListIndex))
                        {
                            var errMsg = string.Format(ResManager.LoadKDString(@"列表顺序号不能重复!", "16e97212db36450d", "APP_ISVPAAC2016062210550"));
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }
                        listIndexes.Add(FListIndex);
                        // Match and required flags of the row feed most of the per-type flags
                        // below.
                        bool ismatch = Convert.ToBoolean(listNew[index]["IsMatch"]);
                        bool mustInput = Convert.ToBoolean(listNew[index]["IsRequired"]);
                        if (ListIndexNo <= 0)
                        {
                            var errMsg = string.Format(ResManager.LoadKDString(@"顺序号必须大于0!", "97ea672325f14c15", "APP_ISVPAAC2016062210550"));
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }

                        // Classification runs only for rows with a field key and a present FIsShow
                        // value. A boolean converts to "True" or "False", so a row hidden from the
                        // PDA still passes this test as long as the value exists.
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(num) == false && ObjectUtils.IsNullOrEmptyOrWhiteSpace(isShow) == false)
                        {
                            // The row's key is resolved against the target form's fields by exact,
                            // case-sensitive comparison.
                            var _temp = fieldlist.Where(p => p.Key == Convert.ToString(num)).FirstOrDefault();
                            // A field on an entity of type 0 other than the bill number sets
                            // isincludebill; the comment on that flag calls these header fields.
                            if ((_temp.Entity.EntityType == 0) && !(_temp is BillNoField)) isincludebill = true;
                            // With asset counting as the source, every row not marked as match
                            // must be a quantity, a bill number, or one of the initial-count
                            // fields.
                            if (ismatch == false && (!(_temp is QtyField)) && (!(_temp is BillNoField)) && StringUtils.EqualsIgnoreCase(sourceid, "FA_CountingReport") && !faInitFields.Contains(num))
                            {
                                var errMsg = ResManager.LoadKDString("盘点功能,除数量类型、初盘资产位置、初盘使用部门、初盘使用人,备注等字段外必须为匹配项！", "71b2e113dc974213", "APP_ISVPAAC2016062210550");
                                this.View.ShowMessage(errMsg);
                                e.Cancel = true;
                                return;
                            }
                            // A packaging target refuses match items on fields of entity type 0.
                            if (ismatch && (_temp.Entity.EntityType == 0) && StringUtils.EqualsIgnoreCase(targetid, "UN_Packaging"))
                            {
                                var errMsg = ResManager.LoadKDString("条码拆装箱不允许设置单据头字段为匹配项", "a326a4bc93e0435c", "APP_ISVPAAC2016062210550");
                                this.View.ShowMessage(errMsg);
                                e.Cancel = true;
                                return;
                            }
                            if (FCheckAuditBill && !FIsAutoPackScan)
                            {
                                // With audit-status checking on, a row may skip the match flag
                                // only if it is a quantity, bill number or base property field, or
                                // if customer number verification is on.
                                if (ismatch == false && (!(_temp is QtyField)) && (!(_temp is BillNoField)) && (!(_temp is BasePropertyField)) && !FIsCustNumVerifier)
                                {
                                    var errMsg = ResManager.LoadKDString("启用检验扫描审核状态单据,除单据编号和数量字段以及基础资料属性字段外必须为匹配项！", "539f2fb3f27a46b5", "APP_ISVPAAC2016062210550");
                                    this.View.ShowErrMessage(errMsg);
                                    e.Cancel = true;
                                    return;
                                }

                            }

                            // The type tests form one if/else-if chain, so each row is classified
                            // once. The order is bill number, quantity, base data, base data
                            // property with a default, flex group, text, then date.
                            if ((_temp is BillNoField))
                            {
                                #region 单据编码的处理

                                // The bill number's sequence is kept for the rule that it must be
                                // 1 in source and counting modes. A default value is forbidden.
                                isHaveBillNo = true;
                                isHaveBillNoIndex = ListIndexNo;
                                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(DefaultValue))
                                {
                                    //单据编号不能设置默认值
                                    isHaveForbiddenDefValue = true;
                                }
                                // FBillcode specifically is needed by packaging targets that pack
                                // by bill.
                                if (StringUtils.EqualsIgnoreCase(num, "FBillcode"))
                                {
                                    isHaveBillcode = true;
                                }

                                // Offline scanning forbids an editable bill number row.
                                if (Convert.ToBoolean(this.View.Model.GetValue("FOfflineScan")) && Convert.ToBoolean(listNew[index]["FIsEnable"]) == true)
                                {
                                    var errMsg = ResManager.LoadKDString("启用【离线扫描】，则字段映射页签的“单据编号”字段，不允许设置为可编辑!", "24e2d80547eb45c7", "APP_ISVPAAC2016062210550");
                                    this.View.ShowErrMessage(errMsg);
                                    e.Cancel = true;
                                    return;
                                }

                                #endregion
                            }
                            else if ((_temp is QtyField))
                            {
                                #region 数量处理
                                // Every quantity row overwrites these values, and because rows are
                                // sorted they end up describing the quantity row with the highest
                                // sequence. For example, quantity rows at 3 and 7 with a top
                                // sequence of 8 leave qtyIndex at 7, which later fails the
                                // "quantity last" rule.
                                isHaveQty = true;
                                qtyIndex = ListIndexNo;
                                isQtyShow = Convert.ToBoolean(listNew[index]["FIsShow"]);
                                isQtyFromSourceOrInventory = Convert.ToBoolean(listNew[index]["FFromSource"]) || Convert.ToBoolean(listNew[index]["FFormInventory"]);

                                // Box capacity and installed quantity are both needed for the
                                // packaging target.
                                if (StringUtils.EqualsIgnoreCase(num, "FBoxCapacity"))
                                {
                                    isHaveBoxCapacity = true;
                                }
                                else if (StringUtils.EqualsIgnoreCase(num, "FInstalledQty"))
                                {
                                    isHaveInstalledQty = true;
                                }
                                else if (StringUtils.EqualsIgnoreCase(num, "FQty"))
                                {
                                    // FQty's sequence is compared with the maximum for packaging
                                    // targets, and a non-required FQty clears isHaveRequired.
                                    isHaveFQty = true;
                                    fQtyIndex = ListIndexNo;
                                    if (!mustInput)
                                    {
                                        isHaveRequired = false;
                                    }
                                }
                                #endregion
                            }
                            else if (_temp is BaseDataField)
                            {
                                #region 基础资料处理
                                // Organisation fields only matter in cross-organisation scanning.
                                // There the main organisation field is refused and only one other
                                // organisation field may be mapped; its key becomes crossOrgKey.
                                if (_temp is OrgField)
                                {
                                    var orgField = (OrgField)_temp;
                                    if (crossOrgScan)
                                    {
                                        if (orgField.IsMainOrgField())
                                        {
                                            if (crossOrgScan)
                                            {
                                                this.View.ShowErrMessage(ResManager.LoadKDString("跨组织扫描，不能维护主组织字段！", "cae25048ad304bcd", "APP_ISVPAAC2016062210550"));
                                                e.Cancel = true;
                                                return;
                                            }
                                        }
                                        if (isHaveOrg)
                                        {
                                            this.View.ShowErrMessage(ResManager.LoadKDString("跨组织扫描，仅允许维护一个组织字段！", "3231c4ca1e564fb3", "APP_ISVPAAC2016062210550"));
                                            e.Cancel = true;
                                            return;
                                        }
                                        crossOrgKey = orgField.Key;
                                        isHaveOrg = true;
                                    }
                                }
                                else if (_temp is ItemClassField)
                                {
                                    // A multi-type base data field needs its control (list) field
                                    // mapped as well, at a lower sequence. For example, a control
                                    // field at 4 with this field at 3 fails; control at 2 with
                                    // this field at 5 passes.
                                    var controlField = ((ItemClassField)_temp).ControlField;
                                    var controlFieldData = listNew.Where(p => StringUtils.EqualsIgnoreCase(Convert.ToString(p["FFieldKey"]), controlField.Key)).FirstOrDefault();
                                    string fieldName = _temp.Name.ToString(this.Context.UserLocale);
                                    if (controlFieldData == null)
                                    {
                                        var errMsg = string.Format(ResManager.LoadKDString(@"多类型基础资料字段【{0}】必须配置对应的多类型基础资料列表字段【{1}】！", "b120b7d4735241e7", "APP_ISVPAAC2016062210550"), fieldName, controlField.Name.ToString(Context.UserLocale));
                                        this.View.ShowErrMessage(errMsg);
                                        e.Cancel = true;
                                        return;
                                    }
                                    if (Convert.ToInt64(controlFieldData["UNIndex"]) > ListIndexNo)
                                    {
                                        var errMsg = string.Format(ResManager.LoadKDString(@"多类型基础资料字段【{0}】必须在对应的多类型基础资料列表字段【{1}】之后！", "f78f2a027da04a6f", "APP_ISVPAAC2016062210550"), fieldName, controlField.Name.ToString(Context.UserLocale));
                                        this.View.ShowErrMessage(errMsg);
                                        e.Cancel = true;
                                        return;
                                    }

                                }
                                else
                                {
                                    // Other base data fields are classified by the form they look
                                    // up: material, warehouse, process, batch or customer.
                                    string Formid = ((BaseDataField)_temp).LookUpObject.FormId.ToString();
                                    string OrgFieldKey = ((BaseDataField)_temp).OrgFieldKey;
                                    // In cross-organisation scanning, a field bound to an
                                    // organisation other than the main one needs the organisation
                                    // field to appear earlier in the sequence. If it is bound to
                                    // that field, it is marked CrossOrgField and its key is kept
                                    // for flex group fields. For example, an organisation field at
                                    // 2 and a warehouse at 5 bound to it gets marked; a warehouse
                                    // at 1 fails because crossOrgKey is still empty.
                                    if (crossOrgScan && !StringUtils.EqualsIgnoreCase(OrgFieldKey, mainOrgField.Key))
                                    {
                                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(crossOrgKey))
                                        {
                                            this.View.ShowErrMessage(ResManager.LoadKDString("跨组织扫描，组织字段必须在跨组织字段之前！", "0709e574c5e449d0", "APP_ISVPAAC2016062210550"));
                                            e.Cancel = true;
                                            return;
                                        }
                                        else
                                        {
                                            if (StringUtils.EqualsIgnoreCase(OrgFieldKey, crossOrgKey))
                                            {
                                                listNew[index]["CrossOrgField"] = true;
                                                crossOrgFields.Add(((BaseDataField)_temp).Key);
                                            }
                                        }
                                    }
                                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Formid) && StringUtils.EqualsIgnoreCase(Formid, "BD_MATERIAL"))
                                    {
                                        // Material presence, sequence, match and show flags. A
                                        // later material row overwrites these values, and a
                                        // default value is forbidden.
                                        isHaveFItemID = true;
                                        isHaveFItemIDIndex = ListIndexNo;
                                        isHaveFItemIDMatched = ismatch;
                                        isMaterialShow = Convert.ToBoolean(listNew[index]["FIsShow"]);
                                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(DefaultValue))
                                        {
                                            //物料不能设置默认值
                                            isHaveForbiddenDefValue = true;
                                        }
                                        if (StringUtils.EqualsIgnoreCase(num, "FBoxMaterialId"))
                                        {
                                            IsBoxMaterialId = true;
                                        }
                                        else if (StringUtils.EqualsIgnoreCase(num, "FItemID"))
                                        {
                                            IsItem = true;
                                        }
                                        if (!mustInput)
                                        {
                                            isHaveRequired = false;
                                        }
                                        if (Convert.ToBoolean(listNew[index]["FIsInvQueryDimension"]))
                                        {
                                            isInvQueryDimension = true;
                                        }
                                        var isEnable = Convert.ToBoolean(listNew[index]["FIsEnable"]);
                                        // The lot adjustment target refuses an editable material
                                        // row.
                                        if (StringUtils.EqualsIgnoreCase(targetid, "STK_LOTADJUST"))
                                        {
                                            if (isHaveFItemID)
                                            {
                                                if (isEnable)
                                                {
                                                    var errMsg = ResManager.LoadKDString("批号调整单，物料编码字段控制不允许设置为“可编辑”", "cf2bb1a87292407e", "APP_ISVPAAC2016062210550");
                                                    this.View.ShowErrMessage(errMsg);
                                                    e.Cancel = true;
                                                    return;
                                                }
                                            }
                                        }

                                    }
                                    else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Formid) && StringUtils.EqualsIgnoreCase(Formid, "BD_STOCK"))
                                    {
                                        // Warehouse default: the default number is resolved to a
                                        // warehouse id in the current organisation, and that
                                        // warehouse is loaded to see whether location management
                                        // is on. An unresolved number leaves
                                        // isDefStockOpenLocation false, so a location default
                                        // afterwards fails.
                                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(DefaultValue))
                                        {

                                            isHaveWarehouseDefValue = true;
                                            string TableName = ((BaseDataField)_temp).LookUpObject.TableName;//表名
                                            string PkFieldName = ((BaseDataField)_temp).LookUpObject.PkFieldName;//字段名称
                                            string FmId = BarCodeBaseInfoServiceHelper.GetBaseDataByNumberOrg_SQL(this.Context, "BD_STOCK", this.Context.CurrentOrganizationInfo.ID, DefaultValue, string.Empty, TableName, PkFieldName);

                                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(FmId))
                                            {
                                                var stockObj = BusinessDataServiceHelper.LoadSingle(this.Context, FmId, ((BaseDataField)_temp).RefFormDynamicObjectType);
                                                isDefStockOpenLocation = Convert.ToBoolean(stockObj["IsOpenLocation"]);
                                            }

                                        }
                                        // Warehouse presence, match and sequence; a later
                                        // warehouse row overwrites these values.
                                        isHaveWarehouse = true;
                                        isWarehouseMatch = ismatch;
                                        isHaveWarehouseIndex = ListIndexNo;
                                        if (Convert.ToBoolean(listNew[index]["FFromSource"]))
                                        {
                                            isHaveWarehouseFromSource = true;
                                        }
                                        if (Convert.ToBoolean(listNew[index]["FFormInventory"]))
                                        {
                                            isHaveWarehouseFromInventory = true;
                                        }
                                        if (!mustInput)
                                        {
                                            isHaveRequired = false;
                                        }
                                    }
                                    else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Formid) && StringUtils.EqualsIgnoreCase(Formid, "ENG_PROCESS"))
                                    {
                                        //作业
                                        isHaveProcess = true;
                                        // A process row not marked as match or not marked required
                                        // clears the all-match or all-required flag used by
                                        // operation reporting by process.
                                        if (!ismatch)
                                        {
                                            isOperAllMatch = false;
                                        }
                                        if (!mustInput)
                                        {
                                            isOperAllRequired = false;
                                        }


                                    }
                                    else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Formid) && StringUtils.EqualsIgnoreCase(Formid, "BD_BatchMainFile"))
                                    {
                                        //批号
                                        isHavebatchid = true;
                                        // Batch presence and sequence; a batch row not marked
                                        // required clears isHaveRequired.
                                        isHavebatchidindex = ListIndexNo;
                                        if (!mustInput)
                                        {
                                            isHaveRequired = false;
                                        }
                                    }
                                    else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Formid) && StringUtils.EqualsIgnoreCase(Formid, "BD_Customer"))
                                    {
                                        // Customer presence in the mapping, used by the customer
                                        // tare deduction rule.
                                        isHaveCustomer = true;

                                    }
                                }

                                #endregion
                            }
                            else if (_temp is BaseDataPropertyField && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(DefaultValue))
                            {
                                #region 基础属性处理
                                // A base data property field (such as material name) with a
                                // default value sets the forbidden-default flag. Without a
                                // default, such a field is not classified any further.
                                isHaveForbiddenDefValue = true;
                                #endregion

                            }
                            else if (_temp is RelatedFlexGroupField)
                            {

                                #region 辅助属性
                                // Flex group fields are classified by flex form id. Per the
                                // surrounding comments, BD_FLEXVALUESDETAIL is the stock location
                                // and BD_FLEXSITEMDETAILV the auxiliary property.
                                var Formid = ((RelatedFlexGroupField)_temp).BDFlexType.FormId;
                                if (crossOrgScan)
                                {
                                    // A flex group field linked to a base data field already
                                    // marked cross-organisation gets the same mark. The link is
                                    // only found if that base data field came earlier in the
                                    // sequence.
                                    var RelatedBaseDataFlexGroupField = ((RelatedFlexGroupField)_temp).RelatedBaseDataFlexGroupField;
                                    if (crossOrgFields.Contains(RelatedBaseDataFlexGroupField))
                                    {
                                        listNew[index]["CrossOrgField"] = true;
                                    }
                                }
                                // 辅助属性不能设置默认值
                                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Formid)
                                    && StringUtils.EqualsIgnoreCase(Formid, "BD_FLEXSITEMDETAILV")
                                    && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(DefaultValue))
                                {
                                    isHaveForbiddenDefValue = true;
                                }

                                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Formid)
                                    && StringUtils.EqualsIgnoreCase(Formid, "BD_FLEXVALUESDETAIL")
                                    && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(DefaultValue))
                                {
                                    // A location default needs a warehouse default whose warehouse
                                    // uses location management. The three flags are then cleared,
                                    // so a second location default with no new warehouse default
                                    // fails.
                                    isHaveStockLocDefvalue = true;
                                    if (isHaveStockLocDefvalue)
                                    {
                                        if (!isHaveWarehouseDefValue || !isDefStockOpenLocation)
                                        {
                                            this.View.ShowMessage(ResManager.LoadKDString("维护了仓库默认值，且选择的仓库已启用仓位管理才允许维护仓位默认值，否则不允许！", "1c6f5c161dc649ed", "APP_ISVPAAC2016062210550"));
                                            e.Cancel = true;
                                            return;
                                        }
                                    }
                                    isHaveStockLocDefvalue = false;
                                    isHaveWarehouseDefValue = false;
                                    isDefStockOpenLocation = false;
                                }
                                // 仓位
                                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Formid)
                                    && StringUtils.EqualsIgnoreCase(Formid, "BD_FLEXVALUESDETAIL"))
                                {
                                    // Location presence, match and sequence, plus its from-source
                                    // and from-inventory flags.
                                    isHaveStockLoc = true;
                                    isStockLocMatch = ismatch;
                                    isHaveStockLocIndex = ListIndexNo;

                                    if (Convert.ToBoolean(listNew[index]["FFromSource"]))
                                    {
                                        isHaveStockLocFromSource = true;
                                    }
                                    if (Convert.ToBoolean(listNew[index]["FFormInventory"]))
                                    {
                                        isHaveStockLocFromInventory = true;
                                    }
                                }
                                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Formid)
                                    && StringUtils.EqualsIgnoreCase(Formid, "BD_FLEXSITEMDETAILV"))
                                {
                                    // Auxiliary property editable and match flags are collected
                                    // for the segmented management rule, which forbids both.
                                    isHaveAuxProp = true;

                                    if (Convert.ToBoolean(listNew[index]["FIsEnable"]))
                                    {
                                        isAuxPropEnable = true;
                                    }
                                    if (ismatch)
                                    {
                                        isAuxPropMatch = true;
                                    }
                                }

                                #endregion
                            }
                            else if (_temp is TextField)
                            {
                                #region 文本字段管理
                                // Text fields are classified by key: asset number, card number,
                                // operation sequence fields, package code, entry barcode and
                                // detail bill code.
                                if (StringUtils.EqualsIgnoreCase(num, "FAssetNumber"))
                                {
                                    isHaveFAssetNumber = true;
                                }
                                else if (StringUtils.EqualsIgnoreCase(num, "FCardNumber"))
                                {
                                    isHaveFCardNumber = true;
                                }
                                // 工序序列字段
                                else if (StringUtils.EqualsIgnoreCase(num, "FSeqNumber") || StringUtils.EqualsIgnoreCase(num, "FOutSeqNumber") || StringUtils.EqualsIgnoreCase(num, "FInSeqNumber"))
                                {
                                    // Any operation sequence row not marked as match clears both
                                    // match flags; one not marked required clears the required
                                    // flag.
                                    isHaveSeqNumber = true;
                                    if (!ismatch)
                                    {
                                        isOperSeqAllMatch = false;
                                        isOperAllMatch = false;

                                    }
                                    if (!mustInput)
                                    {
                                        isOperAllRequired = false;
                                    }

                                }
                                else if (StringUtils.EqualsIgnoreCase(num, "Fpackaging"))
                                {
                                    isHavePackaging = true;
                                    fpackagingIndex = ListIndexNo;
                                }
                                else if (StringUtils.EqualsIgnoreCase(num, "FEntryBarCode"))
                                {
                                    isHaveEntryBarCode = true;
                                }
                                else if (StringUtils.EqualsIgnoreCase(num, "FDetailBillcode"))
                                {
                                    isHaveDetailBillcode = true;
                                }

                                #endregion
                            }
                            else
                            {
                                //生产日期
                                if (_temp is DateField && (StringUtils.EqualsIgnoreCase(num, "FProductionDate") || StringUtils.EqualsIgnoreCase(num, "FProduceDate")))
                                {
                                    // Production date must be a date field keyed FProductionDate
                                    // or FProduceDate; FIFO control needs it.
                                    isHaveProduceDate = true;
                                }
                            }
                            // Transfer-direct side flags are tested for every classified row,
                            // whatever its type. targetid.Equals and num.Equals compare
                            // case-sensitively.
                            if (targetid.Equals("STK_TransferDirect"))
                            {
                                if (num.Equals("FSrcStockId") && Convert.ToBoolean(listNew[index]["FFromSource"]))
                                {
                                    isHaveSrcStockward = true;
                                }
                                if (num.Equals("FSrcStockLocId") && Convert.ToBoolean(listNew[index]["FFromSource"]))
                                {
                                    isHaveSrcLocation = true;
                                }
                                if (num.Equals("FSrcStockId") && Convert.ToBoolean(listNew[index]["FFormInventory"]))
                                {
                                    isHaveSrcWarehouseFromInventory = true;
                                }
                                if (num.Equals("FSrcStockLocId") && Convert.ToBoolean(listNew[index]["FFormInventory"]))
                                {
                                    isHaveSrcLocationFromInventory = true;
                                }
                                if (num.Equals("FDestStockId") && Convert.ToBoolean(listNew[index]["FFromSource"]))
                                {
                                    isHaveDestStockward = true;
                                }
                                if (num.Equals("FDestStockLocId") && Convert.ToBoolean(listNew[index]["FFromSource"]))
                                {
                                    isHaveDestLocation = true;
                                }
                                if (num.Equals("FDestStockId") && Convert.ToBoolean(listNew[index]["FFormInventory"]))
                                {
                                    isHaveDestWarehouseFromInventory = true;
                                }
                                if (num.Equals("FDestStockLocId") && Convert.ToBoolean(listNew[index]["FFormInventory"]))
                                {
                                    isHaveDestLocationFromInventory = true;
                                }
                            }
                            //工序号
                            if (StringUtils.EqualsIgnoreCase(num, "FOperNumber") || StringUtils.EqualsIgnoreCase(num, "FOutOperNumber") || StringUtils.EqualsIgnoreCase(num, "FInOperNumber"))
                            {
                                // Operation number rows use the same flag rules as the sequence
                                // rows; operidindex keeps the sequence of the last one.
                                isHaveOper = true;
                                operidindex = ListIndexNo;
                                if (!ismatch)
                                {
                                    isOperSeqAllMatch = false;
                                    isOperAllMatch = false;

                                }
                                if (!mustInput)
                                {
                                    isOperAllRequired = false;
                                }
                            }

                            if (StringUtils.EqualsIgnoreCase(num, "FInOPBillNo"))
                            {
                                // Plan number presence, sequence and match, used by split-card
                                // transfer scanning.
                                isHaveInOPBillNo = true;
                                inOPBillNoindex = ListIndexNo;
                                if (!ismatch)
                                {
                                    isInOPBillNoMatch = false;
                                }
                            }
                        }

                        // Fixed-display counting runs for every row, including rows skipped by the
                        // classification above. A fixed row must also be shown in the PDA list.
                        bool IsFixedDisplay = Convert.ToBoolean(listNew[index]["FIsAppFixedDisplay"]);
                        bool FIsShowList = Convert.ToBoolean(listNew[index]["FIsShowList"]);
                        if (IsFixedDisplay)
                        {
                            fixedCount++;

                            //分录固定显示为是时，PDA列表显示必需为是。
                            if (!FIsShowList)
                            {
                                this.View.ShowMessage(ResManager.LoadKDString(@" 字段映射中【APP分录固定显示】为是时，【PDA列表显示】必需为是", "76567b3f30574f1f", "APP_ISVPAAC2016062210550"));
                                e.Cancel = true;
                                return;
                            }
                        }
                    }
                    #endregion
                    //资产变更单扫描
                    if (isfaTarget)
                    {

                        // Three lists collect problems for the fixed asset change target:
                        // checkList for missing fields, FAL for mapped fields not marked required,
                        // and isMatched for card and asset codes not marked as match. Missing
                        // fields are reported first, then required, then match, each as a
                        // comma-joined list.
                        var checkList = new List<string>();

                        var FAL = new List<string>();
                        var isMatched = new List<string>();
                        if (!fieldKeyMap.ContainsKey("FAlterId"))
                        {
                            checkList.Add(ResManager.LoadKDString("卡片编码", "8085ebafed244c79", "APP_ISVPAAC2016062210550"));
                        }
                        else
                        {
                            var tmpEntity = fieldKeyMap["FAlterId"];
                            bool attrRequired = Convert.ToBoolean(tmpEntity["IsRequired"]);
                            if (!attrRequired)
                            {
                                FAL.Add(ResManager.LoadKDString("卡片编码", "8085ebafed244c79", "APP_ISVPAAC2016062210550"));
                            }
                            bool attrMatched = Convert.ToBoolean(tmpEntity["IsMatch"]);
                            if (!attrMatched)
                            {
                                isMatched.Add(ResManager.LoadKDString("卡片编码", "8085ebafed244c79", "APP_ISVPAAC2016062210550"));
                            }
                        }
                        // Owner organisation and user need only be present; no required or match
                        // check is made for them.
                        if (!fieldKeyMap.ContainsKey("FOwnerOrgID"))
                        {
                            checkList.Add(ResManager.LoadKDString("货主组织", "b946590f395b411c", "APP_ISVPAAC2016062210550"));
                        }
                        if (!fieldKeyMap.ContainsKey("FAllocAssetNO"))
                        {
                            checkList.Add(ResManager.LoadKDString("资产编码", "2415c437764242c7", "APP_ISVPAAC2016062210550"));
                        }
                        else
                        {
                            var tmpEntity = fieldKeyMap["FAllocAssetNO"];
                            bool attrRequired = Convert.ToBoolean(tmpEntity["IsRequired"]);
                            if (!attrRequired)
                            {
                                FAL.Add(ResManager.LoadKDString("资产编码", "2415c437764242c7", "APP_ISVPAAC2016062210550"));
                            }
                            bool attrMatched = Convert.ToBoolean(tmpEntity["IsMatch"]);
                            if (!attrMatched)
                            {
                                isMatched.Add(ResManager.LoadKDString("资产编码", "2415c437764242c7", "APP_ISVPAAC2016062210550"));
                            }
                        }
                        // Allocation ratio, department, dates and cost item must be marked
                        // required but need not be match items.
                        if (!fieldKeyMap.ContainsKey("FAllocRatio"))
                        {
                            checkList.Add(ResManager.LoadKDString("分配比例", "1f3abbafb0de493d", "APP_ISVPAAC2016062210550"));
                        }
                        else
                        {
                            var tmpEntity = fieldKeyMap["FAllocRatio"];
                            bool attrRequired = Convert.ToBoolean(tmpEntity["IsRequired"]);
                            if (!attrRequired)
                            {
                                FAL.Add(ResManager.LoadKDString("分配比例", "1f3abbafb0de493d", "APP_ISVPAAC2016062210550"));
                            }
                        }
                        if (!fieldKeyMap.ContainsKey("FAllocUseDeptID"))
                        {
                            checkList.Add(ResManager.LoadKDString("使用部门", "bf904f28892e424f", "APP_ISVPAAC2016062210550"));
                        }
                        else
                        {
                            var tmpEntity = fieldKeyMap["FAllocUseDeptID"];
                            bool attrRequired = Convert.ToBoolean(tmpEntity["IsRequired"]);
                            if (!attrRequired)
                            {
                                FAL.Add(ResManager.LoadKDString("使用部门", "bf904f28892e424f", "APP_ISVPAAC2016062210550"));
                            }
                        }
                        if (!fieldKeyMap.ContainsKey("FAllocUserID"))
                        {
                            checkList.Add(ResManager.LoadKDString("使用人", "ef9c899238764ccd", "APP_ISVPAAC2016062210550"));
                        }
                        if (!fieldKeyMap.ContainsKey("FAllocBeginDate"))
                        {
                            checkList.Add(ResManager.LoadKDString("开始日期", "a2e9497aacf84db5", "APP_ISVPAAC2016062210550"));
                        }
                        else
                        {
                            var tmpEntity = fieldKeyMap["FAllocBeginDate"];
                            bool attrRequired = Convert.ToBoolean(tmpEntity["IsRequired"]);
                            if (!attrRequired)
                            {
                                FAL.Add(ResManager.LoadKDString("开始日期", "a2e9497aacf84db5", "APP_ISVPAAC2016062210550"));
                            }
                        }
                        if (!fieldKeyMap.ContainsKey("FAllocEndDate"))
                        {
                            checkList.Add(ResManager.LoadKDString("结束日期", "b9facf43343846ea", "APP_ISVPAAC2016062210550"));
                        }
                        else
                        {
                            var tmpEntity = fieldKeyMap["FAllocEndDate"];
                            bool attrRequired = Convert.ToBoolean(tmpEntity["IsRequired"]);
                            if (!attrRequired)
                            {
                                FAL.Add(ResManager.LoadKDString("结束日期", "b9facf43343846ea", "APP_ISVPAAC2016062210550"));
                            }
                        }
                        if (!fieldKeyMap.ContainsKey("FAllocCostItemID"))
                        {
                            checkList.Add(ResManager.LoadKDString("费用项目", "c5deb01bf037453b", "APP_ISVPAAC2016062210550"));
                        }
                        else
                        {
                            var tmpEntity = fieldKeyMap["FAllocCostItemID"];
                            bool attrRequired = Convert.ToBoolean(tmpEntity["IsRequired"]);
                            if (!attrRequired)
                            {
                                FAL.Add(ResManager.LoadKDString("费用项目", "c5deb01bf037453b", "APP_ISVPAAC2016062210550"));
                            }
                        }
                        if (checkList.Count > 0)
                        {
                            var errMsg = string.Format(ResManager.LoadKDString(@"固定资产变更单，字段映射必须包含【{0}】字段！", "aa9d6c6b27b645b8", "APP_ISVPAAC2016062210550"), string.Join(",", checkList));
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;

                        }
                        if (FAL.Count > 0)
                        {
                            var errMsg = string.Format(ResManager.LoadKDString("固定资产变更单，字段映射【{0}】字段必须勾选必填！", "a35e2fe2587f4e2f", "APP_ISVPAAC2016062210550"), string.Join(",", FAL));
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }
                        if (isMatched.Count > 0)
                        {
                            var errMsg = string.Format(ResManager.LoadKDString("固定资产变更单，字段映射【{0}】字段必须勾选为匹配项！", "6e94691e9a9940e0", "APP_ISVPAAC2016062210550"), string.Join(",", isMatched));
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;

                        }

                    }

                    // Scanning a whole bill into a given warehouse needs both warehouse and
                    // location mapped.
                    if (FWholeAppointWare)
                    {
                        if (!isHaveWarehouse || !isHaveStockLoc)
                        {
                            var errMsg = ResManager.LoadKDString("勾选【整单扫描指定仓库仓位】时，字段映射必须包含【仓库】、【仓位】字段", "edee9cecfde34078", "APP_ISVPAAC2016062210550");
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;

                        }

                    }
                    // Cross-organisation scanning needs the one allowed organisation field from
                    // the loop.
                    if (crossOrgScan)
                    {
                        if (!isHaveOrg)
                        {
                            var errMsg = ResManager.LoadKDString("跨组织扫描模式，字段映射必须维护组织类型字段，仅允许维护一个组织字段且不能为主业务组织！", "070f2ed1d7cb47b8", "APP_ISVPAAC2016062210550");
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }
                    }
                    // 必须有一个匹配必填的项
                    if (!isHaveBillNo && !isfaTarget && !isbdTarget)
                    {
                        // The bill number is required in source mode, counting mode or check mode;
                        // fixed asset change and barcode master file targets are exempt.
                        if (!StringUtils.EqualsIgnoreCase(sourceid, targetid) || StringUtils.EqualsIgnoreCase(sourceid, "STK_StockCountInput") || StringUtils.EqualsIgnoreCase(sourceid, "FA_CountingReport") || (ischeck && StringUtils.EqualsIgnoreCase(sourceid, targetid)))
                        {
                            var errMsg = ResManager.LoadKDString("有源单模式、校验模式或盘点模式，字段映射必须包含【单据编号】字段！", "0011019000003910", SubSystemType.BASE);
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }

                    }
                    // Fixed asset counting needs both asset number and card number mapped.
                    if (!isHaveFAssetNumber || !isHaveFCardNumber)
                    {
                        if (StringUtils.EqualsIgnoreCase(sourceid, "FA_CountingReport"))
                        {
                            var errMsg = ResManager.LoadKDString("固定资产盘点模式，字段映射必须包含【卡片编号】和【资产编号】字段！", "0011019000003910", SubSystemType.BASE);
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;

                        }
                    }
                    // Operation report and transfer targets need both operation number and
                    // operation sequence.
                    if (!isHaveSeqNumber || !isHaveOper)
                    {
                        if (StringUtils.EqualsIgnoreCase(targetid, "SFC_OperationReport") || StringUtils.EqualsIgnoreCase(targetid, "SFC_OperationTransfer"))
                        {
                            var errMsg = ResManager.LoadKDString("工序模式，字段映射必须包含【工序号】、【工序序列】！", "0370bf34549d4a3d", "APP_ISVPAAC2016062210550");
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }

                    }
                    if (!isHaveQty && !isfaTarget && !isbdTarget)
                    {
                        // Quantity may be missing only in check mode with a receive/deliver check
                        // type set; fixed asset change and barcode master file targets are exempt.
                        if (!ischeck || ObjectUtils.IsNullOrEmptyOrWhiteSpace(FRecvDelvCheck))
                        {
                            var errMsg = ResManager.LoadKDString("字段映射必须包含【数量】字段！", "0011019000003910", SubSystemType.BASE);
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;

                        }
                    }

                    // Material is required except for the listed forms, and except in check mode
                    // with a receive/deliver check type or with a packaging target.
                    if (!isHaveFItemID && !isfaTarget && !isbdTarget && !StringUtils.EqualsIgnoreCase(sourceid, "FA_CountingReport") && !StringUtils.EqualsIgnoreCase(sourceid, "SFC_OperationPlanning") && !StringUtils.EqualsIgnoreCase(targetid, "SFC_OperationReport") && !StringUtils.EqualsIgnoreCase(targetid, "SFC_OperationTransfer"))
                    {
                        if (!ischeck || ObjectUtils.IsNullOrEmptyOrWhiteSpace(FRecvDelvCheck))
                        {
                            if (!StringUtils.EqualsIgnoreCase(targetid, "UN_Packaging"))
                            {
                                var errMsg = ResManager.LoadKDString("字段映射必须包含【物料】字段！", "0011019000003910", SubSystemType.BASE);
                                this.View.ShowMessage(errMsg);
                                e.Cancel = true;
                                return;
                            }

                        }

                    }

                    #region 字段顺序关系检查
                    // 单据编码必须序号有要求
                    if (isHaveBillNo && isHaveBillNoIndex != 1)
                    {
                        // In source mode and in the two counting modes the bill number must have
                        // sequence 1; no-source mode is exempt.
                        if (!StringUtils.EqualsIgnoreCase(sourceid, targetid) || StringUtils.EqualsIgnoreCase(sourceid, "STK_StockCountInput") || StringUtils.EqualsIgnoreCase(sourceid, "FA_CountingReport"))
                        {
                            //单据编码的顺序号必须为1
                            var errMsg = ResManager.LoadKDString("有源单或盘点模式，字段映射中【单据编号】的顺序号必须为1！", "0011019000003910", SubSystemType.BASE);
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }
                    }
                    // 数量的字段必须最后
                    var maxListNo = unindex.Count > 0 ? unindex.Max(x => x) : 0;
                    if (isHaveQty && qtyIndex < maxListNo)
                    {
                        var errMsg = ResManager.LoadKDString("字段映射中【数量】必须在最后一位！", "0011019000003910", SubSystemType.BASE);
                        this.View.ShowMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }
                    // That last quantity row must also be shown on the PDA.
                    if (isHaveQty && qtyIndex == maxListNo && !isQtyShow)
                    {
                        var errMsg = ResManager.LoadKDString("最后一个数量字段必需勾选【是否PDA显示】！", "5c57804530eb4fd0", "APP_ISVPAAC2016062210550");
                        this.View.ShowMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }

                    if (isHaveFItemID)
                    {
                        // Material must come before the last quantity row, except with asset
                        // counting as the source.
                        if (isHaveQty && isHaveFItemIDIndex > qtyIndex && !StringUtils.EqualsIgnoreCase(sourceid, "FA_CountingReport"))
                        {
                            var errMsg = ResManager.LoadKDString("字段映射中【物料】必须在【数量】之前！", "0011019000003910", SubSystemType.BASE);
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }
                    }
                    // Unless adding materials beyond the source is allowed, material must be a
                    // match item in source mode, stock count input, or check mode; no-source mode
                    // is exempt.
                    if (!isHasSourceAddMaterial)
                    {
                        if (isHaveFItemID && !isHaveFItemIDMatched)
                        {
                            if (!StringUtils.EqualsIgnoreCase(sourceid, targetid) || StringUtils.EqualsIgnoreCase(sourceid, "STK_StockCountInput") || ischeck && StringUtils.EqualsIgnoreCase(sourceid, targetid))
                            {
                                var errMsg = ResManager.LoadKDString("字段映射中【物料】必须为匹配项！", "0011019000003910", SubSystemType.BASE);
                                this.View.ShowMessage(errMsg);
                                e.Cancel = true;
                                return;
                            }
                        }
                    }
                    // In the same modes, material must be shown on the PDA.
                    if (isHaveFItemID && !isMaterialShow)
                    {
                        if (!StringUtils.EqualsIgnoreCase(sourceid, targetid) || StringUtils.EqualsIgnoreCase(sourceid, "STK_StockCountInput") || ischeck && StringUtils.EqualsIgnoreCase(sourceid, targetid))
                        {
                            var errMsg = ResManager.LoadKDString("字段映射中【物料】必须必需勾选【是否PDA显示】！", "eb8b8cd73c3d4ad7", "APP_ISVPAAC2016062210550");
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }

                    }

                    // Operation report and transfer targets need every operation number and
                    // sequence row marked as match.
                    if (!isOperSeqAllMatch)
                    {
                        if (StringUtils.EqualsIgnoreCase(targetid, "SFC_OperationReport") || StringUtils.EqualsIgnoreCase(targetid, "SFC_OperationTransfer"))
                        {
                            var errMsg = ResManager.LoadKDString("工序模式，【工序号】、【工序序列】、【工序说明】项都必需设置为匹配项!", "2799e2946aaf4967", "APP_ISVPAAC2016062210550");
                            this.View.ShowMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }

                    }

                    if (StringUtils.EqualsIgnoreCase(targetid, "UN_Packaging"))
                    {
                        // The packaging target needs package code, FQty, entry barcode, box
                        // capacity and installed quantity, all mapped.
                        if (!isHavePackaging || !isHaveFQty || !isHaveEntryBarCode || !isHaveBoxCapacity || !isHaveInstalledQty)
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("条码拆装箱配置必须包含包装条码、箱容量、已装件数、条形码、明细条码数量字段", "776a3d660fe349c2", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                    }

                    if (StringUtils.EqualsIgnoreCase(targetid, "UN_Packaging"))
                    {
                        // The package code must have sequence 1 for the packaging target.
                        if (isHavePackaging && fpackagingIndex != 1)
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("包装条码的顺序号必需为1", "e0ab43b5fb8c4e17", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                    }
                    if (StringUtils.EqualsIgnoreCase(targetid, "UN_Packaging"))
                    {
                        // FQty must hold the highest sequence for the packaging target.
                        if (isHaveFQty && fQtyIndex < maxListNo)
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("明细条码数量的顺序号必需最大", "29a4de4df74441b9", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                    }
                    if (StringUtils.EqualsIgnoreCase(targetid, "UN_Packaging"))
                    {
                        // Packing by bill needs both bill code and detail bill code mapped.
                        if (isBoxUpByBill)
                        {
                            if (!isHaveBillcode || !isHaveDetailBillcode)
                            {
                                this.View.ShowMessage(ResManager.LoadKDString("【是否按单装箱】为是，则字段映射页签中必需设置单据编号、明细单据编号字段。", "e97fecad866e4ebc", "APP_ISVPAAC2016062210550"));
                                e.Cancel = true;
                                return;
                            }
                        }
                    }
                    // Without mixing, box material and item must both be mapped.
                    if (StringUtils.EqualsIgnoreCase(targetid, "UN_Packaging") && !isAllowMix)
                    {
                        if (!IsBoxMaterialId || !IsItem)
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("【是否允许混装】为否，则字段映射页签中必需设置箱物料、明细物料编码。", "c830bf8a95fa4b4f", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                    }
                    //验证物料对应的序号仓库仓位关系;
                    if ((isHaveFItemID && isHaveWarehouse && isHaveFItemIDIndex >= isHaveWarehouseIndex) || (isHaveFItemID && isHaveStockLoc && isHaveFItemIDIndex >= isHaveStockLocIndex))
                    {
                        // Material must come before both warehouse and location. For example,
                        // material 3 with warehouse 3, or with location 2, fails.
                        this.View.ShowMessage(ResManager.LoadKDString("物料对应的序号要小于仓库仓位的序号", "0033c93f452149d5", "APP_ISVPAAC2016062210550"));
                        e.Cancel = true;
                        return;

                    }
                    //验证物料对应的序号和批次的序号关系
                    if (isHaveFItemID)
                    {
                        // Material must also come before batch.
                        if (isHavebatchid && isHaveFItemIDIndex >= isHavebatchidindex)
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("物料对应的序号要小于批号的序号", "8674a6af90b34ebc", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;

                        }
                    }

                    #endregion

                    // Multi-target push and multi-source merge scanning forbid header fields other
                    // than the bill number.
                    if (FPushMultiTargetBill || FMultiSrcBillScan)
                    {
                        if (isincludebill)
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("【APP多源单合并扫描】或【支持下推多目标单场景】为是时，字段映射页签不允许维护除“单据编号”以外的单据头字段。", "7de08ebb1e5945ac", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                    }

                    #region 验证工序字段及序列
                    // Operation reporting by process needs process, operation number and operation
                    // sequence rows, every one of them marked match and required.
                    if (FOptReportByProcess && StringUtils.EqualsIgnoreCase(targetid, "SFC_OperationReport"))
                    {
                        if (!isOperAllMatch || !isOperAllRequired || !isHaveProcess || !isHaveOper || !isHaveSeqNumber)
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("勾选【按作业进行工序汇报】时，字段映射中必需维护作业、工序序列、工序号字段且必需设置为匹配项、必填项。", "98edb9ddb1f84be6", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                    }
                    #endregion

                    #region 仓库仓位取值检查
                    // Warehouse from inventory combined with location from source fails unless
                    // both inner conditions are false. That happens only for STK_TransferDirect,
                    // either with source side from inventory and destination side from source, or
                    // with the reverse. The transfer flags are only set for that target, so every
                    // other target gets the error.
                    if (isHaveWarehouseFromInventory)
                    {
                        if (isHaveStockLocFromSource)
                        {
                            if (!targetid.Equals("STK_TransferDirect") || !isHaveSrcWarehouseFromInventory || !isHaveSrcLocationFromInventory || !isHaveDestStockward || !isHaveDestLocation)
                            {
                                if (!isHaveDestWarehouseFromInventory || !isHaveDestLocationFromInventory || !isHaveSrcStockward || !isHaveSrcLocation)
                                {
                                    this.View.ShowErrMessage(ResManager.LoadKDString("仓库启用从即时库存取值，仓位不能启用从源单取!", "95057d28ca01475b", "APP_ISVPAAC2016062210550"));
                                    e.Cancel = true;
                                    return;
                                }
                            }
                        }
                    }
                    // Carrying the location from scanning conflicts with taking warehouse or
                    // location from the source or from inventory.
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(FCarryLocationOpt))
                    {
                        if (isHaveWarehouseFromInventory || isHaveWarehouseFromSource || isHaveStockLocFromInventory || isHaveStockLocFromSource)
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("字段映射中仓库或仓位勾选了从源单取值或即时库存取值，与参数【扫描携带库位选项】不可同时启用", "ca7a6717af054317", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                    }
                    // The last quantity row taking its value from source or inventory conflicts
                    // with carrying inventory quantity.
                    if (isQtyFromSourceOrInventory)
                    {
                        if (FIsCarryInventoryQty)
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("字段映射中最后一个数量字段勾选了从源单取值或即时库存取值,与参数【扫描携带即时库存数量】不可同时启用", "adc8db7a2cf84f9c", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                    }
                    // Segmented auxiliary property management needs an auxiliary property row that
                    // is neither editable nor a match item.
                    if (FIsAuxPropSpit)
                    {
                        if (!isHaveAuxProp || isAuxPropEnable || isAuxPropMatch)
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("启用辅助属性分段管理，字段映射必须包含辅助属性字段且不可勾选匹配项及不允许编辑", "b56441452bc34bb1", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                    }
                    #endregion

                    // Split-card transfer mode "2" needs the plan number row to exist, be a match
                    // item and come before the last operation number row. With no operation number
                    // mapped, operidindex stays 0, so any positive plan sequence fails.
                    if (FOpTransferScanMode == "2")
                    {
                        if (!isHaveInOPBillNo)
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("“拆卡转移扫描”时字段映射必须包含【工序计划号】字段", "841d9a0a9b0841be", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                        if (!isInOPBillNoMatch)
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("“拆卡转移扫描”时【工序计划号】必须设置为匹配项", "da3d1b5454ea4d90", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                        if (inOPBillNoindex >= operidindex)
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("“拆卡转移扫描”时【工序计划号】顺序号值必须小于“工序序列号”字段", "3d2d39d82e3c4bd2", "APP_ISVPAAC2016062210550"));
                            e.Cancel = true;
                            return;
                        }
                    }

                    if (isHaveWarehouse)
                    {
                        if (isHaveStockLoc)
                        {
                            // A location marked as match requires the warehouse to be a match item
                            // too.
                            if (isStockLocMatch && !isWarehouseMatch)
                            {
                                this.View.ShowErrMessage(ResManager.LoadKDString("仓位是匹配项，请同时勾选仓库作匹配项", "157c2ed9008d47fb", "APP_ISVPAAC2016062210550"));
                                e.Cancel = true;
                                return;
                            }
                        }
                    }

                    // 自动建档
                    if (isAutoBulid && StringUtils.EqualsIgnoreCase(sourceid, targetid) && ischeck == false && FSameFormPush == false)
                    {
                        // Auto-building records is refused in no-source mode without check mode or
                        // same-form push. After cancelling, the option itself is also reset to 0
                        // on the model.
                        var errMsg = ResManager.LoadKDString("自动建档仅支持校验模式 和有源单！", "28f569c2450e4da3", "APP_ISVPAAC2016062210550");
                        this.View.ShowMessage(errMsg);
                        e.Cancel = true;
                        this.View.Model.SetValue("FIsAutoBulid", 0);
                        return;

                    }

                    // APP source list rules apply when not mixed scanning, in source mode or in
                    // check mode. targetid.Equals(sourceid) is case-sensitive here.
                    if (!FMultiSrcMixScan)
                    {
                        // 有源单或校验模式下APP源单列表的检查
                        if (!targetid.Equals(sourceid) || ischeck)
                        {
                            // At most six fields may be shown in the APP source list.
                            if (fEntitySourceFieldcount > 6)
                            {
                                this.View.ShowMessage(ResManager.LoadKDString("APP源单列表显示的字段个数不允许大于6个!", "9af982bbfc714b57", "APP_ISVPAAC2016062210550"));
                                e.Cancel = true;
                                return;
                            }
                            // Becomes true once any source list row resolves to a bill number
                            // field of the source form; the list must contain one.
                            bool FIsErrorValue = false;
                            List<long> UNindex = new List<long>();
                            for (int index = 0; index < fEntitySourceFieldcount; index++)
                            {
                                var num = Convert.ToString(this.View.Model.GetValue("FSrcFieldKey", index));
                                var id1 = Convert.ToInt64(this.View.Model.GetValue("FSrcIndex", index));
                                var isCheck = Convert.ToBoolean(this.View.Model.GetValue("FIsSort", index));
                                var sortType = Convert.ToString(this.View.Model.GetValue("FSortType", index));
                                // A row marked for sorting must carry a sort type.
                                if (isCheck && ObjectUtils.IsNullOrEmptyOrWhiteSpace(sortType))
                                {
                                    var errMsg = string.Format(ResManager.LoadKDString(@"APP源单列表勾选排序,请选择排序方式!", "52cb6fdde6954851", "APP_ISVPAAC2016062210550"));
                                    this.View.ShowMessage(errMsg);
                                    e.Cancel = true;
                                    return;
                                }
                                // Source list sequence numbers must be unique and positive; the
                                // duplicate test runs first.
                                if (UNindex.Contains(id1))
                                {
                                    var errMsg = string.Format(ResManager.LoadKDString(@"顺序号不能重复!", "52367bb0aae34256", "APP_ISVPAAC2016062210550"));
                                    this.View.ShowMessage(errMsg);
                                    e.Cancel = true;
                                    return;
                                }
                                UNindex.Add(id1);
                                if (id1 <= 0)
                                {
                                    var errMsg = string.Format(ResManager.LoadKDString(@"顺序号必须大于0!", "97ea672325f14c15", "APP_ISVPAAC2016062210550"));
                                    this.View.ShowMessage(errMsg);
                                    e.Cancel = true;
                                    return;
                                }
                                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(num) == false)
                                {
                                    // Keys resolve against the source form's fields. One
                                    // bill-number field anywhere in the list satisfies the rule,
                                    // and any customer base data field sets isHaveSrcCustomer.
                                    var _temp = sourcefieldlist.Where(p => p.Key == Convert.ToString(num)).FirstOrDefault();
                                    if (_temp is BillNoField)
                                    {
                                        FIsErrorValue = true;
                                    }
                                    else
                                    {
                                        if (_temp is BaseDataField)
                                        {
                                            string formId = ((BaseDataField)_temp).LookUpObject.FormId.ToString();
                                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(formId) && StringUtils.EqualsIgnoreCase(formId, "BD_Customer"))
                                            {
                                                isHaveSrcCustomer = true;
                                            }
                                        }
                                    }
                                }

                            }

                            if (!FIsErrorValue)
                            {
                                this.View.ShowMessage(ResManager.LoadKDString("有源单模式、校验模式，APP源单列表显示必须包含【单据编号】字段！", "4f855552cd5640a9", "APP_ISVPAAC2016062210550"));
                                e.Cancel = true;
                                return;
                            }
                        }
                    }
                    // Customer tare deduction (value "2") needs a customer in the mapping or in
                    // the source list. The source list flag is only set in source or check mode
                    // without mixed scanning.
                    if (analyQtySet.Equals("2") && !isHaveCustomer && !isHaveSrcCustomer)
                    {
                        var errMsg = ResManager.LoadKDString("参数【条码解析数量扣减设置】缺省值为‘按客户进行扣减皮重数量’时，APP源单列表或者字段映射中必须配置‘客户’字段", "7e714b26d89244e1", "APP_ISVPAAC2016062210550");
                        this.View.ShowMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }
                    #region 扫描合并规则条件检查
                    string checkMsg = string.Empty;
                    // CheckField validates the merge rule conditions against the target fields and
                    // writes its message through the ref argument.
                    bool isOk = CheckField(targetid, fieldlist, ref checkMsg);
                    if (!isOk)
                    {
                        this.View.ShowMessage(checkMsg);
                        e.Cancel = true;
                        return;
                    }
                    checkMsg = string.Empty;
                    if (!FMultiSrcMixScan)
                    {
                        // The source-side counterpart runs only when not mixed scanning, which is
                        // also when source metadata has been loaded.
                        isOk = CheckSourceField(sourceid, sourcefieldlist, ref checkMsg);
                        if (!isOk)
                        {
                            this.View.ShowMessage(checkMsg);
                            e.Cancel = true;
                            return;
                        }
                    }
                    #endregion

                    // Reported only after the order rules, this covers every forbidden default
                    // found in the loop: bill number, material, auxiliary property and base
                    // property.
                    if (isHaveForbiddenDefValue)
                    {
                        var errMsg = ResManager.LoadKDString("单据编号、物料编码、辅助属性以及基础资料属性类型（如物料名称、规格型号等）的字段时，不允许设置默认值。", "63d00ef6fe2e49db", "APP_ISVPAAC2016062210550");
                        this.View.ShowMessage(errMsg);
                        e.Cancel = true;
                        return;

                    }

                    // Printing the bill needs a PDA print template.
                    if (FIsPrint && ObjectUtils.IsNullOrEmptyOrWhiteSpace(FBillPrintTemplete))
                    {
                        var errMsg = ResManager.LoadKDString("启用打印单据，请设置PDA单据套打模板", "33fd2962ec2f4501", "APP_ISVPAAC2016062210550");
                        this.View.ShowMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }

                    // An outer barcode quantity fixed at 1 forbids taking quantity from source or
                    // inventory; CheckOutBarCodeQtyOne decides this.
                    bool OuterBarCodeQtyOne = Convert.ToBoolean(this.View.Model.GetValue("FOuterBarCodeQtyOne"));
                    if (OuterBarCodeQtyOne && !CheckOutBarCodeQtyOne())
                    {
                        var errMsg = ResManager.LoadKDString("勾选外部条码数量默认为1，数量字段不允许勾选从【源单取值】或者从【即时库存取值】", "0031029000003910", SubSystemType.BASE);
                        View.ShowErrMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }

                    //批号调整单校验
                    if (StringUtils.EqualsIgnoreCase(targetid, "STK_LOTADJUST"))
                    {
                        // Lot adjustment needs material, batch, warehouse and quantity mapped,
                        // with every such row marked required (isHaveRequired).
                        if (!isHaveFItemID || !isHavebatchid || !isHaveWarehouse || !isHaveQty || !isHaveRequired)
                        {
                            var errMsg = ResManager.LoadKDString("批号调整单字段映射页签，控制必需维护的字段“物料编码、批号、仓库、转换数量”，且需设置为必填。", "612765df25674e5a", "APP_ISVPAAC2016062210550");
                            this.View.ShowErrMessage(errMsg);
                            e.Cancel = true;
                            return;
                        }
                    }

                    // Taking capture data from the source entry cannot be combined with inventory
                    // query setting "5".
                    if (dataFormSource && FQueryInventorySet.Equals("5"))
                    {
                        var errMsg = ResManager.LoadKDString("保存失败，不支持同时启用参数【选择源单分录获取采集信息】及【按配置+分录查询】！", "73c1e4d6722c4e5f", "APP_ISVPAAC2016062210550");
                        this.View.ShowErrMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }

                    //分录固定显示，建议不超过两个
                    if (fixedCount > 2 && !isBeforeSave)
                    {
                        // More than two fixed-display fields cancels this save and asks for
                        // confirmation. On Yes, isBeforeSave is set, Save is invoked again (which
                        // reaches this point without prompting), then the flag is reset. No return
                        // follows, so the checks below still run in this pass.
                        e.Cancel = true;
                        this.View.ShowMessage(ResManager.LoadKDString("分录行固定显示设置超出2个字段，会导致APP界面分录列表信息需要左右滑动才能查看，是否确认保存配置？", "1450a4cc17fe49c9", "APP_ISVPAAC2016062210550"), MessageBoxOptions.YesNo, (result) =>
                        {
                            if (result == MessageBoxResult.Yes)
                            {
                                isBeforeSave = true;
                                this.View.InvokeFormOperation("Save");
                                isBeforeSave = false;
                            }
                        });

                    }

                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(outFIFOScan))
                    {
                        if (outFIFOScan.Equals("1") || outFIFOScan.Equals("2"))
                        {
                            // FIFO control values "1" and "2" need batch and production date
                            // mapped.
                            if (!isHavebatchid || !isHaveProduceDate)
                            {
                                var errMsg = ResManager.LoadKDString("【出库先进先出管控】的值为“预警提示”或“严格控制”，则字段映射页签中，必需包含批号、生产日期字段", "7a0cee4b687f4a36", "APP_ISVPAAC2016062210550");
                                this.View.ShowErrMessage(errMsg);
                                e.Cancel = true;
                                return;
                            }
                        }
                    }

                    // Filtering source data by location user needs a warehouse row.
                    if (FLocaUserFilterSrcMsg && !isHaveWarehouse)
                    {
                        var errMsg = ResManager.LoadKDString("勾选【按位置用户对应返回源单数据】时，字段映射必须包含【仓库】字段", "edee9cecfde34078", SubSystemType.BASE);
                        this.View.ShowMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }

                    // Showing current material stock on scan needs a material row marked as an
                    // inventory query dimension.
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(this.View.Model.GetValue("FCarryInvQtySet"))) && !isInvQueryDimension)
                    {
                        var errMsg = ResManager.LoadKDString("启用扫描显示当前物料库存数，物料必须要勾选库存查询维度", "dd69477ac6ba4cf2", "APP_ISVPAAC2016062210550");
                        this.View.ShowErrMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }

                    // Function analysis needs a material row.
                    if (FIsEnableFunctionAnalysis && !isHaveFItemID)
                    {
                        var errMsg = ResManager.LoadKDString("“启用函数解析”勾选时，必须维护“物料编码”字段", "7288d6aee1694be7", "APP_ISVPAAC2016062210550");
                        this.View.ShowErrMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }

                    bool FScanVerifyCustPartNo = Convert.ToBoolean(this.View.Model.GetValue("FScanVerifyCustPartNo"));
                    if (FScanVerifyCustPartNo && !ischeck)
                    {
                        // Customer part number verification, outside check mode, applies in source
                        // mode or with same-form push. The helpers check the customer field in the
                        // source list and the customer material number text field in the mapping.
                        if (sourceid != targetid || (sourceid == targetid && FSameFormPush != false))
                        {
                            if (!CheckCustIsExist(sourceid, sourcefieldlist))
                            {
                                var errMsg = ResManager.LoadKDString("APP源单列表页签中必需维护【客户】基础资料字段，且此字段需映射标准条码属性【客户】。", "0eb7acbfa9034535", "APP_ISVPAAC2016062210550");
                                this.View.ShowErrMessage(errMsg);
                                e.Cancel = true;
                                return;
                            }
                            if (!CheckCustMatNo(targetid))
                            {
                                var errMsg = ResManager.LoadKDString("字段映射页签必需维护【客户物料编码】文本类型字段，且此字段需映射字段名为FCUSTMATNO的条码属性【客户物料编码】。", "310f406f32224337", "APP_ISVPAAC2016062210550");
                                this.View.ShowErrMessage(errMsg);
                                e.Cancel = true;
                                return;
                            }
                        }
                    }

                    var attachmentLoca = Convert.ToString(this.View.Model.GetValue("FAttachmentLoca"));
                    // Attachment storage value "1" (file server) requires the file server to be in
                    // use.
                    if (!FileServerHelper.UsedFileServer(this.Context) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(attachmentLoca) && attachmentLoca.Equals("1"))
                    {
                        var errMsg = ResManager.LoadKDString("选择【上传附件存储位置】参数值为【文件服务器】，必须启用文件服务器！", "d6052fe994f642dc", "APP_ISVPAAC2016062210550");
                        this.View.ShowErrMessage(errMsg);
                        e.Cancel = true;
                        return;
                    }
                }
                else
                {
                    // Reached only if targetid were null.
                    var errMsg = ResManager.LoadKDString("请选择源单和目标单！", "0011019000003910", SubSystemType.BASE);
                    this.View.ShowMessage(errMsg);
                    e.Cancel = true;
                    return;
                }
            }
            else
            {
                // No target form chosen: the save is cancelled with the same message as a missing
                // source or target.
                var errMsg = ResManager.LoadKDString("请选择源单和目标单！", "0011019000003910", SubSystemType.BASE);
                this.View.ShowMessage(errMsg);
                e.Cancel = true;
            }

        }
    }
}

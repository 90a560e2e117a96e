/*
 * Totals the print quantities of barcode rows into a list of CaculateCountInfo groups for later
 * comparison. GetCountMsg takes the extended data entities and a mode number, and at most one of
 * its fifteen if-blocks matches that number; any other value returns an empty list. Modes 1, 4, 7,
 * 10 and 13 sum CreateNumber, and modes 2, 5, 8, 11 and 14 sum CreateBoxNumber and also key on
 * BARCODEBOXRULE_Id. Modes 3, 6, 9, 12 and 15 sum FBigCreateNumber when the big-box rule is
 * non-zero and FCenterCreateNumber otherwise. Each block scans the rows in order, finds a group
 * with a matching key by linear search and adds to it in place, or else appends a new group, so
 * groups keep first-seen order.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DependencyInjection;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.Util;
using Kingdee.BOS.Core.Profile;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.NewCode.Common.Services;
using Kingdee.K3.SCM.App.Stock.Report.BlanketOrderDiffReport;
using Kingdee.K3.SCM.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{
    /// <summary>
    /// 条码打印PlugIn
    /// </summary>
    public partial class BarCodePrintEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 获取计数对象表，方便后面作对比
        /// </summary>
        /// <param name="entitys"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private List<CaculateCountInfo> GetCountMsg(ExtendedDataEntity[] entitys, int count)
        {
            // 声明需要返回的计数对象列表
            List<CaculateCountInfo> list = new List<CaculateCountInfo>();
            // 获取当前传入ExtendedDataEntity[]对象的长度
            int intlen = entitys.Count();
            // 以下开始获取计数列表，目前逻辑一共有15种
            // 第一种就是物料计算条码需要产生多少张
            if (count == 1)
            {
                // Mode 1 groups by material alone. Trace: rows (material 101, 3), (101, 2), (0,
                // 5), (205, 4) give two entries, 101 with 5 and 205 with 4, and the material-0 row
                // adds nothing. Each row is looked up with a linear Where over list, so the work
                // grows with rows times groups.
                for (int i = 0; i < intlen; i++)
                {
                    // 初始化判断变量
                    bool updateflag = false;
                    // 初始化计数对象
                    CaculateCountInfo singlecalcalu = new CaculateCountInfo();
                    // A fresh object is built for every row, even when the row later matches an
                    // existing group. In that case it is dropped in favour of the list entry, so
                    // these starting values only survive when the row opens a new group.
                    singlecalcalu.bigRule = "0";
                    singlecalcalu.midRule = "0";
                    singlecalcalu.materialId = 0;
                    singlecalcalu.index = 0;
                    // caculateCount starts at 0 so that the += below yields exactly this row's
                    // quantity for a new group.
                    singlecalcalu.caculateCount = 0;
                    // 获取单据数据包对象
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取打印张数
                    int createnumber = Convert.ToInt32(dataEntity["CreateNumber"]);
                    // 获取物料内码
                    int MaterialId = Convert.ToInt32(dataEntity["MaterialId_Id"]);
                    // 物料内码为0的时候属于物料条码，物料条码的批次为0，这边直接排除
                    if (MaterialId.ToString() != "0")
                    {
                        // 当物料内码不等于0的时候属于单据条码，这时候可以通过物料内码与条码规则对象对条码进行分类
                        // 首先判断是否已存在，如果存在的话则累加计数对象
                        if (list.Where(u => u.materialId == MaterialId).Count() > 0)
                        {
                            // 查询对象获取现有计数对象
                            singlecalcalu = list.Where(u => u.materialId == MaterialId).FirstOrDefault();
                            // 修改判断变量
                            updateflag = true;
                        }
                        // 将物料内码存入计数对象
                        singlecalcalu.materialId = MaterialId;
                        // 计数对象的总数量加入本条数据，达到累计总量的目的
                        singlecalcalu.caculateCount += createnumber;
                        // 如果标识为false则增加对象
                        if (!updateflag)
                        {
                            // Only a newly created object is appended. When updateflag is true,
                            // the object is already the entry held in list, because the lookup
                            // returns that reference, so the += above has already updated it in
                            // place.
                            list.Add(singlecalcalu);
                        }
                    }
                }
            }
            // 第二种只计算物料为本身
            if (count == 4)
            {

                // Mode 4 ignores material and every other field. One object is created before the
                // loop and all rows feed it, so the result always has exactly one entry, even when
                // entitys is empty.
                CaculateCountInfo singlecalcalu = new CaculateCountInfo();
                // 初始化计数对象的部分
                singlecalcalu.bigRule = "0";
                singlecalcalu.midRule = "0";
                singlecalcalu.materialId = 0;
                singlecalcalu.index = 0;
                // caculateCount is not reset before this loop, so the sum starts from whatever
                // value the constructor leaves. Rows with material 0 are included here, unlike in
                // mode 1.
                for (int i = 0; i < intlen; i++)
                {
                    // 获取单据数据包对象
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取打印张数
                    int createnumber = Convert.ToInt32(dataEntity["CreateNumber"]);
                    // If CreateNumber holds a decimal, Convert.ToInt32 rounds it to the nearest
                    // integer with halves going to the even value, so 2.5 adds 2 and 3.5 adds 4.
                    singlecalcalu.caculateCount += createnumber;

                }
                // The object is added once after the loop. For example, rows of 3, 2 and 5 give a
                // single entry of 10, and that is the only item returned for this mode.
                list.Add(singlecalcalu);
            }
            // 第三种以物料加辅助属性的方式统计
            if (count == 7)
            {
                // Mode 7 keys on material plus auxiliary property. Rows (101, aux 8, 3), (101, aux
                // 9, 2), (101, aux 8, 4) yield 101/8 with 7 and 101/9 with 2.
                for (int i = 0; i < intlen; i++)
                {
                    // 初始化判断变量
                    bool updateflag = false;
                    // 初始化计数对象
                    CaculateCountInfo singlecalcalu = new CaculateCountInfo();
                    // As in mode 1, these starting values only survive when the row opens a new
                    // group.
                    singlecalcalu.bigRule = "0";
                    singlecalcalu.midRule = "0";
                    singlecalcalu.materialId = 0;
                    singlecalcalu.index = 0;
                    singlecalcalu.caculateCount = 0;
                    // 获取单据数据包对象
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取打印张数
                    int createnumber = Convert.ToInt32(dataEntity["CreateNumber"]);
                    // 获取物料内码
                    int MaterialId = Convert.ToInt32(dataEntity["MaterialId_Id"]);
                    // 获取辅助属性内码
                    int AuxPropId = Convert.ToInt32(dataEntity["AuxPropId_Id"]);
                    // This is the same exclusion as in mode 1: rows whose material is 0 are
                    // skipped entirely. AuxPropId is read with a plain Convert.ToInt32, so a null
                    // value counts as aux 0 and groups with the other aux-0 rows of the same
                    // material.
                    if (MaterialId.ToString() != "0")
                    {
                        // 当物料内码不等于0的时候属于单据条码，这时候可以通过物料内码与条码规则对象对条码进行分类
                        // 首先判断是否已存在，如果存在的话则累加计数对象
                        if (list.Where(u => u.materialId == MaterialId && u.auxPropId == AuxPropId).Count() > 0)
                        {
                            // 查询对象获取现有计数对象
                            singlecalcalu = list.Where(u => u.materialId == MaterialId && u.auxPropId == AuxPropId).FirstOrDefault();
                            // 修改判断变量
                            updateflag = true;
                        }
                        
                        // 将物料内码存入计数对象
                        singlecalcalu.materialId = MaterialId;
                        // Writing the key fields again on an existing entry leaves them unchanged,
                        // since they already equal the lookup values. On a new entry, this is what
                        // records the key for later rows to match.
                        singlecalcalu.auxPropId = AuxPropId;
                        // 计数对象的总数量加入本条数据，达到累计总量的目的
                        singlecalcalu.caculateCount += createnumber;
                        // 如果标识为false则增加对象
                        if (!updateflag)
                        {
                            // The object is appended only when no material/aux pair matched;
                            // existing entries were updated by reference.
                            list.Add(singlecalcalu);
                        }
                    }
                }
            }
            // 第四种以 物料+辅助属性+应用标识 的方式计数
            if (count == 10)
            {
                // Mode 10 keys on auxiliary property and tracking number only. Material is neither
                // read nor set, so rows of different materials that share aux and tracking number
                // are summed together, and no row is skipped for material 0.
                for (int i = 0; i < intlen; i++)
                {
                    // 提取单据包
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取统计值
                    int createnumber = Convert.ToInt32(dataEntity["CreateNumber"]);
                    // 获取辅助属性
                    int auxProp = (dataEntity.Contains("AuxPropId_Id") && dataEntity["AuxPropId_Id"] != null) ? Convert.ToInt32(dataEntity["AuxPropId_Id"]) : 0;
                    // 获取项目跟踪号
                    string mtoNo = (dataEntity.Contains("TrackingNumber") && dataEntity["TrackingNumber"] != null) ? Convert.ToString(dataEntity["TrackingNumber"]) : string.Empty;
                    // 获取列表里面是否已经计数的对象
                    CaculateCountInfo countInfo = list.FirstOrDefault(t => t.auxPropId == auxProp && t.mtoNo == mtoNo);
                    // FirstOrDefault returns null when no group has this aux/tracking-number pair.
                    // The tracking number is compared as an exact, case-sensitive string, so a
                    // missing or null field, read as the empty string, forms its own group apart
                    // from any non-empty number.
                    if (countInfo == null)
                    {
                        // A new group takes this row's quantity directly as its starting count, so
                        // no separate zeroing is needed. index and materialId are left at whatever
                        // the constructor gives.
                        countInfo = new CaculateCountInfo();
                        countInfo.bigRule = "0";
                        countInfo.midRule = "0";
                        countInfo.caculateCount = createnumber;
                        countInfo.auxPropId = auxProp;
                        countInfo.mtoNo = mtoNo;
                        list.Add(countInfo);
                    }
                    else
                    {
                        // For an existing group the quantity is added in place. Trace: rows (aux
                        // 8, "T1", 3), (aux 8, "T1", 4), (aux 8, "", 1) give 8/"T1" with 7 and
                        // 8/"" with 1.
                        countInfo.caculateCount += createnumber;
                    }
                }
            }
            // 第五种以 物料+辅助属性+应用标识+ 物料 的方式计数
            if (count == 13)
            {
                // Mode 13 is mode 10 with material added to the key, so the same aux and tracking
                // number under two materials stay separate. Material-0 rows are not excluded here
                // and form their own groups.
                for (int i = 0; i < intlen; i++)
                {
                    // 提取单据包
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取统计值
                    int createnumber = Convert.ToInt32(dataEntity["CreateNumber"]);
                    // 获取物料内码
                    int MaterialId = Convert.ToInt32(dataEntity["MaterialId_Id"]);
                    // 获取辅助属性
                    int auxProp = (dataEntity.Contains("AuxPropId_Id") && dataEntity["AuxPropId_Id"] != null) ? Convert.ToInt32(dataEntity["AuxPropId_Id"]) : 0;
                    // 获取项目跟踪号
                    string mtoNo = (dataEntity.Contains("TrackingNumber") && dataEntity["TrackingNumber"] != null) ? Convert.ToString(dataEntity["TrackingNumber"]) : string.Empty;
                    // 获取列表里面是否已经计数的对象
                    CaculateCountInfo countInfo = list.FirstOrDefault(t => t.auxPropId == auxProp && t.mtoNo == mtoNo && t.materialId == MaterialId);
                    // Null means no group yet matches all three of aux, tracking number and
                    // material.
                    if (countInfo == null)
                    {
                        countInfo = new CaculateCountInfo();
                        countInfo.bigRule = "0";
                        countInfo.midRule = "0";
                        countInfo.caculateCount = createnumber;
                        // materialId is recorded here because it is part of this mode's key, so
                        // later rows with the same three values land in the else branch.
                        countInfo.materialId = MaterialId;
                        countInfo.auxPropId = auxProp;
                        countInfo.mtoNo = mtoNo;
                        list.Add(countInfo);
                    }
                    else
                    {
                        // Trace: rows (material 101, aux 8, "T1", 3) and (102, 8, "T1", 4) give
                        // two groups of 3 and 4, where mode 10 would give one group of 7.
                        countInfo.caculateCount += createnumber;
                    }
                }
            }
            // 第六种底盒标签不区分
            if (count == 2)
            {
                // Mode 2 sums CreateBoxNumber rather than CreateNumber, keyed on material plus the
                // box rule id. Unlike mode 1 it has no material-0 check, so rows with material 0
                // are grouped too.
                for (int i = 0; i < intlen; i++)
                {
                    // 初始化判断变量
                    bool updateflag = false;
                    // 初始化计数对象
                    CaculateCountInfo singlecalcalu = new CaculateCountInfo();
                    singlecalcalu.bigRule = "0";
                    singlecalcalu.midRule = "0";
                    singlecalcalu.barcodeboxrule = 0;
                    singlecalcalu.materialId = 0;
                    singlecalcalu.index = 0;
                    // As in the other per-row modes, these starting values only matter when the
                    // row opens a new group; a matched row switches to the list entry.
                    singlecalcalu.caculateCount = 0;
                    // 获取单据数据包对象
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取打印张数
                    int createboxnumber = Convert.ToInt32(dataEntity["CreateBoxNumber"]);
                    // 获取物料内码
                    int MaterialId = Convert.ToInt32(dataEntity["MaterialId_Id"]);
                    // 获取物料条码规则内码
                    int barcodeboxrule = Convert.ToInt32(dataEntity["BARCODEBOXRULE_Id"]);
                    // 当物料内码不等于0的时候属于单据条码，这时候可以通过物料内码与条码规则对象对条码进行分类
                    // 首先判断是否已存在，如果存在的话则累加计数对象
                    if (list.Where(u => u.materialId == MaterialId && u.barcodeboxrule == barcodeboxrule).Count() > 0)
                    {
                        // 查询对象获取现有计数对象
                        singlecalcalu = list.Where(u => u.materialId == MaterialId && u.barcodeboxrule == barcodeboxrule).FirstOrDefault();
                        // 修改判断变量
                        updateflag = true;
                    }
                    // 将物料内码存入计数对象
                    singlecalcalu.materialId = MaterialId;
                    // 计数对象的总数量加入本条数据，达到累计总量的目的
                    singlecalcalu.caculateCount += createboxnumber;
                    // 将物料条码存入计数对象
                    singlecalcalu.barcodeboxrule = barcodeboxrule;
                    // 如果标识为false则增加对象
                    if (!updateflag)
                    {
                        // Trace: rows (101, rule 5, 2), (101, rule 5, 1), (101, rule 6, 4) give
                        // 101/5 with 3 and 101/6 with 4.
                        list.Add(singlecalcalu);
                    }
                }
            }
            // 第七种底盒标签只区分物料
            if (count == 5)
            {
                // Mode 5 keys on the box rule alone. Material is not read, so every group keeps
                // the materialId of 0 set below, and rows of different materials with the same
                // rule are summed together.
                for (int i = 0; i < intlen; i++)
                {
                    // 初始化判断变量
                    bool updateflag = false;
                    // 初始化计数对象
                    CaculateCountInfo singlecalcalu = new CaculateCountInfo();
                    singlecalcalu.bigRule = "0";
                    singlecalcalu.midRule = "0";
                    singlecalcalu.barcodeboxrule = 0;
                    singlecalcalu.materialId = 0;
                    singlecalcalu.index = 0;
                    singlecalcalu.caculateCount = 0;
                    // 获取单据数据包对象
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取打印张数
                    int createboxnumber = Convert.ToInt32(dataEntity["CreateBoxNumber"]);
                    // 获取物料条码规则内码
                    int barcodeboxrule = Convert.ToInt32(dataEntity["BARCODEBOXRULE_Id"]);

                    // Matching only on barcodeboxrule gives one entry per distinct rule id; rule 0
                    // is an ordinary key here.
                    if (list.Where(u => u.barcodeboxrule == barcodeboxrule).Count() > 0)
                    {
                        // 查询对象获取现有计数对象
                        singlecalcalu = list.Where(u => u.barcodeboxrule == barcodeboxrule).FirstOrDefault();
                        // 修改判断变量
                        updateflag = true;
                    }

                    // 计数对象的总数量加入本条数据，达到累计总量的目的
                    singlecalcalu.caculateCount += createboxnumber;
                    // 将物料条码存入计数对象
                    singlecalcalu.barcodeboxrule = barcodeboxrule;

                    // updateflag is true when the rule was already present, in which case the +=
                    // above has already changed the list entry.
                    if (!updateflag)
                    {
                        list.Add(singlecalcalu);
                    }
                }
            }
            // 第八种底盒标签只区分物料+辅助属性
            if (count == 8)
            {
                // Mode 8 keys on material, auxiliary property and box rule, and sums
                // CreateBoxNumber; there is no material-0 exclusion.
                for (int i = 0; i < intlen; i++)
                {
                    // 初始化判断变量
                    bool updateflag = false;
                    // 初始化计数对象
                    CaculateCountInfo singlecalcalu = new CaculateCountInfo();
                    singlecalcalu.bigRule = "0";
                    singlecalcalu.midRule = "0";
                    singlecalcalu.barcodeboxrule = 0;
                    singlecalcalu.materialId = 0;
                    singlecalcalu.index = 0;
                    singlecalcalu.caculateCount = 0;
                    // 获取单据数据包对象
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取打印张数
                    int createboxnumber = Convert.ToInt32(dataEntity["CreateBoxNumber"]);
                    // 获取物料内码
                    int MaterialId = Convert.ToInt32(dataEntity["MaterialId_Id"]);
                    // 获取辅助属性内码
                    int AuxPropId = Convert.ToInt32(dataEntity["AuxPropId_Id"]);
                    // 获取物料条码规则内码
                    int barcodeboxrule = Convert.ToInt32(dataEntity["BARCODEBOXRULE_Id"]);
                    // 当物料内码不等于0的时候属于单据条码，这时候可以通过物料内码与条码规则对象对条码进行分类
                    // 首先判断是否已存在，如果存在的话则累加计数对象
                    if (list.Where(u => u.materialId == MaterialId && u.barcodeboxrule == barcodeboxrule && u.auxPropId == AuxPropId).Count() > 0)
                    {
                        // 查询对象获取现有计数对象
                        singlecalcalu = list.Where(u => u.materialId == MaterialId && u.barcodeboxrule == barcodeboxrule && u.auxPropId == AuxPropId).FirstOrDefault();
                        // 修改判断变量
                        updateflag = true;
                    }
                    // 将物料内码存入计数对象
                    singlecalcalu.materialId = MaterialId;
                    // auxPropId is a key field for this mode, so it is written before a new object
                    // is appended; otherwise later rows with the same aux value would not find it.
                    singlecalcalu.auxPropId = AuxPropId;
                    // 计数对象的总数量加入本条数据，达到累计总量的目的
                    singlecalcalu.caculateCount += createboxnumber;
                    // 将物料条码存入计数对象
                    singlecalcalu.barcodeboxrule = barcodeboxrule;
                    // 如果标识为false则增加对象
                    if (!updateflag)
                    {
                        // The object is appended only for a new material/rule/aux combination.
                        list.Add(singlecalcalu);
                    }
                }
            }
            // 第九种底盒标签以物料+辅助属性+应用标识区分
            if (count == 11)
            {
                // Mode 11 keys on auxiliary property, tracking number and box rule, and sums
                // CreateBoxNumber. Material is not part of the key and is not set on new groups.
                // The local named createnumber holds the box quantity here.
                for (int i = 0; i < intlen; i++)
                {
                    // 提取单据包
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取统计值
                    int createnumber = Convert.ToInt32(dataEntity["CreateBoxNumber"]);
                    // 获取辅助属性
                    int auxProp = (dataEntity.Contains("AuxPropId_Id") && dataEntity["AuxPropId_Id"] != null) ? Convert.ToInt32(dataEntity["AuxPropId_Id"]) : 0;
                    // 获取项目跟踪号
                    string mtoNo = (dataEntity.Contains("TrackingNumber") && dataEntity["TrackingNumber"] != null) ? Convert.ToString(dataEntity["TrackingNumber"]) : string.Empty;
                    // 获取物料条码规则内码
                    int barcodeboxrule = Convert.ToInt32(dataEntity["BARCODEBOXRULE_Id"]);
                    // 获取列表里面是否已经计数的对象
                    CaculateCountInfo countInfo = list.FirstOrDefault(t => t.auxPropId == auxProp && t.mtoNo == mtoNo && t.barcodeboxrule == barcodeboxrule);
                    // Null when this aux/tracking-number/rule triple has not been seen yet. The
                    // tracking number is matched as an exact string, with a missing value treated
                    // as the empty string.
                    if (countInfo == null)
                    {
                        countInfo = new CaculateCountInfo();
                        countInfo.bigRule = "0";
                        countInfo.midRule = "0";
                        countInfo.caculateCount = createnumber;
                        countInfo.auxPropId = auxProp;
                        countInfo.mtoNo = mtoNo;
                        // barcodeboxrule is stored because it is part of the lookup key above.
                        countInfo.barcodeboxrule = barcodeboxrule;
                        list.Add(countInfo);
                    }
                    else
                    {
                        // Trace: the row (aux 8, "T1", rule 5, 2) appearing twice gives one group
                        // with 4, while the same row with rule 6 opens a second group.
                        countInfo.caculateCount += createnumber;
                    }
                }
            }
            // 第十种底盒标签以物料+辅助属性+应用标识+物料区分
            if (count == 14)
            {
                // Mode 14 adds material to the mode 11 key, so groups are distinct per material,
                // aux, tracking number and box rule. Quantities again come from CreateBoxNumber.
                for (int i = 0; i < intlen; i++)
                {
                    // 提取单据包
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取统计值
                    int createnumber = Convert.ToInt32(dataEntity["CreateBoxNumber"]);
                    // 获取物料
                    int MaterialId = Convert.ToInt32(dataEntity["MaterialId_Id"]);
                    // 获取辅助属性
                    int auxProp = (dataEntity.Contains("AuxPropId_Id") && dataEntity["AuxPropId_Id"] != null) ? Convert.ToInt32(dataEntity["AuxPropId_Id"]) : 0;
                    // 获取项目跟踪号
                    string mtoNo = (dataEntity.Contains("TrackingNumber") && dataEntity["TrackingNumber"] != null) ? Convert.ToString(dataEntity["TrackingNumber"]) : string.Empty;
                    // 获取物料条码规则内码
                    int barcodeboxrule = Convert.ToInt32(dataEntity["BARCODEBOXRULE_Id"]);
                    // 获取列表里面是否已经计数的对象
                    CaculateCountInfo countInfo = list.FirstOrDefault(t => t.auxPropId == auxProp && t.mtoNo == mtoNo && t.materialId == MaterialId && t.barcodeboxrule == barcodeboxrule);
                    // All four fields must match. A new entry is only added when none matches and
                    // carries exactly those four values, so at most one entry can match.
                    if (countInfo == null)
                    {
                        countInfo = new CaculateCountInfo();
                        countInfo.bigRule = "0";
                        countInfo.midRule = "0";
                        countInfo.caculateCount = createnumber;
                        // All four key fields are copied onto the new entry so that later rows can
                        // find it.
                        countInfo.materialId = MaterialId;
                        countInfo.auxPropId = auxProp;
                        countInfo.mtoNo = mtoNo;
                        countInfo.barcodeboxrule = barcodeboxrule;
                        list.Add(countInfo);
                    }
                    else
                    {
                        // The quantity accumulates in place on the entry held in list.
                        countInfo.caculateCount += createnumber;
                    }
                }
            }
            // 第十一种以逐件方式区分计算
            if (count == 3)
            {
                // Mode 3 chooses between two kinds of group for each row. When the big-box rule id
                // is non-zero, the row adds FBigCreateNumber to a material/big-rule group;
                // otherwise it adds FCenterCreateNumber to a material/mid-rule group, so each row
                // contributes only one of its two quantities. Rule ids are stored and compared as
                // decimal strings, for example id 12 as "12".
                for (int i = 0; i < intlen; i++)
                {
                    // 初始化判断变量
                    bool updateflag = false;
                    // 初始化计数对象
                    CaculateCountInfo singlecalcalu = new CaculateCountInfo();
                    singlecalcalu.bigRule = "0";
                    singlecalcalu.midRule = "0";
                    singlecalcalu.barcodeboxrule = 0;
                    singlecalcalu.materialId = 0;
                    singlecalcalu.index = 0;
                    // Both rule strings start as "0" and the branch below overwrites only one of
                    // them, so a big-rule group keeps midRule "0" and a mid-rule group keeps
                    // bigRule "0".
                    singlecalcalu.caculateCount = 0;

                    // 获取单据数据包对象
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取中盒打印张数
                    int fcentercreatenumber = Convert.ToInt32(dataEntity["FCenterCreateNumber"]);
                    // 获取大盒打印张数
                    int fbigcreatenumber = Convert.ToInt32(dataEntity["FBigCreateNumber"]);
                    // 获取物料内码
                    int MaterialId = Convert.ToInt32(dataEntity["MaterialId_Id"]);
                    // 获取中盒规则内码
                    int midRule = Convert.ToInt32(dataEntity["FCentreBoxRuleToBill_Id"]);
                    // 获取大盒规则内码
                    int bigRule = Convert.ToInt32(dataEntity["FBigBoxRuleToBill_Id"]);
                    // 写入2大盒规则累加都为0 5 ，大盒不为0 按大盒规则累加 大盒为0 中盒为0 累加parantId的规则
                    if (bigRule != 0)
                    {
                        // 当物料内码不等于0的时候属于单据条码，这时候可以通过物料内码与条码规则对象对条码进行分类
                        // 首先判断是否已存在，如果存在的话则累加计数对象
                        if (list.Where(u => u.materialId == MaterialId && u.bigRule == bigRule.ToString()).Count() > 0)
                        {
                            // 查询对象获取现有计数对象
                            singlecalcalu = list.Where(u => u.materialId == MaterialId && u.bigRule == bigRule.ToString()).FirstOrDefault();
                            // 修改判断变量
                            updateflag = true;
                        }
                        // 将物料内码存入计数对象
                        singlecalcalu.materialId = MaterialId;
                        // 计数对象的总数量加入本条数据，达到累计总量的目的
                        singlecalcalu.caculateCount += fbigcreatenumber;
                        // 将物料条码存入计数对象
                        singlecalcalu.bigRule = bigRule.ToString();
                        // 如果标识为false则增加对象
                        if (!updateflag)
                        {
                            // Trace: rows (material 7, big 12, big qty 2, mid qty 9) and (7, big
                            // 12, big qty 3) give one group 7/"12" with 5. The mid quantities of
                            // these rows are ignored.
                            list.Add(singlecalcalu);
                        }
                    }
                    else
                    {
                        // 当物料内码不等于0的时候属于单据条码，这时候可以通过物料内码与条码规则对象对条码进行分类
                        // 首先判断是否已存在，如果存在的话则累加计数对象
                        if (list.Where(u => u.materialId == MaterialId && u.midRule == midRule.ToString()).Count() > 0)
                        {
                            // 查询对象获取现有计数对象
                            singlecalcalu = list.Where(u => u.materialId == MaterialId && u.midRule == midRule.ToString()).FirstOrDefault();
                            // 修改判断变量
                            updateflag = true;
                        }
                        // 将物料内码存入计数对象
                        singlecalcalu.materialId = MaterialId;
                        // 计数对象的总数量加入本条数据，达到累计总量的目的
                        singlecalcalu.caculateCount += fcentercreatenumber;
                        // 将物料条码存入计数对象
                        singlecalcalu.midRule = midRule.ToString();
                        // 如果标识为false则增加对象
                        if (!updateflag)
                        {
                            // Trace: a row (material 7, big 0, mid 4, mid qty 6) comes here and
                            // makes a group for material 7 with midRule "4" and count 6, leaving
                            // bigRule at "0".
                            list.Add(singlecalcalu);
                        }
                    }
                }
            }
            // 第十二种逐件只看物料规则
            if (count == 6)
            {
                // Mode 6 is mode 3 without material. Groups are keyed on the big-rule string when
                // that rule is non-zero and on the mid-rule string otherwise, and materialId stays
                // 0 on every group.
                for (int i = 0; i < intlen; i++)
                {
                    // 初始化判断变量
                    bool updateflag = false;
                    // 初始化计数对象
                    CaculateCountInfo singlecalcalu = new CaculateCountInfo();
                    singlecalcalu.bigRule = "0";
                    singlecalcalu.midRule = "0";
                    singlecalcalu.barcodeboxrule = 0;
                    singlecalcalu.materialId = 0;
                    singlecalcalu.index = 0;
                    // These defaults only survive on a newly appended group.
                    singlecalcalu.caculateCount = 0;

                    // 获取单据数据包对象
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取中盒打印张数
                    int fcentercreatenumber = Convert.ToInt32(dataEntity["FCenterCreateNumber"]);
                    // 获取大盒打印张数
                    int fbigcreatenumber = Convert.ToInt32(dataEntity["FBigCreateNumber"]);
                    // 获取中盒规则内码
                    int midRule = Convert.ToInt32(dataEntity["FCentreBoxRuleToBill_Id"]);
                    // 获取大盒规则内码
                    int bigRule = Convert.ToInt32(dataEntity["FBigBoxRuleToBill_Id"]);
                    // 写入2大盒规则累加都为0 5 ，大盒不为0 按大盒规则累加 大盒为0 中盒为0 累加parantId的规则
                    if (bigRule != 0)
                    {
                        // 首先判断是否已存在，如果存在的话则累加计数对象
                        if (list.Where(u => u.bigRule == bigRule.ToString()).Count() > 0)
                        {
                            // 查询对象获取现有计数对象
                            singlecalcalu = list.Where(u => u.bigRule == bigRule.ToString()).FirstOrDefault();
                            // 修改判断变量
                            updateflag = true;
                        }
                        // 计数对象的总数量加入本条数据，达到累计总量的目的
                        singlecalcalu.caculateCount += fbigcreatenumber;
                        // 将物料条码存入计数对象
                        singlecalcalu.bigRule = bigRule.ToString();
                        // 如果标识为false则增加对象
                        if (!updateflag)
                        {
                            // A new big-rule group keeps midRule "0" from its initialisation.
                            list.Add(singlecalcalu);
                        }
                    }
                    else
                    {
                        // 首先判断是否已存在，如果存在的话则累加计数对象
                        if (list.Where(u => u.midRule == midRule.ToString()).Count() > 0)
                        {
                            // 查询对象获取现有计数对象
                            singlecalcalu = list.Where(u => u.midRule == midRule.ToString()).FirstOrDefault();
                            // 修改判断变量
                            updateflag = true;
                        }
                        // 计数对象的总数量加入本条数据，达到累计总量的目的
                        singlecalcalu.caculateCount += fcentercreatenumber;
                        // 将物料条码存入计数对象
                        singlecalcalu.midRule = midRule.ToString();
                        // 如果标识为false则增加对象
                        if (!updateflag)
                        {
                            // A new mid-rule group keeps bigRule "0" from its initialisation.
                            list.Add(singlecalcalu);
                        }
                    }
                }
            }
            // 第十三种逐件方式以物料+辅助属性为单位计数
            if (count == 9)
            {
                // Mode 9 is mode 3 with the auxiliary property added to both keys. Big-rule groups
                // match material, aux and big rule, and mid-rule groups match material, aux and
                // mid rule.
                for (int i = 0; i < intlen; i++)
                {
                    // 初始化判断变量
                    bool updateflag = false;
                    // 初始化计数对象
                    CaculateCountInfo singlecalcalu = new CaculateCountInfo();
                    singlecalcalu.bigRule = "0";
                    singlecalcalu.midRule = "0";
                    singlecalcalu.barcodeboxrule = 0;
                    singlecalcalu.materialId = 0;
                    singlecalcalu.index = 0;
                    singlecalcalu.caculateCount = 0;

                    // 获取单据数据包对象
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取中盒打印张数
                    int fcentercreatenumber = Convert.ToInt32(dataEntity["FCenterCreateNumber"]);
                    // 获取大盒打印张数
                    int fbigcreatenumber = Convert.ToInt32(dataEntity["FBigCreateNumber"]);
                    // 获取物料内码
                    int MaterialId = Convert.ToInt32(dataEntity["MaterialId_Id"]);
                    // 获取辅助属性内码
                    int AuxPropId = Convert.ToInt32(dataEntity["AuxPropId_Id"]);
                    // 获取中盒规则内码
                    int midRule = Convert.ToInt32(dataEntity["FCentreBoxRuleToBill_Id"]);
                    // 获取大盒规则内码
                    int bigRule = Convert.ToInt32(dataEntity["FBigBoxRuleToBill_Id"]);
                    // 写入2大盒规则累加都为0 5 ，大盒不为0 按大盒规则累加 大盒为0 中盒为0 累加parantId的规则
                    if (bigRule != 0)
                    {
                        // 当物料内码不等于0的时候属于单据条码，这时候可以通过物料内码与条码规则对象对条码进行分类
                        // 首先判断是否已存在，如果存在的话则累加计数对象
                        if (list.Where(u => u.materialId == MaterialId && u.bigRule == bigRule.ToString() && u.auxPropId == AuxPropId).Count() > 0)
                        {
                            // 查询对象获取现有计数对象
                            singlecalcalu = list.Where(u => u.materialId == MaterialId && u.bigRule == bigRule.ToString() && u.auxPropId == AuxPropId).FirstOrDefault();
                            // 修改判断变量
                            updateflag = true;
                        }
                        // 将物料内码存入计数对象
                        singlecalcalu.materialId = MaterialId;
                        // auxPropId is part of the big-rule key, so it is set before a new entry
                        // is appended.
                        singlecalcalu.auxPropId = AuxPropId;
                        // 计数对象的总数量加入本条数据，达到累计总量的目的
                        singlecalcalu.caculateCount += fbigcreatenumber;
                        // 将物料条码存入计数对象
                        singlecalcalu.bigRule = bigRule.ToString();
                        // 如果标识为false则增加对象
                        if (!updateflag)
                        {
                            // Trace: rows (7, aux 1, big 12, big qty 2) and (7, aux 2, big 12, big
                            // qty 3) stay in two groups because their aux values differ.
                            list.Add(singlecalcalu);
                        }
                    }
                    else
                    {
                        // 当物料内码不等于0的时候属于单据条码，这时候可以通过物料内码与条码规则对象对条码进行分类
                        // 首先判断是否已存在，如果存在的话则累加计数对象
                        if (list.Where(u => u.materialId == MaterialId && u.midRule == midRule.ToString() && u.auxPropId == AuxPropId).Count() > 0)
                        {
                            // 查询对象获取现有计数对象
                            singlecalcalu = list.Where(u => u.materialId == MaterialId && u.midRule == midRule.ToString() && u.auxPropId == AuxPropId).FirstOrDefault();
                            // 修改判断变量
                            updateflag = true;
                        }
                        // 将物料内码存入计数对象
                        singlecalcalu.materialId = MaterialId;
                        // The key is recorded the same way in the mid-rule branch, so later rows
                        // with the same material, aux and mid rule find this entry.
                        singlecalcalu.auxPropId = AuxPropId;
                        // 计数对象的总数量加入本条数据，达到累计总量的目的
                        singlecalcalu.caculateCount += fcentercreatenumber;
                        // 将物料条码存入计数对象
                        singlecalcalu.midRule = midRule.ToString();
                        // 如果标识为false则增加对象
                        if (!updateflag)
                        {
                            // The object is appended only when no material/aux/mid-rule match
                            // existed.
                            list.Add(singlecalcalu);
                        }
                    }
                }
            }
            // 第十四种逐件底盒打印以 物料+辅助属性+应用标识
            if (count == 12)
            {
                // Mode 12 keys on auxiliary property and tracking number plus either the big-rule
                // or the mid-rule string; material is not read. Here the rule ids are read as
                // strings and a null value becomes "0", so a null big rule sends the row to the
                // mid-rule branch just like a rule of 0.
                for (int i = 0; i < intlen; i++)
                {
                    // 提取单据包
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取中盒打印张数
                    int fcentercreatenumber = Convert.ToInt32(dataEntity["FCenterCreateNumber"]);
                    // 获取大盒打印张数
                    int fbigcreatenumber = Convert.ToInt32(dataEntity["FBigCreateNumber"]);
                    // 获取辅助属性
                    int auxProp = (dataEntity.Contains("AuxPropId_Id") && dataEntity["AuxPropId_Id"] != null) ? Convert.ToInt32(dataEntity["AuxPropId_Id"]) : 0;
                    // 获取项目跟踪号
                    string mtoNo = (dataEntity.Contains("TrackingNumber") && dataEntity["TrackingNumber"] != null) ? Convert.ToString(dataEntity["TrackingNumber"]) : string.Empty;
                    // 获取中盒规则内码
                    string midRule = (dataEntity["FCentreBoxRuleToBill_Id"] != null) ? Convert.ToString(dataEntity["FCentreBoxRuleToBill_Id"]) : "0";
                    // 获取大盒规则内码
                    string bigRule = (dataEntity["FBigBoxRuleToBill_Id"] != null) ? Convert.ToString(dataEntity["FBigBoxRuleToBill_Id"]) : "0";
                    // 写入2大盒规则累加都为0 5 ，大盒不为0 按大盒规则累加 大盒为0 中盒为0 累加parantId的规则
                    // 以大箱号为主
                    if (bigRule != "0")
                    {
                        // 获取列表里面是否已经计数的对象
                        CaculateCountInfo countInfo = list.FirstOrDefault(t => t.auxPropId == auxProp && t.mtoNo == mtoNo && t.bigRule == bigRule);
                        // No group with this aux, tracking number and big rule exists yet, so one
                        // is created with the big quantity as its starting count.
                        if (countInfo == null)
                        {
                            countInfo = new CaculateCountInfo();
                            // midRule is set to "0" and bigRule to the row's value, while index
                            // and materialId keep the constructor's values.
                            countInfo.midRule = "0";
                            countInfo.caculateCount = fbigcreatenumber;
                            countInfo.auxPropId = auxProp;
                            countInfo.mtoNo = mtoNo;
                            countInfo.bigRule = bigRule.ToString();
                            list.Add(countInfo);
                        }
                        else
                        {
                            // The big quantity is added to the existing big-rule group in place.
                            countInfo.caculateCount += fbigcreatenumber;
                        }
                    }
                    else
                    {
                        // 获取列表里面是否已经计数的对象
                        CaculateCountInfo countInfo = list.FirstOrDefault(t => t.auxPropId == auxProp && t.mtoNo == mtoNo && t.midRule == midRule);
                        // Null means no group with this aux, tracking number and mid rule exists
                        // yet.
                        if (countInfo == null)
                        {
                            countInfo = new CaculateCountInfo();
                            // bigRule is "0" on mid-rule groups, mirroring midRule "0" on big-rule
                            // groups.
                            countInfo.bigRule = "0";
                            countInfo.caculateCount = fcentercreatenumber;
                            countInfo.auxPropId = auxProp;
                            countInfo.mtoNo = mtoNo;
                            countInfo.midRule = midRule;
                            list.Add(countInfo);
                        }
                        else
                        {
                            // Trace: (aux 8, "T1", big "0", mid "4", mid qty 6) followed by the
                            // same row with mid qty 1 gives one group with 7.
                            countInfo.caculateCount += fcentercreatenumber;
                        }
                    }
                }
            }
            // 第十五种逐件底盒打印以 物料+辅助属性+应用标识+物料
            if (count == 15)
            {
                // Mode 15 is mode 12 with material added to both keys. A null material is read as
                // 0 and grouped as material 0 rather than skipped.
                for (int i = 0; i < intlen; i++)
                {
                    // 提取单据包
                    DynamicObject dataEntity = entitys[i].DataEntity;
                    // 获取中盒打印张数
                    int fcentercreatenumber = Convert.ToInt32(dataEntity["FCenterCreateNumber"]);
                    // 获取大盒打印张数
                    int fbigcreatenumber = Convert.ToInt32(dataEntity["FBigCreateNumber"]);
                    // 获取物料ID
                    int MaterialId = (dataEntity["MaterialId_Id"] != null) ? Convert.ToInt32(dataEntity["MaterialId_Id"]) : 0;
                    // 获取辅助属性
                    int auxProp = (dataEntity.Contains("AuxPropId_Id") && dataEntity["AuxPropId_Id"] != null) ? Convert.ToInt32(dataEntity["AuxPropId_Id"]) : 0;
                    // 获取项目跟踪号
                    string mtoNo = (dataEntity.Contains("TrackingNumber") && dataEntity["TrackingNumber"] != null) ? Convert.ToString(dataEntity["TrackingNumber"]) : string.Empty;
                    // 获取中盒规则内码
                    string midRule = (dataEntity["FCentreBoxRuleToBill_Id"] != null) ? Convert.ToString(dataEntity["FCentreBoxRuleToBill_Id"]) : "0";
                    // 获取大盒规则内码
                    string bigRule = (dataEntity["FBigBoxRuleToBill_Id"] != null) ? Convert.ToString(dataEntity["FBigBoxRuleToBill_Id"]) : "0";
                    // 写入2大盒规则累加都为0 5 ，大盒不为0 按大盒规则累加 大盒为0 中盒为0 累加parantId的规则
                    // 以大箱号为主
                    if (bigRule != "0")
                    {
                        // 获取列表里面是否已经计数的对象
                        CaculateCountInfo countInfo = list.FirstOrDefault(t => t.auxPropId == auxProp && t.mtoNo == mtoNo && t.materialId == MaterialId && t.bigRule == bigRule);
                        // A new big-rule group is created for this material, aux, tracking number
                        // and big rule.
                        if (countInfo == null)
                        {
                            countInfo = new CaculateCountInfo();
                            countInfo.midRule = "0";
                            countInfo.caculateCount = fbigcreatenumber;
                            // materialId is stored because the lookup above matches on it.
                            countInfo.materialId = MaterialId;
                            countInfo.auxPropId = auxProp;
                            countInfo.mtoNo = mtoNo;
                            countInfo.bigRule = bigRule.ToString();
                            list.Add(countInfo);
                        }
                        else
                        {
                            // For an existing big-rule group only FBigCreateNumber is added; the
                            // row's mid quantity is ignored.
                            countInfo.caculateCount += fbigcreatenumber;
                        }
                    }
                    else
                    {
                        // 获取列表里面是否已经计数的对象
                        CaculateCountInfo countInfo = list.FirstOrDefault(t => t.auxPropId == auxProp && t.mtoNo == mtoNo && t.materialId == MaterialId && t.midRule == midRule);
                        // A new mid-rule group is created for this material, aux, tracking number
                        // and mid rule.
                        if (countInfo == null)
                        {
                            countInfo = new CaculateCountInfo();
                            countInfo.bigRule = "0";
                            countInfo.caculateCount = fcentercreatenumber;
                            countInfo.materialId = MaterialId;
                            countInfo.auxPropId = auxProp;
                            countInfo.mtoNo = mtoNo;
                            countInfo.midRule = midRule;
                            list.Add(countInfo);
                        }
                        else
                        {
                            // For an existing mid-rule group only FCenterCreateNumber is added.
                            countInfo.caculateCount += fcentercreatenumber;
                        }
                    }
                }
            }
            // Groups come back in the order their keys first appeared. An unrecognised mode value
            // yields an empty list, as does empty input for every mode except 4.
            return list;
        }
    }
}

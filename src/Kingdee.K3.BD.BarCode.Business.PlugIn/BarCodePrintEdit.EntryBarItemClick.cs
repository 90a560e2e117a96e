/*
 * Handles toolbar clicks on the barcode print bill's two entry grids, source rows (FEntityToBill)
 * and barcode rows (FEntityToBar), by switching on the upper-cased bar item key and calling a
 * helper for each action. The actions are: fill a field rule down the rows, tick rows, save and
 * then generate barcodes, clear or reload source rows, print or preview behind a permission check,
 * copy rows, take a new lot number from a database counter, and pack ticked barcodes under one
 * package barcode. Shared state includes Msg, _custRuleIds and the rowIndex and count pair, which
 * the row-copy loop uses. Packing creates the package barcode by rule, loads temporary tables,
 * runs the package update and then drops those tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Transactions;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.Core.DataModel.Service;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Kingdee.K3.BD.NewCode.Core.Utils;
namespace Kingdee.K3.BD.BarCode.Business.PlugIn
{

	public partial class BarCodePrintEdit : AbstractBillPlugIn
	{
		/// <summary>
		/// Because the key is upper-cased before the switch, a key matches whatever case it arrives
		/// in. A key that matches no case, or a case that ends in break, still reaches
		/// base.EntryBarItemClick. Cases that return early skip the base call. Any exception is
		/// logged with its message and stack trace and then rethrown.
		/// </summary>
		public override void EntryBarItemClick(BarItemClickEventArgs e)
		{
			try
			{
				switch (e.BarItemKey.ToUpperInvariant())
				{
					case "TBBATCHFILL":
					{
						BatchFill();
						break;
					}

					case "BTNSELECTEDTICK":
					{
						SelectedTick(true);
						break;
					}

					case "BTNSELECTEDNOTICK":
					{
						SelectedTick(false);
						break;
					}

					case "BTNBARCODESELECTTICK":
					{
						BarcodeSelectedTick(true);
						break;
					}

					case "BTNBARCODESELECTNOTICK":
					{
						BarcodeSelectedTick(false);
						break;
					}

					// Both the summary and per-row generation keys take this path, and the key is
					// passed on to CreateBarCode to pick the mode. Msg is cleared first, so only
					// messages from this run are reported. The bill is saved before any barcodes
					// are created.
					case "TBCREBARCODESUM":
					case "TBCREBARCODEROW":
					{
						Msg = "";
						DateTime startTime = DateTime.Now;
						base.View.Model.Save();
						// The click's Cancel flag comes from CreateBarCode's result. The
						// barcode-sign write-back then runs whatever that result is.
						e.Cancel = CreateBarCode(e.BarItemKey.ToUpperInvariant());
						WirteBackBarcodeSign(this.View.Context);
						// A non-empty Msg gets the elapsed time appended in seconds, so 2500 ms
						// shows as 2.5. The warning appears only when the IsTimeConsumReminder
						// parameter is set, but the message is always logged. The click is then
						// cancelled and returns before the base handler.
						if (Msg != "")
						{
							DateTime now = DateTime.Now;
							double seconds = now.Subtract(startTime).TotalMilliseconds / 1000.0;
							Msg = Msg + Environment.NewLine + ResManager.LoadKDString("生成条码总耗时：", "1867c782d18041fe", "APP_ISVPAAC2016062210550", new object[0]) + Convert.ToString(seconds) + ResManager.LoadKDString("秒", "1c66015500d04260", "APP_ISVPAAC2016062210550", new object[0]);
							if (BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(base.Context, base.Context.CurrentOrganizationInfo.ID, _sFormId).IsTimeConsumReminder)
							{
								base.View.ShowWarnningMessage(Msg);
							}

							UNWLogger.Info(base.Context, "TBCREBARCODEROW", Msg);
							e.Cancel = true;
							return;
						}

						break;
					}

					// Empties both grids and resets _custRuleIds. Under template policy type "3"
					// the customer field is also cleared.
					case "TBDELETELIST":
					{
						this.View.Model.DeleteEntryData("FEntityToBill");
						this.View.Model.DeleteEntryData("FEntityToBar");
						if (barcodeSysParm.FTemplatePolicyType.Equals("3"))
						{
							this.View.Model.SetValue("FCustomer", null);
						}

						_custRuleIds = string.Empty;
						break;
					}

					// Reloads source data into empty grids. When FTempRadioGroup is "1", the
					// customer rule is set from the source customer before BindBillData runs, so
					// the binding sees it.
					case "TBGETNEWDATA":
					{
						this.View.Model.DeleteEntryData("FEntityToBill");
						this.View.Model.DeleteEntryData("FEntityToBar");
						string tempRadioGroup = this.Model.GetValue("FTempRadioGroup").ToString();
						if (tempRadioGroup == "1")
						{
							SetCustRule(GetSrcCustMsterID());
						}

						BindBillData();
						this.View.UpdateView("FEntityToBill");
						break;
					}

					// Print, preview and save-and-print share the same permission check. A denial
					// cancels the click and shows a message without printing.
					case "TBPRINTBARCODE":
					{
						if (!BarCodeCommon.CheckPermission(base.Context, _permissionConst, "570756a559fbbd"))
						{
							e.Cancel = true;
							base.View.ShowMessage(ResManager.LoadKDString("您没有打印条码权限！", "0011019000003088", SubSystemType.SCM, new object[0]));
							return;
						}

						PrintBarCode("print");
						break;
					}

					case "TBVIEWBARCODE":
					{
						if (!BarCodeCommon.CheckPermission(base.Context, _permissionConst, "570756a559fbbd"))
						{
							e.Cancel = true;
							base.View.ShowMessage(ResManager.LoadKDString("您没有打印条码权限！", "0011019000003088", SubSystemType.SCM, new object[0]));
							return;
						}

						PrintBarCode("preview");
						break;
					}

					// CheckPrint must return an empty builder, and the Save form operation must
					// then succeed, before SavingPrintBarCode runs. A failed save only breaks out,
					// so the base handler still runs.
					case "TBBUTTONSAVING":
					{
						if (!BarCodeCommon.CheckPermission(base.Context, _permissionConst, "570756a559fbbd"))
						{
							e.Cancel = true;
							base.View.ShowMessage(ResManager.LoadKDString("您没有打印条码权限！", "0011019000003088", SubSystemType.SCM, new object[0]));
							return;
						}

						var stringBuilder = CheckPrint();
						if (stringBuilder.Length > 0)
						{
							e.Cancel = true;
							base.View.ShowMessage(stringBuilder.ToString());
							return;
						}

						if (!base.View.InvokeFormOperation("Save"))
						{
							break;
						}
						SavingPrintBarCode();
						break;
					}

					// Split copy works on ticked source rows, those whose BillCheckBox reads
					// "True", and needs exactly one. None gives a warning, and more than one gives
					// an error; both cancel the click.
					case "TBSPLITCOPYROW":
					{
						var extendedDataEntitySet = new ExtendedDataEntitySet();
						extendedDataEntitySet.Parse(new DynamicObject[]
						{
							base.View.Model.DataObject
						}, base.View.Model.BusinessInfo);
						ExtendedDataEntity[] checkedBills = extendedDataEntitySet.FindByEntityKey("FEntityToBill").Where((ExtendedDataEntity p) => StringUtils.EqualsIgnoreCase(p.DataEntity["BillCheckBox"].ToString(), "True")).ToArray();
						if (checkedBills.Count() < 1)
						{
							e.Cancel = true;
							base.View.ShowWarnningMessage(ResManager.LoadKDString("请先选择源单明细行！", "0011019000003163", SubSystemType.SCM, new object[0]));
							return;
						}

						if (checkedBills.Count() > 1)
						{
							e.Cancel = true;
							base.View.ShowErrMessage(ResManager.LoadKDString("仅支持选择一个源单明细行进行复制", "a7144aece14441c4", "APP_ISVPAAC2016062210550", new object[0]));
							return;
						}

						OpenBarcodePrintSplitCopyRowEdit(checkedBills.FirstOrDefault());
						break;
					}

					// This copy uses the grid's highlighted rows, not the tick boxes, sorted
					// ascending. The row count is captured before copying, and each copy is
					// appended at count plus rowIndex. For example, with 5 rows and {3,1}
					// selected, row 1 goes to index 5 and row 3 to index 6. The original rows stay
					// in place, so their indexes still hold while copies are added.
					case "COPYROW":
					{
						int[] selectedRows = base.View.GetControl<EntryGrid>("FEntityToBill").GetSelectedRows();
						selectedRows = selectedRows.OrderBy((int x) => x).ToArray();
						if (selectedRows.Count() < 1)
						{
							e.Cancel = true;
							base.View.ShowWarnningMessage(ResManager.LoadKDString("请先选择需要复制的源单明细行！", "0011019000003163", SubSystemType.SCM, new object[0]));
							return;
						}

						this.rowIndex = 0;
						this.count = this.Model.GetEntryRowCount("FEntityToBill");
						Kingdee.K3.BD.NewCode.Core.Utils.Util.ForEach(selectedRows, new Action<int>(this.CopySelectedRow));
						break;
					}

					// Needs the FBCLOT field on the bill and at least one source row; otherwise
					// the click is cancelled quietly.
					case "TBCREATEBARCODELOT":
					{
						Field field = base.View.BusinessInfo.GetField("FBCLOT");
						int entryRowCount = this.Model.GetEntryRowCount("FEntityToBill");
						if (field == null || entryRowCount <= 0)
						{
							e.Cancel = true;
							return;
						}

						string newLot;
						// The counter is updated and read back in one transaction. If the UPDATE
						// touches no row, a first row with value 1 is inserted. The current-date
						// function is chosen by database type.
						using (KDTransactionScope scope = new KDTransactionScope(TransactionScopeOption.Required))
						{
							string updateSql = string.Format("UPDATE T_UN_BARCODELOT SET FBCLOT=FBCLOT+1,FLASTUPDATETIME={0},FLASTUSERID={1};", (base.Context.DatabaseType == DatabaseType.MS_SQL_Server) ? "getdate()" : "sysdate", base.Context.UserId);
							if (DBUtils.Execute(base.Context, updateSql) == 0)
							{
								DBUtils.Execute(base.Context, string.Format("INSERT INTO T_UN_BARCODELOT(FBCLOT,FLASTUPDATETIME,FLASTUSERID) VALUES(1,{0},{1});", (base.Context.DatabaseType == DatabaseType.MS_SQL_Server) ? "getdate()" : "sysdate", base.Context.UserId));
							}

							string sqlText = "SELECT ISNULL(MAX(FBCLOT),0) as NEWBCLOT  FROM T_UN_BARCODELOT;";
							DynamicObject dynamicObject = DBUtils.ExecuteDynamicObject(base.Context, sqlText, null, null, CommandType.Text, new SqlParam[0]).FirstOrDefault();
							// The highest lot value is padded to six digits, so 42 becomes
							// "000042".
							newLot = Convert.ToString(dynamicObject["NEWBCLOT"]).PadLeft(6, '0');
							scope.Complete();
						}

						// The same lot number is written to every source row.
						for (int i = 0; i < entryRowCount; i++)
						{
							this.Model.SetValue(field.Key, newLot, i);
						}

						break;
					}

					// Packing needs a default package rule id greater than zero and at least one
					// barcode row whose BarCodeCheck reads "True". Either failure warns the user
					// and cancels the click.
					case "TBBARCODEPACKING":
					{
						long packRuleId = BarCodeCommonServiceHelper.GetDefaultPackageRule(base.Context);
						if (packRuleId > 0L)
						{
							var packEntitySet = new ExtendedDataEntitySet();
							packEntitySet.Parse(new DynamicObject[]
							{
								base.View.Model.DataObject
							}, base.View.Model.BusinessInfo);
							ExtendedDataEntity[] checkedBars = packEntitySet.FindByEntityKey("FEntityToBar").Where((ExtendedDataEntity p) => StringUtils.EqualsIgnoreCase(p.DataEntity["BarCodeCheck"].ToString(), "True")).ToArray();
							if (checkedBars.Count() < 1)
							{
								base.View.ShowWarnningMessage(ResManager.LoadKDString("请先选择需要装箱的条码", "630d107d728e4b6a", "APP_ISVPAAC2016062210550", new object[0]));
								e.Cancel = true;
								return;
							}

							var detailCodes = new List<DynamicObject>();
							foreach (ExtendedDataEntity entity in checkedBars)
							{
								detailCodes.Add(entity.DataEntity);
							}

							BarcodePacking(packRuleId, detailCodes.ToArray());
						}
						else
						{
							base.View.ShowWarnningMessage(ResManager.LoadKDString("没有设置默认的包装条码规则！", "06558d54344e4daa", "APP_ISVPAAC2016062210550", new object[0]));
							e.Cancel = true;
							return;
						}

						break;
					}
				}

				base.EntryBarItemClick(e);
			}
			catch (Exception ex)
			{
				UNWLogger.Error(base.Context, "BarCodePrintEdit", "BarItemClick error:" + ex.Message + ex.StackTrace, ex);
				throw;
			}
		}

        /// <summary>
        /// 检查是否符合打印条件
        /// </summary>
        private StringBuilder CheckPrint()
        {
			// An empty result means printing may go ahead. With no ticked barcode rows, a single
			// select-rows message is added. Otherwise each ticked row with a PrintNumber of zero
			// adds one line, numbered by the index ForEach supplies plus one.
			DynamicObjectCollection dynamicObjectCollection = base.View.Model.DataObject["BD_BARCODEPRINTENTRYBAR"] as DynamicObjectCollection;
			DynamicObject[] checkedBars = dynamicObjectCollection.Where(p => StringUtils.EqualsIgnoreCase(p["BarCodeCheck"].ToString(), "True")).ToArray();
			StringBuilder stringBuilder = new StringBuilder();
			if (checkedBars.Count() > 0)
			{
				var zeroPrintBars = checkedBars.Where((DynamicObject p) => KUtil.Get<decimal>(p, "PrintNumber") == 0);
				Action<DynamicObject, int> action = (p, r) =>
				{
					stringBuilder.AppendFormat(ResManager.LoadKDString("第【{0}】行 ,打印数不能为空！", "b1158e1effdf4a84", "APP_ISVPAAC2016062210550", new object[0]), r + 1).AppendLine();
				};

				Kingdee.K3.BD.NewCode.Core.Utils.Util.ForEach(zeroPrintBars, action);
			}
			else
			{
				stringBuilder.AppendFormat(ResManager.LoadKDString("请选择要打印的行！", "334a1b226b0243e1", "APP_ISVPAAC2016062210550", new object[0]), new object[0]);
			}

			return stringBuilder;
		}

		private void BatchFill()
		{
			// Acts only when the focused cell is in the field-rule column; any other column does
			// nothing. The focused row's rule object and its id are copied to every source row,
			// including the focused one. The id is 0 when the rule is empty. The grid is then
			// refreshed.
			string entryCurrentFieldKey = this.Model.GetEntryCurrentFieldKey("FEntityToBill");
			if (entryCurrentFieldKey.ToUpper() == "FBARCODEFIELDRULETOBILL")
			{
				int entryCurrentRowIndex = this.Model.GetEntryCurrentRowIndex("FEntityToBill");
				var extendedDataEntitySet = new ExtendedDataEntitySet();
				extendedDataEntitySet.Parse(new DynamicObject[]
				{
					base.View.Model.DataObject
				}, base.View.Model.BusinessInfo);
				var billRows = extendedDataEntitySet.FindByEntityKey("FEntityToBill").ToArray();
				DynamicObject currentRow = billRows[entryCurrentRowIndex].DataEntity;
				var fieldRule = currentRow["BARCODEFIELDRULE"] as DynamicObject;
				int fieldRuleId = 0;
				if (fieldRule != null)
				{
					fieldRuleId = Convert.ToInt32(fieldRule["Id"]);
				}

				int rowCount = billRows.Count();
				for (int i = 0; i < rowCount; i++)
				{
					var billRow = billRows[i].DataEntity;
					billRow["BARCODEFIELDRULE"] = fieldRule;
					billRow["BARCODEFIELDRULE_Id"] = Convert.ToString(fieldRuleId);
				}

				base.View.UpdateView("FEntityToBill");
			}
		}

        /// <summary>
        /// 箱码打包
        /// </summary>
        /// <param name="packCodeRuleId">包装条码规则内码Id</param>
        /// <param name="detailCodes">来自哪些条码</param>
        private void BarcodePacking(long packCodeRuleId, DynamicObject[] detailCodes)
        {
			// Builds one detached source row with CreateNumber 1 and the package rule id. Barcode
			// creation by rule then yields exactly one package barcode for it.
			DynamicObjectType dynamicObjectType = base.View.BusinessInfo.GetEntryEntity("FEntityToBill").DynamicObjectType;
			var packBillRow = new DynamicObject(dynamicObjectType);
			packBillRow["CreateNumber"] = 1;
			packBillRow["BARCODERULE_Id"] = packCodeRuleId;
			ExtendedDataEntity[] source = new ExtendedDataEntity[]
			{
				new ExtendedDataEntity(packBillRow, 0, 0)
			};
			var barCodeCreateResult = new BarCodeCreateResult();
			ExtendedDataEntity[] packEntities = new ExtendedDataEntity[1];
			Array.ConstrainedCopy(source, 0, packEntities, 0, 1);
			barCodeCreateResult = BarCodeCreateServiceHelper.BarCodeCreateByRule(base.Context, base.View.BusinessInfo, packCodeRuleId, packEntities);
			string packageBarCode = "";
			if (barCodeCreateResult.AllDataRight)
			{
				// Only the first BoxContrastNumbers entry is read. Each serial group yields its
				// first distinct non-blank code, and a later group overwrites an earlier one. The
				// code that remains therefore comes from the last group.
				KeyValuePair<int, Dictionary<string, List<string>>> keyValuePair = barCodeCreateResult.BoxContrastNumbers[0];
				Dictionary<string, List<string>> value = keyValuePair.Value;
				foreach (var serial in value)
				{
					List<string> list = serial.Value;
					var codes = list.Distinct().Where((string p) => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(p));
					packageBarCode = codes.ToList()[0].ToString();
				}
			}

			// With no package code, which includes a creation result that is not AllDataRight, the
			// method ends without packing or any message.
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(packageBarCode))
			{
				var packagingIds = new List<string>();
				var barCodeBoxUpArgs = new BarCodeBoxUpArgs();
				barCodeBoxUpArgs.OperationType = 0L;
				barCodeBoxUpArgs.PackageBarCode = packageBarCode;
				// Each ticked barcode row adds its code, its quantity and an empty remark to three
				// parallel lists. Items at the same position belong together.
				foreach (DynamicObject detailCode in detailCodes)
				{
					string barCode = Convert.ToString(detailCode["BarCode"]);
					decimal childQty = Convert.ToDecimal(Convert.ToString(detailCode["QtyToBar"]));
					string childRemark = "";
					barCodeBoxUpArgs.ListChilds.Add(barCode);
					barCodeBoxUpArgs.ListChildsQty.Add(childQty);
					barCodeBoxUpArgs.ListChildsRemark.Add(childRemark);
				}

				// Three temporary table names are used. The first is the packaging list, the
				// second holds barcode rows, and the third is a summary with FPACKAGING, FSUMQTY
				// and FENTRYCOUNT columns.
				string[] packTables = DBServiceHelper.CreateTemporaryTableName(base.Context, 3);
				string packagingTableSql = string.Format("IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}' ) \r\n                                                    CREATE TABLE {0}\r\n                                                    (\r\n                                                        FPACKAGING NVARCHAR(2000) NOT NULL DEFAULT ' '\r\n                                                    );", packTables[0]);
				string barCodeTableSql = string.Format("IF NOT EXISTS(SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}')\r\n                                                    CREATE TABLE {0}\r\n                                                    (\r\n\t                                                    FID INT NOT NULL DEFAULT(0),\r\n                                                        FENTRYID INT NOT NULL DEFAULT(0),\r\n\t                                                    FBARCODE NVARCHAR(2000) NOT NULL DEFAULT ' '\r\n                                                    );", packTables[1]);
				var packagingTable = new DataTable();
				packagingTable.TableName = packTables[0];
				packagingTable.Columns.Add("FPACKAGING", typeof(string));
				packagingTable.BeginLoadData();
				var barCodeTable = new DataTable();
				barCodeTable.TableName = packTables[1];
				barCodeTable.Columns.Add("FID", typeof(int));
				barCodeTable.Columns.Add("FENTRYID", typeof(int));
				barCodeTable.Columns.Add("FBARCODE", typeof(string));
				barCodeTable.BeginLoadData();
				var tables = new List<DataTable>
				{
					packagingTable,
					barCodeTable
				};
				var stringBuilder = new StringBuilder();
				// GetPackInfoSQL fills the two DataTables and packagingIds through ref and returns
				// SQL. Each table is bulk-inserted along with its create-if-missing statement. The
				// summary table's creation is then appended to the returned SQL and run as one
				// batch.
				stringBuilder = BarCodePackingServiceHelper.GetPackInfoSQL(base.Context, new List<BarCodeBoxUpArgs>
				{
					barCodeBoxUpArgs
				}, ref packagingIds, ref tables);
				tables[0].EndLoadData();
				DBServiceHelper.BulkInserts(base.Context, string.Empty, packagingTableSql, tables[0]);
				tables[1].EndLoadData();
				DBServiceHelper.BulkInserts(base.Context, string.Empty, barCodeTableSql, tables[1]);
				stringBuilder.AppendFormat("IF NOT EXISTS(SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}')\r\n                                        CREATE TABLE {0}\r\n                                        (\r\n                                            FPACKAGING NVARCHAR(2000) NOT NULL DEFAULT ' ',\r\n\t                                        FSUMQTY DECIMAL(23,10) NOT NULL DEFAULT 0,\r\n\t                                        FENTRYCOUNT INT NOT NULL DEFAULT 0\r\n                                        );", packTables[2]);
				DBUtils.Execute(base.Context, stringBuilder.ToString());
				// The finally block deletes the temporary tables even when the package update
				// throws.
				try
				{
					BarCodePackingServiceHelper.UpdateUpPackage(base.Context, packTables);
				}
				finally
				{
					DBServiceHelper.DeleteTemporaryTableName(base.Context, packTables);
				}

				// Only the first packaging id opens the packaging form.
				if (packagingIds != null && packagingIds.Count() > 0)
				{
					OpenUnPackagingForm(packagingIds.FirstOrDefault());
				}
			}
		}
	
		/// <summary>复制时已加到末尾的行数</summary>
		private int rowIndex;

		/// <summary>复制前的行数</summary>
		private int count;

		/// <summary>
		/// 把一行选中的源单行复制到分录末尾
		/// </summary>
		private void CopySelectedRow(int selectedRow)
		{
			// The copy goes to count plus rowIndex. Incrementing rowIndex afterwards places the
			// next selected row directly after the previous copy.
			Kingdee.BOS.Core.Bill.AssociatedCopyRowUtil.CopyRow(base.View, "FEntityToBill", selectedRow, this.count + this.rowIndex, false);
			this.rowIndex++;
		}
}

}

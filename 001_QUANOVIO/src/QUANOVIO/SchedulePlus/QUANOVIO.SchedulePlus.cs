/*
 * Writes edited schedule cells from a DataTable back into the active Revit document as an
 * external-event handler. Execute wraps Apply. If Apply throws, Execute reports through OnError,
 * and it always invokes OnFinally when one is set. Apply maps table columns to parameters with
 * ParameterColumn.BuildParameterColumns and can build a RowMatcher from OriginalData to skip cells
 * whose text is unchanged. It checks out the affected elements through a ParameterWriter, then
 * sets values and optionally deletes DeletedElementIds inside one transaction. Results go to
 * LastWritten, LastPending, FailedCells and a summary message for OnComplete; ScheduleData and
 * ParameterNames must be set before the event runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Failures;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
	/// <summary>
	/// Apply resets LastWritten, LastPending and FailedCells at its start, so the same handler can
	/// be raised more than once.
	/// </summary>
	public class ApplyToRevitHandler : IExternalEventHandler
	{
		private DataTable scheduleData;

		private List<string> parameterNames;

		/// <summary>
		/// Used only outside MTO mode and only when DeleteRemovedElements is set. The ids are
		/// checked out with the edited elements and deleted after the writes.
		/// </summary>
		private List<long> deletedElementIds = new List<long>();

		private bool deleteRemovedElements;

		private DataTable originalData;

		/// <summary>
		/// Defaults to true. It takes effect only when RowMatcher.Build returns a matcher for
		/// OriginalData; otherwise every cell counts as changed.
		/// </summary>
		private bool skipUnchanged = true;

		private bool isMtoMode;

		/// <summary>
		/// In MTO mode each row needs a value in this column to find its material. Rows without one
		/// are skipped entirely.
		/// </summary>
		private string mtoMatIdColumn = Resources.Strings.axP();

		private Action<string> onComplete;

		private Action<string> onError;

		/// <summary>
		/// Names in this set are dropped by BuildParameterColumns, so those columns are never
		/// written.
		/// </summary>
		private static readonly HashSet<string> ExcludedColumns = new HashSet<string> { Resources.Strings.acq(), Resources.Strings.axp(), Resources.Strings.axQ(), Resources.Strings.axq(), Resources.Strings.axR() };

		private const string ElementIdColumn = "_ElementId";

		private const string IsLinkColumn = "_IsLink";

		private int lastWritten;

		private int lastPending;

		/// <summary>
		/// Each entry pairs a row with a column name, and the name can be null when GetColumnName
		/// fails. After a failed commit, cells that had been set are added here too.
		/// </summary>
		public readonly List<KeyValuePair<DataRow, string>> FailedCells = new List<KeyValuePair<DataRow, string>>();

		/// <summary>
		/// Called at the end of every Execute, whether Apply succeeded or threw. Exceptions it
		/// raises are swallowed.
		/// </summary>
		public Action OnFinally;

		public DataTable ScheduleData
		{
			get
			{
				return this.scheduleData;
			}
			set
			{
				this.scheduleData = value;
			}
		}

		public List<string> ParameterNames
		{
			get
			{
				return this.parameterNames;
			}
			set
			{
				this.parameterNames = value;
			}
		}

		public List<long> DeletedElementIds
		{
			get
			{
				return this.deletedElementIds;
			}
			set
			{
				this.deletedElementIds = value;
			}
		}

		public bool DeleteRemovedElements
		{
			get
			{
				return this.deleteRemovedElements;
			}
			set
			{
				this.deleteRemovedElements = value;
			}
		}

		public DataTable OriginalData
		{
			get
			{
				return this.originalData;
			}
			set
			{
				this.originalData = value;
			}
		}

		public bool SkipUnchanged
		{
			get
			{
				return this.skipUnchanged;
			}
			set
			{
				this.skipUnchanged = value;
			}
		}

		public bool IsMtoMode
		{
			get
			{
				return this.isMtoMode;
			}
			set
			{
				this.isMtoMode = value;
			}
		}

		public string MtoMatIdColumn
		{
			get
			{
				return this.mtoMatIdColumn;
			}
			set
			{
				this.mtoMatIdColumn = value;
			}
		}

		public Action<string> OnComplete
		{
			get
			{
				return this.onComplete;
			}
			set
			{
				this.onComplete = value;
			}
		}

		public Action<string> OnError
		{
			get
			{
				return this.onError;
			}
			set
			{
				this.onError = value;
			}
		}

		/// <summary>
		/// Counts parameters set plus elements deleted. It is assigned only after a successful
		/// commit, so it stays 0 when the commit fails.
		/// </summary>
		public int LastWritten
		{
			get
			{
				return this.lastWritten;
			}
			private set
			{
				this.lastWritten = value;
			}
		}

		/// <summary>
		/// Equals FailedCells.Count after a successful commit. Read-only and skipped parameters are
		/// not counted here.
		/// </summary>
		public int LastPending
		{
			get
			{
				return this.lastPending;
			}
			private set
			{
				this.lastPending = value;
			}
		}

		public void Execute(UIApplication app)
		{
			try
			{
				Apply(app);
			}
			catch (Exception ex)
			{
				try
				{
					// Each callback is wrapped in its own try so a failing handler cannot throw
					// out of Execute.
					OnError?.Invoke(Lang.T(Resources.Strings.BAY() + ex.Message, Resources.Strings.BAy() + ex.Message));
				}
				catch
				{
				}
			}
			finally
			{
				try
				{
					OnFinally?.Invoke();
				}
				catch
				{
				}
			}
		}

		private void AddFailedCell(DataRow row, ParameterColumn column)
		{
			FailedCells.Add(new KeyValuePair<DataRow, string>(row, GetColumnName(column)));
		}

		/// <summary>
		/// Returns null instead of throwing when the column index is no longer valid in
		/// ScheduleData.
		/// </summary>
		private string GetColumnName(ParameterColumn column)
		{
			try
			{
				return ScheduleData.Columns[column.ColumnIndex].ColumnName;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Keeps only ids that still resolve to elements and tries one batch delete. If the batch
		/// throws, it deletes each id separately and counts the successes. Example: three ids with
		/// one missing leave two; if the batch fails and one single delete fails, the result is 1.
		/// </summary>
		private static int DeleteElements(Document doc, List<long> ids)
		{
			List<ElementId> list = new List<ElementId>();
			foreach (long id in ids)
			{
				try
				{
					ElementId elementId = ToElementId(id);
					if (doc.GetElement(elementId) != null)
					{
						list.Add(elementId);
					}
				}
				catch
				{
				}
			}
			if (list.Count == 0)
			{
				return 0;
			}
			try
			{
				doc.Delete(list);
				// The count is the number of ids requested, not any dependent elements removed
				// with them.
				return list.Count;
			}
			catch
			{
			}
			int deleted = 0;
			foreach (ElementId item in list)
			{
				try
				{
					doc.Delete(item);
					deleted++;
				}
				catch
				{
				}
			}
			return deleted;
		}

		private void Apply(UIApplication app)
		{
			LastWritten = 0;
			LastPending = 0;
			FailedCells.Clear();
			// Missing inputs or no open document end the call silently, with no callback.
			if (ScheduleData == null || ParameterNames == null)
			{
				return;
			}
			Document document = app.ActiveUIDocument?.Document;
			if (document == null)
			{
				return;
			}
			// Without the element-id column no row can be matched, so the call reports an error
			// and stops.
			if (!ScheduleData.Columns.Contains(Resources.Strings.awW()))
			{
				Action<string> onError = OnError;
				if (onError != null)
				{
					onError(Lang.T(Resources.Strings.BAZ(), Resources.Strings.BAz()) + Lang.T(Resources.Strings.BaA(), Resources.Strings.Baa()));
				}
				return;
			}
			List<ParameterColumn> columns = ParameterColumn.BuildParameterColumns(ScheduleData, ParameterNames, ExcludedColumns, IsMtoMode);
			if (columns.Count == 0)
			{
				Action<string> onError2 = OnError;
				if (onError2 != null)
				{
					// The message includes the parameter count and at most the first 8 names to
					// help spot mismatched column names.
					onError2(Lang.T(
						Resources.Strings.awy() + Resources.Strings.aUb() + ParameterNames.Count + Resources.Strings.awZ() + Resources.Strings.awz() + string.Join(Resources.Strings.Bz(), ParameterNames.Take(8).ToArray()),
						Resources.Strings.aXA() + Resources.Strings.aXa() + ParameterNames.Count + Resources.Strings.aXB() + Resources.Strings.aXb() + string.Join(Resources.Strings.Bz(), ParameterNames.Take(8).ToArray())));
				}
				return;
			}
			// Set to -1 outside MTO mode or when the material column is absent. Every MTO row is
			// then skipped in the write loop.
			int matIdIndex = ((IsMtoMode && ScheduleData.Columns.Contains(MtoMatIdColumn)) ? ScheduleData.Columns.IndexOf(MtoMatIdColumn) : (-1));
			int elementIdIndex = ScheduleData.Columns.IndexOf(Resources.Strings.awW());
			// When this column is absent the index is -1 and no row is treated as linked.
			int isLinkIndex = ScheduleData.Columns.IndexOf(Resources.Strings.aww());
			// Linked columns are matched against the row's material and all other columns against
			// its element, so their names are cached separately.
			ParameterCache inst = new ParameterCache();
			ParameterCache type = new ParameterCache();
			foreach (ParameterColumn item in columns)
			{
				if (item.IsLinked)
				{
					type.Add(item.ParameterName);
				}
				else
				{
					inst.Add(item.ParameterName);
				}
			}
			// Null means no comparison is made and every cell is written.
			RowMatcher dirty = (SkipUnchanged ? RowMatcher.Build(OriginalData, IsMtoMode, MtoMatIdColumn) : null);
			int unchangedCount = 0;
			try
			{
				using Transaction transaction = new Transaction(document, Resources.Strings.BaB());
				QUANOVIO.Shared.JoinFailures.Attach(transaction);
				ParameterWriter writer = new ParameterWriter();
				try
				{
					// Collects the element and material ids of rows with at least one changed
					// cell, plus the deletion ids, so they can be checked out before writing. Any
					// exception here is ignored and writing still proceeds.
					List<ElementId> targetIds = new List<ElementId>();
					foreach (DataRow row in ScheduleData.Rows)
					{
						if (isLinkIndex >= 0)
						{
							bool? flag = row[isLinkIndex] as bool?;
							if (flag == true)
							{
								continue;
							}
						}
						if (row[elementIdIndex] == null || row[elementIdIndex] == DBNull.Value)
						{
							continue;
						}
						// A row qualifies if any one of its columns differs from the original.
						if (dirty == null || !Enumerable.All(columns, (ParameterColumn c) => dirty.MatchesParameter(row, c)))
						{
							targetIds.Add(ToElementId(Convert.ToInt64(row[elementIdIndex])));
							if (matIdIndex >= 0 && row[matIdIndex] != null && row[matIdIndex] != DBNull.Value)
							{
								targetIds.Add(ToElementId(Convert.ToInt64(row[matIdIndex])));
							}
						}
					}
					if (!IsMtoMode && DeleteRemovedElements && DeletedElementIds != null)
					{
						foreach (long deletedElementId in DeletedElementIds)
						{
							targetIds.Add(ToElementId(deletedElementId));
						}
					}
					writer.Exclusions.CheckOutElements(document, targetIds);
				}
				catch
				{
				}
				transaction.Start();
				int changedElements = 0;
				int missingElements = 0;
				int linkedRows = 0;
				int linkedRowsWithEdits = 0;
				List<KeyValuePair<DataRow, string>> writtenCells = new List<KeyValuePair<DataRow, string>>();
				// Caches material lookups by id, including null results, so rows that share a
				// material resolve it once.
				Dictionary<long, Material> materials = new Dictionary<long, Material>();
				// Deduplicates element/material pairs so changedElements counts each pair once.
				// Example: two MTO rows for element 10 with material 5 build the same key and
				// count 1.
				HashSet<string> changedKeys = new HashSet<string>(StringComparer.Ordinal);
				foreach (DataRow row in ScheduleData.Rows)
				{
					if (isLinkIndex >= 0)
					{
						bool? flag = row[isLinkIndex] as bool?;
						// Linked rows are never written. Unedited ones are skipped quietly, and
						// each edited cell of an edited row is recorded as failed; linkedRows
						// counts both kinds.
						if (flag == true)
						{
							linkedRows++;
							if (dirty != null && Enumerable.All(columns, (ParameterColumn c) => dirty.MatchesParameter(row, c)))
							{
								continue;
							}
							linkedRowsWithEdits++;
							foreach (ParameterColumn column in columns)
							{
								if (dirty == null || !dirty.MatchesParameter(row, column))
								{
									AddFailedCell(row, column);
								}
							}
							continue;
						}
					}
					if (row[elementIdIndex] == null || row[elementIdIndex] == DBNull.Value)
					{
						continue;
					}
					// A value that Convert.ToInt64 cannot parse throws into the outer catch, which
					// ends the whole apply without a commit.
					long elementId = Convert.ToInt64(row[elementIdIndex]);
					Element element = document.GetElement(ToElementId(elementId));
					Material material = null;
					if (IsMtoMode)
					{
						// An MTO row without a material id is skipped and is not counted as
						// missing.
						if (matIdIndex < 0 || row[matIdIndex] == null || row[matIdIndex] == DBNull.Value)
						{
							continue;
						}
						long matId = Convert.ToInt64(row[matIdIndex]);
						if (!materials.TryGetValue(matId, out material))
						{
							material = document.GetElement(ToElementId(matId)) as Material;
							materials[matId] = material;
						}
					}
					// If neither the element nor the material resolves, the row counts as missing
					// and its changed cells are recorded as failed.
					if (element == null && material == null)
					{
						missingElements++;
						foreach (ParameterColumn column in columns)
						{
							if (dirty == null || !dirty.MatchesParameter(row, column))
							{
								AddFailedCell(row, column);
							}
						}
						continue;
					}
					Dictionary<string, Parameter> instParameters = ((element != null) ? inst.MatchParameters(element) : null);
					Dictionary<string, Parameter> typeParameters = ((material != null) ? type.MatchParameters(material) : null);
					bool changed = false;
					foreach (ParameterColumn column in columns)
					{
						// A column whose target is null is skipped without being counted anywhere.
						Element target = (column.IsLinked ? ((Element)material) : element);
						if (target == null)
						{
							continue;
						}
						if (dirty != null && dirty.MatchesParameter(row, column))
						{
							// Counted per cell, not per row. It later decides whether to show the
							// nothing-changed message.
							unchangedCount++;
							continue;
						}
						Parameter parameter = null;
						Dictionary<string, Parameter> parameters = (column.IsLinked ? typeParameters : instParameters);
						if (parameters != null)
						{
							parameters.TryGetValue(column.ParameterName, out parameter);
						}
						// Outside MTO mode, names not of the User kind fall back to a lookup by
						// their bare name through SchedulableFieldService.
						if (parameter == null && !IsMtoMode && ParamKey.KindOfKey(column.ParameterName) != ParamKind.User)
						{
							parameter = SchedulableFieldService.GetParameter(target, ParamKey.Bare(column.ParameterName));
						}
						if (parameter == null)
						{
							// A cell with no parameter is counted as skipped and is not added to
							// FailedCells.
							writer.SkippedCount++;
							continue;
						}
						if (parameter.IsReadOnly)
						{
							// A read-only parameter is counted as pending and is not added to
							// FailedCells.
							writer.PendingCount++;
							continue;
						}
						// A null cell is written as an empty string.
						string text = row[column.ColumnIndex]?.ToString() ?? string.Empty;
						if (writer.TrySetValue(parameter, text))
						{
							changed = true;
							writtenCells.Add(new KeyValuePair<DataRow, string>(row, GetColumnName(column)));
						}
						else if (text != Resources.Strings.SH())
						{
							// A failed write is recorded unless the cell text equals the string
							// from Resources.Strings.SH().
							AddFailedCell(row, column);
						}
					}
					// The key joins the element id and, in MTO mode, the material id, each with a
					// fixed placeholder when absent.
					if (changed && changedKeys.Add(((element != null) ? element.Id.ToString() : Resources.Strings.gs()) + Resources.Strings.gS() + ((IsMtoMode && material != null) ? material.Id.ToString() : Resources.Strings.p())))
					{
						changedElements++;
					}
				}
				int deletedCount = 0;
				if (!IsMtoMode && DeleteRemovedElements && DeletedElementIds?.Count > 0)
				{
					deletedCount = DeleteElements(document, DeletedElementIds);
				}
				// When the commit fails, nothing persisted, so cells that had been set are also
				// reported as failed. The error text is built from the writer's exclusions.
				if (transaction.Commit() != TransactionStatus.Committed)
				{
					FailedCells.AddRange(writtenCells);
					Action<string> onError3 = OnError;
					if (onError3 != null)
					{
						onError3(WorksharingInfo.BuildBusyMessage(writer.Exclusions));
					}
					return;
				}
				LastWritten = writer.SuccessCount + deletedCount;
				LastPending = FailedCells.Count;
				string itemLabel = (IsMtoMode ? Lang.T(Resources.Strings.Bac(), Resources.Strings.BaD()) : Lang.T(Resources.Strings.Bab(), Resources.Strings.BaC()));
				string message = Lang.T(Resources.Strings.Bad() + changedElements.ToString(Resources.Strings.zJ()) + Resources.Strings.PD() + itemLabel + Resources.Strings.BaE(), Resources.Strings.Bae() + changedElements.ToString(Resources.Strings.zJ()) + Resources.Strings.gI() + itemLabel);
				if (deletedCount > 0)
				{
					message += Lang.T(Resources.Strings.Bz() + deletedCount + Resources.Strings.BaF(), Resources.Strings.Bz() + deletedCount + Resources.Strings.Baf());
				}
				if (writer.FailureCount > 0)
				{
					message += Lang.T(Resources.Strings.HG() + writer.FailureCount + Resources.Strings.BaG(), Resources.Strings.HG() + writer.FailureCount + Resources.Strings.Bag());
				}
				if (writer.PendingCount > 0)
				{
					message += Lang.T(Resources.Strings.BaH() + writer.PendingCount.ToString(Resources.Strings.zJ()) + Resources.Strings.Bah(), Resources.Strings.HG() + writer.PendingCount.ToString(Resources.Strings.zJ()) + Resources.Strings.BaI());
				}
				if (writer.Exclusions.Count > 0)
				{
					message = message + Resources.Strings.aC() + writer.Exclusions.BuildSummary();
				}
				if (writer.SkippedCount > 0)
				{
					message += Lang.T(Resources.Strings.Bai() + writer.SkippedCount.ToString(Resources.Strings.zJ()) + Resources.Strings.Bah(), Resources.Strings.HG() + writer.SkippedCount.ToString(Resources.Strings.zJ()) + Resources.Strings.BaJ());
				}
				if (linkedRows > 0)
				{
					message += Lang.T(Resources.Strings.Baj() + linkedRows + Resources.Strings.BaK(), Resources.Strings.HG() + linkedRows + Resources.Strings.Bak());
				}
				if (missingElements > 0)
				{
					message += Lang.T(Resources.Strings.HG() + missingElements + Resources.Strings.BaL(), Resources.Strings.HG() + missingElements + Resources.Strings.Bal());
				}
				if (linkedRowsWithEdits > 0)
				{
					message += Lang.T(Resources.Strings.BaM(), Resources.Strings.Bam());
				}
				// When nothing was written or deleted, the message depends on the cells. If some
				// cells were unchanged and no linked cells were edited, a fixed message replaces
				// the summary. Otherwise a note with the column and row counts is appended.
				if (writer.SuccessCount == 0 && deletedCount == 0 && unchangedCount > 0 && linkedRowsWithEdits == 0)
				{
					message = Lang.T(Resources.Strings.BaN(), Resources.Strings.Ban());
				}
				else if (writer.SuccessCount == 0 && deletedCount == 0 && linkedRowsWithEdits == 0)
				{
					message += Lang.T(Resources.Strings.BaO() + columns.Count + Resources.Strings.Bao() + ScheduleData.Rows.Count.ToString(Resources.Strings.zJ()) + Resources.Strings.zj(), Resources.Strings.BaP() + columns.Count + Resources.Strings.Bap() + ScheduleData.Rows.Count.ToString(Resources.Strings.zJ()) + Resources.Strings.BaQ());
				}
				Action<string> onComplete = OnComplete;
				if (onComplete != null)
				{
					onComplete(message);
				}
			}
			catch (Exception ex)
			{
				try
				{
					// The stack trace is included because any exception in the write pass ends up
					// here.
					OnError?.Invoke(Lang.T(Resources.Strings.Baq() + ex.Message + Resources.Strings.aC() + ex.StackTrace, Resources.Strings.BaR() + ex.Message + Resources.Strings.aC() + ex.StackTrace));
				}
				catch
				{
				}
			}
		}

		private static ElementId ToElementId(long id)
		{
			return new ElementId(id);
		}

		/// <summary>
		/// The name Revit shows for this external event.
		/// </summary>
		public string GetName()
		{
			return Resources.Strings.Bar();
		}
	}
}

namespace App.Failures
{
	/// <summary>
	/// Maps one DataTable column to the parameter name it writes and flags whether it targets the
	/// row's material.
	/// </summary>
	internal class ParameterColumn
	{
		public int ColumnIndex;

		public string ColumnName;

		public string ParameterName;

		public bool IsLinked;

		/// <summary>
		/// Follows the order of names. It drops excluded names and names not found in the table,
		/// and a name listed twice gives two columns. Example: names A and B where only B is column
		/// 3 give a single column with ColumnIndex 3.
		/// </summary>
		public static List<ParameterColumn> BuildParameterColumns(DataTable table, List<string> names, HashSet<string> excluded, bool mtoMode)
		{
			List<ParameterColumn> list = new List<ParameterColumn>();
			if (table == null || names == null)
			{
				return list;
			}
			foreach (string name in names)
			{
				if (excluded != null && excluded.Contains(name))
				{
					continue;
				}
				int index = table.Columns.IndexOf(name);
				if (index >= 0)
				{
					// Only in MTO mode can a column be linked. Its parameter name is then the
					// column name with the link marking stripped.
					bool isLinked = mtoMode && QUANOVIO.SchedulePlus.LinkName.Is(name);
					ParameterColumn column = new ParameterColumn
					{
						ColumnIndex = index,
						ColumnName = name,
						ParameterName = (isLinked ? QUANOVIO.SchedulePlus.LinkName.Strip(name) : name),
						IsLinked = isLinked
					};
					list.Add(column);
				}
			}
			return list;
		}
	}

	/// <summary>
	/// Indexes the rows of an earlier snapshot by a composite key so edited rows can be compared
	/// cell by cell by text.
	/// </summary>
	internal class RowMatcher
	{
		private const string ElementIdColumn = "_ElementId";

		private const string LinkInstanceIdColumn = "_LinkInstId";

		private const string LinkDocPathColumn = "_LinkDocPath";

		private readonly bool isMtoMode;

		private readonly string matIdColumn;

		private readonly Dictionary<string, DataRow> rowsByKey = new Dictionary<string, DataRow>(StringComparer.Ordinal);

		private RowMatcher(bool mtoMode, string matColumn)
		{
			isMtoMode = mtoMode;
			matIdColumn = matColumn;
		}

		/// <summary>
		/// Returns null if the table or its element-id column is missing, if MTO mode lacks the
		/// material column, or if no row yields a key. For duplicate keys the first row wins.
		/// </summary>
		public static RowMatcher Build(DataTable table, bool mtoMode, string matColumn)
		{
			if (table == null || !table.Columns.Contains(Resources.Strings.awW()))
			{
				return null;
			}
			if (mtoMode && (string.IsNullOrEmpty(matColumn) || !table.Columns.Contains(matColumn)))
			{
				return null;
			}
			RowMatcher matcher = new RowMatcher(mtoMode, matColumn);
			foreach (DataRow item in table.Rows)
			{
				string key = matcher.BuildKey(item);
				if (!string.IsNullOrEmpty(key) && !matcher.rowsByKey.ContainsKey(key))
				{
					matcher.rowsByKey[key] = item;
				}
			}
			if (matcher.rowsByKey.Count <= 0)
			{
				return null;
			}
			return matcher;
		}

		/// <summary>
		/// The key is the element id plus two more columns and, in MTO mode, the material id,
		/// joined by one separator. A row without an element id gets no key and can never match.
		/// </summary>
		private string BuildKey(DataRow row)
		{
			DataTable table = row.Table;
			string elementId = Read(Resources.Strings.awW());
			if (string.IsNullOrEmpty(elementId))
			{
				return null;
			}
			string key = elementId + Resources.Strings.gS() + Read(Resources.Strings.awX()) + Resources.Strings.gS() + Read(Resources.Strings.aXC());
			if (isMtoMode)
			{
				key = key + Resources.Strings.gS() + Read(matIdColumn);
			}
			return key;

			// A missing column, a null value or a read error all give the same placeholder, so
			// such rows share key parts.
			string Read(string column)
			{
				if (!table.Columns.Contains(column))
				{
					return Resources.Strings.p();
				}
				try
				{
					object value = row[column];
					return (value == null || value == DBNull.Value) ? Resources.Strings.p() : value.ToString();
				}
				catch
				{
					return Resources.Strings.p();
				}
			}
		}

		/// <summary>
		/// Returns true only when the row's key is found, the original has the column, and both
		/// values' text is equal under ordinal comparison. Any failure returns false, which means
		/// changed. Example: 2.5 against an original "2.50" differs, so the cell is written.
		/// </summary>
		public bool MatchesParameter(DataRow row, ParameterColumn column)
		{
			try
			{
				string key = BuildKey(row);
				if (key == null)
				{
					return false;
				}
				if (!rowsByKey.TryGetValue(key, out var original))
				{
					return false;
				}
				if (!original.Table.Columns.Contains(column.ColumnName))
				{
					return false;
				}
				// The current value is read by index and the original by name, because the two
				// tables may order their columns differently.
				object current = row[column.ColumnIndex];
				object previous = original[column.ColumnName];
				string currentText = ((current == null || current == DBNull.Value) ? Resources.Strings.p() : current.ToString());
				string previousText = ((previous == null || previous == DBNull.Value) ? Resources.Strings.p() : previous.ToString());
				return string.Equals(currentText, previousText, StringComparison.Ordinal);
			}
			catch
			{
				return false;
			}
		}
	}
}

/*
 * Wraps an interference hit as a table row whose display columns are computed from its first and
 * second items each time they are read, with localized kind text and blank cells for a missing
 * item.
 */
using System.Windows;
using QUANOVIO.FindInterfer.Models;
using QUANOVIO.Shared;
using Resources;

namespace QUANOVIO.FindInterfer.Views
{
	public class InterferRow
	{
		/// <summary>
		/// Must be set before any column is read, because the column getters dereference Hit
		/// without a null check.
		/// </summary>
		public InterferHit Hit { get; set; } = null!;

		// Cac cot hien thi, suy ra tu Hit
		public string Kind => Hit.IsExact ? Lang.T(nameof(Strings) + "." + nameof(Strings.ResultColKindExact), Strings.ResultColKindExact) : Lang.T(nameof(Strings) + "." + nameof(Strings.ResultColKindClearance), Strings.ResultColKindClearance);
		public string AId => FormatItem(Hit.First);
		public string ACategory => Hit.First?.Category ?? string.Empty;
		public string AType => Hit.First?.FamilyType ?? string.Empty;
		public string BId => FormatItem(Hit.Second);
		public string BCategory => Hit.Second?.Category ?? string.Empty;
		public string BType => Hit.Second?.FamilyType ?? string.Empty;
		/// <summary>
		/// Exact hits show a short label instead of a number; other hits show the percent with no
		/// decimals, so 37.6 shows "38".
		/// </summary>
		public string PercentText => Hit.IsExact ? Strings.ResultExactShort : Hit.Percent.ToString("F0");

		private static string FormatItem(InterferItem? item)
		{
			if (item is null) return string.Empty;
			// Linked items get a prefix before their id.
			return (item.IsLinked ? Strings.NA_Prefix_Linked : string.Empty) + item.Id;
		}
	}
}

using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Utils;
using Resources;
using System.Collections.Generic;
using System.Linq;

namespace RevitBridge
{
	internal sealed class WarningElement
	{
		public long ElementId;
		public string CategoryName;
		public string ElementName;

		public string Label
		{
			get
			{
				return $"{CategoryName}{Strings.om()}{ElementName}{Strings.dw()}{ElementId}{Strings.S()}";
			}
		}
	}

	internal sealed class WarningOccurrence
	{
		public int Occurrence;
		public List<WarningElement> Elements = new List<WarningElement>();
	}

	internal sealed class WarningGroup
	{
		public string Description;
		public List<WarningOccurrence> Occurrences = new List<WarningOccurrence>();
	}

	internal static class WarningCollector
	{
		public static List<WarningGroup> Collect(Document document)
		{
			Dictionary<string, WarningGroup> dictionary = new Dictionary<string, WarningGroup>();
			// Shared across all warnings, so each element is looked up and named once.
			Dictionary<long, WarningElement> dictionary2 = new Dictionary<long, WarningElement>();
			IList<FailureMessage> warnings = document.GetWarnings();
			foreach (FailureMessage warning in warnings)
			{
				// A null description becomes empty, and trimming puts texts that differ only in
				// outer whitespace in the same group.
				string text = (warning.GetDescriptionText() ?? Strings.p()).Trim();
				if (!dictionary.TryGetValue(text, out WarningGroup value))
				{
					value = (dictionary[text] = new WarningGroup
					{
						Description = text
					});
				}
				// Numbered from 1 within its group, so the third warning with a given text gets 3.
				WarningOccurrence occurrence = new WarningOccurrence
				{
					Occurrence = value.Occurrences.Count + 1
				};
				List<ElementId> list = new List<ElementId>();
				list.AddRange(warning.GetFailingElements());
				list.AddRange(warning.GetAdditionalElements());
				foreach (ElementId item in list)
				{
					long id = ElementIdHelper.GetValue(item);
					// An element named in both the failing and additional lists appears once per
					// occurrence.
					if (!occurrence.Elements.Any((WarningElement x) => x.ElementId == id))
					{
						if (!dictionary2.TryGetValue(id, out var value2))
						{
							Element element = document.GetElement(item);
							string name = Strings.p();
							try
							{
								// Reading Name can throw for some elements; the empty fallback
								// stays then.
								name = element?.Name ?? Strings.p();
							}
							catch
							{
							}
							value2 = (dictionary2[id] = new WarningElement
							{
								ElementId = id,
								CategoryName = (element?.Category?.Name ?? Strings.gs()),
								ElementName = name
							});
						}
						occurrence.Elements.Add(value2);
					}
				}
				value.Occurrences.Add(occurrence);
			}
			// Most frequent first, ties by description. A group with 5 occurrences comes before
			// one with 2.
			return dictionary.Values.OrderByDescending((WarningGroup x) => x.Occurrences.Count).ThenBy((WarningGroup x) => x.Description).ToList();
		}
	}
}

/*
 * Turns a document's warnings into groups keyed by trimmed description text. Each group holds
 * numbered occurrences and the elements each occurrence involves. Groups are sorted so the most
 * frequent warnings come first.
 */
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
				// Joins category, name and id with separators from the resource strings, for
				// display.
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
			Dictionary<string, WarningGroup> groups = new Dictionary<string, WarningGroup>();
			Dictionary<long, WarningElement> elementsById = new Dictionary<long, WarningElement>();
			IList<FailureMessage> warnings = document.GetWarnings();
			foreach (FailureMessage warning in warnings)
			{
				// Trimming puts descriptions that differ only in surrounding whitespace into one
				// group.
				string description = (warning.GetDescriptionText() ?? Strings.p()).Trim();
				if (!groups.TryGetValue(description, out WarningGroup group))
				{
					group = (groups[description] = new WarningGroup
					{
						Description = description
					});
				}
				WarningOccurrence occurrence = new WarningOccurrence
				{
					Occurrence = group.Occurrences.Count + 1
				};
				List<ElementId> elementIds = new List<ElementId>();
				elementIds.AddRange(warning.GetFailingElements());
				elementIds.AddRange(warning.GetAdditionalElements());
				foreach (ElementId elementId in elementIds)
				{
					long id = ElementIdHelper.GetValue(elementId);
					// An element listed as both failing and additional, or listed twice, appears
					// only once per occurrence.
					if (!occurrence.Elements.Any((WarningElement x) => x.ElementId == id))
					{
						// With the elementsById cache, each element is looked up only once, and
						// the same WarningElement is shared by every occurrence that names it.
						if (!elementsById.TryGetValue(id, out var warningElement))
						{
							Element element = document.GetElement(elementId);
							string name = Strings.p();
							try
							{
								// A missing element or a throwing Name getter leaves the fallback
								// name in place.
								name = element?.Name ?? Strings.p();
							}
							catch
							{
							}
							warningElement = (elementsById[id] = new WarningElement
							{
								ElementId = id,
								CategoryName = (element?.Category?.Name ?? Strings.gs()),
								ElementName = name
							});
						}
						occurrence.Elements.Add(warningElement);
					}
				}
				group.Occurrences.Add(occurrence);
			}
			// Example: warnings A, B, A give group A with occurrences 1 and 2, then group B;
			// groups with equal counts are ordered by description.
			return groups.Values.OrderByDescending((WarningGroup x) => x.Occurrences.Count).ThenBy((WarningGroup x) => x.Description).ToList();
		}
	}
}

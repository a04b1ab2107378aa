/*
 * Holds one parameter's metadata together with the current-document and linked elements that carry
 * it. From these it derives the text shown for it: a storage-type label, kind tags read from bit
 * flags, a sub-line, and a full display string that ToString returns. Every label passes through
 * Lang.T with a Vietnamese and an English variant.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.ParameterFill.Models;

/// <summary>Metadata của 1 parameter (instance hoặc type)</summary>
public class ParameterInfo
{
    public string Name { get; set; }
    public StorageType StorageType { get; set; }
    public bool IsShared { get; set; }
    public Guid? SharedParamGuid { get; set; }
    public BuiltInParameter BuiltInParam { get; set; }
    public bool IsReadOnly { get; set; }
    public bool MatchByName { get; set; }

    /// <summary>ElementIds có param này (current document)</summary>
    public List<ElementId> ElementsWithParam { get; set; } = new();

    /// <summary>Linked elements có param này</summary>
    public List<LinkedElemRef> LinkedElements { get; set; } = new();

    /// <summary>
    /// Adds local and linked elements together. For example, 3 local plus 2 linked gives 5.
    /// </summary>
    public int TotalCount => ElementsWithParam.Count + LinkedElements.Count;

    public string StorageTypeDisplay => StorageType switch
    {
        StorageType.String => Lang.T("Chữ", "Text"),
        StorageType.Integer => Lang.T("Số nguyên", "Integer"),
        StorageType.Double => Lang.T("Số thực", "Number"),
        StorageType.ElementId => Lang.T("ElementId", "ElementId"),
        _ => Lang.T("Không được hỗ trợ", "Unsupported"),
    };

    /// <summary>Bit flags: Instance=1, Type=2, IfcData=4</summary>
    public int KindFlags { get; set; }

    public string KindDisplay
    {
        get
        {
            // Tags keep a fixed order: Instance, Type, then IFC data. KindFlags 3 yields "Instance
            // + Type", and 0 yields an empty string.
            var tags = new List<string>();
            if ((KindFlags & 1) != 0) tags.Add(Lang.T("Instance", "Instance"));
            if ((KindFlags & 2) != 0) tags.Add(Lang.T("Loại", "Type"));
            if ((KindFlags & 4) != 0) tags.Add(Lang.T("IFC dữ liệu", "IFC data"));
            return string.Join(" + ", tags);
        }
    }

    /// <summary>Sub-text dưới Name trên row: kiểu + loại param</summary>
    public string SubText
    {
        get
        {
            var kind = KindDisplay;
            // When the kind string is empty, the separator is dropped and only the storage label
            // shows.
            return string.IsNullOrEmpty(kind) ? StorageTypeDisplay : $"{StorageTypeDisplay}  •  {kind}";
        }
    }

    public string DisplayName
    {
        get
        {
            // The hint is added only when linked elements exist, placing their count after the
            // total.
            var linkedHint = LinkedElements.Count > 0 ? Lang.T($" (+{LinkedElements.Count}", $" (+{LinkedElements.Count}") : "";
            var tooltip = $"{Name}  —  {StorageTypeDisplay}  •  {TotalCount} phần tử{linkedHint}";
            return Lang.T(tooltip, $"{Name}  —  {StorageTypeDisplay}  •  {TotalCount} elements{linkedHint}");
        }
    }

    /// <summary>
    /// Delegates to DisplayName, so any text rendering of the object shows the same line.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>Tham chiếu element trong linked document</summary>
public class LinkedElemRef
{
    public ElementId LinkInstanceId { get; set; }
    public ElementId ElementId { get; set; }
    /// <summary>DocumentPath của linked doc</summary>
    public string? DocPath { get; set; }

    public LinkedElemRef() { }
    /// <summary>
    /// docPath is optional and stays null when omitted.
    /// </summary>
    public LinkedElemRef(ElementId linkInstanceId, ElementId elementId, string? docPath = null)
    {
        LinkInstanceId = linkInstanceId;
        ElementId = elementId;
        DocPath = docPath;
    }
}

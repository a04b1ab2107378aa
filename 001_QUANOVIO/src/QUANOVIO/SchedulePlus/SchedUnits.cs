using Autodesk.Revit.DB;

namespace QUANOVIO.SchedulePlus;

// Unit math for the Schedule+ reader.
//
// Revit internal numbers are feet (length), square feet (area), cubic feet (volume).
// Conversion to display units goes through the document's format for the parameter's spec.
// FormatOptions.UseDefault == true means the project format applies, so readers resolve it
// through the spec-keyed overload.
public static class SchedUnits
{
    // ---------- accuracy <-> decimals ----------

    // decimals 0..9 -> 1e-decimals (0 -> 1, 1 -> 0.1, 2 -> 0.01 ...). Decimals are what the
    // user actually picks; Accuracy is what Revit stores.
    public static double AccuracyFromDecimals(int decimals)
    {
        // Zero or negative gives 1. For example, 3 gives 0.001. There is no upper clamp, so 12
        // gives 1e-12, which DecimalsFromAccuracy reads back as -1.
        if (decimals <= 0) return 1;
        return System.Math.Pow(10, -decimals);
    }

    // Inverse for display/readback. Returns -1 when the accuracy is not a clean power of ten in
    // 0..9.
    public static int DecimalsFromAccuracy(double accuracy)
    {
        if (accuracy <= 0) return -1;
        // For example, 0.01 gives d = 2 and returns 2. 0.025 gives d ≈ 1.602, which rounds to 2
        // but is 0.398 away, so it returns -1. 10 gives d = -1 and returns -1.
        var d = -System.Math.Log10(accuracy);
        var r = (int)System.Math.Round(d);
        if (r < 0 || r > 9) return -1;
        if (!(System.Math.Abs(d - r) < 1e-6)) return -1;
        return r;
    }

    // Keep the base format but pin the decimals, via a COPY; without a base the project
    // format for the parameter's spec is used.
    public static FormatOptions WithAccuracy(FormatOptions baseFo, Parameter p, int decimals)
    {
        // A negative value means leave the format alone, and the same baseFo instance comes back.
        if (decimals < 0) return baseFo;
        try
        {
            FormatOptions fo = null;
            // The base is copied so the caller's FormatOptions is not modified.
            if (baseFo != null) fo = new FormatOptions(baseFo);
            else fo = GetProjectFormat(p);
            if (fo == null) return baseFo;
            // Accuracy only takes effect once UseDefault is false. Otherwise the project format
            // still applies.
            fo.UseDefault = false;
            fo.Accuracy   = AccuracyFromDecimals(decimals);
            return fo;
        }
        catch { return baseFo; }
    }

    // ---------- reading ----------

    // The document's FormatOptions for this parameter's spec, or null.
    public static FormatOptions GetProjectFormat(Parameter p, Document unitsDoc = null)
    {
        try
        {
            if (p == null) return null;
            var def = p.Definition;
            // unitsDoc, when given, supplies the units instead of the element's own document.
            var doc = unitsDoc ?? (p.Element != null ? p.Element.Document : null);
            if (def == null || doc == null) return null;

            var units  = doc.GetUnits();
            var specId = def.GetDataType();
            if (specId == null || specId.Empty()) return null;
            // Only measurable specs have a format in the document units.
            if (!UnitUtils.IsMeasurableSpec(specId)) return null;
            return units.GetFormatOptions(specId);
        }
        catch { return null; }
    }

    // Returns false when no display unit could be resolved; display then holds the internal value.
    public static bool TryToDisplayUnits(Parameter p, FormatOptions fo, double internalValue,
        out double display, Document unitsDoc = null)
    {
        display = internalValue;
        try
        {
            FormatOptions use = null;
            // A format with UseDefault set is skipped here in favour of the project format.
            try { if (fo != null && !fo.UseDefault) use = fo; } catch { }   // explicit per-field override
            if (use == null) use = GetProjectFormat(p, unitsDoc);             // else the doc's project format
            if (use == null) return false;
            var dest = use.GetUnitTypeId();
            if (dest == null || dest.Empty()) return false;
            // For example, 10 internal feet with a millimetre destination gives 3048.
            display = UnitUtils.ConvertFromInternalUnits(internalValue, dest);
            return true;
        }
        catch { display = internalValue; return false; }
    }

    // Numeric when the field's spec is measurable.
    public static bool IsNumericField(ScheduleField field)
    {
        try
        {
            if (field == null) return false;
            var spec = field.GetSpecTypeId();
            return spec != null && !spec.Empty() && UnitUtils.IsMeasurableSpec(spec);
        }
        catch { return false; }
    }

    public static string FormatInternal(Document doc, ScheduleField field, double internalValue)
    {
        if (doc == null || !IsNumericField(field)) return null;
        // The false argument asks for display text, not editing text.
        try { return UnitFormatUtils.Format(doc.GetUnits(), field.GetSpecTypeId(), internalValue, false); }
        catch { return null; }
    }

    public static bool TryParseToInternal(Document doc, ScheduleField field, string text, out double internalValue)
    {
        internalValue = 0;
        // internalValue stays 0 whenever this returns false early.
        if (doc == null || string.IsNullOrWhiteSpace(text) || !IsNumericField(field)) return false;
        try { return UnitFormatUtils.TryParse(doc.GetUnits(), field.GetSpecTypeId(), text, out internalValue); }
        catch { return false; }
    }

    // ---------- writing the displayed format onto a schedule field ----------

    // Set a numeric field's displayed decimals. Returns false if the field has no format
    // options or they cannot be written.
    public static bool ApplyAccuracy(ScheduleField field, int decimals)
    {
        if (field == null || decimals < 0) return false;
        try
        {
            var fo = field.GetFormatOptions();   // can have UseDefault == true -> caller must flip
            if (fo == null) return false;
            fo.UseDefault = false;
            fo.Accuracy   = AccuracyFromDecimals(decimals);
            field.SetFormatOptions(fo);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// An empty ForgeTypeId selects no unit symbol.
    /// </summary>
    static void SetNoSymbol(FormatOptions fo) { fo.SetSymbolTypeId(new ForgeTypeId()); }   // unit symbol "none"

    // Writes ONLY the axes fmt carries; returns whether any of them applied.
    public static bool ApplyFormatOptions(FormatOptions fo, FieldFormat fmt)
    {
        if (fo == null || fmt == null) return false;
        var any = false;
        // Each axis is tried on its own, so one that throws does not stop the rest. Every applied
        // axis also clears UseDefault.
        if (fmt.Decimals >= 0)
        {
            try { fo.UseDefault = false; fo.Accuracy = AccuracyFromDecimals(fmt.Decimals); any = true; } catch { }
        }
        // Only 0 acts here. Any other UnitSymbol value leaves the symbol unchanged.
        if (fmt.UnitSymbol == 0)
        {
            try { fo.UseDefault = false; SetNoSymbol(fo); any = true; } catch { }
        }
        if (fmt.SuppressTrailingZeros.HasValue)
        {
            try { fo.UseDefault = false; fo.SuppressTrailingZeros = fmt.SuppressTrailingZeros.Value; any = true; } catch { }
        }
        if (fmt.UseDigitGrouping.HasValue)
        {
            try { fo.UseDefault = false; fo.UseDigitGrouping = fmt.UseDigitGrouping.Value; any = true; } catch { }
        }
        return any;
    }

    // Display FormatOptions for READING this field: the spec applied over a copy of the base
    // format, or over the project format when there is no base.
    public static FormatOptions BuildDisplayFormat(FormatOptions baseFo, Parameter p, FieldFormat fmt, Document unitsDoc = null)
    {
        // A spec that does not affect display returns baseFo untouched.
        if (fmt == null || !fmt.AffectsDisplay) return baseFo;
        try
        {
            var fo = baseFo != null ? new FormatOptions(baseFo) : GetProjectFormat(p, unitsDoc);
            if (fo == null) return baseFo;
            // If no axis applied, the copy is dropped and baseFo is returned.
            return ApplyFormatOptions(fo, fmt) ? fo : baseFo;
        }
        catch { return baseFo; }
    }

    static bool IsNoSymbol(FormatOptions fo)
    {
        try { var s = fo.GetSymbolTypeId(); return s == null || s.Empty(); }
        catch { return false; }
    }

    // Observed state of ONE schedule field, in sidecar terms.
    public static FieldFormat ReadFieldFormat(ScheduleField field, string paramName)
    {
        var f = new FieldFormat();
        if (field == null) return f;

        try
        {
            var fo = field.GetFormatOptions();
            // With UseDefault set, the format fields keep the values a new FieldFormat has.
            if (fo != null && !fo.UseDefault)
            {
                // An accuracy that is not a clean power of ten gives -1.
                f.Decimals = DecimalsFromAccuracy(fo.Accuracy);
                if (IsNoSymbol(fo)) f.UnitSymbol = 0;
                // Only true is recorded. False leaves the value as a new FieldFormat has it.
                try { if (fo.SuppressTrailingZeros) f.SuppressTrailingZeros = true; } catch { }
                try { if (fo.UseDigitGrouping) f.UseDigitGrouping = true; } catch { }
            }
        }
        catch { }

        try
        {
            var heading = field.ColumnHeading;
            // A heading equal to the parameter name is not stored.
            if (!string.IsNullOrEmpty(heading) && !string.Equals(heading, paramName, System.StringComparison.Ordinal))
                f.Heading = heading;   // null == default == parameter name
        }
        catch { }

        // 0 is horizontal and 1 is vertical.
        try { f.HeadingOrientation = field.HeadingOrientation == ScheduleHeadingOrientation.Vertical ? 1 : 0; } catch { }

        try
        {
            switch (field.HorizontalAlignment)
            {
                case ScheduleHorizontalAlignment.Center: f.Alignment = 1; break;
                case ScheduleHorizontalAlignment.Right:  f.Alignment = 2; break;
                // Left, and any other alignment, maps to 0.
                default:                                 f.Alignment = 0; break;
            }
        }
        catch { }

        // Only Totals is recorded. Other display types leave CalculateTotals unset.
        try { if (field.DisplayType == ScheduleFieldDisplayType.Totals) f.CalculateTotals = true; } catch { }

        return f;
    }

    // Get a FormatOptions to write a sidecar spec ONTO: prefer the field's own explicit
    // FormatOptions; fall back to the document's FormatOptions for the field's spec.
    static FormatOptions GetWritableFormat(ScheduleField d)
    {
        FormatOptions fo = null;
        try { fo = d.GetFormatOptions(); } catch { }
        // For a non-measurable spec, or a schedule with no document, the field's own UseDefault
        // format is returned. ApplyFormatOptions then clears UseDefault on it.
        if (fo != null && !fo.UseDefault) return fo;
        try
        {
            var sched = d.Schedule;
            var doc = sched != null ? sched.Document : null;
            if (doc == null) return fo;
            var units = doc.GetUnits();
            var specId = d.GetSpecTypeId();
            if (specId == null || specId.Empty()) return fo;
            if (!UnitUtils.IsMeasurableSpec(specId)) return fo;
            return units.GetFormatOptions(specId);
        }
        catch { return fo; }
    }

    // Write the sidecar formatting onto a ScheduleField. Returns false when the requested
    // format options could not be written.
    public static bool ApplyToField(ScheduleField field, FieldFormat fmt)
    {
        // A null field or spec means there is nothing to write, which counts as success.
        if (field == null || fmt == null) return true;
        var formatOk = true;

        // A UnitSymbol other than 0 enters this branch but applies nothing. On its own it
        // therefore makes the result false.
        if (fmt.Decimals >= 0 || fmt.UnitSymbol >= 0 || fmt.SuppressTrailingZeros.HasValue || fmt.UseDigitGrouping.HasValue)
        {
            formatOk = false;
            try
            {
                var fo = GetWritableFormat(field);   // field's explicit FormatOptions, else the document's format
                if (fo != null && ApplyFormatOptions(fo, fmt))
                {
                    // Writing with UseDefault cleared turns the field's format into an explicit
                    // per-field override.
                    field.SetFormatOptions(fo);
                    formatOk = true;
                }
            }
            catch { formatOk = false; }
        }

        // The remaining properties are best-effort, and their failures do not change the return
        // value.
        if (!string.IsNullOrEmpty(fmt.Heading))
        {
            try { field.ColumnHeading = fmt.Heading; } catch { }
        }
        if (fmt.HeadingOrientation >= 0)
        {
            try { field.HeadingOrientation = fmt.HeadingOrientation == 1 ? ScheduleHeadingOrientation.Vertical : ScheduleHeadingOrientation.Horizontal; } catch { }
        }
        if (fmt.Alignment >= 0)
        {
            try
            {
                // 2 means Right, 1 means Center, and any other non-negative value means Left.
                field.HorizontalAlignment = fmt.Alignment == 2 ? ScheduleHorizontalAlignment.Right
                                          : fmt.Alignment == 1 ? ScheduleHorizontalAlignment.Center
                                                               : ScheduleHorizontalAlignment.Left;
            }
            catch { }
        }
        if (fmt.Hidden.HasValue)
        {
            try { field.IsHidden = fmt.Hidden.Value; } catch { }
        }
        if (fmt.CalculateTotals.HasValue)
        {
            try { field.DisplayType = fmt.CalculateTotals.Value ? ScheduleFieldDisplayType.Totals : ScheduleFieldDisplayType.Standard; } catch { }
        }

        return formatOk;
    }
}

/*
 * Turns authored strings into Revit parameter values and writes them, keeping success and failure
 * counts on the instance. TrySetValue first applies its guards, then SetConvertedValue branches on
 * the parameter's storage type: integers come from a numeric parse or a yes/no word, doubles try
 * unit-aware parsing, then SetValueString, then an invariant number, and element ids are found by
 * level name, then valid type name, then a numeric id. Any conversion that fails throws, and
 * TrySetValue catches it and counts it as a failure. Level lookups are cached per document for the
 * writer's lifetime, and TargetDocument or TargetUnits must be set before writes if doubles on
 * elements from another document should use those units.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QUANOVIO.SchedulePlus;
using DB = Autodesk.Revit.DB;

namespace App.Failures
{
    /// <summary>
    /// Parameter lookup + string-value coercion for the write-path.
    /// </summary>
    internal class ParameterWriter
    {
        /// <summary>
        /// Incremented only by TrySetValue, once per call whose conversion returns without
        /// throwing.
        /// </summary>
        public int SuccessCount;
        /// <summary>
        /// Incremented only by TrySetValue, when the conversion or the Set throws.
        /// </summary>
        public int FailureCount;
        public int PendingCount;
        public int SkippedCount;
        /// <summary>
        /// Read only by TrySetMeasurable; with TargetUnits it decides whether a double value is
        /// parsed in foreign units.
        /// </summary>
        public DB.Document TargetDocument;
        /// <summary>
        /// When set, these units take precedence over TargetDocument's units in TrySetMeasurable.
        /// </summary>
        public DB.Units TargetUnits;

        /// <summary>
        /// Find the element's parameter for the schedule key via the shared `ParamKey` resolver.
        /// </summary>
        public DB.Parameter FindParameter(DB.Element element, string key)
        {
            return ParamKey.Find(element, key);
        }
        /// <summary>
        /// Coerce the authored string into the parameter's storage type and Set it. Returns false when the
        /// value is skipped or the Set fails; successes and failures are tallied.
        /// </summary>
        public bool TrySetValue(DB.Parameter parameter, string value)
        {
            // Null or read-only parameters return false without touching either counter.
            if (parameter == null || parameter.IsReadOnly)
                return false;
            // A value equal to this resource string is skipped uncounted.
            if (value == Resources.Strings.SH())
                return false;
            // When the exclusion tracker's TryTrackElement returns true for the owning element,
            // the write is skipped and not counted.
            if (Exclusions.TryTrackElement(parameter.Element))
                return false;
            try
            {
                this.SetConvertedValue(parameter, value);
                // Counted whenever SetConvertedValue returns without throwing. Cases where no Set
                // happens throw and are counted as failures.
                SuccessCount++;
                return true;
            }
            catch
            {
                FailureCount++;
                return false;
            }
        }

        /// <summary>
        /// Set the converted value by storage type.
        /// </summary>
        private void SetConvertedValue(DB.Parameter parameter, string value)
        {
            switch (parameter.StorageType)
            {
                case DB.StorageType.String:
                    // String parameters take the value unchanged, including an empty string.
                    parameter.Set(value);
                    return;
                case DB.StorageType.Integer:
                    // For example, "1" gives 1, and on a Yes/No parameter a word from trueWords
                    // gives 1.
                    if (TryParseInteger(parameter, value, out var integer))
                    {
                        parameter.Set(integer);
                        return;
                    }
                    // Throwing here makes TrySetValue count a failure.
                    throw new System.FormatException();
                case DB.StorageType.Double:
                    // Tried first so values from another document are read in the target units
                    // before Revit parses them in the element document's own units.
                    if (!this.TrySetMeasurable(parameter, value))
                    {
                        try
                        {
                            parameter.SetValueString(value);
                        }
                        catch
                        {
                            // Last resort: for example, "3.5" is stored as 3.5 directly as the
                            // internal value, with no unit conversion.
                            if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var number))
                            {
                                parameter.Set(number);
                            }
                            else
                            {
                                throw new System.FormatException();
                            }
                        }
                    }
                    break;
                case DB.StorageType.ElementId:
                    {
                        DB.ElementId elementId = this.ResolveElementId(parameter, value);
                        if (elementId == null)
                        {
                            throw new System.FormatException();
                        }
                        parameter.Set(elementId);
                        break;
                    }
            }
        }
        /// <summary>
        /// Parses a measurable Double value through the target units (the given units, or else the target
        /// document's) when the parameter's element lives in a document other than the target document,
        /// and sets the internal value directly. Non-measurable parameters and failed parses return false
        /// so the caller keeps the SetValueString path. Returns true only for a successful Set.
        /// </summary>
        private bool TrySetMeasurable(DB.Parameter parameter, string value)
        {
            try
            {
                DB.Document targetDocument = this.TargetDocument;
                // With neither a document nor units to parse against, the caller falls back to
                // SetValueString.
                if ((targetDocument == null && this.TargetUnits == null) || string.IsNullOrWhiteSpace(value))
                {
                    return false;
                }
                DB.Document elementDocument = parameter.Element?.Document;
                // Elements in the target document itself already format in the right units, so
                // SetValueString handles them.
                if (elementDocument == null || (targetDocument != null && elementDocument == targetDocument))
                {
                    return false;
                }
                // TargetUnits wins. If it is null, targetDocument is non-null because of the first
                // check.
                DB.Units units = this.TargetUnits ?? targetDocument.GetUnits();
                DB.Definition definition = parameter.Definition;
                if (definition == null)
                {
                    return false;
                }
                DB.ForgeTypeId dataType = definition.GetDataType();
                // Only measurable specs have units to parse; a null, empty or non-measurable data
                // type goes back to the caller's path.
                if (dataType == null || dataType.Empty() || !DB.UnitUtils.IsMeasurableSpec(dataType))
                {
                    return false;
                }
                // TryParse yields the value in Revit internal units, so it can be passed straight
                // to Set.
                if (!DB.UnitFormatUtils.TryParse(units, dataType, value, out var internalValue))
                {
                    return false;
                }
                parameter.Set(internalValue);
                return true;
            }
            catch
            {
                // Any exception, including from Set, returns false so the caller still tries
                // SetValueString.
                return false;
            }
        }
        /// <summary>
        /// Tries level names first, then valid types if the parameter picks a type, then a numeric
        /// id; a null result makes SetConvertedValue throw.
        /// </summary>
        private DB.ElementId ResolveElementId(DB.Parameter parameter, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            DB.ElementId elementId = this.FindLevel(parameter, value);
            if (elementId != null)
            {
                return elementId;
            }
            if (IsTypeSelector(parameter))
            {
                // For type selector parameters a failed name match returns null, so a numeric id
                // is never tried.
                return FindValidType(parameter, value);
            }
            if (long.TryParse(value, out var idValue))
            {
                // For example, "42" with no level named "42" on a non-type parameter gives
                // ElementId 42.
                return new DB.ElementId(idValue);
            }
            return null;
        }

        /// <summary>
        /// True only for the built-in symbol id and family-and-type parameters; definitions that
        /// are not internal count as INVALID and give false.
        /// </summary>
        private static bool IsTypeSelector(DB.Parameter parameter)
        {
            try
            {
                DB.BuiltInParameter builtInParameter = (parameter.Definition as DB.InternalDefinition)?.BuiltInParameter ?? DB.BuiltInParameter.INVALID;
                if (builtInParameter != DB.BuiltInParameter.SYMBOL_ID_PARAM)
                {
                    return builtInParameter == DB.BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Matches the trimmed value without regard to case, either against the type name alone or
        /// against family name, separator string and type name joined; the first match in
        /// GetValidTypes order wins.
        /// </summary>
        private static DB.ElementId FindValidType(DB.Parameter parameter, string value)
        {
            try
            {
                DB.Element element = parameter.Element;
                if (element == null)
                {
                    return null;
                }
                DB.Document document = element.Document;
                string wanted = value.Trim();
                foreach (DB.ElementId validType in element.GetValidTypes())
                {
                    DB.Element typeElement = document.GetElement(validType);
                    if (typeElement != null)
                    {
                        string typeName = null;
                        try
                        {
                            typeName = typeElement.Name;
                        }
                        catch { }
                        if (!string.IsNullOrEmpty(typeName) && string.Equals(typeName, wanted, System.StringComparison.OrdinalIgnoreCase))
                        {
                            return validType;
                        }
                        // Only family symbols have a family name to join, so other type elements
                        // can match by their bare name alone.
                        if (typeElement is DB.FamilySymbol familySymbol && familySymbol.Family != null
                            && string.Equals(familySymbol.Family.Name + Resources.Strings.cM() + typeName, wanted, System.StringComparison.OrdinalIgnoreCase))
                        {
                            return validType;
                        }
                    }
                }
            }
            catch { }
            // No match, no owning element or any exception gives null.
            return null;
        }
        private DB.ElementId FindLevel(DB.Parameter parameter, string value)
        {
            DB.Document document = null;
            try
            {
                // Reading Element or Document may throw, and that is treated as no document.
                document = parameter.Element?.Document;
            }
            catch { }
            if (document == null)
            {
                return null;
            }

            // Levels are collected once per document and reused for every later call on this
            // writer.
            if (!levelsByDocument.TryGetValue(document, out var levels))
            {
                levels = new System.Collections.Generic.Dictionary<string, DB.ElementId>(System.StringComparer.Ordinal);
                foreach (DB.Level level in new DB.FilteredElementCollector(document).OfClass(typeof(DB.Level)).Cast<DB.Level>())
                {
                    try
                    {
                        // When two levels share a name, the first one collected keeps the entry.
                        if (!levels.ContainsKey(level.Name))
                        {
                            levels[level.Name] = level.Id;
                        }
                    }
                    catch { }
                }

                levelsByDocument[document] = levels;
            }

            // Level names are matched ordinally with case and without trimming, unlike type names.
            if (!levels.TryGetValue(value, out var levelId))
            {
                return null;
            }

            return levelId;
        }

        private static bool TryParseInteger(DB.Parameter parameter, string value, out int result)
        {
            // Numeric text is accepted for any integer parameter before yes/no words are checked.
            if (int.TryParse(value, out result))
            {
                return true;
            }
            // Words are only accepted on Yes/No parameters; elsewhere a non-numeric value fails.
            if (IsYesNo(parameter))
            {
                // Trimmed, and the sets compare without regard to case, so padded or differently
                // cased words still match.
                string word = (value ?? string.Empty).Trim();
                if (trueWords.Contains(word))
                {
                    result = 1;
                    return true;
                }
                if (falseWords.Contains(word))
                {
                    result = 0;
                    return true;
                }
            }
            result = 0;
            return false;
        }

        private static bool IsYesNo(DB.Parameter parameter)
        {
            try
            {
                // A missing definition or data type throws and is treated as not Yes/No.
                return parameter.Definition.GetDataType() == DB.SpecTypeId.Boolean.YesNo;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Public so callers can use the same tracker that TrySetValue consults before each write.
        /// </summary>
        public readonly WorksharingInfo.BusyTracker Exclusions = new WorksharingInfo.BusyTracker();
        /// <summary>
        /// Keyed by Document; each inner map goes from level name to id and is filled by FindLevel.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<DB.Document, System.Collections.Generic.Dictionary<string, DB.ElementId>> levelsByDocument = new System.Collections.Generic.Dictionary<DB.Document, System.Collections.Generic.Dictionary<string, DB.ElementId>>();

        /// <summary>
        /// Words that set a Yes/No parameter to 1; compared without regard to case.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> trueWords = new System.Collections.Generic.HashSet<string>(
            new[]
            {
                Resources.Strings.oS(),
                Resources.Strings.or(),
                Resources.Strings.Pu(),
                Resources.Strings.af(),
                Resources.Strings.BaS(),
                Resources.Strings.Bas()
            },
            System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Words that set a Yes/No parameter to 0; compared without regard to case.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> falseWords = new System.Collections.Generic.HashSet<string>(
            new[]
            {
                Resources.Strings.ot(),
                Resources.Strings.BaT(),
                Resources.Strings.oT(),
                Resources.Strings.Bat(),
                Resources.Strings.os(),
                Resources.Strings.BaU(),
                Resources.Strings.PU()
            },
            System.StringComparer.OrdinalIgnoreCase);
    }

}

/*
 * Represents one CSV row, either a layer of a compound wall type or a marker row that records
 * where the core region starts or ends, and converts rows to and from text. Marker rows reuse two
 * fields: Function holds a fixed marker resource and Material holds the boundary type.
 * IsCoreBoundary and CoreBoundaryType read those fields back. ToCsvLine quotes text fields through
 * Esc. FromCsvLine accepts tab-separated lines or comma lines parsed by Unesc, and checks for the
 * marker before parsing any numeric column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QUANOVIO.CsvPlus.Models
{
    public class LayerTypeRow
    {
        public string TypeName { get; set; }
        public int LayerIndex { get; set; }
        public string Function { get; set; }
        public string Material { get; set; }
        public double Thickness { get; set; }
        public bool IsWrapping { get; set; }
        public string ElementCategory { get; set; }
        public string FamilyName { get; set; }

        /// <summary>
        /// Header text that WriteToCsv writes once as the first line of every exported file.
        /// </summary>
        public static readonly string Header =
            Resources.Strings.aef();
                
                
        /// <summary>
        /// Marker rows are recognised only by an exact, case-sensitive match of Function against
        /// the marker resource; FromCsvLine writes that same resource into Function for every
        /// marker it parses, so parsed markers always match.
        /// </summary>
        public bool IsCoreBoundary => Function == Resources.Strings.aeE();

        /// <summary>
        /// Marker rows keep their start or end type in Material, as both CoreBoundaryRow and
        /// FromCsvLine store it.
        /// </summary>
        public string CoreBoundaryType => Material;

        /// <summary>The boundary types a marker row holds: where the core starts and where it ends.</summary>
        public static string CoreBoundary_FirstLayer => Resources.Strings.aEC();
        public static string CoreBoundary_SecondLayer => Resources.Strings.aED();

        /// <summary>
        /// Builds a marker row with zero thickness and wrapping off; the service passes the start
        /// or end resource as aboveOrBelow and the index of the core layer the marker sits beside.
        /// </summary>
        public static LayerTypeRow CoreBoundaryRow(string typeName, int layerIndex,
            string aboveOrBelow, string category, string familyName = "")
            => new LayerTypeRow
            {
                TypeName = typeName,
                LayerIndex = layerIndex,
                Function = Resources.Strings.aeE(),
                Material = aboveOrBelow,   
                Thickness = 0,
                IsWrapping = false,
                ElementCategory = category,
                FamilyName = familyName,
            };
        public string ToCsvLine()
        {
            // Marker rows put the boundary type in the second column, where layer rows hold the
            // index; FromCsvLine looks there first.
            if (IsCoreBoundary)
            {
                return
                    $"{Esc(TypeName)}{Resources.Strings.T()}{Esc(CoreBoundaryType)}{Resources.Strings.T()}{Esc(Function)}{Resources.Strings.aeF()}{Thickness.ToString(Resources.Strings.aee(), CultureInfo.InvariantCulture)}{Resources.Strings.T()}{IsWrapping}{Resources.Strings.T()}{Esc(FamilyName)}";
            }

            // Layer rows write seven fields in this order: type name, index, function, material,
            // thickness, wrapping flag, family name. Thickness uses the resource format under the
            // invariant culture, so the decimal separator never follows the user's locale.
            return
                $"{Esc(TypeName)}{Resources.Strings.T()}{LayerIndex}{Resources.Strings.T()}{Esc(Function)}{Resources.Strings.T()}{Esc(Material)}{Resources.Strings.T()}{Thickness.ToString(Resources.Strings.aee(), CultureInfo.InvariantCulture)}{Resources.Strings.T()}{IsWrapping}{Resources.Strings.T()}{Esc(FamilyName)}";
        }

        /// <summary>
        /// Null becomes a resource default string. A value containing a comma, double quote, CR or
        /// LF is wrapped in the resource delimiter, with occurrences inside replaced, so Unesc
        /// reads it back as a single field.
        /// </summary>
        private static string Esc(string s)
        {
            s = s ?? Resources.Strings.p();
            if (s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0 ||
                s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0)
                return Resources.Strings.aF()+ s.Replace(Resources.Strings.aF(), Resources.Strings.rO()) + Resources.Strings.aF();
            return s;
        }
        /// <summary>
        /// Splits one comma line while honouring quotes: inside quotes a doubled quote yields one
        /// quote and commas are kept, and a lone quote ends quoting. Example: a,"b,c","x""y" gives
        /// a | b,c | x"y. The last field is always added, so an empty line yields one empty field.
        /// </summary>
        private static string[] Unesc(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"'); i++;
                    }
                    else if (c == '"')
                        inQuotes = false;
                    else
                        sb.Append(c);
                }
                else
                {
                    if (c == '"') inQuotes = true;
                    else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
                    else sb.Append(c);
                }
            }
            fields.Add(sb.ToString());
            return fields.ToArray();
        }

        /// <summary>
        /// Returns null for lines with fewer than six fields or an unparsable index or thickness;
        /// no column carries the category, so the caller supplies it.
        /// </summary>
        public static LayerTypeRow FromCsvLine(string line, string category)
        {
            // A tab anywhere in the line selects plain tab splitting with no quote handling;
            // otherwise commas are split by Unesc.
            var parts = line.IndexOf('\t') >= 0 ? line.Split('\t') : Unesc(line);
            if (parts.Length < 6) return null; 

            if (parts[2].Trim() == Resources.Strings.aeE())
            {
                // The boundary type comes from the second column when it names the start or end
                // type (case-insensitively), otherwise from the fourth column, the Material
                // position of layer rows.
                string rawMateria =
                    parts[1].Trim(); 
                string boundaryType =
                    rawMateria.Equals(Resources.Strings.aEC(), StringComparison.OrdinalIgnoreCase) || rawMateria.Equals(Resources.Strings.aED(), StringComparison.OrdinalIgnoreCase) ? rawMateria :
                    parts[3].Trim(); 
                // The index is parsed from that same second column; when it holds a boundary type
                // the parse fails and LayerIndex stays 0.
                int.TryParse(rawMateria, out var idxCore);
                return new LayerTypeRow
                {
                    TypeName = parts[0].Trim(),
                    LayerIndex = idxCore,
                    Function = Resources.Strings.aeE(),
                    Material = boundaryType,
                    Thickness = 0,
                    IsWrapping = false,
                    ElementCategory = category,
                };
            }

            // Index and thickness are required, and thickness accepts any number style, e.g. 12.5
            // or 1.25E1; a missing or invalid wrapping value just becomes false.
            if (!int.TryParse(parts[1].Trim(), out int idx)) return null;
            if (!double.TryParse(parts[4].Trim(), NumberStyles.Any,
                CultureInfo.InvariantCulture, out double thickness)) return null;
            if (!bool.TryParse(parts[5].Trim(), out bool wrapping)) wrapping = false;

            return new LayerTypeRow
            {
                TypeName = parts[0].Trim(),
                LayerIndex = idx,
                Function = parts[2].Trim(),
                Material = parts[3].Trim(),
                Thickness = thickness,
                IsWrapping = wrapping,
                ElementCategory = category,
            };
        }
    }
}

/*
 * Converts Revit's internal lengths (feet) and angles (radians) to and from the units chosen in
 * the open document, and formats or parses them as text for the UI. Capture reads the document's
 * length and angle format options through ReadLength and ReadAngle and stores conversion factors,
 * symbols and decimal counts in static fields shared by every formatter and parser. Bind and Label
 * register text boxes and text blocks through weak references and remember their original text.
 * When Capture detects a unit change, Refresh queues work on each element's dispatcher: values are
 * re-read with the previous factors and rewritten with the new ones, and labels are re-swapped.
 * Subscribers to Changed are then notified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Autodesk.Revit.DB;
using Resources;

namespace QUANOVIO.Shared
{
    /// <summary>Számkimenetek egyetlen helyről, a projektegység-preferenciának megfelelően.</summary>
    public static class ProjUnits
    {
        // Alapból metrikus (mm, fok), amíg a dokumentum egységét be nem olvassuk.
        static double lenFactor = 304.8; // mm / láb
        /// <summary>
        /// Display units per radian; the default gives degrees, and lenFactor's default of 304.8
        /// gives millimetres until Capture runs.
        /// </summary>
        static double angFactor = 180 / Math.PI; // fok / rad
        /// <summary>
        /// When true, lengths are shown as feet, inches and a 1/64-inch fraction, and plain numbers
        /// are read as decimal feet.
        /// </summary>
        static bool useFractionalInches;        // láb-hüvelyk-tört
        public static string LenSymbol { get; private set; } = Strings.acF();
        public static string AngSymbol { get; private set; } = Strings.mX();
        /// <summary>
        /// These defaults match the millimetre and degree branches of ReadLength and ReadAngle.
        /// </summary>
        static int decLen = 1;
        static int decAng = 2;
        /// <summary>
        /// Backing delegate for Changed, swapped atomically by the event accessors.
        /// </summary>
        static System.Action changed;

        /// <summary>
        /// TryParseFeetInches reads group 1 as the sign, 2 as feet, 3 as inches, and 4 and 5 as the
        /// fraction's numerator and denominator.
        /// </summary>
        static readonly Regex FeetInchPattern = new Regex(Strings.bPY());

        /// <summary>
        /// Attached property recording whether a text box or label holds a length, an angle or
        /// neither; Refresh and TryRead use it to pick the parser.
        /// </summary>
        public static readonly DependencyProperty KindProperty = DependencyProperty.RegisterAttached(Strings.aCL(), typeof(UnitKind), typeof(ProjUnits), new PropertyMetadata(UnitKind.None));
        /// <summary>
        /// Weak references let registered controls be collected; dead entries are pruned at the
        /// start of Refresh.
        /// </summary>
        static readonly List<WeakReference> boundBoxes = new List<WeakReference>();
        static readonly List<WeakReference> boundLabels = new List<WeakReference>();
        /// <summary>
        /// Stores the text first seen on a run or label, so each Swap starts from the unconverted
        /// text rather than from an earlier result.
        /// </summary>
        static readonly DependencyProperty OriginalTextProperty = DependencyProperty.RegisterAttached(Strings.bPy(), typeof(string), typeof(ProjUnits), new PropertyMetadata((string)null));
        static readonly DependencyProperty OriginalToolTipProperty = DependencyProperty.RegisterAttached(Strings.bPZ(), typeof(string), typeof(ProjUnits), new PropertyMetadata((string)null));

        /// <summary>Az egységbeállítás megváltozott (a dokumentum egységeinek beolvasása után).</summary>
        public static event System.Action Changed
        {
            // Lock-free add: if another thread replaced the delegate between the read and the
            // exchange, the combine is retried against the new value.
            add { System.Action prev, next; do { prev = changed; next = (System.Action)System.Delegate.Combine(prev, value); } while (System.Threading.Interlocked.CompareExchange(ref changed, next, prev) != prev); }
            remove { System.Action prev, next; do { prev = changed; next = (System.Action)System.Delegate.Remove(prev, value); } while (System.Threading.Interlocked.CompareExchange(ref changed, next, prev) != prev); }
        }

        /// <summary>Beolvassa a dokumentum egységeit és rögzíti beléjük az átszámítást.</summary>
        public static void Capture(Document doc)
        {
            // A null document leaves the current units unchanged, and any API failure is
            // swallowed, so the previous settings stay in effect.
            if (doc == null) return;
            try
            {
                var u = doc.GetUnits();
                double kNew, rNew;
                string symTag, angSym;
                bool imNew;
                int decNew;
                ReadLength(u, out kNew, out symTag, out imNew, out decNew); // kNew: 1 láb = ennyi a projekt egységében
                int angDec;
                // Example: Centimeters gives kNew = 30.48 with 2 decimals, and Degrees gives rNew
                // ≈ 57.2958 with 2 decimals.
                ReadAngle(u, out rNew, out angSym, out angDec);            // rNew: 1 rad = ennyi a projekt egységében

                // A szimbólumot is összevetjük: a dokumentum egysége cserélődhet (Mértékegység-párbeszédpanel)
                // úgy is, hogy a hányados nem változik — akkor is újrarajzolunk.
                if (Math.Abs(kNew - lenFactor) <= 1e-12 && symTag == LenSymbol && imNew == useFractionalInches
                    && Math.Abs(rNew - angFactor) <= 1e-12 && angSym == AngSymbol) return;
                // The snapshot must be taken before the fields change, because Refresh needs the
                // old factors to read text that was written under them.
                var before = TakeSnapshot();
                lenFactor = kNew; LenSymbol = symTag; useFractionalInches = imNew; decLen = decNew;
                angFactor = rNew; AngSymbol = angSym; decAng = angDec;
                // Refresh only queues dispatcher work, so the boxes are rewritten after Capture
                // returns.
                Refresh(before);
                // A failing subscriber cannot abort Capture.
                try { changed?.Invoke(); } catch { }
            }
            catch { }
        }

        static void ReadLength(Units u, out double kNew, out string symTag, out bool imNew, out int decNew)
        {
            // The reported unit type is mapped to a basis unit that ConvertFromInternalUnits can
            // handle, plus a symbol and a decimal count.
            ForgeTypeId t = u.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            imNew = t.Equals(UnitTypeId.FeetFractionalInches);
            ForgeTypeId basis = t; // ami a konverzióhoz kell
            if (t.Equals(UnitTypeId.Millimeters)) { symTag = Strings.acF(); decNew = 1; }
            else if (t.Equals(UnitTypeId.Centimeters)) { symTag = Strings.acf(); decNew = 2; }
            else if (t.Equals(UnitTypeId.Decimeters)) { symTag = Strings.bPr(); decNew = 3; }
            else if (t.Equals(UnitTypeId.Meters) || t.Equals(UnitTypeId.MetersCentimeters)) { basis = UnitTypeId.Meters; symTag = Strings.UD(); decNew = 4; }
            else if (t.Equals(UnitTypeId.Inches) || t.Equals(UnitTypeId.FractionalInches)) { basis = UnitTypeId.Inches; symTag = Strings.KO(); decNew = 3; }
            else if (t.Equals(UnitTypeId.Feet) || t.Equals(UnitTypeId.FeetFractionalInches) || t.Equals(UnitTypeId.UsSurveyFeet))
            { basis = UnitTypeId.Feet; symTag = Strings.acG(); decNew = 4; }
            else { symTag = Strings.p(); decNew = 3; }
            // Example: a Meters basis gives 0.3048, so 10 ft displays as 3.048.
            kNew = UnitUtils.ConvertFromInternalUnits(1.0, basis); // 1 láb = ennyi a projekt egységében
        }

        static void ReadAngle(Units u, out double rNew, out string symTag, out int decNew)
        {
            ForgeTypeId t = u.GetFormatOptions(SpecTypeId.Angle).GetUnitTypeId();
            ForgeTypeId basis;
            // Anything other than radians or gradians is treated as degrees; gradians give rNew ≈
            // 63.662.
            if (t.Equals(UnitTypeId.Radians)) { basis = t; symTag = Strings.bPS(); decNew = 4; }
            else if (t.Equals(UnitTypeId.Gradians)) { basis = t; symTag = Strings.bPs(); decNew = 3; }
            else { basis = UnitTypeId.Degrees; symTag = Strings.mX(); decNew = 2; }
            rNew = UnitUtils.ConvertFromInternalUnits(1.0, basis); // 1 rad = ennyi fok (vagy grad)
        }

        /* ---------- számkimenetek ---------- */

        public static double FtToDisplay(double ft) { return ft * lenFactor; }
        public static double DisplayToFt(double v) { return v / lenFactor; }
        public static double RadToDisplay(double rad) { return rad * angFactor; }
        public static double DisplayToRad(double v) { return v / angFactor; }

        /// <summary>Hossz kijelzésre: láb-hüvelyk-tört módban láb-hüvelyk-tört, egyébként dec.szám + szimbólum.</summary>
        public static string Len(double ft, bool sym = true)
        {
            // Feet-inch mode ignores the sym flag and decLen, because FormatFeetInches always
            // emits its own marks.
            if (useFractionalInches) return FormatFeetInches(ft);
            // FormatNumber rounds to dec places and formats with dec '#' placeholders, so trailing
            // zeros are dropped; dec 0 uses a separate format string.
            string s = FormatNumber(ft * lenFactor, decLen);
            return sym && LenSymbol.Length > 0 ? s + Strings.gI() + LenSymbol : s;
        }

        /// <summary>A hossz száma szimbólum nélkül, szerkesztéshez.</summary>
        public static string LenNumber(double ft) { return FormatNumber(useFractionalInches ? ft : ft * lenFactor, useFractionalInches ? 4 : decLen); }

        /// <summary>A szám mellé írandó egységjel: láb-hüvelyk-tört módban a láb jele, egyébként a hosszegység.</summary>
        public static string LenNumberSymbol { get { return useFractionalInches ? Strings.acG() : LenSymbol; } }

        /// <summary>Terület számként: metrikusan m², imperiálisan sq ft.</summary>
        public static string AreaNumber(double ft2)
        {
            // 0.09290304 is square metres per square foot (0.3048²).
            if (!Imperial) return FormatNumber(ft2 * 0.09290304, 3);
            return FormatNumber(ft2, 2);
        }
        /// <summary>
        /// Imperial covers feet-inch mode and the inch and foot symbols set by ReadLength; every
        /// other unit is shown metrically.
        /// </summary>
        public static string AreaSymbol { get { return !Imperial ? Strings.ach() : Strings.acI(); } }

        /// <summary>mm-adatot formáz a projekt hosszegységével.</summary>
        public static string LenMm(double mm, bool sym = true) { return Len(mm / 304.8, sym); }

        /// <summary>Előjeles változat: a + is kiírásra kerül (a – változatlan).</summary>
        public static string LenMmSigned(double mm) { return (mm > 0 ? Strings.ahc() : Strings.p()) + LenMm(mm); }

        /// <summary>Szög kijelzésre: dec.szám + szimbólum, projekt-precizitással (a belső rad csak adat).</summary>
        public static string Ang(double rad, bool sym = true)
        {
            // The default degree symbol is appended with no separator, while other angle symbols
            // follow the Strings.gI() separator.
            string s = FormatNumber(rad * angFactor, decAng);
            if (!sym) return s;
            return AngSymbol != Strings.mX() ? s + Strings.gI() + AngSymbol : s + Strings.mX();
        }
        /// <summary>Szög fokban megadva, a projekt egységében kiírva.</summary>
        public static string AngDeg(double deg, bool sym = true) { return Ang(deg * 3.141592653589793 / 180.0, sym); }

        /// <summary>Terület szimbólummal: metrikusan m², imperiálisan sq ft.</summary>
        public static string Area(double ft2)
        {
            if (!Imperial) return FormatNumber(ft2 * 0.09290304, 3) + Strings.bPT();
            return FormatNumber(ft2, 2) + Strings.bPt();
        }

        /// <summary>Térfogat.</summary>
        public static string Volume(double ft3)
        {
            // 0.0283168466 is cubic metres per cubic foot.
            if (!Imperial) return FormatNumber(ft3 * 0.0283168466, 3) + Strings.bPU();
            return FormatNumber(ft3, 2) + Strings.bPu();
        }
        /// <summary>
        /// Symbols are compared with those assigned in the inch and foot branches of ReadLength.
        /// </summary>
        public static bool Imperial { get { return useFractionalInches || LenSymbol == Strings.KO() || LenSymbol == Strings.acG(); } }

        /// <summary>Decimális formázás a jelenlegi kultúrával.</summary>
        static string FormatNumber(double v, int dec) { return Math.Round(v, dec).ToString(dec > 0 ? Strings.BDE() + new string('#', Math.Max(0, dec)) : Strings.v(), CultureInfo.CurrentCulture); }

        /// <summary>Láb-hüvelyk-tört szöveg, 1/64 hüvelyk pontossággal.</summary>
        static string FormatFeetInches(double ft)
        {
            // The sign is stripped before rounding, so negative values round symmetrically, and it
            // is re-added as a prefix.
            bool neg = ft < 0; ft = Math.Abs(ft);
            // Rounding to the nearest 1/64 inch happens first. Example: 2.5 ft becomes 30 inches,
            // giving f = 2 and rest = 6.
            double inches = Math.Round(ft * 12 * 64) / 64.0;
            // The 1e-9 margin keeps a whole number of feet from flooring one foot too low after
            // floating-point division.
            int f = (int)Math.Floor(inches / 12 + 1e-9);
            double rest = inches - f * 12;
            string restText = rest.ToString(Strings.UJ(), CultureInfo.CurrentCulture);
            return (neg ? Strings.gs() : Strings.p()) + f.ToString() + Strings.bPV() + restText + Strings.aF();
        }

        /* ---------- bevitel ---------- */

        /// <summary>Szövegből (projekt-egységben) visszaolvassa a belső mértéket (láb).</summary>
        public static bool TryParseLen(string text, out double ft)
        {
            ft = 0;
            // Null is treated like empty input and fails.
            string s = (text ?? Strings.p()).Trim();
            if (s.Length == 0) return false;
            double d;
            // Feet or inch marks force the feet-inch parser even in decimal modes; without those
            // marks, only feet-inch mode tries it.
            if (useFractionalInches || s.IndexOf('\'') >= 0 || s.IndexOf('"') >= 0)
            {
                if (TryParseFeetInches(s, out d)) { ft = d; return true; }
                // In decimal modes, text with foot or inch marks that does not match the pattern
                // is rejected rather than read as a plain number.
                if (!useFractionalInches) return false;
            }
            s = StripUnit(s, LenSymbol);
            if (!TryParseNumber(s, out d)) return false;
            // Example: in centimetre mode, "250 cm" is stripped to 250 and divided by 30.48,
            // giving about 8.2021 ft.
            ft = useFractionalInches ? d : d / lenFactor;
            return true;
        }

        /// <summary>Szög: a projekt egységéből (fok, grad vagy rad) belső rad.</summary>
        public static bool TryParseAng(string text, out double rad)
        {
            rad = 0;
            double d;
            // A trailing degree sign is removed before the project symbol, so degree text is
            // accepted even when the project uses another angle unit.
            if (!TryParseNumber(StripUnit((text ?? Strings.p()).Trim().TrimEnd('°'), AngSymbol), out d)) return false;
            rad = d / angFactor;
            return true;
        }

        static string StripUnit(string s, string unit)
        {
            // The symbol is matched case-insensitively and only at the end of the text.
            if (!string.IsNullOrEmpty(unit) && s.EndsWith(unit, StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - unit.Length);
            return s.Trim();
        }

        /// <summary>
        /// The current culture is tried first, then the invariant culture, so a point decimal
        /// separator is still accepted under a comma culture.
        /// </summary>
        static bool TryParseNumber(string s, out double v)
        { return double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v) || double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v); }

        /// <summary>Láb-hüvelyk-tört szöveg → láb.</summary>
        static bool TryParseFeetInches(string s, out double ft)
        {
            ft = 0;
            Match m = FeetInchPattern.Match(s);
            // At least a feet, inch or fraction group must match; a bare sign is rejected.
            if (!m.Success || !m.Groups[2].Success && !m.Groups[3].Success && !m.Groups[4].Success) return false;
            double fi = m.Groups[2].Success ? double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            double inc = m.Groups[3].Success ? double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
            if (m.Groups[4].Success)
            {
                double den = double.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture);
                // A zero denominator fails instead of producing an infinite value.
                if (den == 0) return false;
                inc += double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) / den;
            }
            // Jel és tört nélkül beírt szám lábként értendő.
            if (s.IndexOf('\'') < 0 && s.IndexOf('"') < 0 && !m.Groups[4].Success) { fi = inc; inc = 0; }
            ft = fi + inc / 12.0;
            if (m.Groups[1].Success) ft = -ft;
            return true;
        }

        /* ---------- UI ---------- */

        public static UnitKind GetKind(DependencyObject o) { return (UnitKind)o.GetValue(KindProperty); }
        public static void SetKind(DependencyObject o, UnitKind v) { o.SetValue(KindProperty, v); }

        /// <summary>Beköti a szövegmezőt: kiírja az alapértéket a projekt egységében, és
        /// egységváltáskor a mezőt, a tooltipet és a megadott címkéket újraírja.</summary>
        public static void Bind(TextBox box, UnitKind kind, double defaultInternal,
                                params TextBlock[] labels)
        {
            // A null box is ignored, so no kind is set and nothing is registered.
            if (box == null) return;
            SetKind(box, kind);
            // The default is written without a symbol, as editable text, and Refresh later
            // rewrites it on unit changes.
            box.Text = kind == UnitKind.Angle ? Ang(defaultInternal, false) : Len(defaultInternal, false);
            lock (boundBoxes) boundBoxes.Add(new WeakReference(box));
            // Only string tooltips are converted; other tooltip content is left alone.
            if (box.ToolTip is string t) Bind((FrameworkElement)box, t, kind);
            foreach (TextBlock l in labels) Label(l, kind);
        }

        public static void BindMm(TextBox box, double defaultMm, params TextBlock[] labels)
        { Bind(box, UnitKind.Length, defaultMm / 304.8, labels); }

        public static void BindDeg(TextBox box, double defaultDeg, params TextBlock[] labels)
        { Bind(box, UnitKind.Angle, defaultDeg * Math.PI / 180.0, labels); }

        /// <summary>A címke feliratában és tooltipjében az egységjeleket az aktuális egységre cseréli.</summary>
        public static void Label(TextBlock label, UnitKind kind = UnitKind.None)
        {
            // The first call sets a marker, stores the kind and registers the label, so repeated
            // calls do not add duplicate entries to boundLabels.
            if (label == null) return;
            // Az eredeti szöveget első hívásnál tároljuk — a csere tehát mindig
            // ugyanúgy megy végbe, akárhányszor hívjuk.
            if (label.GetValue(OriginalTextProperty) == null) { label.SetValue(OriginalTextProperty, Strings.p()); label.SetValue(KindProperty, kind); lock (boundLabels) boundLabels.Add(new WeakReference(label)); }
            if (label.ToolTip is string t) Bind((FrameworkElement)label, t, kind);
            // Only Run inlines are converted; each run keeps its own original text.
            foreach (Inline il in label.Inlines)
                if (il is Run run)
                {
                    string o = run.GetValue(OriginalTextProperty) as string;
                    if (o == null) { o = run.Text ?? Strings.p(); run.SetValue(OriginalTextProperty, o); }
                    run.Text = Swap(o, kind);
                }
        }

        /// <summary>
        /// The tooltip is cached on first use, so later swaps start from the text that contains the
        /// original unit marks.
        /// </summary>
        static void Bind(FrameworkElement d, string s, UnitKind k)
        {
            // Az eredeti tooltip-szöveget első alkalommal tároljuk.
            string o = d.GetValue(OriginalToolTipProperty) as string;
            if (o == null) { o = s; d.SetValue(OriginalToolTipProperty, o); }
            d.ToolTip = Swap(o, k);
        }

        /// <summary>A szövegben az egységjeleket az aktuális egység jelére cseréli.</summary>
        public static string Swap(string s, UnitKind kind)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // UnitKind.None applies both the length and the angle replacements.
            if (kind == UnitKind.Length || kind == UnitKind.None)
            {
                // In feet-inch mode, a different marker from LenSymbol is used.
                string sym = useFractionalInches ? Strings.bPv() : LenSymbol;
                s = Regex.Replace(s, Strings.bPW(), sym);
            }
            if (kind == UnitKind.Angle || kind == UnitKind.None)
            {
                // With the default degree symbol, angle text stays unchanged; otherwise several
                // degree notations are replaced with the project symbol.
                if (AngSymbol != Strings.mX())
                    s = s.Replace(Strings.bPw(), Strings.Cb() + AngSymbol + Strings.bA()).Replace(Strings.mX(), Strings.gI() + AngSymbol)
                         .Replace(Strings.bPX(), Strings.Cb() + AngSymbol + Strings.bA()).Replace(Strings.bPx(), Strings.Cb() + AngSymbol + Strings.bA());
            }
            return s;
        }

        /// <summary>A beírt érték belső egységre — a kind alapján hossz (láb) vagy szög (rad).</summary>
        public static bool TryRead(TextBox box, out double internalValue)
        {
            internalValue = 0;
            if (box == null) return false;
            // Any kind other than Angle, including None, is parsed as a length.
            return GetKind(box) == UnitKind.Angle
                ? TryParseAng(box.Text, out internalValue)
                : TryParseLen(box.Text, out internalValue);
        }

        /// <summary>
        /// If parsing fails, v stays 0, so mm is also 0.
        /// </summary>
        public static bool TryReadMm(TextBox box, out double mm)
        { double v; bool ok = TryParseLen(box?.Text, out v); mm = v * 304.8; return ok; }

        public static bool TryReadDeg(TextBox box, out double deg)
        { double v; bool ok = TryParseAng(box?.Text, out v); deg = v * 180.0 / Math.PI; return ok; }

        /// <summary>
        /// The value is returned in internal units when the box has a kind and parses, so a stored
        /// value survives unit changes; otherwise the raw text is returned.
        /// </summary>
        internal static object ReadBoundValue(TextBox box)
        { double v; if (GetKind(box) != UnitKind.None && TryRead(box, out v)) return new BoundUnitValue { Kind = GetKind(box), Value = v };
            return box.Text; }
        internal static void WriteBoundValue(TextBox box, object o)
        {
            // A raw string is written back only into boxes without a unit kind, so text in unit
            // boxes is not overwritten with text in unknown units.
            if (o is BoundUnitValue) { var bound = (BoundUnitValue)o; box.Text = bound.Kind == UnitKind.Angle ? Ang(bound.Value, false) : Len(bound.Value, false); }
            else if (o is string && GetKind(box) == UnitKind.None) box.Text = (string)o;
        }

        /// <summary>Az aktuális átszámítási beállítások pillanatképe — a frissítéshez.</summary>
        static UnitSnapshot TakeSnapshot() { var s = new UnitSnapshot(); s.DisplayPerFoot = lenFactor; s.DisplayPerRadian = angFactor; s.UseFractionalInches = useFractionalInches; return s; }

        /// <summary>A bekötött mezőket a régi beállítással visszaolvassa és az újjal kiírja,
        /// a címkéket újracímkézi.</summary>
        static void Refresh(UnitSnapshot before)
        {
            List<WeakReference> boxes, labels;
            // Live entries are copied under the lock, so the dispatcher callbacks never touch the
            // shared lists.
            lock (boundBoxes) { boundBoxes.RemoveAll(w => !w.IsAlive); boxes = new List<WeakReference>(boundBoxes); }
            lock (boundLabels) { boundLabels.RemoveAll(w => !w.IsAlive); labels = new List<WeakReference>(boundLabels); }
            foreach (WeakReference rr in boxes)
            {
                var box = rr.Target as TextBox; if (box == null) continue;
                try
                {
                    // Each box is updated asynchronously on its own dispatcher thread, after
                    // Capture has already set the new factors.
                    box.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        UnitKind kind = GetKind(box);
                        double v;
                        var now = TakeSnapshot();
                        // The old factors are restored temporarily to parse the text as it was
                        // written, then the current ones are put back before formatting.
                        lenFactor = before.DisplayPerFoot; angFactor = before.DisplayPerRadian; useFractionalInches = before.UseFractionalInches;
                        bool ok = TryRead(box, out v);
                        lenFactor = now.DisplayPerFoot; angFactor = now.DisplayPerRadian; useFractionalInches = now.UseFractionalInches;
                        // Unparseable text is left as it is, but the tooltip is still swapped to
                        // the new symbol.
                        if (ok) box.Text = kind == UnitKind.Angle ? Ang(v, false) : Len(v, false);
                        string tip = box.GetValue(OriginalToolTipProperty) as string;
                        if (tip != null) box.ToolTip = Swap(tip, kind);
                    }));
                }
                catch { }
            }
            foreach (WeakReference rr in labels)
            {
                var lab = rr.Target as TextBlock; if (lab == null) continue;
                // The kind stored by Label is reused, so the label is re-swapped from its original
                // runs.
                try { lab.Dispatcher.BeginInvoke(new System.Action(() => Label(lab, (UnitKind)lab.GetValue(KindProperty)))); } catch { }
            }
        }

        /// <summary>
        /// Holds a value in internal units (feet or radians) with its kind, for ReadBoundValue and
        /// WriteBoundValue.
        /// </summary>
        internal sealed class BoundUnitValue
        {
            public UnitKind Kind;
            public double Value;
        }

        /// <summary>
        /// Holds only the factors and mode needed to re-read text; symbols and decimal counts are
        /// not captured.
        /// </summary>
        private sealed class UnitSnapshot
        {
            public double DisplayPerFoot;
            public double DisplayPerRadian;
            public bool UseFractionalInches;
        }
    }
}

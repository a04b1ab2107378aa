/*
 * Resizes wall types to a requested thickness and holds the lookup tables and nested helper types
 * that the type-making handler uses elsewhere. ApplyWallThickness changes one layer of a wall
 * type's compound structure so the whole wall reaches a thickness given in millimetres. It returns
 * null on success or a localized message when the change is refused. The static string tables and
 * regexes are built once when the type initializes and are read by name-matching code such as
 * HasKnownLengthParam. CadSegment, LabelSource, BoundsRecord and PlanItem only carry fields, while
 * Affine2D and PointComparer do 2D transform and tolerant point-equality math on coordinate
 * arrays. DelegateCache creates each delegate the first time it is needed, binds it to one shared
 * instance, and reuses it on later LINQ calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using App.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.Shared;
using Resources;
using RevitBridge;

namespace QUANOVIO.AutoStructure
{

    public partial class TypeMakerHandler : IExternalEventHandler
    {
        /// <summary>
        /// True when at least one entry of names passes IsLengthParam; an empty array gives false,
        /// and a null array makes Any throw ArgumentNullException.
        /// </summary>
        private bool ContainsLengthParam(string[] names)
        {
            return names.Any(new Func<string, bool>(this.IsLengthParam));
        }

        /// <summary>
        /// Membership test against LengthParams, so matching follows whatever equality that
        /// collection's Contains uses.
        /// </summary>
        private bool IsLengthParam(string name)
        {
            return LengthParams.Contains(name);
        }

        /// <summary>
        /// Returns null when the wall type was changed, or a bilingual message when it was not; the
        /// caller must check for null to tell success from refusal. The chosen layer grows or
        /// shrinks so that the total width equals thicknessMm, and every other layer keeps its
        /// width.
        /// </summary>
        private static string ApplyWallThickness(WallType wallType, double thicknessMm)
        {
            // The null-conditional sends a null wallType down the same message path as a wall type
            // that has no compound structure.
            CompoundStructure compoundStructure = wallType?.GetCompoundStructure();
            if (compoundStructure == null)
            {
                return Lang.T("此墙类型没有复合结构（如幕墙），不支持设置墙厚。", "This wall type has no compound structure (e.g. curtain wall); wall thickness cannot be changed.");
            }

            IList<CompoundStructureLayer> layers = compoundStructure.GetLayers();
            // A structure with zero layers gets the same message as a missing structure, so the
            // layer indexing below always has at least one element.
            if (layers.Count == 0)
            {
                return Lang.T("此墙类型没有复合结构（如幕墙），不支持设置墙厚。", "This wall type has no compound structure (e.g. curtain wall); wall thickness cannot be changed.");
            }

            // StructuralMaterialIndex is used when it points at a real layer; a value such as -1
            // or one past the end triggers the search for a replacement layer below.
            int structuralIndex = compoundStructure.StructuralMaterialIndex;
            if (structuralIndex < 0 || structuralIndex >= layers.Count)
            {
                structuralIndex = -1;
                for (int j = 0; j < layers.Count; j++)
                {
                    if (layers[j].Function == MaterialFunctionAssignment.Structure)
                    {
                        // The strict comparison keeps the first of equally wide layers. For
                        // example, Structure layers of widths 20, 200 and 200 (in feet units)
                        // select index 1, not 2.
                        if (structuralIndex < 0 || layers[j].Width > layers[structuralIndex].Width)
                        {
                            structuralIndex = j;
                        }
                    }
                }

                // When no layer has the Structure function, the widest layer of any function is
                // resized instead; since the list is non-empty, structuralIndex ends at 0 or more.
                if (structuralIndex < 0)
                {
                    for (int k = 0; k < layers.Count; k++)
                    {
                        if (structuralIndex < 0 || layers[k].Width > layers[structuralIndex].Width)
                        {
                            structuralIndex = k;
                        }
                    }
                }
            }

            // Revit stores widths in feet, so this is the combined width of every layer except the
            // one being resized.
            double otherLayersWidth = compoundStructure.GetWidth() - layers[structuralIndex].Width;
            // Dividing by 304.8 converts millimetres to feet. Example: a 300 mm wall with a 200 mm
            // core has 100 mm of other layers; a request of 250 mm gives a core of 250/304.8 −
            // 100/304.8 feet, which is 150 mm.
            double coreWidth = thicknessMm / 304.8 - otherLayersWidth;
            // The limit is 1 mm expressed in feet (1/304.8). In the example above, a request of
            // 100 mm leaves a core of 0, so the call is refused and the message shows the 100 mm
            // of other layers and the requested value.
            if (coreWidth <= 0.0032808398950131233)
            {
                return Lang.T($"墙厚必须大于其他非结构层厚度 {ProjUnits.LenMm(otherLayersWidth * 304.8, true)}，当前 {ProjUnits.LenMm(thicknessMm, true)}。", $"Wall thickness must exceed the thickness of non-structural layers {ProjUnits.LenMm(otherLayersWidth * 304.8, true)}, current value {ProjUnits.LenMm(thicknessMm, true)}.");
            }

            compoundStructure.SetLayerWidth(structuralIndex, coreWidth);
            // The compound structure is edited as a separate object, and the wall type only
            // changes once the structure is written back here.
            wallType.SetCompoundStructure(compoundStructure);
            return null;
        }

        private short maxRetries = 7;

        private short lineColor = 2;

        private short selectedIndex = -1;

        /// <summary>
        /// Compared with OrdinalIgnoreCase, so names that differ only in letter case count as one
        /// entry.
        /// </summary>
        private HashSet<string> lastMade = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private List<TypeCandidate> candidates = new List<TypeCandidate>();

        private short defaultRetries = 2;

        private short lastIndex = -1;

        private short levelColor = -1;

        private string defaultPrefix = Strings.gs();

        private string defaultSuffix = Strings.PU();

        private bool includeUnnamed = true;

        private bool autoSelect = true;

        private string currentPrefix = Strings.gs();

        /// <summary>
        /// Also case-insensitive, so "Beam" and "BEAM" are stored as one family name.
        /// </summary>
        private HashSet<string> familyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private string activeLevelName = Strings.p();

        private List<NamedId> families = new List<NamedId>();

        private List<NamedId> symbols = new List<NamedId>();

        private List<string> labels = new List<string>();

        private Dictionary<string, string> labelByKey = new Dictionary<string, string>();

        private string dimensionGroupLabel = Strings.p();

        private List<TypeCandidate> candidates2 = new List<TypeCandidate>();

        private string cadFileName = Strings.p();

        private List<string> scheduleFiles = new List<string>();

        private string diag = Strings.p();

        /// <summary>
        /// Starts at 1.0, so scaling by it leaves values unchanged until it is set.
        /// </summary>
        private double cadMmPerUnit = 1.0;

        private string cadLevelLabel = Strings.p();

        /// <summary>
        /// Static, so its value is shared by every handler instance rather than kept per instance.
        /// </summary>
        private static double activeMmPerUnit = 1.0;

        /// <summary>
        /// Each pattern is built once when the type initializes. RegexOptions.Compiled trades a
        /// slower first construction for faster matching on every later call.
        /// </summary>
        private static readonly Regex pairPattern = new Regex(Strings.CtT(), RegexOptions.Compiled);

        private static readonly Regex quadPattern = new Regex(Strings.Ctt(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex heightPattern = new Regex(Strings.CtU(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex radiusPattern = new Regex(Strings.Ctu(), RegexOptions.Compiled);

        private static readonly Regex leadingCodePattern = new Regex(Strings.CtV(), RegexOptions.Compiled);

        private static readonly Regex suffixPattern = new Regex(Strings.Ctv(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Unlike the patterns above, this one has no Compiled flag, so it runs through the regex
        /// interpreter.
        /// </summary>
        private static readonly Regex cleanupPattern = new Regex(Strings.CtW(), RegexOptions.IgnoreCase);

        /// <summary>
        /// Enumerable.Contains on these string arrays uses ordinal, case-sensitive equality, so a
        /// lookup only hits when the text matches an entry exactly. HasKnownLengthParam searches
        /// this array after passing the name through SimplifyKey.
        /// </summary>
        private static readonly string[] lengthParams = new string[]
        {
            Strings.Ctw(),
            Strings.te(),
            Strings.CtX(),
            Strings.Ctx(),
            Strings.CtY(),
            Strings.Cty(),
            Strings.CtZ(),
            Strings.ni(),
            Strings.nE(),
            Strings.na(),
            Strings.nX(),
            Strings.Ctz(),
            Strings.CUA(),
            Strings.CUa(),
            Strings.CUB(),
            Strings.CUb(),
            Strings.CUC()
        };

        private static readonly string[] areaParams = new string[]
        {
            Strings.UB(),
            Strings.TW(),
            Strings.CUc(),
            Strings.CUD(),
            Strings.Tv(),
            Strings.CUd(),
            Strings.CUE(),
            Strings.CUe()
        };

        private static readonly string[] topKeywords = new string[]
        {
            Strings.CUF(),
            Strings.CUf(),
            Strings.CUG(),
            Strings.CUg(),
            Strings.cb(),
            Strings.CUH()
        };

        private static readonly string[] materialParams = new string[]
        {
            Strings.buN(),
            Strings.CUh(),
            Strings.CUI(),
            Strings.BEM(),
            Strings.CLW()
        };

        private static readonly string[] endKeywords = new string[]
        {
            Strings.Bhe(),
            Strings.abX(),
            Strings.CUi(),
            Strings.CUJ(),
            Strings.BEN(),
            Strings.CUj(),
            Strings.tb(),
            Strings.tB()
        };

        private static readonly string[] bottomKeywords = new string[]
        {
            Strings.CUK(),
            Strings.bLF(),
            Strings.CUk(),
            Strings.CUL(),
            Strings.CUl(),
            Strings.CUM()
        };

        /// <summary>
        /// Matches a trailing "mm" or "kn" that directly follows a digit, with optional spaces
        /// between them, and is case-sensitive. For "300 mm" the match is " mm"; for "300 MM" or
        /// "mm" alone there is no match.
        /// </summary>
        private static readonly Regex depthPattern = new Regex("(?<=\\d)\\s*(?:mm|kn)$", RegexOptions.Compiled);

        /// <summary>
        /// Used with Revit's pick API so that the user can only select imported or linked CAD
        /// instances.
        /// </summary>
        private class CadSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                return e is ImportInstance;
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                // Returning false for every reference means sub-element picks such as faces or
                // edges are never offered; selection works on whole elements only.
                return false;
            }
        }

        /// <summary>
        /// LayerKey joins Key, Width, Thickness, IsActive and Name into one string, so two sources
        /// that agree on those five fields are treated as duplicates.
        /// </summary>
        private class LabelSource
        {
            public string Key;

            public string Name;

            public double Width;

            public double Thickness;

            public double Depth;

            public double Length;

            public double MinValue;

            public double MaxValue;

            public bool IsActive;
        }

        /// <summary>
        /// The DelegateCache predicates sort these records by IsCircular, IsFlagged, IsFlaggedWide,
        /// Kind2 (tested for the values 0, 1 and 2) and Height bands, and test whether StartPoint,
        /// EndPoint and Children are null.
        /// </summary>
        private class CadSegment
        {
            public double Area;

            public double Perimeter;

            public string TypeName;

            public bool IsFlagged;

            public bool IsFlaggedWide;

            public double Height;

            public int Kind2;

            public double[] StartPoint;

            public double[] EndPoint;

            public double Length;

            public List<double[]> Children;

            public double[] Origin;

            public bool IsCircular;
        }

        /// <summary>
        /// A 2×3 affine transform: a linear part m11..m22 plus a translation offsetX/offsetY. It
        /// starts as the identity because m11 and m22 default to 1.0 and the other entries default
        /// to 0.
        /// </summary>
        private class Affine2D
        {
            public double m12;

            public double m21;

            public double offsetX;

            public double offsetY;

            /// <summary>
            /// Returns a new two-element array {x', y'}. Example: with m11=0, m12=−1, m21=1, m22=0
            /// and no offset (a 90° rotation), the point (1,0) maps to (0,1).
            /// </summary>
            public double[] TransformPoint(double x, double y)
            {
                return new double[]
                {
                    this.m11 * x + this.m12 * y + this.offsetX,
                    this.m21 * x + this.m22 * y + this.offsetY
                };
            }

            /// <summary>
            /// Pushes the unit direction (cos angle, sin angle) through the linear part only,
            /// ignoring the offset, and returns its angle from Atan2 in (−π, π]. Under the
            /// identity, 3π/2 comes back as −π/2; under a non-uniform scale the result differs from
            /// a plain rotation.
            /// </summary>
            public double RotationAngle(double angle)
            {
                return Math.Atan2(this.m21 * Math.Cos(angle) + this.m22 * Math.Sin(angle), this.m11 * Math.Cos(angle) + this.m12 * Math.Sin(angle));
            }

            public TypeMakerHandler.Affine2D Multiply(TypeMakerHandler.Affine2D other)
            {
                // The result applies other first and this second. Example: other scales by 2 and
                // this shifts x by 5, giving m11=2 and offsetX=5, so (1,0) maps to (7,0).
                return new TypeMakerHandler.Affine2D
                {
                    m11 = this.m11 * other.m11 + this.m12 * other.m21,
                    m12 = this.m11 * other.m12 + this.m12 * other.m22,
                    m21 = this.m21 * other.m11 + this.m22 * other.m21,
                    m22 = this.m21 * other.m12 + this.m22 * other.m22,
                    offsetX = this.m11 * other.offsetX + this.m12 * other.offsetY + this.offsetX,
                    offsetY = this.m21 * other.offsetX + this.m22 * other.offsetY + this.offsetY
                };
            }

            /// <summary>
            /// These initializers run at construction whatever their place in the class, which is
            /// why a new Affine2D is the identity.
            /// </summary>
            public double m11 = 1.0;

            public double m22 = 1.0;
        }

        /// <summary>
        /// Both arrays must hold at least two elements; a null or shorter array throws. Only index
        /// 0 and index 1 are compared.
        /// </summary>
        private class PointComparer : IEqualityComparer<double[]>
        {
            public bool Equals(double[] a, double[] b)
            {
                // Points count as equal when each coordinate differs by less than 1e-6, so
                // (1.0000001, 2) equals (1, 2).
                return Math.Abs(a[0] - b[0]) < 1E-06 && Math.Abs(a[1] - b[1]) < 1E-06;
            }

            public int GetHashCode(double[] a)
            {
                // Rounds each coordinate to 4 decimals before hashing, so points within the Equals
                // tolerance usually land in the same hash bucket. The two hashes are combined by
                // multiplying the first by 397 and XOR-ing in the second.
                return Math.Round(a[0], 4).GetHashCode() * 397 ^ Math.Round(a[1], 4).GetHashCode();
            }
        }

        private class BoundsRecord
        {
            public double StartX;

            public double StartY;

            public double EndX;

            public double EndY;

            public double DirX;

            public double DirY;

            public double Length;
        }

        /// <summary>
        /// One row of a planned type change. CreatePlanRowSelector is typed to turn it into a
        /// TypePlanRow.
        /// </summary>
        private class PlanItem
        {
            public TypeCandidate Candidate;

            public string Label;

            public Element WallElement;

            public Element FamilyElement;

            public string Status;

            public List<string> Notes;
        }

        [Serializable]
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Each static delegate field stays null until first use. The `??` assignment pattern,
            /// as seen in ShapeCentroid, then stores a delegate bound to Instance, and later calls
            /// reuse that same delegate instead of allocating a new one.
            /// </summary>
            public static Func<Autodesk.Revit.DB.Family, string> FamilyNameSelector;

            public static Func<Autodesk.Revit.DB.Family, NamedId> FamilyNamedIdSelector;

            public static Func<WallType, bool> IsBasicWallPredicate;

            public static Func<WallType, string> WallTypeNameSelector;

            public static Func<WallType, NamedId> WallTypeNamedIdSelector;

            public static Func<FamilySymbol, bool> HasSymbolPredicate;

            public static Func<FamilySymbol, string> SymbolNameSelector;

            public static Func<FamilySymbol, NamedId> SymbolNamedIdSelector;

            public static Func<TypeCandidate, string> CandidateLabelSelector;

            public static Func<TypeCandidate, double> CandidateWidthSelector;

            public static Func<TypeCandidate, double> CandidateHeightSelector;

            public static Func<WallType, string> WallTypeLabelSelector;

            public static Func<string, bool> HasTextPredicate;

            public static Func<PolylineData, bool> IsNotCirclePredicate;

            public static Func<PolylineData, IEnumerable<XYZ>> ShapePointsSelector;

            public static Func<XYZ, double[]> PointToArraySelector;

            public static Func<PolylineData, bool> IsPolylineShapePredicate;

            public static Func<PolylineData, IEnumerable<XYZ>> ShapePointListSelector;

            public static Func<XYZ, double> PointXSelector;

            public static Func<XYZ, double> PointXValueSelector;

            public static Func<XYZ, double> PointYSelector;

            public static Func<XYZ, double> PointYValueSelector;

            public static Func<XYZ, double> PointXCoordSelector;

            public static Func<XYZ, double> PointYCoordSelector;

            public static Func<PolylineData, Centroid<List<XYZ>, double, double>> ShapeCentroidSelector;

            public static Func<XYZ, double[]> PointAsArraySelector;

            public static Func<PolylineData, List<double[]>> ShapeVertexArraysSelector;

            public static Func<List<double[]>, IEnumerable<double[]>> ArrayItemsSelector;

            public static Func<List<double[]>, IEnumerable<double[]>> ArrayItemsCopySelector;

            public static Func<double[], double> FirstValueSelector;

            public static Func<double[], double> SecondValueSelector;

            public static Func<LwPolyline.Vertex, bool> HasUnitBulgePredicate;

            public static Func<KeyValuePair<short, int>, int> PairValueSelector;

            public static Func<KeyValuePair<short, int>, string> PairDescriptionSelector;

            public static Func<TypeMakerHandler.CadSegment, bool> HasKnownLengthParamPredicate;

            public static Func<double[], double> FirstCoordinateSelector;

            public static Func<TypeMakerHandler.CadSegment, string> ProfileLabelOrNullSelector;

            public static Func<TypeMakerHandler.LabelSource, string> LayerKeySelector;

            public static Func<IGrouping<string, TypeMakerHandler.LabelSource>, TypeMakerHandler.LabelSource> CountGroupItemsSelector;

            public static Func<TypeMakerHandler.CadSegment, bool> IsFlaggedPredicate;

            public static Func<TypeMakerHandler.CadSegment, bool> IsUnflaggedPredicate;

            public static Func<TypeMakerHandler.CadSegment, bool> HasFlagVPredicate;

            public static Func<TypeMakerHandler.CadSegment, bool> IsPlainPredicate;

            public static Func<TypeMakerHandler.CadSegment, bool> HasFlagWPredicate;

            public static Func<double[], double> SecondCoordinateSelector;

            public static Func<double[], double> ThirdCoordinateSelector;

            public static Func<TypeMakerHandler.CadSegment, double> ItemValueSelector;

            public static Func<TypeMakerHandler.CadSegment, TypeMakerHandler.CadSegment> SelfItemSelector;

            public static Func<TypeMakerHandler.CadSegment, List<TypeMakerHandler.CadSegment>> EmptyItemListSelector;

            public static Func<TypeMakerHandler.CadSegment, bool> IsLengthNamePredicate;

            public static Func<TypeMakerHandler.CadSegment, string> NormalizedLabelSelector;

            public static Func<TypeMakerHandler.CadSegment, double> ItemAreaSelector;

            public static Func<TypeMakerHandler.CadSegment, bool> HasNestedItemsPredicate;

            public static Func<TypeMakerHandler.CadSegment, bool> HasPositiveLengthPredicate;

            public static Func<TypeMakerHandler.CadSegment, double> LengthInMetersSelector;

            public static Func<TypeMakerHandler.CadSegment, bool> HasCoordinateSetPredicate;

            public static Func<TypeMakerHandler.CadSegment, double[]> CoordinateSetSelector;

            public static Func<TypeMakerHandler.CadSegment, bool> HasPointSetPredicate;

            public static Func<TypeMakerHandler.CadSegment, double[]> PointSetSelector;

            public static Func<TypeMakerHandler.CadSegment, bool> IsEmptyItemPredicate;

            public static Func<TypeMakerHandler.CadSegment, bool> IsKindOnePredicate;

            public static Func<TypeMakerHandler.CadSegment, bool> IsKindTwoPredicate;

            public static Func<TypeMakerHandler.CadSegment, bool> IsKindZeroPredicate;

            public static Func<TypeMakerHandler.CadSegment, double> ItemWeightSelector;

            public static Func<TypeMakerHandler.CadSegment, bool> IsInRange2To60Predicate;

            public static Func<TypeMakerHandler.CadSegment, double> ItemDepthSelector;

            public static Func<TypeMakerHandler.CadSegment, bool> IsOver60Predicate;

            public static Func<TypeMakerHandler.CadSegment, bool> IsOver60DeepPredicate;

            public static Func<TypeMakerHandler.CadSegment, bool> IsOver60WidePredicate;

            public static Func<TypeMakerHandler.CadSegment, double> ItemHeightSelector;

            public static Func<TypeMakerHandler.CadSegment, double> ItemHeightCopySelector;

            public static Func<TypeMakerHandler.CadSegment, double> ItemSpanSelector;

            public static Func<TypeMakerHandler.CadSegment, double> ItemSpanCopySelector;

            public static Func<TypeMakerHandler.CadSegment, double> ItemBreadthSelector;

            public static Func<TypeMakerHandler.CadSegment, double> ItemBreadthCopySelector;

            public static Func<double, bool> IsInRangeFiftyToThousandPredicate;

            public static Func<TypeMakerHandler.CadSegment, double> GetItemBValueSelector;

            public static Func<TypeMakerHandler.CadSegment, double> GetItemBOrderSelector;

            public static Func<TypeMakerHandler.CadSegment, double> GetItemBSnapshotSelector;

            public static Func<TypeMakerHandler.CadSegment, double> SegmentExtentSelector;

            public static Func<TypeMakerHandler.CadSegment, double> SegmentSizeSelector;

            public static Func<TypeMakerHandler.LabelSource, string> FormatLabelKeySelector;

            public static Func<TypeMakerHandler.BoundsRecord, double> GetDistanceValueSelector;

            public static Func<double, double> IdentitySelector;

            public static Func<double[], double> MinXSelector;

            public static Func<double[], double> MinYSelector;

            public static Func<double[], double> MaxXSelector;

            public static Func<double[], double> MaxYSelector;

            public static Func<List<double[]>, double[]> GetBoundingBoxSelector;

            public static Func<IGrouping<int, int>, List<int>> GroupMembersSelector;

            public static Func<double[], double> SecondCoordinateYSelector;

            public static Func<double[], double> RangeStartXSelector;

            public static Func<double[], double> RangeStartXSourceSelector;

            public static Func<double[], double> RangeStartXTargetSelector;

            public static Func<double[], double> RangeStartXAltSelector;

            public static Func<double[], double> RangeEndYSelector;

            public static Func<double[], double> RangeEndYAltSelector;

            public static Func<double[], double> RangeStartXSecondSelector;

            public static Func<double[], double> RangeStartXThirdSelector;

            public static Func<double[], double> RangeEndYSecondSelector;

            public static Func<double[], double> RangeEndYThirdSelector;

            public static Func<double[], double[]> SwapXYSelector;

            public static Func<double[], double> PairFirstXSelector;

            public static Func<double[], double> PairFirstXAltSelector;

            public static Func<double[], double> PairSecondYSelector;

            public static Func<double[], double> PairSecondYAltSelector;

            public static Func<double[], double> PairFirstXOtherSelector;

            public static Func<double[], double> PairFirstXLastSelector;

            public static Func<double, double> EchoSelector;

            public static Func<double[], double> PairFirstXExtraSelector;

            public static Func<double[], double> PairSecondYExtraSelector;

            public static Func<LabelInfo, Node<LabelInfo, string, double?>> LabelNodeSelector;

            public static Func<Node<LabelInfo, string, double?>, bool> TextEntryPredicate;

            public static Func<Leg<TypeMakerHandler.BoundsRecord, double>, double> GetEntryDistanceSelector;

            public static Func<Leg<TypeMakerHandler.BoundsRecord, double>, TypeMakerHandler.BoundsRecord> GetEntryItemSelector;

            public static Func<LwPolyline.Vertex, double[]> LwVertexToPointSelector;

            public static Func<Vertex2D, double[]> Vertex2DToPointSelector;

            public static Func<double[][], double> SegmentLengthSelector;

            public static Func<string, string> TrimTextSelector;

            public static Func<string, bool> IsNonEmptyPredicate;

            public static Func<TypeCandidate, bool> IsCandidateExistingPredicate;

            public static Func<TypeMakerHandler.PlanItem, TypePlanRow> CreatePlanRowSelector;

            public static Func<string, Note<string, string>> SplitLabelKeySelector;

            public static Func<Note<string, string>, string> GetWhyLineSelector;

            public static Func<IGrouping<string, Note<string, string>>, int> GroupCountSelector;

            public static Func<Note<string, string>, string> GetFieldNameSelector;

            /// <summary>
            /// The single shared object that every cached delegate is bound to; the methods below
            /// use no instance state, so one object is enough.
            /// </summary>
            public static readonly TypeMakerHandler.DelegateCache Instance = new TypeMakerHandler.DelegateCache();

            internal string FamilyName(Autodesk.Revit.DB.Family family)
            {
                return family.Name;
            }

            internal NamedId FamilyNamedId(Autodesk.Revit.DB.Family family)
            {
                return new NamedId
                {
                    Name = family.Name,
                    Id = family.Id
                };
            }

            /// <summary>
            /// Only WallKind.Basic passes, which leaves out curtain and stacked walls; those are
            /// the kinds ApplyWallThickness would reject for lacking a usable compound structure.
            /// </summary>
            internal bool IsBasicWall(WallType wallType)
            {
                return wallType.Kind == WallKind.Basic;
            }

            internal string WallTypeName(WallType wallType)
            {
                return wallType.Name;
            }

            internal NamedId WallTypeNamedId(WallType wallType)
            {
                return new NamedId
                {
                    Name = wallType.Name,
                    Id = wallType.Id
                };
            }

            /// <summary>
            /// Filters out null entries only; any non-null symbol passes.
            /// </summary>
            internal bool HasSymbol(FamilySymbol symbol)
            {
                return symbol != null;
            }

            internal string SymbolName(FamilySymbol symbol)
            {
                return symbol.Name;
            }

            internal NamedId SymbolNamedId(FamilySymbol symbol)
            {
                return new NamedId
                {
                    Name = symbol.Name,
                    Id = symbol.Id
                };
            }

            internal string CandidateLabel(TypeCandidate candidate)
            {
                return candidate.Label;
            }

            internal double CandidateWidth(TypeCandidate candidate)
            {
                return candidate.Width;
            }

            internal double CandidateHeight(TypeCandidate candidate)
            {
                return candidate.Height;
            }

            internal string WallTypeLabel(WallType wallType)
            {
                return wallType.Name;
            }

            /// <summary>
            /// Only rejects null, so empty and whitespace-only strings still pass.
            /// </summary>
            internal bool HasText(string text)
            {
                return text != null;
            }

            /// <summary>
            /// A shape counts as a polyline here purely because Circle is null; the number of
            /// points is not checked.
            /// </summary>
            internal bool IsNotCircle(PolylineData shape)
            {
                return shape.Circle == null;
            }

            internal IEnumerable<XYZ> ShapePoints(PolylineData shape)
            {
                return shape.Points;
            }

            internal double[] PointToArray(XYZ point)
            {
                return new double[]
                {
                    point.X,
                    point.Y
                };
            }

            /// <summary>
            /// Stricter than IsNotCircle: the shape must have no circle and at least two points, so
            /// that it forms at least one segment.
            /// </summary>
            internal bool IsPolylineShape(PolylineData shape)
            {
                return shape.Circle == null && shape.Points.Count >= 2;
            }

            internal IEnumerable<XYZ> ShapePointList(PolylineData shape)
            {
                return shape.Points;
            }

            internal double PointX(XYZ point)
            {
                return point.X;
            }

            internal double PointXValue(XYZ point)
            {
                return point.X;
            }

            internal double PointY(XYZ point)
            {
                return point.Y;
            }

            internal double PointYValue(XYZ point)
            {
                return point.Y;
            }

            /// <summary>
            /// Uses the arithmetic mean of the vertices, not the area centroid. A square
            /// (0,0),(2,0),(2,2),(0,2) gives (1,1); repeating (0,0) as a closing point moves the
            /// result to (0.8,0.8). An empty Points list makes Average throw
            /// InvalidOperationException.
            /// </summary>
            internal Centroid<List<XYZ>, double, double> ShapeCentroid(PolylineData shape)
            {
                return new Centroid<List<XYZ>, double, double>(shape.Points, shape.Points.Average(PointXCoordSelector ?? (PointXCoordSelector = new Func<XYZ, double>(Instance.PointXCoord))), shape.Points.Average(PointYCoordSelector ?? (PointYCoordSelector = new Func<XYZ, double>(Instance.PointYCoord))));
            }

            internal double PointXCoord(XYZ point)
            {
                return point.X;
            }

            internal double PointYCoord(XYZ point)
            {
                return point.Y;
            }

            /// <summary>
            /// Converts every vertex to an {X, Y} array and drops Z, materializing the result as a
            /// new list.
            /// </summary>
            internal List<double[]> ShapeVertexArrays(PolylineData shape)
            {
                return shape.Points.Select(PointAsArraySelector ?? (PointAsArraySelector = new Func<XYZ, double[]>(Instance.PointAsArray))).ToList<double[]>();
            }

            internal double[] PointAsArray(XYZ point)
            {
                return new double[]
                {
                    point.X,
                    point.Y
                };
            }

            /// <summary>
            /// Returns the given list itself, so callers iterate the live list.
            /// </summary>
            internal IEnumerable<double[]> ArrayItems(List<double[]> items)
            {
                return items;
            }

            /// <summary>
            /// Also returns the same list instance; no copy is made despite the name.
            /// </summary>
            internal IEnumerable<double[]> ArrayItemsCopy(List<double[]> items)
            {
                return items;
            }

            internal double FirstValue(double[] values)
            {
                return values[0];
            }

            internal double SecondValue(double[] values)
            {
                return values[1];
            }

            /// <summary>
            /// Accepts a bulge whose absolute value lies within 0.02 of 1. In DXF a bulge of ±1
            /// marks a half-circle arc, so −0.99 and 1.015 pass while 0.97 fails.
            /// </summary>
            internal bool HasUnitBulge(LwPolyline.Vertex vertex)
            {
                return Math.Abs(Math.Abs(vertex.Bulge) - 1.0) < 0.02;
            }

            internal int PairValue(KeyValuePair<short, int> pair)
            {
                return pair.Value;
            }

            /// <summary>
            /// Example: key 7 with value 12 gives "Layer color ACI 7 × 12" in English; the Chinese
            /// text also adds a word for entities after the count.
            /// </summary>
            internal string PairDescription(KeyValuePair<short, int> pair)
            {
                return Lang.T("图层颜色 ACI " + pair.Key.ToString() + " × " + pair.Value.ToString() + " 个实体", "Layer color ACI " + pair.Key.ToString() + " × " + pair.Value.ToString());
            }

            internal bool HasKnownLengthParam(TypeMakerHandler.CadSegment segment)
            {
                // The name is reduced by SimplifyKey first, then looked up in lengthParams with an
                // exact, case-sensitive match; a null TypeName is passed through to SimplifyKey
                // unchanged.
                return TypeMakerHandler.lengthParams.Contains(TypeMakerHandler.SimplifyKey(segment.TypeName));
            }

            internal double FirstCoordinate(double[] values)
            {
                return values[0];
            }

            /// <summary>
            /// Returns null for a null segment or for a trimmed TypeName made of one or two letters
            /// and digits, then a colon, then the same form again, ignoring case. For example "
            /// KZ1:kz2 " gives null, while "300x600" goes through FormatNumbers. A null TypeName
            /// throws on Trim.
            /// </summary>
            internal string ProfileLabelOrNull(TypeMakerHandler.CadSegment segment)
            {
                string result;
                if (segment != null && !Regex.IsMatch(segment.TypeName.Trim(), "^[A-Za-z]{1,2}\\d+:[A-Za-z]{1,2}\\d+$", RegexOptions.IgnoreCase))
                {
                    result = TypeMakerHandler.FormatNumbers(segment.TypeName.Trim());
                }
                else
                {
                    result = null;
                }
                return result;
            }

            internal string LayerKey(TypeMakerHandler.LabelSource source)
            {
                // The doubles and the bool use their current-culture ToString, so keys built under
                // different cultures can differ. Only Key is upper-cased; Name keeps its case.
                return source.Key.ToUpperInvariant() + "|" + source.Width.ToString() + "|" + source.Thickness.ToString() + "|" + source.IsActive.ToString() + "|" + source.Name;
            }

            internal TypeMakerHandler.LabelSource CountGroupItems(IGrouping<string, TypeMakerHandler.LabelSource> group)
            {
                // Keeps the first item of a group, collapsing duplicates to one entry. Groups
                // produced by GroupBy are never empty, so First does not throw here.
                return group.First<TypeMakerHandler.LabelSource>();
            }

            /// <summary>
            /// Despite its name, this tests IsCircular; IsUnflagged below is its exact negation.
            /// </summary>
            internal bool IsFlagged(TypeMakerHandler.CadSegment segment)
            {
                return segment.IsCircular;
            }

            internal bool IsUnflagged(TypeMakerHandler.CadSegment segment)
            {
                return !segment.IsCircular;
            }

            /// <summary>
            /// Reads IsFlagged, while HasFlagW reads IsFlaggedWide; the two flags are independent
            /// fields.
            /// </summary>
            internal bool HasFlagV(TypeMakerHandler.CadSegment segment)
            {
                return segment.IsFlagged;
            }

            /// <summary>
            /// True only when both IsFlagged and IsFlaggedWide are false; a segment with either
            /// flag set is excluded.
            /// </summary>
            internal bool IsPlain(TypeMakerHandler.CadSegment segment)
            {
                return !segment.IsFlagged && !segment.IsFlaggedWide;
            }

            internal bool HasFlagW(TypeMakerHandler.CadSegment segment)
            {
                return segment.IsFlaggedWide;
            }

            /// <summary>
            /// Returns element 0 of the array, and ThirdCoordinate returns element 1.
            /// </summary>
            internal double SecondCoordinate(double[] values)
            {
                return values[0];
            }

            internal double ThirdCoordinate(double[] values)
            {
                return values[1];
            }

            internal double ItemValue(TypeMakerHandler.CadSegment segment)
            {
                return segment.Area;
            }

            internal TypeMakerHandler.CadSegment SelfItem(TypeMakerHandler.CadSegment segment)
            {
                return segment;
            }

            internal List<TypeMakerHandler.CadSegment> EmptyItemList(TypeMakerHandler.CadSegment segment)
            {
                return new List<TypeMakerHandler.CadSegment>();
            }

            internal bool IsLengthName(TypeMakerHandler.CadSegment segment)
            {
                return TypeMakerHandler.IsValidCode(segment.TypeName);
            }

            internal string NormalizedLabel(TypeMakerHandler.CadSegment segment)
            {
                return TypeMakerHandler.NormalizeLabel(segment.TypeName);
            }

            internal double ItemArea(TypeMakerHandler.CadSegment segment)
            {
                return segment.Area;
            }

            internal bool HasNestedItems(TypeMakerHandler.CadSegment segment)
            {
                return segment.Children != null;
            }

            internal bool HasPositiveLength(TypeMakerHandler.CadSegment segment)
            {
                return segment.Length > 0.0;
            }

            /// <summary>
            /// Passes Length through RoundToCoarseGrid; the rounding step itself is done by that
            /// method.
            /// </summary>
            internal double LengthInMeters(TypeMakerHandler.CadSegment segment)
            {
                return TypeMakerHandler.RoundToCoarseGrid(segment.Length);
            }

            internal bool HasCoordinateSet(TypeMakerHandler.CadSegment segment)
            {
                return segment.EndPoint != null;
            }

            internal double[] CoordinateSet(TypeMakerHandler.CadSegment segment)
            {
                return segment.EndPoint;
            }

            internal bool HasPointSet(TypeMakerHandler.CadSegment segment)
            {
                return segment.StartPoint != null;
            }

            internal double[] PointSet(TypeMakerHandler.CadSegment segment)
            {
                return segment.StartPoint;
            }

            /// <summary>
            /// True only when StartPoint, EndPoint and Children are all null and Length is zero or
            /// negative, which is exactly the case where every Has* test above fails.
            /// </summary>
            internal bool IsEmptyItem(TypeMakerHandler.CadSegment segment)
            {
                return segment.StartPoint == null && segment.EndPoint == null && segment.Children == null && segment.Length <= 0.0;
            }

            internal bool IsKindOne(TypeMakerHandler.CadSegment segment)
            {
                return segment.Kind2 == 1;
            }

            internal bool IsKindTwo(TypeMakerHandler.CadSegment segment)
            {
                return segment.Kind2 == 2;
            }

            internal bool IsKindZero(TypeMakerHandler.CadSegment segment)
            {
                return segment.Kind2 == 0;
            }

            internal double ItemWeight(TypeMakerHandler.CadSegment segment)
            {
                return segment.Area;
            }

            /// <summary>
            /// Both ends are inclusive. Heights of 2 and 60 pass here, while IsOver60 needs more
            /// than 60, so 60 belongs only to this band. Heights below 2 fall into neither band.
            /// </summary>
            internal bool IsInRange2To60(TypeMakerHandler.CadSegment segment)
            {
                return segment.Height >= 2.0 && segment.Height <= 60.0;
            }

            internal double ItemDepth(TypeMakerHandler.CadSegment segment)
            {
                return segment.Height;
            }

            /// <summary>
            /// Strictly greater than 60; IsOver60Deep and IsOver60Wide run the same test on Height.
            /// </summary>
            internal bool IsOver60(TypeMakerHandler.CadSegment segment)
            {
                return segment.Height > 60.0;
            }

            internal bool IsOver60Deep(TypeMakerHandler.CadSegment segment)
            {
                return segment.Height > 60.0;
            }

            internal bool IsOver60Wide(TypeMakerHandler.CadSegment segment)
            {
                return segment.Height > 60.0;
            }

            /// <summary>
            /// Each of the six selectors from here on returns Height unchanged; none reads another
            /// field.
            /// </summary>
            internal double ItemHeight(TypeMakerHandler.CadSegment segment)
            {
                return segment.Height;
            }

            internal double ItemHeightCopy(TypeMakerHandler.CadSegment segment)
            {
                return segment.Height;
            }

            internal double ItemSpan(TypeMakerHandler.CadSegment segment)
            {
                return segment.Height;
            }

            internal double ItemSpanCopy(TypeMakerHandler.CadSegment segment)
            {
                return segment.Height;
            }

            internal double ItemBreadth(TypeMakerHandler.CadSegment segment)
            {
                return segment.Height;
            }

            internal double ItemBreadthCopy(TypeMakerHandler.CadSegment segment)
            {
                return segment.Height;
            }

            /// <summary>
            /// Inclusive range from 50 to 3000, so 50 and 3000 pass while 49.9 and 3000.1 fail; the
            /// upper bound is 3000 regardless of the method's name.
            /// </summary>
            internal bool IsInRangeFiftyToThousand(double value)
            {
                return value >= 50.0 && value <= 3000.0;
            }
        }
    }
}

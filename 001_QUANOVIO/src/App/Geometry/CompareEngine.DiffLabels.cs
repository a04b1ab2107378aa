using QUANOVIO.Shared;

namespace App.Geometry;

static internal partial class CompareEngine
{
    /// <summary>Diff-row kinds.</summary>
    public static class DiffLabels
    {
        /// <summary>Label of added elements.</summary>
        public static string Added => Lang.T(Resources.Strings.ZW(), Resources.Strings.CpW());

        /// <summary>Label of deleted elements.</summary>
        public static string Deleted => Lang.T(Resources.Strings.Zx(), Resources.Strings.Cpw());

        /// <summary>Label of a category change.</summary>
        public static string Category => Lang.T(Resources.Strings.clP(), Resources.Strings.clp());

        /// <summary>Label of a type change.</summary>
        public static string Type => Lang.T(Resources.Strings.ciZ(), Resources.Strings.clQ());

        /// <summary>Label of a size change.</summary>
        public static string Size => Lang.T(Resources.Strings.clq(), Resources.Strings.clR());

        /// <summary>Label of a location change.</summary>
        public static string Location => Lang.T(Resources.Strings.clr(), Resources.Strings.clS());

        /// <summary>Label of a parameter change.</summary>
        public static string Params => Lang.T(Resources.Strings.cls(), Resources.Strings.clT());

        /// <summary>All diff-row kinds.</summary>
        public static string[] All => [Added, Deleted, Category, Type, Size, Location, Params];
    }
}

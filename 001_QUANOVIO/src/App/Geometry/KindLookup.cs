using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Geometry
{
    /// <summary>
    /// The key codes typed in the viewer and the view command each runs. They are Revit's default shortcuts for the same
    /// commands, so the viewer answers the keys the user already knows; a command with several codes lists them joined by '#',
    /// as Revit's shortcut file does.
    /// </summary>
    internal sealed class KindLookup
    {
        public Dictionary<string, LetterGroup> Lookup { get; } = new Dictionary<string, LetterGroup>(StringComparer.OrdinalIgnoreCase);

        public string KeysFor(LetterGroup group) => string.Join("#", Lookup.Where(pair => pair.Value == group).Select(pair => pair.Key));

        public static KindLookup Load()
        {
            KindLookup lookup = new KindLookup();
            lookup.Lookup["HH"] = LetterGroup.Alpha;
            lookup.Lookup["HI"] = LetterGroup.AlphaLower;
            lookup.Lookup["HC"] = LetterGroup.Beta;
            lookup.Lookup["IC"] = LetterGroup.BetaLower;
            lookup.Lookup["HR"] = LetterGroup.Gamma;
            lookup.Lookup["BX"] = LetterGroup.GammaLower;
            lookup.Lookup["ZF"] = LetterGroup.Delta;
            lookup.Lookup["ZE"] = LetterGroup.Delta;
            return lookup;
        }
    }
}

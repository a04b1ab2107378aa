namespace App.Geometry
{
    /// <summary>Kind of a clearance pair: a duplicate (Secondary), crossing surfaces (Primary) or one part inside the other (PrimaryAlt).
    /// Saved as its number.</summary>
    public enum GroupKind { Secondary, Primary, PrimaryAlt }

    /// <summary>The viewer's interaction mode.</summary>
    public enum LinkKind { Start, StartAlt, End }

    /// <summary>Colour groups of the viewer's element list.</summary>
    public enum LetterGroup { Alpha, AlphaLower, Beta, BetaLower, Gamma, GammaLower, Delta }
}

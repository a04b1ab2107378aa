namespace QUANOVIO.CopyView
{
    /// <summary>
    /// Options for selective copy from source view style to target views.
    /// </summary>
    public class StyleCopyOptions
    {
        // Boolean backing fields
        private bool _copyScale = true;
        /// <summary>
        /// Every flag starts true, so a new instance copies all settings and a caller must switch
        /// off each one it wants to skip on the target views.
        /// </summary>
        private bool _copyDetailLevel = true;
        private bool _copyDisplayStyle = true;
        private bool _copyDiscipline = true;
        private bool _copySunShadow = true;
        private bool _copyCropRegion = true;
        private bool _copyCategories = true;
        private bool _copyFilters = true;
        /// <summary>
        /// Annotation crop is kept apart from CopyCropRegion, and no flag here depends on another,
        /// so any mix of true and false values is accepted.
        /// </summary>
        private bool _copyAnnotationCrop = true;
        private bool _copyLinks = true;
        /// <summary>
        /// The properties only pass values through, with no validation or change notification.
        /// </summary>
        private bool _copyWorksets = true;

        /// <summary>Copy view scale (1:100, 1:50, etc.)</summary>
        public bool CopyScale { get => _copyScale; set => _copyScale = value; }

        /// <summary>Copy detail level (Coarse/Medium/Fine)</summary>
        public bool CopyDetailLevel { get => _copyDetailLevel; set => _copyDetailLevel = value; }

        /// <summary>Copy display style (Wireframe/Shading/Hidden Line/Realistic)</summary>
        public bool CopyDisplayStyle { get => _copyDisplayStyle; set => _copyDisplayStyle = value; }

        /// <summary>Copy discipline (Architecture/Structural/MEP/Coordination)</summary>
        public bool CopyDiscipline { get => _copyDiscipline; set => _copyDiscipline = value; }

        /// <summary>Copy sun and shadow settings</summary>
        public bool CopySunShadow { get => _copySunShadow; set => _copySunShadow = value; }

        /// <summary>Copy crop region</summary>
        public bool CopyCropRegion { get => _copyCropRegion; set => _copyCropRegion = value; }

        /// <summary>Copy visibility/graphics overrides</summary>
        public bool CopyCategories { get => _copyCategories; set => _copyCategories = value; }

        /// <summary>Copy view filters</summary>
        public bool CopyFilters { get => _copyFilters; set => _copyFilters = value; }

        /// <summary>Copy annotation crop region</summary>
        public bool CopyAnnotationCrop { get => _copyAnnotationCrop; set => _copyAnnotationCrop = value; }

        /// <summary>Copy underlay/linked models settings</summary>
        public bool CopyLinks { get => _copyLinks; set => _copyLinks = value; }

        /// <summary>Copy worksets visibility</summary>
        public bool CopyWorksets { get => _copyWorksets; set => _copyWorksets = value; }
    }
}

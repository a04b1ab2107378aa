/*
 * Keeps one font size shared by the add-in's windows. The value is read from an XML file the first
 * time it is needed, kept between Min and Max, stored as a resource on each attached element, and
 * written back to the file on every change. Attach registers a window through a weak reference and
 * gives it the current size at once. SetSize updates the cached value, saves it, drops owners that
 * have been collected, and then rewrites the resource on every live owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Xml.Linq;

namespace QUANOVIO.Shared
{
    // Runtime-adjustable font size for the add-in's panels. Every attached window carries the
    // size as a resource, so controls that reference it as a DynamicResource follow each change.
    // The size is persisted per user under %APPDATA%.
    public static class FontScaler
    {
        public const double Min = 10;
        public const double Max = 24;
        public const double Default = 13;

        /// <summary>
        /// Weak references let closed windows be garbage-collected. Sweep removes the dead entries
        /// on each Attach and SetSize call.
        /// </summary>
        static readonly List<WeakReference> _owners = new List<WeakReference>();
        /// <summary>
        /// This is null until Size is first read. After that it holds the clamped value that was
        /// loaded or last set.
        /// </summary>
        static double? _size;

        public static double Size
        {
            // The file is read only on first access; later reads return the cached value.
            get { return _size ?? (_size = Load()).Value; }
        }

        // Call once per window, after InitializeComponent(), with the window itself as owner.
        public static void Attach(FrameworkElement owner)
        {
            if (owner == null) return;
            // The owner receives the current size before it is registered, so controls bound to
            // the key start at the saved size.
            owner.Resources[Keys.FontSize] = Size;
            Sweep();
            _owners.Add(new WeakReference(owner));
        }

        public static void SetSize(double size)
        {
            // Out-of-range input is clamped, not rejected: SetSize(30) stores 24 and SetSize(8)
            // stores 10.
            double v = Clamp(size);
            _size = v;
            // A failed save is swallowed, and the new size still applies for this session.
            Save(v);
            Sweep();
            foreach (WeakReference r in _owners)
            {
                var el = r.Target as FrameworkElement;
                if (el != null) el.Resources[Keys.FontSize] = v;
            }
        }

        static void Sweep()
        {
            _owners.RemoveAll(delegate(WeakReference r) { return !r.IsAlive; });
        }

        static double Clamp(double v)
        {
            return v < Min ? Min : (v > Max ? Max : v);
        }

        // Per-user settings file in the roaming profile (%APPDATA%).
        static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), BuildInfo.VendorDir, "Shared");
                // If the folder cannot be created, Save fails inside its own catch and Load falls
                // back to Default.
                try { Directory.CreateDirectory(dir); } catch { }
                return Path.Combine(dir, "FontScale.xml");
            }
        }

        static double Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    XDocument doc = XDocument.Load(FilePath);
                    XElement root = doc.Root;
                    if (root != null)
                    {
                        XAttribute attr = root.Attribute("Size");
                        // The explicit conversion yields null when the attribute is missing. A
                        // malformed value throws, which the catch below turns into Default.
                        double? v = (double?)attr;
                        if (v.HasValue)
                            return Clamp(v.Value);
                    }
                }
            }
            catch { }
            // A missing file, a missing attribute or unreadable XML all produce 13.
            return Default;
        }

        static void Save(double size)
        {
            try
            {
                var doc = new XDocument(
                    new XElement("FontScale",
                        new XAttribute("Size", Clamp(size)
                            .ToString(CultureInfo.InvariantCulture))));
                doc.Save(FilePath);
            }
            catch { }
        }
    }
}

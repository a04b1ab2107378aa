using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace QUANOVIO.IssueRecord.Services.Handlers
{
    /// <summary>
    /// Writes a 16:9 PowerPoint file (Office Open XML) from a list of slides: a cover, table
    /// slides, and issue slides with an image beside a key/value list. A slide's table goes on
    /// slides of its own after it, split into pages, and its gallery on one more slide.
    /// </summary>
    public static class MiniPptx
    {
        /// <summary>An image shown small in the lower right of every slide; skipped when the file is missing.</summary>
        public static string LogoPath;

        public class Slide
        {
            public string Title, Corner, ImagePath, PlanImagePath, TableTitle, GalleryTitle;
            public bool Cover, TableOnly;
            public List<string> Lines, TableHeader, Gallery, GalleryCaptions;
            public List<string[]> TableRows;
            /// <summary>Indices into TableRows of rows drawn as group headings.</summary>
            public HashSet<int> TableGroupRows;
            public List<KeyValuePair<string, string>> Info = new List<KeyValuePair<string, string>>();
        }

        private const long W = 12192000, H = 6858000, M = 457200;
        private const int RowsPerPage = 14;
        private const string NsA = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string NsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string NsP = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private const string RelBase = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        private const string TypeBase = "application/vnd.openxmlformats-officedocument.";

        /// <summary>One slide as written: its shapes and the images they embed.</summary>
        private sealed class Page
        {
            public readonly StringBuilder Shapes = new StringBuilder();
            public readonly List<string> Images = new List<string>();
            public int NextId = 2;
        }

        public static void Write(List<Slide> slides, string path)
        {
            var pages = new List<Page>();
            foreach (Slide s in slides ?? new List<Slide>())
            {
                if (s.Cover) pages.Add(CoverPage(s));
                else if (!s.TableOnly) pages.Add(IssuePage(s));
                if (s.TableRows != null && s.TableRows.Count > 0)
                    pages.AddRange(TablePages(s.TableOnly ? s.Title : (s.TableTitle ?? s.Title), s.Corner, s.TableHeader, s.TableRows, s.TableGroupRows));
                if (s.Gallery != null && s.Gallery.Any(g => g != null)) pages.Add(GalleryPage(s));
            }
            bool logo = !string.IsNullOrEmpty(LogoPath) && File.Exists(LogoPath);
            if (logo) foreach (Page p in pages) AddPicture(p, LogoPath, W - M - 914400, H - 502920, 914400, 365760);

            using (var zip = new ZipArchive(new FileStream(path, FileMode.Create, FileAccess.Write), ZipArchiveMode.Create))
            {
                var types = new StringBuilder("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/>"
                    + "<Default Extension=\"jpg\" ContentType=\"image/jpeg\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>"
                    + Override("/ppt/presentation.xml", "presentationml.presentation.main+xml")
                    + Override("/ppt/slideMasters/slideMaster1.xml", "presentationml.slideMaster+xml")
                    + Override("/ppt/slideLayouts/slideLayout1.xml", "presentationml.slideLayout+xml")
                    + Override("/ppt/theme/theme1.xml", "theme+xml"));
                var presRels = new StringBuilder(Rel(1, "slideMaster", "slideMasters/slideMaster1.xml"));
                var ids = new StringBuilder();
                // Each image file goes into the package once, however many slides show it.
                var media = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < pages.Count; i++)
                {
                    int n = i + 1;
                    types.Append(Override("/ppt/slides/slide" + n + ".xml", "presentationml.slide+xml"));
                    presRels.Append(Rel(n + 1, "slide", "slides/slide" + n + ".xml"));
                    ids.Append("<p:sldId id=\"" + (255 + n) + "\" r:id=\"rId" + (n + 1) + "\"/>");
                    var rels = new StringBuilder(Rel(1, "slideLayout", "../slideLayouts/slideLayout1.xml"));
                    for (int k = 0; k < pages[i].Images.Count; k++)
                    {
                        string file = pages[i].Images[k], name;
                        if (!media.TryGetValue(file, out name))
                        {
                            name = "image" + (media.Count + 1) + Path.GetExtension(file).ToLowerInvariant();
                            zip.CreateEntryFromFile(file, "ppt/media/" + name);
                            media[file] = name;
                        }
                        rels.Append(Rel(k + 2, "image", "../media/" + name));
                    }
                    Entry(zip, "ppt/slides/slide" + n + ".xml", "<p:sld xmlns:a=\"" + NsA + "\" xmlns:r=\"" + NsR + "\" xmlns:p=\"" + NsP + "\"><p:cSld>"
                        + Tree(pages[i].Shapes.ToString()) + "</p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
                    Entry(zip, "ppt/slides/_rels/slide" + n + ".xml.rels", Rels(rels.ToString()));
                }
                presRels.Append(Rel(pages.Count + 2, "theme", "theme/theme1.xml"));
                Entry(zip, "[Content_Types].xml", types + "</Types>");
                Entry(zip, "_rels/.rels", Rels(Rel(1, "officeDocument", "ppt/presentation.xml")));
                Entry(zip, "ppt/presentation.xml", "<p:presentation xmlns:a=\"" + NsA + "\" xmlns:r=\"" + NsR + "\" xmlns:p=\"" + NsP + "\">"
                    + "<p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>"
                    + (ids.Length > 0 ? "<p:sldIdLst>" + ids + "</p:sldIdLst>" : "")
                    + "<p:sldSz cx=\"" + W + "\" cy=\"" + H + "\"/><p:notesSz cx=\"" + H + "\" cy=\"" + W + "\"/></p:presentation>");
                Entry(zip, "ppt/_rels/presentation.xml.rels", Rels(presRels.ToString()));
                Entry(zip, "ppt/slideMasters/slideMaster1.xml", "<p:sldMaster xmlns:a=\"" + NsA + "\" xmlns:r=\"" + NsR + "\" xmlns:p=\"" + NsP + "\"><p:cSld>"
                    + Tree("") + "</p:cSld><p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\""
                    + " accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>"
                    + "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>");
                Entry(zip, "ppt/slideMasters/_rels/slideMaster1.xml.rels", Rels(Rel(1, "slideLayout", "../slideLayouts/slideLayout1.xml") + Rel(2, "theme", "../theme/theme1.xml")));
                Entry(zip, "ppt/slideLayouts/slideLayout1.xml", "<p:sldLayout xmlns:a=\"" + NsA + "\" xmlns:r=\"" + NsR + "\" xmlns:p=\"" + NsP + "\" type=\"blank\" preserve=\"1\">"
                    + "<p:cSld name=\"Blank\">" + Tree("") + "</p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
                Entry(zip, "ppt/slideLayouts/_rels/slideLayout1.xml.rels", Rels(Rel(1, "slideMaster", "../slideMasters/slideMaster1.xml")));
                Entry(zip, "ppt/theme/theme1.xml", Theme());
            }
        }

        private static Page CoverPage(Slide s)
        {
            var p = new Page();
            AddText(p, s.Title, M, H / 2 - 1143000, W - 2 * M, 914400, 4000, true, "ctr", null);
            AddText(p, string.Join("\n", s.Lines ?? new List<string>()), M, H / 2, W - 2 * M, 1371600, 2000, false, "ctr", null);
            return p;
        }

        private static Page IssuePage(Slide s)
        {
            var p = Titled(s.Title, s.Corner);
            long top = 1051560, imgW = 7315200, infoX = M + imgW + M, infoW = W - infoX - M;
            if (s.ImagePath != null && File.Exists(s.ImagePath)) AddPicture(p, s.ImagePath, M, top, imgW, H - top - 685800);
            else AddText(p, "No image", M, top, imgW, H - top - 685800, 1800, false, "ctr", "D9D9D9");
            bool plan = s.PlanImagePath != null && File.Exists(s.PlanImagePath);
            AddText(p, string.Join("\n", s.Info.Select(kv => kv.Key + ": " + kv.Value)), infoX, top, infoW, plan ? 2743200 : H - top - 685800, 1400, false, "l", null);
            if (plan) AddPicture(p, s.PlanImagePath, infoX, top + 2834640, infoW, H - top - 2834640 - 685800);
            return p;
        }

        private static IEnumerable<Page> TablePages(string title, string corner, List<string> header, List<string[]> rows, HashSet<int> groupRows)
        {
            int pageCount = (rows.Count + RowsPerPage - 1) / RowsPerPage;
            int cols = Math.Max(header?.Count ?? 0, rows.Max(r => r?.Length ?? 0));
            // Column widths follow the longest text in each column, within limits.
            var weight = new double[cols];
            for (int c = 0; c < cols; c++)
                weight[c] = Math.Min(30, Math.Max(4, rows.Select(r => r != null && c < r.Length ? (r[c] ?? "").Length : 0)
                    .Concat(new[] { header != null && c < header.Count ? (header[c] ?? "").Length : 0 }).Max()));
            long width = W - 2 * M, rowH = 370840;
            for (int page = 0; page < pageCount; page++)
            {
                var p = Titled(pageCount > 1 ? title + " (" + (page + 1) + "/" + pageCount + ")" : title, corner);
                var grid = new StringBuilder();
                foreach (double w in weight) grid.Append("<a:gridCol w=\"" + (long)(width * w / weight.Sum()) + "\"/>");
                var body = new StringBuilder();
                if (header != null) body.Append(TableRow(header.ToArray(), cols, rowH, "404040", "FFFFFF", true));
                for (int i = page * RowsPerPage; i < Math.Min(rows.Count, (page + 1) * RowsPerPage); i++)
                {
                    bool group = groupRows != null && groupRows.Contains(i);
                    body.Append(TableRow(rows[i] ?? new string[0], cols, rowH, group ? "DDEBF7" : null, "000000", group));
                }
                p.Shapes.Append("<p:graphicFrame><p:nvGraphicFramePr><p:cNvPr id=\"" + p.NextId++ + "\" name=\"Table\"/><p:cNvGraphicFramePr>"
                    + "<a:graphicFrameLocks noGrp=\"1\"/></p:cNvGraphicFramePr><p:nvPr/></p:nvGraphicFramePr>" + Xfrm("p", M, 1051560, width, rowH)
                    + "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/table\"><a:tbl><a:tblPr firstRow=\"1\"/>"
                    + "<a:tblGrid>" + grid + "</a:tblGrid>" + body + "</a:tbl></a:graphicData></a:graphic></p:graphicFrame>");
                yield return p;
            }
        }

        private static Page GalleryPage(Slide s)
        {
            var p = Titled(s.GalleryTitle ?? s.Title, s.Corner);
            long gap = 182880, w = (W - 2 * M - gap * (s.Gallery.Count - 1)) / Math.Max(1, s.Gallery.Count);
            for (int i = 0; i < s.Gallery.Count; i++)
            {
                long x = M + i * (w + gap);
                if (s.Gallery[i] != null && File.Exists(s.Gallery[i])) AddPicture(p, s.Gallery[i], x, 1143000, w, 4114800);
                else AddText(p, "No image", x, 1143000, w, 4114800, 1600, false, "ctr", "D9D9D9");
                string caption = s.GalleryCaptions != null && i < s.GalleryCaptions.Count ? s.GalleryCaptions[i] : null;
                AddText(p, caption, x, 5349240, w, 457200, 1400, false, "ctr", null);
            }
            return p;
        }

        private static Page Titled(string title, string corner)
        {
            var p = new Page();
            AddText(p, title, M, 228600, W - 2 * M - 2286000, 640080, 2800, true, "l", null);
            AddText(p, corner, W - M - 2286000, 228600, 2286000, 640080, 1200, false, "r", null);
            return p;
        }

        private static void AddText(Page p, string text, long x, long y, long cx, long cy, int size, bool bold, string align, string fill)
        {
            if (string.IsNullOrEmpty(text) && fill == null) return;
            var paras = new StringBuilder();
            foreach (string line in (text ?? "").Split('\n'))
                paras.Append("<a:p><a:pPr algn=\"" + align + "\"/>" + Run(line, size, bold, "000000") + "</a:p>");
            p.Shapes.Append("<p:sp><p:nvSpPr><p:cNvPr id=\"" + p.NextId++ + "\" name=\"Text\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr><p:spPr>"
                + Xfrm("a", x, y, cx, cy) + "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom>" + (fill != null ? Fill(fill) : "")
                + "</p:spPr><p:txBody><a:bodyPr wrap=\"square\" anchor=\"" + (fill != null ? "ctr" : "t") + "\"><a:normAutofit/></a:bodyPr><a:lstStyle/>" + paras + "</p:txBody></p:sp>");
        }

        /// <summary>Fits the image in the box, keeping a PNG's proportions, centred.</summary>
        private static void AddPicture(Page p, string file, long x, long y, long cx, long cy)
        {
            int pw, ph;
            if (PngSize(file, out pw, out ph))
            {
                double scale = Math.Min((double)cx / pw, (double)cy / ph);
                long w = (long)(pw * scale), h = (long)(ph * scale);
                x += (cx - w) / 2; y += (cy - h) / 2; cx = w; cy = h;
            }
            p.Images.Add(file);
            p.Shapes.Append("<p:pic><p:nvPicPr><p:cNvPr id=\"" + p.NextId++ + "\" name=\"Picture\"/><p:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></p:cNvPicPr><p:nvPr/></p:nvPicPr>"
                + "<p:blipFill><a:blip r:embed=\"rId" + (p.Images.Count + 1) + "\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill><p:spPr>"
                + Xfrm("a", x, y, cx, cy) + "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>");
        }

        private static bool PngSize(string file, out int width, out int height)
        {
            width = height = 0;
            try
            {
                var b = new byte[24];
                using (var f = File.OpenRead(file))
                    if (f.Read(b, 0, 24) < 24 || b[1] != 'P' || b[2] != 'N' || b[3] != 'G') return false;
                width = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                height = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                return width > 0 && height > 0;
            }
            catch { return false; }
        }

        private static string TableRow(string[] cells, int cols, long height, string fill, string color, bool bold)
        {
            var sb = new StringBuilder("<a:tr h=\"" + height + "\">");
            for (int c = 0; c < cols; c++)
                sb.Append("<a:tc><a:txBody><a:bodyPr/><a:lstStyle/><a:p>" + Run(c < cells.Length ? cells[c] : "", 1100, bold, color)
                    + "</a:p></a:txBody><a:tcPr>" + (fill != null ? Fill(fill) : "") + "</a:tcPr></a:tc>");
            return sb + "</a:tr>";
        }

        private static string Run(string text, int size, bool bold, string color) =>
            "<a:r><a:rPr lang=\"en-US\" sz=\"" + size + "\"" + (bold ? " b=\"1\"" : "") + " dirty=\"0\">" + Fill(color) + "</a:rPr><a:t>" + Esc(text) + "</a:t></a:r>";

        private static string Fill(string rgb) => "<a:solidFill><a:srgbClr val=\"" + rgb + "\"/></a:solidFill>";

        private static string Xfrm(string prefix, long x, long y, long cx, long cy) =>
            "<" + prefix + ":xfrm><a:off x=\"" + x + "\" y=\"" + y + "\"/><a:ext cx=\"" + cx + "\" cy=\"" + cy + "\"/></" + prefix + ":xfrm>";

        private static string Tree(string shapes) =>
            "<p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>" + shapes + "</p:spTree>";

        private static string Override(string part, string type) => "<Override PartName=\"" + part + "\" ContentType=\"" + TypeBase + type + "\"/>";

        private static string Rel(int id, string type, string target) => "<Relationship Id=\"rId" + id + "\" Type=\"" + RelBase + type + "\" Target=\"" + target + "\"/>";

        private static string Rels(string rels) => "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + rels + "</Relationships>";

        /// <summary>Escapes markup and drops the control characters XML can't hold.</summary>
        private static string Esc(string text) =>
            System.Security.SecurityElement.Escape(new string((text ?? "").Where(ch => ch >= ' ' || ch == '\t').ToArray()));

        private static void Entry(ZipArchive zip, string name, string xml)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }

        private static string Theme()
        {
            string colors = "<a:dk1><a:srgbClr val=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1><a:dk2><a:srgbClr val=\"44546A\"/></a:dk2>"
                + "<a:lt2><a:srgbClr val=\"E7E6E6\"/></a:lt2>";
            string[] accents = { "4472C4", "ED7D31", "A5A5A5", "FFC000", "5B9BD5", "70AD47" };
            for (int i = 0; i < accents.Length; i++) colors += "<a:accent" + (i + 1) + "><a:srgbClr val=\"" + accents[i] + "\"/></a:accent" + (i + 1) + ">";
            colors += "<a:hlink><a:srgbClr val=\"0563C1\"/></a:hlink><a:folHlink><a:srgbClr val=\"954F72\"/></a:folHlink>";
            string font = "<a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
            string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
            string fills = string.Concat(Enumerable.Repeat(fill, 3));
            return "<a:theme xmlns:a=\"" + NsA + "\" name=\"Office\"><a:themeElements><a:clrScheme name=\"Office\">" + colors + "</a:clrScheme>"
                + "<a:fontScheme name=\"Office\"><a:majorFont>" + font + "</a:majorFont><a:minorFont>" + font + "</a:minorFont></a:fontScheme>"
                + "<a:fmtScheme name=\"Office\"><a:fillStyleLst>" + fills + "</a:fillStyleLst><a:lnStyleLst>"
                + string.Concat(Enumerable.Repeat("<a:ln w=\"9525\">" + fill + "</a:ln>", 3)) + "</a:lnStyleLst><a:effectStyleLst>"
                + string.Concat(Enumerable.Repeat("<a:effectStyle><a:effectLst/></a:effectStyle>", 3)) + "</a:effectStyleLst>"
                + "<a:bgFillStyleLst>" + fills + "</a:bgFillStyleLst></a:fmtScheme></a:themeElements></a:theme>";
        }
    }
}

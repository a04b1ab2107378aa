/*
 * Renders triangle meshes into 1600 by 1000 PNG images with a small software rasterizer.
 * RenderSurfaceToFile draws an oblique shaded view of the selected parts with nearby parts as
 * context. RenderPlotToFile draws a top-down plan cut to a Z range, with section lines, leader
 * balloons, callouts and a title. Both build a Viewport2 with an orthographic Camera, fill
 * PixelBuffers through RasterizeGroup, then call Composite to shade, outline and blend each buffer
 * into a packed color array. SavePng turns that array into a bitmap, can draw a WPF overlay on
 * top, and encodes the result as PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Geometry;

namespace CheckBoxSelection {
    internal static class SurfaceRenderer {
        /// <summary>
        /// Image size; the 1600 and 1000 literals used throughout (pixel index y * 1600 + x,
        /// projection centre 800, 500) are these same dimensions.
        /// </summary>
        public const int ImageWidth = 1600;
        public const int ImageHeight = 1000;
        /// <summary>
        /// Matches the 44 px balloon radius in DrawLeaders; the margins below frame the plot, and
        /// 116 + 1460 = 1576 and 116 + 806 = 922 give FrameRight and FrameBottom, the frame values
        /// RenderPlotToFile and DrawLeaders pass as literals.
        /// </summary>
        private const double BalloonRadius = 44.0;
        private const double MarginLeft = 116.0;
        private const double MarginTop = 116.0;
        private const double MarginSide = 116.0;
        private const double FrameRight = 1576.0;
        private const double FrameBottom = 922.0;

        /// <summary>
        /// Vertices are read by byte offset: each vertex takes 20 bytes, with X, Y and Z floats at
        /// offsets 0, 4 and 8 and a packed color at 12, so vertex 3's Y sits at 3 * 20 + 4 = 64.
        /// </summary>
        private static float ReadFloat(ChunkedBuffer buffer, long offset) {
            return buffer.ReadSingle(offset);
        }

        /// <summary>
        /// Rasterizes one part's triangles into target, keeping per pixel the nearest surface. The
        /// part's triangles run from GroupOffsets[part] for GroupCounts[part] entries of the flat
        /// index list, three vertex indices each. With a null color each triangle takes the packed
        /// color of its first vertex; otherwise every pixel gets color. Both windings are drawn,
        /// since dividing by the signed area normalizes the weights either way.
        /// </summary>
        private static void RasterizeGroup(Viewport2 view, int part, PixelBuffer target, uint? color) {
            var mesh = view.Mesh;
            var first = mesh.GroupOffsets[part];
            var count = mesh.GroupCounts[part];
            var vertices = mesh.Vertices;
            for (var tri = first; tri < first + count; tri++) {
                var i0 = (int) mesh.Triangles[tri * 3];
                var i1 = (int) mesh.Triangles[tri * 3 + 1];
                var i2 = (int) mesh.Triangles[tri * 3 + 2];
                double x0 = ReadFloat(vertices, i0 * 20L + 0);
                double y0 = ReadFloat(vertices, i0 * 20L + 4);
                double z0 = ReadFloat(vertices, i0 * 20L + 8);
                double x1 = ReadFloat(vertices, i1 * 20L + 0);
                double y1 = ReadFloat(vertices, i1 * 20L + 4);
                double z1 = ReadFloat(vertices, i1 * 20L + 8);
                double x2 = ReadFloat(vertices, i2 * 20L + 0);
                double y2 = ReadFloat(vertices, i2 * 20L + 4);
                double z2 = ReadFloat(vertices, i2 * 20L + 8);
                // Whole-triangle Z culling: skip only when all three Z values lie above DepthMax
                // or all lie below DepthMin; triangles straddling a limit continue and are cut per
                // pixel further down.
                if (view.UseDepthRange && Math.Min(z0, Math.Min(z1, z2)) > view.DepthMax) {
                    continue;
                }

                if (view.UseDepthRange && Math.Max(z0, Math.Max(z1, z2)) < view.DepthMin) {
                    continue;
                }

                // Face normal from the cross product of two edges; a near-zero length means a
                // degenerate triangle, skipped so no pixel gets a NaN normal.
                var e1x = x1 - x0;
                var e1y = y1 - y0;
                var e1z = z1 - z0;
                var e2x = x2 - x0;
                var e2y = y2 - y0;
                var e2z = z2 - z0;
                var nx = e1y * e2z - e1z * e2y;
                var ny = e1z * e2x - e1x * e2z;
                var nz = e1x * e2y - e1y * e2x;
                var length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (length < 1e-12) {
                    continue;
                }

                nx /= length;
                ny /= length;
                nz /= length;
                var fill = color ?? vertices.ReadUInt32(i0 * 20L + 12);
                // Projection is orthographic, so screen position and depth are affine in world
                // coordinates, which lets the barycentric weights below interpolate depth and
                // world position linearly.
                view.ViewCamera.Project(x0, y0, z0, out var sx0, out var sy0, out var sd0);
                view.ViewCamera.Project(x1, y1, z1, out var sx1, out var sy1, out var sd1);
                view.ViewCamera.Project(x2, y2, z2, out var sx2, out var sy2, out var sd2);
                // Twice the signed screen area; near-zero values (triangles seen edge-on or
                // collapsed) are skipped to avoid dividing by zero.
                var area = (sx1 - sx0) * (sy2 - sy0) - (sx2 - sx0) * (sy1 - sy0);
                if (Math.Abs(area) < 1e-9) {
                    continue;
                }

                // Screen bounding box clamped to the image; a triangle wholly off-screen gives an
                // empty box and is skipped.
                var minPx = Math.Max(0, (int) Math.Floor(Math.Min(sx0, Math.Min(sx1, sx2))));
                var maxPx = Math.Min(1600 - 1, (int) Math.Ceiling(Math.Max(sx0, Math.Max(sx1, sx2))));
                var minPy = Math.Max(0, (int) Math.Floor(Math.Min(sy0, Math.Min(sy1, sy2))));
                var maxPy = Math.Min(1000 - 1, (int) Math.Ceiling(Math.Max(sy0, Math.Max(sy1, sy2))));
                if (minPx > maxPx || minPy > maxPy) {
                    continue;
                }

                var inverseArea = 1.0 / area;
                for (var py = minPy; py <= maxPy; py++) {
                    var cy = py + 0.5;
                    for (var px = minPx; px <= maxPx; px++) {
                        var cx = px + 0.5;
                        // Barycentric weights at the pixel centre, each an edge function over the
                        // area. Example: corners (0,0), (10,0), (0,10) give area 100; centre
                        // (2.5,2.5) gives w0 = (7.5 * 7.5 - 2.5 * 2.5) / 100 = 0.5, w1 = 0.25, w2
                        // = 0.25. The small negative tolerance keeps pixels lying exactly on an
                        // edge.
                        var w0 = ((sx1 - cx) * (sy2 - cy) - (sx2 - cx) * (sy1 - cy)) * inverseArea;
                        var w1 = ((sx2 - cx) * (sy0 - cy) - (sx0 - cx) * (sy2 - cy)) * inverseArea;
                        var w2 = 1.0 - w0 - w1;
                        if (w0 < -1e-6 || w1 < -1e-6 || w2 < -1e-6) {
                            continue;
                        }

                        var index = py * 1600 + px;
                        var depth = (float) (w0 * sd0 + w1 * sd1 + w2 * sd2);
                        // Smaller depth is nearer. With ReferenceDepth set, a pixel is kept only
                        // when it is nearer than the reference by more than 0.0001, so a context
                        // pass draws only what lies in front of the already drawn selection, or
                        // where the reference is still float.MaxValue.
                        if (depth >= target.Depth[index] ||
                            view.ReferenceDepth != null && depth >= view.ReferenceDepth[index] - 0.0001f) {
                            continue;
                        }

                        // The world point under the pixel is rebuilt from the same weights and
                        // tested against the clip box and the Z range, cutting straddling
                        // triangles at pixel precision; nothing is written unless these tests pass
                        // as well as the depth test.
                        if (view.UseClipBox || view.UseDepthRange) {
                            var wx = w0 * x0 + w1 * x1 + w2 * x2;
                            var wy = w0 * y0 + w1 * y1 + w2 * y2;
                            var wz = w0 * z0 + w1 * z1 + w2 * z2;
                            if (view.UseClipBox && (wx < view.ClipMinX || wx > view.ClipMaxX || wy < view.ClipMinY ||
                                                    wy > view.ClipMaxY || wz < view.ClipMinZ ||
                                                    wz > view.ClipMaxZ) ||
                                view.UseDepthRange && (wz > view.DepthMax || wz < view.DepthMin)) {
                                continue;
                            }

                            target.Depth[index] = depth;
                            target.ObjectIds[index] = part;
                            target.Colors[index] = fill;
                            target.NormalX[index] = (float) nx;
                            target.NormalY[index] = (float) ny;
                            target.NormalZ[index] = (float) nz;
                        } else {
                            target.Depth[index] = depth;
                            target.ObjectIds[index] = part;
                            target.Colors[index] = fill;
                            target.NormalX[index] = (float) nx;
                            target.NormalY[index] = (float) ny;
                            target.NormalZ[index] = (float) nz;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shades one PixelBuffer and blends it into image. Empty pixels (id below zero) leave the
        /// image untouched; others get a lit color or, on an outline, an edge color, then are mixed
        /// with the existing pixel by opacity. depthTolerance is the depth jump between neighbours,
        /// in world units, that counts as an edge.
        /// </summary>
        private static void Composite(Viewport2 view, PixelBuffer buffer, uint[] image, double opacity,
            Func<int, bool> isSelected, uint edgeColor, uint selectedEdgeColor, double depthTolerance) {
            var camera = view.ViewCamera;
            // Light direction built from the camera axes, mostly toward the viewer and tilted up
            // and right, so it follows any camera orientation.
            double lightX = -camera.ForwardX * 0.75 + camera.UpX * 0.45 + camera.RightX * 0.30;
            double lightY = -camera.ForwardY * 0.75 + camera.UpY * 0.45 + camera.RightY * 0.30;
            double lightZ = -camera.ForwardZ * 0.75 + camera.UpZ * 0.45 + camera.RightZ * 0.30;
            var lightLength = Math.Sqrt(lightX * lightX + lightY * lightY + lightZ * lightZ);
            lightX /= lightLength;
            lightY /= lightLength;
            lightZ /= lightLength;
            for (var y = 0; y < 1000; y++) {
                for (var x = 0; x < 1600; x++) {
                    var index = y * 1600 + x;
                    var id = buffer.ObjectIds[index];
                    if (id < 0) {
                        continue;
                    }

                    // The absolute dot product lights both sides of a face alike, matching the
                    // winding-agnostic rasterizer. Shade runs from 0.45 edge-on to 1.0 facing the
                    // light; a red channel of 200 at facing 0.5 becomes 200 * 0.725 = 145.
                    var facing = Math.Abs(buffer.NormalX[index] * lightX + buffer.NormalY[index] * lightY +
                                          buffer.NormalZ[index] * lightZ);
                    var shade = 0.45 + 0.55 * facing;
                    var fill = buffer.Colors[index];
                    var red = (fill & 0xFF) * shade;
                    var green = (fill >> 8 & 0xFF) * shade;
                    var blue = (fill >> 16 & 0xFF) * shade;
                    var isEdge = false;
                    // Outline test against the right neighbour, then the one below; pixels in the
                    // last column or row skip the missing one. An edge is a neighbour of another
                    // part or empty, a depth jump above depthTolerance, or a normal dot product
                    // below 0.92, marking a crease.
                    for (var step = 0; step < 2 && !isEdge; step++) {
                        var neighborX = step == 0 ? x + 1 : x;
                        var neighborY = step == 0 ? y : y + 1;
                        if (neighborX >= 1600 || neighborY >= 1000) {
                            continue;
                        }

                        var neighbor = neighborY * 1600 + neighborX;
                        if (buffer.ObjectIds[neighbor] != id) {
                            isEdge = true;
                            break;
                        }

                        if (Math.Abs(buffer.Depth[neighbor] - buffer.Depth[index]) > depthTolerance) {
                            isEdge = true;
                            break;
                        }

                        if (Math.Abs(buffer.NormalX[neighbor] * buffer.NormalX[index] +
                                     buffer.NormalY[neighbor] * buffer.NormalY[index] +
                                     buffer.NormalZ[neighbor] * buffer.NormalZ[index]) < 0.92) {
                            isEdge = true;
                        }
                    }

                    if (isEdge) {
                        var lineColor = isSelected(id) ? selectedEdgeColor : edgeColor;
                        red = lineColor & 0xFF;
                        green = lineColor >> 8 & 0xFF;
                        blue = lineColor >> 16 & 0xFF;
                    }

                    // Linear blend toward the existing pixel: background 255, new value 100 and
                    // opacity 0.4 give 255 + (100 - 255) * 0.4 = 193. Alpha is forced opaque.
                    var background = image[index];
                    var backRed = (background & 0xFF);
                    var backGreen = (background >> 8 & 0xFF);
                    var backBlue = (background >> 16 & 0xFF);
                    red = backRed + (red - backRed) * opacity;
                    green = backGreen + (green - backGreen) * opacity;
                    blue = backBlue + (blue - backBlue) * opacity;
                    image[index] = (uint) (ClampByte(red) | ClampByte(green) << 8 | ClampByte(blue) << 16 | 0xFF000000);
                }
            }
        }

        /// <summary>
        /// Clamps to 0..255; in-range values are truncated, not rounded, so 254.9 gives 254.
        /// </summary>
        private static int ClampByte(double value) {
            if (value < 0) {
                return 0;
            }

            return value > 255 ? 255 : (int) value;
        }

        /// <summary>
        /// Lightens every drawn pixel of an unselected part toward white: each channel becomes c *
        /// 0.55 + 115, so 0 becomes 115 and 200 becomes 225, while 255 gives 255.25, which the byte
        /// cast truncates to 255.
        /// </summary>
        private static void DimUnselected(PixelBuffer buffer, Func<int, bool> isSelected) {
            for (var index = 0; index < buffer.Colors.Length; index++) {
                var id = buffer.ObjectIds[index];
                if (id < 0 || isSelected(id)) {
                    continue;
                }

                var fill = buffer.Colors[index];
                buffer.Colors[index] = PackColor((byte) ((fill & 0xFF) * 0.55 + 115),
                    (byte) ((fill >> 8 & 0xFF) * 0.55 + 115),
                    (byte) ((fill >> 16 & 0xFF) * 0.55 + 115));
            }
        }

        /// <summary>
        /// Red goes in the low byte and alpha 0xFF in the top byte; SavePng unpacks this same
        /// layout.
        /// </summary>
        private static uint PackColor(byte red, byte green, byte blue) {
            return (uint) (red | green << 8 | blue << 16 | 0xFF000000);
        }

        /// <summary>
        /// Inclusive overlap test of two axis-aligned boxes on all three axes; boxes that only
        /// touch count as intersecting.
        /// </summary>
        private static bool IntersectsBox(PartBounds bounds, double minX, double minY, double minZ, double maxX,
            double maxY, double maxZ) {
            return bounds.MaxX >= minX && bounds.MinX <= maxX &&
                   bounds.MaxY >= minY && bounds.MinY <= maxY &&
                   bounds.MaxZ >= minZ && bounds.MinZ <= maxZ;
        }

        /// <summary>
        /// Renders a shaded view of the selected parts, with the surrounding parts in their box blended in at
        /// <paramref name="contextOpacity"/>, and writes it to <paramref name="path"/> as a PNG.
        /// </summary>
        public static string RenderSurfaceToFile(MeshModel mesh, HashSet<int> selection, Color color,
            double contextOpacity, string path) {
            // Union of the selected parts' bounds. A part whose MaxX is below MinX counts as
            // having no geometry and is left out; if every part is like that, or selection is
            // empty, minX stays double.MaxValue and the method returns null without writing a
            // file.
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var minZ = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var maxZ = double.MinValue;
            foreach (var part in selection) {
                var bounds = mesh.Bounds[part];
                if (bounds.MaxX < bounds.MinX) {
                    continue;
                }

                minX = Math.Min(minX, bounds.MinX);
                minY = Math.Min(minY, bounds.MinY);
                minZ = Math.Min(minZ, bounds.MinZ);
                maxX = Math.Max(maxX, bounds.MaxX);
                maxY = Math.Max(maxY, bounds.MaxY);
                maxZ = Math.Max(maxZ, bounds.MaxZ);
            }

            if (minX == double.MaxValue) {
                return null;
            }

            // The box is padded on each side by 30 percent of its largest extent, but never by
            // less than the fixed floor; a selection 20 units long gets 6 units each side. This
            // padded box limits what is drawn, so it decides how much context appears.
            var margin = Math.Max(3.2808398950131235, 0.3 * Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ)));
            var view = new Viewport2();
            view.Mesh = mesh;
            // Oblique view along (-1, 1, -1): LookAt derives right as (1, 1, 0) / sqrt 2 and up as
            // (-1, 1, 2) / sqrt 6, so up leans toward positive Z and the scene is seen from above.
            view.ViewCamera = Camera.LookAt(-1, 1, -1);
            view.UseClipBox = true;
            view.ClipMinX = minX - margin;
            view.ClipMinY = minY - margin;
            view.ClipMinZ = minZ - margin;
            view.ClipMaxX = maxX + margin;
            view.ClipMaxY = maxY + margin;
            view.ClipMaxZ = maxZ + margin;
            view.ViewCamera.CenterX = (view.ClipMinX + view.ClipMaxX) / 2;
            view.ViewCamera.CenterY = (view.ClipMinY + view.ClipMaxY) / 2;
            view.ViewCamera.CenterZ = (view.ClipMinZ + view.ClipMaxZ) / 2;
            var extentX = 0.0;
            var extentY = 0.0;
            // Projects the eight clip box corners onto the right and up axes and keeps the largest
            // distance from the centre, the half-size the box needs on screen.
            for (var corner = 0; corner < 8; corner++) {
                var cornerX = (corner & 1) == 0 ? view.ClipMinX : view.ClipMaxX;
                var cornerY = (corner & 2) == 0 ? view.ClipMinY : view.ClipMaxY;
                var cornerZ = (corner & 4) == 0 ? view.ClipMinZ : view.ClipMaxZ;
                var dx = cornerX - view.ViewCamera.CenterX;
                var dy = cornerY - view.ViewCamera.CenterY;
                var dz = cornerZ - view.ViewCamera.CenterZ;
                extentX = Math.Max(extentX,
                    Math.Abs(dx * view.ViewCamera.RightX + dy * view.ViewCamera.RightY + dz * view.ViewCamera.RightZ));
                extentY = Math.Max(extentY,
                    Math.Abs(dx * view.ViewCamera.UpX + dy * view.ViewCamera.UpY + dz * view.ViewCamera.UpZ));
            }

            // Pixels per world unit so the box fits within 770 px of the centre horizontally and
            // 470 px vertically, leaving 30 px of each half-size free. Example: extentX 10 and
            // extentY 5 give min(77, 94) = 77. The 1e-6 floor avoids dividing by zero for a flat
            // box.
            view.ViewCamera.Scale = Math.Min(770.0 / Math.Max(extentX, 1e-6), 470.0 / Math.Max(extentY, 1e-6));
            var image = new uint[(int) (1600L * 1000)];
            for (var index = 0; index < image.Length; index++) {
                image[index] = PackColor(0xFF, (byte) 255, (byte) 255);
            }

            var fill = PackColor(color.R, color.G, color.B);
            // Outline color for selected parts: the fill darkened to 45 percent per channel.
            var selectedEdge = PackColor((byte) (color.R * 0.45), (byte) (color.G * 0.45), (byte) (color.B * 0.45));
            var edge = PackColor(0x5A, (byte) 90, (byte) 90);
            // Depth-jump threshold for outlines: 2 percent of the largest clip box side.
            var depthTolerance = 0.02 *
                                 Math.Max(view.ClipMaxX - view.ClipMinX,
                                     Math.Max(view.ClipMaxY - view.ClipMinY,
                                         view.ClipMaxZ - view.ClipMinZ));
            Func<int, bool> isSelected = part => selection.Contains(part);
            var context = new List<int>();
            // Context is every unselected part whose bounds touch the padded clip box; Bounds
            // indices are the same part ids used by GroupOffsets and GroupCounts.
            for (var part = 0; part < mesh.Bounds.Count; part++) {
                if (!selection.Contains(part) && IntersectsBox(mesh.Bounds[part], view.ClipMinX, view.ClipMinY,
                        view.ClipMinZ, view.ClipMaxX, view.ClipMaxY, view.ClipMaxZ)) {
                    context.Add(part);
                }
            }

            // Selected parts are drawn first in the single requested color. At context opacity
            // 0.99 or more the context parts go into the same buffer in their own vertex colors,
            // so the shared depth test hides whichever surface is behind.
            var buffer = new PixelBuffer();
            foreach (var part in selection) {
                RasterizeGroup(view, part, buffer, fill);
            }

            if (contextOpacity >= 0.99) {
                foreach (var part in context) {
                    RasterizeGroup(view, part, buffer, null);
                }
            }

            // Pixels of unselected parts, present here only when context shares this buffer, are
            // lightened; the buffer is then composited fully opaque onto the white image.
            DimUnselected(buffer, isSelected);
            Composite(view, buffer, image, 1.0, isSelected, edge, selectedEdge, depthTolerance);
            // For partial opacity the context gets its own buffer, filtered by the selection's
            // depth, so only context in front of the selected surface or where no selection was
            // drawn is blended in at contextOpacity. At 0.01 or less the context is not drawn.
            if (contextOpacity > 0.01 && contextOpacity < 0.99) {
                var contextBuffer = new PixelBuffer();
                view.ReferenceDepth = buffer.Depth;
                foreach (var part in context) {
                    RasterizeGroup(view, part, contextBuffer, null);
                }

                // ReferenceDepth is cleared right after the context pass so the view stops
                // filtering by the selection's depth.
                view.ReferenceDepth = null;
                DimUnselected(contextBuffer, isSelected);
                Composite(view, contextBuffer, image, contextOpacity, isSelected, edge, selectedEdge, depthTolerance);
            }

            SavePng(image, null, path);
            return path;
        }

        /// <summary>
        /// Renders a plan of the plot area with the selected parts in the given color, the surrounding parts in
        /// gray with their section lines at the top of the range, the leader balloons, the labelled callouts and
        /// the title, and writes it to <paramref name="path"/> as a PNG.
        /// </summary>
        public static string RenderPlotToFile(MeshModel mesh, HashSet<int> selection, Color color, PlotData plot,
            string path) {
            // Plan view: the camera looks along -Z, for which LookAt falls back to right = +X and
            // up = +Y, so world X maps to screen right, world Y to screen up, and Z changes only
            // depth.
            var centerX = (plot.MinX + plot.MaxX) / 2;
            var centerY = (plot.MinY + plot.MaxY) / 2;
            var halfWidth = (plot.MaxX - plot.MinX) / 2;
            var halfHeight = (plot.MaxY - plot.MinY) / 2;
            // The frame is the 1460 by 806 rectangle from (116, 116) to (1576, 922); its centre
            // (846, 519) is off the image centre because the margins differ.
            const double frameWidth = 1460.0;
            const double frameHeight = 806.0;
            const double frameCenterX = 846.0;
            const double frameCenterY = 519.0;
            var view = new Viewport2();
            view.Mesh = mesh;
            view.ViewCamera = Camera.LookAt(0, 0, -1);
            view.UseDepthRange = true;
            view.DepthMin = plot.MinZ;
            view.DepthMax = plot.MaxZ;
            // Scale fits the plot rectangle into the frame, and the centre shift puts the plot
            // centre on the frame centre. Example: a plot 100 by 50 gives min(730 / 50, 403 / 25)
            // = 14.6 px per unit, and Project then maps the plot centre to 800 + 46 = 846 and 500
            // + 19 = 519. CenterZ one unit above MaxZ keeps depths in range positive.
            view.ViewCamera.Scale = Math.Min(frameWidth / 2 / halfWidth, frameHeight / 2 / halfHeight);
            view.ViewCamera.CenterX = centerX - (frameCenterX - 800) / view.ViewCamera.Scale;
            view.ViewCamera.CenterY = centerY + (frameCenterY - 500) / view.ViewCamera.Scale;
            view.ViewCamera.CenterZ = plot.MaxZ + 1;
            // World rectangle seen by the whole image, used to pick context parts; halfWidth is
            // then reused as the frame's world half-width for the outline depth tolerance.
            var left = view.ViewCamera.CenterX - 800.0 / view.ViewCamera.Scale;
            var right = view.ViewCamera.CenterX + 800.0 / view.ViewCamera.Scale;
            var bottom = view.ViewCamera.CenterY - 500.0 / view.ViewCamera.Scale;
            var top = view.ViewCamera.CenterY + 500.0 / view.ViewCamera.Scale;
            halfWidth = 730.0 / view.ViewCamera.Scale;
            var image = new uint[(int) (1600L * 1000)];
            for (var index = 0; index < image.Length; index++) {
                image[index] = PackColor(0xFF, (byte) 255, (byte) 255);
            }

            var fill = PackColor(color.R, color.G, color.B);
            var selectedEdge = PackColor((byte) (color.R * 0.45), (byte) (color.G * 0.45), (byte) (color.B * 0.45));
            Func<int, bool> isSelected = part => selection.Contains(part);
            var context = new List<int>();
            // Context is each unselected part whose bounds reach the visible area and the Z range
            // and that the optional Filter accepts.
            for (var part = 0; part < mesh.Bounds.Count; part++) {
                if (selection.Contains(part) ||
                    !IntersectsBox(mesh.Bounds[part], left, bottom, plot.MinZ, right, top, plot.MaxZ) ||
                    plot.Filter != null && !plot.Filter(part)) {
                    continue;
                }

                context.Add(part);
            }

            var contextBuffer = new PixelBuffer();
            foreach (var part in context) {
                RasterizeGroup(view, part, contextBuffer, null);
            }

            // Context pixels become light grays: brightness 0.3 R + 0.59 G + 0.11 B is compressed
            // by * 0.35 + 160 into 160..249, so brightness 100 gives 195.
            for (var index = 0; index < contextBuffer.Colors.Length; index++) {
                if (contextBuffer.ObjectIds[index] < 0) {
                    continue;
                }

                var source = contextBuffer.Colors[index];
                var gray = (int) (((source & 0xFF) * 0.3 + (source >> 8 & 0xFF) * 0.59 +
                                   (source >> 16 & 0xFF) * 0.11) *
                                  0.35 + 160);
                contextBuffer.Colors[index] = PackColor((byte) ClampByte(gray), (byte) ClampByte(gray),
                    (byte) ClampByte(gray));
            }

            Composite(view, contextBuffer, image, 1.0, isSelected, PackColor((byte) 150, (byte) 150, (byte) 150),
                selectedEdge, 0.05 * halfWidth);
            // The selection uses a second viewport with the same camera but no Z range or clip
            // box, and a fresh buffer, so selected parts appear whole and are painted over the
            // context regardless of depth.
            var selectionBuffer = new PixelBuffer();
            var selectionView = new Viewport2();
            selectionView.Mesh = mesh;
            selectionView.ViewCamera = view.ViewCamera;
            foreach (var part in selection) {
                RasterizeGroup(selectionView, part, selectionBuffer, fill);
            }

            Composite(selectionView, selectionBuffer, image, 1.0, isSelected,
                PackColor((byte) 60, (byte) 60, (byte) 60), selectedEdge, 0.05 * halfWidth);
            // Section lines are cut from the context parts only, at the top of the Z range.
            var contourSegments = new List<double[]>();
            foreach (var part in context) {
                CollectSectionSegments(mesh, part, plot.MaxZ, view.ViewCamera, contourSegments);
            }

            // Vector overlay that SavePng draws over the raster image. Contours come first and are
            // hidden outside the frame by the four white margin bands; leaders, callouts and the
            // title come after the bands so they can reach into the margins.
            void DrawOverlay(DrawingContext dc) {
                var contourPen = new Pen(new SolidColorBrush(Color.FromRgb(30, 30, 30)), 3.2);
                contourPen.Freeze();
                foreach (var segment in contourSegments) {
                    dc.DrawLine(contourPen, new Point(segment[0], segment[1]),
                        new Point(segment[2], segment[3]));
                }

                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 1600, 116));
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 116, 1000));
                dc.DrawRectangle(Brushes.White, null, new Rect(1576, 0, 24, 1000));
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 922, 1600, 78));
                var framePen = new Pen(
                    new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                    1.5);
                framePen.Freeze();
                dc.DrawRectangle(null, framePen,
                    new Rect(116, 116, 1460, 806));
                DrawLeaders(dc, view.ViewCamera, plot.Segments);
                DrawCallouts(dc, mesh, view.ViewCamera, selection, plot.Labels, color);
                if (!string.IsNullOrEmpty(plot.Title)) {
                    var title = CreateText(plot.Title, 44.0, Brushes.Black, true);
                    // The title is right-aligned to the frame's right edge and centred vertically
                    // in the 78 px band below the frame.
                    dc.DrawText(title, new Point(1576 - title.Width, 922 + (78 - title.Height) / 2));
                }
            }

            SavePng(image, DrawOverlay, path);
            return path;
        }

        /// <summary>
        /// Cuts each triangle of one part with the horizontal plane at height and adds the
        /// projected screen segment. An edge crosses only when its ends lie strictly on opposite
        /// sides, and a segment is made only when exactly two edges cross, so a vertex exactly on
        /// the plane gives no line there.
        /// </summary>
        private static void CollectSectionSegments(MeshModel mesh, int part, double height, Camera camera,
            List<double[]> segments) {
            var first = mesh.GroupOffsets[part];
            var count = mesh.GroupCounts[part];
            var vertices = mesh.Vertices;
            var corners = new double[3][];
            for (var tri = first; tri < first + count; tri++) {
                for (var corner = 0; corner < 3; corner++) {
                    var vertex = (int) mesh.Triangles[tri * 3 + corner];
                    corners[corner] = new double[] {
                        ReadFloat(vertices, vertex * 20L + 0), ReadFloat(vertices, vertex * 20L + 4),
                        ReadFloat(vertices, vertex * 20L + 8)
                    };
                }

                var crossings = new List<double[]>(2);
                for (var edge = 0; edge < 3; edge++) {
                    var start = corners[edge];
                    var end = corners[(edge + 1) % 3];
                    if ((start[2] - height) * (end[2] - height) >= 0) {
                        continue;
                    }

                    // Interpolation parameter along the edge: from z 0 to z 10 at height 4, t is
                    // 0.4.
                    var t = (height - start[2]) / (end[2] - start[2]);
                    crossings.Add(new[] {
                        start[0] + (end[0] - start[0]) * t,
                        start[1] + (end[1] - start[1]) * t
                    });
                }

                if (crossings.Count != 2) {
                    continue;
                }

                camera.Project(crossings[0][0], crossings[0][1], height, out var x0, out var y0,
                    out _);
                camera.Project(crossings[1][0], crossings[1][1], height, out var x1, out var y1,
                    out _);
                // Segments whose screen bounding box lies wholly outside the image are dropped;
                // partly visible ones are kept whole and later masked by the margin bands.
                if (Math.Max(x0, x1) < 0 || Math.Min(x0, x1) > 1600 ||
                    Math.Max(y0, y1) < 0 || Math.Min(y0, y1) > 1000) {
                    continue;
                }

                segments.Add(new[] {x0, y0, x1, y1});
            }
        }

        /// <summary>
        /// Draws each labelled segment as a dash-dot leader with a balloon. Ends are projected at z
        /// 0, which with the plan camera changes only depth. A segment steeper on screen than wide
        /// counts as vertical and gets its balloon at the top end; otherwise at the left end.
        /// </summary>
        private static void DrawLeaders(DrawingContext dc, Camera camera, List<LabeledSegment> segments) {
            if (segments == null) {
                return;
            }

            var leaderPen = new Pen(new SolidColorBrush(Color.FromRgb(110, 110, 110)), 3.0);
            leaderPen.DashStyle = new DashStyle(new[] {12.0, 3.0, 2.0, 3.0}, 0.0);
            leaderPen.Freeze();
            var balloonPen = new Pen(new SolidColorBrush(Color.FromRgb(60, 60, 60)), 3.4);
            balloonPen.Freeze();
            foreach (var segment in segments) {
                camera.Project(segment.StartX, segment.StartY, 0, out var x0, out var y0, out _);
                camera.Project(segment.EndX, segment.EndY, 0, out var x1, out var y1, out _);
                var vertical = Math.Abs(x1 - x0) < Math.Abs(y1 - y0);
                // First test: skip the leader when its line never crosses the frame.
                if (!ClipSegment(x0, y0, x1, y1, 116.0, 116.0, 1576.0, 922.0, out _, out _)) {
                    continue;
                }

                // Second clip against the frame extended 58 px on the balloon side (top for
                // vertical, left for horizontal), which puts the balloon centre halfway into the
                // 116 px margin, its 44 px radius spanning 14 to 102 px. A horizontal leader at y
                // 500 thus ends at x 58 and x 1576.
                if (!ClipSegment(x0, y0, x1, y1, vertical ? 116.0 : 58.0,
                        vertical ? 58.0 : 116.0, 1576.0, 922.0,
                        out var clippedStart, out var clippedEnd)) {
                    continue;
                }

                dc.DrawLine(leaderPen, clippedStart, clippedEnd);
                var anchor = vertical
                    ? (clippedStart.Y < clippedEnd.Y ? clippedStart : clippedEnd)
                    : clippedStart.X < clippedEnd.X ? clippedStart : clippedEnd;
                dc.DrawEllipse(Brushes.White, balloonPen, anchor, 44.0,
                    44.0);
                // A null label falls back to a resource string; labels longer than two characters
                // use 30 instead of 38 so they fit the balloon.
                var text = CreateText(segment.Label ?? Resources.Strings.p(),
                    segment.Label != null && segment.Label.Length > 2 ? 30 : 38, Brushes.Black, true);
                dc.DrawText(text,
                    new Point(anchor.X - text.Width / 2, anchor.Y - text.Height / 2));
            }
        }

        // Liang-Barsky clip of segment (x0,y0)-(x1,y1) to the rectangle; false when fully outside
        private static bool ClipSegment(double x0, double y0, double x1, double y1, double minX, double minY,
            double maxX, double maxY, out Point start, out Point end) {
            // t is never limited to 0..1, so the returned points are where the infinite line
            // through the two points enters and leaves the rectangle. Example: (300, 500) to (400,
            // 500) against x 58..1576 gives t from -2.42 to 12.76, so start (58, 500) and end
            // (1576, 500).
            end = start = default;
            var dx = x1 - x0;
            var dy = y1 - y0;
            var tMin = double.MinValue;
            var tMax = double.MaxValue;
            if (Math.Abs(dx) < 1e-9) {
                if (x0 < minX || x0 > maxX) {
                    return false;
                }
            } else {
                var t0 = (minX - x0) / dx;
                var t1 = (maxX - x0) / dx;
                tMin = Math.Max(tMin, Math.Min(t0, t1));
                tMax = Math.Min(tMax, Math.Max(t0, t1));
            }

            if (Math.Abs(dy) < 1e-9) {
                if (y0 < minY || y0 > maxY) {
                    return false;
                }
            } else {
                var t0 = (minY - y0) / dy;
                var t1 = (maxY - y0) / dy;
                tMin = Math.Max(tMin, Math.Min(t0, t1));
                tMax = Math.Min(tMax, Math.Max(t0, t1));
            }

            // tMin stays double.MinValue only when both dx and dy are near zero, so a single point
            // always returns false.
            if (tMin > tMax || tMin == double.MinValue) {
                return false;
            }

            start = new Point(x0 + dx * tMin, y0 + dy * tMin);
            end = new Point(x0 + dx * tMax, y0 + dy * tMax);
            return true;
        }

        /// <summary>
        /// Draws a dashed box around each selected part, then a boxed label with a leader for each
        /// entry of labels, keyed by part index. When labels is null or empty nothing is drawn, not
        /// even the dashed boxes.
        /// </summary>
        private static void DrawCallouts(DrawingContext dc, MeshModel mesh, Camera camera, HashSet<int> selection,
            Dictionary<int, string> labels, Color color) {
            if (labels == null || labels.Count == 0) {
                return;
            }

            // Boxes plus leader lines, so a label reads as a callout instead of a bare text.
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            var pen = new Pen(brush, 3.0);
            pen.Freeze();
            var placed = new List<Rect>();
            var dashedPen = new Pen(brush, 3.5);
            dashedPen.DashStyle = new DashStyle(new[] {4.0, 2.0}, 0.0);
            dashedPen.Freeze();
            foreach (var part in selection) {
                var bounds = mesh.Bounds[part];
                if (bounds.MaxX < bounds.MinX) {
                    continue;
                }

                // Because the plan camera flips Y, the projected corners are reordered with Min
                // and Max before forming the box, which is then grown 16 px each way.
                camera.Project(bounds.MinX, bounds.MinY, 0, out var x0, out var y0, out _);
                camera.Project(bounds.MaxX, bounds.MaxY, 0, out var x1, out var y1, out _);
                var box = new Rect(new Point(Math.Min(x0, x1), Math.Min(y0, y1)),
                    new Point(Math.Max(x0, x1), Math.Max(y0, y1)));
                box.Inflate(16.0, 16.0);
                dc.DrawRectangle(null, dashedPen, box);
            }

            foreach (var label in labels) {
                var bounds = mesh.Bounds[label.Key];
                if (bounds.MaxX < bounds.MinX) {
                    continue;
                }

                // The label anchors at the projected centre of the part's X,Y bounds.
                camera.Project((bounds.MinX + bounds.MaxX) / 2f,
                    (bounds.MinY + bounds.MaxY) / 2f, 0, out var anchorX, out var anchorY, out _);
                var text = CreateText(label.Value ?? Resources.Strings.p(),
                    36.0, Brushes.Black, true);
                var width = text.Width + 26.0;
                var height = text.Height + 12.0;
                var chosen = Rect.Empty;

                // A handful of offset/side candidates for the callout box; the first one clear of the frame
                // and of every box already placed wins.
                foreach (var offset in new[] {
                             new[] {70, -90.0}, new[] {-70 - width, -90.0},
                             new[] {70, 60.0}, new[] {-70 - width, 60.0},
                             new[] {100, -160.0}, new[] {-100 - width, -160.0}
                         }) {
                    // Each offset gives the box's left edge relative to the anchor and its
                    // vertical centre: 70 px right or left, centred 90 px above or 60 below, then
                    // farther at 100 and 160 px. A candidate must stay inside the frame inset by 4
                    // px and clear every label box placed so far; the dashed selection boxes are
                    // not checked.
                    var candidate = new Rect(anchorX + offset[0], anchorY + offset[1] - height / 2, width, height);
                    if (candidate.Left < 120.0 || candidate.Right > 1572.0 || candidate.Top < 120.0 ||
                        candidate.Bottom > 918.0 || placed.Any(other => other.IntersectsWith(candidate))) {
                        continue;
                    }

                    chosen = candidate;
                    break;
                }

                // If all six candidates fail, the box takes the first position clamped inside the
                // frame, even if it overlaps another box.
                if (chosen.IsEmpty) {
                    chosen = new Rect(Math.Min(1576 - width - 4, Math.Max(120.0, anchorX + 70)),
                        Math.Min(922 - height - 4, Math.Max(120.0, anchorY - 90)), width, height);
                }

                placed.Add(chosen);
                // The leader joins the side of the box facing the anchor, at mid-height.
                var attach = new Point(chosen.Left < anchorX ? chosen.Right : chosen.Left, chosen.Top + height / 2);
                dc.DrawLine(pen, new Point(anchorX, anchorY), attach);
                dc.DrawEllipse(brush, null, new Point(anchorX, anchorY), 6, 6);
                dc.DrawRoundedRectangle(Brushes.White, pen, chosen, 5, 5);
                dc.DrawText(text, new Point(chosen.Left + 12, chosen.Top + 5));
            }
        }

        /// <summary>
        /// Font family name comes from a resource string; bold maps to SemiBold, and text is shaped
        /// in the current UI culture.
        /// </summary>
        private static FormattedText CreateText(string text, double size, Brush brush, bool bold) {
            var typeface = new Typeface(new FontFamily(Resources.Strings.bxj()), FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal);
            return new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, typeface, size, brush);
        }

        /// <summary>
        /// Unpacks colors into Bgra32 bytes: blue, green, red, alpha per pixel, 6400 bytes per row.
        /// With an overlay, the bitmap is drawn into a DrawingVisual, the overlay draws over it,
        /// and the visual is rendered at 96 DPI, where one device-independent unit is one pixel, so
        /// overlay coordinates match image pixels.
        /// </summary>
        private static void SavePng(uint[] image, Action<DrawingContext> overlay, string path) {
            var pixels = new byte[(int) (1600L * 1000 * 4)];
            for (var index = 0; index < image.Length; index++) {
                var value = image[index];
                pixels[index * 4 + 0] = (byte) (value >> 16 & 0xFF);
                pixels[index * 4 + 1] = (byte) (value >> 8 & 0xFF);
                pixels[index * 4 + 2] = (byte) (value & 0xFF);
                pixels[index * 4 + 3] = 0xFF;
            }

            var bitmap = BitmapSource.Create(1600, 1000, 96.0, 96.0,
                PixelFormats.Bgra32, null, pixels, 1600 * 4);
            BitmapSource result = bitmap;
            if (overlay != null) {
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen()) {
                    dc.DrawImage(bitmap, new Rect(0, 0, 1600, 1000));
                    overlay(dc);
                }

                var target = new RenderTargetBitmap(1600, 1000, 96.0, 96.0,
                    PixelFormats.Pbgra32);
                target.Render(visual);
                result = target;
            }

            // Creates the target folder if needed; File.Create then replaces any existing file at
            // path.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(result));
            using var stream = System.IO.File.Create(path);
            encoder.Save(stream);
        }

        /// <summary>
        /// A leader line given in world X,Y, with the text for its balloon.
        /// </summary>
        public sealed class LabeledSegment {
            public string Label;
            public double StartX, StartY, EndX, EndY;
        }

        /// <summary>
        /// Input to RenderPlotToFile: the plan rectangle in world X,Y; the Z range, which cuts the
        /// geometry and whose MaxZ is the section height; an optional context filter; leader
        /// segments; and callout labels keyed by part index.
        /// </summary>
        public sealed class PlotData {
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
            public double MaxZ;
            public double MinZ;
            public string Title;
            public Func<int, bool> Filter;
            public List<LabeledSegment> Segments = new List<LabeledSegment>();
            public Dictionary<int, string> Labels = new Dictionary<int, string>();
        }

        /// <summary>
        /// Orthographic camera: Forward, Right and Up are unit axes, Center is the world point
        /// drawn at (800, 500), and Scale is pixels per world unit. Screen Y is flipped so up goes
        /// toward smaller rows; depth is the signed distance along Forward, smaller being nearer.
        /// </summary>
        private sealed class Camera {
            public double CenterX;
            public double CenterY;
            public double CenterZ;
            public double ForwardX, ForwardY, ForwardZ, RightX, RightY, RightZ, UpX, UpY, UpZ;
            public double Scale;

            public void Project(double x, double y, double z, out double screenX, out double screenY,
                out double depth) {
                var dx = x - CenterX;
                var dy = y - CenterY;
                var dz = z - CenterZ;
                screenX = 800 + (dx * RightX + dy * RightY + dz * RightZ) * Scale;
                screenY = 500 - (dx * UpX + dy * UpY + dz * UpZ) * Scale;
                depth = dx * ForwardX + dy * ForwardY + dz * ForwardZ;
            }

            /// <summary>
            /// Right is forward crossed with +Z, so it stays horizontal, and up is right crossed
            /// with forward. When forward is parallel to Z that cross product vanishes and right
            /// falls back to +X; for (0, 0, -1) up then comes out as +Y.
            /// </summary>
            public static Camera LookAt(double x, double y, double z) {
                var camera = new Camera();
                var length = Math.Sqrt(x * x + y * y + z * z);
                camera.ForwardX = x / length;
                camera.ForwardY = y / length;
                camera.ForwardZ = z / length;
                var rightX = camera.ForwardY * 1 - camera.ForwardZ * 0;
                var rightY = camera.ForwardZ * 0 - camera.ForwardX * 1;
                var rightZ = 0.0;
                var rightLength = Math.Sqrt(rightX * rightX + rightY * rightY);
                if (rightLength < 1e-9) {
                    rightX = 1;
                    rightY = 0;
                    rightLength = 1;
                }

                camera.RightX = rightX / rightLength;
                camera.RightY = rightY / rightLength;
                camera.RightZ = rightZ / rightLength;
                camera.UpX = camera.RightY * camera.ForwardZ - camera.RightZ * camera.ForwardY;
                camera.UpY = camera.RightZ * camera.ForwardX - camera.RightX * camera.ForwardZ;
                camera.UpZ = camera.RightX * camera.ForwardY - camera.RightY * camera.ForwardX;
                return camera;
            }
        }

        /// <summary>
        /// Per-pixel render target, 1,600,000 entries per array. Depth starts at float.MaxValue so
        /// any surface wins, and ObjectIds starts at -1 to mark empty pixels; colors and normals
        /// mean something only where an id is set.
        /// </summary>
        private sealed class PixelBuffer {
            public readonly float[] Depth = new float[(int) (1600L * 1000)];
            public readonly int[] ObjectIds = new int[(int) (1600L * 1000)];
            public readonly float[] NormalX = new float[(int) (1600L * 1000)];
            public readonly float[] NormalY = new float[(int) (1600L * 1000)];
            public readonly float[] NormalZ = new float[(int) (1600L * 1000)];
            public readonly uint[] Colors = new uint[(int) (1600L * 1000)];

            public PixelBuffer() {
                for (var index = 0; index < Depth.Length; index++) {
                    Depth[index] = float.MaxValue;
                    ObjectIds[index] = -1;
                }
            }
        }

        /// <summary>
        /// Settings for one rasterization pass: mesh and camera, an optional world clip box, an
        /// optional Z range, and an optional depth buffer that drawn pixels must be nearer than.
        /// </summary>
        private sealed class Viewport2 {
            public MeshModel Mesh;
            public Camera ViewCamera;
            public bool UseClipBox;
            public double ClipMinX;
            public double ClipMinY, ClipMinZ;
            public double ClipMaxX;
            public double ClipMaxY;
            public double ClipMaxZ;
            public bool UseDepthRange;
            public double DepthMin, DepthMax;
            public float[] ReferenceDepth;
        }
    }
}

using System;
using System.Collections.Generic;

namespace QUANOVIO.AutoWall
{
    public partial class WallEventHandler
    {
        /// <summary>
        /// Nearest reference line parallel to the perpendicular (perpX, perpY) within the angle
        /// tolerance, whose span covers the point (x, y), no farther than SingleLineMaxRefMm.
        /// Returns its distance and, in signedOffset, the offset along the perpendicular;
        /// double.MaxValue when there is none.
        /// </summary>
        private double SnapNearest(List<LineSegment> refLines, double x, double y, double perpX, double perpY, double angleTolRad, out double signedOffset)
        {
            double best = double.MaxValue;
            signedOffset = 0;
            if (refLines == null) return best;
            double sinTol = Math.Sin(angleTolRad);
            foreach (var line in refLines)
            {
                var (dx, dy) = line.Dir;
                // Parallel to the centre line means square to its perpendicular.
                if (Math.Abs(dx * perpX + dy * perpY) > sinTol) continue;
                double along = (x - line.X1) * dx + (y - line.Y1) * dy;
                if (along < 0 || along > line.Len) continue;
                double offset = (line.X1 - x) * perpX + (line.Y1 - y) * perpY;
                double dist = Math.Abs(offset);
                if (dist < 1e-6 || dist > SingleLineMaxRefMm || dist >= best) continue;
                best = dist;
                signedOffset = offset;
            }
            return best;
        }
    }
}

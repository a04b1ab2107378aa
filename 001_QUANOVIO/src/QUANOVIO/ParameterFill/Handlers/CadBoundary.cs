using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using Autodesk.Revit.DB;

namespace QUANOVIO.ParameterFill.Handlers
{
	/// <summary>
	/// One text entity from a drawing — its string and location in source drawing units.
	/// </summary>
	public class CadText
	{
		public string Text { get; set; }

		public XYZ Point { get; set; }
	}

	/// <summary>
	/// A closed boundary polygon in source drawing units.
	/// </summary>
	public class CadBoundary
	{
		public XYZ[] Corners { get; set; }

		public double Area { get; set; }

		public XYZ Center
		{
			get
			{
				double sx = 0, sy = 0, a2 = 0;
				// Shoelace centroid, with a2 equal to twice the signed area. For the unit square
				// (0,0),(1,0),(1,1),(0,1), a2 = 2 and sx = 3, giving 3/(3·2) = 0.5. Z is always 0.
				int n = Corners.Length;
				for (int i = 0; i < n; i++)
				{
					var p = Corners[i];
					var q = Corners[(i + 1) % n];
					double cross = p.X * q.Y - q.X * p.Y;
					a2 += cross;
					sx += (p.X + q.X) * cross;
					sy += (p.Y + q.Y) * cross;
				}

				// Degenerate polygon fallback to centroid of vertices.
				if (Math.Abs(a2) < 1e-12)
				{
					return new XYZ(Corners.Average(c => c.X), Corners.Average(c => c.Y), 0);
				}
				return new XYZ(sx / (3 * a2), sy / (3 * a2), 0);
			}
		}

		/// <summary>
		/// True if (x, y) lies inside the boundary (even-odd ray test) or
		/// within <paramref name="tol"/> of one of its edges.
		/// </summary>
		public bool Contains(double x, double y, double tol)
		{
			int n = Corners.Length;
			bool inside = false;
			for (int i = 0, j = n - 1; i < n; j = i++)
			{
				XYZ p = Corners[i];
				XYZ q = Corners[j];
				// An edge toggles the state only if it straddles y, so its Y values differ; the
				// added 1e-300 only guards the division.
				if ((p.Y > y) != (q.Y > y)
					&& x < (q.X - p.X) * (y - p.Y) / (q.Y - p.Y + 1e-300) + p.X)
					inside = !inside;
			}
			// The edge-distance test runs only for points outside and only when a positive
			// tolerance is given.
			if (inside || tol <= 0) return inside;
			for (int i = 0; i < n; i++)
			{
				XYZ a = Corners[i];
				XYZ b = Corners[(i + 1) % n];
				double dx = b.X - a.X, dy = b.Y - a.Y;
				double len2 = dx * dx + dy * dy;
				// The projection is clamped to the segment, and a zero-length edge measures to its
				// start point. Squared distances are compared, so no square root is needed.
				double t = len2 < 1e-18 ? 0
					: Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / len2));
				double ex = a.X + dx * t - x, ey = a.Y + dy * t - y;
				if (ex * ex + ey * ey <= tol * tol) return true;
			}
			return false;
		}

		public static double AreaOf(XYZ[] c)
		{
			double a = 0;
			for (int i = 0; i < c.Length; i++)
			{
				var p = c[i];
				var q = c[(i + 1) % c.Length];
				a += p.X * q.Y - q.X * p.Y;
			}
			// The absolute value makes either winding order give a positive area; the unit square
			// gives 1. An empty array gives 0.
			return Math.Abs(a) / 2.0;
		}
	}

	/// <summary>
	/// A picked CAD source and how to interpret its coordinates.
	/// </summary>
	public class CadPick
	{
		public string FilePath { get; set; }

		public Transform Transform { get; set; }

		public BoundingBoxXYZ Bounds { get; set; }

		double? _mmPerUnit;

		/// <summary>Millimetres per CAD unit; falls back to the pending unit task, then to 1.</summary>
		public double MmPerUnit
		{
			get
			{
				if (_mmPerUnit.HasValue) return _mmPerUnit.Value;
				// Reading Result blocks until unit detection finishes. It is read again on every
				// access until a value is set, and a failed task yields 1.
				try { return UnitTask != null ? UnitTask.Result : 1.0; }
				catch { return 1.0; }
			}
			set { _mmPerUnit = value; }
		}

		/// <summary>Pending unit detection, used while no unit has been set.</summary>
		public Task<double> UnitTask { get; set; }

		/// <summary>
		/// With no path, a resource string is shown instead of a file name.
		/// </summary>
		public string FileName
			=> !string.IsNullOrEmpty(FilePath) ? Path.GetFileName(FilePath) : Resources.Strings.p();
	}
}

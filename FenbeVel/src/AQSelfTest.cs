using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// In-product self-test for API behaviour this project depends on. Nothing
    /// here touches a Revit document, so it can run inside a live command from
    /// any view.
    ///
    /// Scope is deliberately narrow: geometry-only Revit API calls whose exact
    /// behaviour changed under the 2027 API, and that are reproducible offline.
    /// </summary>
    public static class AQSelfTest
    {
        public sealed class Case
        {
            public string Name;
            public string Actual;
            public string Expected;

            /// <summary>
            /// An unscored case, with Expected null, always counts as passed.
            /// </summary>
            public bool IsPass { get { return Expected == null || Actual == Expected; } }
            public bool IsScored { get { return Expected != null; } }
        }

        public static List<Case> Run()
        {
            var cases = new List<Case>();

            // Axis lines crossing at the origin.
            Add(cases, "Hai duong cat nhau tai goc",
                Line.CreateBound(new XYZ(-10, 0, 0), new XYZ(10, 0, 0)),
                Line.CreateBound(new XYZ(0, -10, 0), new XYZ(0, 10, 0)),
                "(0.000000, 0.000000, 0.000000)");

            // Parallel lines with no shared point.
            Add(cases, "Hai duong song song",
                Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)),
                Line.CreateBound(new XYZ(0, 5, 0), new XYZ(10, 5, 0)),
                "(khong co diem)");

            // Collinear but disjoint segments.
            Add(cases, "Cung phuong, roi nhau",
                Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)),
                Line.CreateBound(new XYZ(20, 0, 0), new XYZ(30, 0, 0)),
                "(khong co diem)");

            // Perpendicular segments crossing away from the origin.
            Add(cases, "Cat cheo tai (3, 4, 0)",
                Line.CreateBound(new XYZ(3, -5, 0), new XYZ(3, 9, 0)),
                Line.CreateBound(new XYZ(-2, 4, 0), new XYZ(8, 4, 0)),
                "(3.000000, 4.000000, 0.000000)");

            // Expected results are the geometric truth of each case.
            Add(cases, "Cung tron cat duong thang",
                Arc.Create(new XYZ(5, 0, 0), new XYZ(-5, 0, 0), new XYZ(0, 5, 0)),
                Line.CreateBound(new XYZ(0, -10, 0), new XYZ(0, 10, 0)),
                "(0.000000, 5.000000, 0.000000)");

            // Two curves that merely touch at an endpoint: whether a point is
            // reported is not scored, the result is only recorded so a change
            // between runs shows up in the fingerprint.
            Add(cases, "Cham nhau tai dau mut",
                Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)),
                Line.CreateBound(new XYZ(10, 0, 0), new XYZ(10, 10, 0)),
                null);

            // A partial overlap is not scored either; only its result is recorded.
            Add(cases, "Trung nhau mot phan",
                Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)),
                Line.CreateBound(new XYZ(5, 0, 0), new XYZ(15, 0, 0)),
                null);

            // Skew lines in space: 3 feet apart in Z, so they never meet.
            Add(cases, "Cheo nhau trong khong gian",
                Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)),
                Line.CreateBound(new XYZ(5, -5, 3), new XYZ(5, 5, 3)),
                "(khong co diem)");

            return cases;
        }

        private static void Add(List<Case> cases, string name, Curve a, Curve b, string expected)
        {
            string actual;
            try { actual = Format(AQRevitCompat.IntersectPoints(a, b)); }
            catch (Exception ex) { actual = "LOI: " + ex.GetType().Name; }

            cases.Add(new Case { Name = name, Actual = actual, Expected = expected });
        }

        private static string Format(List<XYZ> points)
        {
            if (points == null || points.Count == 0)
                return "(khong co diem)";

            // Sorted, so a different point order across API versions cannot read
            // as a behaviour change.
            return string.Join("; ", points
                .Select(p => string.Format(CultureInfo.InvariantCulture,
                    "({0:F6}, {1:F6}, {2:F6})", p.X, p.Y, p.Z))
                .OrderBy(s => s, System.StringComparer.Ordinal));
        }

        /// <summary>
        /// Stable across runs and machines, so two sessions on different Revit
        /// versions can be compared by this one string.
        /// </summary>
        public static string Fingerprint(List<Case> cases)
        {
            string joined = string.Join("\n",
                cases.Select(c => c.Name + "=" + c.Actual));

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(joined));
                // Only the first 8 hash bytes are kept, giving 16 hex characters.
                return BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }
    }
}

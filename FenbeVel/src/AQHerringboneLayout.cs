/*
 * Builds a herringbone tile layout as axis-aligned rectangles. Generate checks the sizes and the
 * domain, then walks a lattice anchored at the origin and places one horizontal and one vertical
 * tile for each lattice point. Add keeps only the tiles that touch the domain box.
 */
using System;
using System.Collections.Generic;

namespace FenbeVel
{
    /// <summary>Pure 2D Herringbone/Chevron rectangle layout. No Revit dependency.</summary>
    public static class AQHerringboneLayout
    {
        /// <summary>
        /// X and Y are the lower-left corner, as Add's overlap test reads them; Vertical marks the
        /// rotated tile, whose Width is the short side.
        /// </summary>
        public sealed class Cell
        {
            public double X, Y, Width, Height;
            public bool Vertical;
        }

        public static List<Cell> Generate(double length, double width, double jointH, double jointV,
            double xMin, double xMax, double yMin, double yMax)
        {
            if (!double.IsFinite(length) || !double.IsFinite(width) || !double.IsFinite(jointH) || !double.IsFinite(jointV)
                || length <= 0 || width <= 0 || jointH < 0 || jointV < 0
                || !double.IsFinite(xMin) || !double.IsFinite(xMax) || !double.IsFinite(yMin) || !double.IsFinite(yMax)
                || xMax <= xMin || yMax <= yMin)
                throw new ArgumentException("Kích thước và miền Herringbone không hợp lệ.");

            const double eps = 1e-6;
            double longSpan = Math.Max(length, width);
            double shortSpan = Math.Min(length, width);
            double joint = Math.Max(jointH, jointV);               // shared joint
            double cellP = shortSpan + joint;                       // short-side pitch
            double cellN = longSpan + joint;                        // long-side pitch
            double ratio = cellN / cellP;
            // The pattern closes only when the long pitch is a whole multiple, 2 or more, of the
            // short pitch: 210 by 100 with joint 10 gives 220/110 = 2 and passes, while 250 by 100
            // with joint 0 gives 2.5 and throws.
            if (ratio < 2 || Math.Abs(ratio - Math.Round(ratio)) > eps)
                throw new ArgumentException(
                    "Herringbone cần (cạnh dài + joint)/(cạnh ngắn + joint) là số nguyên từ 2. " +
                    "Dùng cùng joint cho hai phương.");

            if (Math.Abs(jointH - jointV) > 1e-8)
                throw new ArgumentException("Herringbone cần Joint Horizontal bằng Joint Vertical.");
            // The lattice is centred on the origin, not on xMin or yMin, so coverage uses the
            // largest absolute coordinate plus two long pitches of margin.
            double L = Math.Max(Math.Max(Math.Abs(xMin), Math.Abs(xMax)), Math.Max(Math.Abs(yMin), Math.Abs(yMax))) + 2 * cellN;
            if (L / cellP > 100000 || L / cellN > 100000)
                throw new ArgumentException("Miền Herringbone quá lớn so với kích thước viên.");
            int iMax = (int)Math.Ceiling(L / cellN) + 2;
            int jMax = (int)Math.Ceiling(L / cellP) + 2;
            // For example, pitches 300 and 100 with an extent of 1000 give L = 1600, iMax = 8 and
            // jMax = 18, which is 17 × 37 lattice points.
            if ((long)(2 * iMax + 1) * (2 * jMax + 1) > 200000) throw new ArgumentException("Herringbone có quá nhiều ô; tăng kích thước viên.");

            var cells = new List<Cell>();
            for (int i = -iMax; i <= iMax; i++)
            for (int j = -jMax; j <= jMax; j++)
            {
                // A step in i moves both axes by one long pitch, and a step in j moves them by one
                // short pitch in opposite directions, so the lattice runs diagonally.
                double along = i * cellN + j * cellP;
                double across = i * cellN - j * cellP;
                Add(cells, along + joint / 2, across + joint / 2, longSpan, shortSpan, false, xMin, xMax, yMin, yMax);
                Add(cells, along + cellN + joint / 2, across + joint / 2, shortSpan, longSpan, true, xMin, xMax, yMin, yMax);
            }
            return cells;
        }

        private static void Add(List<Cell> cells, double x, double y, double w, double h, bool vertical,
            double xmin, double xmax, double ymin, double ymax)
        {
            if (x + w < xmin || x > xmax || y + h < ymin || y > ymax) return;
            cells.Add(new Cell { X=x, Y=y, Width=w, Height=h, Vertical=vertical });
        }
    }
}

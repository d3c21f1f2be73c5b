/*
 * Turns a layout mode and tile shape into a list of TileGridCell records, each holding a centre
 * u/v, a shape key, a width, a height and a depth, placed over a face-local rectangle. Generate is
 * the entry point: it tests layoutMode and tileShape strings in a fixed order and sends Rectangle
 * tiles to the brick, masonry, stone, interlocking or chevron generators; anything else falls back
 * to a plain grid for that shape. The random layouts build System.Random instances only from
 * randomSeed and row or column indices, so the same inputs repeat the same cells. The plain,
 * triangle, hexagon and chevron grids overscan past the bounds without clipping, while the brick,
 * masonry and stone generators clip cells to the bounds and drop pieces below a minimum size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeVel
{
    // ─────────────────────────────────────────────────────────────────────────
    // AQTileGridLayout
    // Pure-math grid generators for tile placement on a face.
    // All coordinates are face-local UV cell centres relative to the face centre.
    // ─────────────────────────────────────────────────────────────────────────
    public static class AQTileGridLayout
    {
        /// <summary>
        /// Used for the triangle apex height and the hexagon apothem.
        /// </summary>
        private static readonly double Sqrt3 = Math.Sqrt(3.0);

        // ── Deterministic RNG seed hash ──
        private static int HashSeed(int seed)
        {
            // unchecked makes the uint multiplications wrap modulo 2^32 instead of throwing when
            // the project is built with overflow checking.
            unchecked
            {
                // Reinterpreting the seed as uint makes the right shifts zero-filling, so negative
                // seeds hash the same way as positive ones.
                uint h = (uint)seed;
                // The alternating xor-shift and odd-constant multiply steps spread every input bit
                // across the word, so seeds that differ by a little, such as seed + rowIndex *
                // 7919 for neighbouring rows, give unrelated results.
                h = ((h ^ (h >> 16)) * 0x85ebca6bU);
                h = ((h ^ (h >> 13)) * 0xc2b2ae35U);
                h = h ^ (h >> 16);
                // Clearing the sign bit keeps the result in 0..int.MaxValue, a non-negative seed
                // for Random.
                return (int)(h & 0x7fffffff);
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // DISPATCHER — auto-detect layout mix
        // ─────────────────────────────────────────────────────────────────────

        public static List<TileGridCell> Generate(
            string layoutMode,
            string tileShape,
            double tileW,
            double tileH,
            double jointH,
            double jointV,
            double brickOffsetPercent,
            bool alternateBrickDirection,
            string brickStartRowMode,
            bool enableRandomBrickWidth,
            double randomBrickWidthMin,
            double randomBrickWidthMax,
            double minGeneratedBrickWidth,
            bool enableRandomBrickHeight,
            double randomBrickHeightMin,
            double randomBrickHeightMax,
            double minGeneratedBrickHeight,
            // ── Random Masonry ───────────────────────────────────
            double randomMasonryWidthMin,
            double randomMasonryWidthMax,
            double randomMasonryHeightMin,
            double randomMasonryHeightMax,
            double randomMasonryDepthMin,
            double randomMasonryDepthMax,
            double minGeneratedMasonryWidth,
            double minGeneratedMasonryHeight,
            double randomMasonryRowJitterPercent,
            // ── RandomStone ───────────────────────────
            double randomStoneWidthMin,
            double randomStoneWidthMax,
            double randomStoneHeightMin,
            double randomStoneHeightMax,
            double randomStoneDepthMin,
            double randomStoneDepthMax,
            double minGeneratedStoneWidth,
            double minGeneratedStoneHeight,
            double randomStoneFillPercent,
            int randomStoneMaxPlacementAttempts,
            int randomSeed,
            double uMin,
            double uMax,
            double vMin,
            double vMax,
            double herringboneAngle = 45.0)
        {
            // Random Brick (Sole): grid brick với jitter chiều rộng / chiều cao.
            if (layoutMode == "Brick (Sole)" && tileShape == "Rectangle")
            {
                // Brick mode applies only to Rectangle tiles; the same mode with another shape
                // falls through to the default grid.
                return GridBrick(
                    tileW,
                    tileH,
                    jointH,
                    jointV,
                    brickOffsetPercent,
                    alternateBrickDirection,
                    brickStartRowMode,
                    enableRandomBrickWidth,
                    randomBrickWidthMin,
                    randomBrickWidthMax,
                    minGeneratedBrickWidth,
                    enableRandomBrickHeight,
                    randomBrickHeightMin,
                    randomBrickHeightMax,
                    minGeneratedBrickHeight,
                    randomSeed,
                    uMin,
                    uMax,
                    vMin,
                    vMax);
            }

            // Random Masonry: hàng ngang cao ngẫu nhiên + chiều rộng block ngẫu nhiên.
            if (layoutMode == "Random Masonry" && tileShape == "Rectangle")
            {
                // Masonry ignores tileW, tileH and every brick setting; all of its sizes come from
                // the masonry ranges.
                return GridRandomMasonry(
                    jointH, jointV,
                    randomMasonryWidthMin, randomMasonryWidthMax,
                    randomMasonryHeightMin, randomMasonryHeightMax,
                    randomMasonryDepthMin, randomMasonryDepthMax,
                    minGeneratedMasonryWidth, minGeneratedMasonryHeight,
                    randomMasonryRowJitterPercent,
                    randomSeed,
                    uMin, uMax, vMin, vMax);
            }

            // RandomStone: rejection sampling (semi-ngẫu nhiên, có thể có khe hở).
            if (layoutMode == "RandomStone" && tileShape == "Rectangle")
            {
                // Sampled placement may leave gaps; the next mode fills the whole rectangle
                // instead.
                return GridRandomStone(
                    jointH, jointV,
                    randomStoneWidthMin, randomStoneWidthMax,
                    randomStoneHeightMin, randomStoneHeightMax,
                    randomStoneDepthMin, randomStoneDepthMax,
                    minGeneratedStoneWidth, minGeneratedStoneHeight,
                    randomStoneFillPercent, randomStoneMaxPlacementAttempts,
                    randomSeed,
                    uMin, uMax, vMin, vMax);
            }

            // RandomStone Full: random subdivision lấp kín khung (giống xếp gạch).
            if (layoutMode == "RandomStone Full" && tileShape == "Rectangle")
            {
                // Shares the RandomStone size ranges but ignores the fill percent and the attempt
                // limit.
                return GridRandomStoneSubdivision(
                    jointH, jointV,
                    randomStoneWidthMin, randomStoneWidthMax,
                    randomStoneHeightMin, randomStoneHeightMax,
                    randomStoneDepthMin, randomStoneDepthMax,
                    minGeneratedStoneWidth, minGeneratedStoneHeight,
                    randomSeed,
                    uMin, uMax, vMin, vMax);
            }

            // Herringbone (Interlocking) — simple V/H interlocking pattern, rotated 45°
            if (layoutMode == "Herringbone (Interlocking)" && tileShape == "Rectangle")
            {
                // The largest absolute bound times √2 gives the half-size of a square that still
                // contains the face rectangle after a 45° rotation. For example, bounds u in [-2,
                // 1] and v in [-0.5, 0.5] give a radius of about 2.83.
                double radius = Math.Max(Math.Max(Math.Abs(uMin), Math.Abs(uMax)),
                                         Math.Max(Math.Abs(vMin), Math.Abs(vMax))) * Math.Sqrt(2.0);
                double cos45 = Math.Sqrt(0.5);
                // Cells are generated in an unrotated frame, symmetric about the origin.
                var hbCells = AQHerringboneLayout.Generate(tileW, tileH, jointH, jointV, -radius, radius, -radius, radius);
                // Each cell centre (X + Width/2, Y + Height/2) is rotated by +45°, using u = (x −
                // y)·cos45 and v = (x + y)·cos45; the centre (1, 0) maps to about (0.707, 0.707).
                // Vertical pieces get the M45 key and have their width and height swapped.
                return hbCells.Select(c => new TileGridCell(
                    u:            (c.X + c.Width / 2.0 - c.Y - c.Height / 2.0) * cos45,
                    v:            (c.X + c.Width / 2.0 + c.Y + c.Height / 2.0) * cos45,
                    shapeKey:     c.Vertical ? "Rectangle_M45" : "Rectangle_45",
                    tileWidth:    c.Vertical ? c.Height : c.Width,
                    tileHeight:   c.Vertical ? c.Width  : c.Height,
                    tileDepth:    0.0)).ToList();
            }

            // Chevron and Herringbone share one generator and are the only modes that use
            // herringboneAngle; with a non-Rectangle shape they reach the default grid.
            if (layoutMode == "Chevron" || layoutMode == "Herringbone")
            {
                if (tileShape == "Rectangle")
                {
                    return GridHerringbone(tileW, tileH, jointH, jointV, uMin, uMax, vMin, vMax, herringboneAngle);
                }
            }

            // Default: uniform grid per tile shape
            double gap = (jointH + jointV) * 0.5; // average gap for uniform-gap shapes

            // Matching is exact and case-sensitive. Circle reuses rectangular placement under its
            // own key, and unknown shapes become rectangles. Triangle and Hexagon use only tileW
            // plus the averaged gap; for example, jointH 0.01 and jointV 0.03 give a gap of 0.02.
            return tileShape switch
            {
                "Rectangle" => GridRect(tileW, tileH, jointH, jointV, uMin, uMax, vMin, vMax, "Rectangle"),
                "Circle" => GridRect(tileW, tileH, jointH, jointV, uMin, uMax, vMin, vMax, "Circle"),
                "Triangle" => GridTriangle(tileW, gap, uMin, uMax, vMin, vMax),
                "Hexagon" => GridHexagon(tileW, gap, uMin, uMax, vMin, vMax),
                _ => GridRect(tileW, tileH, jointH, jointV, uMin, uMax, vMin, vMax, "Rectangle"),
            };
        }

        /// <summary>W and H both specified — independent width and height.</summary>
        private static List<TileGridCell> GridRect(
            double w, double h, double jointH, double jointV,
            double uMin, double uMax, double vMin, double vMax,
            string shapeKey = "Rectangle")
        {
            var cells = new List<TileGridCell>();
            // A step is one tile plus one joint.
            double stepU = w + jointH;
            double stepV = h + jointV;
            // Starting at uMin + w/2 puts the first tile's edge exactly on uMin.
            double startU = uMin + w / 2.0;
            double startV = vMin + h / 2.0;
            // Both loops start one step before that tile and run one step past the max, leaving a
            // spare ring so the edges stay covered. For example, w 0.6, jointH 0.01 and uMin 0
            // give centres -0.31, 0.3, 0.91 and so on. The cells are never clipped.
            for (double u = startU - stepU; u <= uMax + stepU; u += stepU)
                for (double v = startV - stepV; v <= vMax + stepV; v += stepV)
                    cells.Add(new TileGridCell(u, v, shapeKey, w, h, tileDepth: 0));
            return cells;
        }

        /// <summary>
        /// RECTANGLE ONLY: Brick pattern with configurable cut and optional width/height jitter.
        /// </summary>
        private static List<TileGridCell> GridBrick(
            double w, double h, double jointH, double jointV,
            double brickOffsetPercent,
            bool alternateBrickDirection,
            string brickStartRowMode,
            bool enableRandomBrickWidth,
            double randomBrickWidthMin,
            double randomBrickWidthMax,
            double minGeneratedBrickWidth,
            bool enableRandomBrickHeight,
            double randomBrickHeightMin,
            double randomBrickHeightMax,
            double minGeneratedBrickHeight,
            int randomSeed,
            double uMin,
            double uMax,
            double vMin,
            double vMax)
        {
            var cells = new List<TileGridCell>();

            double stepColumn = w + jointH;
            // The offset percent is clamped to 0..100.
            double offsetPercent = Math.Max(0.0, Math.Min(100.0, brickOffsetPercent));
            // Shift for offset rows: with w 0.2 and jointH 0.01 the step is 0.21, so 50% shifts by
            // 0.105.
            double topRowOffset = stepColumn * offsetPercent / 100.0;

            // Width range: when jitter is disabled, wMin == wMax == w.
            // When max < min, swap them so the range is always well-formed.
            double wMin = Math.Max(
                0.0001,
                enableRandomBrickWidth ? Math.Min(randomBrickWidthMin, randomBrickWidthMax) : w);
            // wMax is never below wMin, so the random range (wMax − wMin) is never negative.
            double wMax = Math.Max(
                wMin,
                enableRandomBrickWidth ? Math.Max(randomBrickWidthMin, randomBrickWidthMax) : w);
            // The floor keeps the drop threshold positive even if a zero or negative minimum is
            // passed.
            double minGeneratedW = Math.Max(0.0001, minGeneratedBrickWidth);

            // Height range — same pattern as width.
            double hMin = Math.Max(
                0.0001,
                enableRandomBrickHeight ? Math.Min(randomBrickHeightMin, randomBrickHeightMax) : h);
            double hMax = Math.Max(
                hMin,
                enableRandomBrickHeight ? Math.Max(randomBrickHeightMin, randomBrickHeightMax) : h);
            double minGeneratedH = Math.Max(0.0001, minGeneratedBrickHeight);

            // brickStartRowMode shifts the entire grid horizontally.
            double initialRowAdjust = brickStartRowMode switch
            {
                "Half Tile" => stepColumn * 0.5,
                "Auto Center" => topRowOffset * 0.5,
                _ => 0.0
            };

            // rowIndex also counts skipped rows, so row parity and row seeds stay tied to row
            // position.
            int rowIndex = 0;
            // vCenter is really the bottom edge of the current row; it starts one nominal row
            // below vMin, and rows continue while that edge is at most vMax + h.
            double vCenter = vMin - h - jointV;
            while (vCenter <= vMax + h)
            {
                // Each row seeds its own Random from randomSeed + rowIndex·7919, so a row depends
                // only on the seed and its index. Inside a row the height is drawn first and the
                // widths follow left to right, so changing that order changes every brick in the
                // row.
                var rowRng = new Random(HashSeed(randomSeed + (rowIndex * 7919)));

                // ── Proposed height for this row ─────────────────────────────
                // Decided BEFORE the early-continue so that, under height jitter,
                // a sub-threshold roll can advance the row a tiny amount instead
                // of looping at the same vCenter forever.
                double cellH = enableRandomBrickHeight
                    ? (hMin + (rowRng.NextDouble() * (hMax - hMin)))
                    : h;

                // Skip rows where the proposed height (e.g. tiny side-edge slivers)
                // cannot satisfy the minimum height threshold. Skipping BEFORE
                // u-stepping prevents an infinite loop when this happens.
                if (cellH < minGeneratedH)
                {
                    // cellH is at least hMin, which is at least 0.0001, so even a skipped row
                    // advances.
                    vCenter += cellH + jointV;
                    rowIndex++;
                    continue;
                }

                // Rows are not clipped in v, so the first and last rows can extend past vMin and
                // vMax.
                double centerV = vCenter + cellH / 2.0;
                double currentRowAdjust = initialRowAdjust;

                // alternateBrickDirection=false: odd-indexed rows are shifted by the
                //   brick offset in the SAME (positive) direction.
                // alternateBrickDirection=true: odd-indexed rows are shifted OPPOSITE,
                //   so joints alternate left ↔ right.
                double rowShift = (rowIndex % 2 == 1) ? topRowOffset : 0.0;
                // Odd rows shift by +topRowOffset, or by −topRowOffset when alternating; even rows
                // keep only the start-mode adjustment.
                if (alternateBrickDirection && rowIndex % 2 == 1) rowShift = -topRowOffset;

                // The u-range extends one cell beyond the raw bounds on each side
                // so the parent surface is always fully covered regardless of cut.
                double currentU = uMin - w + currentRowAdjust + rowShift;

                // The pass ends once the next brick would start at or past uMax + w.
                while (currentU < uMax + w)
                {
                    // A width is drawn even for bricks that are skipped later, keeping each row's
                    // random sequence in step.
                    double cellW = enableRandomBrickWidth
                        ? (wMin + (rowRng.NextDouble() * (wMax - wMin)))
                        : w;

                    double uStart = currentU;
                    double uEnd = uStart + cellW;

                    // Skip if this brick sits entirely outside the crop — step without emitting.
                    if (uEnd <= uMin || uStart >= uMax)
                    {
                        // Bricks fully outside the crop still advance by their width plus a joint,
                        // so bricks after them keep their positions.
                        currentU = uEnd + jointH;
                        continue;
                    }

                    // Clamp the cell rect to the crop for emission, so only the
                    // real visible mass survives — no sliverized phantom bricks
                    // at the crop boundary.
                    double uStartClamped = Math.Max(uStart, uMin);
                    // For example, with uMin 0 a brick from -0.05 to 0.15 clamps to 0..0.15, a
                    // width of 0.15.
                    double uEndClamped   = Math.Min(uEnd, uMax);
                    double clippedWidth  = uEndClamped - uStartClamped;
                    // Advancing before the width check makes the continue below always progress.
                    currentU = uEnd + jointH;

                    if (clippedWidth < minGeneratedW)
                    {
                        continue;
                    }

                    // The centre is that of the clamped span, 0.075 in the example above.
                    double cellU = (uStartClamped + uEndClamped) * 0.5;
                    cells.Add(new TileGridCell(cellU, centerV, "Rectangle", clippedWidth, cellH, tileDepth: 0));
                }

                // Move to next row
                vCenter += cellH + jointV;
                rowIndex++;
            }

            return cells;
        }

        // ─────────────────────────────────────────────────────────────────────
        // RECTANGLE ONLY: Random Masonry — hàng ngang cao ngẫu nhiên
        // ─────────────────────────────────────────────────────────────────────
        private static List<TileGridCell> GridRandomMasonry(
            double jointH, double jointV,
            double widthMin, double widthMax,
            double heightMin, double heightMax,
            double depthMin, double depthMax,
            double minGeneratedWidth, double minGeneratedHeight,
            double rowJitterPercent,
            int randomSeed,
            double uMin, double uMax, double vMin, double vMax)
        {
            var cells = new List<TileGridCell>();

            // Every range accepts reversed bounds by taking the min and max, and the lower end is
            // floored at 0.0001.
            double wMin = Math.Max(0.0001, Math.Min(widthMin, widthMax));
            double wMax = Math.Max(wMin, Math.Max(widthMin, widthMax));
            double hMin = Math.Max(0.0001, Math.Min(heightMin, heightMax));
            double hMax = Math.Max(hMin, Math.Max(heightMin, heightMax));
            double dMin = Math.Max(0.0001, Math.Min(depthMin, depthMax));
            double dMax = Math.Max(dMin, Math.Max(depthMin, depthMax));
            double minW = Math.Max(0.0001, minGeneratedWidth);
            double minH = Math.Max(0.0001, minGeneratedHeight);
            // The jitter percent is clamped to 0..100 and turned into a 0..1 ratio.
            double jitterRatio = Math.Max(0.0, Math.Min(100.0, rowJitterPercent)) / 100.0;

            int rowIndex = 0;
            // Margins use hMax and, below, wMax, so even the tallest row or widest block starting
            // outside the bounds is covered.
            double vCenter = vMin - hMax - jointV;
            while (vCenter <= vMax + hMax)
            {
                // The seed factor 1543 gives masonry rows different streams from brick rows with
                // the same randomSeed.
                var rowRng = new Random(HashSeed(randomSeed * 1543 + (rowIndex * 7919)));
                // The first draw of the row stream is the height; the second is the row shift.
                double cellH = hMin + (rowRng.NextDouble() * (hMax - hMin));
                if (cellH < minH)
                {
                    vCenter += cellH + jointV;
                    rowIndex++;
                    continue;
                }

                double centerV = vCenter + cellH / 2.0;

                // Lệch ngang ngẫu nhiên cho cả hàng (jitter ngang).
                double jitterMax = wMax * jitterRatio;
                // The shift is uniform in [−jitterMax, jitterMax); for example, 20% of a wMax of
                // 0.4 gives ±0.08.
                double rowShiftU = (rowRng.NextDouble() * 2.0 - 1.0) * jitterMax;

                double currentU = uMin - wMax + rowShiftU;
                int colIndex = 0;

                while (currentU < uMax + wMax)
                {
                    // Each block seeds from the seed, the row and the column, so its width and
                    // depth do not depend on any other block's draws.
                    var cellRng = new Random(HashSeed(randomSeed * 3571 + rowIndex * 7919 + colIndex * 2971));
                    double cellW = wMin + (cellRng.NextDouble() * (wMax - wMin));
                    double cellD = dMin + (cellRng.NextDouble() * (dMax - dMin));

                    double uStart = currentU;
                    double uEnd = uStart + cellW;
                    currentU = uEnd + jointH;
                    // colIndex also counts skipped blocks, keeping seeds tied to column position.
                    colIndex++;

                    // Blocks fully outside the crop are dropped; the cursor has already advanced.
                    if (uEnd <= uMin || uStart >= uMax) continue;

                    double uStartClamped = Math.Max(uStart, uMin);
                    double uEndClamped = Math.Min(uEnd, uMax);
                    double clippedWidth = uEndClamped - uStartClamped;
                    // Clipped slivers narrower than minW are dropped.
                    if (clippedWidth < minW) continue;

                    double cellU = (uStartClamped + uEndClamped) * 0.5;
                    cells.Add(new TileGridCell(cellU, centerV, "Rectangle", clippedWidth, cellH, tileDepth: cellD));
                }

                vCenter += cellH + jointV;
                rowIndex++;
            }

            return cells;
        }

        // ─────────────────────────────────────────────────────────────────────
        // RECTANGLE ONLY: RandomStone rejection sampling (semi-ngẫu nhiên)
        // Đá có thể bị skip (để lại khe hở) cho tới khi
        // diện tích lấp đầy đạt fillPercent hoặc hết số lần thử.
        // ─────────────────────────────────────────────────────────────────────
        private static List<TileGridCell> GridRandomStone(
            double jointH, double jointV,
            double widthMin, double widthMax,
            double heightMin, double heightMax,
            double depthMin, double depthMax,
            double minGeneratedWidth, double minGeneratedHeight,
            double fillPercent,
            int maxPlacementAttempts,
            int randomSeed,
            double uMin, double uMax, double vMin, double vMax)
        {
            var cells = new List<TileGridCell>();
            // Stores the clamped extents of placed stones for the overlap test.
            var placedBounds = new List<(double uL, double uR, double vB, double vT)>();

            double wMin = Math.Max(0.0001, Math.Min(widthMin, widthMax));
            double wMax = Math.Max(wMin, Math.Max(widthMin, widthMax));
            double hMin = Math.Max(0.0001, Math.Min(heightMin, heightMax));
            double hMax = Math.Max(hMin, Math.Max(heightMin, heightMax));
            double dMin = Math.Max(0.0001, Math.Min(depthMin, depthMax));
            double dMax = Math.Max(dMin, Math.Max(depthMin, depthMax));
            double minW = Math.Max(0.0001, minGeneratedWidth);
            double minH = Math.Max(0.0001, minGeneratedHeight);
            // The fill ratio is clamped to 5–95%, so 100 becomes 0.95 and 0 becomes 0.05.
            double fillRatio = Math.Max(0.05, Math.Min(0.95, fillPercent / 100.0));
            // At least 100 attempts are made, whatever is passed in.
            int attempts = Math.Max(100, maxPlacementAttempts);

            // The floor keeps the area positive for empty or inverted bounds.
            double surfaceArea = Math.Max(0.000001, (uMax - uMin) * (vMax - vMin));
            // For example, a 2×1 face at 60% fill targets an area of 1.2.
            double targetArea = surfaceArea * fillRatio;
            double placedArea = 0.0;

            // One Random stream feeds every attempt, so a single rejection shifts all later
            // candidates.
            var rng = new Random(randomSeed * 6151 + 17);

            // Stops at the target area or when the attempts run out, whichever comes first.
            for (int attempt = 0; attempt < attempts && placedArea < targetArea; attempt++)
            {
                double cellW = wMin + rng.NextDouble() * (wMax - wMin);
                double cellH = hMin + rng.NextDouble() * (hMax - hMin);
                double cellD = dMin + rng.NextDouble() * (dMax - dMin);

                // Checking here, after three draws, means the centre draws are skipped for this
                // attempt.
                if (cellW < minW || cellH < minH) continue;

                // Stone có thể bị skip → đặt ngẫu nhiên trong khung, không yêu cầu sát grid.
                double centerU = uMin + rng.NextDouble() * Math.Max(1e-6, uMax - uMin);
                // Centres are uniform inside the face, with the span floored at 1e-6, so stones
                // can overhang and get clipped.
                double centerV = vMin + rng.NextDouble() * Math.Max(1e-6, vMax - vMin);

                double uL = centerU - cellW * 0.5;
                double uR = centerU + cellW * 0.5;
                double vB = centerV - cellH * 0.5;
                double vT = centerV + cellH * 0.5;

                // Kiểm tra overlap với đá đã đặt (allow joints — coi như padding = joint).
                bool overlap = false;
                // A linear scan over every placed stone, so each attempt costs time in proportion
                // to the stones already placed.
                foreach (var p in placedBounds)
                {
                    // The candidate passes if, on either axis, it ends at least one joint before
                    // or starts at least one joint after a placed stone; otherwise they overlap.
                    if (uR <= p.uL - jointH) continue;
                    if (uL >= p.uR + jointH) continue;
                    if (vT <= p.vB - jointV) continue;
                    if (vB >= p.vT + jointV) continue;
                    overlap = true;
                    break;
                }
                if (overlap) continue;

                // Clamp vào khung face.
                double uLc = Math.Max(uL, uMin);
                // Stones are clipped to the face before their size is checked.
                double uRc = Math.Min(uR, uMax);
                double vBc = Math.Max(vB, vMin);
                double vTc = Math.Min(vT, vMax);
                double udW = uRc - uLc;
                double udH = vTc - vBc;

                // Rejects stones whose clipped part is below the minimum; this attempt still
                // counts.
                if (udW < minW || udH < minH) continue;

                double cellU = (uLc + uRc) * 0.5;
                double cellV = (vBc + vTc) * 0.5;

                cells.Add(new TileGridCell(cellU, cellV, "Rectangle", udW, udH, tileDepth: cellD));
                // The clamped rectangle, not the full stone, is stored and counted.
                placedBounds.Add((uLc, uRc, vBc, vTc));
                // Counting the clipped area toward the target keeps overhangs from inflating the
                // fill.
                placedArea += udW * udH;
            }

            return cells;
        }

        // ─────────────────────────────────────────────────────────────────────
        // RectangleS ONLY: RandomStone Full — random subdivision lấp kín khung.
        // Đệ quy chia đôi giống xếp gạch cho đến khi rect không thể
        // hoặc không cần chia tiếp thì dừng và emit đá.
        // ─────────────────────────────────────────────────────────────────────
        private static List<TileGridCell> GridRandomStoneSubdivision(
            double jointH, double jointV,
            double widthMin, double widthMax,
            double heightMin, double heightMax,
            double depthMin, double depthMax,
            double minGeneratedWidth, double minGeneratedHeight,
            int randomSeed,
            double uMin, double uMax, double vMin, double vMax)
        {
            double wMin = Math.Max(0.0001, Math.Min(widthMin, widthMax));
            // The upper width limit is widthMax, raised to at least wMin; height and depth follow
            // the same pattern.
            double wMax = Math.Max(wMin, widthMax);
            double hMin = Math.Max(0.0001, Math.Min(heightMin, heightMax));
            double hMax = Math.Max(hMin, heightMax);
            double dMin = Math.Max(0.0001, Math.Min(depthMin, depthMax));
            double dMax = Math.Max(dMin, depthMax);
            double minW = Math.Max(0.0001, minGeneratedWidth);
            double minH = Math.Max(0.0001, minGeneratedHeight);

            var cells = new List<TileGridCell>();
            // A single seeded stream drives every split decision, cut position and depth.
            var rng = new Random(randomSeed * 9973 + 31);

            // Recursion starts from the whole face, so the leaves tile it with a joint between
            // neighbours.
            SubdivideRect(cells, rng, jointH, jointV,
                wMin, wMax, hMin, hMax, dMin, dMax, minW, minH,
                uMin, uMax, vMin, vMax);

            return cells;
        }

        /// <summary>
        /// Recursively cuts a rectangle in two, left or bottom half first, until it emits a leaf
        /// stone or drops a piece that is too small.
        /// </summary>
        private static void SubdivideRect(
            List<TileGridCell> cells, Random random,
            double jointH, double jointV,
            double widthMin, double widthMax, double heightMin, double heightMax,
            double depthMin, double depthMax, double minW, double minH,
            double left, double right, double bottom, double top)
        {
            double rW = right - left;
            double rH = top - bottom;
            // Pieces below the minimum size are dropped without a cell, leaving a gap.
            if (rW < minW || rH < minH) return;

            // A side longer than the maximum forces a split.
            bool mustSplitW = rW > widthMax;
            bool mustSplitH = rH > heightMax;
            // A split is possible only if both halves can reach the minimum after removing one
            // joint.
            bool canSplitW = (rW - jointH) >= 2.0 * widthMin;
            bool canSplitH = (rH - jointV) >= 2.0 * heightMin;

            // Khi không bắt buộc chia: rect thành "leaf" nếu không thể chia
            // theo chiều nào, hoặc ngẫu nhiên (đá to hơn, ít joint hơn).
            if (!mustSplitW && !mustSplitH && ((!canSplitW && !canSplitH) || random.NextDouble() >= 0.45))
            {
                // Unless a split is forced, a piece becomes a leaf when it cannot split, or with
                // about 55% chance. The random number is drawn only when some split is possible,
                // because the || stops early otherwise.
                EmitLeaf(cells, random, left, right, bottom, top, depthMin, depthMax);
                return;
            }

            bool splitVertical;
            // The forced axis wins; otherwise the shape decides. For example, 3×2 has an aspect of
            // 1.5, so it gets a vertical cut.
            if (canSplitW && canSplitH)
            {
                if (mustSplitW && !mustSplitH) splitVertical = true;
                else if (mustSplitH && !mustSplitW) splitVertical = false;
                else
                {
                    // Ưu tiên theo aspect ratio: rect dẹt cắt theo chiều rộng (vertical
                    // cuts), rect đứng cắt theo chiều cao (horizontal).
                    double aspect = rW / rH;
                    if (aspect > 1.2) splitVertical = true;
                    else if (aspect < 0.8) splitVertical = false;
                    else splitVertical = random.NextDouble() < 0.5;
                }
            }
            else if (canSplitW) splitVertical = true;
            else if (canSplitH) splitVertical = false;
            else
            {
                // A piece that must split but cannot still becomes a single leaf, even if
                // oversized.
                EmitLeaf(cells, random, left, right, bottom, top, depthMin, depthMax);
                return;
            }

            if (splitVertical)
            {
                // Cắt theo chiều rộng: chia rect ngang thành 2.
                double minCut = left + widthMin + jointH * 0.5;
                // Keeps each half at least widthMin after giving up half a joint. For example,
                // left 0, right 1, widthMin 0.2 and jointH 0.02 allow cuts in [0.21, 0.79].
                double maxCut = right - widthMin - jointH * 0.5;
                // canSplitW makes this gap at least zero, so this branch runs only at exact
                // equality.
                if (maxCut <= minCut) { EmitLeaf(cells, random, left, right, bottom, top, depthMin, depthMax); return; }
                double cut = minCut + random.NextDouble() * (maxCut - minCut);
                // The joint straddles the cut, half on each side.
                double leftHalfMax = cut - jointH * 0.5;
                double rightHalfMin = cut + jointH * 0.5;
                // Left side first, so emission order and draws are reproducible.
                SubdivideRect(cells, random, jointH, jointV,
                    widthMin, widthMax, heightMin, heightMax, depthMin, depthMax, minW, minH,
                    left, leftHalfMax, bottom, top);
                SubdivideRect(cells, random, jointH, jointV,
                    widthMin, widthMax, heightMin, heightMax, depthMin, depthMax, minW, minH,
                    rightHalfMin, right, bottom, top);
            }
            else
            {
                // The same cut rules as the vertical branch, on the v axis with heightMin and
                // jointV.
                double minCut = bottom + heightMin + jointV * 0.5;
                double maxCut = top - heightMin - jointV * 0.5;
                if (maxCut <= minCut) { EmitLeaf(cells, random, left, right, bottom, top, depthMin, depthMax); return; }
                double cut = minCut + random.NextDouble() * (maxCut - minCut);
                double bottomHalfMax = cut - jointV * 0.5;
                double topHalfMin = cut + jointV * 0.5;
                SubdivideRect(cells, random, jointH, jointV,
                    widthMin, widthMax, heightMin, heightMax, depthMin, depthMax, minW, minH,
                    left, right, bottom, bottomHalfMax);
                SubdivideRect(cells, random, jointH, jointV,
                    widthMin, widthMax, heightMin, heightMax, depthMin, depthMax, minW, minH,
                    left, right, topHalfMin, top);
            }
        }

        /// <summary>
        /// Emits one stone that fills the rectangle, with a depth drawn from the shared stream.
        /// </summary>
        private static void EmitLeaf(
            List<TileGridCell> cells, Random random,
            double left, double right, double bottom, double top,
            double depthMin, double depthMax)
        {
            double cellD = depthMin + random.NextDouble() * (depthMax - depthMin);
            double cu = (left + right) * 0.5;
            double cv = (bottom + top) * 0.5;
            cells.Add(new TileGridCell(cu, cv, "Rectangle", right - left, top - bottom, tileDepth: cellD));
        }

        /// <summary>
        /// Triangle: diameter = edge length; gap = gap between adjacent triangles.
        /// </summary>
        private static List<TileGridCell> GridTriangle(
            double diameter, double gap,
            double uMin, double uMax, double vMin, double vMax)
        {
            var cells = new List<TileGridCell>();
            double size = diameter;
            // An edge of 1 gives an apex height of about 0.866.
            double h = size * Sqrt3 / 2.0;                // apex height
            // Rows are spaced at 0.75 of the edge.
            double rowPitch = size * 0.75;                 // vertical tessellation pitch
            // The gap is applied as a uniform scale of both steps. For example, size 1 and gap
            // 0.05 give a scale of 1.1, a horizontal step of about 0.953 and a vertical step of
            // 0.825.
            double scale = 1.0 + (size > 1e-6 ? 2.0 * gap / size : 0.0);
            double hEff = h * scale;                        // horizontal step
            double vEff = rowPitch * scale;                 // vertical step

            // Loops run one step beyond each bound, and the cells are not clipped.
            for (double v = vMin - vEff; v <= vMax + vEff; v += vEff)
            {
                // Each row holds an up triangle at one third of the pitch and a down triangle at
                // two thirds.
                double vUp = v + rowPitch / 3.0;
                double vDown = v + 2.0 * rowPitch / 3.0;
                for (double u = uMin - hEff; u <= uMax + hEff; u += hEff)
                {
                    cells.Add(new TileGridCell(u, vUp, "Triangle_Up", size, size, tileDepth: 0));
                    // Down triangles sit half a horizontal step to the right, between the up
                    // triangles.
                    cells.Add(new TileGridCell(u + hEff / 2.0, vDown, "Triangle_Down", size, size, tileDepth: 0));
                }
            }
            return cells;
        }

        /// <summary>
        /// Hexagon: diameter = corner-to-corner; gap = face-to-face.
        /// </summary>
        private static List<TileGridCell> GridHexagon(
            double diameter, double gap,
            double uMin, double uMax, double vMin, double vMax)
        {
            // R is the corner radius.
            double R = diameter / 2.0;
            // The apothem is R·√3/2; a diameter of 1 gives R 0.5 and an apothem of about 0.433.
            double apothem = R * Sqrt3 / 2.0;
            var cells = new List<TileGridCell>();

            // Centre spacing within a column is two apothems plus the gap: 0.886 with a gap of
            // 0.02.
            double hpFace = apothem * 2.0 + gap;
            // The ratio of the gapped spacing to the flush spacing, about 1.023 in that example;
            // it falls back to 1 for a near-zero size.
            double hpFull = apothem * 2.0 > 1e-6 ? hpFace / (apothem * 2.0) : 1.0;
            // The column spacing along u is 1.5R scaled by the same ratio, about 0.767 in the
            // example.
            double vStep = R * 1.5 * hpFull;

            int colIndex = 0;
            for (double u = uMin - vStep; u <= uMax + vStep; u += vStep)
            {
                // Odd columns shift by half a spacing, so the hexagons interlock.
                double offsetV = (colIndex % 2 == 1) ? hpFace / 2.0 : 0.0;
                // Loops overscan one spacing past each bound, and the cells are not clipped.
                for (double v = vMin - hpFace + offsetV; v <= vMax + hpFace; v += hpFace)
                {
                    cells.Add(new TileGridCell(u, v, "Hexagon", diameter, diameter, tileDepth: 0));
                }
                colIndex++;
            }
            return cells;
        }

        private static List<TileGridCell> GridHerringbone(
            double w, double h, double jointH, double jointV,
            double uMin, double uMax, double vMin, double vMax,
            double angleDegrees = 45.0)
        {
            var cells = new List<TileGridCell>();
            // The long side is always the length and the short side the width, whatever order
            // tileW and tileH come in.
            double baseLength = Math.Max(w, h);
            double baseWidth = Math.Min(w, h);

            double angleRad = angleDegrees * Math.PI / 180.0;
            double cosA = Math.Cos(angleRad);

            // Projected dimensions
            double pU = baseLength * cosA;

            double stepU = pU + jointH;
            // Row spacing is the width stretched by 1/cos. For example, a 0.1 width at 45° gives
            // about 0.141 plus jointV.
            double stepV = baseWidth / cosA + jointV;

            // Column indices cover the bounds plus two tile lengths on each side.
            int minC = (int)Math.Floor((uMin - baseLength * 2.0) / stepU);
            int maxC = (int)Math.Ceiling((uMax + baseLength * 2.0) / stepU);

            for (int c = minC; c <= maxC; c++)
            {
                // Columns sit at multiples of stepU from the face centre, not from uMin, so a
                // column keeps its position when the bounds change.
                double cU = c * stepU + pU / 2.0;

                double vStart = vMin - baseLength * 2.0;
                double vEnd = vMax + baseLength * 2.0;
                // Rows are likewise anchored at multiples of stepV from zero.
                int startR = (int)Math.Floor(vStart / stepV);
                int endR = (int)Math.Ceiling(vEnd / stepV);

                for (int r = startR; r <= endR; r++)
                {
                    double cV = r * stepV;

                    // C# remainder keeps the dividend's sign (-3 % 2 is -1), so negative columns
                    // still alternate correctly.
                    if (c % 2 == 0)
                    {
                        // The angle is appended to the shape key, so different angles give
                        // distinct keys.
                        cells.Add(new TileGridCell(cU, cV, $"Rectangle_Chevron_45_{angleDegrees}", baseLength, baseWidth, 0));
                    }
                    else
                    {
                        cells.Add(new TileGridCell(cU, cV, $"Rectangle_Chevron_M45_{angleDegrees}", baseLength, baseWidth, 0));
                    }
                }
            }

            return cells;
        }
    }
}

/*
 * Tests the viewport sync engines for crop offsets, cross-sheet moves and same-sheet alignment,
 * along with the grid-extent capture and the pure crop-frame math they rely on. CroppedPlan gives
 * a plan a 0..10 ft crop crossed by one grid along each axis. Place puts a view on a sheet at a
 * box centre with a detail number. Styled adds a view template and an active annotation crop, and
 * AssertDisplayKept confirms that both, plus the category and annotation visibility the engines
 * change while measuring, are restored. The engines take request objects holding element id values
 * and return per-target rows, counts and a transaction outcome.
 */
using Autodesk.Revit.DB;
using static FenbeVel.AQCropFrameMath;

namespace FenbeVel.Tests;

public class ViewportSyncTests
{
    /// <summary>A floor plan cropped to 0..10 ft at 1:100, with a grid along X and a grid along Y that both cross the crop.</summary>
    private static (Document doc, ViewPlan plan, Grid alongX, Grid alongY) CroppedPlan()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        ViewPlan plan = doc.Add(new ViewPlan { Name = "Level 1", ViewType = ViewType.FloorPlan });
        plan.CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(10, 10, 1) };
        plan.CropBoxActive = true;
        // Runs from x = -2 to 13 at y = 5, sticking out 2 ft left and 3 ft right of the crop.
        Grid alongX = doc.Add(new Grid(Line.CreateBound(new XYZ(-2, 5, 0), new XYZ(13, 5, 0))) { Name = "A" });
        // Runs from y = -1 to 12 at x = 5, sticking out 1 ft below and 2 ft above.
        Grid alongY = doc.Add(new Grid(Line.CreateBound(new XYZ(5, -1, 0), new XYZ(5, 12, 0))) { Name = "1" });
        t.Commit();
        return (doc, plan, alongX, alongY);
    }

    private static Viewport Place(Document doc, View view, ViewSheet sheet, XYZ center, string detail)
    {
        Viewport vp = doc.Add(new Viewport { ViewId = view.Id, SheetId = sheet.Id });
        vp.SetBoxCenter(center);
        // The detail number is set on every placed viewport, so the engines can read it from each
        // target.
        vp.AddParameter(new InternalDefinition { Name = "Detail Number", BuiltInParameter = BuiltInParameter.VIEWPORT_DETAIL_NUMBER }, StorageType.String).Set(detail);
        return vp;
    }

    /// <summary>Gives the view a template and an active annotation crop; returns the template id.</summary>
    private static ElementId Styled(Document doc, View view)
    {
        view.AddParameter(new InternalDefinition { Name = "Annotation Crop", BuiltInParameter = BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE }, StorageType.Integer).Set(1);
        // The template is a separate template view of the same view type, named after the view.
        view.ViewTemplateId = doc.Add(new View { Name = view.Name + " style", ViewType = view.ViewType, IsTemplate = true }).Id;
        return view.ViewTemplateId;
    }

    /// <summary>The display the engine strips for measuring is back as it was before the run.</summary>
    private static void AssertDisplayKept(View view, ElementId template, BuiltInCategory hiddenForMeasuring)
    {
        Assert.Equal(template, view.ViewTemplateId);
        Assert.Equal(1, view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE).AsInteger());
        Assert.False(view.AreAnnotationCategoriesHidden);
        // The category hidden for measuring differs by test: grids for the legend, dimensions for
        // the section.
        Assert.False(view.GetCategoryHidden(new ElementId(hiddenForMeasuring)));
    }

    [Fact]
    public void CaptureFrameReadsTheGridOverhangsOnEachSideOfTheCrop()
    {
        var (doc, plan, _, _) = CroppedPlan();

        ViewportSyncGridExtents.SideFrameMm f = ViewportSyncGridExtents.CaptureFrame(plan);

        // The grid along X sticks out 2 ft left and 3 ft right; the grid along Y 1 ft below and 2 ft above.
        Assert.Equal(609.6, f.Left, 6);
        // Overhangs are reported in millimetres at 304.8 per foot, so 3 ft gives 914.4.
        Assert.Equal(914.4, f.Right, 6);
        Assert.Equal(304.8, f.Bottom, 6);
        Assert.Equal(609.6, f.Top, 6);
        // One grid crosses each way, so each count is 1, and with a single line there is nothing
        // to disagree with.
        Assert.Equal((1, 1), (f.HorizontalCount, f.VerticalCount));
        Assert.False(f.HorizontalDisagree || f.VerticalDisagree);
    }

    [Fact]
    public void CropOffsetsWriteTheGridEndsAndAnnotationCropThatAreReadBack()
    {
        var (doc, plan, alongX, _) = CroppedPlan();
        Viewport vp;
        using (var t = new Transaction(doc, "Sheet"))
        {
            t.Start();
            var sheet = doc.Add(new ViewSheet { Name = "Plans", SheetNumber = "A101", ViewType = ViewType.DrawingSheet });
            vp = Place(doc, plan, sheet, new XYZ(1, 1, 0), "1");
            t.Commit();
        }

        // Grid offsets are given per crop side in millimetres. The bottom annotation offset of 0
        // tests the lower limit.
        var result = ViewportSyncCropOffsetsEngine.Execute(doc, new ViewportSyncCropOffsetsRequest
        {
            TargetViewportIdValues = new List<long> { vp.Id.Value },
            GridLeftMm = 100, GridRightMm = 200, GridTopMm = 300, GridBottomMm = 400,
            AnnLeftMm = 5, AnnRightMm = 6, AnnTopMm = 7, AnnBottomMm = 0,
        });

        // On failure the message lists the engine's errors and warnings.
        Assert.True(result.Success, string.Join("; ", result.Errors.Concat(result.Warnings)));
        Assert.Equal("Committed", result.TransactionOutcome);
        var row = Assert.Single(result.Targets);
        // Reading the written grid ends back must give the same offsets, within rounding.
        Assert.Equal((100.0, 200.0, 300.0, 400.0), (Math.Round(row.GridLeftMm, 6), Math.Round(row.GridRightMm, 6), Math.Round(row.GridTopMm, 6), Math.Round(row.GridBottomMm, 6)));
        // A zero annotation offset is raised to the 1/96 ft minimum (3.175 mm, shown as 3.2).
        Assert.Equal((5.0, 6.0, 7.0, 3.2), (row.AnnLeftMm, row.AnnRightMm, row.AnnTopMm, row.AnnBottomMm));
        // The grid now has exactly one view-specific curve in the plan.
        Line own = (Line)Assert.Single(alongX.GetCurvesInView(DatumExtentType.ViewSpecific, plan));
        // The crop's left edge is x = 0, so a 100 mm offset puts the view-specific end at -100 /
        // 304.8, about -0.328 ft.
        Assert.Equal(-100 / 304.8, own.GetEndPoint(0).X, 9);
        // End1 is switched to a view-specific extent, so the new end shows only in this plan.
        Assert.Equal(DatumExtentType.ViewSpecific, alongX.GetDatumExtentTypeInView(DatumEnds.End1, plan));
        // The model extent of the grid is untouched.
        Assert.Equal(-2, ((Line)alongX.Curve).GetEndPoint(0).X, 9);
    }

    [Fact]
    public void CrossSheetSyncCentresTheMatchedViewportsOnTheReferenceAndCopiesScaleAndCrop()
    {
        var doc = new Document();
        Viewport reference, target, pinned;
        ViewPlan refView, targetView;
        using (var t = new Transaction(doc, "Sheets"))
        {
            t.Start();
            refView = doc.Add(new ViewPlan { Name = "L1", ViewType = ViewType.FloorPlan });
            // The reference crop is 40 by 20 ft at scale 50, and the target must take both.
            refView.CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(40, 20, 1) };
            refView.CropBoxActive = true;
            refView.Scale = 50;
            targetView = doc.Add(new ViewPlan { Name = "L2", ViewType = ViewType.FloorPlan });
            // The target crop starts different, so a copied crop can be seen in its new maximum of
            // (40, 20, 1).
            targetView.CropBox = new BoundingBoxXYZ { Min = new XYZ(5, 5, -1), Max = new XYZ(25, 15, 1) };
            targetView.CropBoxActive = true;
            var pinnedView = doc.Add(new ViewPlan { Name = "L3", ViewType = ViewType.FloorPlan });
            pinnedView.CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(10, 10, 1) };
            pinnedView.CropBoxActive = true;
            var s1 = doc.Add(new ViewSheet { Name = "Plan 1", SheetNumber = "A101", ViewType = ViewType.DrawingSheet });
            var s2 = doc.Add(new ViewSheet { Name = "Plan 2", SheetNumber = "A102", ViewType = ViewType.DrawingSheet });
            var s3 = doc.Add(new ViewSheet { Name = "Plan 3", SheetNumber = "A103", ViewType = ViewType.DrawingSheet });
            reference = Place(doc, refView, s1, new XYZ(1.2, 0.9, 0), "1");
            target = Place(doc, targetView, s2, new XYZ(0.5, 0.5, 0), "1");
            pinned = Place(doc, pinnedView, s3, new XYZ(2, 2, 0), "1");
            // Pinning the third viewport shows that the engine still moves it and leaves it
            // pinned.
            pinned.Pinned = true;
            t.Commit();
        }

        // Id 999 matches no element and must come back as a failed row without stopping the
        // others.
        var result = ViewportSyncCrossSheetEngine.Execute(doc, new ViewportSyncCrossSheetRequest
        {
            ReferenceViewportIdValue = reference.Id.Value,
            TargetViewportIdValues = new List<long> { target.Id.Value, pinned.Id.Value, 999 },
            SyncScale = true,
            SyncCropBox = true,
        });

        Assert.Equal("Committed", result.TransactionOutcome);
        // Three ids are processed: the real target and the pinned one succeed, and 999 fails. Any
        // failure makes Success false even though the transaction commits.
        Assert.Equal((3, 2, 1), (result.ProcessedCount, result.SucceededCount, result.FailedCount));
        Assert.False(result.Success);
        Assert.Equal("Failed", result.Targets.Single(r => r.ViewportIdValue == 999).Status);
        foreach (Viewport vp in new[] { target, pinned })
            Assert.True(vp.GetBoxCenter().IsAlmostEqualTo(new XYZ(1.2, 0.9, 0)), vp.GetBoxCenter().ToString());
        Assert.True(pinned.Pinned);
        Assert.Equal(50, targetView.Scale);
        Assert.Equal(new XYZ(40, 20, 1).ToString(), targetView.CropBox.Max.ToString());
        var row = result.Targets.Single(r => r.ViewportIdValue == target.Id.Value);
        // DeltaXmm is the sheet move in millimetres: (1.2 - 0.5) ft × 304.8 = 213.36.
        Assert.Equal(1.2 * 304.8 - 0.5 * 304.8, row.DeltaXmm, 6);
    }

    [Fact]
    public void CrossSheetSyncStopsBeforeAnyChangeWithoutItsReferenceOrTargets()
    {
        var doc = new Document();
        // In an empty document neither id resolves, so the engine reports a missing reference and
        // opens no transaction.
        var missingRef = ViewportSyncCrossSheetEngine.Execute(doc, new ViewportSyncCrossSheetRequest { ReferenceViewportIdValue = 5, TargetViewportIdValues = new List<long> { 6 } });
        Assert.Equal(("Missing reference viewport.", "None"), (missingRef.Summary, missingRef.TransactionOutcome));
        Assert.Equal("NotRequested", missingRef.SectionHeadStatus);
    }

    [Fact]
    public void CrossSheetSyncOfALegendOnTwoSheetsGivesTheLegendBackItsTemplateAndAnnotations()
    {
        var doc = new Document();
        Viewport reference, target;
        View legend;
        ElementId style;
        using (var t = new Transaction(doc, "Sheets"))
        {
            t.Start();
            // The stand-in measures a viewport box only from an active crop.
            legend = doc.Add(new View { Name = "Wall types", ViewType = ViewType.Legend });
            legend.CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(10, 10, 1) };
            legend.CropBoxActive = true;
            // The legend gets a template and an active annotation crop, both of which must survive
            // the run.
            style = Styled(doc, legend);
            reference = Place(doc, legend, doc.Add(new ViewSheet { Name = "Plan 1", SheetNumber = "A101", ViewType = ViewType.DrawingSheet }), new XYZ(1, 1, 0), "1");
            // The same legend is placed on two sheets, so the reference and the target share one
            // view.
            target = Place(doc, legend, doc.Add(new ViewSheet { Name = "Plan 2", SheetNumber = "A102", ViewType = ViewType.DrawingSheet }), new XYZ(2, 3, 0), "1");
            t.Commit();
        }

        var result = ViewportSyncCrossSheetEngine.Execute(doc, new ViewportSyncCrossSheetRequest
        {
            ReferenceViewportIdValue = reference.Id.Value,
            TargetViewportIdValues = new List<long> { target.Id.Value },
        });

        Assert.Equal("Committed", result.TransactionOutcome);
        // The target moves from (2, 3) to the reference centre (1, 1).
        Assert.True(target.GetBoxCenter().IsAlmostEqualTo(new XYZ(1, 1, 0)));
        AssertDisplayKept(legend, style, BuiltInCategory.OST_Grids);
    }

    [Fact]
    public void SameSheetSyncAlignsOnlyTheChosenAxisAndSkipsViewportsOnOtherSheets()
    {
        var doc = new Document();
        Viewport reference, target, elsewhere;
        using (var t = new Transaction(doc, "Sheets"))
        {
            t.Start();
            // Builds a section view with a 0..10 ft active crop; the engines need an active crop
            // to measure a viewport box.
            View Cropped(string name)
            {
                var v = doc.Add(new ViewSection { Name = name, ViewType = ViewType.Section });
                v.CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(10, 10, 1) };
                v.CropBoxActive = true;
                return v;
            }
            var sheet = doc.Add(new ViewSheet { Name = "Sections", SheetNumber = "A301", ViewType = ViewType.DrawingSheet });
            var other = doc.Add(new ViewSheet { Name = "More", SheetNumber = "A302", ViewType = ViewType.DrawingSheet });
            reference = Place(doc, Cropped("S1"), sheet, new XYZ(1, 2, 0), "1");
            target = Place(doc, Cropped("S2"), sheet, new XYZ(3, 1, 0), "2");
            // This viewport sits on another sheet, so the same-sheet engine must skip it.
            elsewhere = Place(doc, Cropped("S3"), other, new XYZ(5, 5, 0), "3");
            t.Commit();
        }

        var result = ViewportSyncSameSheetEngine.Execute(doc, new ViewportSyncSameSheetRequest
        {
            ReferenceViewportIdValue = reference.Id.Value,
            TargetViewportIdValues = new List<long> { target.Id.Value, elsewhere.Id.Value },
            AlignX = true,
        });

        // One target is aligned and the one on the other sheet is counted as skipped, not failed.
        Assert.Equal((1, 1, 0), (result.SucceededCount, result.SkippedCount, result.FailedCount));
        // With only AlignX set, the target takes the reference's x of 1 and keeps its own y of 1.
        Assert.True(target.GetBoxCenter().IsAlmostEqualTo(new XYZ(1, 1, 0)));
        Assert.True(elsewhere.GetBoxCenter().IsAlmostEqualTo(new XYZ(5, 5, 0)));
    }

    [Fact]
    public void SameSheetSyncWithTheReferenceAmongTheTargetsGivesItsViewBackItsTemplateAndAnnotations()
    {
        var doc = new Document();
        Viewport reference, target;
        View refView;
        ElementId style;
        using (var t = new Transaction(doc, "Sheet"))
        {
            t.Start();
            var sheet = doc.Add(new ViewSheet { Name = "Sections", SheetNumber = "A301", ViewType = ViewType.DrawingSheet });
            refView = doc.Add(new ViewSection { Name = "S1", ViewType = ViewType.Section });
            var other = doc.Add(new ViewSection { Name = "S2", ViewType = ViewType.Section });
            foreach (View v in new[] { refView, other })
            {
                v.CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(10, 10, 1) };
                v.CropBoxActive = true;
            }
            style = Styled(doc, refView);
            reference = Place(doc, refView, sheet, new XYZ(1, 2, 0), "1");
            target = Place(doc, other, sheet, new XYZ(3, 1, 0), "2");
            t.Commit();
        }

        // Every viewport on the sheet is selected, the reference included.
        var result = ViewportSyncSameSheetEngine.Execute(doc, new ViewportSyncSameSheetRequest
        {
            ReferenceViewportIdValue = reference.Id.Value,
            TargetViewportIdValues = new List<long> { reference.Id.Value, target.Id.Value },
            AlignY = true,
        });

        // The reference is counted among the successes, so it is handled like any other target.
        Assert.Equal(("Committed", 2), (result.TransactionOutcome, result.SucceededCount));
        // With only AlignY set, the target takes the reference's y of 2 and keeps its own x of 3.
        Assert.True(target.GetBoxCenter().IsAlmostEqualTo(new XYZ(3, 2, 0)));
        AssertDisplayKept(refView, style, BuiltInCategory.OST_Dimensions);
    }

    [Fact]
    public void CropFrameMathMeasuresAndReappliesOverhangsPerLineKind()
    {
        var crop = new CropRect { MinX = 0, MinY = 0, MaxX = 10, MaxY = 10 };
        // A line at exactly 45 degrees, from (0, 0) to (1, 1), is classed as horizontal.
        Assert.Equal(LineKind.Horizontal, Kind(new Line2 { X1 = 1, Y1 = 1 }));

        // A horizontal line from x = -2 to 13 over a 0..10 crop overhangs 2 on the left and 3 on
        // the right, and nothing vertically.
        Assert.True(TryOverhangs(crop, new Line2 { X0 = -2, Y0 = 5, X1 = 13, Y1 = 5 }, out double l, out double r, out double top, out double bottom));
        Assert.Equal((2.0, 3.0, 0.0, 0.0), (l, r, top, bottom));
        // This vertical line is drawn downward, from y = 12 to -1, and still gives top 2 and
        // bottom 1, so drawing direction does not matter.
        Assert.True(TryOverhangs(crop, new Line2 { X0 = 5, Y0 = 12, X1 = 5, Y1 = -1 }, out l, out r, out top, out bottom));
        Assert.Equal((0.0, 0.0, 2.0, 1.0), (l, r, top, bottom));
        // The crop here has zero width, since MinX and MaxX are both 0, so measuring fails and the
        // outputs come back as zero.
        Assert.False(TryOverhangs(new CropRect { MaxX = 0, MaxY = 10 }, new Line2 { X1 = 5 }, out l, out _, out _, out _));
        Assert.Equal(0, l);

        // A line drawn right to left keeps its direction.
        Assert.True(TryApply(crop, new Line2 { X0 = 13, Y0 = 5, X1 = -2, Y1 = 5 }, 1, 4, 0, 0, out Line2 moved));
        Assert.Equal((14.0, -1.0), (moved.X0, moved.X1));
        // Overhangs that cancel the whole crop height collapse a vertical line.
        Assert.False(TryApply(crop, new Line2 { X0 = 5, Y0 = -1, X1 = 5, Y1 = 12 }, 0, 0, -10, 0, out _));
    }

    [Fact]
    public void CropFrameMathMedianFrameOffsetAndPaperMillimetres()
    {
        var values = new List<double> { 10, 1, 3, 2 };
        // Sorted, the values are 1, 2, 3, 10; with an even count the median is (2 + 3) / 2 = 2.5.
        Assert.Equal(2.5, Median(values));
        // Median must not reorder the caller's list.
        Assert.Equal(new List<double> { 10, 1, 3, 2 }, values);
        Assert.Equal(0, Median(new List<double>()));
        // Two view feet become 609.6 paper millimetres, at 304.8 mm per foot.
        Assert.Equal(609.6, ViewFeetToPaperMm(2), 9);
        ToFrameOffset(5, 7, 1, 2, out double ox, out double oy);
        // The offset is the first point minus the second: (5 - 1, 7 - 2).
        Assert.Equal((4.0, 5.0), (ox, oy));
    }

    [Fact]
    public void InfiniteLineClipsToTheCropRectangleOrMissesIt()
    {
        Assert.True(ViewportSyncGridExtents.TryClipInfiniteLineToRect(0, 0, 1, 0, -1, 2, -1, 1, out double enter, out double exit));
        // A line through (0, 0) along +X meets x = -1 and x = 2, so it enters at parameter -1 and
        // leaves at 2.
        Assert.Equal((-1.0, 2.0), (enter, exit));
        // Moving the line to y = 5 puts it beyond the y bounds of -1 to 1, so it misses the
        // rectangle.
        Assert.False(ViewportSyncGridExtents.TryClipInfiniteLineToRect(0, 5, 1, 0, -1, 2, -1, 1, out _, out _));
    }

    [Fact]
    public void AViewportRowCanOnlyBeTickedOnceItHasAMatch()
    {
        var item = new ViewportItem("A101", "Plan", new ElementId(1));
        item.IsSelected = true;
        // Ticking is ignored while the row has no match.
        Assert.False(item.IsSelected);
        item.HasMatch = true;
        item.IsSelected = true;
        Assert.True(item.IsSelected);

        var changed = new List<string>();
        item.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
        // UpdateStatus must raise a change for StatusGlyph, so a bound view refreshes the icon as
        // well as the status text.
        item.UpdateStatus("Error", "Failed", "x");
        Assert.Contains(nameof(ViewportItem.StatusGlyph), changed);
        Assert.Equal("\u2717", item.StatusGlyph);
    }
}

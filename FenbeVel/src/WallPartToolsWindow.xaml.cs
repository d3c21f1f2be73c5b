/*
 * Draws a scaled 2D preview of the view model's outline loops, cut lines and origin marker onto a
 * canvas. When the DataContext changes, the window moves its PropertyChanged subscription to the
 * new model and redraws. Later redraws come from PreviewRevision changes and canvas size changes.
 * LoopU and LoopV are read as parallel coordinate arrays, and LoopEnds splits them into closed
 * loops.
 */
using FenbeVel.WPF;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FenbeVel;

public partial class WallPartToolsWindow : BaseAQWindow
{
    private WallPartToolsViewModel? _model;

    protected override bool UseTransparentChrome => false;

    public WallPartToolsWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Hook();
    }

    private void Hook()
    {
        // Unsubscribing from the previous model keeps a replaced model from triggering redraws.
        if (_model != null)
            _model.PropertyChanged -= OnModelChanged;
        _model = DataContext as WallPartToolsViewModel;
        if (_model != null)
            _model.PropertyChanged += OnModelChanged;
        // Redraws at once, so a null model leaves an empty canvas.
        Draw();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Other property changes are ignored.
        if (args.PropertyName == nameof(WallPartToolsViewModel.PreviewRevision))
            Draw();
    }

    private void Draw()
    {
        // Clearing first means every early return leaves the canvas blank.
        PreviewCanvas.Children.Clear();
        if (_model == null || _model.LoopU is null || _model.LoopU.Length < 2)
            return;

        var minU = _model.LoopU[0];
        var maxU = minU;
        var minV = _model.LoopV[0];
        var maxV = minV;
        // The bounding box spans the points of all loops together.
        for (var i = 0; i < _model.LoopU.Length; i++)
        {
            minU = Math.Min(minU, _model.LoopU[i]);
            maxU = Math.Max(maxU, _model.LoopU[i]);
            minV = Math.Min(minV, _model.LoopV[i]);
            maxV = Math.Max(maxV, _model.LoopV[i]);
        }

        var width = Math.Max(1, PreviewCanvas.ActualWidth);
        var height = Math.Max(1, PreviewCanvas.ActualHeight);
        // Before layout the canvas has no size, so drawing waits for SizeChanged. Removing the
        // handler first stops repeated calls from stacking it.
        if (width < 2 || height < 2)
        {
            PreviewCanvas.SizeChanged -= OnSizeChanged;
            PreviewCanvas.SizeChanged += OnSizeChanged;
            return;
        }

        // Spans are floored at 1 so a degenerate outline avoids division by zero.
        var spanU = Math.Max(1.0, maxU - minU);
        var spanV = Math.Max(1.0, maxV - minV);
        // One scale keeps the aspect ratio, with a 12 px margin per side. For a 224x124 canvas and
        // spans of 2000x500, the scale is min(0.1, 0.2) = 0.1, giving a 200x50 drawing at offset
        // (12, 37).
        var scale = Math.Min((width - 24) / spanU, (height - 24) / spanV);
        var drawWidth = spanU * scale;
        var drawHeight = spanV * scale;
        var offsetX = (width - drawWidth) / 2;
        var offsetY = (height - drawHeight) / 2;

        // V is flipped because canvas Y grows downward.
        Point Map(double x, double y)
            => new(offsetX + (x - minU) * scale, offsetY + (maxV - y) * scale);

        var bodyBrush = (Brush)FindResource("BodyForeground");
        var cutBrush = (Brush)FindResource("AccentBrush");
        var loopStart = 0;
        // Each entry is an exclusive end index, and the last point wraps back to loopStart. For
        // LoopEnds [4, 7], points 0–3 form one loop and points 4–6 another, closed by edge 6→4.
        foreach (var loopEnd in _model.LoopEnds)
        {
            for (var i = loopStart; i < loopEnd; i++)
            {
                var next = i + 1 < loopEnd ? i + 1 : loopStart;
                PreviewCanvas.Children.Add(Line(Map(_model.LoopU[i], _model.LoopV[i]), Map(_model.LoopU[next], _model.LoopV[next]), bodyBrush, 1.2));
            }
            loopStart = loopEnd;
        }

        // A null Cuts list counts as empty.
        foreach (var cut in _model.Cuts ?? [])
        {
            PreviewCanvas.Children.Add(Line(Map(cut.StartU, cut.StartV), Map(cut.EndU, cut.EndV), cutBrush, 1.6));
        }

        // Draws a 12 px cross plus 18 px arms toward +U and +V (up on screen).
        var point = Map(_model.OriginU, _model.OriginV);
        var origin = (Brush)FindResource("StatusReadyFg");
        PreviewCanvas.Children.Add(Line(new Point(point.X - 6, point.Y), new Point(point.X + 6, point.Y), origin, 1.4));
        PreviewCanvas.Children.Add(Line(new Point(point.X, point.Y - 6), new Point(point.X, point.Y + 6), origin, 1.4));
        PreviewCanvas.Children.Add(Line(point, new Point(point.X + 18, point.Y), origin, 1.2));
        PreviewCanvas.Children.Add(Line(point, new Point(point.X, point.Y - 18), origin, 1.2));
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs args) => Draw();

    private void OnRuleChanged(object sender, RoutedEventArgs args) => _model?.RefreshPreviewNotice();

    private static Line Line(Point start, Point end, Brush brush, double thickness) => new()
    {
        X1 = start.X,
        Y1 = start.Y,
        X2 = end.X,
        Y2 = end.Y,
        Stroke = brush,
        StrokeThickness = thickness
    };
}

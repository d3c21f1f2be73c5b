/*
 * Shows a 2D preview of wall frame members and redraws it whenever the view model raises
 * PreviewChanged. Any slider, text, selection or checkbox change inside the window asks the model
 * to invalidate the preview. The subscription follows DataContext changes and is removed when the
 * window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class WallFrameWindow : BaseAQWindow
    {
        private WallFrameViewModel? _model;

        public WallFrameWindow()
        {
            InitializeComponent();
            DataContextChanged += OnContextChanged;
            // Handlers are registered on the window, so they catch routed events that bubble up
            // from any child control.
            AddHandler(RangeBase.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>((_, _) => _model?.InvalidatePreview()));
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => _model?.InvalidatePreview()));
            AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) => _model?.InvalidatePreview()));
            // Only checkboxes count, so radio or toggle buttons that raise Checked do not
            // invalidate the preview.
            AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, e) => { if (e.OriginalSource is CheckBox) _model?.InvalidatePreview(); }));
            AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, e) => { if (e.OriginalSource is CheckBox) _model?.InvalidatePreview(); }));
            PreviewCanvas.SizeChanged += (_, _) => DrawPreview();
            Closed += (_, _) => { if (_model != null) _model.PreviewChanged -= DrawPreview; };
        }

        private void OnContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The previous model is unsubscribed first, so a replaced model can no longer trigger
            // redraws.
            if (_model != null) _model.PreviewChanged -= DrawPreview;
            _model = e.NewValue as WallFrameViewModel;
            if (_model != null) _model.PreviewChanged += DrawPreview;
        }
        private void DrawPreview()
        {
            PreviewCanvas.Children.Clear();
            if (_model == null || _model.PreviewMembers.Count == 0) return;
            var pts = _model.PreviewMembers.SelectMany(m => new[] { m.LayoutStartMm, m.LayoutEndMm }).ToList();
            // Ranges are at least 1 mm so that all-equal coordinates do not cause a division by
            // zero.
            double minX = pts.Min(p => p[0]), minY = pts.Min(p => p[1]);
            double rangeX = Math.Max(1, pts.Max(p => p[0]) - minX);
            double rangeY = Math.Max(1, pts.Max(p => p[1]) - minY);
            // The scale fits the canvas width less 20 px and a fixed 180 px height. For example, a
            // width of 520, rangeX of 5000 and rangeY of 2400 give min(0.1, 0.075) = 0.075.
            double scale = Math.Min(Math.Max(1, PreviewCanvas.ActualWidth - 20) / rangeX, 180 / rangeY);
            foreach (var m in _model.PreviewMembers)
            {
                // X starts 10 px in, and Y is flipped from 190, so the lowest point sits at 190
                // and larger millimetre Y values draw higher.
                var line = new System.Windows.Shapes.Line {
                    X1 = 10 + (m.LayoutStartMm[0] - minX) * scale,
                    Y1 = 190 - (m.LayoutStartMm[1] - minY) * scale,
                    X2 = 10 + (m.LayoutEndMm[0] - minX) * scale,
                    Y2 = 190 - (m.LayoutEndMm[1] - minY) * scale,
                    StrokeThickness = 2
                };
                // A resource reference is used instead of a fixed brush; members with SystemIndex
                // 1 use AccentBrush.
                line.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty,
                    m.SystemIndex == 1 ? "AccentBrush" : "BodyForeground");
                PreviewCanvas.Children.Add(line);
            }
        }
    }
}

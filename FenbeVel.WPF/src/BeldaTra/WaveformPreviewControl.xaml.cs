/*
 * Draws a preview of a waveform on a fixed 400 by 120 canvas. GeneratePoints turns the input
 * properties into four output properties: a 201-point PathPoints polyline, an InstructionText
 * description, PathY (the height of the zero-offset line) and a CycleWidth in canvas units.
 * SelectedWaveform, FactorValue, FactorLabel, MinOffset, MaxOffset, PhaseOffset and IsRandomPhase
 * share one changed-callback that reruns the whole calculation. The four outputs have no callback,
 * so writing them from GeneratePoints does not recurse. The constructor runs one pass so the
 * defaults show before any input changes.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace FenbeVel.WPF.BeldaTra
{
    public partial class WaveformPreviewControl : System.Windows.Controls.UserControl
    {
        // --- Dependency Properties ---
        public static readonly DependencyProperty SelectedWaveformProperty =
            DependencyProperty.Register(nameof(SelectedWaveform), typeof(string), typeof(WaveformPreviewControl),
                new PropertyMetadata("Sine Wave", OnWaveformChanged));

        /// <summary>
        /// GeneratePoints reads this as k, with a floor of 0.1. It sets the cycle count for Sine,
        /// Triangle and Square, the level count for Staircase, the sharpness of the bell curve and
        /// the scale of the Random noise.
        /// </summary>
        public static readonly DependencyProperty FactorValueProperty =
            DependencyProperty.Register(nameof(FactorValue), typeof(double), typeof(WaveformPreviewControl),
                new PropertyMetadata(1.0, OnWaveformChanged));

        public static readonly DependencyProperty FactorLabelProperty =
            DependencyProperty.Register(nameof(FactorLabel), typeof(string), typeof(WaveformPreviewControl),
                new PropertyMetadata("Cycles", OnWaveformChanged));

        /// <summary>
        /// Output only: GeneratePoints assigns a new PointCollection on every pass rather than
        /// editing the previous one.
        /// </summary>
        public static readonly DependencyProperty PathPointsProperty =
            DependencyProperty.Register(nameof(PathPoints), typeof(PointCollection), typeof(WaveformPreviewControl), new PropertyMetadata(null));

        public static readonly DependencyProperty MinOffsetProperty =
            DependencyProperty.Register(nameof(MinOffset), typeof(double), typeof(WaveformPreviewControl), new PropertyMetadata(0.0, OnWaveformChanged));

        public static readonly DependencyProperty MaxOffsetProperty =
            DependencyProperty.Register(nameof(MaxOffset), typeof(double), typeof(WaveformPreviewControl), new PropertyMetadata(1.0, OnWaveformChanged));

        /// <summary>
        /// Output: the canvas Y of the zero-offset line, derived from MinOffset and MaxOffset.
        /// </summary>
        public static readonly DependencyProperty PathYProperty =
            DependencyProperty.Register(nameof(PathY), typeof(double), typeof(WaveformPreviewControl), new PropertyMetadata(0.0));

        public static readonly DependencyProperty PhaseOffsetProperty =
            DependencyProperty.Register(nameof(PhaseOffset), typeof(double), typeof(WaveformPreviewControl), new PropertyMetadata(0.0, OnWaveformChanged));

        public static readonly DependencyProperty IsRandomPhaseProperty =
            DependencyProperty.Register(nameof(IsRandomPhase), typeof(bool), typeof(WaveformPreviewControl), new PropertyMetadata(false, OnWaveformChanged));

        /// <summary>
        /// Output, but GeneratePoints writes it only while it is empty.
        /// </summary>
        public static readonly DependencyProperty InstructionTextProperty =
            DependencyProperty.Register(nameof(InstructionText), typeof(string), typeof(WaveformPreviewControl), new PropertyMetadata(""));

        /// <summary>
        /// Output: the canvas width of one cycle, capped at the canvas width.
        /// </summary>
        public static readonly DependencyProperty CycleWidthProperty =
            DependencyProperty.Register(nameof(CycleWidth), typeof(double), typeof(WaveformPreviewControl), new PropertyMetadata(0.0));


        // --- Properties ---
        public string SelectedWaveform
        {
            get { return (string)GetValue(SelectedWaveformProperty); }
            set { SetValue(SelectedWaveformProperty, value); }
        }

        public double FactorValue
        {
            get { return (double)GetValue(FactorValueProperty); }
            set { SetValue(FactorValueProperty, value); }
        }

        public string FactorLabel
        {
            get { return (string)GetValue(FactorLabelProperty); }
            set { SetValue(FactorLabelProperty, value); }
        }

        public PointCollection PathPoints
        {
            get { return (PointCollection)GetValue(PathPointsProperty); }
            set { SetValue(PathPointsProperty, value); }
        }

        public double MinOffset
        {
            get { return (double)GetValue(MinOffsetProperty); }
            set { SetValue(MinOffsetProperty, value); }
        }

        public double MaxOffset
        {
            get { return (double)GetValue(MaxOffsetProperty); }
            set { SetValue(MaxOffsetProperty, value); }
        }

        public double PathY
        {
            get { return (double)GetValue(PathYProperty); }
            set { SetValue(PathYProperty, value); }
        }

        public double PhaseOffset
        {
            get { return (double)GetValue(PhaseOffsetProperty); }
            set { SetValue(PhaseOffsetProperty, value); }
        }

        public bool IsRandomPhase
        {
            get { return (bool)GetValue(IsRandomPhaseProperty); }
            set { SetValue(IsRandomPhaseProperty, value); }
        }

        public string InstructionText
        {
            get { return (string)GetValue(InstructionTextProperty); }
            set { SetValue(InstructionTextProperty, value); }
        }

        public double CycleWidth
        {
            get { return (double)GetValue(CycleWidthProperty); }
            set { SetValue(CycleWidthProperty, value); }
        }

        public WaveformPreviewControl()
        {
            InitializeComponent();
            GeneratePoints();
        }

        /// <summary>
        /// Every input property shares this callback, and each call rebuilds from scratch, so the
        /// order in which inputs change does not matter.
        /// </summary>
        private static void OnWaveformChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WaveformPreviewControl control)
            {
                control.GeneratePoints();
            }
        }

        private void GeneratePoints()
        {
            PointCollection points = new PointCollection();

            // The fixed grid has 200 intervals, giving 201 points, so x runs 0, 2, 4 … 400 and
            // both ends are sampled.
            int steps = 200;
            double width = 400.0;
            double height = 120.0;

            // The floor keeps width / k finite at the end and stops a zero or negative factor from
            // collapsing the periodic shapes; a FactorValue of 0 draws as 0.1.
            double k = Math.Max(0.1, FactorValue);
            string type = SelectedWaveform ?? "Sine Wave";

            // Only the matched case fills this, on the first sample; an unmatched name leaves it
            // empty.
            string instruction = "";

            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps; // 0.0 to 1.0
                double x = t * width;

                double vNormalized = 0.0; // value between 0.0 and 1.0

                switch (type)
                {
                    case "Sine Wave":
                        if (i == 0) instruction = "Sine Wave: Smooth, rhythmic wave pattern. Adjust Wavelength and Phase Alignment.";
                        // PhaseOffset is a percentage of one cycle: 25 gives a shift of π/2, so
                        // the wave starts at its peak, v = (1 + 1) / 2 = 1, which is y = 0.
                        double shift = (PhaseOffset / 100.0) * 2 * Math.PI;
                        if (IsRandomPhase)
                        {
                            // The generator is reseeded with the same constant on every sample, so
                            // the extra shift is identical for all 201 points and on every redraw.
                            // It scales with PhaseOffset, so a PhaseOffset of 0 adds nothing.
                            var rnd = new Random(42);
                            shift += rnd.NextDouble() * 2 * Math.PI * (PhaseOffset / 100.0);
                        }
                        vNormalized = (Math.Sin(t * k * 2 * Math.PI + shift) + 1.0) / 2.0;
                        break;
                    case "Linear (Ramp)":
                        if (i == 0) instruction = "Linear Ramp: Steady linear increase from Min (start) to Max (end).";
                        vNormalized = t;
                        break;
                    case "Triangle (Răng cưa)":
                        if (i == 0) instruction = "Triangle (Zigzag): Repeating zigzag pattern. Ideal for alternating A-frame roof profiles.";
                        // This ramps from 0 to 2 once per cycle and folds the upper half down.
                        // With k = 2 and t = 0.375 the modulo gives 1.5, which folds to 0.5.
                        vNormalized = ((t * k * 2.0) % 2.0);
                        if (vNormalized > 1.0) vNormalized = 2.0 - vNormalized;
                        break;
                    case "Square Wave":
                    case "Square (Nhị phân)":
                        if (i == 0) instruction = "Square (Binary): Abrupt jump between Min and Max — no intermediate values. Good for alternating panel arrays.";
                        // The signal is high for the first half of each cycle and low for the
                        // second: with k = 2, t below 0.25 gives 1 and t from 0.25 to 0.5 gives 0.
                        vNormalized = ((t * k) % 1.0) < 0.5 ? 1.0 : 0.0;
                        break;
                    case "Staircase":
                    case "Staircase (Bậc Thang)":
                        if (i == 0) instruction = "Staircase: Stepped distribution. Each level is flat rather than sloped.";
                        int stepsCount = Math.Max(1, (int)Math.Round(k));
                        // Levels are spread so the last one lands on 1. With k = 4, t in [0, 0.25)
                        // gives 0, [0.25, 0.5) gives 1/3 and [0.75, 1) gives 1. At t = 1 the floor
                        // is 4, giving 4/3, which the next line clips to 1. With one level the
                        // divisor is 1, so the line stays at 0 until the final point.
                        double quantized = Math.Floor(t * stepsCount) / (stepsCount > 1 ? stepsCount - 1 : 1);
                        vNormalized = quantized > 1.0 ? 1.0 : quantized;
                        break;
                    case "Bell Curve (Gaussian)":
                        if (i == 0) instruction = "Bell Curve: Peak value concentrated at the center, tapering softly toward both sides.";
                        // g runs from -1 to 1, so the peak sits at the center. The edges sit at
                        // exp(-k), about 0.37 for k = 1, and a larger factor narrows the bell.
                        double g = (t * 2.0) - 1.0;
                        double gaussFactor = Math.Max(0.1, k);
                        vNormalized = Math.Exp(-(g * g) * gaussFactor);
                        break;
                    case "Parabolic (Curve)":
                        if (i == 0) instruction = "Parabolic: Bell-shaped curve with the highest point at the midpoint (50% along the path).";
                        // The curve is 0 at both ends and 1 at t = 0.5; the clamp below only
                        // guards the floor.
                        vNormalized = 1.0 - Math.Pow((t - 0.5) * 2.0, 2);
                        if (vNormalized < 0) vNormalized = 0;
                        break;
                    case "Random":
                        if (i == 0) instruction = "Random (Noise): Natural terrain-like variation. Adjust scale and phase.";
                        // Smooth noise interpolation
                        var coordX = (t * k + (PhaseOffset / 100.0) * 5.0);
                        // This is value noise. Each integer lattice point n gets the first draw of
                        // a generator seeded 123 + n, so the same n always yields the same height.
                        // Points in between are blended with the smoothstep weight 3f² − 2f³.
                        // PhaseOffset slides the window by 5 cells per 100. Example: coordX = 2.25
                        // gives n0 = 2, fracT = 0.25 and smoothFrac = 0.15625, so the result is
                        // 84% of lattice 2's height plus 16% of lattice 3's.
                        var n0 = (int)Math.Floor(coordX);
                        var n1 = n0 + 1;
                        var fracT = (coordX - n0);
                        var smoothFrac = fracT * fracT * (3 - 2 * fracT);

                        var rand0 = new Random(123 + n0);
                        var rand1 = new Random(123 + n1);

                        vNormalized = (rand0.NextDouble() * (1.0 - smoothFrac)) + (rand1.NextDouble() * smoothFrac);
                        break;
                    default:
                        // Unknown names draw a flat line at mid height.
                        vNormalized = 0.5;
                        break;
                }

                // Invert Y (screen Y origin is top)
                double y = height - (vNormalized * height);
                points.Add(new System.Windows.Point(x, y));
            }

            PathPoints = points;
            // Once the text holds an instruction, later waveform changes leave it as it is. The
            // constructor's pass fills it only if it is still empty at that point.
            if (string.IsNullOrEmpty(InstructionText))
            {
                InstructionText = instruction;
            }

            double range = MaxOffset - MinOffset;
            // A near-zero span falls back to 1 to avoid dividing by zero.
            if (Math.Abs(range) < 0.0001) range = 1.0;

            // Position of the zero offset line: MinOffset corresponds to bottom (normalized 0)
            // normalized = (offset - MinOffset) / range
            // y = height - (height * normalized) = height * (1 - (0 - MinOffset) / range)
            double zeroNormalized = (0.0 - MinOffset) / range;
            // Example: MinOffset -1 and MaxOffset 1 give zeroNormalized 0.5 and PathY 60, mid
            // canvas; the defaults 0 and 1 give 120, the bottom edge.
            PathY = height * (1.0 - zeroNormalized);

            // One cycle spans width / k, which is 100 for k = 4. The non-periodic shapes use the
            // full width, and the cap turns a k below 1 (for example 0.5, giving 800) into 400.
            double calculatedCycleWidth = width / k;
            if (type == "Random" || type == "Linear (Ramp)" || type == "Parabolic (Curve)")
            {
                calculatedCycleWidth = width;
            }
            if (type == "Bell Curve (Gaussian)")
            {
                calculatedCycleWidth = width;
            }

            if (calculatedCycleWidth > width) calculatedCycleWidth = width;
            CycleWidth = calculatedCycleWidth;
        }
    }
}

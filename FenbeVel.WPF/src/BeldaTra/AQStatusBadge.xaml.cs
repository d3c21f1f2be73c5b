/*
 * Holds the display values for one status badge (bucket, text, glyph, detail and a compact flag)
 * as dependency properties, so that the control's markup, styles and bindings can read and set
 * them. There is no logic beyond storing the values.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenbeVel.WPF.BeldaTra
{
    public partial class AQStatusBadge : UserControl
    {
        /// <summary>
        /// Defaults to an empty string rather than null, so a badge with nothing bound still
        /// returns "" from the getter. This and the other string properties have no change
        /// callbacks, so setting them only updates bindings.
        /// </summary>
        public static readonly DependencyProperty StatusBucketProperty =
            DependencyProperty.Register(nameof(StatusBucket), typeof(string), typeof(AQStatusBadge),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty StatusTextProperty =
            DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(AQStatusBadge),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty StatusGlyphProperty =
            DependencyProperty.Register(nameof(StatusGlyph), typeof(string), typeof(AQStatusBadge),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty StatusDetailProperty =
            DependencyProperty.Register(nameof(StatusDetail), typeof(string), typeof(AQStatusBadge),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// False by default, meaning the full-size badge unless a caller opts in.
        /// </summary>
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(AQStatusBadge),
                new PropertyMetadata(false));

        public string StatusBucket
        {
            get => (string)GetValue(StatusBucketProperty);
            set => SetValue(StatusBucketProperty, value);
        }

        public string StatusText
        {
            get => (string)GetValue(StatusTextProperty);
            set => SetValue(StatusTextProperty, value);
        }

        public string StatusGlyph
        {
            get => (string)GetValue(StatusGlyphProperty);
            set => SetValue(StatusGlyphProperty, value);
        }

        public string StatusDetail
        {
            get => (string)GetValue(StatusDetailProperty);
            set => SetValue(StatusDetailProperty, value);
        }

        public bool IsCompact
        {
            get => (bool)GetValue(IsCompactProperty);
            set => SetValue(IsCompactProperty, value);
        }

        /// <summary>
        /// InitializeComponent loads the markup half of this partial class. Named elements from
        /// that markup exist only after it runs.
        /// </summary>
        public AQStatusBadge()
        {
            InitializeComponent();
        }
    }
}

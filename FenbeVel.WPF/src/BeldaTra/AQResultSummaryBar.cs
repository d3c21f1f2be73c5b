/*
 * Summary bar that shows success, skipped and error counts and the elapsed time after an import or
 * export. ErrorCount and Elapsed each drive a derived, read-only property through a change
 * callback. The host sets the counts and the time, and the bar exposes HasErrors and ElapsedText
 * for binding.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenbeVel.WPF.BeldaTra;

// ══════════════════════════════════════════════════════════════════════════════
// AQResultSummaryBar — thanh kết quả sau Import / Export
// Hiển thị: ✔ N thành công • ⚠ N bỏ qua • ✗ N lỗi • thời gian
// ══════════════════════════════════════════════════════════════════════════════

public partial class AQResultSummaryBar : UserControl
{
    public static readonly DependencyProperty SuccessCountProperty =
        DependencyProperty.Register(nameof(SuccessCount), typeof(int), typeof(AQResultSummaryBar),
            new PropertyMetadata(0));

    public static readonly DependencyProperty SkippedCountProperty =
        DependencyProperty.Register(nameof(SkippedCount), typeof(int), typeof(AQResultSummaryBar),
            new PropertyMetadata(0));

    public static readonly DependencyProperty ErrorCountProperty =
        DependencyProperty.Register(nameof(ErrorCount), typeof(int), typeof(AQResultSummaryBar),
            new FrameworkPropertyMetadata(0, OnErrorCountChanged));

    /// <summary>
    /// Derived from ErrorCount and set only by OnErrorCountChanged. Its default of false matches
    /// the default count of 0.
    /// </summary>
    public static readonly DependencyProperty HasErrorsProperty =
        DependencyProperty.Register(nameof(HasErrors), typeof(bool), typeof(AQResultSummaryBar),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ElapsedProperty =
        DependencyProperty.Register(nameof(Elapsed), typeof(System.TimeSpan), typeof(AQResultSummaryBar),
            new FrameworkPropertyMetadata(System.TimeSpan.Zero, OnElapsedChanged));

    /// <summary>
    /// Derived from Elapsed. The default "0.0s" matches TimeSpan.Zero, since the callback does not
    /// run until Elapsed changes.
    /// </summary>
    public static readonly DependencyProperty ElapsedTextProperty =
        DependencyProperty.Register(nameof(ElapsedText), typeof(string), typeof(AQResultSummaryBar),
            new PropertyMetadata("0.0s"));

    public int SuccessCount
    {
        get => (int)GetValue(SuccessCountProperty);
        set => SetValue(SuccessCountProperty, value);
    }

    public int SkippedCount
    {
        get => (int)GetValue(SkippedCountProperty);
        set => SetValue(SkippedCountProperty, value);
    }

    public int ErrorCount
    {
        get => (int)GetValue(ErrorCountProperty);
        set => SetValue(ErrorCountProperty, value);
    }

    public bool HasErrors
    {
        get => (bool)GetValue(HasErrorsProperty);
        private set => SetValue(HasErrorsProperty, value);
    }

    /// <summary>
    /// Any positive count sets HasErrors to true; zero or a negative value clears it.
    /// </summary>
    private static void OnErrorCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AQResultSummaryBar bar)
            bar.HasErrors = (int)e.NewValue > 0;
    }

    public System.TimeSpan Elapsed
    {
        get => (System.TimeSpan)GetValue(ElapsedProperty);
        set => SetValue(ElapsedProperty, value);
    }

    public string ElapsedText
    {
        get => (string)GetValue(ElapsedTextProperty);
        private set => SetValue(ElapsedTextProperty, value);
    }

    /// <summary>
    /// Under one minute, the time shows in seconds: 42 s becomes "42.0s". From one minute on, it
    /// shows in minutes: 90 s gives 1.5 minutes, so "1.5m". The formatting uses the current
    /// culture's decimal separator.
    /// </summary>
    private static void OnElapsedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AQResultSummaryBar bar)
        {
            var span = (System.TimeSpan)e.NewValue;
            bar.ElapsedText = span.TotalMinutes >= 1
                ? $"{span.TotalMinutes:F1}m"
                : $"{span.TotalSeconds:F1}s";
        }
    }

    public AQResultSummaryBar()
    {
        InitializeComponent();
    }
}

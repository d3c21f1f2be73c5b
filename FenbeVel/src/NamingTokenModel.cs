/*
 * Describes one piece of a naming pattern: a parameter name wrapped by a prefix and suffix, plus a
 * separator, with SampleValue giving a live preview. Each setter raises SampleValue after its own
 * change, so the preview refreshes whenever any part is edited.
 */
using FenbeVel.WPF;

namespace FenbeVel
{
    public class NamingTokenModel : ViewModelBase
    {
        /// <summary>
        /// Setting ParameterName to exactly this value turns the token into literal text, so
        /// SampleValue shows only the prefix; for example, prefix "Cover" previews as "Cover".
        /// </summary>
        public const string FixedTextSentinel = "[Fixed Text]";

        private string _parameterName;
        private string _prefix;
        private string _suffix;
        private string _separator;

        // IsFixedText: when true, token is a literal text — prefix is the text, suffix+parameterName hidden
        public bool IsFixedText   => _parameterName == FixedTextSentinel;

        public string ParameterName
        {
            get => _parameterName;
            set { SetProperty(ref _parameterName, value); OnPropertyChanged(nameof(SampleValue)); }
        }

        public string Prefix
        {
            get => _prefix;
            set { SetProperty(ref _prefix, value); OnPropertyChanged(nameof(SampleValue)); }
        }

        public string Suffix
        {
            get => _suffix;
            set { SetProperty(ref _suffix, value); OnPropertyChanged(nameof(SampleValue)); }
        }

        public string Separator
        {
            get => _separator;
            set { SetProperty(ref _separator, value); OnPropertyChanged(nameof(SampleValue)); }
        }

        // Shows live preview of what this token produces
        public string SampleValue => IsFixedText
            ? _prefix
            : _prefix + _parameterName + _suffix;

        /// <summary>
        /// The constructor writes the fields directly, so no change notifications fire during
        /// construction. For example, ("Sheet Number", "A-") previews as "A-Sheet Number", with the
        /// separator left at "-".
        /// </summary>
        public NamingTokenModel(string paramName, string prefix = "", string suffix = "", string separator = "-")
        {
            _parameterName = paramName;
            _prefix        = prefix;
            _suffix        = suffix;
            _separator     = separator;
        }
    }
}

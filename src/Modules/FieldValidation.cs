using System.Globalization;

namespace ValraDor.Modules {
    /// <summary>
    /// Validation outcome for one input field. Always carries the message itself,
    /// produced at validation time.
    /// </summary>
    public readonly struct FieldValidation {
        /// <summary>
        /// The valid result carries an empty message.
        /// </summary>
        public static readonly FieldValidation Valid = new(true, string.Empty);

        private FieldValidation(bool isValid, string message) {
            IsValid = isValid;
            Message = message;
        }

        /// <summary>
        /// Invalid field whose message is the localized text for
        /// <paramref name="messageKey"/>.
        /// </summary>
        public static FieldValidation Invalid(string messageKey)
            => Fail(messageKey);

        public bool IsValid { get; }

        /// <summary>
        /// Fully formed, resolved message.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Invalid field. The localized template is formatted with
        /// <paramref name="args"/> when any are given.
        /// </summary>
        private static FieldValidation Fail(string key, params object[] args) {
            // The template is resolved now, so the message follows the language active at
            // validation time.
            string template = LanguageManager.GetString(key);
            string message = args.Length == 0
                ? template
                : string.Format(CultureInfo.CurrentCulture, template, args);
            return new FieldValidation(false, message);
        }

        public static FieldValidation Required(string? text)
            => string.IsNullOrWhiteSpace(text) ? Fail("ValidationRequired") : Valid;

        public static FieldValidation Integer(string? text, long min, long max) {
            if (string.IsNullOrWhiteSpace(text)) {
                return Fail("ValidationRequired");
            }

            // Surrounding whitespace is allowed, but parsing is invariant, so group separators are
            // rejected.
            if (!long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)) {
                return Fail("ValidationNotANumber");
            }

            // Both bounds are inclusive.
            return value < min || value > max
                ? Fail("ValidationOutOfRange", min, max)
                : Valid;
        }

        /// <summary>
        /// Accepts 0 to 255 inclusive.
        /// </summary>
        public static FieldValidation Byte(string? text) => Integer(text, 0, 255);

        public static FieldValidation Number(string? text, double min, double max) {
            if (string.IsNullOrWhiteSpace(text)) {
                return Fail("ValidationRequired");
            }

            // A comma is read as a decimal point, so "1,5" and "1.5" both give 1.5.
            if (!double.TryParse(
                    text.Trim().Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double value)) {
                return Fail("ValidationNotANumber");
            }

            // Bounds are shown without a fraction when whole, for example 10.0 as "10" and 2.5 as
            // "2.5".
            return value < min || value > max
                ? Fail("ValidationOutOfRange", FormatBound(min), FormatBound(max))
                : Valid;
        }

        public static FieldValidation Mac(string? text)
            => MacFormat.IsComplete(text) ? Valid : Fail("ValidationMacIncomplete");

        /// <summary>
        /// Receiver password, checked with BleTdCommands.TryParsePassword; a
        /// leading zero is flagged right here so the user sees it in the field
        /// instead of only at send time.
        /// </summary>
        public static FieldValidation Password(string? text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return Fail("ValidationRequired");
            }

            string trimmed = text.Trim();
            // A value BleTdCommands.TryParsePassword rejects is reported as not a number.
            if (!BleTdCommands.TryParsePassword(trimmed, out _)) {
                return Fail("ValidationNotANumber");
            }

            // A single "0" is allowed; only longer values starting with '0' are flagged.
            return trimmed.Length > 1 && trimmed[0] == '0'
                ? Fail("ValidationPasswordLeadingZero")
                : Valid;
        }

        private static string FormatBound(double value) {
            return value == Math.Truncate(value)
                ? ((long)value).ToString(CultureInfo.CurrentCulture)
                : value.ToString(CultureInfo.CurrentCulture);
        }
    }
}

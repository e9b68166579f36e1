namespace TELMEVO.Notification.Orchestrator.Helpers
{
    public static class PhoneNumberHelper
    {
        public static string? BuildDialingNumber(string? countryCode, string? mobileNumber)
        {
            // Returns null when either part is missing, so callers never get a half-built number.
            if (string.IsNullOrWhiteSpace(countryCode) || string.IsNullOrWhiteSpace(mobileNumber))
            {
                return null;
            }

            var normalizedCountryCode = Normalise(countryCode);
            var normalizedMobileNumber = Normalise(mobileNumber);

            return $"{normalizedCountryCode}{normalizedMobileNumber}";
        }

        /// <summary>
        /// Only plus signs and surrounding whitespace are removed. For example, "+44 " and "7700"
        /// give "447700", while inner spaces or dashes are kept.
        /// </summary>
        private static string Normalise(string value)
        {
            return value.Trim().Replace("+", string.Empty);
        }
    }
}

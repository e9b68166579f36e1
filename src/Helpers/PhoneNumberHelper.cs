/*
 * Builds a dialling number from a country code and a number, removing plus signs and surrounding
 * whitespace from each part.
 */
namespace TELMEVO.Notification.Orchestrator.Helpers;

public static class PhoneNumberHelper
{
    /// <summary>
    /// Joins a country code and a mobile number into a dialling number, e.g. "+1" + "5550100" → "15550100".
    /// Returns null when either part is missing.
    /// </summary>
    public static string? BuildDialingNumber(string? countryCode, string? mobileNumber)
    {
        if (string.IsNullOrWhiteSpace(countryCode) || string.IsNullOrWhiteSpace(mobileNumber))
        {
            return null;
        }

        return Normalise(countryCode) + Normalise(mobileNumber);
    }

    /// <summary>
    /// Trims outer whitespace and removes every '+' wherever it appears. Inner spaces and other
    /// characters stay, so " +1 " becomes "1".
    /// </summary>
    private static string Normalise(string value) => value.Trim().Replace("+", string.Empty);
}

/*
 * Maps a device's stored type string to the push platform configured for it in PushOptions, or
 * returns null when the type is blank or unrecognised.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Push
{
    public static class DevicePlatformResolver
    {
        public static AwsSnsPlatform? Resolve(string? deviceType, PushOptions options)
        {
            if (string.IsNullOrWhiteSpace(deviceType))
            {
                return null;
            }
            var normalized = deviceType.Trim();
            // TryParse also accepts numeric strings such as "99", so IsDefined rejects numbers
            // with no matching member; every defined member other than iOS falls through to the
            // Android platform.
            if (Enum.TryParse<DeviceType>(normalized, ignoreCase: true, out var parsed)
                && Enum.IsDefined(typeof(DeviceType), parsed))
            {
                return parsed == DeviceType.iOS
                    ? options.IosPlatform
                    : options.AndroidPlatform;
            }
            return null;
        }
    }
}

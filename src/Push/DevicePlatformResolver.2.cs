using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Push
{
    /// <summary>
    /// Resolves the AWS SNS platform for a device from its free-text <c>DeviceType</c> and the
    /// configured iOS/Android platforms. iOS maps to the configured iOS platform; every
    /// other known device type maps to the configured Android platform.
    /// </summary>
    public static class DevicePlatformResolver
    {
        /// <summary>
        /// Resolves the SNS platform for a device, or <c>null</c> when the device type can't be
        /// determined (the device is then skipped by the caller).
        /// </summary>
        public static AwsSnsPlatform? Resolve(string? deviceType, PushOptions options)
        {
            // Null, empty or whitespace types can't be resolved, and the caller skips the device.
            if (string.IsNullOrWhiteSpace(deviceType))
            {
                return null;
            }

            var normalisedType = deviceType.Trim();

            // Parsing ignores case and surrounding spaces are trimmed, so " ios " matches.
            // TryParse also accepts numeric strings, so IsDefined rejects numbers that aren't enum
            // members.
            if (Enum.TryParse<DeviceType>(normalisedType, true, out var parsedDeviceType)
                && Enum.IsDefined(typeof(DeviceType), parsedDeviceType))
            {
                // Any recognised type that isn't iOS falls through to the Android platform.
                return parsedDeviceType == DeviceType.iOS ? options.IosPlatform : options.AndroidPlatform;
            }

            return null;
        }
    }
}

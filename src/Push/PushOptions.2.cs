using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Push
{
    /// <summary>
    /// Configuration for the push (AWS SNS) channel. Bound from the <c>Push</c> section.
    /// iOS devices use <see cref="IosPlatform"/>; every other recognised device type uses
    /// <see cref="AndroidPlatform"/>. Devices with an unrecognised type are skipped.
    /// </summary>
    public class PushOptions
    {
        /// <summary>
        /// This is the configuration section name used for binding, so config keys take the form
        /// Push__IosPlatform and Push__AndroidPlatform.
        /// </summary>
        public const string SectionName = "Push";

        /// <summary>
        /// The SNS platform used for iOS devices. Defaults to sandbox; switch to
        /// <c>APNS_PRODUCTION</c> in config where needed.
        /// </summary>
        public AwsSnsPlatform IosPlatform { get; set; } = AwsSnsPlatform.APNS_SANDBOX;

        /// <summary>
        /// The SNS platform used for Android devices. Has no default: set it via
        /// <c>Push__AndroidPlatform</c> before sending to any Android device.
        /// </summary>
        public AwsSnsPlatform AndroidPlatform { get; set; }
    }
}

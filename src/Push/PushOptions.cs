/*
 * Names the push platform used for each device family: iOS defaults to the APNs sandbox, and
 * Android takes the enum's default value unless set.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Push
{
    public class PushOptions
    {
        public const string SectionName = "Push";
        public AwsSnsPlatform AndroidPlatform { get; set; }
        public AwsSnsPlatform IosPlatform { get; set; } = AwsSnsPlatform.APNS_SANDBOX;
    }
}

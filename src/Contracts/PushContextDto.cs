/*
 * Carries the push-specific settings for a dispatch request, together with the enums they use.
 * Most of these enums are written by Newtonsoft's StringEnumConverter as the strings in their
 * EnumMember attributes, for example NotificationPriority.HIGH as "high" and SoundType.ALERT_1 as
 * "alert_1.wav". Android-only, iOS-only and common fields share one object. PushContextDto sets
 * defaults for priority, channel, colour and category, and the remaining fields take their type
 * defaults. The enums sit in the Entities.Enums namespace alongside NotificationChannel.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Contracts
{
    public class PushContextDto
    {
        /// <summary>
        /// Has no initializer, so an unset Platform is GCM, the first member, with value 0.
        /// </summary>
        public AwsSnsPlatform Platform { get; set; }
        public NotificationPriority NotificationPriority { get; set; } = NotificationPriority.DEFAULT;
        public ChannelType ChannelId { get; set; } = ChannelType.DEFAULT;

        // Android
        public NotificationVisibilityColor Color { get; set; } = NotificationVisibilityColor.BLUE;

        // iOS
        public ApnsCategoryType Category { get; set; } = ApnsCategoryType.DEFAULT;

        // common
        public string Title { get; set; }
        public string ImageUrl { get; set; }

        /// <summary>
        /// Separate from NotificationPriority: left unset it is NORMAL, serialized as "normal",
        /// while NotificationPriority defaults to DEFAULT.
        /// </summary>
        public DeliveryPriority Priority { get; set; }
        /// <summary>
        /// Left unset, this is DEFAULT, which is written as "default.wav".
        /// </summary>
        public SoundType Sound { get; set; }
        public string Icon { get; set; }
        public bool IsActionable { get; set; }
        /// <summary>
        /// Null unless assigned; the values are typed object, so strings, numbers and nested
        /// objects can share the map.
        /// </summary>
        public Dictionary<string, object> Data { get; set; }
    }
}

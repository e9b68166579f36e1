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

namespace TELMEVO.Notification.Orchestrator.Entities.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApnsCategoryType
    {
        [EnumMember(Value = "HAZARD_ACTION")]
        HAZARD_ACTION,

        [EnumMember(Value = "CHAT_REPLY")]
        CHAT_REPLY,

        [EnumMember(Value = "RICH_MEDIA_ACTION")]
        RICH_MEDIA_ACTION,

        [EnumMember(Value = "DEFAULT")]
        DEFAULT
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum NotificationPriority
    {
        [EnumMember(Value = "min")]     // 0
        MIN,

        [EnumMember(Value = "low")]     // 1
        LOW,

        [EnumMember(Value = "default")] // 2
        DEFAULT,

        [EnumMember(Value = "high")]    // 3
        HIGH,

        [EnumMember(Value = "max")]     // 4
        MAX
    }

    /// <summary>
    /// Unlike the other enums here, carries no JsonConverter attribute of its own.
    /// </summary>
    public enum DeviceType
    {
        Android,
        iOS
    }

    /// <summary>
    /// Has no EnumMember values, so the converter writes the member names as they stand, such as
    /// "APNS_SANDBOX".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AwsSnsPlatform
    {
        GCM,
        APNS,
        APNS_SANDBOX
    }


    /// <summary>
    /// Each member serializes as a hex colour string, so BLUE, the PushContextDto default, is
    /// written as "#0000FF".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum NotificationVisibilityColor
    {
        [EnumMember(Value = "#FF0000")]
        RED,

        [EnumMember(Value = "#0000FF")]
        BLUE,

        [EnumMember(Value = "#00FF00")]
        GREEN
    }

    /// <summary>
    /// The EnumMember strings, not the member names, are what gets written, so NOTIF_SOUND_ALERT_1
    /// becomes "notif-sound-alert-1".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ChannelType
    {
        [EnumMember(Value = "hazard-alerts")]
        HAZARD_ALERTS,

        [EnumMember(Value = "interaction")]
        INTERACTION,

        [EnumMember(Value = "default")]
        DEFAULT,

        [EnumMember(Value = "notif-sound-notify")]
        NOTIF_SOUND_NOTIFY,

        [EnumMember(Value = "notif-sound-alert-1")]
        NOTIF_SOUND_ALERT_1,

        [EnumMember(Value = "notif-sound-alert-2")]
        NOTIF_SOUND_ALERT_2,

        [EnumMember(Value = "notif-sound-alert-3")]
        NOTIF_SOUND_ALERT_3,

        [EnumMember(Value = "notif-sound-soft-alert")]
        NOTIF_SOUND_SOFT_ALERT,

        [EnumMember(Value = "notif-sound-level-up")]
        NOTIF_SOUND_LEVEL_UP,

        [EnumMember(Value = "notif-sound-echo-alert")]
        NOTIF_SOUND_ECHO_ALERT,

        [EnumMember(Value = "notif-sound-attention")]
        NOTIF_SOUND_ATTENTION,


        [EnumMember(Value = "notif-sound-twinkle")]
        NOTIF_SOUND_TWNIKLE
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum DeliveryPriority
    {
        [EnumMember(Value = "normal")]
        NORMAL,

        [EnumMember(Value = "high")]
        HIGH
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum SoundType
    {
        [EnumMember(Value = "default.wav")]
        DEFAULT,

        [EnumMember(Value = "notify.wav")]
        NOTIFY,

        [EnumMember(Value = "attention.wav")]
        ATTENTION,

        [EnumMember(Value = "soft_alert.wav")]
        SOFT_ALERT,

        [EnumMember(Value = "alert_1.wav")]
        ALERT_1,
        [EnumMember(Value = "alert_2.wav")]
        ALERT_2,
        [EnumMember(Value = "alert_3.wav")]
        ALERT_3,

        [EnumMember(Value = "level_up.wav")]
        LEVEL_UP,
        [EnumMember(Value = "echo_alert.wav")]
        ECHO_ALERT,
        [EnumMember(Value = "twinkle.wav")]
        TWINKLE
    }
}

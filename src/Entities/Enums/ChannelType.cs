/*
 * Maps channel identifiers to the lowercase hyphenated strings used in JSON; StringEnumConverter
 * reads and writes the EnumMember value, not the member name.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TELMEVO.Notification.Orchestrator.Entities.Enums;

[JsonConverter(typeof(StringEnumConverter))]
public enum ChannelType
{
    [EnumMember(Value = "hazard-alerts")]
    HAZARD_ALERTS,

    [EnumMember(Value = "interaction")]
    INTERACTION,

    [EnumMember(Value = "default")]
    DEFAULT,

    /// <summary>
    /// Changing any EnumMember value changes the wire format, so JSON holding the old string will
    /// no longer deserialize into this enum.
    /// </summary>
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

    /// <summary>
    /// JSON carries "notif-sound-twinkle", while C# code refers to this member by the name as
    /// written.
    /// </summary>
    [EnumMember(Value = "notif-sound-twinkle")]
    NOTIF_SOUND_TWNIKLE,
}

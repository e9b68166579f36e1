/*
 * Lists notification sound file names; StringEnumConverter writes each member as its EnumMember
 * file name, such as "soft_alert.wav" for SOFT_ALERT.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TELMEVO.Notification.Orchestrator.Entities.Enums;

[JsonConverter(typeof(StringEnumConverter))]
public enum SoundType
{
    /// <summary>
    /// DEFAULT is the first member with value 0, so an unset SoundType field holds it and
    /// serializes as "default.wav".
    /// </summary>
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
    TWINKLE,
}

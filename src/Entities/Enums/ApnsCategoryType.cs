/*
 * Names the APNs notification categories; StringEnumConverter writes each value as its EnumMember
 * string, which here matches the member name exactly.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TELMEVO.Notification.Orchestrator.Entities.Enums;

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

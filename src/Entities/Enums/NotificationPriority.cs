/*
 * Five notification priority levels in ascending order from MIN to MAX; JSON uses the lowercase
 * EnumMember strings, while the underlying integers run 0 through 4.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TELMEVO.Notification.Orchestrator.Entities.Enums;

[JsonConverter(typeof(StringEnumConverter))]
public enum NotificationPriority
{
    [EnumMember(Value = "min")]
    MIN,

    [EnumMember(Value = "low")]
    LOW,

    [EnumMember(Value = "default")]
    DEFAULT,

    [EnumMember(Value = "high")]
    HIGH,

    [EnumMember(Value = "max")]
    MAX
}

/*
 * Two delivery priority levels, serialized as lowercase "normal" or "high" through
 * StringEnumConverter and their EnumMember values.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TELMEVO.Notification.Orchestrator.Entities.Enums;

[JsonConverter(typeof(StringEnumConverter))]
public enum DeliveryPriority
{
    [EnumMember(Value = "normal")]
    NORMAL,

    [EnumMember(Value = "high")]
    HIGH
}

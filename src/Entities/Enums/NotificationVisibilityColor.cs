/*
 * Serializes each color member as its EnumMember hex string, so JSON carries "#FF0000" rather than
 * "RED", and parsing expects those strings.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TELMEVO.Notification.Orchestrator.Entities.Enums;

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

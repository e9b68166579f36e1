/*
 * Lists SNS platform identifiers; with no EnumMember attributes, JSON carries the member names
 * verbatim.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TELMEVO.Notification.Orchestrator.Entities.Enums;

[JsonConverter(typeof(StringEnumConverter))]
public enum AwsSnsPlatform
{
    GCM,
    APNS,
    APNS_SANDBOX
}

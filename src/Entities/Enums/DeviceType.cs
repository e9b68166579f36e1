/*
 * Has no JsonConverter attribute, so default serializers write it as its integer: Android 0, iOS
 * 1.
 */
namespace TELMEVO.Notification.Orchestrator.Entities.Enums;

public enum DeviceType
{
    Android,
    iOS,
}

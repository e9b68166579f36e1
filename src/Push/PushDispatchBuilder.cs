/*
 * Turns one notification event into one push dispatch per usable device of its recipients, then
 * records a per-user history entry. Recipient ids are deduplicated and looked up for active
 * devices, and a single entity payload is built by the first matching data builder. Each device is
 * resolved to a platform and skipped when unrecognised or without an endpoint. History is written
 * only after at least one dispatch exists, and the finished list goes back to the caller.
 */
using Microsoft.Extensions.Options;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;
using Serilog;

namespace TELMEVO.Notification.Orchestrator.Push
{
    public class PushDispatchBuilder : IPushDispatchBuilder
    {
        private readonly ILogger _logger;
        private readonly IUserDevicesService _userDevicesService;
        private readonly IEnumerable<IPushDataBuilder> _pushDataBuilders;
        private readonly PushOptions _pushOptions;
        private readonly IUserPushNotificationHistoryService _historyService;

        public PushDispatchBuilder(
            ILogger logger,
            IUserDevicesService userDevicesService,
            IEnumerable<IPushDataBuilder> pushDataBuilders,
            IOptions<PushOptions> pushOptions,
            IUserPushNotificationHistoryService historyService)
        {
            _logger = logger;
            _userDevicesService = userDevicesService;
            _pushDataBuilders = pushDataBuilders;
            _pushOptions = pushOptions.Value;
            _historyService = historyService;
        }

        public async Task<List<NotificationDispatcherRequestDto>> BuildAsync(
            string messageId,
            int orgId,
            NotificationTemplatesDbo notificationTemplate,
            List<UserDbo> recipientUsers,
            Dictionary<string, string> baseVariableValues,
            NotificationEventDto request)
        {
            // Duplicate recipients collapse here: users with ids 5, 5 and 7 give userIds [5, 7],
            // and the device lookup and log counts use that deduplicated list.
            var userIds = new List<int>();
            userIds.AddRange(
                recipientUsers.Select(r => r.Id)
                              .Distinct());

            var devices = await _userDevicesService
                .GetActiveDevicesForNotificationAsync(userIds, orgId, request.ModuleId)
                .ConfigureAwait(false);

            // With no devices, an empty list is returned and no history is written.
            if (devices.Count == 0)
            {
                _logger.Warning(
                        $"No push devices to send to for {userIds.Count} recipient(s) on " +
                        $"message ID {messageId} (template {notificationTemplate.Id}) - " +
                        $"nothing to send on this channel");
                return new List<NotificationDispatcherRequestDto>();
            }

            _logger.Information(
                $"Push fan-out for message ID {messageId}: " +
                $"{userIds.Count} recipient(s), {devices.Count} registered device(s)");

            // The first builder in the injected sequence whose CanHandle accepts the type wins.
            // When none matches, an empty dictionary is used, and pushes still go out without
            // entity data.
            var builder = _pushDataBuilders.FirstOrDefault(b => b.CanHandle(request.EntityType));
            var entityPushData = builder?.Build(request) ?? new Dictionary<string, object>();

            var dispatches = new List<NotificationDispatcherRequestDto>();
            var userIdsForApp = new HashSet<int>();

            foreach (var device in devices)
            {
                var platform = DevicePlatformResolver.Resolve(device.DeviceType, _pushOptions);
                // Trace: user 5 has an iOS device and a device with an unrecognised type, and user
                // 7 has an Android device; the second device is skipped, leaving two dispatches
                // and history users {5, 7}.
                if (platform == null || string.IsNullOrWhiteSpace(device.EndPoint))
                {
                    _logger.Warning(
                            $"Skipping device {device.Id} (user {device.UserId}) on " +
                            $"message ID {messageId}: " +
                            $"{(platform == null ? $"unrecognised device type '{device.DeviceType}'" : "no endpoint ARN registered")}");
                    continue;
                }
                // Variables are copied into a new dictionary for each dispatch, whereas every
                // dispatch and the history call are handed the same entityPushData instance.
                dispatches.Add(new NotificationDispatcherRequestDto
                {
                    TemplateId = notificationTemplate.Id,
                    Variables = new Dictionary<string, string>(baseVariableValues),
                    Recipients = new NotificationRecipientDto
                    {
                        ToRecipients = new List<string>(1) { device.EndPoint }
                    },
                    Push = new PushContextDto
                    {
                        Platform = platform.Value,
                        Data = entityPushData
                    }
                });
                // A device with no user id still receives a push but is left out of history, and
                // the HashSet stores a user with several sent devices once.
                if (device.UserId.HasValue)
                {
                    userIdsForApp.Add(device.UserId.Value);
                }
            }
            
            // If every device was skipped, the empty list returns here before history is recorded.
            if (dispatches.Count == 0)
            {
                _logger.Warning(
                        $"All {devices.Count} device(s) skipped for message ID {messageId} - " +
                        $"nothing to send on this channel");
                return dispatches;
            }

            _logger.Information(
                    $"Built {dispatches.Count} push dispatch(es) for message ID {messageId}");

            // History is recorded before returning, so an exception from RecordAsync means the
            // caller receives no dispatches at all.
            await _historyService.RecordAsync(
                messageId,
                notificationTemplate,
                new List<int>(userIdsForApp),
                baseVariableValues,
                entityPushData,
                request).ConfigureAwait(false);
           
            return dispatches;
        }

    }
}

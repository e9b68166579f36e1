/*
 * Fans one validated notification event out into push dispatch requests, one per active registered
 * device of the recipients. It looks up devices by user, organisation and module, and takes the
 * push data from the first data builder that claims the event's entity type. It resolves each
 * device's platform from configured options and skips devices it cannot reach. Each dispatch gets
 * the same template id and push data dictionary, plus its own copy of the variables.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;
using Microsoft.Extensions.Options;
using Serilog;

namespace TELMEVO.Notification.Orchestrator.Push
{
    /// <summary>
    /// Builds the push channel's dispatch requests for a validated event: resolve the device(s)
    /// each recipient user has registered, wrap the shared template + variables + push data into
    /// one dispatch per device with the correct platform, and warn-and-skip any device that can't
    /// be delivered to. Stateless apart from its injected dependencies.
    /// </summary>
    public class PushDispatchBuilder : IPushDispatchBuilder
    {
        private readonly ILogger _logger;
        private readonly IUserDevicesService _userDevicesService;
        private readonly IEnumerable<IPushDataBuilder> _pushDataBuilders;
        private readonly PushOptions _pushOptions;

        public PushDispatchBuilder(
            ILogger logger,
            IUserDevicesService userDevicesService,
            IEnumerable<IPushDataBuilder> pushDataBuilders,
            IOptions<PushOptions> pushOptions)
        {
            _logger = logger;
            _userDevicesService = userDevicesService;
            _pushDataBuilders = pushDataBuilders;
            _pushOptions = pushOptions.Value;
        }

        public async Task<List<NotificationDispatcherRequestDto>> BuildAsync(
            string messageId,
            int orgId,
            NotificationTemplatesDbo notificationTemplate,
            List<UserDbo> recipientUsers,
            Dictionary<string, string> baseVariableValues,
            NotificationEventDto request)
        {
            var userIds = new List<int>();
            // Duplicate recipients collapse to one id, so a user listed twice is not looked up or
            // counted twice.
            userIds.AddRange(recipientUsers.Select(r => r.Id).Distinct());

            var devices = await _userDevicesService
                .GetActiveDevicesForNotificationAsync(userIds, orgId, request.ModuleId)
                .ConfigureAwait(false);

            // With no devices there is nothing to resolve or build, so an empty list is returned
            // rather than null.
            if (devices.Count == 0)
            {
                _logger.Warning($"No push devices to send to for {userIds.Count} recipient(s) on " +
                                $"message ID {messageId} (template {notificationTemplate.Id}) - " +
                                $"nothing to send on this channel");
                return new List<NotificationDispatcherRequestDto>();
            }

            _logger.Information($"Push fan-out for message ID {messageId}: {userIds.Count} recipient(s), {devices.Count} registered device(s)");

            // Registration order decides which builder wins when several can handle the type. If
            // none matches, the dispatches carry an empty data dictionary instead of null.
            var pushData = _pushDataBuilders
                .FirstOrDefault(builder => builder.CanHandle(request.EntityType))?.Build(request)
                ?? new Dictionary<string, object>();

            var dispatches = new List<NotificationDispatcherRequestDto>();

            foreach (var device in devices)
            {
                // A null result means the device type is not recognised under the current push
                // options.
                var platform = DevicePlatformResolver.Resolve(device.DeviceType, _pushOptions);

                // An unknown platform or a blank endpoint skips only that device. The loop
                // continues, so one bad registration does not block a user's other devices.
                if (platform == null || string.IsNullOrWhiteSpace(device.EndPoint))
                {
                    _logger.Warning(
                        $"Skipping device {device.Id} (user {device.UserId}) on " +
                        $"message ID {messageId}: " +
                        $"{(platform == null ? $"unrecognised device type '{device.DeviceType}'" : "no endpoint ARN registered")}");
                    continue;
                }

                dispatches.Add(new NotificationDispatcherRequestDto
                {
                    TemplateId = notificationTemplate.Id,
                    Variables = new Dictionary<string, string>(baseVariableValues),
                    Recipients = new NotificationRecipientDto
                    {
                        ToRecipients = new List<string> { device.EndPoint }
                    },
                    Push = new PushContextDto
                    {
                        Platform = platform.Value,
                        Data = pushData
                    }
                });
            }

            // Reaching zero here means devices existed but every one was skipped, which is logged
            // apart from the no-devices case above.
            if (dispatches.Count == 0)
            {
                _logger.Warning($"All {devices.Count} device(s) skipped for message ID {messageId} - " +
                                $"nothing to send on this channel");
            }
            else
            {
                _logger.Information($"Built {dispatches.Count} push dispatch(es) for message ID {messageId}");
            }

            return dispatches;
        }
    }
}

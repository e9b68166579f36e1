/*
 * Records one in-app history row per recipient for a push notification that has already been sent.
 * RecordAsync takes the module, the notification type and a reference id from the request and
 * routing data. It asks the repository which recipients already have an equivalent row from the
 * last 60 seconds and builds rows only for the others through BuildRows. BuildRows renders the
 * template subject and body with Render and cuts them to the column limit with Truncate. All of
 * this runs inside one try block, so any failure is logged and swallowed instead of reaching the
 * caller.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TELMEVO.Notification.Orchestrator.Services
{
	/// <summary>
	/// Service to record push notifications in the in-app history store.
	/// </summary>
	public class UserPushNotificationHistoryService : IUserPushNotificationHistoryService
	{
		#region Private Members
		private readonly Serilog.ILogger _logger;
		private readonly IUserPushNotificationHistoryRepository _historyRepository;

		private const int SystemUserId = 1; // console user
		/// <summary>
		/// The limit also applies to the notification type. A 300-character rendered body is stored
		/// as its first 255 characters.
		/// </summary>
		private const int MaxTextLength = 255; // Title / Message column limit
		/// <summary>
		/// Used when the rendered subject, after truncation, is empty or only whitespace.
		/// </summary>
		private const string DefaultTitle = "Notification";

		// message templates for logging
		private const string HistoryAddedTemplate = "Push history added for message ID {MessageId}: {UserCount} user(s), module {ModuleId}, type {NotificationType}, reference {ReferenceId}";
		private const string RecordFailedTemplate = "Could not record push history for message ID {MessageId}; the push is unaffected";

		// a recipient is skipped when an equivalent row was added this recently
		private static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(60);

		// first match wins
		private static readonly string[] ReferenceIdKeys =
		{
			"AlertId", "WorkPermitId", "InspectionId", "AuditId", "FirId", "InvestigationId", "SafetyKaizenId"
		};
		#endregion

		#region Constructor
		/// <summary>
		/// Construct the service
		/// </summary>
		/// <param name="logger">Instance of ILogger</param>
		/// <param name="historyRepository">Instance of IUserPushNotificationHistoryRepository</param>
		public UserPushNotificationHistoryService(Serilog.ILogger logger,
			IUserPushNotificationHistoryRepository historyRepository)
		{
			_logger = logger;
			_historyRepository = historyRepository;
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Record one history row per recipient user for a sent push notification
		/// </summary>
		/// <param name="messageId">Message ID</param>
		/// <param name="pushTemplate">Resolved push template</param>
		/// <param name="userIds">Distinct user IDs the push was sent to</param>
		/// <param name="variableValues">Rendered template variables</param>
		/// <param name="routingData">Routing data from the event request</param>
		/// <param name="request">Original event request</param>
		/// <returns>Task</returns>
		public async Task RecordAsync(string messageId, NotificationTemplatesDbo pushTemplate,
			List<int> userIds, Dictionary<string, string> variableValues,
			Dictionary<string, object> routingData, NotificationEventDto request)
		{
			// history is derived after the push succeeds; no failure may affect the push
			try
			{
				// Returning here skips the repository round trip when nobody was reached.
				if (userIds == null || userIds.Count == 0)
				{
					return;
				}

				// A missing module id becomes 0. The same 0 is passed to the duplicate lookup, so
				// repeated events without a module still match each other.
				int moduleId = request.ModuleId ?? 0;
				// The request's own event type wins. The template's event type is used only when
				// the request carries none.
				string notificationType = Truncate(request.EventType ?? pushTemplate.EventType, MaxTextLength);
				int? referenceId = ResolveReferenceId(routingData);

				// skip recipients that already have an equivalent row - guards redeliveries
				HashSet<int> alreadyRecorded = await _historyRepository.GetUserIdsWithRecentRowAsync(
						userIds, moduleId, notificationType, referenceId, DateTime.UtcNow - DuplicateWindow)
					.ConfigureAwait(false);

				// Distinct collapses repeated ids, so one call never writes two rows for the same
				// user. With users 5, 5 and 8, and 8 already recorded, only a single row for 5 is
				// built.
				List<UserPushNotificationHistoryDbo> rows = BuildRows(
					userIds.Distinct().Where(userId => !alreadyRecorded.Contains(userId)),
					pushTemplate, variableValues, moduleId, referenceId, notificationType);

				// Every recipient was filtered out as a recent duplicate, as happens when the same
				// event is processed twice within the window.
				if (rows.Count == 0)
				{
					_logger.Information("Push history already recorded for message ID {MessageId} - nothing to add", messageId);
					return;
				}

				await _historyRepository.AddRangeAsync(rows).ConfigureAwait(false);

				_logger.Information(HistoryAddedTemplate, messageId, rows.Count, moduleId, notificationType, referenceId);
			}
			catch (Exception exception)
			{
				// Any exception ends here, including one from the lookup or the insert, and
				// nothing is rethrown. The caller cannot tell whether history was written.
				_logger.Error(exception, RecordFailedTemplate, messageId);
			}
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Build one unread, active row per recipient - already rendered and truncated
		/// </summary>
		/// <param name="userIds">User IDs to create rows for</param>
		/// <param name="pushTemplate">Resolved push template</param>
		/// <param name="variableValues">Rendered template variables</param>
		/// <param name="moduleId">Source module ID</param>
		/// <param name="referenceId">Business record id, if derivable</param>
		/// <param name="notificationType">Routing event type</param>
		/// <returns>History rows to store</returns>
		private static List<UserPushNotificationHistoryDbo> BuildRows(IEnumerable<int> userIds,
			NotificationTemplatesDbo pushTemplate, Dictionary<string, string> variableValues,
			int moduleId, int? referenceId, string notificationType)
		{
			// Rendering happens once and every row shares the result. The title falls back only
			// after truncation, so a subject made only of spaces becomes DefaultTitle.
			string title = Truncate(Render(pushTemplate.Subject, variableValues), MaxTextLength);
			string message = Truncate(Render(pushTemplate.Body, variableValues), MaxTextLength);
			if (string.IsNullOrWhiteSpace(title))
			{
				title = DefaultTitle;
			}

			// One timestamp for the whole batch, so all rows of a send share the same CreatedOn.
			DateTime now = DateTime.UtcNow;

			var rows = new List<UserPushNotificationHistoryDbo>();
			rows.AddRange(userIds.Select(userId => new UserPushNotificationHistoryDbo
			{
				UserId = userId,
				Title = title,
				Message = message,
				ModuleId = moduleId,
				ReferenceId = referenceId,
				NotificationType = notificationType,
				IsRead = false,
				CreatedOn = now,
				CreatedBy = SystemUserId,
				Status = 1 // active
			}));
			return rows;
		}

		/// <summary>
		/// Replace {{key}} tokens with their values. Unmatched tokens are left as-is.
		/// </summary>
		/// <param name="template">Template containing {{key}} tokens</param>
		/// <param name="variables">Values keyed by variable name (case-insensitive)</param>
		/// <returns>Rendered string</returns>
		internal static string Render(string template, Dictionary<string, string> variables)
		{
			// Matching is ordinal and case-insensitive. With template "Permit {{Id}} ready" and
			// variables { "id": "42" } the result is "Permit 42 ready". A null value removes the
			// token, and a null template renders as an empty string.
			string result = template ?? string.Empty;
			if (variables == null)
			{
				return result;
			}

			foreach (var entry in variables)
			{
				result = result.Replace("{{" + entry.Key + "}}", entry.Value ?? string.Empty,
					StringComparison.OrdinalIgnoreCase);
			}
			return result;
		}

		/// <summary>
		/// Pick the business record id from routing data, by common id key names
		/// </summary>
		/// <param name="routingData">Routing data from the event request</param>
		/// <returns>Reference id, or null if none found</returns>
		internal static int? ResolveReferenceId(Dictionary<string, object> routingData)
		{
			if (routingData == null)
			{
				return null;
			}

			// Keys are tried in ReferenceIdKeys order, and a value must parse as a positive int
			// after ToString. With AlertId = 0 and WorkPermitId = "17", AlertId is skipped and 17
			// is returned.
			foreach (string key in ReferenceIdKeys)
			{
				if (routingData.TryGetValue(key, out object value)
					&& int.TryParse(value?.ToString(), out int id)
					&& id > 0)
				{
					return id;
				}
			}
			return null;
		}

		/// <summary>
		/// Truncate to the column length - single chokepoint ahead of the insert
		/// </summary>
		/// <param name="value">String to truncate</param>
		/// <param name="maxLength">Maximum length</param>
		/// <returns>Truncated string</returns>
		private static string Truncate(string value, int maxLength)
		{
			return value.Length > maxLength ? value.Substring(0, maxLength) : value;
		}
		#endregion
	}
}

/*
 * Turns a notification event into recipients, either as user records or as channel addresses, next
 * to plain user lookups that pass straight to the repository. When the event carries its own
 * non-TELMEVO recipients, that list replaces resolver lookup entirely, and
 * BuildNonTelmevoRecipients turns each usable address into a UserDbo with a negative id.
 * Otherwise the injected recipient resolver supplies the users, and GetRecipientsAsync reads the
 * address field that matches the template channel. Both paths throw PermanentOrchestratorException
 * when no address can be produced or the channel cannot be served.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services
{
	/// <summary>
	/// Service used for user lookup by id or role
	/// </summary>
	public class UsersService : IUsersService
	{
		#region Private Members
		private readonly IUsersRepository _usersRepository;
		private readonly INotificationRecipientResolver _recipientResolver;
		#endregion

		#region Constructor

		/// <summary>
		/// Construct the service
		/// </summary>
		/// <param name="usersRepository">instance of IUsersRepository</param>
		/// <param name="recipientResolver">instance of INotificationRecipientResolver</param>
		public UsersService(IUsersRepository usersRepository, INotificationRecipientResolver recipientResolver)
		{
			_usersRepository = usersRepository;
			_recipientResolver = recipientResolver;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Method to get a user by id
		/// </summary>
		/// <param name="id">user id</param>
		/// <returns>user info if any</returns>
		public async Task<UserDbo> GetUserByIdAsync(int id)
		{
			return await _usersRepository.GetUserByIdAsync(id).ConfigureAwait(false);
		}

		/// <summary>
		/// Method to get users by role
		/// </summary>
		/// <param name="roleId">role id</param>
		/// <param name="orgId"> Oraganization Id</param>
		/// <param name="siteId"> site Id</param>
		/// <returns> user info if any</returns>
		public async Task<List<UserDbo>> GetUsersByRoleIdAsync(int roleId, int? orgId = null, int? siteId = null)
		{
			return await _usersRepository.GetUsersByRoleIdAsync(roleId, orgId, siteId).ConfigureAwait(false);
		}

		/// <inheritdoc/>
		public async Task<List<UserDbo>> GetUsersByIdsAsync(List<int> userIds)
		{
			return await _usersRepository.GetUsersByIdsAsync(userIds).ConfigureAwait(false);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Resolve recipients from users
		/// </summary>
		/// <param name="messageId">Message ID</param>
		/// <param name="orgId">Organization ID</param>
		/// <param name="request">Request object</param>
		/// <returns></returns>
		private async Task<List<UserDbo>> ResolveRecipientsAsync(string messageId, int orgId, NotificationEventDto request, int? siteId, int? recordId)
		{
			// The only route to the resolver. Both public recipient methods reach it only when the
			// event has no non-TELMEVO recipients.
			return await _recipientResolver.ResolveAsync(messageId, orgId, request, siteId, recordId).ConfigureAwait(false);
		}

		/// <summary>
		/// Build recipient objects for non-TELMEVO recipients carried on the event.
		/// Ids are negative - disjoint from real user ids.
		/// </summary>
		private static List<UserDbo> BuildNonTelmevoRecipients(string messageId, NotificationEventDto request,
			NotificationTemplatesDbo notificationTemplate)
		{
			// non-TELMEVO recipients carry no devices - an event-driven push could only ever skip
			if (notificationTemplate.Channel == NotificationChannel.Push)
			{
				// Thrown before any address is read, so a push template fails even when the list
				// holds valid addresses.
				throw new PermanentOrchestratorException($"Push template {notificationTemplate.Id} cannot be sent to non-TELMEVO " +
					$"recipients, who have no devices, for message ID {messageId}");
			}

			var recipients = new List<UserDbo>();
			// Ids count down from -1, so three usable addresses get -1, -2 and -3. Entries skipped
			// for a blank address use no id.
			int nextId = -1;

			foreach (NonTelmevoRecipientDto item in request.NonTelmevoRecipients)
			{
				// Null entries and blank addresses are skipped rather than rejected.
				if (string.IsNullOrWhiteSpace(item?.Address))
				{
					continue;
				}

				// The trimmed address goes into DirectAddress for every channel, and
				// GetRecipientsAsync returns that field.
				string address = item.Address.Trim();
				var recipient = new UserDbo
				{
					Id = nextId--,
					DisplayName = item.Name?.Trim(),
					DirectAddress = address,
					Status = RecordStatus.Active
				};

				// populate only the field the template channel dispatches on
				switch (notificationTemplate.Channel)
				{
					// Any other channel matches no case and leaves only DirectAddress set.
					case NotificationChannel.Email:
						recipient.Email = address;
						break;
					case NotificationChannel.Whatsapp:
						recipient.WhatsappNumber = address;
						break;
					case NotificationChannel.Sms:
						recipient.MobileNumber = address;
						break;
				}

				recipients.Add(recipient);
			}

			// Reached when every entry was null or had a blank address.
			if (recipients.Count == 0)
			{
				throw new PermanentOrchestratorException($"No non-TELMEVO recipient addresses received for message ID {messageId}");
			}

			return recipients;
		}

		/// <summary>
		/// Whether the event carries non-TELMEVO recipients
		/// </summary>
		private static bool HasNonTelmevoRecipients(NotificationEventDto request)
		{
			// A null or empty list sends the caller down the resolver path.
			return request.NonTelmevoRecipients != null && request.NonTelmevoRecipients.Count > 0;
		}

		#endregion

		/// <summary>
		/// Get recipients based on the request and organization ID
		/// </summary>
		/// <param name="messageId">Message ID</param>
		/// <param name="orgId">Organization ID</param>
		/// <param name="request">Request object containing user IDs, roles, and direct addresses</param>
		/// <param name="notificationTemplate">Notification template settings</param>
		/// <param name="siteId">siteId</param>  
		/// <returns>List of recipients</returns>
		public async Task<List<string>> GetRecipientsAsync(string messageId, int orgId, NotificationEventDto request,
			NotificationTemplatesDbo notificationTemplate, int? siteId = null, int? recordId = null)
		{
			// event-driven recipients override the template channel - all non-TELMEVO by design
			if (HasNonTelmevoRecipients(request))
			{
				var endpoints = new List<string>();
				// Distinct runs after trimming, so two entries that differ only in surrounding
				// spaces give one endpoint.
				endpoints.AddRange(BuildNonTelmevoRecipients(messageId, request, notificationTemplate)
					.Select(recipient => recipient.DirectAddress!)
					.Distinct());
				return endpoints;
			}

			// Collect all potential recipient user objects first
			List<UserDbo> users = await ResolveRecipientsAsync(messageId, orgId, request, siteId, recordId).ConfigureAwait(false);

			switch (notificationTemplate.Channel)
			{
				case NotificationChannel.Email:
					var emailRecipients = new List<string>();
					// Users without an email are dropped. Duplicates are not removed on this path.
					emailRecipients.AddRange(users.Where(r => !string.IsNullOrWhiteSpace(r.Email)).Select(r => r.Email!));
					return emailRecipients;

				case NotificationChannel.Whatsapp:
					var whatsappRecipients = new List<string>();
					// Country code and number are joined with no separator, so "91" and "5550100"
					// give "915550100". A user missing either part is dropped.
					whatsappRecipients.AddRange(users
						.Where(r => !string.IsNullOrWhiteSpace(r.WhatsappCountryCode) && !string.IsNullOrWhiteSpace(r.WhatsappNumber))
						.Select(r => r.WhatsappCountryCode + r.WhatsappNumber));
					return whatsappRecipients;

				case NotificationChannel.Sms:
					var smsRecipients = new List<string>();
					// Same rule as WhatsApp, but using the mobile country code and number fields.
					smsRecipients.AddRange(users
						.Where(r => !string.IsNullOrWhiteSpace(r.CountryCode) && !string.IsNullOrWhiteSpace(r.MobileNumber))
						.Select(r => r.CountryCode + r.MobileNumber));
					return smsRecipients;

				default:
					// Push, and any channel not listed above, has no address mapping here.
					throw new PermanentOrchestratorException($"Unable to resolve recipient addresses for message ID {messageId}");
			}
		}

		/// <summary>
		/// Get recipients with their details (without converting to addresses)
		/// </summary>
		/// <param name="messageId">Message ID</param>
		/// <param name="orgId">Organization ID</param>
		/// <param name="request">Request object containing recipient ids, roles, and direct addresses</param>
		/// <param name="notificationTemplate">Notification template info</param>
		/// <param name="siteId">siteId</param>
		/// <returns>List of recipient details</returns>
		public async Task<List<UserDbo>> GetRecipientsWithDetailsAsync(string messageId, int orgId, NotificationEventDto request, NotificationTemplatesDbo notificationTemplate, int? siteId = null, int? recordId = null)
		{

			// event-driven recipients override the template channel - all non-TELMEVO by design
			if (HasNonTelmevoRecipients(request))
			{
				// These users carry negative ids and only the address fields that
				// BuildNonTelmevoRecipients set.
				return BuildNonTelmevoRecipients(messageId, request, notificationTemplate);
			}

			return await ResolveRecipientsAsync(messageId, orgId, request, siteId, recordId).ConfigureAwait(false);
		}
	}
}

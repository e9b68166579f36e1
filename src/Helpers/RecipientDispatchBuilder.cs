/*
 * Builds per-recipient dispatch requests from a template, a recipient list and shared variable
 * values in one LINQ pipeline. Each user is paired with a contact for the template's channel, and
 * users with a blank contact are dropped. Each remaining user gets its own variable copy with name
 * keys and a rendered subject. As in the work permit handler's dispatch builder, a non-blank
 * DirectAddress wins for every channel; unlike it, there is no lower-case userName key.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Services;

namespace TELMEVO.Notification.Orchestrator.Helpers;

public static class RecipientDispatchBuilder
{
    /// <summary>
    /// Builds one dispatch per recipient, with the recipient's name added to the variables.
    /// Recipients without a deliverable contact for the template channel are skipped.
    /// </summary>
    public static List<NotificationDispatcherRequestDto> Build(
        NotificationTemplatesDbo template,
        IEnumerable<UserDbo> recipientUsers,
        IReadOnlyDictionary<string, string?> baseVariableValues)
    {
        // The contact is computed once per user and carried in a tuple, so the filter and the
        // dispatch use the same value.
        return recipientUsers
            .Select(user => (User: user, Contact: GetContact(template.Channel, user)))
            .Where(recipient => !string.IsNullOrWhiteSpace(recipient.Contact))
            .Select(recipient =>
            {
                return CreateDispatch(template, recipient.Contact!, WithRecipientName(baseVariableValues, recipient.User.DisplayName));
            })
            .ToList();
    }

    private static Dictionary<string, string?> WithRecipientName(
        IReadOnlyDictionary<string, string?> baseVariableValues,
        string? displayName)
    {
        var recipientName = displayName ?? string.Empty;
        // Creates a new dictionary per recipient so names don't leak between dispatches.
        // DisplayName and UserName overwrite any base values with those keys, and a null name
        // becomes empty text.
        return new Dictionary<string, string?>(baseVariableValues)
        {
            ["DisplayName"] = recipientName,
            ["UserName"] = recipientName,
        };
    }

    /// <summary>
    /// The subject is rendered with the recipient's own variables, so a subject that names the
    /// recipient differs per dispatch.
    /// </summary>
    private static NotificationDispatcherRequestDto CreateDispatch(
        NotificationTemplatesDbo template,
        string contact,
        Dictionary<string, string?> variables)
    {
        return new NotificationDispatcherRequestDto
        {
            Recipients = new NotificationRecipientDto { ToRecipients = new List<string> { contact } },
            Subject = TemplateTextRenderer.Replace(template.Subject, variables),
            Variables = variables,
            TemplateId = template.Id,
            EventType = template.EventType,
            Channel = template.Channel,
            Version = template.Version
        };
    }

    /// <summary>
    /// A non-blank DirectAddress is returned as is for every channel. Otherwise email is returned
    /// as is, even when blank, and the Where clause in Build removes blank contacts. Push and other
    /// channels give null and are dropped.
    /// </summary>
    private static string? GetContact(NotificationChannel channel, UserDbo user) =>
        !string.IsNullOrWhiteSpace(user.DirectAddress) ? user.DirectAddress : channel switch
        {
            NotificationChannel.Email => user.Email,
            NotificationChannel.Whatsapp => JoinNumber(user.WhatsappCountryCode, user.WhatsappNumber),
            NotificationChannel.Sms => JoinNumber(user.CountryCode, user.MobileNumber),
            _ => null
        };

    /// <summary>
    /// Plain concatenation with no '+' removal, unlike PhoneNumberHelper: "+1" and "5550100" give
    /// "+15550100".
    /// </summary>
    private static string? JoinNumber(string? countryCode, string? number)
    {
        if (string.IsNullOrWhiteSpace(countryCode) || string.IsNullOrWhiteSpace(number))
        {
            return null;
        }

        return countryCode + number;
    }
}

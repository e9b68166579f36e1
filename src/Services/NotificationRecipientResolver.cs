/*
 * Works out the recipient list for an inbound notification event. When the event carries no
 * context, one is built from its entity parameters. The target kind is then decided, either
 * declared or inferred from whichever target field is set, and the scope policy is checked against
 * that kind. For scope-restricted role targets, the context is completed with site and persisted
 * association scopes before users are queried. The chosen branch reads users through the users
 * repository. The result is then cut to active users with unique ids, and malformed or conflicting
 * input raises PermanentOrchestratorException.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.Helpers;
using TELMEVO.Notification.Orchestrator.Repositories;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;
public class NotificationRecipientResolver : INotificationRecipientResolver
{
    private readonly IUsersRepository _usersRepository;
    private readonly IRecordScopeRepository _recordScopeRepository;

    public NotificationRecipientResolver(IUsersRepository usersRepository, IRecordScopeRepository recordScopeRepository)
    {
        _usersRepository = usersRepository;
        _recordScopeRepository = recordScopeRepository;
    }

    /// <summary>
    /// A null policy and a policy with mode All both count as unrestricted, so either one makes
    /// ResolveAsync throw on an empty pool.
    /// </summary>
    public static bool IsScopeRestricted(NotificationEventDto request)
        => request.RecipientScopePolicy is { Mode: not RecipientScopeMode.All };

    /// <summary>
    /// Resolves recipients for an inbound event. All reads go through the orchestrator-owned
    /// repositories.
    /// </summary>
    /// <param name="messageId">Structured logging tag</param>
    /// <param name="orgId">organisation id</param>
    /// <param name="request">inbound notification event</param>
    /// <param name="siteId">
    /// The site of the triggered record, read by the caller before resolution. Used for unscoped
    /// role resolution, and as a fallback when a scoped role target requests Site scope on a record
    /// that carries no normalised site scope.
    /// </param>
    /// <param name="recordId">
    /// The triggered record: when a scoped policy needs association scopes the record's context
    /// does not carry, the resolver reads the record's persisted associations.
    /// </param>
    /// <returns>
    /// A recipient pool. Unrestricted events throw when no recipient is found. A scope-restricted
    /// event whose pool is empty returns an empty list instead of throwing, so the consumer can
    /// sever the outbox.
    /// </returns>
    public async Task<List<UserDbo>> ResolveAsync(string messageId, int orgId, NotificationEventDto request,
                                                  int? siteId = null, int? recordId = null)
    {
        // The built context is written back onto the request, so CompleteContextAsync can read
        // request.NotificationContext without a null check.
        request.NotificationContext ??= BuildLegacyContext(orgId, request);

        // The target type must be known before the policy is validated, because restrictive modes
        // are only accepted for role targets.
        NotificationTargetType targetType = ResolveTargetType(messageId, request);
        ValidateScopePolicy(messageId, targetType, request.RecipientScopePolicy);

        bool scopeRestricted = IsScopeRestricted(request);
        NotificationContextDto context = request.NotificationContext;
        // Only restricted events have their context completed; unrestricted role resolution
        // filters by siteId alone and ignores the context.
        if (scopeRestricted)
        {
            context = await CompleteContextAsync(orgId, request, siteId, recordId).ConfigureAwait(false);
        }

        List<UserDbo> recipients = await ResolveByTargetAsync(messageId, orgId, siteId, targetType,
            scopeRestricted, request, context).ConfigureAwait(false);

        // Filtering runs after every branch, so inactive users returned by the repository are
        // dropped here. For example, users 3, 3 and 5 with 5 inactive leave a single user 3.
        recipients = recipients
            .Where(user => user.Status == RecordStatus.Active)
            .DistinctBy(user => user.Id)
            .ToList();

        // Validation rejects restrictive policies on non-role targets, so an empty pool from a
        // user, static actor or dynamic actor target always ends in this exception.
        if (recipients.Count == 0 && !scopeRestricted)
        {
            throw new PermanentOrchestratorException(BuildNoRecipientsMessage(targetType, messageId, request));
        }

        return recipients;
    }

    /// <summary>
    /// User and StaticActor share the NotifyUserId lookup; any enum value outside these four arms
    /// throws.
    /// </summary>
    private Task<List<UserDbo>> ResolveByTargetAsync(string messageId, int orgId, int? siteId,
                                                     NotificationTargetType targetType, bool scopeRestricted,
                                                     NotificationEventDto request, NotificationContextDto context)
        => targetType switch
        {
            NotificationTargetType.Role => ResolveRoleAsync(messageId, orgId, siteId, scopeRestricted, request, context),
            NotificationTargetType.User or NotificationTargetType.StaticActor => ResolveDirectUserAsync(messageId, orgId, request),
            NotificationTargetType.DynamicActor => ResolveDynamicActorAsync(messageId, orgId, request),
            _ => throw new PermanentOrchestratorException($"Unsupported notification target for message ID {messageId}")
        };

    private async Task<List<UserDbo>> ResolveRoleAsync(string messageId, int orgId, int? siteId, bool scopeRestricted,
                                                       NotificationEventDto request, NotificationContextDto context)
    {
        if (!request.NotifyRoleId.HasValue)
        {
            throw new PermanentOrchestratorException($"Role target has no role ID for message ID {messageId}");
        }

        // The two repository overloads differ in filtering: the unrestricted one passes siteId,
        // which may be null, and the restricted one passes the policy together with the completed
        // context.
        if (!scopeRestricted)
        {
            return await _usersRepository.GetUsersByRoleIdAsync(request.NotifyRoleId.Value, orgId, siteId)
                                         .ConfigureAwait(false);
        }

        return await _usersRepository.GetUsersByRoleIdAsync(request.NotifyRoleId.Value, orgId,
            request.RecipientScopePolicy, context).ConfigureAwait(false);
    }

    private async Task<List<UserDbo>> ResolveDirectUserAsync(string messageId, int orgId,
                                                            NotificationEventDto request)
    {
        if (!request.NotifyUserId.HasValue)
        {
            throw new PermanentOrchestratorException($"Direct target has no user ID for message ID {messageId}");
        }

        UserDbo? user = await _usersRepository.GetUserByIdAsync(request.NotifyUserId.Value, orgId).ConfigureAwait(false);
        // A missing user is returned as an empty list rather than thrown, leaving the
        // no-recipients decision to ResolveAsync.
        return user == null ? [] : [user];
    }

    private async Task<List<UserDbo>> ResolveDynamicActorAsync(string messageId, int orgId,
                                                              NotificationEventDto request)
    {
        // Actor keys are matched to NotifyDynamicActor ignoring case, null id lists count as
        // empty, and ids of zero or below are dropped. For example, "owner" with [4, 0, 4, -1] and
        // NotifyDynamicActor "Owner" yields [4].
        List<int> userIds = request.ActorContext?
            .Where(actor => string.Equals(actor.Key, request.NotifyDynamicActor, StringComparison.OrdinalIgnoreCase))
            .SelectMany(actor => actor.Value ?? [])
            .Where(userId => userId > 0)
            .Distinct()
            .ToList() ?? [];

        // This also catches an explicit DynamicActor target whose actor name is blank, since
        // ValidateExplicitTarget does not require the name to be present.
        if (string.IsNullOrWhiteSpace(request.NotifyDynamicActor) || userIds.Count == 0)
        {
            throw new PermanentOrchestratorException(
                $"Unable to find any user IDs for dynamic actor {request.NotifyDynamicActor} for message ID {messageId}");
        }

        return await _usersRepository.GetUsersByIdsAsync(userIds, orgId).ConfigureAwait(false);
    }

    /// <summary>
    /// Completes the context for a scope-restricted event. A missing Site scope comes from the
    /// event's siteId; missing association scope types are filled in from the record's persisted
    /// associations.
    /// </summary>
    private async Task<NotificationContextDto> CompleteContextAsync(int orgId, NotificationEventDto request,
                                                                    int? siteId, int? recordId)
    {
        // The null-forgiving reads hold because ResolveAsync assigns the context first and only
        // calls this method when a policy exists.
        NotificationContextDto context = request.NotificationContext!;
        List<RecipientScopeType> missing = GetMissingScopeTypes(request.RecipientScopePolicy!, context);
        if (missing.Count == 0)
        {
            return context;
        }

        // A Site scope can only come from a positive siteId; the association scope types come from
        // the record's stored associations.
        List<NotificationContextScopeDto> added = BuildSiteScope(missing, siteId);
        added.AddRange(await LoadAssociatedScopesAsync(orgId, request, context, recordId, missing).ConfigureAwait(false));

        // When nothing could be filled, the partial context is passed on unchanged to the scoped
        // role query.
        if (added.Count == 0)
        {
            return context;
        }

        // Additive only — existing scopes keep their exact ids.
        return new NotificationContextDto
        {
            OrganisationId = context.OrganisationId,
            ModuleId = context.ModuleId,
            EntityType = context.EntityType,
            EntityId = context.EntityId,
            Scopes = [.. context.Scopes, .. added]
        };
    }

    private static List<RecipientScopeType> GetMissingScopeTypes(RecipientScopePolicyDto policy,
                                                                 NotificationContextDto context)
    {
        List<RecipientScopeType> missing = [];
        // A type counts as missing unless some scope of that type has at least one id. For
        // example, policy [Site, Department] with Site [2] and an empty Department leaves
        // [Department].
        missing.AddRange(policy.Scopes.Where(type
            => !context.Scopes.Any(scope => scope.Type == type && scope.Ids is { Count: > 0 })));

        return missing;
    }

    private static List<NotificationContextScopeDto> BuildSiteScope(List<RecipientScopeType> missing, int? siteId)
    {
        List<NotificationContextScopeDto> scopes = [];
        if (missing.Contains(RecipientScopeType.Site) && siteId is > 0)
        {
            scopes.Add(new NotificationContextScopeDto
            {
                Type = RecipientScopeType.Site,
                Ids = [siteId.Value]
            });
        }

        return scopes;
    }

    private async Task<List<NotificationContextScopeDto>> LoadAssociatedScopesAsync(
        int orgId, NotificationEventDto request, NotificationContextDto context, int? recordId,
        List<RecipientScopeType> missing)
    {
        // The event's ModuleId takes precedence over the context's, and recordId over
        // context.EntityId. A context built by BuildLegacyContext sets no EntityId, so such events
        // need recordId before any lookup happens.
        List<RecipientScopeType> associationMissing = [.. missing.Where(RecordScopeRepository.IsAssociationScope)];
        int moduleId = request.ModuleId ?? context.ModuleId;
        int? entityId = recordId ?? context.EntityId;

        // Returns no scopes, without a repository call, when no association type is missing or
        // when the module or record id is absent or not positive.
        if (associationMissing.Count == 0 || moduleId <= 0 || entityId is not { } triggeredRecordId || triggeredRecordId <= 0)
        {
            return [];
        }

        return await _recordScopeRepository.GetAssociatedScopesAsync(orgId, moduleId, triggeredRecordId, associationMissing)
                                           .ConfigureAwait(false);
    }

    private static string BuildNoRecipientsMessage(NotificationTargetType targetType, string messageId,
                                                   NotificationEventDto request)
        => targetType switch
        {
            NotificationTargetType.Role => $"Unable to find active users for role ID {request.NotifyRoleId} " +
                                           $"for message ID {messageId}",
            NotificationTargetType.DynamicActor => $"Unable to find active users for dynamic actor " +
                                                   $"{request.NotifyDynamicActor} for message ID {messageId}",
            _ => $"Unable to find an active user for ID {request.NotifyUserId} for message ID {messageId}"
        };

    private static NotificationContextDto BuildLegacyContext(int orgId, NotificationEventDto request)
    {
        // Each recognised parameter key maps to a scope type, and one single-id scope is added per
        // key whose value parses to a positive integer. For example, siteId "12" with departmentId
        // "abc" gives only Site [12].
        Dictionary<string, RecipientScopeType> mappings = new(StringComparer.OrdinalIgnoreCase)
        {
            ["siteId"] = RecipientScopeType.Site,
            ["departmentId"] = RecipientScopeType.Department,
            ["sectionId"] = RecipientScopeType.Section,
            ["areaId"] = RecipientScopeType.Area,
            ["companyId"] = RecipientScopeType.Company
        };

        List<NotificationContextScopeDto> scopes = [];
        foreach ((string key, RecipientScopeType type) in mappings)
        {
            if (TryGetPositiveId(request, key, out int id))
            {
                scopes.Add(new NotificationContextScopeDto { Type = type, Ids = [id] });
            }
        }

        // ModuleId falls back to 0, which LoadAssociatedScopesAsync treats as having no module.
        return new NotificationContextDto
        {
            OrganisationId = orgId,
            ModuleId = request.ModuleId ?? 0,
            EntityType = request.EntityType,
            Scopes = scopes
        };
    }

    private static bool TryGetPositiveId(NotificationEventDto request, string key, out int id)
    {
        // A missing EntityContext, a missing key or an unparsable value all end in a null or
        // failed parse, so the method returns false.
        string? parameter = request.EntityContext?.Parameters
            .FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        id = 0;
        return int.TryParse(parameter, out id) && id > 0;
    }

    private static void ValidateScopePolicy(string messageId, NotificationTargetType targetType,
                                            RecipientScopePolicyDto? scopePolicy)
    {
        // An absent policy is accepted for every target type.
        if (scopePolicy == null)
        {
            return;
        }

        if (IsScopePolicyMalformed(scopePolicy))
        {
            throw new PermanentOrchestratorException($"Invalid recipient scope policy for message ID {messageId}");
        }

        // Mode All passes for any target, but a restrictive mode is only accepted with a role
        // target.
        if (targetType != NotificationTargetType.Role && scopePolicy.Mode != RecipientScopeMode.All)
        {
            throw new PermanentOrchestratorException(
                $"Recipient scope policy is only valid for role targets for message ID {messageId}");
        }
    }

    /// <summary>
    /// Policy field shape validity: a defined mode, defined scope types, no duplicates, and a
    /// non-empty scopes list exactly when scoped. A restrictive mode with no scopes is refused.
    /// </summary>
    private static bool IsScopePolicyMalformed(RecipientScopePolicyDto scopePolicy)
    {
        // A null Scopes list is treated as empty before the shape checks run.
        List<RecipientScopeType> scopes = scopePolicy.Scopes ?? [];
        if (!Enum.IsDefined(scopePolicy.Mode) ||
            scopes.Any(scope => !Enum.IsDefined(scope)) ||
            scopes.Count != scopes.Distinct().Count())
        {
            return true;
        }

        // Mode All must list no scopes, and any other mode must list at least one. For example,
        // All with [Site] is malformed, and so is a restrictive mode with [].
        return scopePolicy.Mode == RecipientScopeMode.All ? scopes.Count > 0 : scopes.Count == 0;
    }

    private static NotificationTargetType ResolveTargetType(string messageId, NotificationEventDto request)
    {
        // A declared TargetType takes precedence. Otherwise the order is user, then role, then
        // dynamic actor, so an undeclared event with both user and role ids resolves as User
        // without a conflict error.
        if (request.TargetType.HasValue)
        {
            ValidateExplicitTarget(messageId, request);
            return request.TargetType.Value;
        }

        if (request.NotifyUserId.HasValue)
        {
            return NotificationTargetType.User;
        }

        if (request.NotifyRoleId.HasValue)
        {
            return NotificationTargetType.Role;
        }

        if (!string.IsNullOrWhiteSpace(request.NotifyDynamicActor))
        {
            return NotificationTargetType.DynamicActor;
        }

        throw new PermanentOrchestratorException($"No recipients received for message ID {messageId}");
    }

    private static void ValidateExplicitTarget(string messageId, NotificationEventDto request)
    {
        // This counts populated target fields and rejects more than one. A declared type whose own
        // field is empty is caught later by that type's resolver branch.
        int populatedTargets = new[]
        {
            request.NotifyRoleId.HasValue,
            request.NotifyUserId.HasValue,
            !string.IsNullOrWhiteSpace(request.NotifyDynamicActor)
        }.Count(populated => populated);

        if (populatedTargets > 1)
        {
            throw new PermanentOrchestratorException($"Conflicting notification target fields for message ID {messageId}");
        }
    }

}

/*
 * Reads users through the injected DatabaseContext: one user by id, several by id, and the holders
 * of a role. Only users whose own status is Active are returned. A user belongs to an organisation
 * through an active user_organisation row, holds a role through a user_acm_role row of that
 * organisation whose acm_roles row is active, and is placed at a site through an incident_sites
 * row. The scoped role query narrows the role holders further by the user's site, department,
 * section and company rows; no mapped table places a user in an area.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories
{
    public class UsersRepository : IUsersRepository
    {
        private readonly DatabaseContext _databaseContext;

        public UsersRepository(DatabaseContext databaseContext)
        {
            _databaseContext = databaseContext;
        }

        /// <summary>
        /// Returns null when the id is unknown, the user is not Active, or, when orgId is given, the
        /// user has no active membership of that organisation.
        /// </summary>
        public async Task<UserDbo?> GetUserByIdAsync(int id, int? orgId = null)
        {
            var user = await ActiveUsers(orgId)
                .Where(u => u.Id == id)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

            return user;
        }

        /// <summary>
        /// Active holders of the role. With orgId, only members of that organisation whose role row
        /// belongs to it; with siteId, only users linked to that site.
        /// </summary>
        public async Task<List<UserDbo>> GetUsersByRoleIdAsync(int roleId, int? orgId = null, int? siteId = null)
        {
            var query = RoleHolders(roleId, orgId);

            if (siteId.HasValue)
            {
                var siteIdValue = siteId.Value;
                query = query.Where(u => _databaseContext.IncidentSites
                    .Any(s => s.UserId == u.Id && s.IncidentLocationId == siteIdValue));
            }

            var users = await query
                .ToListAsync()
                .ConfigureAwait(false);

            return users;
        }

        /// <summary>
        /// Active users among the given ids; with orgId, only members of that organisation. Unknown
        /// ids are dropped, and a null or empty list returns an empty result without a query.
        /// </summary>
        public async Task<List<UserDbo>> GetUsersByIdsAsync(List<int> userIds, int? orgId = null)
        {
            if (userIds == null || userIds.Count == 0)
            {
                return new List<UserDbo>();
            }

            var users = await ActiveUsers(orgId)
                .Where(u => userIds.Contains(u.Id))
                .ToListAsync()
                .ConfigureAwait(false);

            return users;
        }

        /// <summary>
        /// Active holders of the role in the organisation, narrowed by the policy's scope types
        /// using the ids the context carries for each type. Any keeps users found in at least one
        /// listed scope; None and All (which the resolver sends with no scopes) keep users found in
        /// every listed scope. A
        /// user is in a scope when one of their mapping rows holds one of that scope's ids. A
        /// listed type that the context gives no ids for, or that no table maps to users (Area),
        /// matches nobody.
        /// </summary>
        public async Task<List<UserDbo>> GetUsersByRoleIdAsync(int roleId, int orgId, RecipientScopePolicyDto policy,
                                                               NotificationContextDto context)
        {
            var query = RoleHolders(roleId, orgId);

            if (policy.Scopes is { Count: > 0 })
            {
                // One user-id subquery per listed scope type; null marks a type nobody can match.
                var scopeUserIds = policy.Scopes
                    .Select(type => ScopeUserIds(type, orgId, GetScopeIds(context, type)))
                    .ToList();

                if (policy.Mode != RecipientScopeMode.Any)
                {
                    if (scopeUserIds.Any(ids => ids == null))
                    {
                        return new List<UserDbo>();
                    }

                    foreach (var ids in scopeUserIds)
                    {
                        query = query.Where(u => ids!.Contains(u.Id));
                    }
                }
                else if (policy.Mode == RecipientScopeMode.Any)
                {
                    IQueryable<int>? anyUserIds = null;
                    foreach (var ids in scopeUserIds.Where(ids => ids != null))
                    {
                        anyUserIds = anyUserIds == null ? ids : anyUserIds.Union(ids!);
                    }

                    if (anyUserIds == null)
                    {
                        return new List<UserDbo>();
                    }

                    query = query.Where(u => anyUserIds.Contains(u.Id));
                }
            }

            var users = await query
                .ToListAsync()
                .ConfigureAwait(false);

            return users;
        }

        /// <summary>
        /// Users whose own status is Active and, when orgId is given, who hold an active membership
        /// row for that organisation.
        /// </summary>
        private IQueryable<UserDbo> ActiveUsers(int? orgId)
        {
            var query = _databaseContext.Users.Where(u => u.Status == RecordStatus.Active);

            if (orgId.HasValue)
            {
                var orgIdValue = orgId.Value;
                query = query.Where(u => _databaseContext.UserOrganisations
                    .Any(o => o.UserId == u.Id &&
                              o.OrganisationId == orgIdValue &&
                              o.Status == RecordStatus.Active &&
                              o.IsActive));
            }

            return query;
        }

        /// <summary>
        /// Active users holding the role through a user_acm_role row whose acm_roles row is Active.
        /// With orgId, the role row must belong to that organisation as well as the membership.
        /// </summary>
        private IQueryable<UserDbo> RoleHolders(int roleId, int? orgId)
        {
            var userRoles = _databaseContext.UserAcmRoles
                .Where(r => r.AcmRoleId == roleId &&
                            _databaseContext.AcmRoles.Any(role => role.Id == r.AcmRoleId && role.Status == RecordStatus.Active));

            if (orgId.HasValue)
            {
                var orgIdValue = orgId.Value;
                userRoles = userRoles.Where(r => r.OrgId == orgIdValue);
            }

            return ActiveUsers(orgId).Where(u => userRoles.Any(r => r.UserId == u.Id));
        }

        /// <summary>
        /// All ids the context carries for one scope type; several entries of the same type are
        /// merged.
        /// </summary>
        private static List<int> GetScopeIds(NotificationContextDto context, RecipientScopeType type)
        {
            return (context?.Scopes ?? new List<NotificationContextScopeDto>())
                .Where(scope => scope.Type == type && scope.Ids != null)
                .SelectMany(scope => scope.Ids)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Ids of the users placed in any of the given ids of one scope type, or null when there are
        /// no ids or no mapped table places users in that type (Area).
        /// </summary>
        private IQueryable<int>? ScopeUserIds(RecipientScopeType type, int orgId, List<int> ids)
        {
            if (ids.Count == 0)
            {
                return null;
            }

            return type switch
            {
                RecipientScopeType.Site => _databaseContext.IncidentSites
                    .Where(s => s.UserId != null &&
                                s.IncidentLocationId != null &&
                                ids.Contains(s.IncidentLocationId.Value))
                    .Select(s => s.UserId!.Value),
                RecipientScopeType.Department => _databaseContext.UserDepartments
                    .Where(d => d.OrganisationId == orgId &&
                                d.Status == RecordStatus.Active &&
                                ids.Contains(d.DepartmentId))
                    .Select(d => d.UserId),
                RecipientScopeType.Section => _databaseContext.UserSections
                    .Where(s => s.OrganisationId == orgId &&
                                s.Status == RecordStatus.Active &&
                                ids.Contains(s.SectionId))
                    .Select(s => s.UserId),
                RecipientScopeType.Company => _databaseContext.UserCompanies
                    .Where(c => c.OrganisationId == orgId &&
                                ids.Contains(c.CompanyId))
                    .Select(c => c.UserId),
                _ => null
            };
        }
    }
}

/*
 * Runs event routing end to end against the database. Each test builds a TestHost, seeds an
 * organisation, users, templates and records, routes a NotificationEventDto through the host's
 * event router and reads the dispatch messages written to the spool's dispatch topic. SeedWorld
 * creates four role holders, and each differs from the one expected recipient in exactly one way,
 * so every assertion shows which filter left out whom. Route clears the dispatch folder before
 * each call, so one host can route several events in a row and read only the latest event's
 * output. A fresh event type per test keeps templates seeded by other tests out of each lookup.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;

namespace TELMEVO.Notification.Orchestrator.Tests;

public class RoutingAndRecipientTests
{
    /// <summary>
    /// Holds the seeded rows a test needs; Ada is the only role holder who passes the organisation,
    /// site and status checks together.
    /// </summary>
    private sealed record World(OrganisationsDbo Org, IncidentLocationsDbo Site, IncidentLocationsDbo OtherSite,
        int RoleId, FirDbo Fir, UserDbo Ada, UserDbo Bob, UserDbo Cid, UserDbo Dan);

    /// <summary>
    /// A FIR at Plant A. Role holders: Ada at Plant A, Bob at Plant B, Cid at Plant A but a member of
    /// another organisation, Dan at Plant A but inactive.
    /// </summary>
    private static World SeedWorld(TestHost host)
    {
        var (org, site, roleId) = host.SeedOrganisation();
        var otherSite = host.Seed(new IncidentLocationsDbo
            { OrganisationId = org.Id, LocationName = "Plant B", Status = RecordStatus.Active, IsActive = true });
        var fir = host.Seed(new FirDbo
        {
            OrganisationId = org.Id, SiteId = site.Id, Uid = "FIR-1", FirState = "Open",
            CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow, Status = RecordStatus.Active
        });
        // The second organisation only gives Cid a membership and role link outside the FIR's
        // organisation; the site and role it creates are not used.
        var otherOrg = host.SeedOrganisation().Organisation;
        // Dan is seeded with the same role and site as Ada, then set to Inactive in a separate
        // scope, because SeedUser always writes Status Active.
        var dan = host.SeedUser(org.Id, site.Id, roleId, "Dan");
        using (var scope = host.Host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
            dan.Status = RecordStatus.Inactive;
            db.Update(dan);
            db.SaveChanges();
        }
        // Ada, Bob and Cid all get the first organisation's role id; Bob differs from Ada only by
        // site, and Cid only by organisation, since his role link's OrgId is the other
        // organisation's.
        return new World(org, site, otherSite, roleId, fir,
            host.SeedUser(org.Id, site.Id, roleId, "Ada"), host.SeedUser(org.Id, otherSite.Id, roleId, "Bob"),
            host.SeedUser(otherOrg.Id, site.Id, roleId, "Cid"), dan);
    }

    /// <summary>
    /// Builds a FIR event whose entity parameters carry the organisation and FIR ids as strings;
    /// without templateId the event names no template, which the fan-out tests rely on, and without
    /// metadata Metadata is set to null.
    /// </summary>
    private static NotificationEventDto FirEvent(FirDbo fir, string eventType, int? templateId = null,
        Dictionary<string, string>? metadata = null) => new()
    {
        TemplateId = templateId, EntityType = "fir", EventType = eventType, Metadata = metadata!,
        EntityContext = new EntityContextDto
            { Parameters = { ["orgId"] = fir.OrganisationId.ToString(), ["firId"] = fir.Id.ToString() } }
    };

    /// <summary>Routes the event and returns the dispatches it alone published.</summary>
    private static async Task<List<NotificationDispatcherRequestDto>> Route(TestHost host, NotificationEventDto e)
    {
        // Deleting the dispatch topic folder removes output from earlier Route calls on the same
        // host, so the list returned below holds only this event's dispatches.
        var folder = Path.Combine(host.Spool, TestHost.DispatchTopic);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        await host.Route(e);
        return host.Dispatches();
    }

    /// <summary>
    /// Flattens every dispatch's To list and sorts it, so assertions compare recipient sets
    /// regardless of dispatch order; an event that reaches nobody gives an empty list.
    /// </summary>
    private static async Task<List<string>> RecipientsOf(TestHost host, NotificationEventDto e) =>
        (await Route(host, e)).SelectMany(d => d.Recipients.ToRecipients).Order().ToList();

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each call returns an event type that
    /// no other test's template shares.
    /// </summary>
    private static string NewEventType(string prefix) => prefix + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task FanOutSendsOneDispatchPerRequestedChannelTemplate()
    {
        using var host = new TestHost();
        var w = SeedWorld(host);
        var eventType = NewEventType("fir_fanout_");
        // Two templates for the same event type, one per channel; the last argument declares uid
        // as a template variable.
        var email = host.SeedTemplate("fir", eventType, NotificationChannel.Email, "FIR {{uid}}", "b", "uid");
        var sms = host.SeedTemplate("fir", eventType, NotificationChannel.Sms, "FIR {{uid}}", "b", "uid");
        // The event names no template; the "channels" metadata is a JSON array of channel numbers
        // and here selects the email and SMS templates seeded above.
        var e = FirEvent(w.Fir, eventType, metadata: new() { ["channels"] = "[0,1]" });
        e.NotifyRoleId = w.RoleId;

        // Ordering by channel puts the Email dispatch before the Sms one, which the index-based
        // assertions below depend on.
        var dispatches = (await Route(host, e)).OrderBy(d => d.Channel).ToList();

        Assert.Equal(2, dispatches.Count);
        Assert.Equal((email.Id, NotificationChannel.Email, w.Ada.Email!),
            (dispatches[0].TemplateId, dispatches[0].Channel, Assert.Single(dispatches[0].Recipients.ToRecipients)));
        // The FIR handler joins country code and number as they are stored.
        Assert.Equal((sms.Id, NotificationChannel.Sms, "+447700900123"),
            (dispatches[1].TemplateId, dispatches[1].Channel, Assert.Single(dispatches[1].Recipients.ToRecipients)));
        // The subject "FIR {{uid}}" renders with the FIR's Uid "FIR-1" on both channels.
        Assert.All(dispatches, d => Assert.Equal("FIR FIR-1", d.Subject));

        // The recipient scope carries over to the per-channel copy: only Bob, at the scoped site.
        var scoped = FirEvent(w.Fir, eventType, metadata: new() { ["channels"] = "[0]" });
        scoped.NotifyRoleId = w.RoleId;
        scoped.RecipientScopePolicy = new RecipientScopePolicyDto
            { Mode = RecipientScopeMode.Any, Scopes = [RecipientScopeType.Site] };
        scoped.NotificationContext = new NotificationContextDto
        {
            OrganisationId = w.Org.Id,
            Scopes = [new NotificationContextScopeDto { Type = RecipientScopeType.Site, Ids = [w.OtherSite.Id] }]
        };
        Assert.Equal([w.Bob.Email!], await RecipientsOf(host, scoped));
    }

    [Fact]
    public async Task FanOutWithBadChannelsOrNoChannelTemplateFailsPermanently()
    {
        using var host = new TestHost();
        var w = SeedWorld(host);
        var eventType = NewEventType("fir_fanout_bad_");
        // Only an email template exists for this event type, so a channels list asking for any
        // other channel has no template to use.
        host.SeedTemplate("fir", eventType, NotificationChannel.Email, "S", "b");

        // Malformed JSON, a number that is no channel, and a channel (WhatsApp) with no template.
        foreach (var channels in new[] { "[0,", "[2]", "[3]" })
        {
            var e = FirEvent(w.Fir, eventType, metadata: new() { ["channels"] = channels });
            e.NotifyRoleId = w.RoleId;
            // Each bad channel list makes the router throw PermanentOrchestratorException instead
            // of dropping the event quietly.
            await Assert.ThrowsAsync<PermanentOrchestratorException>(() => host.Route(e));
        }
        // This host's spool was never cleared, so this shows that none of the three failures
        // published any dispatch, not even in part.
        Assert.Empty(host.Dispatches());
    }

    [Fact]
    public void ObsoleteAuditReminderIsDroppedAndFinished()
    {
        using var host = new TestHost();
        var (org, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(org.Id, site.Id, roleId, "Ada");
        var category = host.Seed(new CategoryConfigurationsDbo
            { OrganisationId = org.Id, ModuleId = 1, Name = "Safety", Status = RecordStatus.Active });
        var audit = host.Seed(new AuditV2Dbo
        {
            Uid = "AUD-1", OrganisationId = org.Id, SiteId = site.Id, CategoryId = category.Id,
            StartDate = DateTime.UtcNow.AddDays(1), EndDate = DateTime.UtcNow.AddDays(2), AuditState = "Completed",
            AuditStateTypeId = 4, CreatedBy = ada.Id, ModifiedBy = ada.Id, CreatedOn = DateTime.UtcNow,
            ModifiedOn = DateTime.UtcNow, Status = RecordStatus.Active
        });
        var template = host.SeedTemplate("audit_v2", NewEventType("audit_reminder_"), NotificationChannel.Email, "S", "b");
        // Starts the host's consumer, so the message below goes through the handler that reads the
        // events topic spool, including its DLQ handling, instead of through host.Route.
        Program.StartConsumer(host.Host);

        // Queued while the audit was in state 3; it has since moved to state 4.
        host.Drop(TestHost.EventsTopic, JsonConvert.SerializeObject(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "audit_v2", EventType = "audit_v2_reminder_before", NotifyRoleId = roleId,
            EntityContext = new EntityContextDto { Parameters =
                { ["orgId"] = org.Id.ToString(), ["auditId"] = audit.Id.ToString(), ["validStateTypeIds"] = "3" } }
        }));

        // Waits, for up to the default 60 seconds, until no file of any kind is left under the
        // events topic folder or its subfolders, which the test takes as the message being
        // finished.
        TestHost.WaitUntil(() => !Directory.EnumerateFiles(Path.Combine(host.Spool, TestHost.EventsTopic), "*",
            SearchOption.AllDirectories).Any(), "message finished");
        // An empty dispatch topic together with an empty DLQ means the outdated reminder was
        // dropped: it was neither sent nor treated as a failure.
        Assert.Empty(host.Read(TestHost.DispatchTopic));
        Assert.Empty(host.Read(TestHost.DlqTopic));
    }

    [Fact]
    public async Task RoleTargetReachesOnlyActiveMembersAtTheRecordSite()
    {
        using var host = new TestHost();
        var w = SeedWorld(host);
        var template = host.SeedTemplate("fir", NewEventType("fir_role_"), NotificationChannel.Email, "S", "b");
        var e = FirEvent(w.Fir, template.EventType, template.Id);
        e.NotifyRoleId = w.RoleId;

        // Only Ada: Bob is at Plant B, Cid's role and membership belong to another organisation,
        // and Dan is inactive.
        Assert.Equal([w.Ada.Email!], await RecipientsOf(host, e));
    }

    [Fact]
    public async Task DirectUserTargetIgnoresSiteButNotOrganisationOrStatus()
    {
        using var host = new TestHost();
        var w = SeedWorld(host);
        var template = host.SeedTemplate("fir", NewEventType("fir_user_"), NotificationChannel.Email, "S", "b");
        // Targets one user through NotifyUserId and sets no role.
        NotificationEventDto ToUser(int userId)
        {
            var e = FirEvent(w.Fir, template.EventType, template.Id);
            e.NotifyUserId = userId;
            return e;
        }

        // Bob is reached even though his site is Plant B and the FIR is at Plant A.
        Assert.Equal([w.Bob.Email!], await RecipientsOf(host, ToUser(w.Bob.Id)));
        // Another organisation's user and an inactive user leave nobody to notify.
        await Assert.ThrowsAsync<PermanentOrchestratorException>(() => host.Route(ToUser(w.Cid.Id)));
        await Assert.ThrowsAsync<PermanentOrchestratorException>(() => host.Route(ToUser(w.Dan.Id)));
    }

    [Fact]
    public async Task RecipientScopePolicyNarrowsRoleHolders()
    {
        using var host = new TestHost();
        var w = SeedWorld(host);
        // Links Ada alone to company 7 in the FIR's organisation, so the Company scope can pick
        // her out.
        host.Seed(new UserCompanyDbo { UserId = w.Ada.Id, CompanyId = 7, OrganisationId = w.Org.Id });
        var template = host.SeedTemplate("fir", NewEventType("fir_scope_"), NotificationChannel.Email, "S", "b");
        // Every pair adds its type to the policy, but only pairs with an id add a context scope,
        // so a null id leaves that type in the policy with no ids in the context.
        NotificationEventDto Scoped(params (RecipientScopeType Type, int? Id)[] scopes)
        {
            var e = FirEvent(w.Fir, template.EventType, template.Id);
            e.NotifyRoleId = w.RoleId;
            e.RecipientScopePolicy = new RecipientScopePolicyDto
                { Mode = RecipientScopeMode.Any, Scopes = scopes.Select(s => s.Type).ToList() };
            e.NotificationContext = new NotificationContextDto
            {
                OrganisationId = w.Org.Id,
                Scopes = scopes.Where(s => s.Id.HasValue)
                    .Select(s => new NotificationContextScopeDto { Type = s.Type, Ids = [s.Id!.Value] }).ToList()
            };
            return e;
        }

        // The context's site replaces the record's; Any unites the scopes; a missing Site scope is
        // taken from the record.
        Assert.Equal([w.Bob.Email!], await RecipientsOf(host, Scoped((RecipientScopeType.Site, w.OtherSite.Id))));
        Assert.Equal([w.Ada.Email!, w.Bob.Email!],
            await RecipientsOf(host, Scoped((RecipientScopeType.Site, w.OtherSite.Id), (RecipientScopeType.Company, 7))));
        // With Site in the policy but no context ids, the FIR's Plant A applies, and Ada is the
        // only active member there.
        Assert.Equal([w.Ada.Email!], await RecipientsOf(host, Scoped((RecipientScopeType.Site, null))));
        // A scoped event that finds nobody sends nothing and does not fail.
        Assert.Empty(await RecipientsOf(host, Scoped((RecipientScopeType.Company, 8))));
    }

    [Fact]
    public async Task NonTelmevoRecipientsReplaceTheLookup()
    {
        using var host = new TestHost();
        var w = SeedWorld(host);
        var template = host.SeedTemplate("fir", NewEventType("fir_external_"), NotificationChannel.Email,
            "Hi {{DisplayName}}", "b");
        var e = FirEvent(w.Fir, template.EventType, template.Id);
        e.NotifyRoleId = w.RoleId;
        e.NonTelmevoRecipients = [new() { Name = "Eve", Address = " eve@partner.test " }, new() { Address = " " }];

        var dispatch = Assert.Single(await Route(host, e));

        // Ada, the role holder, is absent and only Eve remains; her Name fills {{DisplayName}} in
        // the subject.
        Assert.Equal(["eve@partner.test"], dispatch.Recipients.ToRecipients);
        Assert.Equal("Hi Eve", dispatch.Subject);
    }

    [Fact]
    public async Task NonTelmevoSmsRecipientsGetOneDispatchEachAtTheGivenNumber()
    {
        using var host = new TestHost();
        var w = SeedWorld(host);
        var template = host.SeedTemplate("fir", NewEventType("fir_external_sms_"), NotificationChannel.Sms, "S", "b");
        var e = FirEvent(w.Fir, template.EventType, template.Id);
        e.NotifyRoleId = w.RoleId;
        e.NonTelmevoRecipients = [new() { Name = "Gate Guard", Address = "+447700900555" },
            new() { Name = "Contractor Lead", Address = "+819011112222" }];

        // Both numbers appear exactly as given, and Ada's stored number does not appear at all.
        Assert.Equal(["+447700900555", "+819011112222"], await RecipientsOf(host, e));
    }

    [Fact]
    public async Task UserWhoOptedOutOfTheModuleGetsNoPush()
    {
        using var host = new TestHost();
        var w = SeedWorld(host);
        // A second role holder at the FIR's site, separate from the world's Bob at Plant B; the
        // world's users other than Ada have no device and so never appear as push recipients.
        var bob = host.SeedUser(w.Org.Id, w.Site.Id, w.RoleId, "Bob2");
        host.Seed(new UserDeviceDbo { UserId = w.Ada.Id, DeviceType = "iOS", EndPoint = "arn:ada", Status = true },
            new UserDeviceDbo { UserId = bob.Id, DeviceType = "Android", EndPoint = "arn:bob", Status = true });
        // The opt-out sets IsNotificationAllowed to false for module 21 in this organisation only.
        host.Seed(new UserModuleNotificationPreferenceDbo
            { UserId = bob.Id, OrgId = w.Org.Id, AcmModuleId = 21, IsNotificationAllowed = false, Status = true });
        var template = host.SeedTemplate("fir", NewEventType("fir_push_"), NotificationChannel.Push, "S", "b");
        NotificationEventDto ForModule(int moduleId)
        {
            var e = FirEvent(w.Fir, template.EventType, template.Id);
            e.NotifyRoleId = w.RoleId;
            e.ModuleId = moduleId;
            return e;
        }

        // Module 21 matches Bob2's opt-out, so Ada's iOS device is the single push endpoint, and
        // iOS maps to APNS_SANDBOX under the host's push options.
        var push = Assert.Single(await Route(host, ForModule(21)));
        Assert.Equal(["arn:ada"], push.Recipients.ToRecipients);
        Assert.Equal(AwsSnsPlatform.APNS_SANDBOX, push.Push.Platform);
        // The push data carries the FIR id under "FirId", which comes from the event's firId
        // parameter.
        Assert.Equal(w.Fir.Id.ToString(), push.Push.Data["FirId"]);
        // The opt-out is for module 21 only.
        Assert.Equal(["arn:ada", "arn:bob"], await RecipientsOf(host, ForModule(22)));
    }

    [Fact]
    public async Task OrganisationPageFlagAddsCheckLocationToSiteName()
    {
        using var host = new TestHost();
        var (org, site, roleId) = host.SeedOrganisation();
        host.SeedUser(org.Id, site.Id, roleId, "Ada");
        var permit = host.Seed(new WorkPermitV2Dbo
        {
            OrganisationId = org.Id, SiteId = site.Id, Uid = "WP-1", WorkPermitState = "Open",
            StartDate = DateTime.UtcNow, EndDate = DateTime.UtcNow.AddDays(1), CreatedOn = DateTime.UtcNow,
            ModifiedOn = DateTime.UtcNow, Status = RecordStatus.Active
        });
        // The checks JSON holds one Location check of type module-association whose DisplayValue
        // "Dock 3" is the location to append.
        host.Seed(new WorkPermitV2ChecksDbo
        {
            WorkPermitId = permit.Id, OrganisationId = org.Id, Status = RecordStatus.Active,
            Checks = "[{\"Check\":\"Location\",\"Type\":\"module-association\",\"DisplayValue\":\"Dock 3\"}]"
        });
        // Page flags are a JSON list keyed by acmModuleId, and only module 31 asks for the
        // location in notifications.
        host.Seed(new OrganisationPreferencesDbo
            { OrgId = org.Id, PageFlags = "[{\"acmModuleId\":31,\"NeedLocationInNotification\":true}]" });
        var template = host.SeedTemplate("work_permit_v2", NewEventType("wp_site_"), NotificationChannel.Email,
            "S", "b", "siteName");
        async Task<string> SiteNameFor(int moduleId)
        {
            var e = new NotificationEventDto
            {
                TemplateId = template.Id, EntityType = "work_permit_v2", EventType = template.EventType,
                ModuleId = moduleId, NotifyRoleId = roleId,
                EntityContext = new EntityContextDto
                    { Parameters = { ["orgId"] = org.Id.ToString(), ["workPermitId"] = permit.Id.ToString() } }
            };
            // Reads the siteName variable of the single dispatch; the template declares siteName,
            // so the key is present.
            return Assert.Single(await Route(host, e)).Variables["siteName"];
        }

        // For module 31 the site and the location are joined as "Plant A - Dock 3"; module 32 has
        // no flag and gets the plain site name.
        Assert.Equal("Plant A - Dock 3", await SiteNameFor(31));
        Assert.Equal("Plant A", await SiteNameFor(32));
    }
}

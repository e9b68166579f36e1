/*
 * Tests that notification events routed through a TestHost reach the audit_v2, esg, investigation
 * and fir handlers and yield the expected dispatch requests. Each test seeds an organisation with
 * a site and role, users holding that role, devices, a module record and a template into the
 * host's database, routes one NotificationEventDto, then reads the requests the host collected
 * from Dispatches(). Assertions cover recipients, push platform and data, rendered subject and
 * template variables, and which failures raise PermanentOrchestratorException. The private helpers
 * at the end build entity contexts and seed the records the handlers join on.
 */
using Microsoft.Extensions.DependencyInjection;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;

namespace TELMEVO.Notification.Orchestrator.Tests;

/// <summary>
/// The audit_v2, esg, investigation and fir (push) handlers, each routed as the program routes an
/// event, then the rules they rest on.
/// </summary>
public class ModuleHandlerTestsA
{
    // ---------------------------------------------------------------- module tests

    [Fact]
    public async Task AuditV2PushEventYieldsPushToRecipientDeviceWithAuditData()
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        var user = host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        var device = host.SeedDevice(user.Id, "iOS");
        // The start date is stored without a kind and rendered as 01-May-2030 below, since this
        // organisation has no timezone set.
        var audit = SeedAudit(host, organisation.Id, site.Id, user.Id, startDate: new DateTime(2030, 5, 1, 10, 0, 0));
        // The fourth argument lists the variables the template declares; the dispatch carries one
        // entry per listed name.
        var template = host.SeedTemplate("audit_v2", "audit_v2_scheduled", NotificationChannel.Push,
            "Audit {{AuditUID}}", "{{AuditName}} at {{site}} on {{AuditDate}}", "AuditUID,AuditName,site,AuditDate");

        // A TemplateId is given, so this template is used directly; orgId and auditId pick the
        // record, and viewLink becomes the push link.
        await host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "audit_v2", EventType = "audit_v2_scheduled", NotifyRoleId = roleId,
            EntityContext = Context(("orgId", organisation.Id), ("auditId", audit.Id),
                ("auditName", "Boiler audit"), ("viewLink", "https://app/audit/1"))
        });

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal(template.Id, dispatch.TemplateId);
        // A push request is addressed to the device endpoint rather than the user's email.
        Assert.Equal([device.EndPoint!], dispatch.Recipients.ToRecipients);
        // An iOS device maps to APNS_SANDBOX; the investigation test shows Android mapping to GCM.
        Assert.Equal(AwsSnsPlatform.APNS_SANDBOX, dispatch.Push.Platform);
        Assert.Equal("audit_v2", dispatch.Push.Data["EntityType"]);
        Assert.Equal(audit.Id.ToString(), dispatch.Push.Data["AuditId"]);
        Assert.Equal(organisation.Id.ToString(), dispatch.Push.Data["OrganisationId"]);
        Assert.Equal("https://app/audit/1", dispatch.Push.Data["LinkUrl"]);
        Assert.Equal(audit.Uid, dispatch.Variables["AuditUID"]);
        Assert.Equal("Boiler audit", dispatch.Variables["AuditName"]);
        // Plant A is the name of the site SeedOrganisation returns, read through the audit's
        // SiteId.
        Assert.Equal("Plant A", dispatch.Variables["site"]);
        Assert.Equal("01-May-2030", dispatch.Variables["AuditDate"]);
    }

    [Fact]
    public async Task EsgCreatedEventYieldsEmailWithPurchaseUid()
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        host.SeedUser(organisation.Id, site.Id, roleId, "Bob");
        var purchase = SeedPurchase(host, organisation.Id, site.Id);
        // The handler takes the highest active version of the event type's email template.
        var template = SeedEsgTemplate(host);

        // No TemplateId is set, so the handler chooses the template itself, and SeedEsgTemplate
        // makes sure it is the one seeded here.
        await host.Route(new NotificationEventDto
        {
            EntityType = "esg", EventType = "esg.record.created", NotifyRoleId = roleId,
            EntityContext = Context(("esgPurchaseId", purchase.Id))
        });

        // The two holders of the role at the purchase's location get one request each.
        var dispatches = host.Dispatches().OrderBy(d => d.Recipients.ToRecipients.Single()).ToList();
        Assert.Equal(["ada@example.com", "bob@example.com"], dispatches.Select(d => d.Recipients.ToRecipients.Single()));
        Assert.All(dispatches, dispatch =>
        {
            Assert.Equal(template.Id, dispatch.TemplateId);
            // The subject is the template's ESG {{uid}} with uid replaced by the purchase Uid.
            Assert.Equal($"ESG {purchase.Uid}", dispatch.Subject);
            Assert.Equal(purchase.Uid, dispatch.Variables["uid"]);
            Assert.Null(dispatch.Push);
        });
    }

    [Fact]
    public async Task InvestigationPushEventYieldsPushWithRecordAndContextVariables()
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        var user = host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        var device = host.SeedDevice(user.Id, "Android");
        var category = SeedCategory(host, organisation.Id);
        // The investigation's category is seeded so that categoryName can be read from it and
        // rendered as Hazards.
        var investigation = host.Seed(new InvestigationDbo
        {
            OrganisationId = organisation.Id, SiteId = site.Id, CategoryId = category.Id, InvestigationUid = "IV-2030-05-01",
            InvestigationState = "Open", CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow, Status = RecordStatus.Active
        });
        var template = host.SeedTemplate("investigation", "investigation_opened", NotificationChannel.Push,
            "Investigation {{uid}}", "{{categoryName}} at {{siteName}} by {{reportedBy}}",
            "uid,siteName,categoryName,state,reportedBy");

        // reportedBy comes only from the context, while uid, siteName, categoryName and state come
        // from the investigation record.
        await host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "investigation", EventType = "investigation_opened", NotifyRoleId = roleId,
            EntityContext = Context(("orgId", organisation.Id), ("investigationId", investigation.Id),
                ("reportedBy", "Grace"), ("investigationLink", "https://app/iv/1"))
        });

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal(template.Id, dispatch.TemplateId);
        Assert.Equal([device.EndPoint!], dispatch.Recipients.ToRecipients);
        // An Android device maps to GCM.
        Assert.Equal(AwsSnsPlatform.GCM, dispatch.Push.Platform);
        Assert.Equal("investigation", dispatch.Push.Data["EntityType"]);
        Assert.Equal(investigation.Id.ToString(), dispatch.Push.Data["InvestigationId"]);
        Assert.Equal(organisation.Id.ToString(), dispatch.Push.Data["OrganisationId"]);
        // Without a viewLink the link falls back to investigationLink.
        Assert.Equal("https://app/iv/1", dispatch.Push.Data["LinkUrl"]);
        Assert.Equal("IV-2030-05-01", dispatch.Variables["uid"]);
        Assert.Equal("Plant A", dispatch.Variables["siteName"]);
        Assert.Equal("Hazards", dispatch.Variables["categoryName"]);
        Assert.Equal("Open", dispatch.Variables["state"]);
        Assert.Equal("Grace", dispatch.Variables["reportedBy"]);
    }

    [Fact]
    public async Task FirPushEventYieldsPushWithSharedVariablesAndFirData()
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        var user = host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        var device = host.SeedDevice(user.Id, "iOS");
        var fir = SeedFir(host, organisation.Id, site.Id);
        var template = host.SeedTemplate("fir", "fir_raised", NotificationChannel.Push,
            "FIR {{uid}}", "{{description}} at {{siteName}}", "uid,siteName,description,state");

        // Both viewLink and firLink are given; the LinkUrl assertion shows viewLink is preferred.
        await host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "fir", EventType = "fir_raised", NotifyRoleId = roleId,
            EntityContext = Context(("orgId", organisation.Id), ("firId", fir.Id),
                ("description", "Slippery floor"), ("viewLink", "https://app/fir/1"), ("firLink", "https://app/unused"))
        });

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal(template.Id, dispatch.TemplateId);
        Assert.Equal([device.EndPoint!], dispatch.Recipients.ToRecipients);
        Assert.Equal(AwsSnsPlatform.APNS_SANDBOX, dispatch.Push.Platform);
        Assert.Equal("fir", dispatch.Push.Data["EntityType"]);
        Assert.Equal(fir.Id.ToString(), dispatch.Push.Data["FirId"]);
        Assert.Equal(organisation.Id.ToString(), dispatch.Push.Data["OrganisationId"]);
        Assert.Equal("https://app/fir/1", dispatch.Push.Data["LinkUrl"]);
        Assert.Equal(fir.Uid, dispatch.Variables["uid"]);
        Assert.Equal("Plant A", dispatch.Variables["siteName"]);
        Assert.Equal("Slippery floor", dispatch.Variables["description"]);
        // state comes from the seeded FirState, not from the context.
        Assert.Equal("Open", dispatch.Variables["state"]);
        // Unlike the email path, the push path adds no per-user name.
        Assert.False(dispatch.Variables.ContainsKey("UserName"));
        Assert.False(dispatch.Variables.ContainsKey("DisplayName"));
    }

    // ---------------------------------------------------------------- audit_v2 rules

    /// <summary>
    /// IsObsoleteAsync, as the router calls it before the handler: a before/after reminder is
    /// dropped once its audit left the queued states or its reminded date moved by a second or
    /// more; a kept reminder carries that date as DueDate.
    /// </summary>
    [Theory]
    [InlineData("audit_v2_reminder_before", "scheduledStartDate", "2030-05-01T10:00:00Z", 3, "01-May-2030 10:00:00 AM")]
    [InlineData("audit_v2_reminder_before", "scheduledStartDate", "2030-05-01T10:00:00.5Z", 3, "01-May-2030 10:00:00 AM")]
    [InlineData("audit_v2_reminder_before", "scheduledStartDate", "2030-05-01T15:30:00+05:30", 5, "01-May-2030 10:00:00 AM")]
    [InlineData("AUDIT_V2_REMINDER_AFTER", "scheduledEndDate", "2030-05-02T18:00:00Z", 3, "02-May-2030 06:00:00 PM")]
    [InlineData("audit_v2_reminder_before", "scheduledStartDate", "2030-05-01T10:00:01Z", 3, null)]
    [InlineData("audit_v2_reminder_before", "scheduledStartDate", "2030-05-01T10:00:00Z", 4, null)]
    [InlineData("audit_v2_reminder_after", "scheduledEndDate", "2030-05-03T18:00:00Z", 3, null)]
    public async Task AuditV2ReminderIsDroppedWhenObsoleteAndOtherwiseCarriesDueDate(
        string eventType, string scheduledKey, string scheduled, int currentStateTypeId, string? dueDate)
    {
        // Worked rows: the audit starts at 10:00 and ends 18:00 the next day. A scheduled time of
        // 10:00:00.5 is under a second off and kept; 15:30+05:30 is 10:00Z and kept; 10:00:01 is
        // one second off and dropped. State 4 is not in 3, 5 and is dropped. The upper-case
        // after-reminder still matches the lower-cased template and yields the end date,
        // 02-May-2030 06:00:00 PM.
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        var user = host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        var audit = SeedAudit(host, organisation.Id, site.Id, user.Id, new DateTime(2030, 5, 1, 10, 0, 0),
            new DateTime(2030, 5, 2, 18, 0, 0), currentStateTypeId);
        // The template is stored under the lower-cased event type, so the upper-case row shows
        // event type matching here ignores case.
        var template = host.SeedTemplate("audit_v2", eventType.ToLowerInvariant(), NotificationChannel.Email,
            "Due {{DueDate}}", "{{AuditUID}} is due {{DueDate}}", "AuditUID,DueDate");

        await host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "audit_v2", EventType = eventType, NotifyRoleId = roleId,
            EntityContext = Context(("orgId", organisation.Id), ("auditId", audit.Id),
                (scheduledKey, scheduled), ("validStateTypeIds", "3, 5"))
        });

        // A null expected date marks an obsolete reminder: routing returns normally but dispatches
        // nothing.
        if (dueDate is null)
        {
            Assert.Empty(host.Dispatches());
            return;
        }
        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal(dueDate, dispatch.Variables["DueDate"]);
        Assert.Equal($"Due {dueDate}", dispatch.Subject);
    }

    [Fact]
    public async Task AuditV2MissingAuditDropsReminderQuietlyButFailsOtherEventsPermanently()
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        var user = host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        // The audit exists but is Inactive, which the lookup treats the same as a missing audit.
        var inactive = SeedAudit(host, organisation.Id, site.Id, user.Id, new DateTime(2030, 5, 1, 10, 0, 0),
            status: RecordStatus.Inactive);
        var template = host.SeedTemplate("audit_v2", "audit_v2_reminder_before", NotificationChannel.Email,
            "Due {{DueDate}}", "{{AuditUID}}", "AuditUID,DueDate");
        NotificationEventDto Event(string eventType) => new()
        {
            TemplateId = template.Id, EntityType = "audit_v2", EventType = eventType, NotifyRoleId = roleId,
            EntityContext = Context(("orgId", organisation.Id), ("auditId", inactive.Id))
        };

        // A reminder whose audit is gone is obsolete: no exception, nothing dispatched.
        await host.Route(Event("audit_v2_reminder_before"));
        // The same inactive audit with a non-reminder event type is a permanent failure rather
        // than a silent drop.
        var error = await Assert.ThrowsAsync<PermanentOrchestratorException>(() => host.Route(Event("audit_v2_scheduled")));

        // The message names the audit id, so the log shows which record was missing.
        Assert.Contains($"Audit ID {inactive.Id} not found", error.Message);
        Assert.Empty(host.Dispatches());
    }

    [Fact]
    public async Task AuditV2PushTemplateListingDisplayNameGivesEachUserTheirOwnName()
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        var bob = host.SeedUser(organisation.Id, site.Id, roleId, "Bob");
        var adaDevice = host.SeedDevice(ada.Id, "iOS");
        var bobDevice = host.SeedDevice(bob.Id, "Android");
        var audit = SeedAudit(host, organisation.Id, site.Id, ada.Id, new DateTime(2030, 5, 1, 10, 0, 0));
        // The variable list uses a semicolon and a lower-case displayname, yet the dispatch key is
        // DisplayName, so list parsing accepts both separators and matches names ignoring case.
        var template = host.SeedTemplate("audit_v2", "audit_v2_scheduled", NotificationChannel.Push,
            "Hi {{DisplayName}}", "{{AuditUID}}", "AuditUID; displayname");

        await host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "audit_v2", EventType = "audit_v2_scheduled", NotifyRoleId = roleId,
            EntityContext = Context(("orgId", organisation.Id), ("auditId", audit.Id))
        });

        // Each device gets its own request; the map keys each request by its single endpoint.
        var names = host.Dispatches().ToDictionary(d => Assert.Single(d.Recipients.ToRecipients), d => d.Variables["DisplayName"]);
        Assert.Equal(new Dictionary<string, string> { [adaDevice.EndPoint!] = "Ada", [bobDevice.EndPoint!] = "Bob" }, names);
    }

    [Fact]
    public async Task AuditV2EmailGoesToEachUserWithAnAddressWithDatesInOrganisationTimezone()
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        // Asia/Kolkata is five and a half hours ahead of UTC, so the stored 10:00 start becomes
        // 15:30 local.
        SetTimezone(host, organisation, "Asia/Kolkata");
        var ada = host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        var noEmail = host.SeedUser(organisation.Id, site.Id, roleId, "Bob");
        // Bob's address is a single space, so he counts as having no email and gets no request.
        ClearEmail(host, noEmail);
        // The end time 20:00 plus 5:30 is 01:30 on the next day, which the AuditEndDate assertion
        // checks.
        var audit = SeedAudit(host, organisation.Id, site.Id, ada.Id, new DateTime(2030, 5, 1, 10, 0, 0),
            new DateTime(2030, 5, 1, 20, 0, 0));
        var template = host.SeedTemplate("audit_v2", "audit_v2_scheduled", NotificationChannel.Email,
            "{{DisplayName}}: {{AuditDateTime}}", "{{AuditUID}}", "AuditUID,AuditDate,AuditDateTime,AuditEndDate");

        await host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "audit_v2", EventType = "audit_v2_scheduled", NotifyRoleId = roleId,
            EntityContext = Context(("orgId", organisation.Id), ("auditId", audit.Id)),
            Metadata = new() { ["attachmentUrl"] = "https://files/report.pdf", ["attachmentFilename"] = "report.pdf" }
        });

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal([ada.Email!], dispatch.Recipients.ToRecipients);
        // DisplayName Ada and AuditDateTime 01-May-2030 03:30:00 PM, the Kolkata time of the 10:00
        // start, fill the subject.
        Assert.Equal("Ada: 01-May-2030 03:30:00 PM", dispatch.Subject);
        Assert.Equal("01-May-2030", dispatch.Variables["AuditDate"]);
        // 20:00 UTC is already the next day in Kolkata.
        Assert.Equal("02-May-2030", dispatch.Variables["AuditEndDate"]);
        Assert.Equal(NotificationChannel.Email, dispatch.Channel);
        // The attachment URL and filename come from the event's Metadata, not from the template or
        // the record.
        Assert.Equal("https://files/report.pdf", dispatch.AttachmentUrl);
        Assert.Equal("report.pdf", dispatch.AttachmentFilename);
    }

    // ---------------------------------------------------------------- record and event rules

    [Theory]
    [InlineData("audit_v2", "audit_v2_scheduled", "auditId")]
    [InlineData("investigation", "investigation_opened", "investigationId")]
    [InlineData("fir", "fir_raised", "firId")]
    [InlineData("esg", "esg.record.created", "esgPurchaseId")]
    public async Task MissingRecordIsPermanentAndNothingIsDispatched(string entityType, string eventType, string idKey)
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        var template = host.SeedTemplate(entityType, eventType, NotificationChannel.Email, "s", "b", "uid");

        // int.MaxValue is used as an id no seeded row will have, so the record lookup finds
        // nothing.
        await Assert.ThrowsAsync<PermanentOrchestratorException>(() => host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = entityType, EventType = eventType, NotifyRoleId = roleId,
            EntityContext = Context(("orgId", organisation.Id), (idKey, int.MaxValue))
        }));

        // The failure happens before any request is produced, so a retry-free permanent error
        // leaves no partial dispatch.
        Assert.Empty(host.Dispatches());
    }

    [Fact]
    public async Task RecordOfAnotherOrganisationIsNotFound()
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        // A second organisation is seeded only to own the FIR record.
        var (other, _, _) = host.SeedOrganisation();
        host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        // The FIR belongs to the other organisation but uses the first organisation's site, so
        // only the organisation filter can reject it.
        var fir = SeedFir(host, other.Id, site.Id);
        var template = host.SeedTemplate("fir", "fir_raised", NotificationChannel.Email, "s", "b", "uid");

        var error = await Assert.ThrowsAsync<PermanentOrchestratorException>(() => host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "fir", EventType = "fir_raised", NotifyRoleId = roleId,
            EntityContext = Context(("orgId", organisation.Id), ("firId", fir.Id))
        }));

        // Because the lookup filters by the event's orgId, a record of another organisation reads
        // as not found.
        Assert.Contains($"FIR ID {fir.Id} not found", error.Message);
    }

    [Theory]
    [InlineData("esg.record.updated")]
    [InlineData("ESG.Record.Created")]
    public async Task EsgEventTypeOtherThanRecordCreatedIsPermanent(string eventType)
    {
        using var host = new TestHost();
        var (organisation, site, _) = host.SeedOrganisation();
        var purchase = SeedPurchase(host, organisation.Id, site.Id);

        // The entity type is padded and upper-case yet still handled as esg, while a case-changed
        // event type is rejected, so the event-type check does not ignore case.
        var error = await Assert.ThrowsAsync<PermanentOrchestratorException>(() => host.Route(new NotificationEventDto
        {
            EntityType = " ESG ", EventType = eventType, EntityContext = Context(("esgPurchaseId", purchase.Id))
        }));

        // No NotifyRoleId is given, since the event is rejected before recipients are looked up.
        Assert.Contains("is not supported", error.Message);
        Assert.Empty(host.Dispatches());
    }

    [Fact]
    public async Task InvestigationWithoutTemplateIdTakesEmailTemplateOfItsEventTypeOnePerRecipient()
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        var bob = host.SeedUser(organisation.Id, site.Id, roleId, "Bob");
        var investigation = SeedInvestigation(host, organisation.Id, site.Id);
        // A random suffix gives an event type no other stored template shares, so only the two
        // templates seeded here can match.
        var eventType = "investigation_" + Guid.NewGuid().ToString("N")[..12];
        var email = host.SeedTemplate("investigation", eventType, NotificationChannel.Email,
            "{{uid}} for {{UserName}}", "{{viewLink}}", "uid,viewLink,injuredCount,Unknown");
        // A newer push template of the same event type is not the fallback.
        host.Seed(new NotificationTemplatesDbo
        {
            EntityType = "investigation", EventType = eventType, Channel = NotificationChannel.Push, Subject = "p",
            Body = "p", Version = 9, Status = RecordStatus.Active, CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow
        });

        // The entity type is capitalised and no TemplateId is set, so the handler falls back to
        // the email template of the event type.
        await host.Route(new NotificationEventDto
        {
            EntityType = "Investigation", EventType = eventType, NotifyRoleId = roleId,
            EntityContext = Context(("orgId", organisation.Id), ("investigationId", investigation.Id),
                ("viewLink", "https://app/iv"), ("injuredCount", "2"))
        });

        var dispatches = host.Dispatches().OrderBy(d => d.Recipients.ToRecipients[0]).ToList();
        // Ada and Bob each get their own request with a single address, sorted by address for a
        // fixed order.
        Assert.Equal([[ada.Email!], [bob.Email!]], dispatches.Select(d => d.Recipients.ToRecipients));
        Assert.All(dispatches, d => Assert.Equal(email.Id, d.TemplateId));
        Assert.All(dispatches, d => Assert.Null(d.Push));
        // UserName is filled per recipient, which is why each request has its own subject.
        Assert.Equal(["IV-1 for Ada", "IV-1 for Bob"], dispatches.Select(d => d.Subject));
        Assert.Equal("https://app/iv", dispatches[0].Variables["viewLink"]);
        Assert.Equal("2", dispatches[0].Variables["injuredCount"]);
        // Unknown is declared by the template but found neither in the context nor the record, so
        // it is rendered as an empty string.
        Assert.Equal("", dispatches[0].Variables["Unknown"]);
    }

    [Fact]
    public async Task EmptyRecipientsAreDroppedUnderScopePolicyButPermanentWithout()
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        // A second site, Plant B, holds the only user with the role, away from the investigation's
        // site.
        var elsewhere = host.Seed(new IncidentLocationsDbo
            { OrganisationId = organisation.Id, LocationName = "Plant B", Status = RecordStatus.Active, IsActive = true });
        var user = host.SeedUser(organisation.Id, elsewhere.Id, roleId, "Ada");
        host.SeedDevice(user.Id, "iOS");
        var investigation = SeedInvestigation(host, organisation.Id, site.Id);
        var template = host.SeedTemplate("investigation", "investigation_opened", NotificationChannel.Push, "s", "b", "uid");
        // The policy is passed with a null-forgiving operator so the null case can be routed as an
        // event with no scope policy.
        NotificationEventDto Event(RecipientScopePolicyDto? policy) => new()
        {
            TemplateId = template.Id, EntityType = "investigation", EventType = "investigation_opened", NotifyRoleId = roleId,
            RecipientScopePolicy = policy!,
            EntityContext = Context(("orgId", organisation.Id), ("investigationId", investigation.Id))
        };

        // The role's only holder is at another site than the investigation.
        await host.Route(Event(new RecipientScopePolicyDto { Mode = RecipientScopeMode.Any, Scopes = [RecipientScopeType.Site] }));
        // Without a policy, the same empty recipient list is a permanent failure.
        await Assert.ThrowsAsync<PermanentOrchestratorException>(() => host.Route(Event(null)));

        Assert.Empty(host.Dispatches());
    }

    // ---------------------------------------------------------------- seeding

    private static EntityContextDto Context(params (string Key, object Value)[] parameters)
    {
        // Each value is stored through ToString, so ids become decimal strings; a repeated key
        // keeps the last value.
        var context = new EntityContextDto();
        foreach (var (key, value) in parameters) context.Parameters[key] = value.ToString()!;
        return context;
    }

    /// <summary>
    /// Builds a fir_raised event with a Wet floor description for the given template, role,
    /// organisation and FIR.
    /// </summary>
    private static NotificationEventDto FirEvent(int templateId, int roleId, int orgId, int firId) => new()
    {
        TemplateId = templateId, EntityType = "fir", EventType = "fir_raised", NotifyRoleId = roleId,
        EntityContext = Context(("orgId", orgId), ("firId", firId), ("description", "Wet floor"))
    };

    /// <summary>
    /// The category is scoped to the organisation, and its Name is what categoryName renders.
    /// </summary>
    private static CategoryConfigurationsDbo SeedCategory(TestHost host, int orgId) =>
        host.Seed(new CategoryConfigurationsDbo { OrganisationId = orgId, ModuleId = 1, Name = "Hazards", Status = RecordStatus.Active });

    /// <summary>The audit's category and creator are required joins of the audit lookup.</summary>
    private static AuditV2Dbo SeedAudit(TestHost host, int orgId, int siteId, int createdBy, DateTime startDate,
        DateTime? endDate = null, int stateTypeId = 3, RecordStatus status = RecordStatus.Active) =>
        host.Seed(new AuditV2Dbo
        {
            Uid = "AU-" + Guid.NewGuid().ToString("N")[..8], OrganisationId = orgId, SiteId = siteId,
            CategoryId = SeedCategory(host, orgId).Id, StartDate = startDate, EndDate = endDate, AuditState = "Scheduled",
            AuditStateTypeId = stateTypeId, CreatedBy = createdBy, ModifiedBy = createdBy,
            CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow, Status = status
        });

    /// <summary>
    /// FirState Open is the value the state variable renders.
    /// </summary>
    private static FirDbo SeedFir(TestHost host, int orgId, int siteId) =>
        host.Seed(new FirDbo
        {
            OrganisationId = orgId, SiteId = siteId, Uid = "FIR-" + Guid.NewGuid().ToString("N")[..8], FirState = "Open",
            CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow, Status = RecordStatus.Active
        });

    /// <summary>
    /// Every investigation seeded here has the Uid IV-1, which the fallback test expects in its
    /// subject.
    /// </summary>
    private static InvestigationDbo SeedInvestigation(TestHost host, int orgId, int siteId) =>
        host.Seed(new InvestigationDbo
        {
            OrganisationId = orgId, SiteId = siteId, InvestigationUid = "IV-1", InvestigationState = "Open",
            CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow, Status = RecordStatus.Active
        });

    private static EsgPurchaseDbo SeedPurchase(TestHost host, int orgId, int siteId)
    {
        // The material type is seeded first because the purchase refers to it through
        // MaterialTypeId.
        var material = host.Seed(new EsgPurchaseMaterialTypeDbo
            { Name = "Diesel", OrganisationId = orgId, Status = RecordStatus.Active, CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow });
        return host.Seed(new EsgPurchaseDbo
        {
            OrganisationId = orgId, Uid = "ESG-" + Guid.NewGuid().ToString("N")[..8], LocationId = siteId,
            MaterialTypeId = material.Id, PurchaseMonth = 5, PurchaseYear = 2030, UnitPurchased = 12.5m,
            CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow, Status = RecordStatus.Active
        });
    }

    /// <summary>An esg.record.created email template above every version already stored.</summary>
    private static NotificationTemplatesDbo SeedEsgTemplate(TestHost host)
    {
        using var scope = host.Host.Services.CreateScope();
        // Casting Version to int? makes Max return null on no rows, so the first template gets
        // version 0 + 1 = 1; with versions up to 3 stored it gets 4.
        var version = scope.ServiceProvider.GetRequiredService<DatabaseContext>().NotificationTemplates
            .Where(t => t.EventType == "esg.record.created" && t.Channel == NotificationChannel.Email)
            .Max(t => (int?)t.Version) ?? 0;
        // The version above every stored one makes this the template the esg handler picks as the
        // highest active version.
        return host.Seed(new NotificationTemplatesDbo
        {
            EntityType = "esg", EventType = "esg.record.created", Channel = NotificationChannel.Email,
            Subject = "ESG {{uid}}", Body = "Purchase {{uid}} recorded", Variables = "uid", Version = version + 1,
            Status = RecordStatus.Active, CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow
        });
    }

    private static void SetTimezone(TestHost host, OrganisationsDbo organisation, string code)
    {
        // The timezone code doubles as its region and is what the handler converts dates with.
        var timezone = host.Seed(new TimezonesDbo { TimezoneCode = code, TimezoneRegion = code });
        using var scope = host.Host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        // The organisation is reloaded in a fresh scope and updated there; the organisation object
        // held by the test keeps its old TimezoneId.
        db.Organisations.Find(organisation.Id)!.TimezoneId = timezone.Id;
        db.SaveChanges();
    }

    private static void ClearEmail(TestHost host, UserDbo user)
    {
        using var scope = host.Host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        // A whitespace-only address rather than null is enough for the handler to skip the user.
        db.Users.Find(user.Id)!.Email = " ";
        db.SaveChanges();
    }
}

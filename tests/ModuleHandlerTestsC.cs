/*
 * Drives the safety alerts, safety kaizen V2, visitor management and work permit V2 notification
 * handlers through TestHost. Each test seeds an organisation, users, devices and a record, routes
 * one or more NotificationEventDto values, and checks what host.Dispatches returns. An event
 * either names a TemplateId or gives only an EventType. In the second case the test seeds
 * templates on several channels under that event type to check which one is picked. Context and
 * Data build key/value sets from alternating arguments, PushData turns push data into comparable
 * text, and Update writes back rows changed after seeding.
 */
using Microsoft.Extensions.DependencyInjection;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Tests;

/// <summary>Safety alerts, safety kaizen V2, visitor management and work permit V2 handlers.</summary>
public class ModuleHandlerTestsC
{
    /// <summary>
    /// Kind is Unspecified. The kaizen email test expects it read as UTC, so 15:04 shows as 20:34
    /// in India.
    /// </summary>
    private static readonly DateTime Created = new(2024, 1, 2, 15, 4, 0);

    // ── Safety alerts ──

    [Fact]
    public async Task SafetyAlertPushEventReachesRecipientsActiveDevice()
    {
        using var host = new TestHost();
        var (org, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(org.Id, site.Id, roleId, "Ada");
        // SeedDevice gives Ada an active iOS device. The Android row has Status false, and the
        // test expects it to receive nothing.
        var device = host.SeedDevice(ada.Id, "iOS");
        host.Seed(new UserDeviceDbo { UserId = ada.Id, DeviceType = "Android", EndPoint = "arn:off", Status = false });
        var alert = host.Seed(new SafetyAlertDbo
        {
            OrganisationId = org.Id, SiteId = site.Id, Uid = "SA-1", Description = "Wet floor", AlertState = "Open",
            ReportedBy = ada.Id, CreatedOn = Created, ModifiedOn = Created, Status = RecordStatus.Active
        });
        // The Guid suffix keeps this event type distinct, since no TemplateId is sent and the
        // template is found by event type.
        var eventType = "sa_raised_" + Guid.NewGuid();
        var template = host.SeedTemplate("safety_alerts", eventType, NotificationChannel.Push,
            "Alert {{uid}}", "{{description}}", "uid,description,siteName,reportedBy,Link");

        await host.Route(new NotificationEventDto
        {
            EntityType = "safety_alerts", EventType = eventType, NotifyRoleId = roleId,
            EntityContext = Context("orgId", org.Id, "alertId", alert.Id, "alertLink", "https://t/sa/1")
        });

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal(template.Id, dispatch.TemplateId);
        Assert.Equal([device.EndPoint!], dispatch.Recipients.ToRecipients);
        Assert.Equal(AwsSnsPlatform.APNS_SANDBOX, dispatch.Push.Platform);
        // Compared as whole dictionaries, so the push data must hold exactly these four keys, with
        // ids in their string form.
        Assert.Equal(Data("EntityType", "safety_alerts", "AlertId", alert.Id, "OrganisationId", org.Id,
            "LinkUrl", "https://t/sa/1"), PushData(dispatch));
        // reportedBy is the reporter's display name, and Link is filled from the context key
        // alertLink.
        Assert.Equal(("SA-1", "Wet floor", "Plant A", "Ada", "https://t/sa/1"),
            (dispatch.Variables["uid"], dispatch.Variables["description"], dispatch.Variables["siteName"],
             dispatch.Variables["reportedBy"], dispatch.Variables["Link"]));
    }

    [Fact]
    public async Task SafetyAlertVariablesHideAnonymousReporterAndTakeContextValues()
    {
        using var host = new TestHost();
        var (org, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(org.Id, site.Id, roleId, "Ada");
        // Anonymous hides the reporter even when one is stored.
        var alert = host.Seed(new SafetyAlertDbo
        {
            OrganisationId = org.Id, SiteId = site.Id, Uid = "SA-2", Description = "From record", IsAnonymous = true,
            ReportedBy = ada.Id, CreatedOn = Created, ModifiedOn = Created, Status = RecordStatus.Active
        });
        // The required list names description under two spellings plus three assignee keys.
        // ModuleName comes from no seed, and the subject shows Safety Alerts for it.
        var template = host.SeedTemplate("safety_alerts", "sa_assigned_" + Guid.NewGuid(), NotificationChannel.Email,
            "{{ModuleName}} {{uid}}", "body",
            "uid,reportedBy,description,Description,AssignedTo,AssignedToDso,AssignedToAso,ModuleName");

        // AssignedToAso is a single space, to check how a blank context value comes out.
        await host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "safety_alerts", NotifyRoleId = roleId,
            EntityContext = Context("orgId", org.Id, "alertId", alert.Id, "description", "From event",
                "AssignedTo", "Bob", "AssignedToDso", "Dee", "AssignedToAso", " ")
        });

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal([ada.Email!], dispatch.Recipients.ToRecipients);
        Assert.Equal("Safety Alerts SA-2", dispatch.Subject);
        var v = dispatch.Variables;
        Assert.Equal("Anonymous", v["reportedBy"]);
        // A context description replaces the record's, under both spellings.
        Assert.Equal(("From event", "From event"), (v["description"], v["Description"]));
        // Assignees come from the context; a blank one stays empty.
        Assert.Equal(("Bob", "Dee", ""), (v["AssignedTo"], v["AssignedToDso"], v["AssignedToAso"]));
    }

    // ── Safety kaizen V2 ──

    [Fact]
    public async Task SafetyKaizenPushEventReachesRecipientsDevice()
    {
        using var host = new TestHost();
        var (org, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(org.Id, site.Id, roleId, "Ada");
        var device = host.SeedDevice(ada.Id, "iOS");
        // The category's name, Ergonomics, becomes the categoryName variable.
        var category = host.Seed(new CategoryConfigurationsDbo
            { OrganisationId = org.Id, ModuleId = 1, Name = "Ergonomics", Status = RecordStatus.Active });
        var kaizen = host.Seed(new SafetyKaizenV2Dbo
        {
            OrganisationId = org.Id, SiteId = site.Id, CategoryId = category.Id, Uid = "SK-1", State = "Submitted",
            CreatedBy = ada.Id, CreatedOn = Created, ModifiedOn = Created, Status = RecordStatus.Active
        });
        var template = host.SeedTemplate("safety_kaizen_v2", "sk_submitted_" + Guid.NewGuid(),
            NotificationChannel.Push, "Kaizen {{uid}}", "body", "uid,status,reportedBy,categoryName,viewLink");

        // The record id goes under safetyKaizenV2Id, and viewLink doubles as the push LinkUrl.
        await host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "safety_kaizen_v2", NotifyRoleId = roleId,
            EntityContext = Context("orgId", org.Id, "safetyKaizenV2Id", kaizen.Id, "viewLink", "https://t/sk/1")
        });

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal(template.Id, dispatch.TemplateId);
        Assert.Equal([device.EndPoint!], dispatch.Recipients.ToRecipients);
        Assert.Equal(Data("EntityType", "safety_kaizen_v2", "SafetyKaizenId", kaizen.Id, "OrganisationId", org.Id,
            "LinkUrl", "https://t/sk/1"), PushData(dispatch));
        // status comes from the record's State, and reportedBy from its creator.
        Assert.Equal(("SK-1", "Submitted", "Ada", "Ergonomics", "https://t/sk/1"),
            (dispatch.Variables["uid"], dispatch.Variables["status"], dispatch.Variables["reportedBy"],
             dispatch.Variables["categoryName"], dispatch.Variables["viewLink"]));
        // A push also records a per-user history row. Single fails unless Ada has exactly one row,
        // and its ReferenceId must be the kaizen id.
        using var scope = host.Host.Services.CreateScope();
        Assert.Equal(kaizen.Id, scope.ServiceProvider.GetRequiredService<DatabaseContext>()
            .UserPushNotificationHistory.Single(h => h.UserId == ada.Id).ReferenceId);
    }

    [Fact]
    public async Task SafetyKaizenEventTypeTakesEmailTemplateNamesRecipientAndShowsLocalTime()
    {
        using var host = new TestHost();
        var (org, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(org.Id, site.Id, roleId, "Ada");
        // A new timezone row is seeded rather than editing the organisation's own; Update then
        // stores the changed TimezoneId.
        var timezone = host.Seed(new TimezonesDbo { TimezoneCode = "Asia/Kolkata", TimezoneRegion = "India" });
        org.TimezoneId = timezone.Id;
        Update(host, org);
        var kaizen = host.Seed(new SafetyKaizenV2Dbo
        {
            OrganisationId = org.Id, SiteId = site.Id, Uid = "SK-2", CreatedOn = Created, ModifiedOn = Created,
            Status = RecordStatus.Active
        });
        var eventType = "sk_closed_" + Guid.NewGuid();
        // A push template under the same event type, seeded first. With no metadata, the test
        // expects the email template to be picked instead.
        host.SeedTemplate("safety_kaizen_v2", eventType, NotificationChannel.Push, "push", "body", "uid");
        var email = host.SeedTemplate("safety_kaizen_v2", eventType, NotificationChannel.Email,
            "Hi {{UserName}}: {{uid}}", "body", "uid,createdOn");

        // The id is under kaizenId, a third key form besides safetyKaizenV2Id.
        await host.Route(new NotificationEventDto
        {
            EntityType = "safety_kaizen_v2", EventType = eventType, NotifyRoleId = roleId,
            EntityContext = Context("orgId", org.Id, "kaizenId", kaizen.Id)
        });

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal(email.Id, dispatch.TemplateId);
        Assert.Equal([ada.Email!], dispatch.Recipients.ToRecipients);
        // UserName in the subject is the recipient's name.
        Assert.Equal("Hi Ada: SK-2", dispatch.Subject);
        // 15:04 UTC is 20:34 in India (UTC+5:30).
        Assert.Equal("02-Jan-2024 08:34 PM", dispatch.Variables["createdOn"]);
    }

    // ── Visitor management ──

    [Fact]
    public async Task VisitorManagementEventIsEmailedToRecipients()
    {
        using var host = new TestHost();
        var (org, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(org.Id, site.Id, roleId, "Ada");
        // Vera has no organisation or role. She is named as the visitor but is not reached.
        var vera = host.Seed(new UserDbo { DisplayName = "Vera", Status = RecordStatus.Active });
        // VisitorUserId gives visitorName, PersonToVisit gives hostName, and VisitorState Approved
        // fills decision.
        var visit = host.Seed(new VisitorManagementDbo
        {
            OrganisationId = org.Id, SiteId = site.Id, Uid = "VM-1", VisitorUserId = vera.Id, PersonToVisit = ada.Id,
            VisitorState = "Approved", CreatedOn = Created, CreatedBy = ada.Id, Status = RecordStatus.Active
        });
        var template = host.SeedTemplate("visitor_management", "vm_decided_" + Guid.NewGuid(), NotificationChannel.Email,
            "Visit {{uid}} {{decision}}", "body", "uid,visitorName,hostName,decision,siteName,viewLink");

        await host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "visitor_management", NotifyRoleId = roleId,
            EntityContext = Context("orgId", org.Id, "visitorManagementId", visit.Id, "viewLink", "https://t/vm/1")
        });

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal(template.Id, dispatch.TemplateId);
        Assert.Equal([ada.Email!], dispatch.Recipients.ToRecipients);
        Assert.Equal("Visit VM-1 Approved", dispatch.Subject);
        // userName is the recipient, who here is also the host, Ada.
        Assert.Equal(("Vera", "Ada", "Plant A", "https://t/vm/1", "Ada"),
            (dispatch.Variables["visitorName"], dispatch.Variables["hostName"], dispatch.Variables["siteName"],
             dispatch.Variables["viewLink"], dispatch.Variables["userName"]));
    }

    [Fact]
    public async Task VisitorManagementEventTypeSendsWhatsAppWithFallbacks()
    {
        using var host = new TestHost();
        var (org, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(org.Id, site.Id, roleId, "Ada");
        // Bo's country code carries spaces and a plus sign. His expected recipient 919876543210 is
        // the code and number joined, with both removed.
        var bo = host.SeedUser(org.Id, site.Id, roleId, "Bo");
        (bo.WhatsappCountryCode, bo.WhatsappNumber) = (" +91 ", "9876543210");
        Update(host, bo);
        // No visitor user: the name falls back to the creator.
        var visit = host.Seed(new VisitorManagementDbo
        {
            OrganisationId = org.Id, SiteId = site.Id, Uid = "VM-2", VisitorState = "Denied", CreatedOn = Created,
            CreatedBy = ada.Id, Status = RecordStatus.Active
        });
        var eventType = "vm_denied_" + Guid.NewGuid();
        // An email template under the same event type, which the test expects to be passed over
        // for the WhatsApp one.
        host.SeedTemplate("visitor_management", eventType, NotificationChannel.Email, "email", "body", "uid");
        var whatsapp = host.SeedTemplate("visitor_management", eventType, NotificationChannel.Whatsapp,
            "wa", "body", "visitorName,gate");

        // The blank visitorName in the context does not win, gate is passed straight through, and
        // the metadata supplies the attachment URL and file name for every dispatch.
        await host.Route(new NotificationEventDto
        {
            EntityType = "visitor_management", EventType = eventType, NotifyRoleId = roleId,
            EntityContext = Context("orgId", org.Id, "visitorManagementId", visit.Id, "visitorName", " ", "gate", "North"),
            Metadata = new() { ["attachmentUrl"] = "https://t/pass.pdf", ["attachmentFilename"] = "pass.pdf" }
        });

        var dispatches = host.Dispatches();
        Assert.All(dispatches, d => Assert.Equal((whatsapp.Id, NotificationChannel.Whatsapp), (d.TemplateId!.Value, d.Channel!.Value)));
        // WhatsApp number first, else the mobile number; '+' is dropped.
        Assert.Equal(["447700900123", "919876543210"], dispatches.SelectMany(d => d.Recipients.ToRecipients).Order());
        Assert.All(dispatches, d => Assert.Equal(("Ada", "North", "https://t/pass.pdf", "pass.pdf"),
            (d.Variables["visitorName"], d.Variables["gate"], d.AttachmentUrl, d.AttachmentFilename)));
    }

    // ── Work permit V2 ──

    [Fact]
    public async Task WorkPermitPushEventCarriesDataAndContributedCategories()
    {
        using var host = new TestHost();
        var (org, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(org.Id, site.Id, roleId, "Ada");
        var device = host.SeedDevice(ada.Id, "iOS");
        var permit = Permit(host, org.Id, site.Id, ada.Id);
        var hot = Category(host, org.Id, "Hot Work");
        var electrical = Category(host, org.Id, "Electrical");
        // Two active job types and one inactive. Only the active ones should appear in the
        // category variables, in seeded order.
        host.Seed(
            new WorkPermitV2JobTypeDbo { WorkPermitId = permit.Id, CategoryId = hot.Id, Status = RecordStatus.Active },
            new WorkPermitV2JobTypeDbo { WorkPermitId = permit.Id, CategoryId = electrical.Id, Status = RecordStatus.Active },
            new WorkPermitV2JobTypeDbo { WorkPermitId = permit.Id, CategoryId = Category(host, org.Id, "Retired").Id, Status = RecordStatus.Inactive });
        var template = host.SeedTemplate("work_permit_v2", "wp_approved_" + Guid.NewGuid(), NotificationChannel.Push,
            "Permit {{uid}}", "body", "uid,status,viewLink");

        // workPermitLink in the context becomes both the push LinkUrl and the viewLink variable.
        await host.Route(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "work_permit_v2", NotifyRoleId = roleId,
            EntityContext = Context("orgId", org.Id, "workPermitV2Id", permit.Id, "workPermitLink", "https://t/wp/1")
        });

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal(template.Id, dispatch.TemplateId);
        Assert.Equal([device.EndPoint!], dispatch.Recipients.ToRecipients);
        Assert.Equal(Data("EntityType", "work_permit_v2", "WorkPermitId", permit.Id, "OrganisationId", org.Id,
            "LinkUrl", "https://t/wp/1"), PushData(dispatch));
        var v = dispatch.Variables;
        Assert.Equal(("WP-1", "Approved", "https://t/wp/1"), (v["uid"], v["status"], v["viewLink"]));
        // The contributor's values, from the active job types only.
        Assert.Equal($"{hot.Id}, {electrical.Id}", v["CategoryId"]);
        // Four variable keys all carry the same comma-joined category names.
        Assert.All(new[] { "CategoryName", "categoryName", "categoryNames", "workPermitType" },
            key => Assert.Equal("Hot Work, Electrical", v[key]));
    }

    [Fact]
    public async Task WorkPermitSiteNameTakesLocationFromChecksWhenModuleFlagIsOn()
    {
        using var host = new TestHost();
        var (org, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(org.Id, site.Id, roleId, "Ada");
        var permit = Permit(host, org.Id, site.Id, ada.Id);
        // The checks are nested in sections. The first Location item is of Type Text and is
        // skipped. The second matches Location and module-association despite its casing, and its
        // value loses its padding.
        host.Seed(new WorkPermitV2ChecksDbo
        {
            WorkPermitId = permit.Id, OrganisationId = org.Id, Status = RecordStatus.Active,
            Checks = """[{"Section":"General","Items":[{"Check":"Location","Type":"Text","DisplayValue":"No"},""" +
                     """{"Check":"location","Type":"Module-Association","DisplayValue":" Dock 3 "}]}]"""
        });
        // Module 8's flag is false. Module 7's entry is itself a JSON string with string values,
        // yet it still turns the flag on.
        host.Seed(new OrganisationPreferencesDbo
        {
            OrgId = org.Id,
            PageFlags = """[{"acmModuleId":8,"NeedLocationInNotification":false},"{\"acmModuleId\":\"7\",\"NeedLocationInNotification\":\"true\"}"]"""
        });
        var eventType = "wp_site_" + Guid.NewGuid();
        // Two identical templates under one event type, told apart only by the TemplateId each
        // route names.
        var flagged = host.SeedTemplate("work_permit_v2", eventType, NotificationChannel.Email, "s", "b", "siteName");
        var plain = host.SeedTemplate("work_permit_v2", eventType, NotificationChannel.Email, "s", "b", "siteName");

        foreach (var (templateId, moduleId) in new[] { (flagged.Id, 7), (plain.Id, 8) })
            await host.Route(new NotificationEventDto
            {
                TemplateId = templateId, EntityType = "work_permit_v2", ModuleId = moduleId, NotifyRoleId = roleId,
                EntityContext = Context("orgId", org.Id, "workPermitId", permit.Id)
            });

        var siteNames = host.Dispatches().ToDictionary(d => d.TemplateId!.Value, d => d.Variables["siteName"]);
        Assert.Equal("Plant A - Dock 3", siteNames[flagged.Id]);
        Assert.Equal("Plant A", siteNames[plain.Id]);
    }

    [Fact]
    public async Task WorkPermitEventTypePicksPushOnlyWhenMetadataAsksForIt()
    {
        using var host = new TestHost();
        var (org, site, roleId) = host.SeedOrganisation();
        var ada = host.SeedUser(org.Id, site.Id, roleId, "Ada");
        var device = host.SeedDevice(ada.Id, "iOS");
        var permit = Permit(host, org.Id, site.Id, ada.Id);
        var eventType = "wp_channel_" + Guid.NewGuid();
        var email = host.SeedTemplate("work_permit_v2", eventType, NotificationChannel.Email, "s", "b", "uid");
        var push = host.SeedTemplate("work_permit_v2", eventType, NotificationChannel.Push, "s", "b", "uid");

        // The first run has null Metadata and the second asks for push. The entity type is spelled
        // work_permits_v2 and no TemplateId is sent.
        foreach (var metadata in new Dictionary<string, string>?[] { null, new() { ["notificationChannel"] = "push" } })
            await host.Route(new NotificationEventDto
            {
                EntityType = "work_permits_v2", EventType = eventType, NotifyRoleId = roleId, Metadata = metadata!,
                EntityContext = Context("orgId", org.Id, "workPermitId", permit.Id)
            });

        // Keyed by template id, so each run must yield one dispatch with one recipient: an email
        // address for email, a device endpoint for push.
        var recipients = host.Dispatches().ToDictionary(d => d.TemplateId!.Value, d => Assert.Single(d.Recipients.ToRecipients));
        Assert.Equal(ada.Email, recipients[email.Id]);
        Assert.Equal(device.EndPoint, recipients[push.Id]);
    }

    // ── Helpers ──

    private static EntityContextDto Context(params object[] pairs)
    {
        // The arguments alternate key then value, so their count must be even. Keys are cast to
        // string and values turned to text with ToString, so ids can be passed as ints.
        var context = new EntityContextDto();
        for (var i = 0; i < pairs.Length; i += 2) context.Parameters[(string)pairs[i]] = pairs[i + 1].ToString()!;
        return context;
    }

    /// <summary>
    /// The expected push data: the same pairs as text, typed string? so they compare directly with
    /// PushData.
    /// </summary>
    private static Dictionary<string, string?> Data(params object[] pairs) =>
        Context(pairs).Parameters.ToDictionary(p => p.Key, p => (string?)p.Value);

    /// <summary>
    /// Turns each push data value into its string form, keeping nulls, so values sent as numbers
    /// and as strings compare equal.
    /// </summary>
    private static Dictionary<string, string?> PushData(NotificationDispatcherRequestDto dispatch) =>
        dispatch.Push.Data.ToDictionary(p => p.Key, p => p.Value?.ToString());

    /// <summary>
    /// An active category in module 1, used as a permit job type.
    /// </summary>
    private static CategoryConfigurationsDbo Category(TestHost host, int orgId, string name) =>
        host.Seed(new CategoryConfigurationsDbo { OrganisationId = orgId, ModuleId = 1, Name = name, Status = RecordStatus.Active });

    /// <summary>
    /// One Approved permit, WP-1, running for one day from Created and created by the given user.
    /// </summary>
    private static WorkPermitV2Dbo Permit(TestHost host, int orgId, int siteId, int userId) =>
        host.Seed(new WorkPermitV2Dbo
        {
            OrganisationId = orgId, SiteId = siteId, Uid = "WP-1", WorkPermitState = "Approved", WorkPermitStateTypeId = 1,
            StartDate = Created, EndDate = Created.AddDays(1), CreatedOn = Created, ModifiedOn = Created,
            CreatedBy = userId, Status = RecordStatus.Active
        });

    /// <summary>
    /// Writes back a row changed after seeding, through a fresh scope. EF Core's Update marks the
    /// whole row modified, so all of its columns are saved.
    /// </summary>
    private static void Update<T>(TestHost host, T row) where T : class
    {
        using var scope = host.Host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        db.Update(row);
        db.SaveChanges();
    }
}

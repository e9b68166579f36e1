/*
 * Drives the Inspection V2, MoC V2 and Quality Management V2 notification handlers end to end
 * through TestHost. Each test seeds an organisation, users, records and templates, routes a
 * NotificationEventDto with host.Route, then reads the written output with host.Dispatches and
 * asserts on recipients, rendered subjects, template variables and push data. Every test calls
 * Setup first, so the organisation's timezone is set before any event is routed. Templates get a
 * unique event type through Unique, so lookups by event type find only the test's own rows.
 * Failures are checked as a PermanentOrchestratorException thrown from Route.
 */
using Microsoft.Extensions.DependencyInjection;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;

namespace TELMEVO.Notification.Orchestrator.Tests;

/// <summary>Inspection V2, MoC V2 and Quality Management V2 handlers through the program's wiring.</summary>
public class ModuleHandlerTestsB
{
    /// <summary>
    /// Stored as UTC so the org-time tests can trace the shift. In Asia/Kolkata (UTC+5:30), 18:30
    /// on 1 May becomes 00:00 on 2 May, which the Quality Management timestamp test expects.
    /// </summary>
    private static readonly DateTime Created = new(2026, 5, 1, 18, 30, 0, DateTimeKind.Utc);

    /// <summary>
    /// Appends a Guid in format N (32 hex digits, no hyphens), so a template looked up by event
    /// type cannot match a row seeded by another test.
    /// </summary>
    private static string Unique(string name) => name + "_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Builds a routed event. Each parameter is written into EntityContext.Parameters by key. The
    /// null-forgiving on eventType lets callers pass null when the template is to be named by
    /// TemplateId alone.
    /// </summary>
    private static NotificationEventDto Event(string entityType, int? templateId, string? eventType, int roleId,
        params (string Key, string Value)[] parameters)
    {
        var request = new NotificationEventDto
            { TemplateId = templateId, EntityType = entityType, EventType = eventType!, NotifyRoleId = roleId };
        // Assignment by key, not Add, so a key given twice keeps the later value instead of
        // failing.
        foreach (var (key, value) in parameters) request.EntityContext.Parameters[key] = value;
        return request;
    }

    /// <summary>A fresh organisation with Ada holding its role at Plant A, and the org's timezone set.</summary>
    private static (OrganisationsDbo Org, IncidentLocationsDbo Site, int RoleId, UserDbo Ada) Setup(
        TestHost host, string timezone = "UTC")
    {
        // SeedOrganisation supplies the organisation, its site and the role that every event below
        // notifies.
        var (org, site, roleId) = host.SeedOrganisation();
        using (var scope = host.Host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
            // Rewrites the code on the timezone row the organisation points at, in a separate
            // scope, and saves it before any route reads it. The default UTC leaves every time
            // unshifted.
            db.Timezones.Find(org.TimezoneId)!.TimezoneCode = timezone;
            db.SaveChanges();
        }
        // Ada is seeded after the timezone change and holds the returned role, so an event for
        // that role reaches her.
        return (org, site, roleId, host.SeedUser(org.Id, site.Id, roleId, "Ada"));
    }

    /// <summary>
    /// One Open inspection, Uid INS-1, at the given site. Tests read its uid and the site's name
    /// back as template variables.
    /// </summary>
    private static InspectionV2Dbo SeedInspection(TestHost host, int orgId, int siteId) =>
        host.Seed(new InspectionV2Dbo
        {
            OrganisationId = orgId, SiteId = siteId, Uid = "INS-1", InspectionState = "Open",
            CreatedOn = Created, ModifiedOn = Created, Status = RecordStatus.Active
        });

    /// <summary>
    /// The category is seeded first because the MoC row refers to it by CategoryId; its Name,
    /// Process, is what the CategoryName variable shows. The end date stays null unless a test
    /// passes one.
    /// </summary>
    private static MocV2Dbo SeedMoc(TestHost host, int orgId, int siteId, int userId, DateTime? end = null)
    {
        var category = host.Seed(new CategoryConfigurationsDbo
            { OrganisationId = orgId, ModuleId = 1, Name = "Process", Status = RecordStatus.Active });
        return host.Seed(new MocV2Dbo
        {
            OrganisationId = orgId, SiteId = siteId, MocUid = "MOC-1", CategoryId = category.Id,
            Description = "Swap pump", CategoryOfChange = "Temporary", MocState = "Draft", InitiatedBy = userId,
            CreatedBy = userId, CreatedOn = Created, MocEndDate = end, Status = RecordStatus.Active
        });
    }

    /// <summary>
    /// A Quality category, then a Raised record created by the given user. Its CreatedOn is the UTC
    /// Created stamp that the timestamp test converts to org time.
    /// </summary>
    private static QualityManagementV2Dbo SeedQualityManagement(TestHost host, int orgId, int siteId, int userId)
    {
        var category = host.Seed(new CategoryConfigurationsDbo
            { OrganisationId = orgId, ModuleId = 1, Name = "Quality", Status = RecordStatus.Active });
        return host.Seed(new QualityManagementV2Dbo
        {
            OrganisationId = orgId, SiteId = siteId, CategoryId = category.Id, CreatedBy = userId, Uid = "QM-1",
            QualityManagementState = "Raised", CreatedOn = Created, Status = RecordStatus.Active
        });
    }

    [Fact]
    public async Task InspectionV2PushEventYieldsOnePushPerDeviceWithInspectionData()
    {
        using var host = new TestHost();
        var (org, site, roleId, ada) = Setup(host);
        // An active iOS device. The test expects its EndPoint as the only push recipient and the
        // APNS sandbox platform chosen for it.
        host.Seed(new UserDeviceDbo
            { UserId = ada.Id, DeviceType = "iOS", DeviceId = "d1", EndPoint = "arn:ios/ada", Status = true });
        var inspection = SeedInspection(host, org.Id, site.Id);
        // The required variables are a comma list. inspectionLink is not on the record, so it can
        // only come from the event context.
        var template = host.SeedTemplate("inspections", Unique("inspection_push"), NotificationChannel.Push,
            "Inspection {{uid}}", "{{uid}} at {{siteName}}", "uid,siteName,inspectionLink");

        // Routed as inspections_v2, while the template sits under inspections and the push data
        // reports inspection_v2. With a TemplateId given, these three names need not agree.
        await host.Route(Event("inspections_v2", template.Id, template.EventType, roleId,
            ("orgId", org.Id.ToString()), ("inspectionId", inspection.Id.ToString()),
            ("inspectionLink", "https://app/inspections/1")));

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal(template.Id, dispatch.TemplateId);
        Assert.Equal(["arn:ios/ada"], dispatch.Recipients.ToRecipients);
        Assert.Equal(AwsSnsPlatform.APNS_SANDBOX, dispatch.Push.Platform);
        Assert.Equal("inspection_v2", dispatch.Push.Data["EntityType"]);
        Assert.Equal(inspection.Id.ToString(), dispatch.Push.Data["InspectionId"]);
        Assert.Equal(org.Id.ToString(), dispatch.Push.Data["OrganisationId"]);
        // The context link is carried twice: as LinkUrl in the push data and as the inspectionLink
        // variable.
        Assert.Equal("https://app/inspections/1", dispatch.Push.Data["LinkUrl"]);
        Assert.Equal("INS-1", dispatch.Variables["uid"]);
        Assert.Equal("Plant A", dispatch.Variables["siteName"]);
        Assert.Equal("https://app/inspections/1", dispatch.Variables["inspectionLink"]);
    }

    [Fact]
    public async Task MocV2EventYieldsOneEmailPerRecipientWithMocVariables()
    {
        using var host = new TestHost();
        var (org, site, roleId, ada) = Setup(host);
        // Bob shares Ada's role, so the unscoped run reaches both of them.
        var bob = host.SeedUser(org.Id, site.Id, roleId, "Bob");
        var moc = SeedMoc(host, org.Id, site.Id, ada.Id);
        var template = host.SeedTemplate("moc_v2", Unique("moc_created"), NotificationChannel.Email,
            "MoC {{MocUid}} for {{UserName}}", "body", "MocUid,SiteName,CategoryName,InitiatedBy,ViewLink");

        await host.Route(Event("moc_v2", template.Id, template.EventType, roleId,
            ("mocId", moc.Id.ToString()), ("orgId", org.Id.ToString()), ("viewLink", "https://app/moc/1")));

        // Sorting by address fixes the order: index 0 is Ada and index 1 is Bob.
        var dispatches = host.Dispatches().OrderBy(d => d.Recipients.ToRecipients[0]).ToList();
        Assert.Equal(["ada@example.com", "bob@example.com"], dispatches.Select(d => d.Recipients.ToRecipients.Single()));
        // UserName in the subject is rendered once per recipient, not once per event.
        Assert.Equal(["MoC MOC-1 for Ada", "MoC MOC-1 for Bob"], dispatches.Select(d => d.Subject));
        var variables = dispatches[0].Variables;
        Assert.Equal(NotificationChannel.Email, dispatches[0].Channel);
        Assert.Equal("MOC-1", variables["MocUid"]);
        Assert.Equal("Plant A", variables["SiteName"]);
        Assert.Equal("Process", variables["CategoryName"]);
        // InitiatedBy is the initiator's name, Ada, taken from the record's InitiatedBy id,
        // whoever the recipient is.
        Assert.Equal("Ada", variables["InitiatedBy"]);
        Assert.Equal("https://app/moc/1", variables["ViewLink"]);
        Assert.Equal("Bob", dispatches[1].Variables["DisplayName"]);

        // Scoped to the MoC's departments: only Bob, a member of the linked department 21, is reached.
        var departments = host.Seed(new AcmModuleDbo { Name = "Departments" });
        // Links the MoC, as source record under module 9, to department record 21 in the
        // Departments module. The scoped event below carries ModuleId 9 to match SourceModuleId.
        host.Seed(new ModuleRecordAssociationDbo
        {
            OrganisationId = org.Id, SourceModuleId = 9, SourceRecordId = moc.Id, TargetModuleId = departments.Id,
            TargetRecordId = 21, Status = RecordStatus.Active
        });
        host.Seed(new UserDepartmentDbo { UserId = bob.Id, DepartmentId = 21, OrganisationId = org.Id, Status = RecordStatus.Active });
        var scoped = Event("moc_v2", template.Id, template.EventType, roleId,
            ("mocId", moc.Id.ToString()), ("orgId", org.Id.ToString()));
        scoped.ModuleId = 9;
        scoped.RecipientScopePolicy = new RecipientScopePolicyDto
            { Mode = RecipientScopeMode.Any, Scopes = [RecipientScopeType.Department] };
        // Recursively deletes the spooled dispatches of the first run, so host.Dispatches then
        // returns only the scoped run's output.
        Directory.Delete(Path.Combine(host.Spool, TestHost.DispatchTopic), true);
        await host.Route(scoped);
        Assert.Equal(["bob@example.com"], host.Dispatches().Select(d => d.Recipients.ToRecipients.Single()));
    }

    [Fact]
    public async Task QualityManagementV2EventYieldsEmailWithRecordVariables()
    {
        using var host = new TestHost();
        var (org, site, roleId, ada) = Setup(host);
        var record = SeedQualityManagement(host, org.Id, site.Id, ada.Id);
        var template = host.SeedTemplate("quality_management_v2", Unique("qm_raised"), NotificationChannel.Email,
            "QM {{Uid}}", "body", "Uid,state,SiteName,viewLink");

        // The record id travels as qualityManagementId. The state variable comes from
        // QualityManagementState, and DisplayName comes from the recipient.
        await host.Route(Event("quality_management_v2", template.Id, template.EventType, roleId,
            ("orgId", org.Id.ToString()), ("qualityManagementId", record.Id.ToString()),
            ("viewLink", "https://app/qm/1")));

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal([ada.Email!], dispatch.Recipients.ToRecipients);
        Assert.Equal("QM QM-1", dispatch.Subject);
        Assert.Equal("QM-1", dispatch.Variables["Uid"]);
        Assert.Equal("Raised", dispatch.Variables["state"]);
        Assert.Equal("Plant A", dispatch.Variables["SiteName"]);
        Assert.Equal("https://app/qm/1", dispatch.Variables["viewLink"]);
        Assert.Equal("Ada", dispatch.Variables["DisplayName"]);
    }

    [Fact]
    public async Task InspectionV2EventTypeTemplateIsLookedUpUnderInspectionsAndSiteNameTakesLocationPerModule()
    {
        using var host = new TestHost();
        var (org, site, roleId, _) = Setup(host);
        var inspection = SeedInspection(host, org.Id, site.Id);
        // A check of Type module-association named Location supplies Dock 3 for the site name.
        host.Seed(new InspectionV2ChecksDbo
        {
            InspectionId = inspection.Id, OrganisationId = org.Id, Status = RecordStatus.Active,
            Checks = "[{\"Check\":\"Location\",\"Type\":\"module-association\",\"DisplayValue\":\"Dock 3\"}]"
        });
        // Only acmModuleId 7 asks for the location in notifications; module 8 has no entry, so it
        // keeps the plain site name.
        host.Seed(new OrganisationPreferencesDbo
            { OrgId = org.Id, PageFlags = "[{\"acmModuleId\":7,\"NeedLocationInNotification\":true}]" });
        // The required variables here are separated by a semicolon rather than a comma, and both
        // are still filled.
        var template = host.SeedTemplate("inspections", Unique("inspection_due"), NotificationChannel.Email,
            "Due at {{siteName}}", "body", "siteName;userName");

        // The same event is routed once per module id: 7 should give Plant A - Dock 3 and 8 plain
        // Plant A.
        foreach (var moduleId in new[] { 7, 8 })
        {
            // No TemplateId and entity type Inspection_V2. The template is found by event type
            // under inspections, and the id travels as inspectionV2Id.
            var request = Event("Inspection_V2", null, template.EventType, roleId,
                ("orgId", org.Id.ToString()), ("inspectionV2Id", inspection.Id.ToString()), ("userName", "Zed"));
            request.ModuleId = moduleId;
            await host.Route(request);
        }

        var dispatches = host.Dispatches();
        // The longer subject shares the shorter one's prefix, so it sorts after it; reversing puts
        // it first, and the check does not depend on dispatch order.
        Assert.Equal(["Due at Plant A - Dock 3", "Due at Plant A"], dispatches.Select(d => d.Subject).Order().Reverse());
        Assert.All(dispatches, d => Assert.Equal(template.Id, d.TemplateId));
        // The recipient's own name replaces the userName the event carried.
        Assert.All(dispatches, d => Assert.Equal("Ada", d.Variables["userName"]));
    }

    [Fact]
    public async Task MocV2TakesEmailTemplateByEventTypeAndLatestActionAndClarificationInOrgTime()
    {
        using var host = new TestHost();
        // Asia/Kolkata is UTC+5:30, and every time below is shifted by that amount.
        var (org, site, roleId, ada) = Setup(host, "Asia/Kolkata");
        // Kind is Unspecified. Read as UTC, 20:00 on 10 March becomes 01:30 on 11 March, so both
        // due-date variables show 11-Mar-2026.
        var moc = SeedMoc(host, org.Id, site.Id, ada.Id, new DateTime(2026, 3, 10, 20, 0, 0));
        // The steps mix two time keys (ActedOn and Timestamp), a bare string and an untimed step.
        // The test expects Bob's step, the latest at 3 March, as the action. It expects Cy's step
        // on 2 March as the clarification, because it is newer than Eve's CLARIFY on 1 March.
        host.Seed(new MocV2ChecksDbo
        {
            MocId = moc.Id, OrganisationId = org.Id, Status = RecordStatus.Active, ActionChecks = """
            {"ActionsTaken":[
              {"UserName":"Bob","Trigger":"Approve","Comments":"Approved","ActedOn":"2026-03-03T18:30:00Z"},
              {"UserName":"Eve","Trigger":"CLARIFY","Comments":"older","ActedOn":"2026-03-01T00:00:00Z"},
              {"UserName":"Cy","Trigger":"Clarification requested","Comments":"why?","Timestamp":"2026-03-02T08:00:00Z"},
              "not a step",
              {"UserName":"Dee","Trigger":"Review","Comments":"untimed"}
            ]}
            """
        });
        var eventType = Unique("moc_action");
        var email = host.SeedTemplate("moc_v2", eventType, NotificationChannel.Email, "MoC {{MocUid}}", "body");
        // An SMS template of version 2 under the same event type. The test expects the email
        // template to be chosen over it.
        host.Seed(new NotificationTemplatesDbo
        {
            EntityType = "moc_v2", EventType = eventType, Channel = NotificationChannel.Sms, Subject = "s", Body = "b",
            Version = 2, Status = RecordStatus.Active, CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow
        });

        // Entity type MOCV2, with the record id under sourceRecordId and no TemplateId.
        await host.Route(Event("MOCV2", null, eventType, roleId, ("sourceRecordId", moc.Id.ToString()),
            ("orgId", org.Id.ToString())));

        var dispatch = Assert.Single(host.Dispatches());
        Assert.Equal(email.Id, dispatch.TemplateId);
        Assert.Equal(NotificationChannel.Email, dispatch.Channel);
        var variables = dispatch.Variables;
        // Bob acted at 18:30 UTC on 3 March, which is 00:00 on 4 March in India, shown as 12:00
        // AM.
        Assert.Equal(("Bob", "Approved", "04-Mar-2026 12:00 AM"),
            (variables["ActionBy"], variables["Comment"], variables["ActionOn"]));
        // Cy's 08:00 UTC on 2 March becomes 13:30 India time, shown as 01:30 PM.
        Assert.Equal(("Cy", "why?", "02-Mar-2026 01:30 PM"),
            (variables["ClarificationBy"], variables["Clarification"], variables["ClarificationOn"]));
        Assert.Equal("11-Mar-2026", variables["DueDate"]);
        Assert.Equal("11-Mar-2026", variables["MocEndDate"]);
    }

    [Fact]
    public async Task QualityManagementV2StampsCreationInOrgTimeAndNeedsATemplateId()
    {
        using var host = new TestHost();
        var (org, site, roleId, ada) = Setup(host, "Asia/Kolkata");
        var record = SeedQualityManagement(host, org.Id, site.Id, ada.Id);
        // timestamp is a required variable, and the shared context below sets it to the text
        // stale.
        var template = host.SeedTemplate("quality_management_v2", Unique("qm_stamp"), NotificationChannel.Email,
            "QM at {{timestamp}}", "body", "timestamp");
        (string, string)[] context =
            [("orgId", org.Id.ToString()), ("qualityManagementId", record.Id.ToString()), ("timestamp", "stale")];

        // The first route names the TemplateId and dispatches. The second has the same context and
        // a matching event type but no TemplateId, and must fail permanently.
        await host.Route(Event("quality_management_v2", template.Id, template.EventType, roleId, context));
        await Assert.ThrowsAsync<PermanentOrchestratorException>(() =>
            host.Route(Event("quality_management_v2", null, template.EventType, roleId, context)));

        var dispatch = Assert.Single(host.Dispatches());
        // 18:30 UTC on 1 May plus 5:30 is midnight on 2 May. The expected text is formatted with
        // the test's current culture in the same pattern.
        var expected = new DateTime(2026, 5, 2, 0, 0, 0).ToString("dd-MMM-yyyy hh:mm tt");
        // The stale context value is replaced by the record's creation time in org time.
        Assert.Equal(expected, dispatch.Variables["timestamp"]);
        Assert.Equal("QM at " + expected, dispatch.Subject);
    }

    [Fact]
    public async Task EmptyRecipientsAreSkippedUnderRestrictedScopeExceptForMocV2AndArePermanentOtherwise()
    {
        using var host = new TestHost();
        var (org, site, roleId, ada) = Setup(host);
        var inspection = SeedInspection(host, org.Id, site.Id);
        var moc = SeedMoc(host, org.Id, site.Id, ada.Id);
        var record = SeedQualityManagement(host, org.Id, site.Id, ada.Id);
        // A role that no user holds.
        var emptyRole = host.Seed(new AcmRoleDbo { Status = RecordStatus.Active }).Id;
        // Seeds a fresh template under the given entity type on each call and builds its event,
        // with the ids spread after orgId.
        NotificationEventDto Request(string entityType, int role, bool restricted, params (string, string)[] ids)
        {
            var template = host.SeedTemplate(entityType, Unique("scoped"), NotificationChannel.Email, "s", "b");
            var request = Event(entityType, template.Id, template.EventType, role, [("orgId", org.Id.ToString()), .. ids]);
            // Ada holds the role but belongs to no department, so a department scope leaves nobody.
            if (restricted)
                request.RecipientScopePolicy = new RecipientScopePolicyDto
                    { Mode = RecipientScopeMode.Any, Scopes = [RecipientScopeType.Department] };
            return request;
        }
        var qmId = ("qualityManagementId", record.Id.ToString());

        // Quality Management and Inspection V2 return without error when the scope leaves nobody.
        await host.Route(Request("quality_management_v2", roleId, true, qmId));
        await host.Route(Request("inspections_v2", roleId, true, ("inspectionId", inspection.Id.ToString())));
        // MoC V2 with the same empty scope is a permanent failure.
        await Assert.ThrowsAsync<PermanentOrchestratorException>(() =>
            host.Route(Request("moc_v2", roleId, true, ("mocId", moc.Id.ToString()))));
        // Without any scope, a role with no users is a permanent failure as well.
        await Assert.ThrowsAsync<PermanentOrchestratorException>(() =>
            host.Route(Request("quality_management_v2", emptyRole, false, qmId)));

        // None of the four routes wrote a dispatch.
        Assert.Empty(host.Dispatches());
    }
}

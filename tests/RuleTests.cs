/*
 * Tests the pieces routing builds on: the variable resolver, the checks-location extractor, the
 * phone-number and device-platform helpers, the push dispatch builder and the per-recipient
 * dispatch builder with its text renderer. Most tests call a component directly with entities
 * built in memory. Only tests that need configured services or the database create a TestHost and
 * resolve the component from a scope. Many assertions check exact keys and values, which fixes
 * case variants, aliases and which inputs are skipped.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Helpers;
using TELMEVO.Notification.Orchestrator.Push;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;
using TELMEVO.Notification.Orchestrator.Services;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Tests;

public class RuleTests
{
    /// <summary>
    /// Creates a throwaway host on each call only to get the registered
    /// INotificationVariableResolver; the dto is an in-memory entity whose navigation properties
    /// are already filled in.
    /// </summary>
    private static Dictionary<string, string> Resolve(object dto, NotificationTemplatesDbo? template,
        NotificationEventDto? request, Dictionary<string, string>? overrides = null)
    {
        using var host = new TestHost();
        using var scope = host.Host.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<INotificationVariableResolver>()
            .Resolve(new NotificationVariableResolverContext
                { NotificationDto = dto, Template = template, Request = request, Overrides = overrides });
    }

    [Fact]
    public void ResolverLayersSourceValuesDefaultsDeclaredVariablesAndOverrides()
    {
        var fir = new FirDbo
        {
            Id = 41, Uid = "FIR-7", FirState = "Open", Status = RecordStatus.Active, CreatedBy = 12,
            Site = new IncidentLocationsDbo { LocationName = "Plant A" },
            Category = new CategoryConfigurationsDbo { Name = "Near miss" },
            Organisation = new OrganisationsDbo { OrganisationName = "Org" },
            CreatedByUser = new UserDbo { DisplayName = "Ada" }
        };
        // The declared variables are split on both ";" and ","; "missing" matches nothing on the
        // FIR.
        var template = new NotificationTemplatesDbo { Id = 77, Variables = "siteName; SITENAME, STATE, missing" };
        var request = new NotificationEventDto { EntityType = "fir", EventType = "fir_created" };

        // The override key "SiteName" differs in case from both declared spellings and still sets
        // both of them.
        var variables = Resolve(fir, template, request, new() { ["SiteName"] = "Plant A - Dock 3" });

        // Raw columns under their own names; canonical aliases; a *_state column outranks status.
        Assert.Equal("Open", variables["fir_state"]);
        // The Id comes out as the string "41", and the Uid appears under both "UID" and "uid".
        Assert.Equal(("41", "FIR-7", "FIR-7"), (variables["id"], variables["UID"], variables["uid"]));
        Assert.Equal(("Open", "Open"), (variables["Status"], variables["state"]));
        // The CreatedBy column value 12 appears as createdById.
        Assert.Equal("12", variables["createdById"]);
        // Request defaults; with no template id on the request the template's own id is used.
        Assert.Equal(("fir", "fir_created", "77"), (variables["entityType"], variables["EventType"], variables["templateId"]));
        // Nested display names, and the one known actor fills the other actor names.
        Assert.Equal(("Near miss", "Org"), (variables["categoryName"], variables["OrganisationName"]));
        // Only CreatedByUser is set, yet reportedBy and InitiatedBy also read "Ada".
        Assert.Equal(("Ada", "Ada", "Ada"), (variables["CreatedBy"], variables["reportedBy"], variables["InitiatedBy"]));
        // Declared variables always exist; the override reaches every case variant, the declared one too.
        Assert.Equal(("Open", ""), (variables["STATE"], variables["missing"]));
        Assert.All(new[] { "SiteName", "siteName", "SITENAME" }, key => Assert.Equal("Plant A - Dock 3", variables[key]));
        // The work permit contributor does not run for other records.
        Assert.False(variables.ContainsKey("workPermitType"));
    }

    [Fact]
    public void WorkPermitContributorAddsCategoriesAndOverridesStillWin()
    {
        CategoryConfigurationsDbo Category(string name) => new() { Name = name };
        // The job types include a repeated category 3, category 8 with a null Category and
        // category 9 whose name is blank.
        var permit = new WorkPermitV2Dbo
        {
            Id = 5, WorkPermitState = "Issued", Status = RecordStatus.Active,
            JobTypes =
            [
                new() { CategoryId = 3, Category = Category("Hot Work") },
                new() { CategoryId = 5, Category = Category("Confined Space") },
                new() { CategoryId = 3, Category = Category("Hot Work") },
                new() { CategoryId = 8, Category = null! },
                new() { CategoryId = 9, Category = Category(" ") }
            ]
        };

        var variables = Resolve(permit, null, null, new() { ["categoryName"] = "Override" });

        Assert.Equal("Issued", variables["status"]);
        // Ids come out distinct in first-seen order; 8 drops out because its category is null,
        // while 9 stays even though its name is blank.
        Assert.Equal(("3, 5, 9", "3, 5, 9"), (variables["CategoryId"], variables["categoryId"]));
        // The names skip the blank one and the repeat, leaving two, and workPermitType holds the
        // same list.
        Assert.Equal(("Hot Work, Confined Space", "Hot Work, Confined Space"), (variables["categoryNames"], variables["workPermitType"]));
        // The categoryName override beats the contributor's value under both casings.
        Assert.Equal(("Override", "Override"), (variables["CategoryName"], variables["categoryName"]));

        // Without categorised job types the contributor writes nothing.
        var bare = Resolve(new WorkPermitV2Dbo { JobTypes = [new() { CategoryId = 8, Category = null! }] }, null, null);
        Assert.False(bare.ContainsKey("workPermitType"));
        Assert.Equal("", bare["CategoryName"]);
    }

    [Fact]
    public void ChecksLocationIsFoundInNestedChecksAndAppendedToSiteOnlyWhenAsked()
    {
        // The checks sit inside Sections; the first Location check has type text and is skipped,
        // while the second matches even though its "location" and "Module-Association" differ in
        // case.
        const string checks = """
            {"Sections":[{"Checks":[
              {"Check":"Location","Type":"text","DisplayValue":"Wrong"},
              {"Check":"location","Type":"Module-Association","DisplayValue":"  Dock 3 "}]}]}
            """;

        // The matched DisplayValue "  Dock 3 " comes back trimmed.
        Assert.Equal("Dock 3", ChecksLocationExtractor.GetLocation(checks));
        // With the flag set, site and location are joined with " - "; without it the site is
        // returned alone; a null site gives the location alone.
        Assert.Equal("North - Dock 3", ChecksLocationExtractor.GetSiteName("North", checks, true));
        Assert.Equal("North", ChecksLocationExtractor.GetSiteName("North", checks, false));
        Assert.Equal("Dock 3", ChecksLocationExtractor.GetSiteName(null, checks, true));
        // Truncated JSON and blank text leave the site unchanged; with no location and a null site
        // the result is an empty string.
        Assert.Equal("North", ChecksLocationExtractor.GetSiteName("North", "{\"Check\":", true));
        Assert.Equal("North", ChecksLocationExtractor.GetSiteName("North", " ", true));
        Assert.Equal("", ChecksLocationExtractor.GetSiteName(null, "[]", true));
    }

    [Fact]
    public void DialingNumberDropsPlusSignsAndNeedsBothParts()
    {
        // Worked case: " +44 " and "7700900123 " are trimmed, the plus sign is dropped and the
        // parts are joined into "447700900123".
        Assert.Equal("447700900123", PhoneNumberHelper.BuildDialingNumber(" +44 ", "7700900123 "));
        // A plus sign on the number side is dropped as well.
        Assert.Equal("15550100", PhoneNumberHelper.BuildDialingNumber("1", "+5550100"));
        // The result is null when either part is missing or blank.
        Assert.Null(PhoneNumberHelper.BuildDialingNumber(null, "7700900123"));
        Assert.Null(PhoneNumberHelper.BuildDialingNumber("+44", " "));
    }

    [Fact]
    public void DeviceTypeMapsToConfiguredPlatform()
    {
        using var host = new TestHost();
        var options = host.Host.Services.GetRequiredService<IOptions<PushOptions>>().Value;

        // The device type is trimmed and matched without regard to case; under the host's
        // PushOptions iOS maps to APNS_SANDBOX and Android to GCM.
        Assert.Equal(AwsSnsPlatform.APNS_SANDBOX, DevicePlatformResolver.Resolve(" IOS ", options));
        Assert.Equal(AwsSnsPlatform.GCM, DevicePlatformResolver.Resolve("android", options));
        // Unknown names, numeric strings and blank types all give null.
        Assert.Null(DevicePlatformResolver.Resolve("Windows", options));
        Assert.Null(DevicePlatformResolver.Resolve("99", options));
        Assert.Null(DevicePlatformResolver.Resolve(" ", options));
    }

    [Fact]
    public async Task PushDispatchGoesToEachUsableDeviceOfAllowedRecipients()
    {
        using var host = new TestHost();
        var (organisation, site, roleId) = host.SeedOrganisation();
        var users = new[] { "Ann", "Ben", "Cal", "Dan" }
            .Select(name => host.SeedUser(organisation.Id, site.Id, roleId, name)).ToArray();
        var (ann, ben, cal, dan) = (users[0], users[1], users[2], users[3]);
        const int moduleId = 7;
        UserDeviceDbo Device(UserDbo user, string type, string endPoint, bool active = true) =>
            new() { UserId = user.Id, DeviceType = type, EndPoint = endPoint, Status = active };
        // Ann has an active iOS and an inactive Android device, Ben has Android and Windows, Cal
        // has a blank endpoint, and Dan has a valid Android device but opts out below.
        host.Seed(
            Device(ann, "iOS", "arn:ann"), Device(ann, "Android", "arn:ann-old", active: false),
            Device(ben, "Android", "arn:ben"), Device(ben, "Windows", "arn:ben-pc"),
            Device(cal, "Android", "   "), Device(dan, "Android", "arn:dan"));
        host.Seed(new UserModuleNotificationPreferenceDbo
            { UserId = dan.Id, OrgId = organisation.Id, AcmModuleId = moduleId, IsNotificationAllowed = false, Status = true });
        var template = host.SeedTemplate("fir", "fir_push", NotificationChannel.Push, "FIR {{uid}}", "Open");
        var request = new NotificationEventDto
        {
            EntityType = "FIR", EventType = "fir_push", ModuleId = moduleId,
            EntityContext = new EntityContextDto { Parameters = { ["firId"] = "55" } }
        };

        using var scope = host.Host.Services.CreateScope();
        // Ann appears twice in the recipient list passed to the builder.
        var dispatches = await scope.ServiceProvider.GetRequiredService<IPushDispatchBuilder>().BuildAsync(
            "m1", organisation.Id, template, [ann, ben, cal, dan, ann], new() { ["uid"] = "FIR-9" }, request);

        // ToDictionary throws on a duplicate key, so this also proves each endpoint got exactly
        // one dispatch even though Ann was passed twice.
        var byEndpoint = dispatches.ToDictionary(d => Assert.Single(d.Recipients.ToRecipients));
        // Only arn:ann and arn:ben remain: Ann's inactive device, Ben's Windows device, Cal's
        // blank endpoint and the device of Dan, who opted out of module 7, are all skipped.
        Assert.Equal(["arn:ann", "arn:ben"], byEndpoint.Keys.Order());
        Assert.Equal(AwsSnsPlatform.APNS_SANDBOX, byEndpoint["arn:ann"].Push.Platform);
        Assert.Equal(AwsSnsPlatform.GCM, byEndpoint["arn:ben"].Push.Platform);
        Assert.All(dispatches, d =>
        {
            Assert.Equal(template.Id, d.TemplateId);
            Assert.Equal("FIR-9", d.Variables["uid"]);
            // The request's EntityType "FIR" appears in lower case in the push data, and the firId
            // parameter "55" appears as FirId.
            Assert.Equal(("fir", "55"), (d.Push.Data["EntityType"], d.Push.Data["FirId"]));
        });

        // History is kept for the users who were sent a push, with the rendered subject.
        var history = scope.ServiceProvider.GetRequiredService<DatabaseContext>().UserPushNotificationHistory
            .Where(h => users.Select(u => u.Id).Contains(h.UserId)).ToList();
        // There is one history row per user who was sent a push, and Ann's duplicate adds no
        // second row.
        Assert.Equal([ann.Id, ben.Id], history.Select(h => h.UserId).Order());
        // The title is "FIR {{uid}}" rendered with uid "FIR-9", and ReferenceId is firId parsed to
        // 55.
        Assert.All(history, h => Assert.Equal(("FIR FIR-9", moduleId, 55), (h.Title, h.ModuleId, h.ReferenceId)));
    }

    [Fact]
    public void RecipientDispatchUsesChannelContactAndPerRecipientNames()
    {
        var template = new NotificationTemplatesDbo
            { Id = 3, EventType = "created", Version = 2, Channel = NotificationChannel.Sms, Subject = "Hi {{userName}}, {{UID}}" };
        var ada = new UserDbo { DisplayName = "Ada", CountryCode = "+44", MobileNumber = "7700", WhatsappCountryCode = "+1", WhatsappNumber = "555" };
        var bob = new UserDbo { DisplayName = null, CountryCode = "+44", MobileNumber = "7711" };
        var noPhone = new UserDbo { DisplayName = "Cy", CountryCode = "+44", Email = "cy@example.com" };
        var baseValues = new Dictionary<string, string?> { ["uid"] = "FIR-1", ["UserName"] = "base" };

        // Unlike BuildDialingNumber, the SMS contact keeps the plus: "+44" and "7700" give
        // "+447700"; noPhone has no mobile number and gets no dispatch.
        var sms = RecipientDispatchBuilder.Build(template, [ada, bob, noPhone], baseValues);
        Assert.Equal(["+447700", "+447711"], sms.Select(d => d.Recipients.ToRecipients.Single()));
        // {{userName}} takes each recipient's display name over the base "UserName" value, and a
        // null DisplayName renders as empty; {{UID}} finds the "uid" value, so placeholder lookup
        // ignores case.
        Assert.Equal(["Hi Ada, FIR-1", "Hi , FIR-1"], sms.Select(d => d.Subject));
        Assert.Equal(("Ada", ""), (sms[0].Variables["DisplayName"], sms[1].Variables["UserName"]));
        Assert.Equal((3, "created", NotificationChannel.Sms, 2), (sms[0].TemplateId, sms[0].EventType, sms[0].Channel, sms[0].Version));

        template.Channel = NotificationChannel.Whatsapp;
        // WhatsApp uses WhatsappCountryCode and WhatsappNumber; Bob has neither, so only Ada's
        // "+1" and "555" give a dispatch.
        Assert.Equal("+1555", RecipientDispatchBuilder.Build(template, [ada, bob], baseValues).Single().Recipients.ToRecipients.Single());
        template.Channel = NotificationChannel.Push;
        // For the Push channel this builder returns no dispatches.
        Assert.Empty(RecipientDispatchBuilder.Build(template, [ada, noPhone], baseValues));

        // Null text renders as an empty string; a null value replaces {{X}} with nothing and keeps
        // both surrounding spaces, so the result is "a  b".
        Assert.Equal("", TemplateTextRenderer.Replace(null, baseValues!));
        Assert.Equal("a  b", TemplateTextRenderer.Replace("a {{X}} b", new Dictionary<string, string> { ["x"] = null! }));
    }
}

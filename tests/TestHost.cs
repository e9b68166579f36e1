/*
 * Builds the worker's host for tests, with the NSQ spool moved to a private temporary folder, and
 * adds helpers around it. Drop writes a message into a topic folder for the consumer, while Read
 * and Dispatches return what the worker published. The Seed methods insert rows into the database
 * in their own scopes, and Route calls the event router directly. Dispose stops a running consumer
 * before it disposes the host and deletes the spool.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Routing.Interfaces;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELMEVO.Notification.Orchestrator.Tests;

/// <summary>
/// The worker's host as Program builds it, with the NSQ spool in a temporary folder and the
/// database that .ci/run prepares.
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// Topic names also serve as folder names under Spool.
    /// </summary>
    public const string EventsTopic = "notification-events";
    public const string DispatchTopic = "notification-dispatch";
    public const string DlqTopic = "notification-events-dlq";

    /// <summary>
    /// The name is unique per host, so two hosts never read each other's messages.
    /// </summary>
    public string Spool { get; } = Path.Combine(Path.GetTempPath(), "orchestrator-" + Guid.NewGuid().ToString("N"));
    public IHost Host { get; }

    public TestHost(params string[] settings)
    {
        // Points both the consumer's and the DLQ producer's NSQ address at the spool; the extra
        // settings come later on the command line and override any key they repeat.
        Host = Program.CreateHostBuilder(
            [$"--Nsq:ConsumerNsqdTcpAddress={Spool}", $"--Nsq:Dlq:ProducerNsqdTcpAddress={Spool}", .. settings]).Build();
    }

    public void Drop(string topic, string body)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Spool, topic)).FullName;
        var id = Guid.NewGuid().ToString("N")[..16];
        // Writes under a dot-prefixed name first and then renames to the .msg name, so anything
        // scanning for "*.msg" never sees a half-written body.
        File.WriteAllText(Path.Combine(folder, "." + id), body);
        File.Move(Path.Combine(folder, "." + id), Path.Combine(folder, id + ".a0.t0.msg"));
    }

    public List<string> Read(string topic)
    {
        var folder = Path.Combine(Spool, topic);
        // Only "*.msg" files are read, so Drop's dot-prefixed temporary files are skipped; a
        // missing folder gives an empty list.
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.msg").Select(File.ReadAllText).ToList()
            : [];
    }

    /// <summary>
    /// Each file holds the JSON of one NotificationDispatcherRequestDto.
    /// </summary>
    public List<NotificationDispatcherRequestDto> Dispatches() =>
        Read(DispatchTopic).Select(JsonConvert.DeserializeObject<NotificationDispatcherRequestDto>).ToList()!;

    public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 60000)
    {
        // Checks the condition every 100 ms; a condition that already holds returns at once, and
        // after the deadline a TimeoutException carries the given description.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException(what);
            Thread.Sleep(100);
        }
    }

    /// <summary>Saves the rows in one new scope and returns them with their generated ids.</summary>
    public T[] Seed<T>(params T[] rows) where T : class
    {
        using var scope = Host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        // All rows are saved in one SaveChanges; the returned array holds the same instances, with
        // generated keys filled in by EF Core.
        db.AddRange(rows);
        db.SaveChanges();
        return rows;
    }

    public T Seed<T>(T row) where T : class => Seed([row])[0];

    /// <summary>
    /// A fresh organisation (UTC timezone) with one active site and one active role, so that every
    /// test sees only its own recipients.
    /// </summary>
    public (OrganisationsDbo Organisation, IncidentLocationsDbo Site, int RoleId) SeedOrganisation()
    {
        // Each call also adds a new timezone row.
        var timezone = Seed(new TimezonesDbo { TimezoneCode = "UTC", TimezoneRegion = "UTC" });
        var organisation = Seed(new OrganisationsDbo
            { OrganisationName = "Org", Status = RecordStatus.Active, TimezoneId = timezone.Id });
        var site = Seed(new IncidentLocationsDbo
            { OrganisationId = organisation.Id, LocationName = "Plant A", Status = RecordStatus.Active, IsActive = true });
        var role = Seed(new AcmRoleDbo { Status = RecordStatus.Active });
        return (organisation, site, role.Id);
    }

    /// <summary>An active user of the organisation holding the role at the site.</summary>
    public UserDbo SeedUser(int orgId, int siteId, int roleId, string name)
    {
        var user = Seed(new UserDbo
        {
            FirstName = name, DisplayName = name, Email = name.ToLowerInvariant() + "@example.com",
            CountryCode = "+44", MobileNumber = "7700900123", Status = RecordStatus.Active
        });
        Seed(new UserOrganisationDbo
            { UserId = user.Id, OrganisationId = orgId, Status = RecordStatus.Active, IsActive = true });
        Seed(new UserAcmRoleDbo { UserId = user.Id, AcmRoleId = roleId, OrgId = orgId });
        Seed(new IncidentSitesDbo { UserId = user.Id, IncidentLocationId = siteId });
        return user;
    }

    /// <summary>An active push device of the user with a unique endpoint.</summary>
    public UserDeviceDbo SeedDevice(int userId, string type) =>
        Seed(new UserDeviceDbo
        {
            UserId = userId, DeviceType = type, DeviceId = Guid.NewGuid().ToString("N"), Status = true,
            EndPoint = "arn:aws:sns:endpoint/" + Guid.NewGuid().ToString("N")
        });

    /// <summary>
    /// The template is active at version 1, and Variables is stored as given or null.
    /// </summary>
    public NotificationTemplatesDbo SeedTemplate(string entityType, string eventType, NotificationChannel channel,
        string subject, string body, string? variables = null) =>
        Seed(new NotificationTemplatesDbo
        {
            EntityType = entityType, EventType = eventType, Channel = channel, Subject = subject, Body = body,
            Variables = variables, Version = 1, Status = RecordStatus.Active,
            CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow
        });

    /// <summary>Routes one event as the message handler does, in a new scope.</summary>
    public async Task Route(NotificationEventDto notificationEvent)
    {
        using var scope = Host.Services.CreateScope();
        // Uses a fresh 16-hex-digit message id, the same format Drop uses for file names.
        await scope.ServiceProvider.GetRequiredService<IEventRouter>()
            .ExecuteAsync(Guid.NewGuid().ToString("N")[..16], notificationEvent);
    }

    public void Dispose()
    {
        // Stops a consumer that Program.StartConsumer started before the spool goes.
        Host.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        // The host is disposed before the spool folder is deleted.
        Host.Dispose();
        if (Directory.Exists(Spool)) Directory.Delete(Spool, true);
    }
}

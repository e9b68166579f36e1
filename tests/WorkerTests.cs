/*
 * Tests that the orchestrator worker routes and dispatches consumed events, and dead-letters or
 * requeues failed ones. The end-to-end tests start the consumer on a TestHost, drop a JSON event
 * onto the events topic's spool folder, and poll the dispatch or dead-letter topic. The retry
 * tests call OrchestratorMessageHandler directly with RecordedMessage instances. This lets them
 * check the requeue delay and finish state for a chosen attempt count without waiting for real
 * redelivery.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using NsqSharp;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Worker;

namespace TELMEVO.Notification.Orchestrator.Tests;

public class WorkerTests
{
    /// <summary>
    /// Records what the handler does with a message: Finish sets Finished, and Requeue stores the
    /// delay. The attempt count is fixed by the constructor, so a test can pick where in the retry
    /// sequence the message sits.
    /// </summary>
    private sealed class RecordedMessage(string body, int attempts) : IMessage
    {
        public byte[] Body { get; } = Encoding.UTF8.GetBytes(body);
        public string Id => "m1";
        public int Attempts { get; } = attempts;
        public bool Finished { get; private set; }
        public TimeSpan? Requeued { get; private set; }
        public void Finish() => Finished = true;
        public void Requeue(TimeSpan delay) => Requeued = delay;
    }

    [Fact]
    public void ConsumedEventIsRoutedDispatchedAndFinished()
    {
        using var host = new TestHost();
        // The seeded role is later used as NotifyRoleId, so the user seeded with it is the
        // expected recipient.
        var (organisation, site, roleId) = host.SeedOrganisation();
        var user = host.SeedUser(organisation.Id, site.Id, roleId, "Ada");
        var fir = host.Seed(new FirDbo
        {
            OrganisationId = organisation.Id, SiteId = site.Id, Uid = "FIR-1", FirState = "Open",
            CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow, Status = RecordStatus.Active
        });
        // Both subject and body use the uid and siteName placeholders, which the worker must fill
        // from the FIR and its site.
        var template = host.SeedTemplate("fir", "fir_consumed", NotificationChannel.Email,
            "FIR {{uid}}", "{{uid}} at {{siteName}}", "uid,siteName");
        Program.StartConsumer(host.Host);

        // The event carries only the organisation and FIR ids. The FIR uid and the site name
        // asserted below must be looked up by the worker, not copied from the event.
        host.Drop(TestHost.EventsTopic, JsonConvert.SerializeObject(new NotificationEventDto
        {
            TemplateId = template.Id, EntityType = "fir", EventType = "fir_consumed", NotifyRoleId = roleId,
            EntityContext = new EntityContextDto
                { Parameters = { ["orgId"] = organisation.Id.ToString(), ["firId"] = fir.Id.ToString() } }
        }));

        TestHost.WaitUntil(() => host.Read(TestHost.DispatchTopic).Count == 1, "dispatch request");
        var dispatch = host.Dispatches()[0];
        Assert.Equal(template.Id, dispatch.TemplateId);
        Assert.Equal([user.Email!], dispatch.Recipients.ToRecipients);
        Assert.Equal("FIR-1", dispatch.Variables["uid"]);
        Assert.Equal("Plant A", dispatch.Variables["siteName"]);
        // Files stay in the events topic's spool folder until the message is finished, so an empty
        // folder shows Finish was called.
        TestHost.WaitUntil(() => !Directory.EnumerateFiles(Path.Combine(host.Spool, TestHost.EventsTopic), "*", SearchOption.AllDirectories).Any(), "message finished");
        // A successful dispatch must not also produce a dead letter.
        Assert.Empty(host.Read(TestHost.DlqTopic));
    }

    [Fact]
    public void PermanentFailureFromConsumedEventIsDeadLettered()
    {
        using var host = new TestHost();
        Program.StartConsumer(host.Host);
        // An unknown entity type cannot succeed on retry, so it is treated as a permanent failure.
        const string body = "{\"EntityType\":\"no_such_module\",\"EventType\":\"created\"}";
        host.Drop(TestHost.EventsTopic, body);

        TestHost.WaitUntil(() => host.Read(TestHost.DlqTopic).Count == 1, "dead letter envelope");
        var envelope = JObject.Parse(host.Read(TestHost.DlqTopic)[0]);
        Assert.Equal(body, (string?)envelope["OriginalBody"]);
        Assert.Equal(TestHost.EventsTopic, (string?)envelope["SourceTopic"]);
        Assert.EndsWith("PermanentOrchestratorException", (string?)envelope["ErrorType"]);
        // Permanent failures go to the dead-letter topic on the first attempt, with no requeue.
        Assert.Equal(1, (int)envelope["Attempts"]!);
        TestHost.WaitUntil(() => !Directory.EnumerateFiles(Path.Combine(host.Spool, TestHost.EventsTopic), "*", SearchOption.AllDirectories).Any(), "message finished");
    }

    [Fact]
    public void TransientFailureIsRequeuedWithBackoffThenDeadLettered()
    {
        using var host = new TestHost();
        var handler = host.Host.Services.GetRequiredService<OrchestratorMessageHandler>();
        // Malformed JSON is not permanent: it takes the retry path.
        var second = new RecordedMessage("{not json", 2);
        var fourth = new RecordedMessage("{not json", 4);
        var fifth = new RecordedMessage("{not json", 5);

        handler.HandleMessage(second);
        handler.HandleMessage(fourth);
        handler.HandleMessage(fifth);

        // The asserted delays are 8 seconds at attempt 2 and 30 seconds at attempt 4.
        Assert.Equal(TimeSpan.FromSeconds(8), second.Requeued);
        Assert.Equal(TimeSpan.FromSeconds(30), fourth.Requeued);
        Assert.False(second.Finished || fourth.Finished);
        // At attempt 5 the retries are exhausted, so the message is dead-lettered and finished
        // rather than requeued.
        Assert.True(fifth.Finished);
        Assert.Null(fifth.Requeued);
        var envelope = JObject.Parse(Assert.Single(host.Read(TestHost.DlqTopic)));
        Assert.Equal(5, (int)envelope["Attempts"]!);
    }

    [Fact]
    public void FailedDeadLetterPublishLeavesTheMessageUnfinishedAndThrows()
    {
        // A file where the dead-letter spool folder should be makes the publish fail.
        var notAFolder = Path.GetTempFileName();
        // This override points the dead-letter producer at a temp file. Writing the dead letter
        // fails, because the address is used as a folder.
        using var host = new TestHost($"--Nsq:Dlq:ProducerNsqdTcpAddress={notAFolder}");
        var handler = host.Host.Services.GetRequiredService<OrchestratorMessageHandler>();
        var permanent = new RecordedMessage("{\"EntityType\":\"no_such_module\",\"EventType\":\"created\"}", 1);
        var exhausted = new RecordedMessage("{not json", 5);

        Assert.ThrowsAny<IOException>(() => handler.HandleMessage(permanent));
        Assert.ThrowsAny<IOException>(() => handler.HandleMessage(exhausted));
        // When the dead-letter write fails, the handler rethrows and leaves both messages
        // unfinished. The original message is therefore not dropped.
        Assert.False(permanent.Finished || exhausted.Finished);
        File.Delete(notAFolder);
    }
}

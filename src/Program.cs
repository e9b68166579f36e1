/*
 * Starts the worker: binds the NSQ and push settings, sets up Serilog, registers the database
 * context and every router, handler, service, repository, builder and publisher against the
 * interface its callers ask for, and consumes the events topic with OrchestratorMessageHandler for
 * the host's lifetime.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NsqSharp;
using Serilog;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.NotificationHandlers;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Publishing;
using TELMEVO.Notification.Orchestrator.Publishing.Interfaces;
using TELMEVO.Notification.Orchestrator.Push;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;
using TELMEVO.Notification.Orchestrator.Repositories;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Routing;
using TELMEVO.Notification.Orchestrator.Routing.Interfaces;
using TELMEVO.Notification.Orchestrator.Services;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.NotificationVariableContributors;
using TELMEVO.Notification.Orchestrator.Worker;

namespace TELMEVO.Notification.Orchestrator;

public static class Program
{
    public static void Main(string[] args)
    {
        // The host must be built before StartConsumer, because the consumer takes its options and
        // handler from the built service provider; the using disposes the host and its singletons
        // once Run returns.
        using var host = CreateHostBuilder(args).Build();
        // This is called before Run because Run blocks until shutdown. Messages can reach the
        // handler as soon as the consumer connects, before Run has started the hosted services.
        StartConsumer(host);
        host.Run();
    }

    public static HostApplicationBuilder CreateHostBuilder(string[] args)
    {
        // Setting the content root to the executable's folder makes configuration files load from
        // there, whatever the working directory is.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        // The static Serilog logger is built from configuration first. AddSerilog routes Microsoft
        // logging through it, and registering the instance itself lets classes ask for Serilog's
        // ILogger directly.
        Log.Logger = new LoggerConfiguration().ReadFrom.Configuration(builder.Configuration).CreateLogger();
        builder.Services.AddSerilog();
        builder.Services.AddSingleton(Log.Logger);

        // Both sections are bound lazily, when IOptions.Value is first read. A missing section
        // leaves the defaults that the options classes set.
        builder.Services.Configure<NsqOptions>(builder.Configuration.GetSection(NsqOptions.SectionName));
        builder.Services.Configure<PushOptions>(builder.Configuration.GetSection(PushOptions.SectionName));

        // The value is read from ConnectionStrings:DefaultConnection.
        var connectionString = builder.Configuration.GetSection("ConnectionStrings")["DefaultConnection"];
        // Giving a fixed MariaDB 10.11 version means Pomelo's UseMySql does not have to open a
        // connection at startup to detect the server version.
        builder.Services.AddDbContext<DatabaseContext>(options =>
            options.UseMySql(connectionString, new MariaDbServerVersion(new Version(10, 11))));

        var services = builder.Services;
        // Scoped services get one instance per DI scope, and the DatabaseContext registered above
        // is shared within that scope. A singleton that took any of these in its constructor would
        // keep a single instance for the whole process.
        services.AddScoped<IEventRouter, EventRouter>();

        // Eleven classes are registered against one interface. Resolving IEnumerable of the
        // interface yields all of them in this order, while resolving a single instance yields the
        // last one registered, WorkPermitV2NotificationHandler.
        services.AddScoped<IEntityTypeNotificationHandler, AuditV2NotificationHandler>();
        services.AddScoped<IEntityTypeNotificationHandler, EsgModuleNotificationHandler>();
        services.AddScoped<IEntityTypeNotificationHandler, FirNotificationHandler>();
        services.AddScoped<IEntityTypeNotificationHandler, InspectionV2NotificationHandler>();
        services.AddScoped<IEntityTypeNotificationHandler, InvestigationNotificationHandler>();
        services.AddScoped<IEntityTypeNotificationHandler, MocV2NotificationHandler>();
        services.AddScoped<IEntityTypeNotificationHandler, QualityManagementV2NotificationHandler>();
        services.AddScoped<IEntityTypeNotificationHandler, SafetyAlertsNotificationHandler>();
        services.AddScoped<IEntityTypeNotificationHandler, SafetyKaizenV2NotificationHandler>();
        services.AddScoped<IEntityTypeNotificationHandler, VisitorManagementNotificationHandler>();
        services.AddScoped<IEntityTypeNotificationHandler, WorkPermitV2NotificationHandler>();

        services.AddScoped<IActionTrackersService, ActionTrackersService>();
        services.AddScoped<IAuditV2Service, AuditV2Service>();
        services.AddScoped<IEsgModuleService, EsgModuleService>();
        services.AddScoped<IFirService, FirService>();
        services.AddScoped<IInspectionV2Service, InspectionV2Service>();
        services.AddScoped<IInvestigationService, InvestigationService>();
        services.AddScoped<IMocV2Service, MocV2Service>();
        services.AddScoped<INotificationPreferencesService, NotificationPreferencesService>();
        services.AddScoped<INotificationRecipientResolver, NotificationRecipientResolver>();
        services.AddScoped<INotificationTemplatesService, NotificationTemplatesService>();
        services.AddScoped<IPageFlagsService, PageFlagsService>();
        services.AddScoped<ISafetyAlertsService, SafetyAlertsService>();
        services.AddScoped<ISafetyKaizenV2Service, SafetyKaizenV2Service>();
        services.AddScoped<IUserDevicesService, UserDevicesService>();
        services.AddScoped<IUserPushNotificationHistoryService, UserPushNotificationHistoryService>();
        services.AddScoped<IUsersService, UsersService>();
        services.AddScoped<IVisitorManagementService, VisitorManagementService>();
        services.AddScoped<IWorkPermitV2Service, WorkPermitV2Service>();
        services.AddScoped<IQualityManagementV2Service, QualityManagementV2Service>();
        services.AddScoped<INotificationVariableResolver, NotificationVariableResolver>();
        // Only one contributor is registered, so an IEnumerable of contributors holds just this
        // WorkPermitV2 one.
        services.AddScoped<INotificationVariableContributor, WorkPermitV2NotificationVariableContributor>();

        services.AddScoped<IActionTrackersRepository, ActionTrackersRepository>();
        services.AddScoped<IAuditV2Repository, AuditV2Repository>();
        services.AddScoped<IEsgModuleRepository, EsgModuleRepository>();
        services.AddScoped<IFirRepository, FirRepository>();
        services.AddScoped<IInvestigationRepository, InvestigationRepository>();
        services.AddScoped<INotificationPreferencesRepository, NotificationPreferencesRepository>();
        services.AddScoped<INotificationTemplatesRepository, NotificationTemplatesRepository>();
        services.AddScoped<IOrganisationPreferencesRepository, OrganisationPreferencesRepository>();
        services.AddScoped<IQualityManagementV2Repository, QualityManagementV2Repository>();
        services.AddScoped<IRecordScopeRepository, RecordScopeRepository>();
        services.AddScoped<ISafetyKaizenV2Repository, SafetyKaizenV2Repository>();
        services.AddScoped<IUserDevicesRepository, UserDevicesRepository>();
        services.AddScoped<IUserPushNotificationHistoryRepository, UserPushNotificationHistoryRepository>();
        services.AddScoped<IVisitorManagementRepository, VisitorManagementRepository>();
        services.AddScoped<IInspectionV2Repository, InspectionV2Repository>();
        services.AddScoped<IMocV2Repository, MocV2Repository>();
        services.AddScoped<ISafetyAlertsRepository, SafetyAlertsRepository>();
        services.AddScoped<IUsersRepository, UsersRepository>();
        services.AddScoped<IWorkPermitV2Repository, WorkPermitV2Repository>();

        // Seven builders share this interface, with the same enumerable and last-wins resolution
        // as the handlers above; not every handler above has a matching builder.
        services.AddScoped<IPushDataBuilder, AuditV2PushDataBuilder>();
        services.AddScoped<IPushDataBuilder, FirPushDataBuilder>();
        services.AddScoped<IPushDataBuilder, InspectionV2PushDataBuilder>();
        services.AddScoped<IPushDataBuilder, InvestigationPushDataBuilder>();
        services.AddScoped<IPushDataBuilder, SafetyAlertsPushDataBuilder>();
        services.AddScoped<IPushDataBuilder, SafetyKaizenV2PushDataBuilder>();
        services.AddScoped<IPushDataBuilder, WorkPermitV2PushDataBuilder>();
        services.AddScoped<IPushDispatchBuilder, PushDispatchBuilder>();

        // These three are singletons, so each is created once and then reused for every message
        // for the life of the process.
        services.AddSingleton<INotificationDispatchPublisher, NotificationDispatchPublisher>();
        services.AddSingleton<INsqDlqPublisher, NsqDlqPublisher>();
        // It is registered as its concrete class because StartConsumer resolves
        // OrchestratorMessageHandler by class, not by interface.
        services.AddSingleton<OrchestratorMessageHandler>();
        return builder;
    }

    /// <summary>
    /// Consumes the events topic with OrchestratorMessageHandler until the host stops.
    /// </summary>
    public static void StartConsumer(IHost host)
    {
        // This is the first read of Value, so the Nsq section is bound here.
        var options = host.Services.GetRequiredService<IOptions<NsqOptions>>().Value;
        var consumer = new Consumer(options.Topic, options.Channel);
        // The single OrchestratorMessageHandler instance handles every message from this consumer.
        consumer.AddHandler(host.Services.GetRequiredService<OrchestratorMessageHandler>());
        consumer.ConnectToNsqd(options.ConsumerNsqdTcpAddress);
        // Stop is registered on ApplicationStopping, so it runs once shutdown begins, before
        // Main's using disposes the host and its services.
        host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(consumer.Stop);
    }
}

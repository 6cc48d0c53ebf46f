/*
 * Builds the server's Autofac container from the app settings, a file-backed logger, the JSON
 * store, the startup services and the server's own services. Almost every registration is a single
 * instance, so one object per type lives as long as the container. The built container is also
 * registered as IContainer, which lets WebHost reach it, and Configure returns an
 * AutofacServiceProvider over it.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Web;

public static class AutofacConfiguratorFactory
{
    /// <summary>
    /// The startup arguments are accepted, but only the settings reach the configurator.
    /// </summary>
    public static AutofacConfigurator Create(GlobalAppSettings settings, ServerStartupArguments arguments) => new(settings);
}

/// <summary>Builds the server's one container.</summary>
public class AutofacConfigurator(GlobalAppSettings settings)
{
    public IServiceProvider Configure()
    {
        IContainer? container = null;
        var builder = new ContainerBuilder();
        // IContainer resolves to the variable assigned after Build, so anything resolving it
        // before Build returns would get null; ExternallyOwned stops the container from disposing
        // itself.
        builder.Register(_ => container!).As<IContainer>().ExternallyOwned();
        builder.RegisterInstance(settings);
        // GetSnapshot is called on every resolution, not once at build time.
        builder.Register(_ => settings.GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        // Framework and component loggers both write through a FileLoggerWriter to the server log
        // file.
        builder.RegisterInstance(LoggerFactory.Create(l => l.AddProvider(new FileLoggerProvider(new FileLoggerWriter(settings))))).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
        builder.RegisterInstance(TimeProvider.System);

        // The store is created on first resolution, at Server.db in the data directory, and then
        // shared.
        builder.Register(_ => new JsonStore(Path.Combine(settings.GetSnapshot().DataDir(), "Server.db"))).SingleInstance();

        // Startup services, in the order they start: storage first.
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<ScreenshotStorageConfigurationService>().As<IStartupService>().SingleInstance();
        // Autofac yields IStartupService registrations as a collection in this order, so moving a
        // line changes the start order described above.
        builder.RegisterType<BuiltInAdministratorStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();

        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterActiveDirectory();
        builder.RegisterModule<LicensingModule>();
        builder.RegisterType<LicenseStatusProvider>().SingleInstance();
        builder.RegisterType<LicenseWriter>().SingleInstance();
        builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        // One instance serves all four service types, so every consumer gets the same object.
        builder.RegisterType<UserContextAccessor>().AsSelf().As<IAuthorizationTokenAccessor>().As<IUserAccessor>().As<IUserContextScopeFactory>().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<Uris>().As<IUris>().SingleInstance();
        // Both interfaces resolve to the same TimelineService instance.
        builder.RegisterType<TimelineService>().As<ITimelineService>().As<ITimelineRepository>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<ErrorHelper>().SingleInstance();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterType<RequestTypeCache>().SingleInstance();
        // WebHost takes IContainer in its constructor, which works only because of the
        // registration at the top.
        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();

        // The users' service and what it works with.
        builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>().ExternallyOwned();
        // UserService resolves as itself and as IUserService, both giving the same single
        // instance.
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        // Unlike its neighbours, VisibleUsersChecker is created anew on every resolution.
        builder.RegisterType<VisibleUsersChecker>().InstancePerDependency();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<TeamMembersChecker>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        builder.RegisterType<CustomWorkTimeSettingsService>().SingleInstance();

        // Assigning the built container here is what the IContainer registration at the top
        // returns.
        container = builder.Build();
        // The returned provider resolves from the root container.
        return new AutofacServiceProvider(container);
    }
}

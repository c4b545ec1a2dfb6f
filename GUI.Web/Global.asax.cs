/*
 * Starts the web application in order. It creates the database from a schema script if the file is
 * absent, then builds an Autofac container from the listed assemblies. Next it puts Web API's
 * dependency resolution and attribute routes on that container, and finally schedules each timer
 * job on a thread-pool timer. Register and StartTimers both need the built container, which
 * BuildContainer also stores in Ioc.Container while initialising AutoMapper once with the
 * BusinessApp profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Http.Dependencies;
using Autofac;
using AutoMapper;
using Briretro.BLL;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Briretro.IL;

namespace GUI.Web
{
    /// <summary>
    /// Meldevia's start: the database, the container, Web API and the timer jobs.
    /// </summary>
    public class WebApiApplication : HttpApplication
    {
        /// <summary>
        /// Keeps every timer referenced for the life of the application, because an unreferenced
        /// System.Threading.Timer can be garbage-collected and stop firing.
        /// </summary>
        private static readonly List<Timer> Timers = new List<Timer>();
        /// <summary>
        /// Lazy runs Mapper.Initialize at most once, even if BuildContainer is called again or from
        /// several threads.
        /// </summary>
        private static readonly Lazy<bool> MapperInitialized = new Lazy<bool>(() =>
        {
            Mapper.Initialize(cfg => cfg.AddProfile<BusinessApp.BLL.BusinessAppProfile>());
            return true;
        });

        protected void Application_Start()
        {
            EnsureDatabase(Server.MapPath("~/App_Data/Meldevia.db"), Server.MapPath("~/App_Data/Meldevia.sql"));
            var container = BuildContainer();
            GlobalConfiguration.Configure(config => Register(config, container));
            StartTimers(container);
        }

        /// <summary>
        /// Web API on the container, with attribute routes.
        /// </summary>
        public static void Register(HttpConfiguration config, ILifetimeScope container)
        {
            config.DependencyResolver = new AutofacDependencyResolver(container);
            config.MapHttpAttributeRoutes();
        }

        /// <summary>
        /// Starts one timer per timer job, every DefaultIntervalInMinutes.
        /// </summary>
        public static void StartTimers(ILifetimeScope container)
        {
            var logger = container.Resolve<ILogger>();
            foreach (var job in container.Resolve<IEnumerable<IMeldeviaTimerJob>>())
            {
                // The interval is both the first delay and the period, so a 15-minute job first
                // runs 15 minutes after start and then every 15 minutes; a 0-minute interval runs
                // the job a single time, immediately.
                var interval = TimeSpan.FromMinutes(job.DefaultIntervalInMinutes);
                // Each callback runs on a thread-pool thread and ignores the state argument.
                Timers.Add(new Timer(_ => job.Execute(), null, interval, interval));
                logger.Info($"Timer job '{job.Name}' scheduled every {job.DefaultIntervalInMinutes} minutes");
            }
        }

        /// <summary>
        /// Builds the container from the part assemblies and hands it to Ioc; initialises AutoMapper once.
        /// </summary>
        public static IContainer BuildContainer()
        {
            var builder = new ContainerBuilder();
            // Registers the classes these assemblies contain as themselves and as the interfaces
            // they implement; by default each resolve gets a new instance.
            builder.RegisterAssemblyTypes(
                    typeof(Briretro.BLL.Utilities.Utilities).Assembly,
                    typeof(CorporateNews.BLL.Controllers.TeamsController).Assembly,
                    typeof(CorporateNews.BLL.Models.CorporateNewsModel).Assembly,
                    typeof(FAQ.BLL.Managers.SQLFaqManager).Assembly,
                    typeof(Manual.Timers.ComplianceReportTimer).Assembly,
                    typeof(ExportImport.BLL.Managers.MappingsManager).Assembly,
                    typeof(BusinessApp.BLL.Managers.InstanceManager).Assembly,
                    typeof(CourseManagement.BLL.Managers.MailGenerator).Assembly,
                    typeof(Noticeboard.BLL.Managers.ReachSyncEngineConnectionManager).Assembly,
                    typeof(NotificationHub.BLL.Managers.NotificationHubManager).Assembly,
                    typeof(NoticeboardReachSyncEngine.Managers.NewsSyncManager).Assembly)
                .AsSelf()
                .AsImplementedInterfaces();
            var settings = new AppSettingsManager();
            // The settings are read inside the lambda, on each resolve; because this registration
            // comes after the scan, it becomes Autofac's default IAzureAD.
            builder.Register(c => new AzureAD(settings.GetAppSetting("AzureTenantName"), settings.GetAppSetting("ClientId"), settings.GetAppSetting("ClientSecret"))).AsSelf().As<IAzureAD>();
            var container = builder.Build();
            Ioc.Container = container;
            // Reading Value forces the one-time AutoMapper set-up.
            _ = MapperInitialized.Value;
            return container;
        }

        /// <summary>
        /// Creates the database from the schema script when the file is missing, and records this application in it.
        /// </summary>
        public static void EnsureDatabase(string databaseFile, string schemaFile)
        {
            // Only the file's existence is checked, and an existing database is left as it is.
            if (File.Exists(databaseFile))
            {
                return;
            }
            using (var connection = MeldeviaContainer.CreateConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // The whole schema script runs as a single command.
                command.CommandText = File.ReadAllText(schemaFile);
                command.ExecuteNonQuery();
            }
            using (var db = new MeldeviaContainer())
            {
                // This runs after the schema so that the Version_Application table exists, and it
                // records the configured ClientId.
                db.Version_Application.Add(new Version_Application { ClientId = new AppSettingsManager().GetAppSetting("ClientId") });
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Bridges Web API to Autofac, taking services from the given lifetime scope.
        /// </summary>
        private class AutofacDependencyResolver : IDependencyResolver
        {
            private readonly ILifetimeScope _scope;

            public AutofacDependencyResolver(ILifetimeScope scope)
            {
                _scope = scope;
            }

            public object GetService(Type serviceType)
            {
                // Returns null for unregistered types, which lets Web API fall back to its own
                // defaults.
                return _scope.ResolveOptional(serviceType);
            }

            public IEnumerable<object> GetServices(Type serviceType)
            {
                // Resolving IEnumerable of the type yields every registration of it, or an empty
                // sequence when there is none.
                return (IEnumerable<object>)_scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType));
            }

            public IDependencyScope BeginScope()
            {
                // Web API asks for a scope per request, and disposable instances created in that
                // scope are disposed when Web API disposes it.
                return new AutofacDependencyResolver(_scope.BeginLifetimeScope());
            }

            public void Dispose()
            {
                _scope.Dispose();
            }
        }
    }
}

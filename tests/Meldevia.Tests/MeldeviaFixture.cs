/*
 * Gives each test class a database file of its own in the temp folder, creates it from the shipped
 * schema script, builds the application's container and loads a tenant from test data. Disposing
 * the fixture disposes the container and deletes the file. Resolve reads the static Ioc.Container
 * rather than the Container property. Setting swaps that static for a child lifetime scope whose
 * settings manager answers one key differently, and puts the previous container back on dispose.
 * Because the connection string and Ioc.Container are static, parallel test runs are turned off
 * for the whole assembly.
 */
using System;
using System.Configuration;
using System.IO;
using Autofac;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using GUI.Web;
using SharePointStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Meldevia.Tests
{
    /// <summary>
    /// One test class's Meldevia: a fresh database made from the shipped schema, the container built by the start, and
    /// the SharePoint stand-in's test tenant.
    /// </summary>
    public class MeldeviaFixture : IDisposable
    {
        /// <summary>
        /// The Guid in the file name keeps fixtures from reusing one another's database.
        /// </summary>
        private readonly string _databaseFile = Path.Combine(Path.GetTempPath(), "meldevia-test-" + Guid.NewGuid() + ".db");

        public MeldeviaFixture()
        {
            // The static connection string is set before the database is made and the container
            // built, so contexts created afterwards open this file.
            MeldeviaContainer.ConnectionString = "Data Source=" + _databaseFile + ";BinaryGUID=True;Foreign Keys=True";
            WebApiApplication.EnsureDatabase(_databaseFile, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data/Meldevia.sql"));
            Container = WebApiApplication.BuildContainer();
            Tenant = Tenant.Load("Data/tenant.json");
        }

        public IContainer Container { get; }

        public Tenant Tenant { get; }

        public T Resolve<T>()
        {
            // Resolving through Ioc.Container rather than Container means an override installed by
            // Setting is honored.
            return Ioc.Container.Resolve<T>();
        }

        /// <summary>
        /// Overrides an app setting, for what is resolved through Ioc, until the returned object is disposed.
        /// </summary>
        public static IDisposable Setting(string key, string value)
        {
            // The captured container is what the returned object restores, so nested overrides
            // unwind correctly when disposed innermost first.
            var previous = Ioc.Container;
            var settings = new Settings(previous.Resolve<IAppSettingsManager>(), key, value);
            // The instance registered in the child scope wins over the parent's
            // IAppSettingsManager, and the parent itself is left unchanged.
            var scope = previous.BeginLifetimeScope(b => b.RegisterInstance<IAppSettingsManager>(settings));
            Ioc.Container = scope;
            return new Restore(() =>
            {
                // Ioc.Container is pointed back before the scope is disposed, so it never refers
                // to a disposed scope.
                Ioc.Container = previous;
                scope.Dispose();
            });
        }

        public void Dispose()
        {
            Container.Dispose();
            File.Delete(_databaseFile);
        }

        private class Settings : IAppSettingsManager
        {
            private readonly IAppSettingsManager _settings;
            private readonly string _key;
            private readonly string _value;

            public Settings(IAppSettingsManager settings, string key, string value)
            {
                _settings = settings;
                _key = key;
                _value = value;
            }

            public string GetAppSetting(string key)
            {
                // Only the one overridden key is answered here; every other key falls through to
                // the wrapped manager.
                return key == _key ? _value : _settings.GetAppSetting(key);
            }
        }

        private class Restore : IDisposable
        {
            private readonly Action _restore;

            public Restore(Action restore)
            {
                _restore = restore;
            }

            public void Dispose()
            {
                _restore();
            }
        }
    }
}

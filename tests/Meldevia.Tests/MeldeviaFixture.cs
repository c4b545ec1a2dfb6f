using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Reflection;
using Autofac;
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
        private readonly string _databaseFile = Path.Combine(Path.GetTempPath(), "meldevia-test-" + Guid.NewGuid() + ".db");

        public MeldeviaFixture()
        {
            MeldeviaContainer.ConnectionString = "Data Source=" + _databaseFile + ";BinaryGUID=True;Foreign Keys=True";
            WebApiApplication.EnsureDatabase(_databaseFile, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data/Meldevia.sql"));
            Container = WebApiApplication.BuildContainer();
            Tenant = Tenant.Load("Data/tenant.json");
        }

        public IContainer Container { get; }

        public Tenant Tenant { get; }

        public T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        /// <summary>
        /// Sets an app setting until the returned object is disposed.
        /// </summary>
        public static IDisposable Setting(string key, string value)
        {
            var settings = ConfigurationManager.AppSettings;
            var readOnly = typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
            readOnly.SetValue(settings, false);
            var old = settings[key];
            settings[key] = value;
            return new Restore(() => settings[key] = old);
        }

        public void Dispose()
        {
            Container.Dispose();
            File.Delete(_databaseFile);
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

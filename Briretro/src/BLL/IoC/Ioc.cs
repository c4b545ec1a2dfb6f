/*
 * Holds one process-wide Autofac scope and resolves services from it, either at once or on first
 * use. Container must be set before any Resolve call.
 */
using System;
using Autofac;

namespace Briretro.BLL.IoC
{
    public static class Ioc
    {
        public static ILifetimeScope Container { get; set; }

        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        public static Lazy<T> ResolveLazy<T>()
        {
            return new Lazy<T>(Resolve<T>);
        }
    }
}

/*
 * At construction, finds every non-generic interface that extends IBrameNiaBackend in the
 * assemblies loaded at that moment. Each one that resolves from the service provider is kept as a
 * backend. The device list is refreshed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
public class BrameNiaBackendProvider : IBrameNiaBackendProvider
{
        public IEnumerable<IBrameNiaBackend> BrameNiaBackends => brameNiaBackends;

        private readonly List<IBrameNiaBackend> brameNiaBackends = new();


        public BrameNiaBackendProvider(IDeviceWatcherProvider deviceWatcherProvider,
                IServiceProvider serviceProvider)
        {
                var backendType = typeof(IBrameNiaBackend);
                // Interfaces with no registration return null from GetService and are dropped by
                // the type check, so BrameNiaBackends holds only resolved instances.
                var backends = AppDomain.CurrentDomain.GetAssemblies()
                        .SelectMany(a =>
                        {
                                // An assembly whose types don't all load (e.g. one built for another platform) gives the types that do.
                                try { return a.GetTypes(); }
                                catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); }
                        })
                        .Where(t => t.IsInterface
                                    && backendType.IsAssignableFrom(t)
                                    && !t.IsGenericType
                                    && t != backendType)
                        .Select(serviceProvider.GetService)
                        .Where(s => s is IBrameNiaBackend)
                        .Cast<IBrameNiaBackend>();

                this.brameNiaBackends.AddRange(backends);

                // Runs after all backends are created, and with them the watchers they register.
                deviceWatcherProvider.RefreshDeviceList();
        }
}
}

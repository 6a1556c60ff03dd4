/*
 * Keeps service registrations keyed by type. Each registration holds either a ready instance or a
 * factory, and factory results can optionally be cached. Registering a null instance or a null
 * factory removes the entry. Lookups fall back to an optional chained provider, and each access to
 * the shared table is locked.
 */
using System;
using System.Collections.Specialized;

namespace Lorvinor.Recorder.Core.Utilities
{
    /// <summary>
    /// A service provider that allows services to be registered.
    /// </summary>
    public sealed class ServiceProviderImpl : IServiceProvider
    {
        private readonly IServiceProvider _chain;
        private readonly ListDictionary _services = new ListDictionary();

        public ServiceProviderImpl(IServiceProvider chain = null)
        {
            _chain = chain;
        }

        /// <summary>
        /// The key is typeof(T), the generic argument, and not the runtime type of the instance. A
        /// service registered as an interface is therefore found only by asking for that interface.
        /// </summary>
        public void RegisterService<T>(T instance) where T : class
        {
            lock (_services)
            {
                if (instance == null)
                {
                    _services.Remove(typeof(T));
                }
                else
                {
                    _services[typeof(T)] = new ServiceRegistration { Instance = instance };
                }
            }
        }

        public void UnregisterService<T>() where T : class
        {
            lock (_services)
            {
                _services.Remove(typeof(T));
            }
        }

        /// <summary>
        /// Func&lt;T&gt; is stored as Func&lt;Object&gt;, which works through delegate covariance
        /// because T is a reference type. A new registration replaces any earlier one for the same
        /// type.
        /// </summary>
        public void RegisterService<T>(Func<T> factory, Boolean memoize) where T : class
        {
            lock (_services)
            {
                if (factory == null)
                {
                    _services.Remove(typeof(T));
                }
                else
                {
                    _services[typeof(T)] = new ServiceRegistration { Factory = factory, Memoize = memoize };
                }
            }
        }

        private class ServiceRegistration
        {
            public Object Instance { get; set; }
            public Func<Object> Factory { get; set; } 
            public Boolean Memoize { get; set; }
        }

        public void Clear()
        {
            lock (_services)
            {
                _services.Clear();
            }
        }

        public Object GetService(Type serviceType)
        {
            Object service = null;

            lock (_services)
            {
                ServiceRegistration reg = (ServiceRegistration)_services[serviceType];
                if (reg != null)
                {
                    // An instance takes precedence over a factory. With memoize set, the first
                    // factory result is kept as the instance and reused. A null result stores
                    // nothing, so the factory runs again on the next lookup.
                    if (reg.Instance != null)
                    {
                        service = reg.Instance;
                    }
                    else if (reg.Factory != null)
                    {
                        service = reg.Factory();
                        if (reg.Memoize)
                            reg.Instance = service;
                    }
                }
            }

            // The chain is asked outside the lock when there is no registration or when the
            // registration yields null.
            if (service == null && _chain != null)
                service = _chain.GetService(serviceType);

            return service;
        }
    }
}

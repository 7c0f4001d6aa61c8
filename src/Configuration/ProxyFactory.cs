/*
 * Builds Castle class proxies that wrap an existing object and send only string, IList<string> and
 * IDictionary<string, string> getters through one shared interceptor, ConfigInterceptor by
 * default. A private instance exists only while the static generator is built, to prepare its
 * module scope and register a domain-unload handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Castle.DynamicProxy;
using Fenbeno.Connectors.Base.Logging;

namespace Fenbeno.Connectors.RestConnector.Configuration
{
    /// <summary>
    /// Holds one process-wide proxy generator whose module scope names a weak module file in the
    /// AppDomain's dynamic directory.
    /// </summary>
    public class ProxyFactory
    {
        private const string weakAssemblyName = "Config.Proxies";

        private const string weakModulePath = "Config.Proxies.dll";

        /// <summary>
        /// Read at each CreateClassProxyWithTarget call, so replacing it affects only proxies
        /// created afterwards.
        /// </summary>
        internal static IInterceptor Interceptor { get; set; } = new ConfigInterceptor();

        public static T CreateClassProxyWithTarget<T>(T instance) where T : class
        {
            // A new options object per call; only virtual members of T's class can be intercepted,
            // since a Castle class proxy works by overriding them.
            var opts = new ProxyGenerationOptions {Selector = new InterceptorSelector()};
            return proxyGenerator.CreateClassProxyWithTarget(instance, opts, Interceptor);
        }

        private ProxyFactory()
        {
            // With no dynamic directory the module path stays a bare file name.
            var temporaryDir = AppDomain.CurrentDomain.DynamicDirectory;
            var dynAssemblyPath = !string.IsNullOrWhiteSpace(temporaryDir)
                ? Path.Combine(temporaryDir, weakModulePath)
                : weakModulePath;

            scope = new ModuleScope(true, true,
                ModuleScope.DEFAULT_ASSEMBLY_NAME, ModuleScope.DEFAULT_FILE_NAME,
                weakAssemblyName, dynAssemblyPath);
        }

        private static ProxyGenerator CreateProxyGenerator()
        {
            return new ProxyFactory().BuildProxyGenerator();
        }

        private ProxyGenerator BuildProxyGenerator()
        {
            // Castle's .NET build cannot load saved types into the scope, so proxy types are
            // always built afresh.
            var generator = new ProxyGenerator(new DefaultProxyBuilder(scope));
            CreateAppDomainUnloadHook();
            return generator;
        }

        private void CreateAppDomainUnloadHook()
        {
            // Runs on domain unload and only makes sure the dynamic directory exists; failures are
            // logged as warnings instead of escaping the unload event.
            AppDomain.CurrentDomain.DomainUnload += (sender, eventArgs) =>
                                                    {
                                                        var dynamicDir = AppDomain.CurrentDomain.DynamicDirectory;

                                                        if (dynamicDir == null) return;

                                                        try
                                                        {
                                                            if (!Directory.Exists(dynamicDir))
                                                                Directory.CreateDirectory(dynamicDir);
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            log.Warn("Could not save generated assembly.");
                                                            log.Warn(e);
                                                        }
                                                    };
        }

        /// <summary>
        /// Matches property getters (special name starting with get_) whose return type is string
        /// or counts, per ReflectionUtils.IsSubClass, as a subclass of one of the two string
        /// collection interfaces.
        /// </summary>
        private static bool IsInterceptedGetter(MethodInfo methodInfo)
        {
            return methodInfo.IsSpecialName &&
                   methodInfo.Name.StartsWith("get_", StringComparison.Ordinal) &&
                   (methodInfo.ReturnType == typeof(string) || // Is string
                    ReflectionUtils.IsSubClass(methodInfo.ReturnType, typeof(IDictionary<string, string>)) || // Is a subclass of IDictionary<string, string>
                    ReflectionUtils.IsSubClass(methodInfo.ReturnType, typeof(IList<string>))); // Is a subclass of IList<string>
        }

        [Serializable]
        private class InterceptorSelector : IInterceptorSelector
        {
            #region IInterceptorSelector Members
            public IInterceptor[] SelectInterceptors(Type type, MethodInfo method, IInterceptor[] interceptors)
            {
                // An empty array means the call goes straight to the target with no interception.
                return IsInterceptedGetter(method) ? interceptors : new IInterceptor[] {};
            }
            #endregion
        }

        /// <summary>
        /// Declared before proxyGenerator, so static initialization, which runs in textual order,
        /// has the logger in place before the generator and its unload hook are created.
        /// </summary>
        private static readonly IConnectorLog log =
            ConnectorLogManager.GetLogger(typeof(ProxyFactory).FullName);

        /// <summary>
        /// Built once per domain during static initialization, through a throwaway ProxyFactory
        /// instance whose scope the generator keeps.
        /// </summary>
        private static readonly ProxyGenerator proxyGenerator = CreateProxyGenerator();

        private readonly ModuleScope scope;
    }
}

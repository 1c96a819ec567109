/*
 * Sets up the Nancy host to run on the program's shared TinyIoC container instead of a container
 * of its own. Nancy calls these overrides during startup. The module list is gathered once by
 * assembly scanning. The application container comes from IoC.Container and is filled by
 * auto-registration and by the type, collection and instance registrations Nancy passes in, and
 * each request gets a child of that container. Routing and JSON settings are fixed in
 * ApplicationStartup, and files under a Resources folder are served as static content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;
using Nancy.Conventions;
using Nancy.Json;
using Nancy.Diagnostics;
using System.Reflection;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Nancy
{
    public class Bootstrapper : NancyBootstrapperWithRequestContainerBase<TinyIoCContainer>
    {
        private ILogger _logger;
        /// <summary>
        /// Cached module list; it stays null until Modules is first read.
        /// </summary>
        private IEnumerable<ModuleRegistration> _modules;

        public Bootstrapper() : base()
        {
            // The logger is resolved from the shared IoC container, so ILogger must be registered
            // there before this bootstrapper is constructed.
            _logger = IoC.Resolve<ILogger>();
        }

        protected override IEnumerable<ModuleRegistration> Modules
        {
            get
            {
                // The list is built on the first read and then returned as is on every later read.
                if (_modules == null)
                {
                    var baseType = typeof(NancyModule);
                    // Takes the NancyModule types from the assembly holding BaseModule, skipping
                    // any whose full name contains "Base". The check is ordinal and
                    // case-sensitive, so "BaseModule" is skipped but a name containing "Database"
                    // is not.
                    var baseModules = typeof(BaseModule).Assembly.GetTypes()
                        .Where(t => baseType.IsAssignableFrom(t) && t.FullName.IndexOf("Base", StringComparison.Ordinal) == -1)
                        .Select(t => new ModuleRegistration(t));

                    // Every INancyModule found by Nancy's scanner outside Nancy's own assemblies,
                    // except DiagnosticModule, is united with the list above. ToArray fixes the
                    // result, so the scans are not repeated on later enumerations.
                    _modules = AppDomainAssemblyTypeScanner.TypesOf<INancyModule>(ScanMode.ExcludeNancy).NotOfType<DiagnosticModule>()
                        .Select(t => new ModuleRegistration(t)).Union(baseModules).ToArray();
                }

                return _modules;
            }
        }

        protected override void ConfigureConventions(NancyConventions nancyConventions)
        {
            // Requests whose path starts with Resources are served from the Resources folder under
            // the application root.
            nancyConventions.StaticContentsConventions.Add(StaticContentConventionBuilder.AddDirectory("Resources", "Resources"));
            base.ConfigureConventions(nancyConventions);
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            // These static flags are set before base.ApplicationStartup runs. CaseSensitive set to
            // true makes route matching distinguish letter case.
            StaticConfiguration.DisableErrorTraces = false;
            StaticConfiguration.EnableRequestTracing = false;
            StaticConfiguration.CaseSensitive = true;

            base.ApplicationStartup(container, pipelines);

            // JSON limits are applied after base startup: the length cap is raised to int.MaxValue
            // and the nesting depth to 100, and the Int64 converter is added to the primitive
            // converters.
            JsonSettings.MaxJsonLength = int.MaxValue;
            JsonSettings.MaxRecursions = 100;
            JsonSettings.PrimitiveConverters.Add(new Int64JsonConvertor());
        }

        /// <summary>
        /// Delegates and/or lambdas that describe whether or not an assembly
        /// should be excluded from the auto-registration.
        /// </summary>
        protected virtual IEnumerable<Func<Assembly, bool>> AutoRegisterIgnoredAssemblies
        {
            // Returns the shared default predicate list unless a derived class overrides this
            // property.
            get { return DefaultAutoRegisterIgnoredAssemblies; }
        }

        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            // Scans the loaded assemblies and registers their types in the application container,
            // skipping assemblies matched by the ignore predicates.
            AutoRegister(container, this.AutoRegisterIgnoredAssemblies);
        }


        protected override TinyIoCContainer GetApplicationContainer()
        {
            // Nancy uses the program-wide container, so modules can resolve types registered
            // elsewhere in the program, and Nancy's own services are stored in that same
            // container.
            return IoC.Container;
        }

        protected override sealed void RegisterBootstrapperTypes(TinyIoCContainer applicationContainer)
        {
            // Registers the bootstrapper itself as the module catalog, so Nancy gets its module
            // list from the Modules property.
            applicationContainer.Register<INancyModuleCatalog>(this);
        }

        protected override sealed void RegisterTypes(TinyIoCContainer container, IEnumerable<TypeRegistration> typeRegistrations)
        {
            foreach (var typeRegistration in typeRegistrations)
            {
                // Transient maps to a new instance on every resolve and Singleton to one shared
                // instance. PerRequest is rejected because per-request types belong in the request
                // container, and any other value throws.
                switch (typeRegistration.Lifetime)
                {
                    case Lifetime.Transient:
                        container.Register(typeRegistration.RegistrationType, typeRegistration.ImplementationType).AsMultiInstance();
                        break;
                    case Lifetime.Singleton:
                        container.Register(typeRegistration.RegistrationType, typeRegistration.ImplementationType).AsSingleton();
                        break;
                    case Lifetime.PerRequest:
                        throw new InvalidOperationException("Unable to directly register a per request lifetime.");
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        protected override sealed void RegisterCollectionTypes(TinyIoCContainer container, IEnumerable<CollectionTypeRegistration> collectionTypeRegistrations)
        {
            foreach (var collectionTypeRegistration in collectionTypeRegistrations)
            {
                // Uses the same lifetime mapping as RegisterTypes, except that RegisterMultiple
                // binds several implementations to one service type.
                switch (collectionTypeRegistration.Lifetime)
                {
                    case Lifetime.Transient:
                        container.RegisterMultiple(collectionTypeRegistration.RegistrationType, collectionTypeRegistration.ImplementationTypes).AsMultiInstance();
                        break;
                    case Lifetime.Singleton:
                        container.RegisterMultiple(collectionTypeRegistration.RegistrationType, collectionTypeRegistration.ImplementationTypes).AsSingleton();
                        break;
                    case Lifetime.PerRequest:
                        throw new InvalidOperationException("Unable to directly register a per request lifetime.");
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        protected override sealed void RegisterRequestContainerModules(TinyIoCContainer container, IEnumerable<ModuleRegistration> moduleRegistrationTypes)
        {
            foreach (var moduleRegistrationType in moduleRegistrationTypes)
            {
                // Each module is registered under its full type name, so many INancyModule
                // registrations can live side by side and GetAllModules can resolve them all.
                // AsSingleton gives one instance per container that receives these registrations.
                container.Register(typeof(INancyModule), moduleRegistrationType.ModuleType, moduleRegistrationType.ModuleType.FullName).AsSingleton();
            }
        }

        protected override void RegisterInstances(TinyIoCContainer container, IEnumerable<InstanceRegistration> instanceRegistrations)
        {
            foreach (var instanceRegistration in instanceRegistrations)
            {
                // Registers the ready-made object itself against its service type.
                container.Register(instanceRegistration.RegistrationType, instanceRegistration.Implementation);
            }
        }

        /// <summary>
        /// Creates a new request container
        /// </summary>
        /// <param name="context">Current request context</param>
        /// <returns>Request container instance</returns>
        protected override TinyIoCContainer CreateRequestContainer(NancyContext context)
        {
            // The child container resolves through the application container's registrations,
            // while anything registered on it stays local to this one request.
            return ApplicationContainer.GetChildContainer();
        }

        protected override IDiagnostics GetDiagnostics()
        {
            return ApplicationContainer.Resolve<IDiagnostics>();
        }

        protected override IEnumerable<IApplicationStartup> GetApplicationStartupTasks()
        {
            // Passing false returns only named registrations, which is how RegisterMultiple stores
            // each implementation.
            return ApplicationContainer.ResolveAll<IApplicationStartup>(false);
        }

        protected override IEnumerable<IRequestStartup> RegisterAndGetRequestStartupTasks(TinyIoCContainer container, Type[] requestStartupTypes)
        {
            // The startup types are registered as a named set on the request container and then
            // resolved back from it.
            container.RegisterMultiple(typeof(IRequestStartup), requestStartupTypes);

            return container.ResolveAll<IRequestStartup>(false);
        }

        protected override IEnumerable<IRegistrations> GetRegistrationTasks()
        {
            return ApplicationContainer.ResolveAll<IRegistrations>(false);
        }
        

        protected override sealed IEnumerable<INancyModule> GetAllModules(TinyIoCContainer container)
        {
            // Resolves the modules that RegisterRequestContainerModules registered under their
            // full type names.
            return container.ResolveAll<INancyModule>(false);
        }

        protected override sealed INancyModule GetModule(TinyIoCContainer container, Type moduleType)
        {
            // Overwrites the container's unnamed INancyModule registration with the requested type
            // and resolves it at once, so the returned instance is of moduleType.
            container.Register(typeof(INancyModule), moduleType);
            return container.Resolve<INancyModule>();
        }

        protected sealed override INancyEngine GetEngineInternal()
        {
            return this.ApplicationContainer.Resolve<INancyEngine>();
        }

        /// <summary>The default auto register ignored assemblies:
        /// every assembly whose name does not start with "Nancy."</summary>
        public static IEnumerable<Func<Assembly, bool>> DefaultAutoRegisterIgnoredAssemblies =
            new Func<Assembly, bool>[]
            {
                asm => !asm.FullName.StartsWith("Nancy.", StringComparison.InvariantCulture)
            };

        private static void AutoRegister(
            TinyIoCContainer container,
            IEnumerable<Func<Assembly, bool>> ignoredAssemblies)
        {
            // The predicate passed as the last argument keeps out every type from the assembly
            // that holds NancyEngine.
            var engineAssembly = typeof(NancyEngine).Assembly;

            // An assembly is scanned only when none of the ignore predicates returns true for it.
            // With the default predicate, only assemblies whose full name starts with "Nancy."
            // remain. When an interface has several implementations, all of them are registered.
            container.AutoRegister(
                AppDomain.CurrentDomain.GetAssemblies().Where(
                    a => !ignoredAssemblies.Any(ia => ia.Invoke(a))),
                DuplicateImplementationActions.RegisterMultiple, t =>
                    t.Assembly != engineAssembly);
        }
    }
}

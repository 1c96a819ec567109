/*
 * Wraps the shared TinyIoC container in static helpers. Init, or TestsInit in tests, must run
 * first, because it sets the container field that every other helper uses. Init registers a
 * configured SeqLogger built from the optional log path. The test path registers a single
 * MainDatabaseSession and an optional logger instead. Both paths register every
 * IMachineInformationBuilder class found in loaded assemblies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nancy.TinyIoc;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core
{

	public abstract class IocBase
	{
		public IocBase()
		{
		}
	}

	public static class IoC
	{
		private static string _logSavePath;
		private static TinyIoCContainer _container;

		public static TinyIoCContainer Container => _container;

		public static void Init(string logSavePath = null)
		{
			_logSavePath = logSavePath;
			_container = TinyIoCContainer.Current;
			Registrations(_container);
		}

		internal static void TestsInit(ILogger logger = null)
		{
			_container = TinyIoCContainer.Current;
			TestRegistrations(logger);
		}

		public static T Resolve<T>() where T : class
		{
			// Any resolution failure is caught and returned as null, while the named overload
			// below lets exceptions propagate.
			try
			{
				return _container.Resolve<T>();
			}
			catch
			{
				return default;
			}
		}

		public static T Resolve<T>(string name) where T : class => _container.Resolve<T>(name);

		public static IEnumerable<T> ResolveAll<T>() where T : class => _container.ResolveAll<T>();

		public static void BuildUp(object target) => _container.BuildUp(target);

		/// <summary>
		/// Registers into the static field rather than the container argument, so the field must
		/// already be set, as Init does.
		/// </summary>
		public static void Registrations(TinyIoCContainer container)
		{
			var logger = new SeqLogger(_logSavePath);
			logger.Configure();
			_container.Register<ILogger>(logger);

			RegisterOsImplementations(_container);
		}

		public static void Register<T>(T instance) where T : class => _container.Register<T>(instance);

		public static void RegisterAsSingleton<T>(T instance) where T : class
			=> _container.Register<T>(instance).AsSingleton();

		private static void TestRegistrations(ILogger logger = null)
		{
			// The container builds MainDatabaseSession itself and shares that one instance.
			_container.Register<MainDatabaseSession>().AsSingleton();

			if (logger != null)
			{
				_container.Register<ILogger>(logger);
			}

			RegisterOsImplementations(_container);
		}

		private static void BaseTestRegistrations()
		{
			_container.Register<MainDatabaseSession>().AsSingleton();

			RegisterOsImplementations(_container);
		}


		private static void RegisterOsImplementations(TinyIoCContainer container)
		{
			// Only assemblies already loaded whose full name starts with "Dalrotix" are scanned,
			// so builders in assemblies not yet loaded are missed.
			var allAssemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.StartsWith("Dalrotix"));
			var baseType = typeof(Machine.IMachineInformationBuilder);
			var subTypes = allAssemblies.SelectMany(s => s.GetTypes()).Where(p => baseType.IsAssignableFrom(p) && p.IsClass);

			// Registering the types together lets ResolveAll return one instance of each builder
			// found.
			_container.RegisterMultiple<Machine.IMachineInformationBuilder>(subTypes);
		}


	}
}

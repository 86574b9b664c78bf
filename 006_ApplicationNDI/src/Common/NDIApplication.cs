using System;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Application.NDI.Common.Services;
using Microsoft.Extensions.Logging;

namespace Application.NDI.Common
{
    /// <summary>
    /// The program's generic host. Build registers each class of the program by what it is: ISingletonService and
    /// IAutoInitSingletonService classes as one instance; ApplicationSettings classes as one instance, loaded from their
    /// file; ITransientService classes, view models and views as a new instance for each request. Logging goes to the
    /// LogSink. The single instances are created before Build returns (so the work they start, such as the GPU probe,
    /// is under way before a window asks for it), and the IAutoInitSingletonService ones are initialised.
    /// </summary>
    public static class NDIApplication
    {
        public static IHost Host { get; private set; }

        public static IHost Build()
        {
            var builder = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
            var logSink = new LogSink();
            builder.Logging.AddProvider(logSink);
            builder.Services.AddSingleton(logSink);
            var types = ProgramTypes();
            foreach (var type in types)
            {
                if (typeof(ISingletonService).IsAssignableFrom(type) || typeof(IAutoInitSingletonService).IsAssignableFrom(type))
                {
                    builder.Services.AddSingleton(type);
                }
                else if (typeof(ApplicationSettings).IsAssignableFrom(type))
                {
                    builder.Services.AddSingleton(type, services => services.GetRequiredService<ApplicationSettingsService>().Load(type));
                }
                else if (typeof(ITransientService).IsAssignableFrom(type) || typeof(BaseViewModel).IsAssignableFrom(type)
                    || type.GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IBaseView<>)))
                {
                    builder.Services.AddTransient(type);
                }
            }
            Host = builder.Build();
            foreach (var type in types.Where(x => typeof(ISingletonService).IsAssignableFrom(x) || typeof(IAutoInitSingletonService).IsAssignableFrom(x)))
            {
                (Host.Services.GetRequiredService(type) as IAutoInitSingletonService)?.Init();
            }
            return Host;
        }

        /// <summary>The program's concrete classes; those that cannot load here (windows, where WPF does not run) are left out.</summary>
        private static Type[] ProgramTypes()
        {
            Type[] types;
            try
            {
                types = typeof(NDIApplication).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }
            return types.Where(x => x != null && x.IsClass && !x.IsAbstract && !x.IsGenericTypeDefinition).ToArray();
        }
    }
}

using System;
using Microsoft.Extensions.DependencyInjection;

namespace Application.NDI.Common.Services
{
    /// <summary>Loads and saves the program's ApplicationSettings instances.</summary>
    public sealed class ApplicationSettingsService : ISingletonService
    {
        private readonly IServiceProvider m_services;

        public ApplicationSettingsService(IServiceProvider services)
        {
            m_services = services;
        }

        /// <summary>Writes the program's instance of T to its file.</summary>
        public void Save<T>() where T : ApplicationSettings => m_services.GetRequiredService<T>().Save();

        public ApplicationSettings Load(Type type) => ApplicationSettings.Load(type);
    }
}

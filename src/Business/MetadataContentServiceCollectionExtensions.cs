using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Metadata.Business
{
    public static class MetadataContentServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the content components; nothing in this library needs more than the collection back.
        /// </summary>
        public static IServiceCollection RegisterMetadataContentComponents(this IServiceCollection services, IConfiguration configuration)
        {
            return services;
        }
    }
}

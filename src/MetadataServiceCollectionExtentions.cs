/*
 * Registers the metadata stack in the service collection: cache and metadata content components, a
 * pooled SQL Server DbContext, the cached metaclass repository, and the service. The connection
 * string comes from the "MetadataDBSettings" section, or from "DbSettings" when that is absent or
 * blank.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Framework.Cache.Integrations;
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.Business.Configs;
using GALREVAN.Metadata.BusinessSqlServer.Implementations;
using GALREVAN.Metadata.DbSqlServer;

namespace GALREVAN.Metadata.BusinessSqlServer
{
    public static class MetadataServiceCollectionExtentions
    {
        public static IServiceCollection RegisterMetadataSqlServerDbServiceComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.RegisterCacheComponents(configuration);
            services.RegisterMetadataContentComponents(configuration);

            var dbSettings = configuration.GetSection(nameof(MetadataDBSettings)).Get<MetadataDBSettings>();

            // If can not get DB settings from MetadataDBSettings, load from DbSettings
            if (dbSettings == null || string.IsNullOrWhiteSpace(dbSettings.ConnectionString))
            {
                dbSettings = configuration.GetSection("DbSettings").Get<MetadataDBSettings>();
            }

            // The pool keeps up to 1024 reusable context instances, and the options lambda reads
            // dbSettings captured above.
            services.AddDbContextPool<MetadataSqlServerDbContext>(x => x.UseSqlServer(
                dbSettings.ConnectionString), 
                poolSize: 1024);
            // Mapping the interface to the cached subclass sends FindAsync and FindByCodeAsync
            // through per-item caching; a scoped lifetime matches that of the pooled context.
            services.AddScoped<IMetaClassRepository, ParticleCachedMetaClassRepository>();
            services.AddScoped<IMetaClassService, SqlMetaClassService>();

            return services;
        }
    }
}

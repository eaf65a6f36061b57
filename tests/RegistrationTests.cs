/*
 * Checks what the registrations resolve to without connecting to a database. It checks the service
 * and repository types and the context's connection string. That string is taken from
 * MetadataDBSettings and falls back to DbSettings when the setting is missing or blank.
 */
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.BusinessSqlServer;
using GALREVAN.Metadata.BusinessSqlServer.Implementations;
using GALREVAN.Metadata.DbSqlServer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using Xunit;

namespace GALREVAN.Metadata.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// null leaves the key out and " " sets it to whitespace. Both cases must fall back to the
        /// shared string.
        /// </summary>
        [Theory]
        [InlineData("Data Source=localhost;Initial Catalog=Metadata", "Data Source=localhost;Initial Catalog=Metadata")]
        [InlineData(null, "Data Source=localhost;Initial Catalog=Shared")]
        [InlineData(" ", "Data Source=localhost;Initial Catalog=Shared")]
        public void RegistersServicesAndTakesConnectionStringFromSettings(string metadataConnection, string expected)
        {
            // DbSettings is always present, so each case only decides whether MetadataDBSettings
            // is set.
            var settings = new Dictionary<string, string> { ["DbSettings:ConnectionString"] = "Data Source=localhost;Initial Catalog=Shared" };
            if (metadataConnection != null)
            {
                settings["MetadataDBSettings:ConnectionString"] = metadataConnection;
            }

            var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            using var provider = new ServiceCollection().RegisterMetadataSqlServerDbServiceComponents(configuration).BuildServiceProvider();
            using var scope = provider.CreateScope();

            Assert.IsType<SqlMetaClassService>(scope.ServiceProvider.GetRequiredService<IMetaClassService>());
            Assert.IsType<ParticleCachedMetaClassRepository>(scope.ServiceProvider.GetRequiredService<IMetaClassRepository>());
            // Only the start is checked: the resolved string must begin with the configured one
            // followed by ';', whatever comes after it.
            Assert.StartsWith(expected + ";", scope.ServiceProvider.GetRequiredService<MetadataSqlServerDbContext>().Database.GetConnectionString());
        }
    }
}

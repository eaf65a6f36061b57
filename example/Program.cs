/*
 * Saves three meta classes for a new application id, lists them, reads one search page, finds one
 * class by code, deletes it and lists again, printing each result. The data lives in an in-memory
 * SQLite database built from MetaClasses.sql. Each step goes through Call, so each step gets its
 * own DI scope.
 */
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.Business.Models;
using GALREVAN.Metadata.BusinessSqlServer;
using GALREVAN.Metadata.DbSqlServer;
using GALREVAN.Metadata.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Stubs.SqlServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Metadata.Example
{
    public static class Program
    {
        public static async Task Main()
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["MetadataDBSettings:ConnectionString"] = "Data Source=localhost;Initial Catalog=Metadata;Integrated Security=true"
            }).Build();
            // The context options added on the next line come after these registrations, so a
            // single resolve of those options returns them rather than any options built from the
            // connection string.
            var services = new ServiceCollection().RegisterMetadataSqlServerDbServiceComponents(configuration);
            // A real SQL Server needs only the connection string above and src/MetaClasses.sql run on it, not this line.
            services.AddSingleton(SqlServerStandIn.CreateOptions<MetadataSqlServerDbContext>("MetaClasses.sql"));
            using var provider = services.BuildServiceProvider();

            // Each operation resolves the service in a new scope, and the scope is disposed when
            // the operation ends, so no scoped object is carried from one operation into the next.
            async Task<T> Call<T>(Func<IMetaClassService, Task<T>> call)
            {
                using var scope = provider.CreateScope();
                return await call(scope.ServiceProvider.GetRequiredService<IMetaClassService>());
            }

            // The codes are sorted so that the printed line does not depend on the order in which
            // rows come back.
            string Codes(IEnumerable<MetaClass> items) => string.Join(", ", items.Select(x => x.Code).OrderBy(x => x));

            var application = Guid.NewGuid();
            var saved = await Call(s => s.SaveAsync(application, new[]
            {
                new MetaClass { Code = "customer", FriendlyName = "Customer", Type = "Form", IsActive = true },
                new MetaClass { Code = "order", FriendlyName = "Order", Type = "Form", IsActive = true },
                new MetaClass { Code = "invoice", FriendlyName = "Invoice", Type = "Report", IsActive = true }
            }));
            Console.WriteLine($"Saved: {Codes(saved)}");
            Console.WriteLine($"Listed: {Codes(await Call(s => s.ListAllAsync(application)))}");
            // All three codes contain "o", so TotalRecords is 3. With two rows a page sorted by
            // Code, page 1 is customer, invoice.
            var page = await Call(s => s.GetAllAsync(application, new MetaClassQueryModel { FullTextSearch = "o", PageSize = 2, Sort = "Code" }));
            Console.WriteLine($"Page 1 of the {page.TotalRecords} that contain \"o\": {string.Join(", ", page.Content.Select(x => x.Code))}");
            var found = await Call(s => s.FindByCodeAsync(application, "invoice"));
            Console.WriteLine($"Found by code: {found.FriendlyName} ({found.Type}), id {found.Id}");
            var deleted = await Call(s => s.DeleteAsync(application, found.Id));
            Console.WriteLine($"Deleted: {deleted.Code}");
            // With invoice deleted, this list shows customer, order.
            Console.WriteLine($"Listed: {Codes(await Call(s => s.ListAllAsync(application)))}");
        }
    }
}

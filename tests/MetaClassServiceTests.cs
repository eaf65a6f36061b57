/*
 * Tests each IMetaClassService operation end to end. Every test builds a provider from the real
 * registrations plus an in-memory SQLite database made from MetaClasses.sql, saves rows through
 * the service, then checks results with helpers that turn pages and lists into strings of codes.
 * xUnit makes a new class instance for each test, so each test gets its own database.
 */
using GALREVAN.Framework.Common;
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
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace GALREVAN.Metadata.Tests
{
    /// <summary>
    /// Each job through IMetaClassService, wired as a host wires it, on the SQL Server stand-in.
    /// </summary>
    public class MetaClassServiceTests
    {
        /// <summary>
        /// This field is static, so every test uses the same application id, and the separate
        /// databases keep each test's rows apart.
        /// </summary>
        private static readonly Guid App = Guid.NewGuid();
        private readonly ServiceProvider _provider;

        public MetaClassServiceTests()
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["MetadataDBSettings:ConnectionString"] = "Data Source=localhost;Initial Catalog=Metadata"
            }).Build();
            _provider = new ServiceCollection()
                .RegisterMetadataSqlServerDbServiceComponents(configuration)
                .AddSingleton(SqlServerStandIn.CreateOptions<MetadataSqlServerDbContext>("MetaClasses.sql"))
                .BuildServiceProvider();
        }

        /// <summary>
        /// Each operation gets its own scope, so a later read cannot see state that an earlier
        /// write left in scoped objects.
        /// </summary>
        private async Task<T> Call<T>(Func<IMetaClassService, Task<T>> call)
        {
            using var scope = _provider.CreateScope();
            return await call(scope.ServiceProvider.GetRequiredService<IMetaClassService>());
        }

        private static MetaClass New(string code, string name, string type = "Form", bool active = true)
        {
            return new MetaClass { Code = code, FriendlyName = name, Type = type, IsActive = active, Description = $"{name} class" };
        }

        /// <summary>
        /// Saves five rows in one call and returns them in that order, which the tests index: [0]
        /// alpha, [1] beta (Grid), [2] gamma (inactive), [3] delta (Grid), [4] omega.
        /// </summary>
        private async Task<IEnumerable<MetaClass>> Seed()
        {
            return await Call(s => s.SaveAsync(App, new[]
            {
                New("alpha", "Alpha"), New("beta", "Beta", "Grid"), New("gamma", "Gamma", active: false), New("delta", "Delta", "Grid"), New("omega", "Omega")
            }));
        }

        /// <summary>
        /// Renders a page as total:codes in the returned order, for example "5:beta,delta".
        /// </summary>
        private async Task<string> Page(MetaClassQueryModel query)
        {
            var page = await Call(s => s.GetAllAsync(App, query));
            return $"{page.TotalRecords}:{string.Join(",", page.Content.Select(x => x.Code))}";
        }

        private async Task<string> ListAll(Guid applicationId)
        {
            return string.Join(",", (await Call(s => s.ListAllAsync(applicationId))).Select(x => x.Code).OrderBy(x => x));
        }

        [Fact]
        public async Task SaveAddsUpdatesByIdOrCodeAndRestoresDeletedRows()
        {
            // The Id must equal the MD5-based Guid of the string "form".
            var form = await Call(s => s.SaveAsync(App, New("form", "Form")));
            Assert.Equal(GuidUtils.GenerateGuidFromString("form"), form.Id);
            await Call(s => s.SaveAsync(App, new[] { New("grid", "Grid"), New("list", "List") }));

            // This has the same Id but a new code, so the save must update the form row rather
            // than add one, and MetaFields must survive the trip through MetaFieldsJson.
            var byId = New("form2", "Form by id");
            byId.Id = form.Id;
            byId.MetaFields = new JsonArray("title");
            await Call(s => s.SaveAsync(App, byId));
            // With no Id, the existing grid row is found by its code and renamed.
            await Call(s => s.SaveAsync(App, New("grid", "Grid by code")));
            // Deleting list and saving it again must bring back one row, not add a second, so
            // three rows remain.
            await Call(s => s.DeleteByCodeAsync(App, "list"));
            await Call(s => s.SaveAsync(App, New("list", "List again")));

            var all = (await Call(s => s.ListAllAsync(App))).OrderBy(x => x.Code).ToList();
            // Sorted by code, form (or form2) comes before grid and list, so all[0] is the row
            // that was saved by id.
            Assert.Equal(new[] { "Form by id", "Grid by code", "List again" }, all.Select(x => x.FriendlyName));
            Assert.Equal(form.Id, all[0].Id);
            Assert.Equal("title", all[0].MetaFields[0].GetValue<string>());
        }

        [Fact]
        public async Task ListsOneApplicationAndSeesEachWrite()
        {
            var other = Guid.NewGuid();
            var saved = (await Seed()).ToList();
            // This has the same code as App's alpha, and so the same Id, but it belongs to a
            // different application.
            await Call(s => s.SaveAsync(other, New("alpha", "Other alpha")));

            // Inactive gamma is listed as well, so ListAll does not filter on IsActive.
            Assert.Equal("alpha,beta,delta,gamma,omega", await ListAll(App));
            Assert.Equal("alpha", await ListAll(other));
            // The random id matches no row and is left out.
            var byIds = await Call(s => s.ListByIdsAsync(App, new[] { saved[1].Id, saved[4].Id, Guid.NewGuid() }));
            Assert.Equal(new[] { "beta", "omega" }, byIds.Select(x => x.Code).OrderBy(x => x));

            // A save made after a list must show up in the next list of that application.
            await Call(s => s.SaveAsync(other, New("zeta", "Zeta")));
            Assert.Equal("alpha,zeta", await ListAll(other));
        }

        [Fact]
        public async Task PagesAndSorts()
        {
            await Seed();

            // The default order puts inactive gamma first, then the others by code. Page 2 of size
            // 2 is rows 3 and 4, which are beta and delta.
            Assert.Equal("5:beta,delta", await Page(new MetaClassQueryModel { PageSize = 2, CurrentPage = 2 }));
            Assert.Equal("5:gamma,alpha,beta,delta,omega", await Page(new MetaClassQueryModel()));
            Assert.Equal("5:omega,gamma", await Page(new MetaClassQueryModel { PageSize = 2, Sort = "-Code" }));
            // -Type puts the Grid rows first, FriendlyName puts Beta before Delta and starts the
            // Form rows with Alpha. The field that holds ';' must neither change the result nor
            // break the query.
            Assert.Equal("5:beta,delta,alpha", await Page(new MetaClassQueryModel { PageSize = 3, Sort = "-Type, FriendlyName,Code;DROP" }));
        }

        [Fact]
        public async Task FiltersAndSearches()
        {
            var saved = (await Seed()).ToList();

            Assert.Equal("2:beta,delta", await Page(new MetaClassQueryModel { Type = "Grid" }));
            Assert.Equal("2:alpha,omega", await Page(new MetaClassQueryModel { Codes = new List<string> { "omega", "alpha" } }));
            Assert.Equal("1:beta", await Page(new MetaClassQueryModel { ListId = new List<Guid> { saved[1].Id } }));
            Assert.Equal("1:gamma", await Page(new MetaClassQueryModel { Name = "amm" }));
            // Search ignores case, so "MEG" finds Omega.
            Assert.Equal("1:omega", await Page(new MetaClassQueryModel { FullTextSearch = "MEG" }));
            Assert.Equal("2:alpha,delta", await Page(new MetaClassQueryModel { ListTextSearch = new List<string> { "alp", "del" } }));
            // Name "ta" alone matches beta and delta, and with FullTextSearch "del" both
            // conditions must hold, which leaves delta.
            Assert.Equal("1:delta", await Page(new MetaClassQueryModel { Name = "ta", FullTextSearch = "del" }));
        }

        [Fact]
        public async Task FindsByIdAndCodeAndSeesEachWrite()
        {
            var saved = (await Seed()).ToList();

            Assert.Equal("alpha", (await Call(s => s.FindAsync(App, saved[0].Id))).Code);
            Assert.Equal("beta", (await Call(s => s.FindAsync(App, saved[1].Id))).Code);
            Assert.Equal("Gamma", (await Call(s => s.FindByCodeAsync(App, "gamma"))).FriendlyName);
            Assert.Equal("Delta", (await Call(s => s.FindByCodeAsync(App, "delta"))).FriendlyName);
            Assert.Equal("alpha,beta,delta,gamma,omega", await ListAll(App));

            // Saving by code renames alpha, and the next find by id must show the new name rather
            // than an earlier read.
            await Call(s => s.SaveAsync(App, New("alpha", "Renamed")));
            Assert.Equal("Renamed", (await Call(s => s.FindAsync(App, saved[0].Id))).FriendlyName);
            await Call(s => s.DeleteAsync(App, saved[1].Id));
            Assert.Null(await Call(s => s.FindAsync(App, saved[1].Id)));
        }

        [Fact]
        public async Task DeletesSoftlyByIdManyAndCode()
        {
            var saved = (await Seed()).ToList();

            await Call(s => s.DeleteAsync(App, saved[0].Id));
            Assert.Null(await Call(s => s.FindAsync(App, saved[0].Id)));
            var error = await Assert.ThrowsAsync<ArgumentException>(() => Call(s => s.DeleteAsync(App, saved[0].Id)));
            Assert.Equal("MetaClassNotFound", error.Message);

            var many = await Call(s => s.DeleteManyAsync(App, new[] { saved[1].Id, saved[2].Id }));
            Assert.Equal(2, many.Count);
            await Call(s => s.DeleteByCodeAsync(App, "delta"));
            Assert.Null(await Call(s => s.FindByCodeAsync(App, "delta")));
            // beta and gamma went with DeleteMany and alpha and delta were deleted one at a time,
            // which leaves only omega.
            Assert.Equal("omega", await ListAll(App));
        }
    }
}

/*
 * Looks up one metaclass by id or by code within an application, caching each result under its own
 * key. On a cache miss it runs a parameterized SQL query through Dapper that skips soft-deleted
 * rows. It overrides the base class's two lookups, which scan the whole cached list, and inherits
 * everything else, including saving, deleting and the key builders. Because the base DeleteAsync
 * calls the virtual FindAsync, deletes by id also go through this per-id cache.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.DbSqlServer;
using GALREVAN.Metadata.Entities;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GALREVAN.Metadata.BusinessSqlServer.Implementations
{
    public class ParticleCachedMetaClassRepository : SqlMetaClassRepository, IMetaClassRepository
    {
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Kept here as well because the base class holds its own copies in private fields.
        /// </summary>
        private readonly MetadataSqlServerDbContext _dataContext;

        public ParticleCachedMetaClassRepository(MetadataSqlServerDbContext dataContext, ICacheService cacheService) : base(dataContext, cacheService)
        {
            _dataContext = dataContext;
            _cacheService = cacheService;
        }

        public override async Task<MetaClass> FindAsync(Guid applicationId, Guid id)
        {
            // Id lookups use keys of the form "MetaClass-{applicationId}-Id-{id}", built by the
            // base overload.
            var cacheKey = BuildCacheKey(applicationId, id);
            // The result is stored under its own key, under the prefix that InvalidCache clears.
            return await _cacheService.GetOrCreate(cacheKey, async () => await FindWithoutCacheAsync(applicationId, id));
        }

        /// <summary>
        ///     Get metaclass by Id without cache.
        /// </summary>
        public async Task<MetaClass> FindWithoutCacheAsync(Guid applicationId, Guid id)
        {
            var selectSql = $@"
SELECT {BuildSelectAllColumns()}
FROM {MetaClassTableName} 
WHERE 
    [Id] = @Id AND 
    [ApplicationId] = @ApplicationId AND
    [IsDeleted] = 0
";
            // Dapper binds the Id and ApplicationId properties of the anonymous object to @Id and
            // @ApplicationId; with no matching row the result is null.
            return await _dataContext.Database.GetDbConnection().QueryFirstOrDefaultAsync<MetaClass>(selectSql,
                new
                {
                    Id = id,
                    ApplicationId = applicationId
                });
        }

        public override async Task<MetaClass> FindByCodeAsync(Guid applicationId, string code)
        {
            // The key has the form "MetaClass-{applicationId}-Code-{code}", so the same code in
            // two applications never shares an entry.
            var cacheKey = BuildCacheKey(applicationId, code);
            // Uses its own key too, under the prefix that InvalidCache clears.
            return await _cacheService.GetOrCreate(cacheKey, async () => await FindByCodeWithoutCacheAsync(applicationId, code));
        }

        /// <summary>
        ///     Get metaclass by Constant Type code without cache.
        /// </summary>
        public async Task<MetaClass> FindByCodeWithoutCacheAsync(Guid applicationId, string code)
        {
            var selectSql = $@"
SELECT {BuildSelectAllColumns()}
FROM {MetaClassTableName} 
WHERE 
    [Code] = @Code AND 
    [ApplicationId] = @ApplicationId AND 
    [IsDeleted] = 0
";
        // Same query shape as the id lookup, filtered on [Code]; if several live rows share a
        // code, the first row returned wins.
        return await _dataContext.Database.GetDbConnection().QueryFirstOrDefaultAsync<MetaClass>(selectSql,
            new
            {
                Code = code,
                ApplicationId = applicationId
            });
        }
    }
}

/*
 * Stores and reads metaclasses in SQL Server, one application at a time. Reads start from
 * ListAllAsync, which caches the whole list that the ListAllMetaClasses stored procedure returns;
 * lookups by id or code and batch reads filter that list in memory. GetAllAsync builds a
 * parameterized WHERE clause and a sort string, asks SQL only for the ids on the page, then takes
 * the full objects from the cached list. Writes go through the EF Core context and delete by
 * setting IsDeleted. Each write ends with InvalidCache so that the next read reloads.
 */
using Dapper;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.Business.Extensions;
using GALREVAN.Metadata.Business.Models;
using GALREVAN.Metadata.DbSqlServer;
using GALREVAN.Metadata.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GALREVAN.Metadata.BusinessSqlServer.Implementations
{
    /// <summary>
    ///     Provide methods for CRUD Metadata in SqlServer database.
    /// </summary>
    public class SqlMetaClassRepository : IMetaClassRepository
    {
        /// <summary>
        /// Every cache key this class builds starts with this prefix.
        /// </summary>
        private const string CachePrefix = "MetaClass-";
        private readonly MetadataSqlServerDbContext _dataContext;
        private readonly ICacheService _cacheService;

        public SqlMetaClassRepository(MetadataSqlServerDbContext dataContext, ICacheService cacheService)
        {
            _dataContext = dataContext;
            _cacheService = cacheService;
        }

        /// <summary>
        /// Read from the EF model mapping; null when MetaClass is not a mapped entity, which
        /// GetAllAsync turns into an empty string.
        /// </summary>
        protected string MetaClassTableName => _dataContext.Model.FindEntityType(typeof(MetaClass))?.GetTableName();

        /// <summary>
        ///     Get all metaclasses in application with cache mechanism.
        /// </summary>
        public virtual async Task<IEnumerable<MetaClass>> ListAllAsync(Guid applicationId)
        {
            var cacheKey = BuildCacheKey(applicationId);
            // One cache entry per application holds the full list; every in-memory lookup below
            // depends on it.
            return await _cacheService.GetOrCreate(cacheKey, async () => await ListAllWithoutCacheAsync(applicationId));
        }

        /// <summary>
        /// Get all metaclasses in application without cache mechanism.
        /// </summary>
        public virtual async Task<IEnumerable<MetaClass>> ListAllWithoutCacheAsync(Guid applicationId)
        {
            var connection = _dataContext.Database.GetDbConnection();
            // Dapper maps the procedure's result columns onto MetaClass properties by name.
            return await connection.QueryAsync<MetaClass>("ListAllMetaClasses", new
            {
                ApplicationId = applicationId,
            }, commandType: CommandType.StoredProcedure);
        }

        public virtual async Task<IEnumerable<MetaClass>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var allItems = await ListAllAsync(applicationId);
            // The filter is lazy and keeps the order of the cached list, not of ids; duplicate ids
            // add nothing, and ids missing from the list are dropped.
            return allItems.Where(x => ids.Contains(x.Id));
        }

        public virtual async Task<Pagination<MetaClass>> GetAllAsync(Guid applicationId, MetaClassQueryModel queryModel)
        {
            // The defaults are written back into the caller's query model, so with neither value
            // set the caller sees page 1 of 20.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;
            var queryParameters = new Dictionary<string, object>();
            // BuildQueryExpression fills queryParameters with every @-name used in the condition,
            // and both are passed together to the paged query.
            var queryCondition = BuildQueryExpression(applicationId, queryModel, queryParameters);
            var sortExpression = BuildSortExpression(queryModel);

            var table = MetaClassTableName ?? "";

            // SQL pages and counts only Id and ApplicationId; the full rows come from the cache in
            // the next step.
            var paged = await _dataContext.Database.GetDbConnection().GetPagedAsync<MetaClassIdObject>(table,
                selectFieldExpression: "Id, ApplicationId",
                conditionExpression: queryCondition,
                parameters: queryParameters,
                pageNumber: queryModel.CurrentPage.Value,
                itemsPerPage: queryModel.PageSize.Value,
                sortExpression: sortExpression);

            // ListByIdsAsync returns items in cached-list order, which loses the page order from
            // SQL.
            var content = await ListByIdsAsync(applicationId, paged.Content.Select(x => x.Id));

            // Re-applying the same sort expression in memory restores the page order, while the
            // totals and page numbers come from the SQL result.
            return new Pagination<MetaClass>(content.AsQueryable().ApplySorting(sortExpression)
                , paged.TotalRecords
                , paged.CurrentPage
                , paged.PageSize);
        }
        public virtual async Task<MetaClass> FindAsync(Guid applicationId, Guid id)
        {
            // Linear scan of the cached list; ParticleCachedMetaClassRepository replaces this with
            // a single-row query.
            var items = await ListAllAsync(applicationId);
            return items.FirstOrDefault(x => x.Id == id);
        }
        public virtual async Task<MetaClass> FindByCodeAsync(Guid applicationId, string code)
        {
            var items = await ListAllAsync(applicationId);
            return items.FirstOrDefault(x => x.Code == code);
        }

        public virtual async Task<MetaClass> DeleteAsync(Guid applicationId, Guid id)
        {
            // FindAsync is virtual, so the object may come from the cache or from Dapper, and the
            // context is not tracking it.
            var metaClassUpdate = await FindAsync(applicationId, id);

            if (metaClassUpdate == null)
            {
                throw new ArgumentException("MetaClassNotFound");
            }

            metaClassUpdate.IsDeleted = true;
            // Update attaches the untracked instance and marks it modified so that
            // SaveChangesAsync writes the IsDeleted flag.
            _dataContext.MetaClasses.Update(metaClassUpdate);
            await _dataContext.SaveChangesAsync();

            // The cache is cleared only after the save succeeds; if SaveChangesAsync throws, the
            // cached data is left as it was.
            await InvalidCache(applicationId);

            return metaClassUpdate;
        }

        public virtual async Task<List<MetaClass>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds)
        {
            // The query stays lazy: ForEach, UpdateRange and ToList each re-run the filter over
            // the cached list. Ids that are not found are skipped, and an empty array saves
            // nothing but still clears the cache.
            var metaClasses = (await ListAllAsync(applicationId))
                .Where(x => deleteIds.Contains(x.Id));

            metaClasses.ForEach(c => c.IsDeleted = true);
            _dataContext.MetaClasses.UpdateRange(metaClasses);
            await _dataContext.SaveChangesAsync();

            await InvalidCache(applicationId);
            return metaClasses.ToList();
        }

        public async Task<MetaClass> DeleteByCodeAsync(Guid applicationId, string code)
        {
            // Unlike DeleteAsync, this reads straight from the database through a tracked query,
            // and rows that are already deleted count as not found.
            var metaClassUpdate = await _dataContext.MetaClasses.FirstOrDefaultAsync(x => x.Code == code && x.ApplicationId == applicationId && !x.IsDeleted);

            if (metaClassUpdate == null)
            {
                throw new ArgumentException("MetaClassNotFound");
            }

            metaClassUpdate.IsDeleted = true;
            _dataContext.MetaClasses.Update(metaClassUpdate);
            await _dataContext.SaveChangesAsync();

            await InvalidCache(applicationId);

            return metaClassUpdate;
        }

        public virtual async Task<MetaClass> SaveAsync(Guid applicationId, MetaClass metaClass)
        {
            // The batch overload adds exactly one result per input, so this returns the saved or
            // created instance.
            return (await SaveAsync(applicationId, new[] { metaClass })).FirstOrDefault();
        }

        /// <summary>
        /// Each item is matched and staged in turn, then all are written with one SaveChangesAsync
        /// and the cache is cleared once.
        /// </summary>
        public virtual async Task<IEnumerable<MetaClass>> SaveAsync(Guid applicationId, IEnumerable<MetaClass> metaClasses)
        {
            var updated = new List<MetaClass>();
            foreach (var metaClass in metaClasses)
            {
                MetaClass currentMetaClass = null;
                // The id match is untracked and has no IsDeleted filter, so a soft-deleted row can
                // be found and revived.
                if (metaClass.Id != Guid.Empty)
                    currentMetaClass = await _dataContext.MetaClasses.AsNoTracking().FirstOrDefaultAsync(x => x.Id == metaClass.Id && x.ApplicationId == applicationId);
                // Falls back to a tracked lookup by code when the id is empty or unknown.
                if (currentMetaClass == null && !string.IsNullOrEmpty(metaClass.Code))
                    currentMetaClass = await _dataContext.MetaClasses.FirstOrDefaultAsync(x => x.Code == metaClass.Code && x.ApplicationId == applicationId);

                // Only the fields listed here are copied, so values such as CreatedOnDate keep
                // what the database holds; saving always clears IsDeleted.
                if (currentMetaClass != null)
                {
                    currentMetaClass.Type = metaClass.Type;
                    currentMetaClass.Code = metaClass.Code;
                    currentMetaClass.Description = metaClass.Description;
                    currentMetaClass.FriendlyName = metaClass.FriendlyName;
                    currentMetaClass.MetadataProvider = metaClass.MetadataProvider;
                    currentMetaClass.MetaFields = metaClass.MetaFields;
                    currentMetaClass.IsActive = metaClass.IsActive;
                    currentMetaClass.ApplicationId = applicationId;
                    currentMetaClass.IsDeleted = false;

                    currentMetaClass.LastModifiedOnDate = System.DateTime.UtcNow;

                    // Needed for the untracked copy from the id lookup, which the context would
                    // otherwise not save.
                    _dataContext.MetaClasses.Update(currentMetaClass);
                    updated.Add(currentMetaClass);
                }
                else
                {
                    // Auto generate Id
                    metaClass.Id = GuidUtils.GenerateGuidFromString(metaClass.Code);
                    metaClass.ApplicationId = applicationId;
                    metaClass.CreatedOnDate = metaClass.LastModifiedOnDate = System.DateTime.UtcNow;
                    metaClass.IsDeleted = false;

                    _dataContext.MetaClasses.Add(metaClass);
                    updated.Add(metaClass);
                }
            }
            await _dataContext.SaveChangesAsync();
            await InvalidCache(applicationId);
            return updated;
        }

        protected virtual string BuildQueryExpression(Guid applicationId, MetaClassQueryModel queryModel, Dictionary<string, object> conditionParameters)
        {
            // Every query is limited to the application and to rows that are not deleted;
            // parameter names include the "@" sign.
            var condition = "[ApplicationId]=@ApplicationId ";
            conditionParameters.TryAdd("@ApplicationId", applicationId);

            // Add special condition
            condition += " AND [IsDeleted]=0 ";

            if (queryModel.Id.HasValue)
            {
                condition += " AND [Id]=@Id ";
                conditionParameters.TryAdd("@Id", queryModel.Id);
            }

            if (!string.IsNullOrEmpty(queryModel.Type))
            {
                condition += " AND [Type]=@Type ";
                conditionParameters.TryAdd("@Type", queryModel.Type);
            }

            // With Codes ["A","B"], paramString becomes ",@Code0,@Code1", Substring drops the
            // leading comma, and the clause reads " AND ([Code] IN (@Code0,@Code1))".
            if (queryModel.Codes != null && queryModel.Codes.Any())
            {
                var paramString = string.Empty;
                for (int index = 0; index < queryModel.Codes.Count(); index++)
                {
                    paramString += $",@Code{index}";
                    conditionParameters.TryAdd($"@Code{index}", queryModel.Codes.ElementAt(index));
                }
                condition += $" AND ([Code] IN ({paramString.Substring(1, paramString.Length - 1)}))";
            }

            // Name, FullTextSearch and ListTextSearch each add their own OR group, and the groups
            // are joined with AND.
            if (!string.IsNullOrEmpty(queryModel.Name))
            {
                var expression = BuildSearchExpression(new List<string> { queryModel.Name }, conditionParameters);
                condition += $" AND ({expression})";
            }

            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                var expression = BuildSearchExpression(new List<string> { queryModel.FullTextSearch }, conditionParameters);
                condition += $" AND ({expression})";
            }

            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                var expression = BuildSearchExpression(queryModel.ListTextSearch, conditionParameters);
                condition += $" AND ({expression})";
            }

            // Built the same way as the Codes list, with parameters @ListId0, @ListId1 and so on.
            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                var paramString = string.Empty;
                for (int index = 0; index < queryModel.ListId.Count(); index++)
                {
                    paramString += $",@ListId{index}";
                    conditionParameters.TryAdd($"@ListId{index}", queryModel.ListId.ElementAt(index));
                }
                condition += $" AND ([Id] IN ({paramString.Substring(1, paramString.Length - 1)})) ";
            }

            return condition;
        }

        /// <summary>
        /// Precondition: at least one keyword is passed, because with none the empty expression
        /// makes Substring(3, -3) throw ArgumentOutOfRangeException.
        /// </summary>
        protected virtual string BuildSearchExpression(IEnumerable<string> keywords, Dictionary<string, object> conditionParameters)
        {
            var expression = string.Empty;

            // Each keyword is matched against these three columns.
            string[] keywordsColumn = new string[]
            {
                nameof(MetaClass.Code),
                nameof(MetaClass.FriendlyName),
                nameof(MetaClass.Description)
            };

            for (int index = 0; index < keywords.Count(); index++)
            {
                // Parameter names are numbered by the count of parameters so far, so Name,
                // FullTextSearch and ListTextSearch never share a name.
                var paramName = $"@ListTextSearch{conditionParameters.Count}";
                // If only @ApplicationId is in the dictionary so far, the first keyword gets
                // "@ListTextSearch1", and each later keyword gets the next number as the count
                // grows.
                expression += " OR" + keywordsColumn.BuildContainsQueryString(paramName);
                conditionParameters.TryAdd(paramName, keywords.ElementAt(index));
            }

            // Removes the leading " OR" so that the keyword groups are joined only by OR.
            expression = expression.Substring(3, expression.Length - 3);

            return expression;
        }

        protected virtual string BuildSortExpression(MetaClassQueryModel queryModel)
        {
            // An empty sort or "-LastModifiedOnDate" falls back to "+IsActive,+FriendlyName".
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                return $"+{nameof(MetaClass.IsActive)},+{nameof(MetaClass.FriendlyName)}";
            }

            // Any other sort input is passed through QueryUtils.FormatSortInput.
            return QueryUtils.FormatSortInput(queryModel.Sort);
        }

        public virtual async Task InvalidCache(Guid applicationId)
        {
            var cacheKey = BuildCacheKey(applicationId);
            var cacheMasterKey = BuildCacheMasterKey();

            // Removes the application's list key, then the key "MetaClass-*".
            await _cacheService.Remove(cacheKey);
            await _cacheService.Remove(cacheMasterKey);
        }

        public virtual string BuildCacheKey(Guid applicationId)
        {
            // For example "MetaClass-" followed by the application GUID.
            return $"{CachePrefix}{applicationId}";
        }

        /// <summary>
        /// One key per code in an application, under the same prefix as the list.
        /// </summary>
        public virtual string BuildCacheKey(Guid applicationId, string code)
        {
            // For code "X" this gives "MetaClass-{applicationId}-Code-X".
            return $"{CachePrefix}{applicationId}-Code-{code}";
        }

        /// <summary>
        /// One key per id in an application, under the same prefix as the list.
        /// </summary>
        public virtual string BuildCacheKey(Guid applicationId, Guid id)
        {
            return $"{CachePrefix}{applicationId}-Id-{id}";
        }

        public virtual string BuildCacheMasterKey()
        {
            return $"{CachePrefix}*";
        }

        public virtual string BuildSelectAllColumns()
        {
            // The subclass's Dapper queries use this column list, so each name has to match a
            // MetaClass property for it to be filled.
            return @$"
[Id]
      ,[LastModifiedOnDate]
      ,[CreatedOnDate]
      ,[Code]
      ,[FriendlyName]
      ,[Description]
      ,[MetadataProvider]
      ,[ApplicationId]
      ,[CreatedByUserId]
      ,[IsActive]
      ,[LastModifiedByUserId]
      ,[MetaFieldsJson]
      ,[IsDeleted]
      ,[Type]
      ,[Order]
";
        }
    }
}

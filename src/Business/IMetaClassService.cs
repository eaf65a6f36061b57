/*
 * Declares the meta class operations that callers resolve from DI. The tests exercise each one
 * through this interface, and the registered SqlMetaClassService hands each one to
 * IMetaClassRepository.
 */
using GALREVAN.Framework;
using GALREVAN.Metadata.Business.Models;
using GALREVAN.Metadata.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Metadata.Business
{
    /// <summary>
    /// The meta class operations that callers use.
    /// </summary>
    public interface IMetaClassService
    {
        Task<IEnumerable<MetaClass>> ListAllAsync(Guid applicationId);
        Task<IEnumerable<MetaClass>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);
        /// <summary>
        /// The tests expect the query filters to combine: Name "ta" together with FullTextSearch
        /// "del" returns only delta.
        /// </summary>
        Task<Pagination<MetaClass>> GetAllAsync(Guid applicationId, MetaClassQueryModel queryModel);
        Task<MetaClass> FindAsync(Guid applicationId, Guid id);
        Task<MetaClass> FindByCodeAsync(Guid applicationId, string code);
        Task<MetaClass> SaveAsync(Guid applicationId, MetaClass metaClass);
        Task<IEnumerable<MetaClass>> SaveAsync(Guid applicationId, IEnumerable<MetaClass> metaClasses);
        Task<MetaClass> DeleteAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Returns the rows it deleted, so two ids give a list of two.
        /// </summary>
        Task<List<MetaClass>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds);
        Task<MetaClass> DeleteByCodeAsync(Guid applicationId, string code);
    }
}

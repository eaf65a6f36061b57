/*
 * Implements IMetaClassService by passing each call, with the same arguments, to the injected
 * IMetaClassRepository and returning its task. It adds no checks, caching or mapping of its own,
 * so everything a caller sees comes from the repository.
 */
using GALREVAN.Framework;
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.Business.Models;
using GALREVAN.Metadata.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Metadata.BusinessSqlServer.Implementations
{
    /// <summary>
    ///     Hands each meta class operation on to the repository.
    /// </summary>
    public class SqlMetaClassService : IMetaClassService
    {
        private readonly IMetaClassRepository _repository;

        /// <summary>
        /// Created by DI. RegistrationTests expects this type when IMetaClassService is resolved.
        /// </summary>
        public SqlMetaClassService(IMetaClassRepository repository)
        {
            _repository = repository;
        }

        public Task<IEnumerable<MetaClass>> ListAllAsync(Guid applicationId) => _repository.ListAllAsync(applicationId);

        public Task<IEnumerable<MetaClass>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids) => _repository.ListByIdsAsync(applicationId, ids);

        public Task<Pagination<MetaClass>> GetAllAsync(Guid applicationId, MetaClassQueryModel queryModel) => _repository.GetAllAsync(applicationId, queryModel);

        public Task<MetaClass> FindAsync(Guid applicationId, Guid id) => _repository.FindAsync(applicationId, id);

        public Task<MetaClass> FindByCodeAsync(Guid applicationId, string code) => _repository.FindByCodeAsync(applicationId, code);

        /// <summary>
        /// A class that carries an Id updates that row, and one without an Id is matched by Code,
        /// as the save test expects.
        /// </summary>
        public Task<MetaClass> SaveAsync(Guid applicationId, MetaClass metaClass) => _repository.SaveAsync(applicationId, metaClass);

        public Task<IEnumerable<MetaClass>> SaveAsync(Guid applicationId, IEnumerable<MetaClass> metaClasses) => _repository.SaveAsync(applicationId, metaClasses);

        /// <summary>
        /// The task is returned without being awaited, so an ArgumentException that the repository
        /// raises for an unknown id reaches the caller as it was thrown, which the delete test
        /// checks.
        /// </summary>
        public Task<MetaClass> DeleteAsync(Guid applicationId, Guid id) => _repository.DeleteAsync(applicationId, id);

        public Task<List<MetaClass>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds) => _repository.DeleteManyAsync(applicationId, deleteIds);

        public Task<MetaClass> DeleteByCodeAsync(Guid applicationId, string code) => _repository.DeleteByCodeAsync(applicationId, code);
    }
}

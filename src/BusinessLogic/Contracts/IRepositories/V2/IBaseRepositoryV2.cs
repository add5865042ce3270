/*
 * Declares the data-access contract that the V2 repositories share, for entities derived from
 * BaseEntityV2: lookup by id or filter, inserts, updates, upserts, deletes, counts, existence
 * checks and raw bulk writes. Filters come either as LINQ expressions or as MongoDB driver
 * FilterDefinition objects. Most operations have both a synchronous and a Task-returning form.
 * ICryptosRepository and ILogSalesRepositoryV2 build on it.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Driver;
using WelbeRex.Core.Infrastructure.Domain.V2;

namespace WelbeRex.Core.Infrastructure.BusinessLogic.Contracts.IRepositories.V2
{
    public interface IBaseRepositoryV2<TEntity> where TEntity : BaseEntityV2
    {
        TEntity Find(string id);
        Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> filter);
        Task<TEntity> GetFirstOrDefaultAsync(FilterDefinition<TEntity> filter);
        bool Update(TEntity model);
        Task<bool> UpdateAsync(TEntity model);
        Task UpsertOneAsync(Expression<Func<TEntity, bool>> filter, TEntity model);
        void Add(TEntity model);
        void Add(IEnumerable<TEntity> models);
        Task AddAsync(TEntity model);
        Task AddAsync(IEnumerable<TEntity> models, bool isOrdered = true);
        bool Delete(string id);
        Task<bool> DeleteAsync(string id);
        Task DeleteManyAsync(IEnumerable<string> ids);
        Task DeleteAllAsync(Expression<Func<TEntity, bool>> filter);
        IEnumerable<TEntity> GetAll();
        IEnumerable<TEntity> GetAll(Expression<Func<TEntity, bool>> filter);
        /// <summary>
        /// Returns the driver's IFindFluent rather than a list, so the query has not run yet and a
        /// caller can still chain Skip, Limit or a projection before executing it.
        /// </summary>
        IFindFluent<TEntity, TEntity> GetAllAndSortRaw(FilterDefinition<TEntity> filter, string sortField, string direction);
        Task<List<TEntity>> GetAllAsync();
        Task<List<TEntity>> GetAllAsync(Expression<Func<TEntity, bool>> filter);
        Task<List<TEntity>> GetAllAsync(FilterDefinition<TEntity> filter);
        Task<bool> AnyAsync();
        Task<bool> AnyAsync(Expression<Func<TEntity, bool>> filter);
        Task<long> CountAsync();
        Task WriteAsync(IList<WriteModel<TEntity>> models, bool isOrdered);
    }
}

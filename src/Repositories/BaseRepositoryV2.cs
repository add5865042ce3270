/*
 * Provides a generic repository over one collection, which the constructor fetches once from the
 * context and every member shares. Lookups, updates and deletes by key filter on Id, and the other
 * members pass the caller's filters straight to the driver. Bulk insert, bulk delete and bulk
 * write all go through BatchActionAsync, which splits the list into chunks of 1000 and runs up to
 * ten chunks at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.BusinessLogic.Contracts.IRepositories.V2;
using WelbeRex.Core.Infrastructure.Domain.V2;
using Dasync.Collections;
using MongoDB.Driver;

namespace WelbeRex.Core.Infrastructure.DocumentDB.Repositories
{
    public abstract class BaseRepositoryV2<TEntity> : IBaseRepositoryV2<TEntity> where TEntity : BaseEntityV2
    {
        protected IMongoCollection<TEntity> Collection { get; }

        protected BaseRepositoryV2(IDocumentDBContext documentDbContext)
        {
            Collection = documentDbContext.DbSet<TEntity>();            
        }

        protected SortDefinition<TEntity> GetSortDefinition(string field, string dir)
        {
            // Any direction other than exactly "asc", including null or "ASC", sorts descending.
            return dir == "asc"
                ? Builders<TEntity>.Sort.Ascending(field)
                : Builders<TEntity>.Sort.Descending(field);
        }

        public TEntity Find(string id)
        {
            var filter = Builders<TEntity>.Filter.Eq(entity => entity.Id, id);
            return Collection.Find(filter).FirstOrDefault();
        }
        public Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> filter)
        {
            return Collection.Find(filter).FirstOrDefaultAsync();
        }

        public bool Update(TEntity model)
        {
            var filter = Builders<TEntity>.Filter.Eq(entity => entity.Id, model.Id);            
            // FindOneAndReplace returns the matched document, or null when no document has this
            // Id, so false means nothing was replaced.
            var updatedModel = Collection.FindOneAndReplace(filter, model);
            return updatedModel != null;
        }

        public async Task<bool> UpdateAsync(TEntity model)
        {
            var filter = Builders<TEntity>.Filter.Eq(entity => entity.Id, model.Id);
            var updatedModel = await Collection.FindOneAndReplaceAsync(filter, model);
            return updatedModel != null;
        }

        public Task UpsertOneAsync(Expression<Func<TEntity, bool>> filter, TEntity model)
        {
            // With IsUpsert set, the model is inserted when the filter matches nothing.
            return Collection.ReplaceOneAsync(filter, model, new ReplaceOptions { IsUpsert = true });
        }

        public void Add(TEntity model)
        {
            Collection.InsertOne(model);
        }

        public void Add(IEnumerable<TEntity> models)
        {
            Collection.InsertMany(models);
        }

        public async Task AddAsync(TEntity model)
        {
            await Collection.InsertOneAsync(model);
        }

        public Task AddAsync(IEnumerable<TEntity> models, bool isOrdered = true)
        {
            // The sequence is copied to a list once, so its count and batch slices stay stable;
            // isOrdered goes both to the driver and to the failure handling in BatchActionAsync.
            return BatchActionAsync(models.ToList(), isOrdered, batch => Collection.InsertManyAsync(batch, new InsertManyOptions { IsOrdered = isOrdered }));
        }

        public bool Delete(string id)
        {
            var filter = Builders<TEntity>.Filter.Eq(entity => entity.Id, id);
            var deletedModel = Collection.FindOneAndDelete(filter);
            return deletedModel != null;
        }

        public async Task<bool> DeleteAsync(string id)
        {
            var filter = Builders<TEntity>.Filter.Eq(entity => entity.Id, id);
            var deletedModel = await Collection.FindOneAndDeleteAsync(filter);
            return deletedModel != null;
        }

        public Task DeleteManyAsync(IEnumerable<string> ids)
        {
            // Each batch of up to 1000 ids becomes one $in filter, and ordered mode means the
            // first failing batch's exception is rethrown rather than collected.
            return BatchActionAsync(ids.ToList(), true, batch => Collection.DeleteManyAsync(Builders<TEntity>.Filter.In(entity => entity.Id, batch)));
        }

        public IEnumerable<TEntity> GetAll()
        {
            return Collection.Find(FilterDefinition<TEntity>.Empty).ToList();
        }

        public IEnumerable<TEntity> GetAll(Expression<Func<TEntity, bool>> filter)
        {
            return Collection.Find(filter).ToList();
        }

        public IFindFluent<TEntity, TEntity> GetAllAndSortRaw(FilterDefinition<TEntity> filter, string sortField, string direction)
        {
            if (string.IsNullOrEmpty(sortField))
            {
                return Collection.Find(filter);
            }

            // Descending is the default and is swapped for ascending only when direction equals
            // "asc"; an empty sortField has already returned the query unsorted.
            var sort = Builders<TEntity>.Sort.Descending(sortField);
            if (direction == "asc")
            {
                sort = Builders<TEntity>.Sort.Ascending(sortField);
            }
            return Collection.Find(filter).Sort(sort);

        }

        public Task<List<TEntity>> GetAllAsync()
        {
            return Collection.Find(FilterDefinition<TEntity>.Empty).ToListAsync();
        }

        public Task<List<TEntity>> GetAllAsync(Expression<Func<TEntity, bool>> filter)
        {
            return Collection.Find(filter).ToListAsync();
        }

        public Task<List<TEntity>> GetAllAsync(FilterDefinition<TEntity> filter)
        {
            return Collection.Find(filter).ToListAsync();
        }

        public Task DeleteAllAsync(Expression<Func<TEntity, bool>> filter)
        {
            return Collection.DeleteManyAsync(filter);
        }

        public Task<bool> AnyAsync()
        {
            return Collection.Find(FilterDefinition<TEntity>.Empty).AnyAsync();
        }

        public Task<bool> AnyAsync(Expression<Func<TEntity, bool>> filter)
        {
            return Collection.Find(filter).AnyAsync();
        }

        public Task<long> CountAsync()
        {
            // The count is an estimate taken from collection metadata, and it applies no filter.
            return Collection.EstimatedDocumentCountAsync();
        }

        public Task WriteAsync(IList<WriteModel<TEntity>> models, bool isOrdered)
        {
            return BatchActionAsync(models, isOrdered, batch => Collection.BulkWriteAsync(batch, new BulkWriteOptions { IsOrdered = isOrdered }));
        }

        private const int BatchSize = 1000;
        /// <summary>
        /// Returns at once for an empty list, so action is never called with an empty batch.
        /// </summary>
        public static async Task BatchActionAsync<T>(IList<T> models, bool isOrdered, Func<IList<T>, Task> action)
        {
            if (!models.Any())
            {
                return;
            }

            // For example, 2500 models give Ceiling(2.5) = 3 batches: items 0-999, 1000-1999 and
            // 2000-2499.
            var totalIterations = (int)Math.Ceiling(models.Count / (double)BatchSize);
            var exceptions = new List<Exception>();

            // Up to ten batches run concurrently, so batches can finish in any order whatever
            // isOrdered says; isOrdered only governs each driver call and how failures are
            // handled.
            await Enumerable.Range(0, totalIterations).ParallelForEachAsync(async i =>
            {
                var batch = models.Skip(i * BatchSize).Take(BatchSize).ToList();
                try
                {
                    await action(batch);
                }
                catch (Exception e)
                {
                    // In ordered mode the first failure is rethrown from its batch; otherwise it
                    // is recorded and the remaining batches still run.
                    if (isOrdered)
                    {
                        throw;
                    }
                    // The lock is needed because batches add to the shared list from concurrent
                    // tasks.
                    lock (exceptions)
                    {
                        exceptions.Add(e);
                    }
                }
            }, 10);

            if (exceptions.Any())
            {
                // Collected failures surface as one Exception whose message joins the text of each
                // exception, one per line.
                throw new Exception(string.Join(Environment.NewLine, exceptions));
            }
        }

        public Task<TEntity> GetFirstOrDefaultAsync(FilterDefinition<TEntity> filter)
        {
            return Collection.Find(filter).FirstOrDefaultAsync();
        }
    }
}

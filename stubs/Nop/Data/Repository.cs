// Stand-in for part of nopCommerce (the host): the entity repository, kept in memory, written from the plug-in's calls.
using System.Linq.Expressions;
using Nop.Core;

namespace Nop.Data;

public interface IRepository<TEntity> where TEntity : BaseEntity
{
    IQueryable<TEntity> Table { get; }
    Task<TEntity> GetByIdAsync(int? id);
    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);
    Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);
    Task InsertAsync(TEntity entity);
    Task InsertAsync(IList<TEntity> entities);
    Task UpdateAsync(TEntity entity);
    Task DeleteAsync(TEntity entity);
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}

/// <summary>One list per entity type (register it as a singleton); Table is a snapshot of the rows</summary>
public class InMemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly List<TEntity> _rows = new();
    private int _lastId;

    public IQueryable<TEntity> Table
    {
        get { lock (_rows) return _rows.ToList().AsQueryable(); }
    }

    public Task<TEntity> GetByIdAsync(int? id)
    {
        lock (_rows)
            return Task.FromResult(id > 0 ? _rows.FirstOrDefault(row => row.Id == id) : null);
    }

    public Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
    {
        lock (_rows)
        {
            var byId = _rows.ToDictionary(row => row.Id);
            IList<TEntity> found = (ids ?? []).Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            return Task.FromResult(found);
        }
    }

    public Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null)
    {
        IList<TEntity> rows = (func == null ? Table : func(Table)).ToList();
        return Task.FromResult(rows);
    }

    /// <summary>Stores the entity under the next Id (a given Id that is still free is kept)</summary>
    public Task InsertAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        lock (_rows)
        {
            if (entity.Id <= 0 || _rows.Any(row => row.Id == entity.Id))
                entity.Id = _lastId + 1;
            _lastId = Math.Max(_lastId, entity.Id);
            _rows.Add(entity);
        }

        return Task.CompletedTask;
    }

    public async Task InsertAsync(IList<TEntity> entities)
    {
        foreach (var entity in entities)
            await InsertAsync(entity);
    }

    public Task UpdateAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        lock (_rows)
        {
            var index = _rows.FindIndex(row => row.Id == entity.Id);
            if (index < 0)
                throw new NopException($"{typeof(TEntity).Name} {entity.Id} does not exist.");
            _rows[index] = entity;
        }

        return Task.CompletedTask;
    }

    public Task DeleteAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        lock (_rows)
            _rows.RemoveAll(row => row.Id == entity.Id);

        return Task.CompletedTask;
    }

    public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        var match = predicate.Compile();
        lock (_rows)
            return Task.FromResult(_rows.RemoveAll(row => match(row)));
    }
}

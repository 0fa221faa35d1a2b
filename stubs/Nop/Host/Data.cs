// Stand-in for nopCommerce's Nop.Data repository and the host-only entities (settings, locale resources,
// generic attributes, log, customer-address mapping): every table is a list in memory, one per process.
using Nop.Core;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);
        Task InsertAsync(TEntity entity);
        Task UpdateAsync(TEntity entity);
        Task DeleteAsync(TEntity entity);
        Task<int> DeleteAsync(Func<TEntity, bool> predicate);
    }

    /// <summary>A table in memory; a snapshot is taken for each query.</summary>
    public class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly List<TEntity> _items = new();
        private readonly object _lock = new();
        private int _lastId;

        /// <summary>
        /// Each read copies the list but not the entities, so objects handed out are the stored
        /// ones and changing a field changes the table even without UpdateAsync, unlike
        /// nopCommerce, whose queries load new objects from the database.
        /// </summary>
        public IQueryable<TEntity> Table
        {
            get
            {
                lock (_lock)
                    return _items.ToList().AsQueryable();
            }
        }

        public Task<TEntity> GetByIdAsync(int? id)
        {
            lock (_lock)
                return Task.FromResult(id is > 0 ? _items.FirstOrDefault(e => e.Id == id) : null);
        }

        public Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null)
        {
            var query = Table;
            return Task.FromResult<IList<TEntity>>((func == null ? query : func(query)).ToList());
        }

        /// <summary>
        /// No entity-inserted event is published, while nopCommerce's repository publishes one by
        /// default.
        /// </summary>
        public Task InsertAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_lock)
            {
                entity.Id = ++_lastId;
                _items.Add(entity);
            }
            return Task.CompletedTask;
        }

        public Task UpdateAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_lock)
            {
                var index = _items.FindIndex(e => e.Id == entity.Id);
                if (index >= 0)
                    _items[index] = entity;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The row is always removed, while nopCommerce only sets the Deleted flag of
        /// soft-deletable entities.
        /// </summary>
        public Task DeleteAsync(TEntity entity)
        {
            lock (_lock)
                _items.RemoveAll(e => e.Id == entity.Id);
            return Task.CompletedTask;
        }

        public Task<int> DeleteAsync(Func<TEntity, bool> predicate)
        {
            lock (_lock)
                return Task.FromResult(_items.RemoveAll(e => predicate(e)));
        }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
        public DateTime? CreatedOrUpdatedDateUTC { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class CustomerAddressMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int AddressId { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel
    {
        Debug = 10,
        Information = 20,
        Warning = 30,
        Error = 40,
        Fatal = 50
    }

    public class Log : BaseEntity
    {
        public LogLevel LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

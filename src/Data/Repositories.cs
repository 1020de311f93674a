/*
 * Loads and writes entities through short-lived contexts from a context factory, so nothing stays
 * tracked between calls. The root source makes one repository source per root id: its root is that
 * id's row, and its child repositories reach every row of their type. Reads come back untracked
 * and hold only the lists that a query includes. Updates re-read the stored row and copy values
 * onto it, and deletes run straight in the database, relying on the cascades configured in the
 * model. The context maps every DTO-valued property to a JSON text column.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Text.Json;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Queries;
using Microsoft.EntityFrameworkCore;

namespace Melmedex.Artemis.Data.Contracts.Queries
{
    /// <summary>Shapes the query of a lookup, for example with the related entities to load.</summary>
    public delegate IQueryable<T> Query<T>(IQueryable<T> query);
}

namespace Melmedex.Artemis.Data.Contracts.Repositories
{
    /// <summary>The entities of one type.</summary>
    public interface IRepository<T> where T : ArtemisEntity
    {
        bool TryGetOne(Guid id, out T entity, Query<T> query = null);
        Task Create(T entity);
        Task Update(T entity);
        Task Delete(T entity);
    }

    /// <summary>One root entity, and the repositories of the entities below it.</summary>
    public interface IRepositorySource<TRoot> : IRepository<TRoot> where TRoot : ArtemisEntity
    {
        TRoot GetRoot(Query<TRoot> query = null);
        IRepository<T> GetRepository<T>() where T : ArtemisEntity;
    }

    public interface IRootRepositorySource
    {
        bool Initialized<T>(Guid id) where T : ArtemisEntity;
        bool TryGetSource<T>(Guid id, out IRepositorySource<T> source) where T : ArtemisEntity;
        IRepositorySource<T> GetSource<T>(Guid id) where T : ArtemisEntity;
        Task DeleteSource<T>(IRepositorySource<T> source) where T : ArtemisEntity;
        IEnumerable<Guid> GetIds<T>() where T : ArtemisEntity;
    }

    /// <summary>
    /// Disconnected store: every call uses a context of its own, so no entity handed out is tracked.
    /// </summary>
    public class Repository<T>(IDbContextFactory<ArtemisDbContext> factory) : IRepository<T> where T : ArtemisEntity
    {
        protected readonly IDbContextFactory<ArtemisDbContext> Factory = factory;

        public bool TryGetOne(Guid id, out T entity, Query<T> query = null)
        {
            using var db = Factory.CreateDbContext();
            var set = db.Set<T>().AsNoTracking();
            // The query shapes the untracked set first, for example to include lists; with no
            // query a plain lookup by id runs and the lists stay empty. A miss gives null and
            // false.
            entity = (query?.Invoke(set) ?? set).FirstOrDefault(e => e.Id == id);
            return entity != null;
        }

        /// <summary>Inserts the entity with the new entities it holds; empty ids are generated.</summary>
        public async Task Create(T entity)
        {
            using var db = Factory.CreateDbContext();
            // Add walks the object graph, so new child entities held in the lists are inserted
            // with the parent and linked to it.
            db.Add(entity);
            await db.SaveChangesAsync();
        }

        /// <summary>Writes the entity's own values, and links to it every stored entity that its lists hold.</summary>
        public async Task Update(T entity)
        {
            using var db = Factory.CreateDbContext();
            // FirstAsync throws when no row has this id, so Update needs an existing row.
            var stored = db.Entry(await db.Set<T>().FirstAsync(e => e.Id == entity.Id));
            // SetValues copies scalar properties only, including the JSON-converted definition;
            // the lists are not touched by it.
            stored.CurrentValues.SetValues(entity);
            // For each collection navigation, each child in the given entity's list is loaded by
            // id and its foreign key set to this entity, so a child stored under another parent
            // moves here. Stored children absent from the list keep their link. The key is a
            // shadow property, reached through the navigation metadata by the name of its single
            // column.
            foreach (var list in stored.Metadata.GetNavigations().Where(navigation => navigation.IsCollection))
                foreach (ArtemisEntity child in (IEnumerable)list.PropertyInfo.GetValue(entity))
                    db.Entry(await db.FindAsync(list.TargetEntityType.ClrType, child.Id))
                        .Property(list.ForeignKey.Properties[0].Name).CurrentValue = entity.Id;
            await db.SaveChangesAsync();
        }

        /// <summary>Removes this one row; what hangs below it goes by the database's cascade.</summary>
        public async Task Delete(T entity)
        {
            using var db = Factory.CreateDbContext();
            // ExecuteDeleteAsync issues the delete in the database without loading or tracking
            // anything, and only the entity's Id is used. Related settings, regions and conditions
            // go by the cascade set in OnModelCreating.
            await db.Set<T>().Where(e => e.Id == entity.Id).ExecuteDeleteAsync();
        }
    }

    public class RepositorySource<TRoot>(IDbContextFactory<ArtemisDbContext> factory, Guid id)
        : Repository<TRoot>(factory), IRepositorySource<TRoot> where TRoot : ArtemisEntity
    {
        /// <summary>
        /// Null when no row with this source's id exists.
        /// </summary>
        public TRoot GetRoot(Query<TRoot> query = null) => TryGetOne(id, out var root, query) ? root : null;

        /// <summary>
        /// Not limited to the root: the repository sees every row of T, so callers check membership
        /// through the root.
        /// </summary>
        public IRepository<T> GetRepository<T>() where T : ArtemisEntity => new Repository<T>(Factory);
    }

    public class RootRepositorySource(IDbContextFactory<ArtemisDbContext> factory) : IRootRepositorySource
    {
        public bool Initialized<T>(Guid id) where T : ArtemisEntity => TryGetSource<T>(id, out _);

        public bool TryGetSource<T>(Guid id, out IRepositorySource<T> source) where T : ArtemisEntity
        {
            source = GetSource<T>(id);
            // source is assigned even when false is returned; the existence test is one untracked
            // load of the root without includes.
            return source.GetRoot() != null;
        }

        public IRepositorySource<T> GetSource<T>(Guid id) where T : ArtemisEntity => new RepositorySource<T>(factory, id);

        /// <summary>
        /// The root must exist, because its Id is read from the loaded root; its children go with
        /// it by cascade.
        /// </summary>
        public Task DeleteSource<T>(IRepositorySource<T> source) where T : ArtemisEntity => source.Delete(source.GetRoot());

        public IEnumerable<Guid> GetIds<T>() where T : ArtemisEntity
        {
            using var db = factory.CreateDbContext();
            // ToList runs the query before the context is disposed; a deferred query would fail
            // once the context is gone.
            return db.Set<T>().Select(e => e.Id).ToList();
        }
    }

    /// <summary>The database: each DTO is stored as JSON text of its declared type, children go with their parent.</summary>
    public class ArtemisDbContext(DbContextOptions<ArtemisDbContext> options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder model)
        {
            // Each DTO-valued property becomes one text column, so it is stored and loaded with
            // its row and needs no include.
            Json(model, (ArtemisSimulationEntity e) => e.Definition);
            Json(model, (ArtemisSettingEntity e) => e.Definition);
            Json(model, (ArtemisPhysicsRegionEntity e) => e.Definition);
            Json(model, (ArtemisPhysicsConditionEntity e) => e.Definition);
            Json(model, (ArtemisSolveOperationEntity e) => e.Operation);
            Json(model, (ArtemisSolveOperationEntity e) => e.Result);
            // WithOne without an inverse navigation gives the child a shadow foreign key, which
            // Update reaches through the navigation metadata.
            model.Entity<ArtemisSimulationEntity>().HasMany(e => e.Settings).WithOne().OnDelete(DeleteBehavior.Cascade);
            model.Entity<ArtemisSimulationEntity>().HasMany(e => e.PhysicsRegions).WithOne().OnDelete(DeleteBehavior.Cascade);
            model.Entity<ArtemisPhysicsRegionEntity>().HasMany(e => e.Objects).WithOne().OnDelete(DeleteBehavior.Cascade);
        }

        /// <summary>
        /// Serialization uses the declared type TValue, so for a polymorphic base such as
        /// ArtemisSimulationOptionsDto the $type discriminator is written and read back, restoring
        /// for example a ThermalSimulationOptionsDto. The null options are cast because an
        /// expression tree cannot leave out optional arguments and the overload must be picked.
        /// </summary>
        private static void Json<TEntity, TValue>(ModelBuilder model, Expression<Func<TEntity, TValue>> property) where TEntity : class =>
            model.Entity<TEntity>().Property(property).HasConversion(
                value => JsonSerializer.Serialize(value, (JsonSerializerOptions)null),
                text => JsonSerializer.Deserialize<TValue>(text, (JsonSerializerOptions)null));
    }
}

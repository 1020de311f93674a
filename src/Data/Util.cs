/*
 * Extension helpers that reach a simulation's child repositories and add the includes that
 * repository queries take. Each Include helper returns the query with one list added.
 * GetSimulationView combines them into one load of a simulation with its settings, its regions and
 * each region's conditions, and gives null when the simulation does not exist.
 */
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Melmedex.Artemis.Data.Contracts.Util
{
    /// <summary>The repositories below a simulation, and the includes of the queries.</summary>
    public static class RepositoryUtil
    {
        /// <summary>
        /// The repository spans every region row, whatever simulation it belongs to; a lookup
        /// through it says nothing about membership, which must be checked through the simulation.
        /// </summary>
        public static IRepository<ArtemisPhysicsRegionEntity> GetPhysicsRegionRepo(this IRepositorySource<ArtemisSimulationEntity> source) =>
            source.GetRepository<ArtemisPhysicsRegionEntity>();

        public static IRepository<ArtemisPhysicsConditionEntity> GetPhysicsConditionRepo(this IRepositorySource<ArtemisSimulationEntity> source) =>
            source.GetRepository<ArtemisPhysicsConditionEntity>();

        public static IRepository<ArtemisSettingEntity> GetSettingsRepo(this IRepositorySource<ArtemisSimulationEntity> source) =>
            source.GetRepository<ArtemisSettingEntity>();

        /// <summary>The definition is a column of its row, so it always loads.</summary>
        public static IQueryable<T> IncludeDefinition<T>(this IQueryable<T> query) where T : ArtemisEntity => query;

        /// <summary>The options are the simulation's definition, which always loads.</summary>
        public static IQueryable<ArtemisSimulationEntity> IncludeSimulationOptions(this IQueryable<ArtemisSimulationEntity> query) => query;

        /// <summary>
        /// Each helper adds one level for its own entity type: IncludeObjects works on a region
        /// query and cannot follow IncludePhysicsRegions on a simulation query, which is why the
        /// full view uses Include with ThenInclude.
        /// </summary>
        public static IQueryable<ArtemisSimulationEntity> IncludeSettings(this IQueryable<ArtemisSimulationEntity> query) =>
            query.Include(simulation => simulation.Settings);

        public static IQueryable<ArtemisSimulationEntity> IncludePhysicsRegions(this IQueryable<ArtemisSimulationEntity> query) =>
            query.Include(simulation => simulation.PhysicsRegions);

        public static IQueryable<ArtemisPhysicsRegionEntity> IncludeObjects(this IQueryable<ArtemisPhysicsRegionEntity> query) =>
            query.Include(region => region.Objects);

        /// <summary>The simulation with its settings, its regions and their conditions.</summary>
        public static ArtemisSimulationEntity GetSimulationView(IRootRepositorySource repositories, Guid simulationId) =>
            repositories.GetSource<ArtemisSimulationEntity>(simulationId).GetRoot(query =>
                query.IncludeSettings().Include(simulation => simulation.PhysicsRegions).ThenInclude(region => region.Objects));
    }
}

/*
 * Resolves the route ids of a simulation, one of its physics regions and one condition of that
 * region into loaded entities for controllers to act on. Each lookup checks the level above first.
 * It stops at the first miss with a short error text and leaves targets null. The condition lookup
 * reuses the region lookup, adding an include of the region's conditions, and then searches those
 * conditions in memory. It copies the repository source and entities into its own result, so a
 * caller can keep writing through the same simulation source.
 */
using Melmedex.Artemis.Contracts.Data;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Queries;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Data.Contracts.Util;
using Microsoft.AspNetCore.Mvc;

namespace Melmedex.Artemis.Services.Contracts.Controllers
{
    /// <summary>Base of the controllers that manage one kind of DTO.</summary>
    public abstract class DtoControllerBase<TDto> : ControllerBase where TDto : ArtemisDto
    {
    }
}

namespace Melmedex.Artemis.Services.Contracts.Util
{
    public static class ControllerUtil
    {
        /// <summary>
        /// Carries the found entities together with the simulation's repository source, which a
        /// caller needs to reach the region and condition repositories for writes.
        /// </summary>
        public class PhysicsRegionQueryResultSet
        {
            public IRepositorySource<ArtemisSimulationEntity> SimulationRepository { get; set; }
            public ArtemisSimulationEntity Simulation { get; set; }
            public ArtemisPhysicsRegionEntity PhysicsRegion { get; set; }
        }

        public class PhysicsConditionQueryResultSet : PhysicsRegionQueryResultSet
        {
            /// <summary>
            /// The condition found among PhysicsRegion.Objects, the same instance as the one held
            /// in that list.
            /// </summary>
            public ArtemisPhysicsConditionEntity Object { get; set; }
        }

        /// <summary>Finds the simulation with its regions, and the region, loaded with regionQuery, that it holds.</summary>
        public static bool TryGetPhysicsRegionInSimulation(IRootRepositorySource repositories, Guid simulationId, Guid physicsRegionId,
            out string error, out PhysicsRegionQueryResultSet targets, Query<ArtemisPhysicsRegionEntity> regionQuery = null)
        {
            targets = null;
            // TryGetSource loads the root once only to test that it exists; on a miss error is set
            // and targets stays null.
            if (!repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var simulationRepository))
            {
                error = "Simulation does not exist";
                return false;
            }
            // A second load, this time with the regions, so that region membership can be checked
            // against this simulation.
            var simulation = simulationRepository.GetRoot(q => q.IncludePhysicsRegions());
            // The region repository covers every stored region, not only this simulation's, so the
            // membership test must come first; without it a region id of another simulation would
            // be accepted. The short-circuit also skips the region query when the id is not in the
            // list.
            if (!simulation.PhysicsRegions.Any(region => region.Id == physicsRegionId)
                || !simulationRepository.GetPhysicsRegionRepo().TryGetOne(physicsRegionId, out var physicsRegion, regionQuery))
            {
                error = "Physics Region does not exist";
                return false;
            }
            error = null;
            // Simulation holds its regions without their conditions, while PhysicsRegion is a
            // separate load shaped by regionQuery.
            targets = new PhysicsRegionQueryResultSet { SimulationRepository = simulationRepository, Simulation = simulation, PhysicsRegion = physicsRegion };
            return true;
        }

        /// <summary>Finds the region as above, with its conditions, and the condition that it holds.</summary>
        public static bool TryGetPhysicsConditionInPhysicsRegion(IRootRepositorySource repositories, Guid simulationId, Guid physicsRegionId,
            Guid objectId, out string error, out PhysicsConditionQueryResultSet targets)
        {
            targets = null;
            // IncludeObjects is required: entities come back untracked and without their lists, so
            // without it Objects stays its initial empty list and every condition lookup misses.
            // On failure the inner call has already set error.
            if (!TryGetPhysicsRegionInSimulation(repositories, simulationId, physicsRegionId, out error, out var regionTargets, q => q.IncludeObjects()))
                return false;
            // Searched in memory among the loaded conditions, so only a condition that belongs to
            // this region can match.
            var condition = regionTargets.PhysicsRegion.Objects.FirstOrDefault(entity => entity.Id == objectId);
            if (condition == null)
            {
                error = "Physics Condition does not exist";
                return false;
            }
            // error was already set to null by the successful region lookup.
            targets = new PhysicsConditionQueryResultSet
            {
                SimulationRepository = regionTargets.SimulationRepository, Simulation = regionTargets.Simulation,
                PhysicsRegion = regionTargets.PhysicsRegion, Object = condition
            };
            return true;
        }
    }
}

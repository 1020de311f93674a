/*
 * Exposes create, replace, delete, fetch and list operations over HTTP for the physics regions
 * that belong to one simulation. Each request first resolves the simulation's repository source
 * from the root source by the route's simulation id. From that source it reaches the physics
 * region repository and the simulation root entity, whose PhysicsRegions list links regions to the
 * simulation. Writes keep both sides in step: creation stores the region before linking it, and
 * deletion unlinks it, removes its physics conditions, then deletes the region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data.Objects;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Data.Contracts.Util;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Services.Contracts.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;

// ReSharper disable InconsistentNaming

namespace Melmedex.Artemis.Services.Physics.Controllers.PhysicsRegion
{
    [ApiController]
    [ApiConventionType(typeof(DefaultApiConventions))]
    [Route("simulations/{simulationId}/physicsregions")]
    public class PhysicsRegionController : ControllerBase
    {
        /// <summary>
        /// Root source from which each simulation's repository source is looked up by simulation
        /// id.
        /// </summary>
        private readonly IRootRepositorySource _repositories;
        /// <summary>
        /// Rule set that incoming region DTOs must pass before any repository is touched.
        /// </summary>
        private readonly IDtoValidatorCollection _validators;

        public PhysicsRegionController(
            IDtoValidatorCollection validators,
            IRootRepositorySource repositories)
        {
            _validators = validators;
            _repositories = repositories;
        }

        /// <summary>
        /// Returns false with a BadRequest carrying the failed rule messages, or true with a null
        /// result, so callers can return the result directly on failure.
        /// </summary>
        private bool AcceptPhysicsRegion(PhysicsRegionDto dto, out ActionResult result)
        {
            if (!_validators.Accept(dto, out IEnumerable<RuleResult> messages))
            {
                result = BadRequest(messages);
                return false;
            }

            result = null;
            return true;
        }

        [HttpPost]
        public async Task<ActionResult> PostAsync(Guid simulationId, PhysicsRegionDto dto)
        {
            // The null fallback keeps a response non-null even if the helper reports failure
            // without setting a result.
            if (!AcceptPhysicsRegion(dto, out ActionResult result))
                return result ?? BadRequest();

            if (!_repositories.TryGetSource(simulationId,
                out IRepositorySource<ArtemisSimulationEntity> simulationRepository))
                return BadRequest("Simulation does not exist");

            var regions = simulationRepository.GetPhysicsRegionRepo();

            // Ids must be unique per simulation; an existing region with the DTO's ObjectId
            // rejects the post before anything is written.
            if (regions.TryGetOne(dto.ObjectId, out _))
                return BadRequest("Physics Region already exists");
            var region = new ArtemisPhysicsRegionEntity {Id = dto.ObjectId, Definition = dto};

            // The region is stored first so that the simulation update below links an entity that
            // already exists.
            await regions.Create(region);

            // Loads the root with its regions included, so adding to the list keeps the existing
            // links.
            var simulation = simulationRepository.GetRoot(t => t.IncludePhysicsRegions());
            simulation.PhysicsRegions.Add(region);
            await simulationRepository.Update(simulation);

            // The location is the current request URL plus the new id, or the local fallback
            // address outside an HTTP request.
            return Created(new Uri($"{GetControllerUri(simulationId)}/{dto.ObjectId}"), dto.ObjectId);
        }

        [HttpPut("{physicsRegionId}")]
        public async Task<ActionResult> PutAsync(Guid simulationId, Guid physicsRegionId, PhysicsRegionDto dto)
        {
            // An empty ObjectId is filled from the route, so a body with Guid.Empty and route id X
            // is stored as X; only a different non-empty id is rejected.
            if (dto.ObjectId != Guid.Empty && dto.ObjectId != physicsRegionId)
                return BadRequest("Physics region ID mismatch in DTO");
            dto.ObjectId = physicsRegionId;

            if (!AcceptPhysicsRegion(dto, out ActionResult result))
                return result ?? BadRequest();

            if (!ControllerUtil.TryGetPhysicsRegionInSimulation(_repositories, simulationId, physicsRegionId,
                out string error, out ControllerUtil.PhysicsRegionQueryResultSet targets))
                return BadRequest(error);

            var repo = targets.SimulationRepository.GetPhysicsRegionRepo();
            // The stored definition is replaced as a whole, not merged.
            targets.PhysicsRegion.Definition = dto;
            await repo.Update(targets.PhysicsRegion);

            return Ok(GetControllerUri(simulationId));
        }

        [HttpDelete("{physicsRegionId}")]
        public async Task<ActionResult> DeleteAsync(Guid simulationId, Guid physicsRegionId)
        {
            // Objects are included so the region's physics conditions are loaded for deletion
            // below.
            if (!ControllerUtil.TryGetPhysicsRegionInSimulation(_repositories, simulationId, physicsRegionId,
                out string error, out ControllerUtil.PhysicsRegionQueryResultSet targets,
                data => data.IncludeObjects()))
                return BadRequest(error);


            // Single throws unless the region appears exactly once in the simulation's list.
            var physicsRegion = targets.Simulation.PhysicsRegions.Single(region => region.Id == targets.PhysicsRegion.Id);
            // The simulation is saved only when the removal actually changed its list.
            if (targets.Simulation.PhysicsRegions.Remove(physicsRegion))
                await targets.SimulationRepository.Update(targets.Simulation);

            var conditionRepo = targets.SimulationRepository.GetPhysicsConditionRepo();
            // Conditions are deleted before their region.
            foreach (var physicsCondition in targets.PhysicsRegion.Objects)
                await conditionRepo.Delete(physicsCondition);

            await targets.SimulationRepository.GetPhysicsRegionRepo().Delete(targets.PhysicsRegion);

            return Ok(physicsRegionId);
        }

        [HttpGet("{physicsRegionId}")]
        public async Task<ActionResult<PhysicsRegionDto>> GetAsync(Guid simulationId, Guid physicsRegionId)
        {
            // Definition is included because it is the response body.
            if (!ControllerUtil.TryGetPhysicsRegionInSimulation(_repositories, simulationId, physicsRegionId,
                out string error, out ControllerUtil.PhysicsRegionQueryResultSet targets,
                data => data.IncludeDefinition()))
                return BadRequest(error);

            return Ok(targets.PhysicsRegion.Definition);
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<Guid>>> GetAllAsync(Guid simulationId)
        {
            if (!_repositories.TryGetSource(simulationId,
                out IRepositorySource<ArtemisSimulationEntity> simulationRepository))
                return BadRequest("Simulation does not exist");

            // Returns ids only; a simulation without regions yields an empty list.
            var ids = simulationRepository.GetRoot(t => t.IncludePhysicsRegions())
                .PhysicsRegions.Select(entity => entity.Id).ToList();
            return Ok(ids);
        }

        private string GetControllerUri(Guid simulationId) =>
            Request?.GetEncodedUrl() ?? $"local://simulations/{simulationId}/physicsregions";
    }
}

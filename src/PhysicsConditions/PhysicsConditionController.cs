using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Data.Contracts.Util;
using Melmedex.Artemis.Services.Contracts.Controllers;
using Melmedex.Artemis.Services.Contracts.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Melmedex.Artemis.Services.Physics.Controllers.PhysicsConditions
{
    /// <summary>
    /// Controller for the management of <see cref="PhysicsConditionDto"/> objects, and their persistence to a <see cref="SimulationRepository"/>.
    /// </summary>
    [ApiController]
    [ApiConventionType(typeof(DefaultApiConventions))]
    [Route("simulations/{simulationId}/physicsregions/{physicsRegionId}/physicsconditions")]
    public class PhysicsConditionController : DtoControllerBase<PhysicsConditionDto>
    {
        /// <summary>The source for <see cref="SimulationRepository"/>s.</summary>
        protected readonly IRootRepositorySource Repositories;

        /// <summary>Construction.</summary>
        /// <param name="repositories">The source for <see cref="SimulationRepository"/>s.</param>
        public PhysicsConditionController(IRootRepositorySource repositories)
        {
            Repositories = repositories;
        }

        /// <summary>Check a DTO before executing HTTP requests with it.</summary>
        /// <param name="dto">The DTO provided with the HTTP request.</param>
        /// <param name="result">Specify description of reason for acceptance or rejection of <paramref name="dto"/> in terms of HTTP request parameters.</param>
        protected virtual bool AcceptDto(PhysicsConditionDto dto, out ActionResult result)
        {
            // Accepts every DTO; derived controllers override this to reject, returning the result
            // to send instead.
            result = Ok();
            return true;
        }

        #region API

        /// <summary>HTTP POST method. Implements persistence to the repository of a specified <see cref="PhysicsConditionDto"/> object with randomly-assigned GUID base-identifier.</summary>
        /// <param name="simulationId">Identifier of the simulation in which to search for <paramref name="physicsRegionId"/>.</param>
        /// <param name="physicsRegionId">Identifier of the physics region containing the creation destination.</param>
        /// <param name="dto">The object to persist.</param>
        /// <returns>The task corresponding to asynchronous execution.</returns>
        [HttpPost]
        public async Task<ActionResult> PostAsync(Guid simulationId, Guid physicsRegionId, [FromBody] PhysicsConditionDto dto)
        {
            // Validation runs before any repository lookup, so a rejected DTO causes no reads.
            if (!AcceptDto(dto, out var result)) return result;
            if (!ControllerUtil.TryGetPhysicsRegionInSimulation(Repositories, simulationId, physicsRegionId, out string error, out var targets,
                    data => data.IncludeObjects())) return BadRequest(error);
            var objectRepo = targets.SimulationRepository.GetPhysicsConditionRepo();
            // Creating with an ID already in the store is refused, so POST never overwrites;
            // replacing goes through PUT.
            if (objectRepo.TryGetOne(dto.ObjectId, out _)) return BadRequest("Object already exists");
            var entity = new ArtemisPhysicsConditionEntity {Id = dto.ObjectId, Definition = dto};
            // The entity is stored before being added to the region, so the region never refers to
            // an unsaved condition; if the region update then fails, the condition exists
            // unlisted.
            await objectRepo.Create(entity);
            targets.PhysicsRegion.Objects.Add(entity);
            await targets.SimulationRepository.GetPhysicsRegionRepo().Update(targets.PhysicsRegion);
            // The created address is the collection URL plus the new ID.
            return Created($"{GetControllerUri(simulationId, physicsRegionId)}/{dto.ObjectId}", dto.ObjectId);
        }

        /// <summary>HTTP PUT method. Implements persistence to the repository of a specified <see cref="PhysicsConditionDto"/> object with assigned GUID base-identifier.</summary>
        /// <param name="simulationId">Identifier of the simulation in which to search for <paramref name="physicsRegionId"/>.</param>
        /// <param name="physicsRegionId">Identifier of the physics region containing the creation destination <paramref name="objectId"/>.</param>
        /// <param name="objectId">Identifier of the object to replace.</param>
        /// <param name="dto">The object to persist.</param>
        /// <returns>The task corresponding to asynchronous execution.</returns>
        [HttpPut("{objectId}")]
        public async Task<ActionResult> PutAsync(Guid simulationId, Guid physicsRegionId, Guid objectId, [FromBody] PhysicsConditionDto dto)
        {
            // An empty ID in the body means "take it from the route"; any other ID must match the
            // route, so a client cannot move a condition by editing the body.
            if (dto.ObjectId != Guid.Empty && dto.ObjectId != objectId) return BadRequest("Object ID mismatch in DTO");
            // The route ID is written into the DTO before AcceptDto so checks see the final
            // identifier.
            dto.ObjectId = objectId;
            if (!AcceptDto(dto, out var result)) return result;
            if (!ControllerUtil.TryGetPhysicsConditionInPhysicsRegion(Repositories, simulationId, physicsRegionId, objectId, out string error, out var targets))
                return BadRequest(error);
            // Replacement keeps the stored DTO type; a body of another condition type is rejected
            // instead of changing the entity's kind.
            if (!targets.Object.IsDtoType(dto.GetType())) return BadRequest("Object type mismatch");
            var objectRepo = targets.SimulationRepository.GetPhysicsConditionRepo();
            targets.Object.Definition = dto;
            // Only the condition itself is updated; the region's list holds the same entity, so it
            // needs no rewrite.
            await objectRepo.Update(targets.Object);
            return Ok($"{GetControllerUri(simulationId, physicsRegionId)}/{objectId}");
        }

        /// <summary>HTTP DELETE method. Implements deletion from the repository of the object identified by a specified base-identifier.</summary>
        /// <param name="simulationId">Identifier of the simulation in which to search for <paramref name="physicsRegionId"/>.</param>
        /// <param name="physicsRegionId">Identifier of the region in which to search for <paramref name="objectId"/>.</param>
        /// <param name="objectId">Base-identifier of the object to delete.</param>
        /// <returns>The task corresponding to asynchronous execution.</returns>
        [HttpDelete("{objectId}")]
        public async Task<ActionResult> DeleteAsync(Guid simulationId, Guid physicsRegionId, Guid objectId)
        {
            if (!ControllerUtil.TryGetPhysicsConditionInPhysicsRegion(Repositories, simulationId, physicsRegionId, objectId, out string error, out var targets))
                return NotFound(error);
            // Single throws if the region's list holds no entry with this ID or more than one, so
            // the region must list the condition exactly once for deletion to proceed.
            var objectInRegion = targets.PhysicsRegion.Objects.Single(obj => obj.Id == targets.Object.Id);
            // The region is written back only when removal changed its list, avoiding a needless
            // update.
            if (targets.PhysicsRegion.Objects.Remove(objectInRegion))
                await targets.SimulationRepository.GetPhysicsRegionRepo().Update(targets.PhysicsRegion);
            // The condition is deleted after the region is updated; if the delete fails, the
            // region no longer lists a condition that still exists in the store.
            await targets.SimulationRepository.GetPhysicsConditionRepo().Delete(targets.Object);
            return Ok(objectId);
        }

        /// <summary>HTTP GET method. Returns the individual object matching the given <paramref name="objectId"/> if it exists in the repository.</summary>
        /// <param name="simulationId">Identifier of the simulation in which to search for <paramref name="physicsRegionId"/>.</param>
        /// <param name="physicsRegionId">Identifier of the region in which to search for <paramref name="objectId"/>.</param>
        /// <param name="objectId">Identifier of the object to retrieve.</param>
        /// <returns>The task corresponding to asynchronous execution.</returns>
        [HttpGet("{objectId}")]
        public async Task<ActionResult<PhysicsConditionDto>> GetAsync(Guid simulationId, Guid physicsRegionId, Guid objectId)
        {
            if (!ControllerUtil.TryGetPhysicsConditionInPhysicsRegion(Repositories, simulationId, physicsRegionId, objectId, out string error, out var targets))
                return NotFound(error);
            return Ok(targets.Object.Definition);
        }

        /// <summary>HTTP GET method. Returns identifiers of the objects currently existing in the repository.</summary>
        /// <returns>The task corresponding to asynchronous execution.</returns>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<Guid>>> GetAllAsync(Guid simulationId, Guid physicsRegionId)
        {
            if (!ControllerUtil.TryGetPhysicsRegionInSimulation(Repositories, simulationId, physicsRegionId, out string error, out var targets,
                    data => data.IncludeObjects()))
                return NotFound(error);
            // Lists only the conditions the region refers to, not every condition in the
            // simulation's store.
            var list = targets.PhysicsRegion.Objects.Select(entity => entity.Id).ToList();
            return Ok(list);
        }

        #endregion

        private string GetControllerUri(Guid simulationId, Guid physicsRegionId)
        {
            var path = $"/simulations/{simulationId}/physicsregions/{physicsRegionId}/physicsconditions";
            return Request == null ? $"local:/{path}" : UriHelper.BuildAbsolute(Request.Scheme, Request.Host, Request.PathBase, path);
        }
    }
}

/*
 * Serves HTTP endpoints under a simulation's settings route to list, read and replace the settings
 * linked to that simulation. Each action first resolves a per-simulation repository from the
 * injected repository source and answers 400 when the id is unknown. It then loads the simulation
 * root with its settings included. PUT matches a setting by the posted dto's runtime type, while
 * GET matches by the lowercased last dot-separated segment of the stored type name. The list
 * returns those same segments, so any listed value can be passed back as the type for a single
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Data.Contracts.Util;
using Melmedex.Artemis.Services.Contracts.Controllers;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace Melmedex.Artemis.Services.Physics.Controllers.Settings
{
    [ApiController]
    [ApiConventionType(typeof(DefaultApiConventions))]
    [Route("simulations/{simulationId}/settings")]
    public class SimulationSettingsController : DtoControllerBase<ArtemisSettingDto>
    {
        protected readonly IRootRepositorySource Repositories;

        /// <inheritdoc/>
        public SimulationSettingsController(IRootRepositorySource repositories)
        {
            Repositories = repositories;
        }

        /// <summary>
        /// Hook that PutAsync checks before any lookup; returning false sends the given result as
        /// the response. The base version accepts every dto and sets a result that PutAsync then
        /// ignores.
        /// </summary>
        protected virtual bool AcceptDto(ArtemisSettingDto dto, out ActionResult result)
        {
            result = Ok();
            return true;
        }

        /// <summary>
        /// Updates the matching settings of the Simulation with the properties provided.
        /// </summary>
        /// <param name="simulationId">Id of the Simulation</param>
        /// <param name="dto">Dto to store</param>
        /// <returns>Result containing the URI of the settings resource</returns>
        [HttpPut]
        public async Task<ActionResult> PutAsync(Guid simulationId, [FromBody] ArtemisSettingDto dto)
        {
            if (!AcceptDto(dto, out ActionResult result))
                return result;

            if (!Repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var simulationRepository))
                return BadRequest("Simulation does not exist");

            // Type objects must be exactly equal, so a subclass dto won't match a setting stored
            // for its base type; when several settings share a type, the first one wins.
            var setting = simulationRepository.GetRoot(q => q.IncludeSettings()).Settings.FirstOrDefault(s => s.GetDtoType() == dto.GetType());
            if (setting == null)
                return BadRequest("Settings not compatible with the Simulation");

            var settingsRepo = simulationRepository.GetSettingsRepo();
            // The whole definition is replaced rather than merged property by property, and only
            // then is the entity saved.
            setting.Definition = dto;
            await settingsRepo.Update(setting);

            return Ok(GetControllerUri(simulationId));
        }

        /// <summary>
        /// Gets dto at the provided ID.
        /// </summary>
        /// <param name="simulationId">Id of the Simulation</param>
        /// <param name="type">Settings type</param>
        /// <returns>Settings definition</returns>
        [HttpGet("{type}")]
        public async Task<ActionResult<ArtemisSettingDto>> GetAsync(Guid simulationId, string type)
        {
            if (!Repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var simulationRepository))
                return BadRequest("Simulation does not exist");

            // A DtoType "A.B.ForceSetting" yields "forcesetting", so "ForceSetting" or
            // "forcesetting" both match; with no dot, LastIndexOf gives -1 and the whole name is
            // used.
            var setting = simulationRepository.GetRoot(q => q.IncludeSettings()).Settings.FirstOrDefault(s => s.DtoType.Substring(s.DtoType.LastIndexOf('.') + 1).ToLowerInvariant() == type.ToLowerInvariant());
            if (setting == null)
                return BadRequest("Settings not compatible with the Simulation");

            // Settings on the root are loaded without their definition, so the entity is fetched
            // again by id with it included; a miss here throws instead of returning 400.
            if (!simulationRepository.GetSettingsRepo().TryGetOne(setting.Id, out var settingEntity, q => q.IncludeDefinition()))
            {
                  throw new InvalidOperationException("Full setting entity not found in DB after being linked to a Simulation");
            }

            return Ok(settingEntity.Definition);
        }

        /// <summary>
        /// Lists all settings for given Simulation resource.
        /// </summary>
        /// <returns>Resource URIs.</returns>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<string>>> GetAllAsync(Guid simulationId)
        {
            if (!Repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var simulationRepository))
                return BadRequest("Simulation does not exist");

            var settings = simulationRepository.GetRoot(q => q.IncludeSettings()).Settings.Select(s => s.DtoType.Substring(s.DtoType.LastIndexOf('.') + 1).ToLowerInvariant());

            return Ok(settings);
        }

        #region Utilities

        private string GetControllerUri(Guid simulationId) => Request?.GetEncodedUrl() ?? $"local://simulations/{simulationId}/settings";

        #endregion Utilities
    }
}

/*
 * An ASP.NET Core controller under the "simulations" route that lets clients create, read,
 * replace, delete and list simulation records, attach geometry and mesh ids to them, and export
 * solver input files. Each action except listing resolves a per-simulation repository source from
 * the injected root source by Guid, and answers 400 Bad Request when the lookup fails or, on
 * create, when the id already exists. Create and replace first pass the options through
 * AcceptSimulationOptions, and creation also seeds settings from the module manager's defaults.
 * Export builds a solve context from the shared module manager, file manager and repositories,
 * then runs the chosen handler's operation to completion. Response URIs come from
 * GetControllerUri, which falls back to a fixed local base when no HTTP request is present.
 */
using Melmedex.Artemis.Contracts.Data.Settings;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.Extensions;
using Melmedex.Artemis.Contracts.Data.Simulation;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Proxy.Module.Contracts.Contexts;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Microsoft.Extensions.Logging;
using Melmedex.Artemis.Data.Contracts.Util;
using Melmedex.Artemis.Proxy.Contracts.Handlers.Operations;
using Melmedex.Artemis.Data.Contracts.Queries;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;

namespace Melmedex.Artemis.Services.Physics.Controllers
{
    /// <summary>
    /// Controller handling the simulation operations.
    /// </summary>
    [ApiController]
    [ApiConventionType(typeof(DefaultApiConventions))]
    [Route("simulations")]
    public class SimulationsController : ControllerBase, IDisposable
    {
        /// <summary>
        /// Root source holding one repository source per simulation Guid.
        /// </summary>
        private readonly IRootRepositorySource _repositories;
        private readonly IDtoValidatorCollection _validators;
        private readonly IModuleManager _moduleManager;
        private readonly ILogger<SimulationsController> _logger;
        /// <summary>
        /// Used only to build the SolveContext during export.
        /// </summary>
        private readonly IFileManager _rootFileManager;
        
        /// <summary>
        /// Creates a new <see cref="SimulationsController"/> instance.
        /// </summary>
        /// <param name="validators">Validator collection.</param>
        /// <param name="repositories">Repositories.</param>
        /// <param name="moduleManager">Module manager.</param>
        /// <param name="logger">Logger.</param>
        /// <param name="rootFileManager">File manager.</param>
        public SimulationsController(IDtoValidatorCollection validators, IRootRepositorySource repositories, IModuleManager moduleManager, ILogger<SimulationsController> logger, IFileManager rootFileManager)
        {
            _validators = validators;
            _repositories = repositories;
            _moduleManager = moduleManager;
            _logger = logger;
            _rootFileManager = rootFileManager;
        }

        /// <summary>
        /// Runs the DTO through the validator collection. On rejection it returns false with a 400
        /// result carrying the rule results; otherwise it returns true with a null result, so
        /// callers must check the bool before using result.
        /// </summary>
        private bool AcceptSimulationOptions(ArtemisSimulationOptionsDto dto, out ActionResult? result)
        {
            if (_validators.Accept(dto, out var ruleResults) is false)
            {
                result = BadRequest(ruleResults);
                return false;
            }
            result = null;
            return true;
        }

        /// <summary>
        /// Create a new simulation resource.
        /// </summary>
        /// <param name="simulationId">Guid of the simulation.</param>
        /// <param name="dto"><see cref="ArtemisSimulationOptionsDto"/> object that will be used as template for the simulation.</param>
        [HttpPost]
        public async Task<ActionResult> PostAsync(Guid simulationId, ArtemisSimulationOptionsDto dto)
        {
            if (!AcceptSimulationOptions(dto, out var result))
            {
                // Result is set whenever validation fails, so the bare BadRequest fallback only
                // satisfies the nullable type.
                return result ?? BadRequest();
            }
            // Duplicate ids are rejected before settings are generated, so posting the same Guid
            // twice yields 400 instead of overwriting the stored simulation.
            if (_repositories.Initialized<ArtemisSimulationEntity>(simulationId))
            {
                return BadRequest("Simulation already exists");
            }

            var settings = new List<ArtemisSettingEntity>();
            // Each default setting the module manager derives from the options is wrapped in its
            // own entity; an empty sequence leaves the simulation with no settings.
            foreach (var setting in _moduleManager.GenerateDefaultSettings(dto))
            {
                var settingEntity = new ArtemisSettingEntity { Definition = setting };
                settings.Add(settingEntity);
            }

            // GetSource, unlike TryGetSource, hands back a source for the new id, which Create
            // then fills with the root entity holding the definition and the seeded settings.
            var repository = _repositories.GetSource<ArtemisSimulationEntity>(simulationId);
            await repository.Create(new ArtemisSimulationEntity
            {
                Id = simulationId,
                Definition = dto,
                Settings = settings
            });

            return Created(new Uri($"{GetControllerUri()}/{simulationId}"), simulationId);
        }

        /// <summary>
        /// Modify a simulation.
        /// </summary>
        /// <param name="simulationId">Guid of the simulation.</param>
        /// <param name="dto"><see cref="ArtemisSimulationOptionsDto"/> object that will be used to replace the original simulation definition.</param>
        [HttpPut("{simulationId}")]
        public async Task<ActionResult> PutAsync(Guid simulationId, ArtemisSimulationOptionsDto dto)
        {
            if (!AcceptSimulationOptions(dto, out var result))
            {
                return result ?? BadRequest();
            }
            if (!_repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var repository))
            {
                return BadRequest("Simulation does not exist");
            }
            // Only the options are included, because Definition is the only part compared and
            // replaced here.
            var simulation = repository.GetRoot(q => q.IncludeSimulationOptions());
            // Compares runtime types, so an options DTO of one derived type can only be replaced
            // by the same derived type; the settings seeded at creation are not regenerated.
            if (simulation.Definition.GetType() != dto.GetType())
            {
                return BadRequest("Simulation type cannot be changed");
            }
            simulation.Definition = dto;
            await repository.Update(simulation);

            return Ok(new Uri($"{GetControllerUri()}/{simulationId}"));
        }

        /// <summary>
        /// Remove a simulation.
        /// </summary>
        /// <param name="simulationId">Guid of the simulation.</param>
        [HttpDelete]
        public async Task<ActionResult> DeleteAsync(Guid simulationId)
        {
            // The source found here is passed whole to the root's DeleteSource, so removal goes
            // through the root rather than the per-simulation repository.
            if (_repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var repository) is false)
            {
                return BadRequest("Simulation does not exist");
            }
            await _repositories.DeleteSource(repository);
            
            return Ok(simulationId);
        }

        /// <summary>
        /// Get a simulation resource.
        /// </summary>
        /// <param name="simulationId">Guid of the simulation.</param>
        [HttpGet("{simulationId}")]
        public async Task<ActionResult<ArtemisSimulationOptionsDto>> GetAsync(Guid simulationId)
        {
            if (_repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var repository) is false)
            {
                return BadRequest("Simulation does not exist");
            }
            // Options are included so the stored definition can be returned as the response body.
            var simulation = repository.GetRoot(q => q.IncludeSimulationOptions());
            return Ok(simulation.Definition);
        }

        /// <summary>
        /// Get all simulation ids.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<Guid>>> GetAllAsync()
        {
            // ToList materialises the ids before responding; with no simulations stored the client
            // gets an empty list rather than an error.
            var ids = _repositories.GetIds<ArtemisSimulationEntity>().ToList();
            return Ok(ids);
        }

        /// <summary>
        /// Set geometry.
        /// </summary>
        /// <param name="simulationId">Guid of the simulation.</param>
        /// <param name="geometryId">Guid of the geometry.</param>
        [HttpPut("{simulationId}/geometry")]
        public async Task<ActionResult> PutGeometryAsync(Guid simulationId, Guid geometryId)
        {
            if (_repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var repository) is false)
            {
                return BadRequest("Simulation does not exist");
            }
            // GetRoot without includes loads only the root, which is enough to set the id; the
            // null-forgiving operator assumes a found source always has a root.
            var simulation = repository.GetRoot()!;
            // The geometry Guid is stored as given; nothing here checks that it names an existing
            // geometry.
            simulation.GeometryId = geometryId;
            await repository.Update(simulation);
            return Ok(new Uri($"{GetControllerUri()}/{simulationId}"));
        }

        /// <summary>
        /// Get geometry id.
        /// </summary>
        /// <param name="simulationId">Guid of the simulation.</param>
        [HttpGet("{simulationId}/geometry")]
        public async Task<ActionResult<Guid>> GetGeometryAsync(Guid simulationId)
        {
            if (_repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var repository) is false)
            {
                return BadRequest("Simulation does not exist");
            }
            // Same lookup as in PutGeometryAsync, returning only the stored geometry id.
            var simulation = repository.GetRoot()!;
            return Ok(simulation.GeometryId);
        }

        /// <summary>
        /// Set mesh.
        /// </summary>
        /// <param name="simulationId">Guid of the simulation.</param>
        /// <param name="meshId">Guid of the mesh.</param>
        [HttpPut("{simulationId}/mesh")]
        public async Task<ActionResult> PutMeshAsync(Guid simulationId, Guid meshId)
        {
            if (_repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var repository) is false)
            {
                return BadRequest("Simulation does not exist");
            }
            var simulation = repository.GetRoot()!;
            // As with geometry, the mesh Guid is stored without checking that it names an existing
            // mesh.
            simulation.MeshId = meshId;
            await repository.Update(simulation);
            return Ok(new Uri($"{GetControllerUri()}/{simulationId}"));
        }

        /// <summary>
        /// Get mesh id.
        /// </summary>
        /// <param name="simulationId">Guid of the simulation.</param>
        [HttpGet("{simulationId}/mesh")]
        public async Task<ActionResult<Guid>> GetMeshAsync(Guid simulationId)
        {
            if (_repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var repository) is false)
            {
                return BadRequest("Simulation does not exist");
            }
            // Same lookup as in PutMeshAsync, returning only the stored mesh id.
            var simulation = repository.GetRoot()!;
            return Ok(simulation.MeshId);
        }

        /// <summary>
        /// Exports the solver input files to local disk.
        /// </summary>
        /// <param name="simulationId">Guid of the simulation.</param>
        /// <param name="path">Path where to save the input file</param>
        [HttpPost("{simulationId}/export")]
        public async Task<ActionResult> ExportAsync(Guid simulationId, string path)
        {
            if (!_repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var repository))
            {
                return BadRequest("Simulation does not exist");
            }
            // Both settings and options are loaded; Definition also selects the save handler on
            // the next line.
            var simulation = repository.GetRoot(q => q.IncludeSettings().IncludeSimulationOptions());
            // The handler is chosen from the simulation's options; if the module manager supplies
            // none, the export stops with 400 before any context is built.
            if (!_moduleManager.TryGetSaveSolverInputFilesHandler(simulation.Definition, out var handler))
            {
                return BadRequest("No proxy found to perform the operation");
            }
            // One Guid identifies this export run and is given to both the context and the
            // operation.
            var operationId = Guid.NewGuid();
            // The lookup results are ignored, so a missing geometry or mesh leaves the view null
            // and the context is still built.
            _moduleManager.TryGetFromStore<IGeometryView>(simulation.GeometryId, out var geometryView);
            _moduleManager.TryGetFromStore<IMeshView>(simulation.MeshId, out var meshView);
            // The using declaration disposes the context when the method returns, which is after
            // the awaited operation has finished or thrown.
            using var context = new SolveContext(_moduleManager, operationId, _logger, null, _rootFileManager, _repositories, simulationId, geometryView, meshView);
            // Execute returns the operation object; the export work is driven by awaiting Start
            // below.
            var operation = handler.Execute(new SaveSolveInputFileOperation { OperationId = operationId, Path = path }, context);
            try
            {
                // Any exception from the run is logged and turned into a 400 with a fixed message,
                // so the client sees no exception details.
                await operation.Start();
            }
            catch(Exception e)
            {
                _logger?.LogError(e, "Export failed");
                return BadRequest("Export was aborted");
            }
            return Ok();
        }

        /// <inheritdoc />
        public void Dispose()
        {
        }

        private string GetControllerUri() =>
            Request == null ? "local://simulations" : UriHelper.BuildAbsolute(Request.Scheme, Request.Host, Request.PathBase, "/simulations");
    }
}

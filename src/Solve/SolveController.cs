/*
 * Exposes HTTP endpoints under "solve" that run a solve for a stored simulation, delete a stored
 * solve and list the ids of stored solves. SolveAsync checks its inputs in a fixed order and
 * returns a 400 at the first failure. It then persists an operation record, runs the handler's
 * operation inside a SolveContext while the progress reporter is started, and saves either the
 * output or an error output onto that record. DeleteAsync releases the solve's shared module
 * instances and persisted files before it removes the solve's repository source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Data.Contracts.Util;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Module.Contracts.Progress;
using Melmedex.Artemis.Proxy.Contracts.Handlers.Operations;
using Melmedex.Artemis.Proxy.Module.Contracts.Contexts;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Simulation.Contracts.Data.Messages.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Melmedex.Artemis.Services.Physics.Controllers.Solve
{
    [ApiController, ApiConventionType(typeof(DefaultApiConventions)), Route("solve")]
    public class SolveController : ControllerBase
    {
        private readonly IRootRepositorySource _repositories;
        private readonly IModuleManager _moduleManager;
        private readonly ILogger _logger;
        private readonly IFileManager _rootFileManager;
        private readonly IProgressReporter<SolveMessage> _progress;
        private readonly IRuleEngine _ruleEngine;

        public SolveController(IRootRepositorySource repositories,
            IModuleManager moduleManager,
            ILogger<SolveController> logger,
            IFileManager rootFileManager,
            IProgressReporter<SolveMessage> progress,
            IRuleEngine ruleEngine)
        {
            _repositories = repositories;
            _moduleManager = moduleManager;
            _logger = logger;
            _rootFileManager = rootFileManager;
            _progress = progress;
            _ruleEngine = ruleEngine;
        }

        /// <summary>
        /// The request stays open until the whole solve finishes, and the response carries the
        /// solve id. An omitted solveId arrives as Guid.Empty and is replaced with a new one.
        /// </summary>
        [HttpPost("execute")]
        public async Task<ActionResult<Guid>> SolveAsync(Guid simulationId, Guid solveId = default(Guid))
        {
            if (!_repositories.TryGetSource<ArtemisSimulationEntity>(simulationId, out var simulationRepository))
            {
                return BadRequest("Simulation does not exist");
            }
            var targetSimulation =
                simulationRepository.GetRoot(query => query.IncludeSimulationOptions());

            // A caller-supplied id is kept as given, so a second request reusing it is rejected by
            // the Initialized check below.
            if (solveId == Guid.Empty)
            {
                solveId = Guid.NewGuid(); // Return a new solveId on every solve by default
            }
            if (_repositories.Initialized<ArtemisSolveOperationEntity>(solveId))
            {
                return BadRequest("Operation already exists");
            }
            if (!_moduleManager.TryGetSolveHandler(targetSimulation.Definition,out var handler))
            {
                return BadRequest("No proxy found to perform the operation");
            }
            // Geometry and mesh stay null when the simulation has no id for them (Guid.Empty), and
            // they are passed as null to validation and to the context.
            IGeometryView geometry = null;
            if (targetSimulation.GeometryId != Guid.Empty && !_moduleManager.TryGetFromStore(targetSimulation.GeometryId, out geometry))
            {
                return BadRequest("Geometry does not exist");
            }
            IMeshView mesh = null;
            if (targetSimulation.MeshId != Guid.Empty && !_moduleManager.TryGetFromStore(targetSimulation.MeshId, out mesh))
            {
                return BadRequest("Mesh does not exist");
            }

            // Validation runs before anything is persisted, so a request rejected here leaves no
            // operation record behind.
            if (!RulesOk(geometry, mesh, targetSimulation, handler))
            {
                return BadRequest("Operation failed validation.");
            }

            // Create the operation input.
            var solveOperation = new SolveOperation
            {
                OperationId = solveId
            };

            var persistedSolveOperationEntity = new ArtemisSolveOperationEntity
            {
                Operation = solveOperation,
                Id = solveId,
            };

            // The record is created before the solve starts, with no Result. Each outcome below
            // fills Result and saves the same entity through Update.
            var operationRepository = _repositories.GetSource<ArtemisSolveOperationEntity>(solveId);
            await operationRepository.Create(persistedSolveOperationEntity);

            // The reporter's id is set only when it is still empty, so an id already held by the
            // reporter is kept. Start here is paired with Finish on both the success and the
            // failure path.
            if (_progress.OperationId == Guid.Empty)
            {
                _progress.OperationId = solveId;
            }
            _progress.Start();

            // The context is disposed when either return below leaves the using block.
            using (var context = new SolveContext(_moduleManager, solveId, _logger, _progress, _rootFileManager, _repositories, simulationId, geometry, mesh))
            {
                var operation = handler.Execute(solveOperation, context);
                try
                {
                    var solveOutput = await operation.Start();
                    persistedSolveOperationEntity.Result = solveOutput;
                    await operationRepository.Update(persistedSolveOperationEntity);
                }
                catch (Exception e)
                {
                    _logger?.LogError(e, "Solve failed");
                    persistedSolveOperationEntity.Result = new ErrorOperationOutput()
                    {
                        OperationId = solveOperation.OperationId,
                        Message = e.Message
                    };
                    await operationRepository.Update(persistedSolveOperationEntity);
                    _progress.Finish();
                    return BadRequest("Solve was aborted");
                }
                _progress.Finish();
                return Ok(solveId);
            }
        }

        [HttpDelete]
        public async Task<ActionResult> DeleteAsync(Guid solveId)
        {
            // An unknown solveId yields 404 before any cleanup is attempted.
            if (!_repositories.TryGetSource<ArtemisSolveOperationEntity>(solveId, out var solveOperationEntity))
            {
                return NotFound("Completed solve does not exist");
            }
            // The module's shared instances and files for this solve are cleared first, and only
            // then is the repository source deleted.
            _moduleManager.UnloadSharedInstances(ModuleIdentifier.Physics, solveId);
            _rootFileManager.DeletePersistedData(ModuleIdentifier.Physics, solveId);
            await _repositories.DeleteSource(solveOperationEntity);
            return Ok(solveId);
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<Guid>>> GetAllAsync()
        {
            // The ids are materialized into a list before returning. The method awaits nothing, so
            // it completes synchronously.
            var ids = _repositories.GetIds<ArtemisSolveOperationEntity>().ToList();
            return Ok(ids);
        }

        /// <summary>
        /// The result is true only when Validate returns no messages at all. A single message of
        /// any kind makes it false, which SolveAsync turns into a 400.
        /// </summary>
        private bool RulesOk(IGeometryView geometry, IMeshView mesh, ArtemisSimulationEntity targetSimulation,
            IOperationHandler<SolveOperation> handler)
        {
            var simulationView = RepositoryUtil.GetSimulationView(_repositories, targetSimulation.Id);
            var ruleContext = new SimulationRuleContext(geometry, mesh, simulationView);
            var resultMessages = handler.Validate(_ruleEngine, ruleContext);
            var hasErrors = resultMessages.Any();
            return !hasErrors;
        }
    }
}

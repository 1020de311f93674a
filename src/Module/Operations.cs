/*
 * Contracts for running operations: a handler turns an operation and a solve context into a
 * deferred run, and it validates a simulation through the rule engine. The context bundles what a
 * run needs, from the module manager and repositories to the geometry and mesh views. A file
 * manager gives each module and id a folder under one data folder. A progress reporter logs the
 * start and finish of an operation.
 */
using Melmedex.Artemis.Contracts.Data.Simulation;
using Melmedex.Artemis.Data.Contracts.Models;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Module.Contracts.Progress;
using Melmedex.Artemis.Proxy.Module.Contracts.Contexts;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Simulation.Contracts.Data.Messages.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Microsoft.Extensions.Logging;

namespace Melmedex.Artemis.Module.Contracts.Handlers.Operations
{
    public interface IOperationHandler<TOperation>
    {
        /// <summary>Gives the operation ready to run in the context.</summary>
        PendingOperation Execute(TOperation operation, SolveContext context);

        /// <summary>
        /// Gives the broken rules; an empty result means the simulation passes this handler's
        /// checks.
        /// </summary>
        IEnumerable<RuleResult> Validate(IRuleEngine engine, SimulationRuleContext context);
    }

    /// <summary>An operation that runs when started, and yields its output.</summary>
    public class PendingOperation(Func<Task<OperationOutput>> run)
    {
        /// <summary>
        /// Nothing runs until Start, and each call invokes the delegate again and gives a new task.
        /// </summary>
        public Task<OperationOutput> Start() => run();
    }
}

namespace Melmedex.Artemis.Proxy.Contracts.Handlers.Operations
{
    public static class OperationHandlerExtensions
    {
        /// <summary>
        /// These fix TOperation so callers can ask for the solve or save handler by name; both
        /// resolve through TryGetHandler on the simulation's options.
        /// </summary>
        public static bool TryGetSolveHandler(this IModuleManager moduleManager, ArtemisSimulationOptionsDto simulation,
            out IOperationHandler<SolveOperation> handler) => moduleManager.TryGetHandler(simulation, out handler);

        public static bool TryGetSaveSolverInputFilesHandler(this IModuleManager moduleManager, ArtemisSimulationOptionsDto simulation,
            out IOperationHandler<SaveSolveInputFileOperation> handler) => moduleManager.TryGetHandler(simulation, out handler);
    }
}

namespace Melmedex.Artemis.Proxy.Module.Contracts.Contexts
{
    /// <summary>What an operation handler works with.</summary>
    public record SolveContext(IModuleManager ModuleManager, Guid OperationId, ILogger Logger, IProgressReporter<SolveMessage> Progress,
        IFileManager FileManager, IRootRepositorySource Repositories, Guid SimulationId, IGeometryView Geometry, IMeshView Mesh) : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>What a proxy's rules check: the simulation with its settings, regions and conditions, and its geometry and mesh.</summary>
    public record SimulationRuleContext(IGeometryView Geometry, IMeshView Mesh, ArtemisSimulationEntity Simulation);
}

namespace Melmedex.Artemis.Geometry.Data.Contracts.Views
{
    public interface IGeometryView
    {
        string Path { get; }
    }
}

namespace Melmedex.Artemis.Mesh.Data.Contracts.Views
{
    public interface IMeshView
    {
        string Path { get; }
    }
}

namespace Melmedex.Artemis.Module.Contracts.Persistence
{
    public interface IFileManager
    {
        /// <summary>The folder of a module's data for an id, created if missing.</summary>
        string GetFolder(ModuleIdentifier module, Guid id);
        void DeletePersistedData(ModuleIdentifier module, Guid id);
    }

    /// <summary>Keeps one folder per module and id under the data folder.</summary>
    public class FileManager(string dataFolder) : IFileManager
    {
        /// <summary>
        /// CreateDirectory creates missing parents and returns an existing folder as it is, so
        /// repeated calls give the same path; for example, data folder /data, Physics and an id
        /// give /data/Physics/{id}.
        /// </summary>
        public string GetFolder(ModuleIdentifier module, Guid id) =>
            Directory.CreateDirectory(Path.Combine(dataFolder, module.ToString(), id.ToString())).FullName;

        public void DeletePersistedData(ModuleIdentifier module, Guid id)
        {
            var folder = Path.Combine(dataFolder, module.ToString(), id.ToString());
            // Deletes the folder with all its contents; a missing folder is not an error.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }
}

namespace Melmedex.Artemis.Module.Contracts.Progress
{
    public interface IProgressReporter<T>
    {
        /// <summary>
        /// Must be set before Start and Finish, since both log this value.
        /// </summary>
        Guid OperationId { get; set; }
        void Start();
        void Finish();
    }

    /// <summary>Logs the start and the end of an operation.</summary>
    public class ProgressReporter<T>(ILogger<ProgressReporter<T>> logger) : IProgressReporter<T>
    {
        public Guid OperationId { get; set; }

        public void Start() => logger.LogInformation("Operation {OperationId} started", OperationId);

        public void Finish() => logger.LogInformation("Operation {OperationId} finished", OperationId);
    }
}

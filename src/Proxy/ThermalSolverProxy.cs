/*
 * Serves thermal simulations as their proxy and as the handler of both the solve and the
 * input-file export. Both operations build the same JSON input from one full load of the
 * simulation, plus the context's geometry and mesh paths. The export writes that input where
 * asked. The solve writes it into the operation's Physics folder, runs the solver, and keeps the
 * output in the module manager's store under the operation id. Validation runs the proxy's own two
 * rules, not those registered with the container.
 */
using System.Text.Json;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Contracts.Data.Simulation;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Data.Contracts.Util;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Proxy.Module.Contracts.Contexts;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Melmedex.Artemis.Stubs;

namespace Melmedex.Artemis.Proxy.Thermal
{
    /// <summary>
    /// Serves thermal simulations: their default settings, their rules, and the export and the solve of their
    /// solver input file.
    /// </summary>
    public class ThermalSolverProxy : ISolverProxy, IOperationHandler<SolveOperation>, IOperationHandler<SaveSolveInputFileOperation>
    {
        /// <summary>
        /// Needs the simulation loaded with its regions and their conditions; without the
        /// conditions, every region counts as empty. For example, three regions with two lacking
        /// conditions give two messages, and no regions at all gives only the first rule's message.
        /// </summary>
        private readonly IAcceptorRuleFinder _rules = new AcceptorRuleFinder([
            new Rule<SimulationRuleContext>(context => context.Simulation.PhysicsRegions.Count == 0
                ? ["The simulation has no physics region"] : []),
            new Rule<SimulationRuleContext>(context => context.Simulation.PhysicsRegions.Where(region => region.Objects.Count == 0)
                .Select(region => $"Physics region {region.Id} has no physics condition"))
        ]);

        /// <summary>
        /// A type test, so thermal options, or any type derived from them, are served.
        /// </summary>
        public bool Serves(ArtemisSimulationOptionsDto simulation) => simulation is ThermalSimulationOptionsDto;

        /// <summary>
        /// A new settings object on each call, with 100 iterations and a tolerance of 1e-6.
        /// </summary>
        public IEnumerable<ArtemisSettingDto> GenerateDefaultSettings() => [new ThermalSolverSettingsDto()];

        /// <summary>
        /// ToList runs the rules now rather than whenever the caller enumerates.
        /// </summary>
        public IEnumerable<RuleResult> Validate(IRuleEngine engine, SimulationRuleContext context) => engine.Run(_rules, context).ToList();

        /// <summary>
        /// The export's output is a plain OperationOutput that carries only the operation id.
        /// </summary>
        public PendingOperation Execute(SaveSolveInputFileOperation operation, SolveContext context) => new(async () =>
        {
            await WriteInputFile(operation.Path, context);
            return new OperationOutput { OperationId = operation.OperationId };
        });

        /// <summary>Writes the input file into the solve's folder, runs the solver on it and loads its output into the store.</summary>
        public PendingOperation Execute(SolveOperation operation, SolveContext context) => new(async () =>
        {
            // GetFolder creates Physics/{OperationId} under the data folder, so each solve writes
            // its own input.json.
            var inputFile = Path.Combine(context.FileManager.GetFolder(ModuleIdentifier.Physics, operation.OperationId), "input.json");
            await WriteInputFile(inputFile, context);
            // The solver gives the path of its result file, whose lines go into the output.
            var resultFile = ThermalSolver.Run(inputFile);
            var output = new SolveOperationOutput
            {
                OperationId = operation.OperationId,
                ResultFile = resultFile,
                Lines = await File.ReadAllLinesAsync(resultFile)
            };
            // Stored with the operation id as both tag and key, so
            // TryGetFromStore<SolveOperationOutput>(operationId) finds it and
            // UnloadSharedInstances(Physics, operationId) drops it.
            context.ModuleManager.LoadSharedInstance(ModuleIdentifier.Physics, operation.OperationId, operation.OperationId, output);
            return output;
        });

        /// <summary>The options, settings, regions with their conditions, and the geometry and mesh files of the simulation.</summary>
        private static Task WriteInputFile(string path, SolveContext context)
        {
            // One load with settings, regions and their conditions; the Select calls below only
            // read these loaded lists while the input is serialized.
            var simulation = RepositoryUtil.GetSimulationView(context.Repositories, context.SimulationId);
            // Definitions are typed as their polymorphic base DTOs, so each is written with its
            // $type; the geometry and mesh paths are null when the context has no view.
            var input = new
            {
                Simulation = simulation.Definition,
                Settings = simulation.Settings.Select(setting => setting.Definition),
                Regions = simulation.PhysicsRegions.Select(region => new
                {
                    Region = region.Definition,
                    Conditions = region.Objects.Select(condition => condition.Definition)
                }),
                Geometry = context.Geometry?.Path,
                Mesh = context.Mesh?.Path
            };
            return File.WriteAllTextAsync(path, JsonSerializer.Serialize(input, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

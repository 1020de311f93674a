/*
 * Picks the solver proxies that serve a simulation's options type and keeps a process-wide store
 * of objects shared between operations. Settings and handlers come from the proxies registered
 * with the container, tested in their registration order. Stored objects are keyed by their own id
 * and tagged with a module and an operation id, so all of one operation's objects can be dropped
 * at once.
 */
using System.Collections.Concurrent;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Contracts.Data.Simulation;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;

namespace Melmedex.Artemis.Module.Contracts
{
    public enum ModuleIdentifier
    {
        Physics,
        Geometry,
        Mesh
    }

    /// <summary>A solver proxy: serves the simulations of its type.</summary>
    public interface ISolverProxy
    {
        bool Serves(ArtemisSimulationOptionsDto simulation);
        IEnumerable<ArtemisSettingDto> GenerateDefaultSettings();
    }

    public interface IModuleManager
    {
        IEnumerable<ArtemisSettingDto> GenerateDefaultSettings(ArtemisSimulationOptionsDto simulation);
        bool TryGetHandler<TOperation>(ArtemisSimulationOptionsDto simulation, out IOperationHandler<TOperation> handler);
        bool TryGetFromStore<T>(Guid id, out T instance);
        void LoadSharedInstance(ModuleIdentifier module, Guid operationId, Guid id, object instance);
        void UnloadSharedInstances(ModuleIdentifier module, Guid operationId);
    }

    /// <summary>Finds the proxy that serves a simulation, and holds the store of shared instances.</summary>
    public class ModuleManager(IEnumerable<ISolverProxy> proxies) : IModuleManager
    {
        /// <summary>
        /// Keyed by instance id; the concurrent dictionary lets several operations load and unload
        /// at the same time.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, (ModuleIdentifier Module, Guid OperationId, object Instance)> _store = new();

        /// <summary>
        /// Concatenates the defaults of every serving proxy; with the thermal proxy alone, a
        /// thermal simulation gets one ThermalSolverSettingsDto and a plain one gets none. ToList
        /// fixes the result, so enumerating it again does not call the proxies again.
        /// </summary>
        public IEnumerable<ArtemisSettingDto> GenerateDefaultSettings(ArtemisSimulationOptionsDto simulation) =>
            proxies.Where(proxy => proxy.Serves(simulation)).SelectMany(proxy => proxy.GenerateDefaultSettings()).ToList();

        public bool TryGetHandler<TOperation>(ArtemisSimulationOptionsDto simulation, out IOperationHandler<TOperation> handler)
        {
            // A proxy must both serve the options and implement the handler for TOperation, and
            // the first such proxy wins; when none qualifies the result is false with a null
            // handler.
            handler = proxies.Where(proxy => proxy.Serves(simulation)).OfType<IOperationHandler<TOperation>>().FirstOrDefault();
            return handler != null;
        }

        public bool TryGetFromStore<T>(Guid id, out T instance)
        {
            // False when the id is missing or the stored object is not a T; instance is then the
            // default.
            var found = _store.TryGetValue(id, out var entry) && entry.Instance is T;
            instance = found ? (T)entry.Instance : default;
            return found;
        }

        /// <summary>
        /// Overwrites any entry with the same id, including its module and operation tags.
        /// </summary>
        public void LoadSharedInstance(ModuleIdentifier module, Guid operationId, Guid id, object instance) =>
            _store[id] = (module, operationId, instance);

        public void UnloadSharedInstances(ModuleIdentifier module, Guid operationId)
        {
            // A ConcurrentDictionary may be changed while it is enumerated, so entries are removed
            // inside the loop.
            foreach (var entry in _store.Where(entry => entry.Value.Module == module && entry.Value.OperationId == operationId))
                _store.TryRemove(entry.Key, out _);
        }
    }
}

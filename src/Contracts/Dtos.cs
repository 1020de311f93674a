using System.Text.Json.Serialization;
using Melmedex.Artemis.Contracts.Data.Objects;

namespace Melmedex.Artemis.Contracts.Data
{
    /// <summary>Base of every data transfer object.</summary>
    public abstract class ArtemisDto
    {
    }
}

namespace Melmedex.Artemis.Contracts.Data.Objects
{
    /// <summary>A DTO that is identified by its ObjectId.</summary>
    public abstract class ArtemisObjectDto : ArtemisDto
    {
        public Guid ObjectId { get; set; }
    }
}

namespace Melmedex.Artemis.Contracts.Data.Simulation
{
    /// <summary>Options of a simulation; a plain one has no particular physics.</summary>
    // A derived type names itself as well, so that an answer holding it keeps its "$type".
    [JsonPolymorphic]
    [JsonDerivedType(typeof(ArtemisSimulationOptionsDto), "simulation")]
    [JsonDerivedType(typeof(ThermalSimulationOptionsDto), "thermal")]
    public class ArtemisSimulationOptionsDto : ArtemisDto
    {
        public string Name { get; set; }
    }

    /// <summary>Options of a thermal simulation, served by the thermal solver proxy.</summary>
    [JsonDerivedType(typeof(ThermalSimulationOptionsDto), "thermal")]
    public class ThermalSimulationOptionsDto : ArtemisSimulationOptionsDto
    {
    }
}

namespace Melmedex.Artemis.Contracts.Data.Settings
{
    /// <summary>Base of the settings a proxy gives a simulation.</summary>
    [JsonPolymorphic]
    [JsonDerivedType(typeof(ThermalSolverSettingsDto), "thermalSolver")]
    public abstract class ArtemisSettingDto : ArtemisDto
    {
    }

    /// <summary>Settings of the thermal solver.</summary>
    [JsonDerivedType(typeof(ThermalSolverSettingsDto), "thermalSolver")]
    public class ThermalSolverSettingsDto : ArtemisSettingDto
    {
        public int MaxIterations { get; set; } = 100;
        public double Tolerance { get; set; } = 1e-6;
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics
{
    public class PhysicsRegionDto : ArtemisObjectDto
    {
        public string Name { get; set; }
    }

    [JsonPolymorphic]
    [JsonDerivedType(typeof(FixedTemperatureConditionDto), "fixedTemperature")]
    [JsonDerivedType(typeof(HeatFluxConditionDto), "heatFlux")]
    public abstract class PhysicsConditionDto : ArtemisObjectDto
    {
    }

    /// <summary>Temperature held fixed on a region, in kelvin.</summary>
    [JsonDerivedType(typeof(FixedTemperatureConditionDto), "fixedTemperature")]
    public class FixedTemperatureConditionDto : PhysicsConditionDto
    {
        public double Temperature { get; set; }
    }

    /// <summary>Heat flux through a region, in watts per square metre.</summary>
    [JsonDerivedType(typeof(HeatFluxConditionDto), "heatFlux")]
    public class HeatFluxConditionDto : PhysicsConditionDto
    {
        public double HeatFlux { get; set; }
    }
}

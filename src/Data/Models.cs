/*
 * Entity classes stored through the database context. A simulation owns lists of settings and
 * physics regions, a region owns its conditions, and each row keeps its DTO in Definition. The
 * lists start empty, so an entity loaded without an include of a list reads it as empty rather
 * than null. The solve operation entity keeps its operation and output as values of its own rather
 * than as a DTO definition.
 */
using Melmedex.Artemis.Contracts.Data;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Contracts.Data.Simulation;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;

namespace Melmedex.Artemis.Data.Contracts.Models
{
    /// <summary>A stored row, identified by Id.</summary>
    public abstract class ArtemisEntity
    {
        public Guid Id { get; set; }
    }

    /// <summary>A stored row that holds a DTO as its definition.</summary>
    public abstract class ArtemisEntity<TDto> : ArtemisEntity where TDto : ArtemisDto
    {
        public TDto Definition { get; set; }

        /// <summary>Full name of the definition's type.</summary>
        public string DtoType => GetDtoType().FullName;

        /// <summary>
        /// Uses the runtime type, so Definition must be set; a thermal simulation gives
        /// ThermalSimulationOptionsDto even though the property is declared as the base options
        /// type.
        /// </summary>
        public Type GetDtoType() => Definition.GetType();

        /// <summary>
        /// An exact type match: a thermal definition tested against
        /// typeof(ArtemisSimulationOptionsDto) gives false.
        /// </summary>
        public bool IsDtoType(Type type) => GetDtoType() == type;
    }

    public class ArtemisSimulationEntity : ArtemisEntity<ArtemisSimulationOptionsDto>
    {
        public List<ArtemisSettingEntity> Settings { get; set; } = new();
        public List<ArtemisPhysicsRegionEntity> PhysicsRegions { get; set; } = new();
        public Guid GeometryId { get; set; }
        public Guid MeshId { get; set; }
    }

    public class ArtemisSettingEntity : ArtemisEntity<ArtemisSettingDto>
    {
    }

    public class ArtemisPhysicsRegionEntity : ArtemisEntity<PhysicsRegionDto>
    {
        /// <summary>The physics conditions of the region.</summary>
        public List<ArtemisPhysicsConditionEntity> Objects { get; set; } = new();
    }

    public class ArtemisPhysicsConditionEntity : ArtemisEntity<PhysicsConditionDto>
    {
    }

    public class ArtemisSolveOperationEntity : ArtemisEntity
    {
        public SolveOperation Operation { get; set; }
        public OperationOutput Result { get; set; }
    }
}

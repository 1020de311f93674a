using System.Text.Json.Serialization;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;

namespace Melmedex.Artemis.Data.Contracts.State.Operations
{
    /// <summary>Asks a proxy to write the solver input file at Path.</summary>
    public class SaveSolveInputFileOperation
    {
        public Guid OperationId { get; set; }
        public string Path { get; set; }
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations.Outputs
{
    [JsonPolymorphic]
    [JsonDerivedType(typeof(ErrorOperationOutput), "error")]
    [JsonDerivedType(typeof(SolveOperationOutput), "solve")]
    public class OperationOutput
    {
        public Guid OperationId { get; set; }
    }

    public class ErrorOperationOutput : OperationOutput
    {
        public string Message { get; set; }
    }

    /// <summary>What the solver wrote: its result file and the lines it holds.</summary>
    public class SolveOperationOutput : OperationOutput
    {
        public string ResultFile { get; set; }
        public string[] Lines { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Operations
{
    public class SolveOperation
    {
        public Guid OperationId { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Messages.Operations
{
    /// <summary>Message type of the solve progress.</summary>
    public class SolveMessage
    {
    }
}

// Stand-in for the thermal solver, an outside engine that is not rebuilt here. It reads the input file
// that the proxy wrote and writes a result file beside it that lists the regions and conditions it read;
// it computes no physics.
using System.Text.Json;

namespace Melmedex.Artemis.Stubs
{
    public static class ThermalSolver
    {
        /// <summary>Solves the input file and gives the path of the result file.</summary>
        public static string Run(string inputFile)
        {
            using var input = JsonDocument.Parse(File.ReadAllText(inputFile));
            var lines = new List<string> { $"geometry: {input.RootElement.GetProperty("Geometry")}", $"mesh: {input.RootElement.GetProperty("Mesh")}" };
            foreach (var region in input.RootElement.GetProperty("Regions").EnumerateArray())
            {
                var definition = region.GetProperty("Region");
                lines.Add($"region {definition.GetProperty("ObjectId")} {definition.GetProperty("Name")}");
                foreach (var condition in region.GetProperty("Conditions").EnumerateArray())
                    lines.Add("  condition " + string.Join(" ", condition.EnumerateObject().Select(property => $"{property.Name}={property.Value}")));
            }
            var resultFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(inputFile)), "result.txt");
            File.WriteAllLines(resultFile, lines);
            return resultFile;
        }
    }
}

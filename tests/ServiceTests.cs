/*
 * Integration tests that start the physics service in-process and drive it through HTTP with raw
 * JSON bodies. The PhysicsService fixture is shared by every test in the class, so all tests run
 * against one server, one data folder and one database file. Each test therefore makes its own
 * simulations, regions and solves under fresh GUIDs, and checks only what those ids produce. Most
 * failures are checked as status 400 together with the exact text of the response body.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Melmedex.Artemis.Services.Physics.Tests;

/// <summary>The real start, on a database and data folder of its own, with one geometry file for the stand-in to load.</summary>
public class PhysicsService : WebApplicationFactory<Program>
{
    /// <summary>
    /// A fresh temporary folder per fixture; the geometry file, the database file and the solve
    /// folders under Physics all live inside it.
    /// </summary>
    public readonly string DataFolder = Directory.CreateTempSubdirectory("physics-").FullName;
    public readonly Guid GeometryId = Guid.NewGuid();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        Directory.CreateDirectory(Path.Combine(DataFolder, "Geometry"));
        File.WriteAllText(Path.Combine(DataFolder, "Geometry", $"{GeometryId}.step"), "solid");
        // These settings point the app at this fixture's folder and at a database file inside it.
        builder.UseSetting("DataFolder", DataFolder);
        builder.UseSetting("ConnectionStrings:Physics", $"Data Source={Path.Combine(DataFolder, "physics.db")}");
    }
}

public class ServiceTests(PhysicsService service) : IClassFixture<PhysicsService>
{
    /// <summary>
    /// xUnit builds a new ServiceTests for each test, so each test gets its own client, but every
    /// client talks to the same shared server.
    /// </summary>
    private readonly HttpClient _client = service.CreateClient();

    /// <summary>
    /// With json null no content is attached, as for the geometry, mesh, export and solve calls.
    /// The tuple lets a test compare status and body in one assertion.
    /// </summary>
    private async Task<(HttpStatusCode Status, string Body)> Send(HttpMethod method, string url, string json = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (json != null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private async Task<Guid> ThermalSimulation(bool withCondition = true)
    {
        var simulation = Guid.NewGuid();
        // The id comes in the query string, and "$type":"thermal" picks the thermal kind. Bodies
        // without $type, like the "plain" simulations below, get a kind that has no export proxy
        // and no thermal settings.
        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, $"/simulations?simulationId={simulation}", """{"$type":"thermal","name":"plate"}""")).Status);
        var region = Guid.NewGuid();
        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, $"/simulations/{simulation}/physicsregions", $$"""{"objectId":"{{region}}","name":"left"}""")).Status);
        // Without the condition the region is left empty, which the Solve test uses to make
        // validation fail.
        if (withCondition)
            Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, $"/simulations/{simulation}/physicsregions/{region}/physicsconditions",
                $$"""{"$type":"fixedTemperature","objectId":"{{Guid.NewGuid()}}","temperature":300}""")).Status);
        return simulation;
    }

    [Fact]
    public async Task CreateSimulation()
    {
        var id = Guid.NewGuid();
        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, $"/simulations?simulationId={id}", """{"$type":"thermal","name":"plate"}""")).Status);
        // The id alone decides the duplicate; the different body does not matter.
        var duplicate = await Send(HttpMethod.Post, $"/simulations?simulationId={id}", """{"name":"again"}""");
        Assert.Equal((HttpStatusCode.BadRequest, "Simulation already exists"), duplicate);
        var unnamed = await Send(HttpMethod.Post, $"/simulations?simulationId={Guid.NewGuid()}", """{"name":""}""");
        Assert.Equal(HttpStatusCode.BadRequest, unnamed.Status);
        // Only Contains is used here, because the body holds more than this message.
        Assert.Contains("Name of a simulation must not be empty", unnamed.Body);
    }

    [Fact]
    public async Task ReadChangeAndDeleteSimulation()
    {
        var id = await ThermalSimulation();
        Assert.Contains(id.ToString(), (await Send(HttpMethod.Get, "/simulations")).Body);
        var read = await Send(HttpMethod.Get, $"/simulations/{id}");
        // The stored simulation comes back as exactly the JSON that was sent.
        Assert.Equal("""{"$type":"thermal","name":"plate"}""", read.Body);
        // A body without $type counts as a change of type, so the update is refused.
        Assert.Equal((HttpStatusCode.BadRequest, "Simulation type cannot be changed"), await Send(HttpMethod.Put, $"/simulations/{id}", """{"name":"plain"}"""));
        // On success the body is the simulation's URL as a JSON string, built on the test client's
        // localhost base address.
        Assert.Equal((HttpStatusCode.OK, $"\"http://localhost/simulations/{id}\""), await Send(HttpMethod.Put, $"/simulations/{id}", read.Body.Replace("plate", "renamed")));
        Assert.Contains("renamed", (await Send(HttpMethod.Get, $"/simulations/{id}")).Body);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, $"/simulations?simulationId={id}")).Status);
        // A missing simulation gives 400 here, not 404.
        Assert.Equal((HttpStatusCode.BadRequest, "Simulation does not exist"), await Send(HttpMethod.Get, $"/simulations/{id}"));
        // The regions went with the simulation, so a new one under the same id starts with none.
        await Send(HttpMethod.Post, $"/simulations?simulationId={id}", """{"name":"plain"}""");
        Assert.Equal("[]", (await Send(HttpMethod.Get, $"/simulations/{id}/physicsregions")).Body);
    }

    [Fact]
    public async Task AttachGeometryAndMesh()
    {
        var id = await ThermalSimulation();
        var geometry = Guid.NewGuid();
        var mesh = Guid.NewGuid();
        // An id that no loaded view has is still accepted; it only fails later, when a solve looks
        // the geometry up (see Solve).
        Assert.Equal($"\"http://localhost/simulations/{id}\"", (await Send(HttpMethod.Put, $"/simulations/{id}/geometry?geometryId={geometry}")).Body);
        await Send(HttpMethod.Put, $"/simulations/{id}/mesh?meshId={mesh}");
        Assert.Equal($"\"{geometry}\"", (await Send(HttpMethod.Get, $"/simulations/{id}/geometry")).Body);
        Assert.Equal($"\"{mesh}\"", (await Send(HttpMethod.Get, $"/simulations/{id}/mesh")).Body);
        Assert.Equal((HttpStatusCode.BadRequest, "Simulation does not exist"), await Send(HttpMethod.Put, $"/simulations/{Guid.NewGuid()}/mesh?meshId={mesh}"));
    }

    [Fact]
    public async Task ExportSolverInputFile()
    {
        var id = await ThermalSimulation();
        // The path goes into the query unescaped and points inside the fixture's folder.
        var path = Path.Combine(service.DataFolder, $"{id}.json");
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/simulations/{id}/export?path={path}")).Status);
        var input = File.ReadAllText(path);
        Assert.Contains("\"left\"", input);
        Assert.Contains("\"fixedTemperature\"", input);
        var plain = Guid.NewGuid();
        await Send(HttpMethod.Post, $"/simulations?simulationId={plain}", """{"name":"plain"}""");
        // The plain simulation has no proxy that can write a solver file.
        Assert.Equal((HttpStatusCode.BadRequest, "No proxy found to perform the operation"), await Send(HttpMethod.Post, $"/simulations/{plain}/export?path={path}"));
    }

    [Fact]
    public async Task ManagePhysicsRegions()
    {
        var id = await ThermalSimulation();
        var url = $"/simulations/{id}/physicsregions";
        var unset = await Send(HttpMethod.Post, url, """{"name":"right"}""");
        Assert.Equal(HttpStatusCode.BadRequest, unset.Status);
        Assert.Contains("ObjectId of a physics region must not be empty", unset.Body);
        var region = Guid.NewGuid();
        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, url, $$"""{"objectId":"{{region}}","name":"right"}""")).Status);
        Assert.Equal((HttpStatusCode.BadRequest, "Physics Region already exists"), await Send(HttpMethod.Post, url, $$"""{"objectId":"{{region}}","name":"right"}"""));
        // An objectId in the body that differs from the one in the URL is refused.
        Assert.Equal((HttpStatusCode.BadRequest, "Physics region ID mismatch in DTO"), await Send(HttpMethod.Put, $"{url}/{region}", $$"""{"objectId":"{{id}}","name":"x"}"""));
        // A body with no objectId is accepted for the region in the URL.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Put, $"{url}/{region}", """{"name":"top"}""")).Status);
        Assert.Contains("\"top\"", (await Send(HttpMethod.Get, $"{url}/{region}")).Body);
        // A list of two ids, ["a","b"], splits on commas into 2 parts.
        Assert.Equal(2, (await Send(HttpMethod.Get, url)).Body.Split(',').Length);
        // Splitting ["a","b"] on quotes gives "[", "a", ",", "b", "]", so index 1 is the first id.
        var first = (await Send(HttpMethod.Get, url)).Body.Split('"')[1];
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, $"{url}/{first}")).Status);
        // This holds only if the list puts ThermalSimulation's region first, so that the new
        // region is the one left.
        Assert.Equal($"[\"{region}\"]", (await Send(HttpMethod.Get, url)).Body);
    }

    [Fact]
    public async Task ManagePhysicsConditions()
    {
        var id = await ThermalSimulation(withCondition: false);
        // The simulation has one region, so index 1 of the split is its id.
        var region = (await Send(HttpMethod.Get, $"/simulations/{id}/physicsregions")).Body.Split('"')[1];
        var url = $"/simulations/{id}/physicsregions/{region}/physicsconditions";
        var condition = Guid.NewGuid();
        var body = $$"""{"$type":"heatFlux","objectId":"{{condition}}","heatFlux":5}""";
        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, url, body)).Status);
        Assert.Equal((HttpStatusCode.BadRequest, "Object already exists"), await Send(HttpMethod.Post, url, body));
        // Conditions are matched on $type as well; an update cannot turn a heatFlux condition into
        // a fixedTemperature one.
        Assert.Equal((HttpStatusCode.BadRequest, "Object type mismatch"), await Send(HttpMethod.Put, $"{url}/{condition}", """{"$type":"fixedTemperature","temperature":1}"""));
        // Unlike the simulation update, the URL comes back as raw text without JSON quotes.
        Assert.Equal((HttpStatusCode.OK, $"http://localhost{url}/{condition}"), await Send(HttpMethod.Put, $"{url}/{condition}", """{"$type":"heatFlux","heatFlux":7}"""));
        Assert.Contains("\"heatFlux\":7", (await Send(HttpMethod.Get, $"{url}/{condition}")).Body);
        Assert.Equal($"[\"{condition}\"]", (await Send(HttpMethod.Get, url)).Body);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, $"{url}/{condition}")).Status);
        Assert.Equal("[]", (await Send(HttpMethod.Get, url)).Body);
    }

    [Fact]
    public async Task ReadAndReplaceSettings()
    {
        var id = await ThermalSimulation();
        // The settings type is listed in lower case.
        Assert.Equal("[\"thermalsolversettingsdto\"]", (await Send(HttpMethod.Get, $"/simulations/{id}/settings")).Body);
        var settings = (await Send(HttpMethod.Get, $"/simulations/{id}/settings/ThermalSolverSettingsDto")).Body;
        Assert.Contains("\"maxIterations\":100", settings);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Put, $"/simulations/{id}/settings", settings.Replace("100", "5"))).Status);
        // The same settings are read here by the lower-case name and above by the mixed-case one,
        // so the lookup ignores case.
        Assert.Contains("\"maxIterations\":5", (await Send(HttpMethod.Get, $"/simulations/{id}/settings/thermalsolversettingsdto")).Body);
        var plain = Guid.NewGuid();
        await Send(HttpMethod.Post, $"/simulations?simulationId={plain}", """{"name":"plain"}""");
        // The thermal settings do not fit the plain simulation, which has no thermal kind.
        Assert.Equal((HttpStatusCode.BadRequest, "Settings not compatible with the Simulation"), await Send(HttpMethod.Put, $"/simulations/{plain}/settings", settings));
    }

    [Fact]
    public async Task Solve()
    {
        var incomplete = await ThermalSimulation(withCondition: false);
        var refused = Guid.NewGuid();
        Assert.Equal((HttpStatusCode.BadRequest, "Operation failed validation."), await Send(HttpMethod.Post, $"/solve/execute?simulationId={incomplete}&solveId={refused}"));
        // A solve refused by validation leaves no record in the list.
        Assert.DoesNotContain(refused.ToString(), (await Send(HttpMethod.Get, "/solve")).Body);
        await Send(HttpMethod.Put, $"/simulations/{incomplete}/geometry?geometryId={Guid.NewGuid()}");
        // With no solveId given, the service picks the id itself; the unknown geometry id is
        // rejected only here, at solve time.
        Assert.Equal((HttpStatusCode.BadRequest, "Geometry does not exist"), await Send(HttpMethod.Post, $"/solve/execute?simulationId={incomplete}"));

        var id = await ThermalSimulation();
        await Send(HttpMethod.Put, $"/simulations/{id}/geometry?geometryId={service.GeometryId}");
        var solve = await Send(HttpMethod.Post, $"/solve/execute?simulationId={id}");
        Assert.Equal(HttpStatusCode.OK, solve.Status);
        // Each solve works in DataFolder/Physics/<solveId>. The body is the new solve id as a JSON
        // string, so the quotes are trimmed.
        var folder = Path.Combine(service.DataFolder, "Physics", solve.Body.Trim('"'));
        Assert.Contains(service.GeometryId.ToString(), File.ReadAllText(Path.Combine(folder, "input.json")));
        Assert.Contains("condition $type=fixedTemperature", File.ReadAllText(Path.Combine(folder, "result.txt")));
        Assert.Contains(solve.Body, (await Send(HttpMethod.Get, "/solve")).Body);

        // A file where the solve's folder should be makes the solve fail; its record stays listed.
        var failing = Guid.NewGuid();
        File.WriteAllText(Path.Combine(service.DataFolder, "Physics", failing.ToString()), "");
        Assert.Equal((HttpStatusCode.BadRequest, "Solve was aborted"), await Send(HttpMethod.Post, $"/solve/execute?simulationId={id}&solveId={failing}"));
        Assert.Contains(failing.ToString(), (await Send(HttpMethod.Get, "/solve")).Body);
        // An id that failed still belongs to its listed record, so it cannot be used again.
        Assert.Equal((HttpStatusCode.BadRequest, "Operation already exists"), await Send(HttpMethod.Post, $"/solve/execute?simulationId={id}&solveId={failing}"));
    }

    [Fact]
    public async Task DeleteSolve()
    {
        var id = await ThermalSimulation();
        // The new solve's id is taken from the response body, and its folder is expected to be
        // gone after the delete.
        var solve = (await Send(HttpMethod.Post, $"/solve/execute?simulationId={id}")).Body.Trim('"');
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, $"/solve?solveId={solve}")).Status);
        Assert.False(Directory.Exists(Path.Combine(service.DataFolder, "Physics", solve)));
        Assert.DoesNotContain(solve, (await Send(HttpMethod.Get, "/solve")).Body);
        // A second delete gives 404, not the 400 used elsewhere.
        Assert.Equal((HttpStatusCode.NotFound, "Completed solve does not exist"), await Send(HttpMethod.Delete, $"/solve?solveId={solve}"));
    }
}

/*
 * Sets up the web host: controllers, a SQLite context factory, the repositories, validation rules,
 * the thermal proxy, the module manager, the file manager and progress reporters. Before serving,
 * it creates the data folder and the database schema and then hands the module manager and data
 * folder to GeometryMeshServices.Load, so all of these are in place before the first request.
 */
using Melmedex.Artemis.Contracts.Data.Simulation;
using Melmedex.Artemis.Data.Contracts.Repositories;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Module.Contracts.Progress;
using Melmedex.Artemis.Proxy.Thermal;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Services.Contracts;
using Melmedex.Artemis.Services.Physics.Controllers;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Stubs;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
// Settings are read when the services are made, so that a test host's settings count too.
string DataFolder(IServiceProvider services) => Path.GetFullPath(services.GetRequiredService<IConfiguration>()["DataFolder"]);

builder.Services.AddControllers();
// The connection string is read from the "Physics" entry each time a context factory is built.
builder.Services.AddDbContextFactory<ArtemisDbContext>((services, options) =>
    options.UseSqlite(services.GetRequiredService<IConfiguration>().GetConnectionString("Physics")));
builder.Services.AddSingleton<IRootRepositorySource, RootRepositorySource>();
// Each rule gives one message or none, written as a collection expression.
builder.Services.AddSingleton<IRule>(new Rule<PhysicsRegionDto>(region =>
    region.ObjectId == Guid.Empty ? ["The ObjectId of a physics region must not be empty"] : []));
builder.Services.AddSingleton<IRule>(new Rule<ArtemisSimulationOptionsDto>(simulation =>
    string.IsNullOrEmpty(simulation.Name) ? ["The Name of a simulation must not be empty"] : []));
// Every IRule registered above reaches AcceptorRuleFinder through its IEnumerable<IRule>; the
// simulation rule also accepts thermal options, since acceptance is a type test.
builder.Services.AddSingleton<IAcceptorRuleFinder, AcceptorRuleFinder>();
builder.Services.AddSingleton<IRuleEngine, RuleEngine>();
builder.Services.AddSingleton<IDtoValidatorCollection, DtoValidatorCollection>();
builder.Services.AddSingleton<ISolverProxy, ThermalSolverProxy>();
builder.Services.AddSingleton<IModuleManager, ModuleManager>();
builder.Services.AddSingleton<IFileManager>(services => new FileManager(DataFolder(services)));
// Scoped, so each request scope gets its own reporter and its own OperationId.
builder.Services.AddScoped(typeof(IProgressReporter<>), typeof(ProgressReporter<>));

var app = builder.Build();
// DataFolder throws when the setting is missing, since GetFullPath does not take null.
Directory.CreateDirectory(DataFolder(app.Services));
// EnsureCreated builds the schema only when the database does not exist; an existing database is
// left as it is.
using (var db = app.Services.GetRequiredService<IDbContextFactory<ArtemisDbContext>>().CreateDbContext())
    db.Database.EnsureCreated();
GeometryMeshServices.Load(app.Services.GetRequiredService<IModuleManager>(), DataFolder(app.Services));
app.MapControllers();
app.Run();

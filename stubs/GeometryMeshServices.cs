// Stand-in for the geometry and mesh services, which load geometries and meshes into the store. At start
// it loads one view per file found in the data folder's Geometry and Mesh subfolders, the file's name
// being the view's GUID; a view gives only the file's path.
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Module.Contracts;

namespace Melmedex.Artemis.Stubs
{
    public record GeometryView(string Path) : IGeometryView;

    public record MeshView(string Path) : IMeshView;

    public static class GeometryMeshServices
    {
        public static void Load(IModuleManager moduleManager, string dataFolder)
        {
            Load(moduleManager, dataFolder, ModuleIdentifier.Geometry, file => new GeometryView(file));
            Load(moduleManager, dataFolder, ModuleIdentifier.Mesh, file => new MeshView(file));
        }

        private static void Load(IModuleManager moduleManager, string dataFolder, ModuleIdentifier module, Func<string, object> view)
        {
            var folder = Directory.CreateDirectory(Path.Combine(dataFolder, module.ToString()));
            foreach (var file in folder.EnumerateFiles())
                if (Guid.TryParse(Path.GetFileNameWithoutExtension(file.Name), out var id))
                    moduleManager.LoadSharedInstance(module, Guid.Empty, id, view(file.FullName));
        }
    }
}

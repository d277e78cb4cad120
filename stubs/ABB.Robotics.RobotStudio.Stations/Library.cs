// Stand-in for RobotStudio (the host program): component libraries (.rslib) and their document info. A library is
// written as the service's XML export and read back through its XML import; one saved earlier in this process loads
// as a copy of what was saved (so mechanisms keep their joints), with its document info.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using RobotStudio.API.Internal;

namespace ABB.Robotics.RobotStudio.Stations
{
    public class GraphicComponentLibrary
    {
        static readonly Dictionary<string, KeyValuePair<GraphicComponent, DocumentInfo>> Saved =
            new Dictionary<string, KeyValuePair<GraphicComponent, DocumentInfo>>();

        GraphicComponent _root;

        public GraphicComponent RootComponent
        {
            get => _root;
            set { _root = value; if (value != null) value.Library = this; }
        }

        public DocumentInfo DocumentInfo { get; private set; } = new DocumentInfo();
        public FileInfo FileInfo { get; private set; }

        public static GraphicComponentLibrary Load(string path, bool flag)
        {
            string full = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
            var lib = new GraphicComponentLibrary { FileInfo = new FileInfo(full) };
            if (Saved.TryGetValue(full, out var saved))
            {
                lib.RootComponent = (GraphicComponent)saved.Key.Copy();
                lib.DocumentInfo = saved.Value.Clone();
            }
            else
            {
                string name = Path.GetFileNameWithoutExtension(full);
                lib.RootComponent = ApiServices.ModelingService.XmlCompiler.Import(File.ReadAllText(full), null, Path.GetDirectoryName(full), name, name, null);
            }
            // The host reports the loaded smart components to the service, then the end of the load.
            var manager = ApiServices.ModelingService.SmartComponent;
            foreach (SmartComponent sc in lib.RootComponent.Descendants(true).OfType<SmartComponent>())
                manager.ComponentLoaded(sc);
            manager.LoadComplete(lib.RootComponent.ContainingProject);
            return lib;
        }

        public void SaveAs(string path)
        {
            string full = Path.GetFullPath(path);
            ApiServices.ModelingService.XmlCompiler.Export(RootComponent, full, Path.GetDirectoryName(full));
            Saved[full] = new KeyValuePair<GraphicComponent, DocumentInfo>((GraphicComponent)RootComponent.Copy(), DocumentInfo.Clone());
            FileInfo = new FileInfo(full);
        }

        public void Close() { }
    }

    public class DocumentInfo
    {
        public string Title { get; set; }
        public string Type { get; set; }
        public string Comments { get; set; }
        public string Author { get; set; }
        public string Revision { get; set; }
        public Image Preview { get; set; }

        internal DocumentInfo Clone() => (DocumentInfo)MemberwiseClone();
    }
}

/*
 * Implements the API XML compiler interface by passing work to GraphicComponentCompiler,
 * LibraryCompiler and TextToXml: it imports graphic components from XML text or library variant
 * files, exports them, and reads XML files into documents.
 */
namespace RobotStudio.Services.Modeling {

  using ABB.Robotics.Math;
  using ABB.Robotics.RobotStudio;
  using ABB.Robotics.RobotStudio.Stations;
  using RobotStudio.API.Internal;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Xml;

  public class XmlCompiler : IApiXmlCompiler {

    public GraphicComponent Import(string xml, ProjectObject parent, string refDir, string defaultName, string defaultResource, ReferencedProjectFileNotFoundEventHandler notFound) {

      // Each call gets a new compiler, so the notFound handler is attached only for this import.
      GraphicComponentCompiler gcc = new GraphicComponentCompiler();

      if (notFound != null)
        gcc.ReferencedFileNotFound += notFound;

      return gcc.Compile(parent, xml, refDir, defaultName, defaultResource);
    }

    public GraphicComponent Import(string libraryXmlFile, string libraryFileName, Dictionary<string, string> replacements) {
      // Variant import keeps geometry, reports nothing and builds collision-level detail.
      LibraryCompiler.Options opts = new LibraryCompiler.Options();
      opts.RemoveGeometry = false;
      opts.Verbosity = Verbosity.Silent;
      opts.Detail = DetailLevels.Collision;

      return LibraryCompiler.CompileVariant(libraryXmlFile, libraryFileName, opts, replacements);
    }

    public void Export(ProjectObject gc, string path, string refDir) {
      GraphicComponentCompiler.Export(gc, path, refDir);
    }

    public XmlDocument TextToXml(string xmlFile) {

      // Disposing the reader after conversion closes the file.
      using (var str = new StreamReader(xmlFile)) {
        return RobotStudio.Services.Modeling.TextToXml.Convert(str);
      }
    }

  }
}

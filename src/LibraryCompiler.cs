/*
 * Compiles XML library descriptions into graphic component library files or PNG previews. The
 * compile entry points copy Options into static settings on GraphicComponentCompiler, run the
 * recursive CompileRec, and in a finally block restore Detail and Progress and dispose the shared
 * preview form. CompileRec validates each description against a schema loaded once, follows
 * Include elements, and expands each Library and its Variant children. For each one it substitutes
 * attribute values and {name} placeholders into the model XML, imports the component, and saves it
 * or its preview. Preview settings are merged from default, library and variant properties into
 * ImageOptions, and CreatePreview renders them through one form reused across a compile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using System.IO;
using System.Drawing;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Stations.Forms;
using ABB.Robotics.Math;
using System.Text.RegularExpressions;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Modeling
{
    public static class LibraryCompiler
    {
        /// <summary>
        /// Runs once, before first use of the class. If the schema file under
        /// ApiConfiguration.DataDirectory cannot be loaded, the exception surfaces as a type
        /// initialization failure on every later call.
        /// </summary>
        static LibraryCompiler()
        {
            _schemaSet = new XmlSchemaSet();
            _schemaSet.Add("urn:abb-robotics-robotstudio-librarycompiler", Path.Combine(ApiConfiguration.DataDirectory, "Schemas/LibraryCompilerSchema.xsd"));
        }

        /// <summary>
        /// Holds only the librarycompiler namespace schema. CheckValidity in CompileRec therefore
        /// validates documents whose root is in that namespace.
        /// </summary>
        static XmlSchemaSet _schemaSet;

        public class Options
        {
            /// <summary>
            /// _meshParams must be assigned before the four mesh setters below. Otherwise the later
            /// assignment of the defaults would replace the values those setters write.
            /// </summary>
            public Options()
            {
                RemoveGeometry = false;
                OptimizeGraphics = false;
                _meshParams = OptimizeMeshParameters.Default;
                CollapseVertices = false;
                KeepWireframe = true;
                KeepSnapPoints = true;
                KeepTexCoords = true;
                Detail = DetailLevels.Default;
                Verbosity = RobotStudio.Services.Modeling.Verbosity.Medium;
            }

            public bool RemoveGeometry
            {
                get;
                set;
            }
            /// <summary>
            /// Honoured only when RemoveGeometry is also true. In CompileRec it also halves each
            /// library's progress share, which leaves room for the mesh optimization step.
            /// </summary>
            public bool OptimizeGraphics
            {
                get;
                set;
            }
            OptimizeMeshParameters _meshParams;
            /// <summary>
            /// The only way to read back CollapseVertices, KeepWireframe, KeepSnapPoints and
            /// KeepTexCoords. Those setters have no getters and write straight into these
            /// parameters.
            /// </summary>
            public OptimizeMeshParameters MeshParameters
            {
                get { return _meshParams; }
            }
            public bool CollapseVertices
            {
                set { _meshParams.MergeVertices = value; }
            }
            public bool KeepWireframe
            {
                set { _meshParams.PreserveWireframe = value; }
            }
            public bool KeepSnapPoints
            {
                set { _meshParams.PreserveSnapPoints = value; }
            }
            public bool KeepTexCoords
            {
                set { _meshParams.PreserveTextureCoordinates = value; }
            }
            public DetailLevels Detail
            {
                get;
                set;
            }
            public Verbosity Verbosity
            {
                get;
                set;
            }
            /// <summary>
            /// Handed to GraphicComponentCompiler and to MeshServices.OptimizeGraphics. The entry
            /// points reset the static copy to null when they finish.
            /// </summary>
            public ProgressNotification Progress
            {
                get;
                set;
            }
            /// <summary>
            /// When true, a PNG preview is written instead of a .rslib library. CompileVariant, in
            /// its component-returning form, also uses the source directory as its output directory
            /// when this is set.
            /// </summary>
            public bool OnlyPreviews
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Compiles every library and variant in fileName. Relative sources resolve against refDir
        /// and outputs go under outDir, over the progress range 0 to 1. CompileRec returns null
        /// here because no variant name is given.
        /// </summary>
        public static void Compile(string fileName, string refDir, string outDir, Options options)
        {
            // Passed by reference so CompileRec can hand back the preview settings of the last
            // variant it processed. This method does not use them.
            LibraryCompiler.ImageOptions io = null;

            try
            {
                GraphicComponentCompiler.Detail = options.Detail;
                GraphicComponentCompiler.Verbosity = options.Verbosity;
                GraphicComponentCompiler.Progress = options.Progress;

                LibraryCompiler.CompileRec(fileName, refDir, outDir, options, String.Empty, null, 0, 1, ref io);
            }
            finally
            {
                GraphicComponentCompiler.Detail = DetailLevels.Default;
                GraphicComponentCompiler.Progress = null;
                if (_form != null)
                {
                    _form.Close();
                    _form.Dispose();
                    _form = null;
                }
            }
        }

        /// <summary>
        /// Imports one component XML file, optionally strips its geometry, and renders a preview.
        /// It then writes either a PNG next to libPath or a library at libPath, with the title and
        /// revision taken from the component name.
        /// </summary>
        public static void CompileRsxml(string fileName, string libPath, Options options)
        {
            try
            {
                GraphicComponentCompiler.Detail = options.Detail;
                GraphicComponentCompiler.Verbosity = options.Verbosity;
                GraphicComponentCompiler.Progress = options.Progress;

                GraphicComponent gc = GraphicComponent.ImportXml(fileName);
                if(options.RemoveGeometry)
                {
                    gc.DeleteGeometry();
                    if (options.OptimizeGraphics)
                    {
                        MeshServices.OptimizeGraphics(gc, options.MeshParameters, options.Verbosity == Verbosity.Full, null, 0, 1);
                    }
                }

                // Forces a rendered preview. Every other ImageOptions field keeps its default:
                // look direction (-4,5,-3), no flip, no extra zoom or pan.
                var io = new ImageOptions { Generate = true };
                Image img = CreatePreview(gc, io, false);
                if (options.OnlyPreviews)
                {
                    string pngFile = Path.ChangeExtension(libPath, ".png");
                    img.Save(pngFile);
                    if (options.Verbosity > RobotStudio.Services.Modeling.Verbosity.Silent)
                        Logger.AddMessage(new LogMessage("Created " + pngFile));
                }
                else
                {
                    GraphicComponentLibrary gl = gc.MoveDefinitionToLibrary();

                    // A trailing two-character numeric part becomes the revision. For example,
                    // "Gripper_Large_03" gives Revision "03" and Title "Gripper Large", while
                    // "Gripper_3" keeps its name and gives Title "Gripper 3".
                    string name = gc.Name;
                    string last = name.Split('_').Last();
                    int revision;
                    if (last.Length == 2 && int.TryParse(last, out revision))
                    {
                        gl.DocumentInfo.Revision = last;
                        name = name.Substring(0, name.LastIndexOf('_'));
                    }
                    gl.DocumentInfo.Title = name.Replace('_', ' ');
                    // The author is a fixed string here, not read from the imported file.
                    gl.DocumentInfo.Author = "Contoso";
                    gl.DocumentInfo.Preview = img;
                    gl.SaveAs(libPath);
                    gl.Close();
                    if (options.Verbosity > RobotStudio.Services.Modeling.Verbosity.Silent)
                        Logger.AddMessage(new LogMessage("Created " + libPath));
                }
            }
            finally
            {
                GraphicComponentCompiler.Detail = DetailLevels.Default;
                GraphicComponentCompiler.Progress = null;
                if (_form != null)
                {
                    _form.Close();
                    _form.Dispose();
                    _form = null;
                }
            }
        }

        /// <summary>
        /// One target of an Attribute definition: an XPath into the model XML and an optional
        /// format. The format uses {name} placeholders for attributes that list several names.
        /// </summary>
        private class VariableInstance
        {
            public string xpath;
            public string format;
        }

        /// <summary>
        /// Builds only the variants whose file name matches variantName and returns the first match
        /// to the caller. With OnlyPreviews false, the output directory is empty, so CompileRec
        /// returns the component before saving anything. With OnlyPreviews true, a PNG is also
        /// written next to fileName.
        /// </summary>
        public static GraphicComponent CompileVariant(string fileName, string variantName, Options options, Dictionary<string, string> replacements)
        {
            try
            {
                GraphicComponentCompiler.Detail = options.Detail;
                GraphicComponentCompiler.Verbosity = options.Verbosity;
                GraphicComponentCompiler.Progress = options.Progress;

                string refDir = Path.GetDirectoryName(fileName);
                ImageOptions io = null;
                return CompileRec(fileName, refDir, options.OnlyPreviews ? refDir : string.Empty, options, variantName, replacements, 0, 1, ref io);
            }
            finally
            {
                GraphicComponentCompiler.Detail = DetailLevels.Default;
                GraphicComponentCompiler.Progress = null;
                if (_form != null)
                {
                    _form.Close();
                    _form.Dispose();
                    _form = null;
                }
            }
        }

        /// <summary>
        /// Compiles the matching variant in memory, renders it with the first existing
        /// GraphicControl, then deletes the component. Any exception, including the case where no
        /// GraphicControl exists yet, yields null.
        /// </summary>
        public static Image CreatePreview(string fileName, string variantName, Dictionary<string, string> replacements)
        {
            try
            {
                GraphicComponentCompiler.Verbosity = Verbosity.Silent;
                string refDir = Path.GetDirectoryName(fileName);
                ImageOptions io = null;
                // CompileRec fills io from the matched variant's DocumentProperties, so the
                // screenshot uses that variant's look direction.
                var gc = CompileRec(fileName, refDir, string.Empty, new LibraryCompiler.Options {Verbosity=Verbosity.Silent}, variantName, replacements, 0, 1, ref io);
                var img = CreatePreview(gc, io, true);
                gc.Delete();
                return img;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the matching variants to outDir. It returns true only when CompileRec returned a
        /// component, which happens only for a non-empty variantName that matched a variant.
        /// </summary>
        public static bool CompileVariant(string fileName, string variantName, string outDir, Options options, Dictionary<string, string> replacements)
        {
            try
            {
                GraphicComponentCompiler.Detail = options.Detail;
                GraphicComponentCompiler.Verbosity = options.Verbosity;
                GraphicComponentCompiler.Progress = options.Progress;

                string refDir = Path.GetDirectoryName(fileName);
                ImageOptions io = null;
                return CompileRec(fileName, refDir, outDir, options, variantName, replacements, 0, 1, ref io) != null;
            }
            finally
            {
                GraphicComponentCompiler.Detail = DetailLevels.Default;
                GraphicComponentCompiler.Progress = null;
                if (_form != null)
                {
                    _form.Close();
                    _form.Dispose();
                    _form = null;
                }
            }
        }

        /// <summary>
        /// Compiles one description file over the progress slice [progressStart, progressEnd]. With
        /// an empty variantName it writes every variant and returns null. Otherwise it returns the
        /// first component whose file name matches variantName, searching includes before
        /// libraries. io receives the preview settings of the last variant processed.
        /// </summary>
        private static GraphicComponent CompileRec(string fileName, string refDir, string outDir, Options options, string variantName, Dictionary<string, string> replace, double progressStart, double progressEnd, ref ImageOptions io)
        {
            if (options.Verbosity > RobotStudio.Services.Modeling.Verbosity.Silent)
                Logger.AddMessage(new LogMessage("Compiling " + fileName));

            XPathNavigator doc = new XPathDocument(fileName).CreateNavigator();
            XPathNodeIterator it = doc.Select("/LibraryTypes");
            // A LibraryTypes document is an index rather than a compiler description. Each Variant
            // element's text is a path relative to refDir. The LibraryTemplates.xml in that path's
            // directory is compiled with the path's file name as the variant to build.
            if(it.Count == 1 && string.IsNullOrEmpty(variantName))
            {
                it = it.Current.Select("//Variant");
                while(it.MoveNext())
                {
                    string variantFileName = Path.Combine(refDir, it.Current.InnerXml);
                    string templateFile = Path.Combine(Path.GetDirectoryName(variantFileName), "LibraryTemplates.xml");
                    if (File.Exists(templateFile))
                        CompileVariant(templateFile, Path.GetFileName(variantFileName), outDir, options, replace);
                }
                return null;
            }

            StringBuilder schemaErrors = new StringBuilder();
            // Collects every validation message and throws them together as one XmlException.
            // Nothing is compiled from an invalid file.
            if (doc.CheckValidity(_schemaSet, (sender, e) => schemaErrors.AppendLine(e.Message)) == false)
                throw new XmlException(schemaErrors.ToString());

            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("lc", "urn:abb-robotics-robotstudio-librarycompiler");

            string baseFileName;
            // The resources attribute overrides the base name passed to ImportXml. Without it,
            // "Grippers.xml" gives "Grippers".
            it = doc.Select("/lc:LibraryCompiler/@resources", ns);
            if (it.MoveNext())
            {
                baseFileName = it.Current.Value;
            }
            else
            {
                baseFileName = Path.GetFileNameWithoutExtension(fileName);
            }

            it = doc.Select("/lc:LibraryCompiler/lc:Include", ns);
            // Splits this call's progress slice evenly over the includes. For example, range 0 to
            // 1 with four includes gives 0.25 each.
            double stepInclude = it.Count > 0 ? (progressEnd - progressStart) / it.Count : 0;
            double currReference = progressStart;
            while (it.MoveNext())
            {
                string sourceFile = it.Current.GetAttribute("source", "");
                if (!Path.IsPathRooted(sourceFile))
                    sourceFile = Path.Combine(refDir, sourceFile);
                // Arguments evaluate left to right. The include therefore receives the old
                // currReference as its start and the advanced value as its end, such as [0, 0.25]
                // and then [0.25, 0.5].
                GraphicComponent gcVar = CompileRec(sourceFile, Path.GetDirectoryName(sourceFile), outDir, options, variantName, replace, currReference, currReference += stepInclude, ref io);
                // A non-null result means the requested variant was found in the included file.
                // The search stops, and neither the remaining includes nor this file's libraries
                // are compiled.
                if (gcVar != null)
                    return gcVar;
            }

            XPathNodeIterator libIt = doc.Select("/lc:LibraryCompiler/lc:Library", ns);
            // Libraries share the same slice as the includes, because currReference is reset to
            // progressStart below. For example, two libraries with OptimizeGraphics give 0.25 per
            // library for import and 0.25 for optimization.
            double stepLibrary = libIt.Count > 0 ? (progressEnd - progressStart) / libIt.Count : 0;
            if (options.OptimizeGraphics)
                stepLibrary *= 0.5;
            currReference = progressStart;
            while (libIt.MoveNext())
            {
                XPathNavigator lib = libIt.Current;
                string model = string.Empty;
                string fileNameStation = lib.GetAttribute("source", "");
                string sourceDir = refDir;
                // Without a source attribute, the model is inline. The first child element whose
                // namespace URI contains "graphiccomponent" is taken as the model XML.
                if (string.IsNullOrEmpty(fileNameStation))
                {
                    XPathNodeIterator itModel = lib.SelectChildren(XPathNodeType.Element);
                    itModel.MoveNext();
                    while (itModel.Current.NamespaceURI.Contains("graphiccomponent") == false)
                    {
                        itModel.MoveNext();
                    }
                    model = itModel.Current.OuterXml;
                }
                else
                {
                    if (!Path.IsPathRooted(fileNameStation))
                        fileNameStation = Path.Combine(refDir, fileNameStation);
                    sourceDir = Path.GetDirectoryName(fileNameStation);
                    // A .txt source is not read as XML. The model stays empty, and the component
                    // is later built with Mechanism.CreateFromScript.
                    if (Path.GetExtension(fileNameStation).ToLower() != ".txt")
                    {
                        model = File.ReadAllText(fileNameStation);
                    }
                }
                it = lib.Select("lc:Attribute", ns);
                Dictionary<string, List<VariableInstance>> attrib = new Dictionary<string, List<VariableInstance>>();
                // An Attribute name may list several instance attributes separated by ';' or ','.
                // A direct xpath is allowed only for a single name, and every Instance of a
                // multi-name attribute needs a format. A repeated name makes Dictionary.Add throw.
                while (it.MoveNext())
                {
                    string attr = it.Current.GetAttribute("name", "");
                    bool multiAttr = attr.Split(';', ',').Length > 1;
                    List<VariableInstance> insts = new List<VariableInstance>();
                    string xpath = it.Current.GetAttribute("xpath", "");
                    if (string.IsNullOrEmpty(xpath) == false)
                    {
                        if (multiAttr)
                            throw new System.ApplicationException("Must use format with multiple variables");
                        insts.Add(new VariableInstance { xpath = xpath });
                    }
                    XPathNodeIterator inst = it.Current.Select("lc:Instance", ns);
                    while (inst.MoveNext())
                    {
                        xpath = inst.Current.GetAttribute("xpath", "");
                        string format = inst.Current.GetAttribute("format", "");
                        if (multiAttr && string.IsNullOrEmpty(format))
                            throw new System.ApplicationException("Must use format with multiple variables");
                        insts.Add(new VariableInstance { xpath = xpath, format = format });
                    }
                    attrib.Add(attr, insts);
                }
                bool continueVar = true;
                XPathNodeIterator var = lib.Select("lc:Variant", ns);
                // Iterates the Variant children. When a library has none, the loop runs exactly
                // once with the Library element itself as the instance, and continueVar ends it.
                // When variants exist, running out of them breaks the loop.
                while (continueVar)
                {
                    XPathNavigator inst;
                    // Divides the library's share among its variants. For example, 0.5 over five
                    // variants gives 0.1 each.
                    double stepVariant = var.Count > 0 ? stepLibrary / var.Count : stepLibrary;
                    if (var.MoveNext())
                        inst = var.Current;
                    else
                    {
                        if (var.Count > 0)
                            break;
                        inst = lib;
                        continueVar = false;
                    }

                    string fileNameGC = string.Empty;
                    // The output name comes from the variant's, or library's, fileName attribute.
                    // Failing that, it is the source file's name with .rslib, so "Conveyor.xml"
                    // gives "Conveyor.rslib".
                    fileNameGC = inst.GetAttribute("fileName", "");
                    if (string.IsNullOrEmpty(fileNameGC) && string.IsNullOrEmpty(fileNameStation) == false)
                        fileNameGC = Path.GetFileNameWithoutExtension(fileNameStation) + ".rslib";
                    if (string.IsNullOrEmpty(fileNameGC))
                        throw new System.ApplicationException("fileName not specified");

                    Dictionary<string, string> matches = null;
                    // In variantName, '*' matches any run of word characters, and the whole name
                    // must match, ignoring case. For example, "Gripper*.rslib" matches
                    // "gripper_200.rslib". On a mismatch, RegexHelper.Match may still accept the
                    // name and supply captured values. In that case the output takes variantName
                    // as its file name.
                    if (!string.IsNullOrEmpty(variantName) &&
                        (new Regex("^" + Regex.Escape(variantName).Replace("\\*", "\\w*") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).IsMatch(fileNameGC) == false)
                    {
                        if (RegexHelper.Match(fileNameGC, variantName, out matches) == false)
                            continue;
                        fileNameGC = variantName;
                    }
                    if (matches == null)
                        matches = new Dictionary<string, string>();

                    // Replacements from the caller override captured values that have the same
                    // key.
                    if (replace != null)
                    {
                        foreach (var repl in replace)
                        {
                            matches[repl.Key] = repl.Value;
                        }
                    }

                    // Variables are evaluated in document order against the growing dictionary, so
                    // a value can use earlier ones. Substitution is textual only. If W is "100", a
                    // value of "{W}*2" becomes "100*2", and a condition is evaluated only after
                    // its placeholders are filled.
                    XPathNodeIterator props = lib.Select("lc:Variable", ns);
                    while (props.MoveNext())
                    {
                        string condition = props.Current.GetAttribute("condition", "");
                        if (string.IsNullOrEmpty(condition) || EvaluateCondition(Replace(condition, matches)) == true)
                            matches[props.Current.GetAttribute("name", "")] = Replace(props.Current.GetAttribute("value", ""), matches);
                    }
                    XmlDocument xmlDoc = null;
                    if (string.IsNullOrEmpty(model) == false)
                    {
                        xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(model);
                        XmlNamespaceManager xmlNS = new XmlNamespaceManager(xmlDoc.NameTable);
                        xmlNS.AddNamespace("gc", "urn:abb-robotics-robotstudio-graphiccomponent");

                        // Values are read from the current instance element. An attribute
                        // definition is skipped unless every listed name has a non-empty value
                        // there.
                        foreach (var attr in attrib)
                        {
                            List<String> names = attr.Key.Split(';', ',').ToList<string>();
                            string[] values = names.Select(k => inst.GetAttribute(k, "")).ToArray();
                            if (values.Length < 1)
                                continue;
                            if (values.All((v) => !string.IsNullOrEmpty(v)) == false)
                                continue;
                            foreach (var vi in attr.Value)
                            {
                                bool pathExists = false;
                                foreach (XmlNode att in xmlDoc.SelectNodes(vi.xpath, xmlNS))
                                {
                                    string format = vi.format;
                                    if (string.IsNullOrEmpty(format))
                                        att.Value = values.First();
                                    else
                                    {
                                        // Turns named placeholders into positional ones for
                                        // string.Format. With names W,H and format "{W}x{H}", this
                                        // gives "{0}x{1}"; values 100 and 50 then produce
                                        // "100x50".
                                        foreach(string key in names)
                                        {
                                            format = format.Replace("{" + key + "}", "{" + names.IndexOf(key) + "}");
                                        }
                                        string formattedValue = string.Format(format, values);
                                        att.Value = formattedValue;
                                    }
                                    pathExists = true;
                                }
                                // Every target XPath must match at least one node in the model,
                                // otherwise the variant fails.
                                if (!pathExists)
                                    throw new System.ApplicationException(vi.xpath + " not found");
                            }
                        }
                        // Replaces placeholders in node values. The null check skips nodes without
                        // a value, such as elements.
                        foreach (XmlNode node in xmlDoc.SelectNodes("//*|//@*", xmlNS))
                        {
                            if (node.Value != null)
                                node.Value = Replace(node.Value, matches);
                        }
                        // Runs after substitution, so conditions see the final values. An element
                        // whose condition is false is removed together with its subtree.
                        foreach (XmlElement eleRemove in xmlDoc.SelectNodes("//*[@condition]"))
                        {
                            if (!EvaluateCondition(eleRemove.GetAttribute("condition")))
                                eleRemove.ParentNode.RemoveChild(eleRemove);
                        }
                    }

                    GraphicComponent gc;
                    if (xmlDoc != null)
                    {
                        // Sets the importer's progress slice and advances currReference past it.
                        // The output name without extension becomes the component name argument.
                        GraphicComponentCompiler.ProgressStart = currReference;
                        GraphicComponentCompiler.ProgressEnd = currReference += stepVariant;
                        gc = GraphicComponent.ImportXml(xmlDoc.OuterXml, sourceDir, Path.GetFileNameWithoutExtension(fileNameGC), baseFileName);
                    }
                    else
                    {
                        gc = Mechanism.CreateFromScript(fileNameStation);
                    }
                    if (options.RemoveGeometry)
                    {
                        gc.DeleteGeometry();
                        if (options.OptimizeGraphics)
                        {
                            // Advances currReference again, into the half of the slice reserved
                            // when OptimizeGraphics halved stepLibrary.
                            MeshServices.OptimizeGraphics(gc, options.MeshParameters, options.Verbosity == Verbosity.Full, options.Progress, currReference, currReference += stepVariant);
                        }
                    }

                    // A new ImageOptions is created per variant and layered from defaults, then
                    // library, then variant properties, so later sources override earlier ones.
                    // Assigning through the ref parameter lets callers see the last variant's
                    // settings.
                    io = new ImageOptions();
                    GetImageOptions(doc.Select("/lc:LibraryCompiler/lc:DefaultProperties/*", ns), io);
                    GetImageOptions(lib.Select("lc:DocumentProperties/*", ns), io);
                    GetImageOptions(inst.Select("lc:DocumentProperties/*", ns), io);

                    // An in-memory variant request returns here, before any directory or file is
                    // written.
                    if (string.IsNullOrEmpty(variantName) == false && string.IsNullOrEmpty(outDir))
                        return gc;

                    fileNameGC = Path.GetFullPath(Path.Combine(outDir, fileNameGC));
                    string gcDir = Path.GetDirectoryName(fileNameGC);
                    if (Directory.Exists(gcDir) == false)
                        Directory.CreateDirectory(gcDir);

                    Image img = null;
                    // The default preview file is "<output name>.png" relative to refDir, not to
                    // outDir. For example, an output of "Gripper.rslib" looks for
                    // refDir\Gripper.png.
                    if (string.IsNullOrEmpty(io.Source))
                        io.Source = Path.GetFileNameWithoutExtension(fileNameGC) + ".png";
                    if (!Path.IsPathRooted(io.Source))
                        io.Source = Path.Combine(refDir, io.Source);

                    // Preview source in order of priority: a rendered image, an existing PNG file,
                    // a SmartComponent icon, otherwise none. The file is copied into a new Bitmap
                    // so the source file is not kept open.
                    if (io.Generate)
                    {
                        img = CreatePreview(gc, io, false);
                    }
                    else if (File.Exists(io.Source))
                    {
                        using (Bitmap file = new Bitmap(io.Source))
                            img = new Bitmap(file);
                    }
                    else if (gc is SmartComponent)
                    {
                        img = ((SmartComponent)gc).Icon;
                    }

                    if (options.OnlyPreviews)
                    {
                        if (img != null)
                        {
                            string pngFile = Path.Combine(gcDir, Path.GetFileNameWithoutExtension(fileNameGC) + ".png");
                            img.Save(pngFile, System.Drawing.Imaging.ImageFormat.Png);
                            if (options.Verbosity > RobotStudio.Services.Modeling.Verbosity.Silent)
                                Logger.AddMessage(new LogMessage("Created " + pngFile));
                        }
                    }
                    else
                    {
                        GraphicComponentLibrary gl = gc.MoveDefinitionToLibrary();

                        // Document info is layered in the same order as the image options, so
                        // variant properties override library properties, which override the
                        // defaults.
                        UpdateDocumentInfo(gl, doc.Select("/lc:LibraryCompiler/lc:DefaultProperties/*", ns));
                        UpdateDocumentInfo(gl, lib.Select("lc:DocumentProperties/*", ns));
                        UpdateDocumentInfo(gl, inst.Select("lc:DocumentProperties/*", ns));

                        // Fallbacks apply only to fields the properties left empty. A title is
                        // built from the component name with underscores as spaces, and a type
                        // from the mechanism type or the class name.
                        if (string.IsNullOrEmpty(gl.DocumentInfo.Title))
                            gl.DocumentInfo.Title = gc.Name.Replace('_', ' ');
                        if (string.IsNullOrEmpty(gl.DocumentInfo.Type))
                        {
                            if (gc is Mechanism)
                                gl.DocumentInfo.Type = ((Mechanism)gc).MechanismType.ToString();
                            else
                                gl.DocumentInfo.Type = gc.GetType().Name;
                        }
                        if (string.IsNullOrEmpty(gl.DocumentInfo.Comments) && gc is SmartComponent)
                            gl.DocumentInfo.Comments = ((SmartComponent)gc).Description;
                        gl.DocumentInfo.Preview = img;

                        gl.SaveAs(fileNameGC);
                        gl.Close();

                        // Shortens long paths for the log message only, after saving. It keeps the
                        // part up to a separator near the start, inserts "...", and keeps the part
                        // from a separator in the last 35 characters.
                        if (fileNameGC.Length > 75)
                        {
                            int p1 = fileNameGC.LastIndexOf(Path.DirectorySeparatorChar, 35);
                            int p2 = fileNameGC.IndexOf(Path.DirectorySeparatorChar, fileNameGC.Length - 35);
                            if (p2 == -1)
                                p2 = fileNameGC.LastIndexOf(Path.DirectorySeparatorChar);
                            fileNameGC = fileNameGC.Substring(0, p1 + 1) + "..." + fileNameGC.Substring(p2);
                        }

                        if (options.Verbosity > RobotStudio.Services.Modeling.Verbosity.Silent)
                            Logger.AddMessage(new LogMessage("Created " + fileNameGC));
                    }

                    // For a variant request, the first match is returned after it is saved, and
                    // the remaining variants are not processed.
                    if (!string.IsNullOrEmpty(variantName))
                        return gc;
                }
            }
            return null;
        }

        /// <summary>
        /// Splits a condition into one numeric comparison. Neither side may contain '=', '&lt;',
        /// '&gt;' or '!', so "a&lt;=b" backtracks from "&lt;" to "&lt;=".
        /// </summary>
        static Regex conditionRegex = new Regex(@"(?<lhs>[^=<>!]+)(?<op>==|<|>|!=|<=|>=)(?<rhs>[^=<>!]+)");

        /// <summary>
        /// Returns the LogicExpression result when that class accepts the string. Otherwise it
        /// compares two MathExpression values; for example, "2*50&gt;=100" evaluates to 100 &gt;=
        /// 100, which is true. Anything else throws.
        /// </summary>
        private static bool EvaluateCondition(string condition)
        {
            LogicExpression le = new LogicExpression(condition, true);
            if (le.IsValid)
                return le.Evaluate();

            Match m = conditionRegex.Match(condition);
            if (m.Success)
            {
                string lhs = m.Groups["lhs"].Value;
                string rhs = m.Groups["rhs"].Value;
                string op = m.Groups["op"].Value;
                MathExpression me1 = new MathExpression(lhs);
                MathExpression me2 = new MathExpression(rhs);
                if (me1.IsValid && me2.IsValid)
                {
                    double v1 = me1.Evaluate();
                    double v2 = me2.Evaluate();
                    switch (op)
                    {
                        case "==":
                            return v1 == v2;
                        case "<=":
                            return v1 <= v2;
                        case ">=":
                            return v1 >= v2;
                        case "!=":
                            return v1 != v2;
                        case ">":
                            return v1 > v2;
                        case "<":
                            return v1 < v2;
                    }
                }
            }

            throw new System.ApplicationException("Invalid condition: " + condition);
        }

        /// <summary>
        /// Literal text replacement of "{key}" for each entry, in dictionary order, so a replaced
        /// value may itself be rewritten by a later entry. A null dictionary returns the input
        /// unchanged.
        /// </summary>
        private static string Replace(string str, Dictionary<string, string> replacements)
        {
            if (replacements != null)
            {
                foreach (var repl in replacements)
                {
                    str = str.Replace("{" + repl.Key + "}", repl.Value);
                }
            }

            return str;
        }

        /// <summary>
        /// Copies the recognised elements into the library's document info, and later elements
        /// overwrite earlier ones. Other elements, such as Image, are ignored.
        /// </summary>
        private static void UpdateDocumentInfo(GraphicComponentLibrary lib, XPathNodeIterator iter)
        {
            while (iter.MoveNext())
            {
                var node = iter.Current;
                switch (node.LocalName)
                {
                    case "Title":
                        lib.DocumentInfo.Title = node.Value;
                        break;
                    case "Author":
                        lib.DocumentInfo.Author = node.Value;
                        break;
                    case "Revision":
                        lib.DocumentInfo.Revision = node.Value;
                        break;
                    case "Comments":
                        lib.DocumentInfo.Comments = node.Value;
                        break;
                    case "Type":
                        lib.DocumentInfo.Type = node.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Preview settings for one variant. Zoom and PanY are offsets added to the base values 25
        /// and 10 in CreatePreview, and LookDir is the camera direction.
        /// </summary>
        private class ImageOptions
        {
            internal string Source;
            internal bool Generate;
            internal bool Flip;
            internal int Zoom = 0;
            internal int PanX = 0;
            internal int PanY = 0;
            internal Vector3 LookDir = new Vector3(-4, 5, -3);
        }

        /// <summary>
        /// Reads only Image elements, overriding just the attributes that are present. XmlConvert
        /// throws on malformed booleans or integers.
        /// </summary>
        private static void GetImageOptions(XPathNodeIterator iter, ImageOptions image)
        {
            while (iter.MoveNext())
            {
                var node = iter.Current;
                switch (node.LocalName)
                {
                    case "Image":
                        string value = node.GetAttribute("source", "");
                        if (string.IsNullOrEmpty(value) == false)
                            image.Source = value;
                        value = node.GetAttribute("generate", "");
                        if (string.IsNullOrEmpty(value) == false)
                            image.Generate = XmlConvert.ToBoolean(value);
                        value = node.GetAttribute("flip", "");
                        if (string.IsNullOrEmpty(value) == false)
                            image.Flip = XmlConvert.ToBoolean(value);
                        value = node.GetAttribute("zoom", "");
                        if (string.IsNullOrEmpty(value) == false)
                            image.Zoom = XmlConvert.ToInt32(value);
                        value = node.GetAttribute("panx", "");
                        if (string.IsNullOrEmpty(value) == false)
                            image.PanX = XmlConvert.ToInt32(value);
                        value = node.GetAttribute("pany", "");
                        if (string.IsNullOrEmpty(value) == false)
                            image.PanY = XmlConvert.ToInt32(value);
                        value = node.GetAttribute("look", "");
                        if (string.IsNullOrEmpty(value) == false)
                            image.LookDir = new Vector3(GraphicComponentCompiler.ParseDoubleArray(value, 1));
                        break;
                }
            }
        }

        /// <summary>
        /// With nopopup, it renders a 200x150 transparent screenshot through the first existing
        /// GraphicControl. Otherwise it lazily creates a 200x150 top-most form with a configured
        /// control and keeps both in _form for later calls until an entry point disposes them.
        /// </summary>
        private static Image CreatePreview(GraphicComponent gc, ImageOptions io, bool nopopup)
        {
            if (nopopup)
                return GraphicControl.GetAllGraphicControls()[0].ScreenShot(gc, 200, 150, ScreenshotOptions.AntiAlias | ScreenshotOptions.Transparent, io.LookDir);

            GraphicControl ctrl;
            if (_form == null)
            {
                _form = new Form();
                _form.ShowInTaskbar = false;
                _form.TopMost = true;
                _form.ControlBox = false;
                _form.Show();
                _form.ClientSize = new System.Drawing.Size(200, 150);

                ctrl = new GraphicControl(new GraphicControlSettings { MultiSampleCount = 4 });
                ctrl.PickingEnabled = false;
                ctrl.Dock = System.Windows.Forms.DockStyle.Fill;
                _form.Controls.Add(ctrl);
                ctrl.BackColor = System.Drawing.Color.FromArgb(192, 192, 192);
                ctrl.GradientBackground = true;
                ctrl.ShowFloor = false;
                ctrl.ShowUCSFrame = false;
                ctrl.ShowUCSGrid = false;
                ctrl.ShowCoordinateSystem = false;
                ctrl.ScreenSizeCulling = 0;
                ctrl.AdvancedLighting = false;
            }
            else
                ctrl = (GraphicControl)_form.Controls[0];

            // Flip rotates the component half a turn about Y for the shot. Afterwards the
            // transform is set to Identity rather than to its previous value.
            if (io.Flip)
                gc.Transform.Matrix = new Matrix4(Vector3.UnitY, System.Math.PI);

            // Redraw stays suspended while the camera is positioned, so only the final view is
            // drawn before the screenshot.
            ctrl.SuspendRedraw = true;
            ctrl.RootObject = gc;
            ctrl.Update();
            ctrl.ExamineObject(gc, io.LookDir, 0);
            ctrl.Zoom(25 + io.Zoom, 0);
            ctrl.Pan(io.PanX, 10 + io.PanY, 0);
            ctrl.SuspendRedraw = false;
            var screenShot = ctrl.ScreenShot(ScreenshotOptions.GradientBackground | ScreenshotOptions.AntiAlias | ScreenshotOptions.Zoom | ScreenshotOptions.Pan);

            if (io.Flip)
                gc.Transform.Matrix = Matrix4.Identity;

            return screenShot;
        }

        /// <summary>
        /// Shared by all CreatePreview calls within one compile. The finally blocks of the compile
        /// entry points close it and set it back to null.
        /// </summary>
        private static Form _form;
    }
}

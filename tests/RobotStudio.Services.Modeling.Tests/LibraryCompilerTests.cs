/*
 * Tests for LibraryCompiler, which turns library XML files into one .rslib per variant. Each test
 * writes its inputs to a fresh temp folder through Files. It compiles them, then reloads the
 * output with GraphicComponentLibrary.Load to check document info, previews and root components.
 * Conveyor is one static folder that two tests share; they only read its c.xml and write beneath
 * it. Other tests cover conditions, variable substitution, previews made alone and the messages
 * raised for malformed input.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;
using Xunit;

namespace RobotStudio.Services.Modeling.Tests
{
    public class LibraryCompilerTests
    {
        /// <summary>
        /// Namespace declaration spliced into each model start tag, so that element parses as
        /// graphic component XML.
        /// </summary>
        const string Gc = " xmlns=\"urn:abb-robotics-robotstudio-graphiccomponent\"";

        // Writes (name, text) pairs to a new temp folder and returns it; text "png:N" writes an image N pixels wide.
        static string Files(params string[] nameText)
        {
            // The GUID in "N" format is 32 hex digits with no hyphens, so every call gets a folder
            // name of its own.
            string dir = Path.Combine(Path.GetTempPath(), "lc" + Guid.NewGuid().ToString("N"));
            // nameText alternates a relative path and its content, so the loop steps by two.
            for (int i = 0; i < nameText.Length; i += 2)
            {
                string path = Path.Combine(dir, nameText[i]);
                // Creates parent folders for nested names such as "sub/icon.png"; folders that
                // already exist are left alone.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // "png:16" gives Substring(4) = "16", which is saved as a 16×8 PNG; the tests use
                // that width to tell which image became a preview.
                if (nameText[i + 1].StartsWith("png:"))
                    using (var b = new Bitmap(int.Parse(nameText[i + 1].Substring(4)), 8)) b.Save(path, ImageFormat.Png);
                else
                    File.WriteAllText(path, nameText[i + 1]);
            }
            return dir;
        }

        static string Lc(string body) =>
            "<LibraryCompiler xmlns=\"urn:abb-robotics-robotstudio-librarycompiler\">" + body + "</LibraryCompiler>";

        /// <summary>
        /// Loads a compiled library and returns its DocumentInfo, handing back its root component
        /// through root.
        /// </summary>
        static DocumentInfo Info(string path, out GraphicComponent root)
        {
            var lib = GraphicComponentLibrary.Load(path, true);
            root = lib.RootComponent;
            return lib.DocumentInfo;
        }

        /// <summary>
        /// Flattens properties in collection order, e.g. "W=1,S=s,X=0".
        /// </summary>
        static string Props(GraphicComponent gc) => string.Join(",", ((SmartComponent)gc).Properties.Select(p => p.Name + "=" + p.Value));

        /// <summary>
        /// Model used as the variant body. Its name joins variables V and U, and the conditional X
        /// lets the Big attribute remove it.
        /// </summary>
        const string Sc = "<SmartComponent name=\"{V}{U}\"" + Gc + "><Properties><DynamicProperty name=\"W\" valueType=\"System.Int32\" value=\"0\"/>" +
            "<DynamicProperty name=\"S\" valueType=\"System.String\" value=\"s\"/>" +
            "<DynamicProperty name=\"X\" valueType=\"System.Int32\" value=\"0\" condition=\"true\"/></Properties></SmartComponent>";

        [Fact]
        public void CompileWritesEachVariantWithDocumentInfoAndPreview()
        {
            string dir = Files("lib.xml", Lc("<DefaultProperties><Author>Ann</Author><Revision>03</Revision></DefaultProperties>" +
                "<Include source=\"sub/LibraryTemplates.xml\"/><Library><DocumentProperties><Image generate=\"true\"/></DocumentProperties>" +
                "<Attribute name=\"W\" xpath=\"//gc:DynamicProperty[@name='W']/@value\"/><Attribute name=\"Big\" xpath=\"//@condition\"/>" +
                "<Attribute name=\"A;B\"><Instance xpath=\"//gc:DynamicProperty[@name='S']/@value\" format=\"{A}x{B}\"/></Attribute>" +
                "<Variable name=\"V\" value=\"Box_\"/><Variable name=\"U\" value=\"7\" condition=\"1 > 2\"/>" +
                "<Variant fileName=\"Big.rslib\" W=\"9\" Big=\"false\" A=\"2\" B=\"3\"><DocumentProperties><Title>Large</Title><Comments>c</Comments><Type>T</Type>" +
                "</DocumentProperties></Variant><Variant fileName=\"out/a_long_folder_name/Small.rslib\" W=\"1\"><DocumentProperties><Image generate=\"false\"/>" +
                "</DocumentProperties></Variant>" + Sc + "</Library>"),
                "Small.png", "png:16", "sub/icon.png", "png:8",
                "sub/LibraryTemplates.xml", Lc("<Library source=\"robot.txt\"/><Library><Variant fileName=\"Icon.rslib\"/>" +
                "<SmartComponent icon=\"icon.png\"" + Gc + "/></Library>"),
                "sub/robot.txt", "NAME IRB_01 ROBOT\nLINK L0 1 \\base.sat\n",
                "types.xml", "<LibraryTypes><Variant>sub/robot.rslib</Variant></LibraryTypes>");
            string outDir = Path.Combine(dir, "out");
            LibraryCompiler.Compile(Path.Combine(dir, "lib.xml"), dir, outDir, new LibraryCompiler.Options());

            // Big gets its title from its own DocumentProperties and its author and revision from
            // DefaultProperties. With generate="true" the preview is rendered at 200×150.
            var info = Info(Path.Combine(outDir, "Big.rslib"), out var big);
            Assert.Equal(new[] { "Large", "Ann", "03", "c", "T" }, new[] { info.Title, info.Author, info.Revision, info.Comments, info.Type });
            Assert.Equal(new Size(200, 150), info.Preview.Size);
            // U's condition "1 > 2" is false, so U is dropped and "{U}" stays literal while V
            // becomes "Box_".
            Assert.Equal("Box_{U}", big.Name);
            // W=9 is written through the W xpath. Big="false" removes X, which has the matched
            // condition attribute. A=2 and B=3 fill the format "{A}x{B}", giving S="2x3".
            Assert.Equal("W=9,S=2x3", Props(big));
            info = Info(Path.Combine(outDir, "out/a_long_folder_name/Small.rslib"), out var small);
            // Without a Title, "Box_{U}" gives "Box {U}" and Type falls back to the element name.
            // The 16-pixel-wide Small.png beside lib.xml becomes the preview, since generation is
            // off.
            Assert.Equal(new[] { "Box {U}", "", "SmartComponent", "16" }, new[] { info.Title, info.Comments, info.Type, info.Preview.Width.ToString() });
            Assert.Equal("W=1,S=s,X=0", Props(small));
            // The long output path is logged shortened, with "/.../" in the middle.
            Assert.Contains(Logger.Messages, m => m.Text.StartsWith("Created /") && m.Text.Contains("/.../") && m.Text.EndsWith("/a_long_folder_name/Small.rslib"));
            // robot.rslib comes from the included file's Library source="robot.txt". "IRB_01"
            // becomes the title "IRB 01", and the result is a Mechanism.
            info = Info(Path.Combine(outDir, "robot.rslib"), out var robot);
            Assert.Equal(new[] { "IRB 01", "Robot" }, new[] { info.Title, info.Type });
            Assert.IsAssignableFrom<Mechanism>(robot);
            // icon.png is found relative to the included file's folder "sub", so the preview is 8
            // wide.
            Assert.Equal(8, Info(Path.Combine(outDir, "Icon.rslib"), out _).Preview.Width);

            string typesOut = Path.Combine(dir, "types"), pngOut = Path.Combine(dir, "png");
            // types.xml names only sub/robot.rslib, so only that one file is written.
            LibraryCompiler.Compile(Path.Combine(dir, "types.xml"), dir, typesOut, new LibraryCompiler.Options());
            Assert.Equal(new[] { "robot.rslib" }, Directory.GetFiles(typesOut).Select(Path.GetFileName));
            // OnlyPreviews writes a .png per variant instead of an .rslib, keeping each variant's
            // subfolder.
            LibraryCompiler.Compile(Path.Combine(dir, "lib.xml"), dir, pngOut, new LibraryCompiler.Options { OnlyPreviews = true, RemoveGeometry = true, OptimizeGraphics = true });
            Assert.Equal(new[] { "Big.png", "Icon.png", "out/a_long_folder_name/Small.png" }, Directory.GetFiles(pngOut, "*", SearchOption.AllDirectories).Select(f => f.Substring(pngOut.Length + 1)).OrderBy(f => f));
        }

        [Fact]
        public void CompileRsxmlTakesTitleAndRevisionFromName()
        {
            string dir = Files("Box_02.xml", "<Part" + Gc + "><Bodies><SolidBox size=\"1,1,1\"/></Bodies></Part>"), lib = Path.Combine(dir, "Box.rslib");
            // The file name "Box_02" splits into title "Box" and revision "02"; RemoveGeometry
            // leaves the part with no bodies.
            LibraryCompiler.CompileRsxml(Path.Combine(dir, "Box_02.xml"), lib, new LibraryCompiler.Options { RemoveGeometry = true, OptimizeGraphics = true });
            var info = Info(lib, out var box);
            Assert.Equal(new[] { "Box", "02", "Contoso" }, new[] { info.Title, info.Revision, info.Author });
            Assert.Equal(new Size(200, 150), info.Preview.Size);
            Assert.Empty(((Part)box).Bodies);
            LibraryCompiler.CompileRsxml(Path.Combine(dir, "Box_02.xml"), Path.Combine(dir, "P.rslib"), new LibraryCompiler.Options { OnlyPreviews = true });
            // With OnlyPreviews the image is named after the target, as P.png, and no .rslib is
            // written.
            Assert.True(File.Exists(Path.Combine(dir, "P.png")) && !File.Exists(Path.Combine(dir, "P.rslib")));
        }

        /// <summary>
        /// Length comes from the variant file name pattern, while Kind is never set by the library.
        /// </summary>
        static readonly string Conveyor = Files("c.xml", Lc("<Library><Variant fileName=\"Conveyor_{Length}.rslib\"/><Variant fileName=\"Plain.rslib\"/>" +
            "<SmartComponent name=\"C{Length}\"" + Gc + "><Properties><DynamicProperty name=\"K\" valueType=\"System.String\" value=\"{Kind}\"/>" +
            "</Properties></SmartComponent></Library>"));

        [Fact]
        public void CompileVariantByPlaceholderOrWildcard()
        {
            string file = Path.Combine(Conveyor, "c.xml"), outDir = Path.Combine(Conveyor, "out");
            var opts = new LibraryCompiler.Options();
            // "Conveyor_500.rslib" matches "Conveyor_{Length}.rslib", binding Length=500. Kind is
            // not bound, so "{Kind}" stays literal.
            var gc = LibraryCompiler.CompileVariant(file, "Conveyor_500.rslib", opts, null);
            Assert.Equal("C500:K={Kind}", gc.Name + ":" + Props(gc));
            // The "*" wildcard picks a variant, and both placeholders are filled from the
            // dictionary.
            gc = ApiServices.ModelingService.XmlCompiler.Import(file, "*.rslib", new Dictionary<string, string> { { "Length", "7" }, { "Kind", "k" } });
            Assert.Equal("C7:K=k", gc.Name + ":" + Props(gc));
            // The match ignores case, and the file is written under the requested name.
            Assert.True(LibraryCompiler.CompileVariant(file, "conveyor_300.rslib", outDir, opts, null));
            Assert.Equal("C300", Info(Path.Combine(outDir, "conveyor_300.rslib"), out gc).Title);
            // An unmatched name gives null here and false below, with nothing written, so outDir
            // holds only one file.
            Assert.Null(LibraryCompiler.CompileVariant(file, "Other.rslib", opts, null));
            Assert.False(LibraryCompiler.CompileVariant(file, "Other.rslib", outDir, opts, null));
            Assert.Single(Directory.GetFiles(outDir, "*.rslib"));
        }

        [Fact]
        public void CreatePreviewShootsVariantInActiveView()
        {
            string file = Path.Combine(Conveyor, "c.xml");
            // Previews are rendered while a GraphicControl is open; it is disposed after the
            // asserts.
            using (new GraphicControl(new GraphicControlSettings()))
            {
                Assert.Equal(new Size(200, 150), LibraryCompiler.CreatePreview(file, "Conveyor_5.rslib", null).Size);
                Assert.Null(LibraryCompiler.CreatePreview(file, "Other.rslib", null));
            }
        }

        [Fact]
        public void ConditionsKeepOrRemoveVariablesAndElements()
        {
            // With X=3 and C="false" these evaluate to true, true, false, false, true, true,
            // false, true (^ is a power), false. That keeps properties a, b, e, f and h.
            var conds = new[] { "true and not false", "{X} == 3", "{X} != 3", "{X} &lt; 3", "{X} > 2", "{X} &lt;= 3", "{X} >= 4", "2^3 == 8", "{C}" };
            // Y = "{X}0" gives "30", since 3 > 1. Z's condition 3 > 5 fails, so "{Z}" stays
            // literal. "&lt;" escapes "<" inside the attribute.
            string file = Path.Combine(Files("t.xml", Lc("<Library><Variable name=\"Y\" value=\"{X}0\" condition=\"{X} > 1\"/>" +
                "<Variable name=\"Z\" value=\"z\" condition=\"{X} > 5\"/><Variant fileName=\"T.rslib\"/><SmartComponent name=\"{Y}{Z}\"" + Gc + "><Properties>" +
                string.Concat(conds.Select((c, i) => "<DynamicProperty name=\"" + (char)('a' + i) + "\" valueType=\"System.Int32\" value=\"0\" condition=\"" + c + "\"/>")) +
                "</Properties></SmartComponent></Library>")), "t.xml");
            Func<string, GraphicComponent> compile = c => LibraryCompiler.CompileVariant(file, "T.rslib", new LibraryCompiler.Options(), new Dictionary<string, string> { { "X", "3" }, { "C", c } });
            var gc = (SmartComponent)compile("false");
            Assert.Equal("30{Z}:a,b,e,f,h", gc.Name + ":" + string.Join(",", gc.Properties.Select(p => p.Name)));
            // "1+1" does not evaluate to a boolean, so compiling throws with the condition text.
            Assert.Equal("Invalid condition: 1+1", Assert.Throws<ApplicationException>(() => compile("1+1")).Message);
        }

        [Fact]
        public void InvalidLibraryFilesAreReported()
        {
            var opts = new LibraryCompiler.Options();
            string model = "<SmartComponent" + Gc + "/>";
            // Each case gets its own folder, and Record.Exception returns the thrown exception, or
            // null if none is thrown.
            Func<string, Exception> compile = xml => Record.Exception(() => LibraryCompiler.Compile(Path.Combine(Files("x.xml", xml), "x.xml"), "", Path.GetTempPath(), opts));
            // A wrong root element is reported with its name, and so is an unknown child below.
            Assert.Contains("Foo", Assert.IsType<XmlException>(compile("<Foo xmlns=\"urn:abb-robotics-robotstudio-librarycompiler\"/>")).Message);
            Assert.Contains("Unknown", Assert.IsType<XmlException>(compile(Lc("<Unknown/>"))).Message);
            // A Library that has a model but no Variant has no output name.
            Assert.Equal("fileName not specified", compile(Lc("<Library>" + model + "</Library>")).Message);
            // An attribute whose xpath matches nothing in the model fails once a variant sets it.
            Assert.Equal("//gc:Nope/@x not found", compile(Lc("<Library><Attribute name=\"A\" xpath=\"//gc:Nope/@x\"/><Variant fileName=\"a.rslib\" A=\"1\"/>" + model + "</Library>")).Message);
            // A name holding several variables ("A;B") needs an Instance with a format to split
            // the values.
            Assert.Equal("Must use format with multiple variables", compile(Lc("<Library><Attribute name=\"A;B\" xpath=\"//@x\"/>" + model + "</Library>")).Message);
        }
    }
}

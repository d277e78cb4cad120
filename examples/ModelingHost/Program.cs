// The host's part and no more: RobotStudio creates the modeling service and calls it. This program creates a station
// through the stand-in, imports the XML file given first through the service's XmlCompiler, adds the result to the
// station, then takes each further argument in order: Component.Member=value sets that signal or property as the
// host's UI does, simulate=MS runs the simulation for MS milliseconds. Finally it prints every smart component's
// properties and signals, the log and the errors the service reported.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.Modeling;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: ModelingHost component.xml [Component.Member=value | simulate=MS] ...");
            return 1;
        }

        var errors = new List<string>();
        SmartComponentManager.Error += (sender, e) => errors.Add(string.Format("{0} on '{1}': {2}{3}{4}", e.ErrorCode,
            e.Object?.Name, string.Join(", ", e.Strings), e.ValidationInfo == null ? "" : " " + e.ValidationInfo,
            e.Exception == null ? "" : " " + e.Exception.Message));

        var station = new Station();
        Station.ActiveStation = station;
        string file = Path.GetFullPath(args[0]), name = Path.GetFileNameWithoutExtension(file);
        GraphicComponent gc = ApiServices.ModelingService.XmlCompiler.Import(File.ReadAllText(file), station,
            Path.GetDirectoryName(file), name, name, null);
        station.GraphicComponents.Add(gc);
        Console.WriteLine("Imported '{0}' into the station", gc.Name);

        var components = station.Descendants(false).OfType<SmartComponent>().ToList();
        foreach (string arg in args.Skip(1))
        {
            int eq = arg.IndexOf('='), dot = eq < 0 ? -1 : arg.LastIndexOf('.', eq);
            string value = arg.Substring(eq + 1);
            if (eq > 0 && arg.Substring(0, eq) == "simulate")
            {
                Simulator.Run(double.Parse(value, CultureInfo.InvariantCulture));
                Console.WriteLine("{0}: simulated to {1} ms", arg, Simulator.CurrentTime);
                continue;
            }
            SmartComponent sc = dot > 0 ? components.FirstOrDefault(c => c.Name == arg.Substring(0, dot)) : null;
            string member = dot > 0 ? arg.Substring(dot + 1, eq - dot - 1) : "";
            ValueValidationInfo info = sc?.IOSignals[member]?.TrySetValue(value) ?? sc?.Properties[member]?.TrySetValue(value);
            Console.WriteLine("{0}: {1}", arg, info == null ? "no such component member (Component.Member=value or simulate=MS)"
                : info.Success ? "set" : "refused (" + info + ")");
        }

        foreach (SmartComponent sc in components)
        {
            Console.WriteLine("{0}", sc.Name);
            foreach (DynamicProperty p in sc.Properties)
                Console.WriteLine("  property {0} = {1}", p.Name, Convert.ToString(p.Value, CultureInfo.InvariantCulture));
            foreach (IOSignal s in sc.IOSignals)
                Console.WriteLine("  signal   {0} = {1}", s.Name, Convert.ToString(s.Value, CultureInfo.InvariantCulture));
        }
        Console.WriteLine("Log:");
        foreach (LogMessage m in Logger.Messages)
            Console.WriteLine("  [{0}] {1}", m.Severity, m.Text);
        Console.WriteLine("Errors:");
        foreach (string e in errors)
            Console.WriteLine("  " + e);
        return 0;
    }
}

using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Modeling.Tests
{
    // The host's part of a test: a new active station, and components imported through the service's XmlCompiler.
    static class Host
    {
        public static Station NewStation()
        {
            var station = new Station();
            Station.ActiveStation = station;
            return station;
        }

        public static T Import<T>(string xml, Station station = null, string refDir = "") where T : GraphicComponent
        {
            station = station ?? NewStation();
            var gc = ApiServices.ModelingService.XmlCompiler.Import(xml, station, refDir, "", "", null);
            station.GraphicComponents.Add(gc);
            return (T)gc;
        }
    }
}

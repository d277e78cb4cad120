/*
 * Holds a dynamic property, its owner and its raw value text for parsing later.
 */
namespace RobotStudio.Services.Modeling
{
  using ABB.Robotics.RobotStudio.Stations;

  internal class DeferredPropertyParseData
  {
    public IHasDynamicProperties Parent;
    public DynamicProperty Property;
    public string ValueString;
  }
}

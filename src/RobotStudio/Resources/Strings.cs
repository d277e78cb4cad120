namespace RobotStudio.Resources
{
    /// <summary>
    /// Display texts of the modeling service.
    /// </summary>
    internal static class Strings
    {
        public const string DataRecorderSmartComponentSourceDisplayName = "Smart Components";
        public const string DataRecorderIOSignalDisplayName = "I/O Signals";
        public const string DataRecorderPropertyDisplayName = "Properties";
    }
}

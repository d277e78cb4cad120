// Stand-in for RobotStudio (the host program): the 3D view. A GraphicControl is a Windows Forms control that draws
// nothing: screenshots are blank bitmaps, camera syncs are recorded, and picking is raised by the host (Pick).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ABB.Robotics.Math;

namespace ABB.Robotics.RobotStudio.Stations
{
    // A stored viewpoint (in Stations: component XML names the type ABB.Robotics.RobotStudio.Stations.Camera).
    public class Camera : ProjectObject
    {
    }
}

namespace ABB.Robotics.RobotStudio.Stations.Forms
{
    public class GraphicControlSettings
    {
        public int MultiSampleCount { get; set; }
    }

    [Flags]
    public enum ScreenshotOptions { None = 0, AntiAlias = 1, Transparent = 2, GradientBackground = 4, Zoom = 8, Pan = 16 }

    public class GraphicControl : Control
    {
        static readonly List<GraphicControl> All = new List<GraphicControl>();

        public GraphicControl(GraphicControlSettings settings)
        {
            Settings = settings;
            All.Add(this);
            if (ActiveGraphicControl == null)
                ActiveGraphicControl = this;
        }

        public static GraphicControl ActiveGraphicControl { get; set; }
        public static GraphicControl[] GetAllGraphicControls() => All.ToArray();

        public GraphicControlSettings Settings { get; }
        public bool PickingEnabled { get; set; } = true;
        public bool GradientBackground { get; set; }
        public bool ShowFloor { get; set; }
        public bool ShowUCSFrame { get; set; }
        public bool ShowUCSGrid { get; set; }
        public bool ShowCoordinateSystem { get; set; }
        public bool AdvancedLighting { get; set; }
        public bool SuspendRedraw { get; set; }
        public int ScreenSizeCulling { get; set; }
        public ProjectObject RootObject { get; set; }

        // The last camera synced to the view and the duration asked for.
        public Camera Camera { get; private set; }
        public float CameraSyncDuration { get; private set; }

        public void SyncCamera(Camera camera, bool flag, float time)
        {
            Camera = camera;
            CameraSyncDuration = time;
        }

        public void ExamineObject(ProjectObject obj, Vector3 lookDirection, double time) { }
        public void Zoom(int amount, double time) { }
        public void Pan(int dx, int dy, double time) { }

        public Image ScreenShot(ScreenshotOptions options) => Blank(System.Math.Max(1, Width), System.Math.Max(1, Height), options);

        public Image ScreenShot(GraphicComponent gc, int width, int height, ScreenshotOptions options, Vector3 lookDirection) => Blank(width, height, options);

        Bitmap Blank(int width, int height, ScreenshotOptions options)
        {
            var bmp = new Bitmap(width, height);
            if ((options & ScreenshotOptions.Transparent) == 0)
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(BackColor);
            return bmp;
        }

        protected override void Dispose(bool disposing)
        {
            All.Remove(this);
            if (ActiveGraphicControl == this)
                ActiveGraphicControl = null;
            base.Dispose(disposing);
        }
    }

    public delegate void GraphicPickEventHandler(object sender, GraphicPickEventArgs e);

    public class GraphicPickEventArgs : EventArgs
    {
        public GraphicPickEventArgs(object pickedObject) { PickedObject = pickedObject; }

        public object PickedObject { get; }
        public bool CancelSelection { get; set; }
    }

    public static class GraphicPicker
    {
        public static event GraphicPickEventHandler GraphicPick;

        // Host side: the user picks an object in the 3D view. Returns the event args (CancelSelection tells whether a
        // handler suppressed the selection).
        public static GraphicPickEventArgs Pick(object picked)
        {
            var e = new GraphicPickEventArgs(picked);
            GraphicPick?.Invoke(null, e);
            return e;
        }
    }
}

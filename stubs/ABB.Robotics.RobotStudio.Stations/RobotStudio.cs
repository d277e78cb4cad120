// Stand-in for RobotStudio (the host program): project objects, undo, the user log and the diagnostic log.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ABB.Robotics.RobotStudio
{
    internal interface IProjectObjectCollection
    {
        bool RemoveObject(ProjectObject obj);
    }

    public abstract class ProjectObject
    {
        internal List<IProjectObjectCollection> OwnedCollections = new List<IProjectObjectCollection>();

        public virtual string Name { get; set; }
        public string DisplayName => Name;
        public string UniqueId { get; private set; } = Guid.NewGuid().ToString("N");
        public bool UIVisible { get; set; } = true;
        public ProjectObject Parent { get; internal set; }
        public Project ContainingProject => GetAllParents(true).OfType<Project>().FirstOrDefault();
        public virtual IEnumerable<ProjectObject> Children => Enumerable.Empty<ProjectObject>();

        public IEnumerable<ProjectObject> Descendants(bool includeSelf)
        {
            if (includeSelf) yield return this;
            foreach (var child in Children)
                foreach (var d in child.Descendants(true))
                    yield return d;
        }

        public IEnumerable<ProjectObject> GetAllParents(bool includeSelf)
        {
            for (var p = includeSelf ? this : Parent; p != null; p = p.Parent)
                yield return p;
        }

        public T GetInternalParentOfType<T>(bool includeSelf = false) where T : class
            => GetAllParents(includeSelf).OfType<T>().FirstOrDefault();

        public object Copy()
        {
            var c = (ProjectObject)MemberwiseClone();
            c.UniqueId = Guid.NewGuid().ToString("N");
            c.Parent = null;
            c.OwnedCollections = new List<IProjectObjectCollection>();
            c.CopyFrom(this);
            return c;
        }

        protected internal virtual void CopyFrom(ProjectObject source) { }

        public virtual void Delete() => DetachFromParent();

        internal void DetachFromParent()
        {
            if (Parent == null) return;
            foreach (var coll in Parent.OwnedCollections.ToList())
                if (coll.RemoveObject(this)) break;
            Parent = null;
        }

        public override string ToString() => Name;
    }

    public abstract class Project : ProjectObject
    {
        public static UndoContext UndoContext { get; } = new UndoContext();

        public ProjectObject GetObjectFromUniqueId(string uniqueId)
            => Descendants(true).FirstOrDefault(o => o.UniqueId == uniqueId);
    }

    public interface IChange
    {
        void Undo();
        void Redo();
    }

    public class UndoContext
    {
        readonly Stack<IChange> _undo = new Stack<IChange>(), _redo = new Stack<IChange>();
        int _suspended;

        public event EventHandler Undone;
        public event EventHandler Redone;

        public bool IsSuspended => _suspended > 0;

        public void AddChange(IChange change)
        {
            _undo.Push(change);
            _redo.Clear();
        }

        public void SuspendUndoStep() => _suspended++;
        public void ResumeUndoStep() => _suspended--;

        public void Undo()
        {
            if (_undo.Count > 0) { var c = _undo.Pop(); c.Undo(); _redo.Push(c); }
            Undone?.Invoke(this, EventArgs.Empty);
        }

        public void Redo()
        {
            if (_redo.Count > 0) { var c = _redo.Pop(); c.Redo(); _undo.Push(c); }
            Redone?.Invoke(this, EventArgs.Empty);
        }
    }

    public enum LogMessageSeverity { Information = 0, Warning = 1, Error = 2 }

    public class LogMessage
    {
        public LogMessage(string text) : this(text, LogMessageSeverity.Information) { }
        public LogMessage(string text, LogMessageSeverity severity) { Text = text; Severity = severity; Category = ""; }
        public LogMessage(string text, string category) : this(text) { Category = category; }

        public string Text { get; }
        public LogMessageSeverity Severity { get; protected set; }
        public string Category { get; }
    }

    public class ExceptionLogMessage : LogMessage
    {
        public ExceptionLogMessage(string text, Exception ex) : base(text, LogMessageSeverity.Error) { Exception = ex; }
        public Exception Exception { get; }
    }

    public static class Logger
    {
        public static List<LogMessage> Messages { get; } = new List<LogMessage>();

        /// <summary>
        /// This stub only stores each message in a static list and prints it to the console, unlike
        /// RobotStudio, which shows log messages in its Output window.
        /// </summary>
        public static void AddMessage(LogMessage message)
        {
            Messages.Add(message);
            Console.WriteLine("[{0}] {1}", message.Severity, message.Text);
        }
    }

    public delegate void ProgressNotification(double progress, string message);

    public enum ProjectType { Station, Library, Asset }

    public class ReferencedProjectFileNotFoundEventArgs : EventArgs
    {
        public ReferencedProjectFileNotFoundEventArgs(ProjectType type, string fileName) { ProjectType = type; FileName = fileName; }
        public ProjectType ProjectType { get; }
        public string FileName { get; set; }
        public bool Cancel { get; set; }
    }

    public delegate void ReferencedProjectFileNotFoundEventHandler(object sender, ReferencedProjectFileNotFoundEventArgs e);

    public enum BuiltinQuantity { None, Length, Angle, Time, Speed, Mass }
}

namespace ABB.Robotics.RobotStudio.Diagnostics
{
    public static class ApplicationLogger
    {
        public static void LogException(Exception ex, bool showUser = false) => Console.Error.WriteLine("Exception: " + ex);
        public static void LogError(string message) => Console.Error.WriteLine("Error: " + message);
    }
}

namespace ABB.Robotics.RobotStudio.Quantity
{
    public enum AngleUnit { Rad, Deg }
}

namespace RobotStudio.API
{
    public static class ApiNamespace { }
}

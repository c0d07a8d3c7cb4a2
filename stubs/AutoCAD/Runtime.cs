// Stand-in for AutoCAD's managed API (Runtime, ApplicationServices, EditorInput): an in-memory
// drawing, not AutoCAD. It holds only what the project's code, its examples and tests call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Win32;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }

        public string GlobalName { get; }
    }

    public static class SystemObjects
    {
        public static Variables Variables { get; } = new Variables();
    }

    public class Variables
    {
        readonly Dictionary<string, Variable> known = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);

        // A variable exists when it is registered under
        // HKLM\Software\Autodesk\AutoCAD\<release>\<product>\Variables\<name>: its "" value is the
        // starting value, a short when PrimaryType is 5003. A name registered nowhere gives null.
        public Variable this[string name]
        {
            get
            {
                if (known.ContainsKey(name))
                    return known[name];
                var autocad = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"Software\Autodesk\AutoCAD");
                var key = autocad?.GetSubKeyNames()
                    .SelectMany(release => autocad.OpenSubKey(release).GetSubKeyNames()
                        .Select(product => autocad.OpenSubKey(string.Format(@"{0}\{1}\Variables\{2}", release, product, name))))
                    .FirstOrDefault(k => k != null);
                if (key == null)
                    return null;
                var value = key.GetValue("");
                return known[name] = new Variable((int)key.GetValue("PrimaryType", 0) == 5003 ? short.Parse((string)value) : value);
            }
        }
    }

    public class Variable
    {
        object value;

        internal Variable(object value) { this.value = value; }

        public event VariableChangedEventHandler Changed;

        // A new value keeps the variable's type.
        public object Value
        {
            get { return value; }
            set
            {
                this.value = Convert.ChangeType(value, this.value.GetType());
                Changed?.Invoke(this, new VariableChangedEventArgs(this.value));
            }
        }
    }

    public class VariableChangedEventArgs : EventArgs
    {
        internal VariableChangedEventArgs(object newValue) { NewValue = newValue; }

        public object NewValue { get; }
    }

    public delegate void VariableChangedEventHandler(object sender, VariableChangedEventArgs e);
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    using Autodesk.AutoCAD.EditorInput;

    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }

    public class DocumentCollection
    {
        Document active;

        // AutoCAD starts with one open drawing, active.
        internal DocumentCollection() { MdiActiveDocument = Add("Drawing1.dwg"); }

        public event DocumentCollectionEventHandler DocumentActivated;

        public Document MdiActiveDocument
        {
            get { return active; }
            set
            {
                active = value;
                // Null stands for no drawing open, as at the start screen.
                HostApplicationServices.WorkingDatabase = value?.Database;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        // Opens a new, blank drawing.
        public Document Add(string templateFileName) => new Document();
    }

    public class Document
    {
        internal Document() { Editor = new Editor(Database); }

        public Database Database { get; } = new Database();
        public Editor Editor { get; }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None, OK, Cancel, Error }

    public class Editor
    {
        readonly Database db;

        internal Editor(Database db) { this.db = db; }

        public event SelectionAddedEventHandler SelectionAdded;

        // Selects every entity of the model space; what the SelectionAdded handlers remove drops out.
        public PromptSelectionResult SelectAll()
        {
            var modelSpace = (BlockTableRecord)((SymbolTable)db.BlockTableId.Object)[BlockTableRecord.ModelSpace].Object;
            var e = new SelectionAddedEventArgs(new SelectionSet(modelSpace.Select(id => new SelectedObject(id))));
            SelectionAdded?.Invoke(this, e);
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(e.AddedObjects.Where((o, i) => !e.Removed.Contains(i))));
        }

        // Reads one line of standard input: an integer is OK, anything else an error, the end of input a cancel.
        public PromptIntegerResult GetInteger(string message)
        {
            Console.Write(message);
            var line = Console.ReadLine();
            int value = 0;
            return new PromptIntegerResult(line == null ? PromptStatus.Cancel : int.TryParse(line, out value) ? PromptStatus.OK : PromptStatus.Error, value);
        }

        /// <summary>
        /// Writes to standard output, formatted as Console.Write formats, where AutoCAD writes to
        /// its command line; this is what lets the tests read command output from a StringWriter.
        /// </summary>
        public void WriteMessage(string message, params object[] parameter) => Console.Write(message, parameter);
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }

        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : ReadOnlyCollection<SelectedObject>
    {
        internal SelectionSet(IEnumerable<SelectedObject> objects) : base(objects.ToList()) { }
    }

    public class SelectionAddedEventArgs : EventArgs
    {
        // Removals take effect once the handlers return, so indices don't move while they run.
        internal readonly HashSet<int> Removed = new HashSet<int>();

        internal SelectionAddedEventArgs(SelectionSet added) { AddedObjects = added; }

        public SelectionSet AddedObjects { get; }

        public void Remove(int index) => Removed.Add(index);
    }

    public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);

    public class PromptResult
    {
        internal PromptResult(PromptStatus status) { Status = status; }

        public PromptStatus Status { get; }
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status) { Value = value; }

        public SelectionSet Value { get; }
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value) : base(status) { Value = value; }

        public int Value { get; }
    }
}

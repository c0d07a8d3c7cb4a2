using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace LayLockSel {
    public class SysVar : IExtensionApplication {
        DocumentCollection _docMan;
        Editor _ed;
        Variable _var;

        public SysVar() {
            _docMan = Application.DocumentManager;
            // With no drawing open (the start screen), the editor comes with the first activated one.
            _ed = _docMan.MdiActiveDocument?.Editor;
            _var = SystemObjects.Variables["LAYLOCKSEL"];
        }

        /// <summary>
        /// Subscribing to DocumentActivated lets each drawing activated later, including the first
        /// one opened from the start screen, get its editor wired, while an already open drawing is
        /// wired at once.
        /// </summary>
        void IExtensionApplication.Initialize() {
            _docMan.DocumentActivated += new DocumentCollectionEventHandler(onDocumentActivated);
            if (_ed != null) Activate();
        }

        void IExtensionApplication.Terminate() { }

        void onDocumentActivated(object sender, DocumentCollectionEventArgs e) {
            _ed = e.Document.Editor;
            Activate();
        }

        void onVarChanged(object sender, VariableChangedEventArgs e) {
            // The variable's value is read as a short: 1 attaches the locked-layer filter, and any
            // other value detaches it.
            if ((short)e.NewValue == 1)
                _ed.SelectionAdded += new SelectionAddedEventHandler(onSelectionAdded);
            else {
                try { _ed.SelectionAdded -= new SelectionAddedEventHandler(onSelectionAdded); } catch { }
            }
        }

        /// <summary>
        /// Drops every newly added selection entry whose entity sits on a locked layer, so locked
        /// objects never reach the finished selection set.
        /// </summary>
        void onSelectionAdded(object sender, SelectionAddedEventArgs e) {
            // A temporary list to store the indices of locked items (to remove from completed selection set).
            var ids = new System.Collections.Generic.List<int>();

            var ss = e.AddedObjects;
            var db = HostApplicationServices.WorkingDatabase;
            using (var t = db.TransactionManager.StartTransaction()) {
                var lt = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Indices are only collected during the scan, and removal waits until every entry
                // has been checked.
                for (int i = 0; i < ss.Count; i++) {
                    var ent = (Entity)t.GetObject(ss[i].ObjectId, OpenMode.ForRead);
                    // The layer record is looked up by the entity's layer name in the layer table.
                    var rec = (LayerTableRecord)t.GetObject(lt[ent.Layer], OpenMode.ForRead);
                    if (rec.IsLocked)
                        ids.Add(i);
                }

                foreach (int i in ids) e.Remove(i);
                t.Commit();
            }
        }

        void Activate() {
            // Removes event handle if already added (to prevent accidental multiple).
            try { _ed.SelectionAdded -= new SelectionAddedEventHandler(onSelectionAdded); _var.Changed -= new VariableChangedEventHandler(onVarChanged); } catch { }

            // The filter is attached only when LAYLOCKSEL is 1, but Changed is always subscribed
            // so later toggles of the variable take effect.
            if ((short)_var.Value == 1)
                _ed.SelectionAdded += new SelectionAddedEventHandler(onSelectionAdded);
            _var.Changed += new VariableChangedEventHandler(onVarChanged);
        }
    }
}

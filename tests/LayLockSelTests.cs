/*
 * Tests that the LayLockSel.SysVar plug-in drops entities on locked layers from Editor.SelectAll
 * while LAYLOCKSEL is 1. The constructor runs the installer so that the stub's Variables indexer
 * finds the variable in the registry. The Drawing helpers, which PurgeTests also uses, open tables
 * and blocks in short transactions to add records and entities.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Xunit;

namespace Tests
{
    public static class Drawing
    {
        public static DBObject Open(Database db, ObjectId id)
        {
            // The object is used after the transaction is disposed; this works only because the
            // stub's Dispose does nothing.
            using (var t = db.TransactionManager.StartTransaction())
                return t.GetObject(id, OpenMode.ForRead);
        }

        public static ObjectId Add(Database db, ObjectId tableId, SymbolTableRecord record) => ((SymbolTable)Open(db, tableId)).Add(record);

        public static ObjectId Append(Database db, Entity entity, string block = BlockTableRecord.ModelSpace) =>
            ((BlockTableRecord)Open(db, ((SymbolTable)Open(db, db.BlockTableId))[block])).AppendEntity(entity);

        /// <summary>
        /// A line along the x axis; a length of 0 gives the zero-length curve that PurgeTests
        /// needs.
        /// </summary>
        public static ObjectId Line(Database db, string layer, double length = 1) => Append(db, new Line(new Point3d(0, 0, 0), new Point3d(length, 0, 0)) { Layer = layer });
    }

    public class LayLockSelTests
    {
        readonly Variable laylocksel;

        public LayLockSelTests()
        {
            Autocad.Install();
            laylocksel = SystemObjects.Variables["LAYLOCKSEL"];
            // Variables caches one Variable for the whole process, so a value left by an earlier
            // test would otherwise carry over.
            laylocksel.Value = 0;
        }

        // A new active drawing: three objects on a locked layer between two on an unlocked one.
        static ObjectId[] OpenDrawing()
        {
            var docs = Application.DocumentManager;
            docs.MdiActiveDocument = docs.Add("Drawing.dwg");
            var db = docs.MdiActiveDocument.Database;
            Drawing.Add(db, db.LayerTableId, new LayerTableRecord { Name = "Locked", IsLocked = true });
            // The ids at indices 1, 2 and 4 lie on the locked layer, leaving ids[0] and ids[3]
            // selectable.
            return new[] { "0", "Locked", "Locked", "0", "Locked" }.Select(layer => Drawing.Line(db, layer)).ToArray();
        }

        static ObjectId[] Select() => Application.DocumentManager.MdiActiveDocument.Editor.SelectAll().Value.Select(o => o.ObjectId).ToArray();

        static void Load() => ((IExtensionApplication)new LayLockSel.SysVar()).Initialize();

        [Fact]
        public void ObjectsOnLockedLayersDropOutOfTheSelection()
        {
            var ids = OpenDrawing();
            laylocksel.Value = 1;
            Load();

            Assert.Equal(new[] { ids[0], ids[3] }, Select());
        }

        [Fact]
        public void SettingTheVariableSwitchesTheFilter()
        {
            var ids = OpenDrawing();
            Load();
            Assert.Equal(ids, Select());

            laylocksel.Value = 1;
            Assert.Equal(2, Select().Length);

            laylocksel.Value = 2;
            // Only 1 filters; 2 keeps the full selection, just as 0 does.
            Assert.Equal(ids, Select());
        }

        [Fact]
        public void FilterFollowsTheActiveDrawing()
        {
            // Loaded at the start screen, with no drawing open.
            Application.DocumentManager.MdiActiveDocument = null;
            laylocksel.Value = 1;
            Load();

            var ids = OpenDrawing();

            Assert.Equal(new[] { ids[0], ids[3] }, Select());
        }
    }
}

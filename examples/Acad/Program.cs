// Example: does AutoCAD's part, which can't run here, on the AutoCAD stand-in (stubs/AutoCAD).
// It opens a small drawing, loads the LayLockSel and RadicalPurge plug-ins, then runs the commands
// read from standard input, one a line: SELECT, a registered variable's name (its new value
// follows on the next line), or a plug-in's command name such as RADICALPURGE.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Acad
{
    public static class Program
    {
        public static void Main()
        {
            var docs = Application.DocumentManager;
            docs.MdiActiveDocument = docs.Add("Dessin1.dwg");
            OpenDrawing(docs.MdiActiveDocument.Database);

            var apps = new List<IExtensionApplication>();
            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var type in new[] { typeof(LayLockSel.SysVar), typeof(RadicalPurge.Purge) }.SelectMany(t => t.Assembly.GetTypes()))
            {
                if (typeof(IExtensionApplication).IsAssignableFrom(type))
                {
                    var app = (IExtensionApplication)Activator.CreateInstance(type);
                    try { app.Initialize(); apps.Add(app); }
                    catch (System.Exception ex) { Console.WriteLine("Échec du chargement de {0} : {1}", type.FullName, ex.Message); }
                }
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    var command = method.GetCustomAttribute<CommandMethodAttribute>();
                    if (command != null)
                        commands[command.GlobalName] = method;
                }
            }

            var ed = docs.MdiActiveDocument.Editor;
            int total = 0;
            ed.SelectionAdded += (s, e) => total = e.AddedObjects.Count;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Equals("SELECT", StringComparison.OrdinalIgnoreCase))
                    ed.WriteMessage("{0} objet(s) sélectionné(s) sur {1}.\n", ed.SelectAll().Value.Count, total);
                else if (commands.ContainsKey(line))
                    commands[line].Invoke(null, null);
                else if (SystemObjects.Variables[line] is Variable variable)
                {
                    Console.Write("Nouvelle valeur de {0} <{1}> : ", line, variable.Value);
                    try { variable.Value = Console.ReadLine(); }
                    catch (System.Exception ex) { Console.WriteLine(ex.Message); }
                }
                else
                    Console.WriteLine("Commande inconnue \"{0}\".", line);
            }
            apps.ForEach(app => app.Terminate());
        }

        // A locked layer and an unlocked one, with objects on each, and what RADICALPURGE takes
        // out: an unused layer and block, an empty text and a line of length 0.
        static void OpenDrawing(Database db)
        {
            using (var t = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForWrite);
                layers.Add(new LayerTableRecord { Name = "Verrouillé", IsLocked = true });
                layers.Add(new LayerTableRecord { Name = "Libre" });
                layers.Add(new LayerTableRecord { Name = "Inutilisé" });
                var blocks = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForWrite);
                blocks.Add(new BlockTableRecord { Name = "Inutilisé" });
                var modelSpace = (BlockTableRecord)t.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (var layer in new[] { "Verrouillé", "Verrouillé", "Libre", "Libre", "Libre" })
                    modelSpace.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(1, 1, 0)) { Layer = layer });
                modelSpace.AppendEntity(new DBText { Layer = "Libre" });
                modelSpace.AppendEntity(new Line(new Point3d(2, 2, 0), new Point3d(2, 2, 0)) { Layer = "Verrouillé" });
                t.Commit();
            }
        }
    }
}

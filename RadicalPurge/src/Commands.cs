/*
 * Adds the RADICALPURGE command, which prompts for a sum of purge flag bits and prints how many
 * objects Purge.PurgeAll erased from the active drawing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace RadicalPurge
{
    public class Commands
    {
        [CommandMethod("RADICALPURGE")]
        public static void RadicalPurgeCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var res = doc.Editor.GetInteger("\nOptions de purge (somme des bits, voir Purge.PurgeAll) : ");
            // A cancelled prompt or an answer that is not an integer ends the command with nothing
            // purged.
            if (res.Status != PromptStatus.OK)
                return;
            doc.Editor.WriteMessage("\n{0} objet(s) purgé(s).\n", Purge.PurgeAll(doc.Database, res.Value));
        }
    }
}

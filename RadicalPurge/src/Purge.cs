using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
 
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace RadicalPurge
{
    public class Purge
    {
        private static StringBuilder m_sb;

        /// <summary>
        /// Each option is one bit of flag. 1 blocks, 2 layers, 4 shape-file styles, 8 materials, 16
        /// dim styles, 32 mleader styles, 64 mline styles, 128 table styles, 256 text styles, 512
        /// plot style names, 1024 visual styles, 2048 linetypes, 4096 regapps, 8192 small groups,
        /// 16384 scale list, 32768 empty text, 65536 zero-length curves, 131072 xref detach, 262144
        /// raster image defs, 524288 DWF, 1048576 PDF and 2097152 DGN underlay definitions. For
        /// example, flag 3 asks for blocks and layers only.
        /// </summary>
        public static int PurgeAll(Database db, int flag)
        {           
            int cnt = 0;

            // This will be the collection of hard-owned objects we'll try to purge
            ObjectIdCollection tableIds = new ObjectIdCollection();
            // This will be the collection for the object within dbdictionaries to purge
            ObjectIdCollection dictIds = new ObjectIdCollection();

            // Set up the lists of IDs to pass to our purge function
            if ((flag & 1) == 1)
                tableIds.Add(db.BlockTableId);
            // Only symbol tables go in tableIds, because PurgeDatabase casts each of these ids to
            // SymbolTable.
            if ((flag & 2) == 2)
                tableIds.Add(db.LayerTableId);
            if ((flag & 16) == 16)
                tableIds.Add(db.DimStyleTableId);

            // Dictionary-based styles go in dictIds, because PurgeDatabase walks these as
            // DBDictionary entries rather than symbol tables.
            if ((flag & 64) == 64)
                dictIds.Add(db.MLStyleDictionaryId);
            if ((flag & 128) == 128)
                dictIds.Add(db.TableStyleDictionaryId);

            if ((flag & 256) == 256)
                tableIds.Add(db.TextStyleTableId);
            if ((flag & 512) == 512)
                dictIds.Add(db.PlotStyleNameDictionaryId);

            if ((flag & 2048) == 2048)
                tableIds.Add(db.LinetypeTableId);
            if ((flag & 4096) == 4096)
                tableIds.Add(db.RegAppTableId);


            // Look for any other sort of action that needs doing

            bool removeempty = (flag & 32768) == 32768;
            // The three options below need a walk over entities and xrefs, so they run once,
            // before the repeated purge loop.
            bool erasezerolenlines = (flag & 65536) == 65536;
            bool detachunref = (flag & 131072) == 131072;

            // Do all the jobs that require iterating through objects
            if (removeempty || erasezerolenlines || detachunref)
            {

                // Find all empty text strings and get rid of them

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Make sure all the layers are unlocked, storing their original state
                    List<LayerTableRecord> lockedLayers = new List<LayerTableRecord>();

                    // Entities on a locked layer cannot be opened for write, so every locked layer
                    // is unlocked for the duration of the walk. The records stay open in this
                    // transaction so they can be locked again before Commit.
                    LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId layerId in lt)
                    {
                        LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                        if (ltr.IsLocked)
                        {
                            ltr.UpgradeOpen();
                            ltr.IsLocked = false;

                            // Only layers that were locked before the walk are remembered here, so
                            // only those are locked again afterwards.
                            lockedLayers.Add(ltr);
                        }
                    }

                    // Launch our resource-consuming loop

                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId btrId in bt)
                    {
                        //Exit early in case of drawing corruption
                        if (btrId.IsErased) break;

                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);

                        if (!btr.IsLayout)
                        {
                            // Go through our XRefs and detach the unused ones

                            if (detachunref && btr.IsFromExternalReference)
                            {
                                // Determine whether the XRef is actually used

                                if (btr.GetBlockReferenceIds(true, false).Count == 0)
                                {
                                    db.DetachXref(btr.ObjectId);
                                    cnt++;
                                }
                            }
                        }
                        else
                        {
                            // Go through the entities of the layout

                            foreach (ObjectId objId in btr)
                            {
                                // See if this zero-length-line check works...

                                if (erasezerolenlines)
                                {
                                    // Is this a curve?

                                    Curve curve = tr.GetObject(objId, OpenMode.ForRead) as Curve;

                                    // A curve never reaches the text checks below, whether or not
                                    // it was erased.
                                    if (curve != null)
                                    {
                                        // Is it zero-length?

                                        if (curve.GetDistanceAtParameter(curve.EndParam) == 0.0)
                                        {
                                            // Delete it

                                            curve.UpgradeOpen();
                                            curve.Erase();
                                            cnt++;
                                        }

                                        // Skips the text tests, because a curve is never DBText or
                                        // MText.
                                        continue;
                                    }
                                }

                                if (removeempty)
                                {
                                    // Is it a DBText? If so, is it empty?

                                    DBText dbText = tr.GetObject(objId, OpenMode.ForRead) as DBText;

                                    if (dbText != null)
                                    {
                                        // Whitespace-only text counts as empty and is erased as
                                        // well.
                                        if (dbText.TextString.Trim() == String.Empty)
                                        {
                                            dbText.UpgradeOpen();
                                            dbText.Erase();
                                            cnt++;
                                        }
                                    }
                                    else
                                    {
                                        // Is it an Mtext if not DBText? If yes, does it have a blank content

                                        MText mText = tr.GetObject(objId, OpenMode.ForRead) as MText;

                                        // Determine if this MText has nothing in it

                                        if (mText != null && GetStrippedMtextContents(mText).Trim() == String.Empty)
                                        {
                                            mText.UpgradeOpen();
                                            mText.Erase();
                                            cnt++;                                        
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Restore the state of those layers we unlocked
                    foreach (LayerTableRecord ltr in lockedLayers)                        
                    {
                        // The records were upgraded to write when they were unlocked, so they can
                        // be relocked here without reopening them.
                        ltr.IsLocked = true;                        
                    }

                    // Commit the transaction
                    tr.Commit();

                }
            }


            // Purge repeatedly until nothing more can be purged

            int cnt2 = 0;

            // PurgeDatabase returns false once nothing was purged
            while (PurgeDatabase(db, tableIds, dictIds, flag, out cnt2))
                cnt += cnt2;

            return cnt;

        }
        
        public static string GetStrippedMtextContents(MText mt)
        {
            // FragmentCallback appends to this shared builder, so it must be replaced before every
            // explode or text from an earlier MText would carry over.
            m_sb = new StringBuilder();

            mt.ExplodeFragments(new MTextFragmentCallback(FragmentCallback));

            return m_sb.ToString(); // this will be the stripped string
        }

        static MTextFragmentCallbackStatus FragmentCallback(MTextFragment fragment, object obj)
        {
            // Only fragment text is kept. Formatting such as font, height and colour is dropped.
            m_sb.Append(fragment.Text); // append fragment's text
            return MTextFragmentCallbackStatus.Continue;
        }

        public static string StripTextString(string s)
        {
            // A temporary MText, never added to a database, is used to turn a raw contents string
            // into plain text. It is disposed when done.
            using (MText txt = new MText())
            {
                txt.Contents = s;

                return GetStrippedMtextContents(txt);
            }
        }
        
        static bool PurgeDatabase(Database db, ObjectIdCollection tableIds, ObjectIdCollection dictIds, int flag, out int cnt)
        {
                                                
            // This will be filled in with the ids of the objects to purge
            ObjectIdCollection idsToPurge = new ObjectIdCollection();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Go through our tables

                foreach (ObjectId tableId in tableIds)
                {
                    // Passing false means erased tables are not opened.
                    SymbolTable symTbl = (SymbolTable)tr.GetObject(tableId, OpenMode.ForRead, false);
                    // Every record is a candidate. db.Purge later drops the ones still referenced.
                    foreach (ObjectId symId in symTbl) idsToPurge.Add(symId);                    
                }

                // Go through our dictionaries

                foreach (ObjectId dictId in dictIds)
                {
                    DBDictionary dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForRead, false);
                    foreach (DBDictionaryEntry entry in dict)
                    {
                        // Null or invalid entries are skipped, as are proxies further down, since
                        // their references cannot be judged.
                        if (entry.Value.IsValid)
                        {
                            DBObject dbObj = tr.GetObject(entry.Value, OpenMode.ForRead);
                            if (!dbObj.IsAProxy)
                            {
                                idsToPurge.Add(entry.Value);
                            }
                        }
                    }
                }

                // We need the NamedObjectsDictionary for litteraly everything from
                // here on

                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

                // This dictionary holds a few little-used yet hard-referenced items like
                // muleaderstyles and underlay definitions, iterate through them

                Dictionary<int, string> namedDictsByFlag = new Dictionary<int, string>();
                // Each key is the flag bit that enables the matching named dictionary, so one loop
                // handles all four of them.
                namedDictsByFlag.Add(32, "ACAD_MLEADERSTYLE");
                namedDictsByFlag.Add(524288, "ACAD_DWFDEFINITIONS");
                namedDictsByFlag.Add(1048576, "ACAD_PDFDEFINITIONS");
                namedDictsByFlag.Add(2097152, "ACAD_DGNDEFINITIONS");
                

                // Work through the keys

                foreach (KeyValuePair<int, string> kvp in namedDictsByFlag)
                {
                    if ((flag & kvp.Key) == kvp.Key && nod.Contains(kvp.Value))
                    {
                        // Assemble the collection of object ids to check the hard-reference-
                        // ness of and assemble another collection where no instances appear
                        // for purging

                        ObjectIdCollection ids = new ObjectIdCollection();

                        DBDictionary dict = (DBDictionary)tr.GetObject(nod.GetAt(kvp.Value), OpenMode.ForRead, false);
                        foreach (DBDictionaryEntry entry in dict)
                        {
                            ids.Add(entry.Value);
                        }

                        int numIds = ids.Count;

                        // Now using the CountHardReferences function, determine which of our
                        // ids have hard references pointing to them and which don't
                        int[] cnts = new int[numIds];
                        // cnts is filled in the same order as ids. A zero means nothing
                        // hard-references that object.
                        db.CountHardReferences(ids, cnts);

                        for (int n = 0; n < numIds; n++)
                        {
                            if (cnts[n] == 0)
                            {
                                idsToPurge.Add(ids[n]);
                            }
                        }
                    }
                }

                // Proceed with SHAPE files

                if ((flag & 4) == 4)
                {
                    TextStyleTable tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

                    foreach (ObjectId tstr in tst)
                    {
                        TextStyleTableRecord textStyleRecord = (TextStyleTableRecord)tr.GetObject(tstr, OpenMode.ForRead);

                        // All shape-file styles are candidates. Any still in use are removed by
                        // db.Purge below.
                        if (textStyleRecord.IsShapeFile && !textStyleRecord.IsAProxy)
                        {
                            idsToPurge.Add(tstr);
                        }
                    }
                }

                // Proceed with MATERIALS

                if ((flag & 8) == 8)
                {
                    DBDictionary materialDict = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForRead);

                    // Save ByBlock, ByLayer, and Global so they aren't purged

                    foreach (DBDictionaryEntry entry in materialDict)
                    {
                        string key = entry.Key;
                        // These three material entries are always kept.
                        if (key != "ByBlock" && key != "ByLayer" && key != "Global")
                        {
                            DBObject dbObj = tr.GetObject(entry.Value, OpenMode.ForRead);
                            if (!dbObj.IsAProxy)
                            {
                                idsToPurge.Add(entry.Value);
                            }
                        }
                    }
                }

                // Proceed with VISUALSTYLES

                if ((flag & 1024) == 1024)
                {
                    DBDictionary vStyleDict = (DBDictionary)tr.GetObject(db.VisualStyleDictionaryId, OpenMode.ForRead);

                    // Skip default visual styles, just go after custom ones

                    foreach (DBDictionaryEntry entry in vStyleDict)
                    {
                        DBVisualStyle vStyle = tr.GetObject(entry.Value, OpenMode.ForRead) as DBVisualStyle;

                        // Only custom visual styles are candidates, while built-in ones stay.
                        if (vStyle.Type == VisualStyleType.Custom)
                        {
                            DBObject dbObj = tr.GetObject(entry.Value, OpenMode.ForRead);
                            if (!dbObj.IsAProxy)
                            {
                                idsToPurge.Add(entry.Value);
                            }
                        }
                    }
                }

                // Proceed with one-point GROUPS

                if ((flag & 8192) == 8192)
                {

                    DBDictionary groupDict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);

                    foreach (DBDictionaryEntry entry in groupDict)
                    {
                        Group gp = (Group)tr.GetObject(entry.Value, OpenMode.ForRead);
                        // Groups with fewer than two entities are erased at once, without going
                        // through db.Purge and idsToPurge.
                        if (gp.NumEntities < 2)
                        {
                            gp.UpgradeOpen();
                            gp.Erase();
                        }
                    }
                }


                // Proceed with a few special dictionaries

                if ((flag & 16384) == 16384 && nod.Contains("ACAD_SCALELIST"))
                {
                    DBDictionary scaleListDict = (DBDictionary)tr.GetObject(nod.GetAt("ACAD_SCALELIST"), OpenMode.ForRead);

                    // Save the 'A0' definition
                    foreach (DBDictionaryEntry entry in scaleListDict)
                    {
                        // Every scale except the one keyed "A0" is a candidate, so the list is
                        // never emptied.
                        if (entry.Key != "A0")
                        {
                            DBObject dbObj = tr.GetObject(entry.Value, OpenMode.ForRead);
                            if (!dbObj.IsAProxy)
                            {
                                idsToPurge.Add(entry.Value);
                            }
                        }
                    }
                }

                if ((flag & 262144) == 262144 && nod.Contains("ACAD_IMAGE_DICT"))
                {
                    DBDictionary imageDict = (DBDictionary)tr.GetObject(nod.GetAt("ACAD_IMAGE_DICT"), OpenMode.ForRead);

                    foreach (DBDictionaryEntry entry in imageDict)
                    {
                        if (entry.Value.IsValid)
                        {
                            // Get the RasterImageDef from the dictentry

                            RasterImageDef rasterImgDef = tr.GetObject(entry.Value, OpenMode.ForRead) as RasterImageDef;

                            if (rasterImgDef != null)
                            {
                                if (!rasterImgDef.IsAProxy)
                                {
                                    bool b = false;

                                    // A definition with no image entities using it is a candidate.
                                    if (rasterImgDef.GetEntityCount(ref b) == 0)
                                    {
                                        idsToPurge.Add(entry.Value);
                                    }
                                }
                            }

                        }
                    }
                }


                // Now pre-purge this collection

                db.Purge(idsToPurge);

                // Now iterate through what remains and delete

                foreach (ObjectId objId in idsToPurge)
                {
                    DBObject dbObj = tr.GetObject(objId, OpenMode.ForWrite);
                        dbObj.Erase();
                }
                // The erasures take effect only on Commit. If an exception is thrown before this
                // point, the transaction is disposed and everything in this pass is rolled back.
                tr.Commit();
            }

            
            // After Purge, this is the number of objects erased in this pass. When it is zero, the
            // caller's loop stops.
            cnt = idsToPurge.Count;

            // Return false when nothing was purged

            return (cnt > 0);

        }
    }
}

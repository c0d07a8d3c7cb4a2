/*
 * Exercises Purge.PurgeAll, which erases unused objects of the kinds chosen by a sum of flag bits
 * and returns how many it erased. It also tests Purge.StripTextString and the RADICALPURGE
 * command, driven through standard input. xUnit makes a new instance for each test, so each test
 * builds its objects in a fresh Database and then checks which ids are erased and which remain.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using RadicalPurge;
using Xunit;

namespace Tests
{
    public class PurgeTests
    {
        readonly Database db = new Database();

        ObjectId Block(string name) => Drawing.Add(db, db.BlockTableId, new BlockTableRecord { Name = name });

        ObjectId Layer(string name) => Drawing.Add(db, db.LayerTableId, new LayerTableRecord { Name = name });

        ObjectId SetAt(ObjectId dictionaryId, string key, DBObject value) => ((DBDictionary)Drawing.Open(db, dictionaryId)).SetAt(key, value);

        [Fact]
        public void RadicalPurgeAsksForTheFlagAndReportsTheCount()
        {
            Autocad.Install();
            var output = new StringWriter();
            Console.SetOut(output);
            // Two command runs: "blocks" fails to parse, so GetInteger returns Error and nothing
            // is purged; the second run answers 3.
            Console.SetIn(new StringReader("RADICALPURGE\nblocks\nRADICALPURGE\n3\n"));
            try { Acad.Program.Main(); }
            finally { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }

            var text = output.ToString();
            // Splitting on the prompt gives one more piece than there are prompts, so 2 means both
            // runs asked.
            Assert.Equal(2, text.Split(new[] { "Options de purge" }, StringSplitOptions.None).Length - 1);
            // Only the run that answered 3 reports a count.
            Assert.Single(text.Split('\n'), line => line.Contains("purgé"));
            Assert.Contains("2 objet(s) purgé(s).", text);
        }

        [Fact]
        public void UnusedSymbolTableRecordsGoPassAfterPass()
        {
            var unusedLayer = Layer("Unused");
            var usedLayer = Layer("Used");
            Drawing.Line(db, "Used");
            var inner = Block("Inner");
            var outer = Block("Outer");
            var innerLayer = Layer("InOuter");
            Drawing.Append(db, new BlockReference(new Point3d(), inner) { Layer = "InOuter" }, "Outer");
            var used = Block("Used");
            Drawing.Append(db, new BlockReference(new Point3d(), used));

            // Four objects go over several passes: Unused and Outer have no references, so they go
            // first. Erasing Outer makes the reference it owns no longer live, which frees Inner
            // and InOuter on a later pass. Used and the layer holding the line stay.
            Assert.Equal(4, Purge.PurgeAll(db, 3));

            Assert.All(new[] { unusedLayer, outer, inner, innerLayer }, id => Assert.True(id.IsErased));
            Assert.All(new[] { usedLayer, used }, id => Assert.False(id.IsErased));
            // Enumeration skips erased records, leaving only layer 0, which the drawing always
            // needs, and Used.
            Assert.Equal(new[] { "0", "Used" }, ((SymbolTable)Drawing.Open(db, db.LayerTableId)).Select(id => ((SymbolTableRecord)Drawing.Open(db, id)).Name));
        }

        [Fact]
        public void DictionaryEntriesGoByFlagAndHardReferences()
        {
            var style = SetAt(db.MLStyleDictionaryId, "Custom", new DBObject());
            var tableStyle = SetAt(db.TableStyleDictionaryId, "Custom", new DBObject());
            var nod = db.NamedObjectsDictionaryId;
            var pdfs = SetAt(nod, "ACAD_PDFDEFINITIONS", new DBDictionary());
            var usedPdf = SetAt(pdfs, "Used", new DBObject());
            var unusedPdf = SetAt(pdfs, "Unused", new DBObject());
            Drawing.Append(db, new PdfReference { DefinitionId = usedPdf });
            var dwf = SetAt(SetAt(nod, "ACAD_DWFDEFINITIONS", new DBDictionary()), "Unused", new DBObject());

            // The MLine style and the unreferenced PDF definition go. The table style and the DWF
            // entry are outside these flags, and the PdfReference keeps the used PDF.
            Assert.Equal(2, Purge.PurgeAll(db, 64 | 1048576));

            Assert.All(new[] { style, unusedPdf }, id => Assert.True(id.IsErased));
            Assert.All(new[] { tableStyle, usedPdf, dwf }, id => Assert.False(id.IsErased));
        }

        [Fact]
        public void SpecialCasesKeepWhatTheyMust()
        {
            var shape = Drawing.Add(db, db.TextStyleTableId, new TextStyleTableRecord { Name = "Shape", IsShapeFile = true });
            var font = Drawing.Add(db, db.TextStyleTableId, new TextStyleTableRecord { Name = "Font" });
            // The ByBlock, ByLayer and Global materials must survive although nothing references
            // them.
            var kept = new[] { "ByBlock", "ByLayer", "Global" }.Select(key => SetAt(db.MaterialDictionaryId, key, new DBObject())).ToList();
            var material = SetAt(db.MaterialDictionaryId, "Brick", new DBObject());
            kept.Add(SetAt(db.VisualStyleDictionaryId, "Realistic", new DBVisualStyle { Type = VisualStyleType.Realistic }));
            var visualStyle = SetAt(db.VisualStyleDictionaryId, "Mine", new DBVisualStyle { Type = VisualStyleType.Custom });
            // A group holding one entity is erased, while the two-entity group is kept.
            var small = new Group();
            small.Append(Drawing.Line(db, "0"));
            var pair = new Group();
            pair.Append(Drawing.Line(db, "0"));
            pair.Append(Drawing.Line(db, "0"));
            var smallGroup = SetAt(db.GroupDictionaryId, "Small", small);
            kept.Add(SetAt(db.GroupDictionaryId, "Pair", pair));
            var scales = SetAt(db.NamedObjectsDictionaryId, "ACAD_SCALELIST", new DBDictionary());
            kept.Add(SetAt(scales, "A0", new DBObject()));
            var scale = SetAt(scales, "A1", new DBObject());
            var images = SetAt(db.NamedObjectsDictionaryId, "ACAD_IMAGE_DICT", new DBDictionary());
            var usedImage = SetAt(images, "Used", new RasterImageDef());
            kept.Add(usedImage);
            var unusedImage = SetAt(images, "Unused", new RasterImageDef());
            Drawing.Append(db, new RasterImage { ImageDefId = usedImage });
            // The font style stays and the shape-file style goes.
            kept.Add(font);

            Assert.Equal(5, Purge.PurgeAll(db, 4 | 8 | 1024 | 8192 | 16384 | 262144));

            Assert.All(new[] { shape, material, visualStyle, smallGroup, scale, unusedImage }, id => Assert.True(id.IsErased));
            Assert.All(kept, id => Assert.False(id.IsErased));
        }

        [Fact]
        public void EmptyTextsZeroLengthCurvesAndUnusedXrefsGoAlsoOnLockedLayers()
        {
            var locked = Drawing.Add(db, db.LayerTableId, new LayerTableRecord { Name = "Locked", IsLocked = true });
            var erased = new[]
            {
                Drawing.Append(db, new DBText { TextString = "  ", Layer = "Locked" }),
                Drawing.Append(db, new MText { Contents = @"{\fArial|b1;\P}", Layer = "Locked" }),
                Drawing.Line(db, "Locked", 0),
                Block("UnusedXref"),
            };
            ((BlockTableRecord)Drawing.Open(db, erased[3])).PathName = "a.dwg";
            var xref = Block("UsedXref");
            ((BlockTableRecord)Drawing.Open(db, xref)).PathName = "b.dwg";
            // This reference keeps the b.dwg xref, while a.dwg has none and is detached.
            Drawing.Append(db, new BlockReference(new Point3d(), xref));
            var kept = new[]
            {
                Drawing.Append(db, new DBText { TextString = "x", Layer = "Locked" }),
                Drawing.Append(db, new MText { Contents = @"{\C1;x}", Layer = "Locked" }),
                Drawing.Line(db, "Locked"),
                Block("Block"),
            };

            // Text, MText, the zero-length line and the unused xref are erased even though three
            // of them sit on a locked layer.
            Assert.Equal(4, Purge.PurgeAll(db, 32768 | 65536 | 131072));

            Assert.All(erased, id => Assert.True(id.IsErased));
            Assert.All(kept, id => Assert.False(id.IsErased));
            // The lock must be back in place after the purge.
            Assert.True(((LayerTableRecord)Drawing.Open(db, locked)).IsLocked);
        }

        [Fact]
        public void StrippedMTextIsItsPlainText()
        {
            // \fArial|b1;, \H2.5x;, \L, \l and the braces are dropped, while \\ and \{ \} become
            // the characters themselves.
            Assert.Equal(@"Bold big line \ {x}", Purge.StripTextString(@"{\fArial|b1;Bold} \H2.5x;big \Lline\l \\ \{x\}"));
        }
    }
}

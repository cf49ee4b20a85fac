/*
 * Imports a downloaded .3dm into the active document in stages. Stage opens the file headless,
 * hangs its root layers under a new timestamped parent layer, renames block definitions and writes
 * a temporary copy. ReadInto imports that copy while a static AddRhinoObject handler collects the
 * ids of objects added to this document. ApplyGeoreference then moves those ids or adopts the
 * file's anchor, and StoreImportRecord writes the request data into document strings, all inside
 * one undo record.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Calrino.RhinoPlugin.Services
{
    /// <summary>
    /// Imports a Calrino .3dm into the active document. The file is staged in a headless scratch
    /// document and grouped under a timestamped parent layer. It is then placed relative to the
    /// document's Earth Anchor Point, or the file's own anchor is adopted when the document has none.
    /// </summary>
    public static class ModelImporter
    {
        /// <summary>
        /// Display colour of the parent layer that groups each import.
        /// </summary>
        private static readonly Color CalrinoTeal = Color.FromArgb(5, 75, 77);

        /// <summary>
        /// ObjectCount is the number of ids the add handler collected, not a count read from the
        /// file.
        /// </summary>
        public sealed class ImportResult
        {
            public int ObjectCount { get; set; }
            public string ParentLayerName { get; set; }
            public string GeoreferenceNote { get; set; }
        }

        /// <summary>
        /// Throws for a missing document, a missing source file, a newer archive, or a failed stage
        /// or read; the JSON arguments are only stored as text and may be null.
        /// </summary>
        public static ImportResult Import(RhinoDoc doc, string sourcePath, JObject spatialReference, JArray polygon, JObject settings)
        {
            if (doc == null) throw new InvalidOperationException("No active Rhino document. Open or create a document first.");
            if (!File.Exists(sourcePath)) throw new FileNotFoundException("Downloaded file not found", sourcePath);

            // An unreadable header yields 0, which never exceeds the installed version, so such
            // files go on to OpenHeadless.
            int archiveVersion = ReadArchiveMajorVersion(sourcePath);
            if (archiveVersion > RhinoApp.ExeVersion)
                throw new InvalidOperationException("This file was saved by Rhino " + archiveVersion + ". Rhino " + RhinoApp.ExeVersion + " cannot open it.");

            var now = DateTime.Now;
            // The name has minute resolution; a second import in the same minute gets a suffix
            // such as ' (2)'.
            string parentLayerName = UniqueLayerName(doc, "Calrino " + now.ToString("HH:mm"));
            // A fresh GUID keeps repeated imports from sharing a staged file.
            string stagedPath = Path.Combine(Path.GetTempPath(), "calrino_staged_" + Guid.NewGuid().ToString("N") + ".3dm");

            try
            {
                EarthAnchorPoint fileAnchor;
                Stage(sourcePath, stagedPath, parentLayerName, now, archiveVersion, out fileAnchor);

                var imported = new List<Guid>();
                // AddRhinoObject is static and raised for every open document, so only objects
                // whose document matches the target's runtime serial number are kept.
                EventHandler<RhinoObjectEventArgs> handler = (s, e) =>
                {
                    var objectDoc = e.TheObject?.Document;
                    if (objectDoc != null && objectDoc.RuntimeSerialNumber == doc.RuntimeSerialNumber)
                        imported.Add(e.ObjectId);
                };

                // One undo record covers the read, the transforms, any anchor change and the
                // stored strings, so a single undo reverts the import.
                uint undoRecord = doc.BeginUndoRecord("Import Calrino");
                try
                {
                    RhinoDoc.AddRhinoObject += handler;
                    // Import mode merges into the existing document, batch mode suppresses
                    // prompts, and the scale options scale incoming geometry to the document's
                    // units.
                    var readOptions = new FileReadOptions
                    {
                        ImportMode = true,
                        BatchMode = true,
                        UseScaleGeometry = true,
                        ScaleGeometry = true
                    };
                    bool read = ReadInto(doc, stagedPath, readOptions);
                    // Detaching right after the read stops later additions from being collected;
                    // the finally block repeats the removal for when ReadInto throws, and removing
                    // a handler twice is harmless.
                    RhinoDoc.AddRhinoObject -= handler;
                    if (!read) throw new InvalidOperationException("Rhino could not import the file.");

                    string note = ApplyGeoreference(doc, fileAnchor, imported);
                    StoreImportRecord(doc, parentLayerName, fileAnchor, spatialReference, polygon, settings, now);

                    return new ImportResult
                    {
                        ObjectCount = imported.Count,
                        ParentLayerName = parentLayerName,
                        GeoreferenceNote = note
                    };
                }
                finally
                {
                    RhinoDoc.AddRhinoObject -= handler;
                    // The undo record is closed and views redrawn on failure as well as success.
                    doc.EndUndoRecord(undoRecord);
                    doc.Views.Redraw();
                }
            }
            finally
            {
                // Deletion errors are swallowed so cleanup never replaces the import's own result
                // or exception.
                try { if (File.Exists(stagedPath)) File.Delete(stagedPath); } catch { }
            }
        }

        public static void ZoomExtents(RhinoDoc doc)
        {
            var view = doc?.Views?.ActiveView;
            if (view == null) return;
            view.ActiveViewport.ZoomExtents();
            view.Redraw();
        }

        /// <summary>
        /// Moves the file's root layers under the timestamped parent layer and suffixes the instance
        /// definition names. It then saves the result as the copy that is imported.
        /// </summary>
        private static void Stage(string sourcePath, string stagedPath, string parentLayerName, DateTime now, int archiveVersion, out EarthAnchorPoint fileAnchor)
        {
            // Stays null unless the file's anchor has an Earth location set; ApplyGeoreference
            // treats null as nothing to place.
            fileAnchor = null;

            // Headless scratch document: the user's document is never touched outside the read.
            var staging = RhinoDoc.OpenHeadless(sourcePath);
            if (staging == null) throw new InvalidOperationException("The downloaded file is not a valid Rhino model.");

            try
            {
                var anchor = staging.EarthAnchorPoint;
                if (anchor != null && anchor.EarthLocationIsSet())
                    fileAnchor = CopyAnchor(anchor);

                // Root layers are listed before the parent layer is added, so the new layer is not
                // among them; the index check below is a further guard.
                var rootLayers = staging.Layers.Where(l => !l.IsDeleted && l.ParentLayerId == Guid.Empty).ToList();
                int parentLayerIndex = staging.Layers.Add(new Layer { Name = parentLayerName, Color = CalrinoTeal });
                if (parentLayerIndex < 0) throw new InvalidOperationException("Could not create the '" + parentLayerName + "' layer.");
                Guid parentLayerId = staging.Layers[parentLayerIndex].Id;

                foreach (var layer in rootLayers)
                {
                    if (layer.Index == parentLayerIndex) continue;
                    layer.ParentLayerId = parentLayerId;
                }

                // Each live block definition gets the time appended, for example 'Tree' becomes
                // 'Tree · 14:03:09' and an unnamed one 'block · 14:03:09', so names differ from
                // imports made at another second.
                string suffix = " · " + now.ToString("HH:mm:ss");
                foreach (var definition in staging.InstanceDefinitions.Where(d => !d.IsDeleted).ToList())
                {
                    staging.InstanceDefinitions.Modify(definition.Index, (definition.Name ?? "block") + suffix, definition.Description ?? string.Empty, true);
                }

                // The write version is at least 6 and never above the installed major.
                int writeMajor = Math.Min(Math.Max(archiveVersion, 6), RhinoApp.ExeVersion);
                // Render meshes and bitmaps travel with the staged copy; preview image and history
                // are left out.
                var writeOptions = new FileWriteOptions
                {
                    FileVersion = writeMajor,
                    SuppressAllInput = true,
                    SuppressDialogBoxes = true,
                    IncludeRenderMeshes = true,
                    IncludeBitmapTable = true,
                    IncludePreviewImage = false,
                    IncludeHistory = false
                };
                if (!staging.WriteFile(stagedPath, writeOptions))
                    throw new InvalidOperationException("Could not stage the Rhino file for import.");
            }
            finally
            {
                staging.Dispose();
            }
        }

        /// <summary>
        /// Reads the staged file into the document. The document must be the active document.
        /// </summary>
        private static bool ReadInto(RhinoDoc doc, string path, FileReadOptions options)
        {
            // RhinoDoc.ReadFile is static and takes no document, so this check makes the objects
            // land in doc, matching the handler's serial-number filter.
            var active = RhinoDoc.ActiveDoc;
            if (active == null || active.RuntimeSerialNumber != doc.RuntimeSerialNumber)
                throw new InvalidOperationException("The target document is not the active document.");
            return RhinoDoc.ReadFile(path, options);
        }

        /// <summary>
        /// Places the imported objects. With no file anchor, nothing moves. With no document anchor,
        /// the file's anchor is adopted. A file whose model base point is not the origin keeps its
        /// absolute placement. In all other cases the objects are moved by the UTM offset between
        /// the two anchors, turned onto the document's north.
        /// </summary>
        private static string ApplyGeoreference(RhinoDoc doc, EarthAnchorPoint fileAnchor, List<Guid> importedIds)
        {
            if (fileAnchor == null)
                return "The file carries no site origin; geometry was placed at the model origin.";

            var docAnchor = doc.EarthAnchorPoint;
            if (docAnchor == null || !docAnchor.EarthLocationIsSet())
            {
                // The document gets a copy of the file's anchor; geometry keeps its file
                // coordinates.
                doc.EarthAnchorPoint = CopyAnchor(fileAnchor);
                return "Earth Anchor Point set to the site origin ("
                    + fileAnchor.EarthBasepointLatitude.ToString("F6", CultureInfo.InvariantCulture) + ", "
                    + fileAnchor.EarthBasepointLongitude.ToString("F6", CultureInfo.InvariantCulture) + ").";
            }

            // A base point more than 1e-6 from the origin means the coordinates are taken as real
            // grid values and left as read.
            if (fileAnchor.ModelBasePoint.DistanceTo(Point3d.Origin) > 1e-6)
                return "Placed at real grid coordinates (absolute placement); the document's Earth Anchor Point was left unchanged.";

            // Both anchors are projected in the zone chosen from the document's longitude, so the
            // difference is taken in one grid even if the file lies in a neighbouring zone.
            int zone = Georeference.ZoneFor(docAnchor.EarthBasepointLongitude);
            var docUtm = Georeference.ToUtm(docAnchor.EarthBasepointLatitude, docAnchor.EarthBasepointLongitude, zone);
            var fileUtm = Georeference.ToUtm(fileAnchor.EarthBasepointLatitude, fileAnchor.EarthBasepointLongitude, zone);

            // Metre offsets from document anchor to file anchor; a file anchor 120 m east and 40 m
            // north gives dE 120, dN 40.
            double dE = fileUtm.Easting - docUtm.Easting;
            double dN = fileUtm.Northing - docUtm.Northing;

            // Metres to model units: 1 for a metre document, 1000 for millimetres, so dE 120
            // becomes 120000.
            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            Vector3d docEast = docAnchor.ModelEast;
            Vector3d docNorth = docAnchor.ModelNorth;
            // Invalid or zero directions fall back to world X and Y; unitizing keeps the scaled
            // offset in model units.
            if (!docEast.IsValid || docEast.IsZero) docEast = Vector3d.XAxis;
            if (!docNorth.IsValid || docNorth.IsZero) docNorth = Vector3d.YAxis;
            docEast.Unitize();
            docNorth.Unitize();

            // Orient the file's north onto the document's model north and slide it onto the
            // document's anchor.
            Vector3d fileNorth = fileAnchor.ModelNorth;
            if (!fileNorth.IsValid || fileNorth.IsZero) fileNorth = Vector3d.YAxis;
            fileNorth.Unitize();

            // The composition rotates about the world origin first, then translates to the
            // document base point plus the offset; equal norths, a base point at the origin and
            // equal anchors give the identity.
            Transform orient = Transform.Rotation(fileNorth, docNorth, Point3d.Origin);
            Vector3d delta = docEast * (dE * unitScale) + docNorth * (dN * unitScale);
            Transform move = Transform.Translation(docAnchor.ModelBasePoint - Point3d.Origin + delta) * orient;

            // Otherwise each collected object is transformed with its original replaced.
            if (!move.IsIdentity)
            {
                foreach (var id in importedIds)
                    doc.Objects.Transform(id, move, true);
            }

            // The note reports the offset in metres to one decimal, before unit scaling.
            return "Placed relative to the document's Earth Anchor Point (" + dE.ToString("F1", CultureInfo.InvariantCulture) + " m east, "
                + dN.ToString("F1", CultureInfo.InvariantCulture) + " m north).";
        }

        /// <summary>
        /// Builds a detached anchor, substituting world Y and X for zero north and east and a
        /// default name for an empty one.
        /// </summary>
        private static EarthAnchorPoint CopyAnchor(EarthAnchorPoint source)
        {
            return new EarthAnchorPoint
            {
                EarthBasepointLatitude = source.EarthBasepointLatitude,
                EarthBasepointLongitude = source.EarthBasepointLongitude,
                EarthBasepointElevation = source.EarthBasepointElevation,
                ModelBasePoint = source.ModelBasePoint,
                ModelNorth = source.ModelNorth.IsZero ? Vector3d.YAxis : source.ModelNorth,
                ModelEast = source.ModelEast.IsZero ? Vector3d.XAxis : source.ModelEast,
                Name = string.IsNullOrEmpty(source.Name) ? "Calrino Site Origin" : source.Name
            };
        }

        /// <summary>
        /// Entries go into the 'Calrino' section keyed by the import time in yyyyMMdd-HHmmss form
        /// plus a suffix such as '/layer'; null inputs are skipped and any failure is swallowed so
        /// storage never fails the import.
        /// </summary>
        private static void StoreImportRecord(RhinoDoc doc, string parentLayerName, EarthAnchorPoint anchor, JObject spatialReference, JArray polygon, JObject settings, DateTime when)
        {
            try
            {
                string key = when.ToString("yyyyMMdd-HHmmss");
                doc.Strings.SetString("Calrino", key + "/layer", parentLayerName);
                // 'R' formatting writes coordinates that parse back to the same double.
                if (anchor != null)
                    doc.Strings.SetString("Calrino", key + "/origin", anchor.EarthBasepointLatitude.ToString("R", CultureInfo.InvariantCulture) + "," + anchor.EarthBasepointLongitude.ToString("R", CultureInfo.InvariantCulture));
                if (polygon != null)
                    doc.Strings.SetString("Calrino", key + "/polygon", polygon.ToString(Formatting.None));
                if (settings != null)
                    doc.Strings.SetString("Calrino", key + "/settings", settings.ToString(Formatting.None));
                if (spatialReference != null)
                    doc.Strings.SetString("Calrino", key + "/spatialReference", spatialReference.ToString(Formatting.None));
            }
            catch { }
        }

        /// <summary>
        /// Tries ' (2)', ' (3)' and so on until no layer has that full path; FindByFullPath returns
        /// the -1 passed in when nothing matches.
        /// </summary>
        private static string UniqueLayerName(RhinoDoc doc, string baseName)
        {
            var name = baseName;
            int i = 2;
            while (doc.Layers.FindByFullPath(name, -1) >= 0)
                name = baseName + " (" + (i++) + ")";
            return name;
        }

        /// <summary>Reads the major application version from a .3dm header.</summary>
        public static int ReadArchiveMajorVersion(string path)
        {
            // Returns 0 for a file shorter than 32 bytes, a missing signature, an unparsable
            // version field or any I/O error.
            try
            {
                byte[] header = new byte[32];
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Read(header, 0, header.Length) < header.Length) return 0;
                }

                string text = System.Text.Encoding.ASCII.GetString(header);
                if (!text.StartsWith("3D Geometry File Format")) return 0;
                // The field follows the 23-character signature and a space, in bytes 24 to 31.
                string version = text.Substring(24).Trim();
                int value;
                if (!int.TryParse(version, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return 0;
                // Values of 50 or more are divided by ten, so 70 gives 7, while 5 stays 5.
                return value >= 50 ? value / 10 : value;
            }
            catch
            {
                return 0;
            }
        }
    }
}

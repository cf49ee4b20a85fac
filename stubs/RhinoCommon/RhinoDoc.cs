// Stand-in for Rhino's document API (RhinoCommon): a document is a Rhino3dm File3dm in memory;
// import, export and the tables that the plug-in calls work on it. No renderer: views do nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc : IDisposable
    {
        private static uint _serialNumbers;
        private uint _undoRecords;
        internal readonly File3dm File;

        internal RhinoDoc(File3dm file)
        {
            File = file;
            RuntimeSerialNumber = ++_serialNumbers;
            Layers = new LayerTable(file);
            InstanceDefinitions = new InstanceDefinitionTable(file);
            Objects = new ObjectTable(file);
        }

        public static RhinoDoc ActiveDoc { get; internal set; }

        internal static RhinoDoc New()
        {
            var file = new File3dm();
            file.Settings.ModelUnitSystem = UnitSystem.Meters;
            return new RhinoDoc(file);
        }
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;

        public uint RuntimeSerialNumber { get; }
        public LayerTable Layers { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ObjectTable Objects { get; }
        public File3dmStringTable Strings => File.Strings;
        public Display.ViewTable Views { get; } = new Display.ViewTable();

        public EarthAnchorPoint EarthAnchorPoint
        {
            get => File.EarthAnchorPoint;
            set => File.EarthAnchorPoint = value;
        }

        public UnitSystem ModelUnitSystem
        {
            get => File.Settings.ModelUnitSystem;
            set => File.Settings.ModelUnitSystem = value;
        }

        public uint BeginUndoRecord(string description) => ++_undoRecords;

        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber <= _undoRecords;

        /// <summary>Opens a .3dm as a document that is not shown; null when it can't be read.</summary>
        public static RhinoDoc OpenHeadless(string path)
        {
            var file = System.IO.File.Exists(path) ? File3dm.Read(path) : null;
            return file == null ? null : new RhinoDoc(file);
        }

        /// <summary>Imports a .3dm into the active document, raising AddRhinoObject for each object added.</summary>
        public static bool ReadFile(string path, FileReadOptions options)
        {
            var doc = ActiveDoc;
            using var source = System.IO.File.Exists(path) ? File3dm.Read(path) : null;
            if (doc == null || source == null) return false;
            double scale = options.ScaleGeometry ? RhinoMath.UnitScale(source.Settings.ModelUnitSystem, doc.ModelUnitSystem) : 1;
            Merge(source, doc.File, scale, id => AddRhinoObject?.Invoke(doc, new RhinoObjectEventArgs(new RhinoObject(doc, id))));
            return true;
        }

        /// <summary>Writes the document, its settings, anchor, strings, layers, blocks and objects.</summary>
        public bool WriteFile(string path, FileWriteOptions options)
        {
            using var target = new File3dm();
            target.Settings.ModelUnitSystem = ModelUnitSystem;
            target.EarthAnchorPoint = EarthAnchorPoint;
            foreach (var section in File.Strings.GetSectionNames())
                foreach (var entry in File.Strings.GetEntryNames(section))
                    target.Strings.SetString(section, entry, File.Strings.GetValue(section, entry));
            Merge(File, target, 1, id => { });
            return target.Write(path, options.FileVersion);
        }

        /// <summary>
        /// Copies layers (each parent before its children, as Rhino3dm keeps a parent only then),
        /// block definitions and objects from one model into another, scaling the objects.
        /// </summary>
        private static void Merge(File3dm source, File3dm target, double scale, Action<Guid> added)
        {
            var layers = source.AllLayers.Where(l => !l.IsDeleted).ToList();
            var byId = layers.ToDictionary(l => l.Id);
            int Depth(Layer layer) => byId.TryGetValue(layer.ParentLayerId, out var parent) ? 1 + Depth(parent) : 0;
            var layerIndex = new Dictionary<int, int>();
            foreach (var layer in layers.OrderBy(Depth))
            {
                target.AllLayers.Add(layer);
                layerIndex[layer.Index] = target.AllLayers.Count - 1;
            }

            ObjectAttributes Attributes(File3dmObject o)
            {
                var attributes = o.Attributes.Duplicate();
                attributes.LayerIndex = layerIndex.GetValueOrDefault(attributes.LayerIndex);
                return attributes;
            }

            var objects = new List<File3dmObject>();
            foreach (var o in source.Objects) objects.Add(o);
            var definitionIds = new Dictionary<Guid, Guid>();
            foreach (var definition in source.AllInstanceDefinitions.Where(d => !d.IsDeleted).ToList())
            {
                var memberIds = definition.GetObjectIds().ToHashSet();
                var members = objects.Where(o => memberIds.Contains(o.Attributes.ObjectId)).ToList();
                target.AllInstanceDefinitions.Add(definition.Name, definition.Description, Point3d.Origin,
                    members.Select(o => o.Geometry.Duplicate()), members.Select(Attributes));
                definitionIds[definition.Id] = target.AllInstanceDefinitions.FindName(definition.Name).Id;
            }

            foreach (var o in objects.Where(o => !o.Attributes.IsInstanceDefinitionObject))
            {
                var geometry = o.Geometry.Duplicate();
                if (scale != 1) geometry.Transform(Transform.Scale(Point3d.Origin, scale));
                if (geometry is InstanceReferenceGeometry reference)
                    geometry = new InstanceReferenceGeometry(definitionIds[reference.ParentIdefId], reference.Xform);
                added(target.Objects.Add(geometry, Attributes(o)));
            }
        }

        public void Dispose() => File.Dispose();
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        private readonly File3dm _file;
        internal LayerTable(File3dm file) => _file = file;

        public Layer this[int index] => _file.AllLayers.FindIndex(index);

        public int Add(Layer layer)
        {
            _file.AllLayers.Add(layer);
            return _file.AllLayers.Count - 1;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            return this.FirstOrDefault(l => !l.IsDeleted && l.FullPath == layerPath)?.Index ?? notFoundReturnValue;
        }

        public IEnumerator<Layer> GetEnumerator() => _file.AllLayers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinitionGeometry>
    {
        private readonly File3dm _file;
        internal InstanceDefinitionTable(File3dm file) => _file = file;

        public bool Modify(int idefIndex, string newName, string newDescription, bool quiet)
        {
            var definition = this.FirstOrDefault(d => d.Index == idefIndex);
            if (definition == null) return false;
            definition.Name = newName;
            definition.Description = newDescription;
            return true;
        }

        public IEnumerator<InstanceDefinitionGeometry> GetEnumerator() => _file.AllInstanceDefinitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ObjectTable
    {
        private readonly File3dm _file;
        internal ObjectTable(File3dm file) => _file = file;

        /// <summary>Moves an object: it is replaced by a transformed copy under the same id.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            File3dmObject found = null;
            foreach (var o in _file.Objects) if (o.Attributes.ObjectId == objectId) found = o;
            if (found == null) return Guid.Empty;
            var geometry = found.Geometry.Duplicate();
            geometry.Transform(xform);
            var attributes = found.Attributes.Duplicate();
            if (deleteOriginal) _file.Objects.Delete(objectId);
            return _file.Objects.Add(geometry, attributes);
        }
    }
}

namespace Rhino.Display
{
    public sealed class ViewTable
    {
        public RhinoView ActiveView { get; } = new RhinoView();
        public void Redraw() { }
    }

    public sealed class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        public void Redraw() { }
    }

    public sealed class RhinoViewport
    {
        public bool ZoomExtents() => true;
    }
}

namespace Rhino.DocObjects
{
    public sealed class RhinoObject
    {
        internal RhinoObject(RhinoDoc document, Guid id)
        {
            Document = document;
            Id = id;
        }

        public RhinoDoc Document { get; }
        public Guid Id { get; }
    }

    public sealed class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject theObject) => TheObject = theObject;

        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }
}

namespace Rhino.FileIO
{
    public sealed class FileReadOptions
    {
        public bool ImportMode { get; set; }
        public bool BatchMode { get; set; }
        public bool UseScaleGeometry { get; set; }
        public bool ScaleGeometry { get; set; }
    }

    public sealed class FileWriteOptions
    {
        public int FileVersion { get; set; }
        public bool SuppressAllInput { get; set; }
        public bool SuppressDialogBoxes { get; set; }
        public bool IncludeRenderMeshes { get; set; }
        public bool IncludeBitmapTable { get; set; }
        public bool IncludePreviewImage { get; set; }
        public bool IncludeHistory { get; set; }
    }
}

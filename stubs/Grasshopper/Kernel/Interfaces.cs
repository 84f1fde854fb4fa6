// Stand-in for the host's Grasshopper.Kernel interfaces and enumerations.
using System;
using System.Collections.Generic;
using System.Drawing;
using GH_IO;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamKind { unknown, input, output, floating }
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_DataMapping { None, Flatten, Graft }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_LoadingInstruction { Proceed, Abort }

    [Flags]
    public enum GH_Exposure
    {
        hidden = -1,
        primary = 2,
        secondary = 4,
        tertiary = 8,
        quarternary = 16,
        quinary = 32,
        senary = 64,
        septenary = 128,
        obscure = 65536,
    }

    public enum GH_ObjectEventType
    {
        NickName, NickNameAccepted, Icon, IconDisplayMode, Layout, Sources, Selected, Enabled,
        Preview, DataMapping, PersistentData, Options, Custom,
    }

    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
    {
        Guid ComponentGuid { get; }
        GH_Exposure Exposure { get; }
        bool Obsolete { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void NewInstanceGuid();
        void NewInstanceGuid(Guid id);
        void ExpireSolution(bool recompute);
        void ExpirePreview(bool redraw);
        void OnObjectChanged(GH_ObjectEventType eventType);
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearRuntimeMessages();
        void ClearData();
        void CollectData();
        void ComputeData();
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamKind Kind { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        Type Type { get; }
        string TypeName { get; }
        int SourceCount { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        GH_DataMapping DataMapping { get; set; }
        bool Simplify { get; set; }
        bool Reverse { get; set; }
        IGH_Component Owner { get; }
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    /// <summary>
    /// The host's IGH_DataAccess also offers lookup by parameter name and list and tree access such
    /// as GetDataList, SetDataList and GetDataTree; this stub has only item access by index.
    /// </summary>
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool SetData(int index, object data);
    }

    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; set; }
        IGH_Attributes GetTopLevel { get; }
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        string PathName { get; }
        void ExpireLayout();
    }

    public interface IGH_ObjectProxy
    {
        IGH_InstanceDescription Desc { get; }
        Guid Guid { get; }
        Guid LibraryGuid { get; }
        Type Type { get; }
        GH_Exposure Exposure { get; }
        bool Obsolete { get; }
        IGH_DocumentObject CreateInstance();
    }

    /// <summary>An object that owns a nested document (a cluster owns its inner definition).</summary>
    public interface IGH_DocumentOwner { }

    /// <summary>A parameter whose data is assigned from outside the definition (for example by a host app).</summary>
    public interface IGH_ContextualParameter
    {
        bool AssignContextualData(IEnumerable<IGH_Goo> data);
    }
}

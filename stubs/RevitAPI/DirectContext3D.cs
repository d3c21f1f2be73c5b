// Stand-in for the Revit API (Autodesk.Revit.DB.ExternalService, DirectContext3D), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>How a view is shaded.</summary>
    public enum DisplayStyle { Undefined = -1, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7, RealisticWithEdges = 8 }

    /// <summary>An RGB colour with a transparency (0 opaque to 255 clear).</summary>
    public partial class ColorWithTransparency
    {
        public ColorWithTransparency(uint red, uint green, uint blue, uint transparency)
        {
            Red = red; Green = green; Blue = blue; Transparency = transparency;
        }

        public uint Red { get; }
        public uint Green { get; }
        public uint Blue { get; }
        public uint Transparency { get; }
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public partial class ExternalServiceId
    {
        internal ExternalServiceId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is ExternalServiceId o && o.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetVendorId();
        string GetDescription();
    }

    public static partial class ExternalServices
    {
        public static partial class BuiltInExternalServices
        {
            public static ExternalServiceId DirectContext3DService { get; } = new ExternalServiceId(new Guid("5a7f6c5e-0e2f-4b9a-9d11-8f1f3f0a3d01"));
            public static ExternalServiceId TemporaryGraphicsHandlerService { get; } = new ExternalServiceId(new Guid("5a7f6c5e-0e2f-4b9a-9d11-8f1f3f0a3d02"));
        }
    }

    public abstract partial class ExternalService
    {
        private readonly Dictionary<Guid, IExternalServer> _servers = new Dictionary<Guid, IExternalServer>();

        public void AddServer(IExternalServer server) => _servers[server.GetServerId()] = server;
        public void RemoveServer(Guid serverId) => _servers.Remove(serverId);
        public IList<Guid> GetRegisteredServerIds() => _servers.Keys.ToList();
    }

    /// <summary>A service that can have several servers active at once.</summary>
    public partial class MultiServerService : ExternalService
    {
        private List<Guid> _active = new List<Guid>();
        public IList<Guid> GetActiveServerIds() => new List<Guid>(_active);
        public void SetActiveServers(IList<Guid> serverIds) => _active = new List<Guid>(serverIds);
    }

    public static partial class ExternalServiceRegistry
    {
        private static readonly Dictionary<ExternalServiceId, ExternalService> _services = new Dictionary<ExternalServiceId, ExternalService>();

        public static ExternalService GetService(ExternalServiceId serviceId)
        {
            lock (_services)
            {
                if (!_services.TryGetValue(serviceId, out ExternalService s))
                    _services[serviceId] = s = new MultiServerService();
                return s;
            }
        }
    }
}

namespace Autodesk.Revit.DB.DirectContext3D
{
    using Autodesk.Revit.DB.ExternalService;

    /// <summary>A server that draws transient graphics in a view.</summary>
    public interface IDirectContext3DServer : IExternalServer
    {
        string GetApplicationId();
        string GetSourceId();
        bool UsesHandles();
        bool CanExecute(View view);
        Outline GetBoundingBox(View view);
        bool UseInTransparentPass(View view);
        void RenderScene(View view, DisplayStyle displayStyle);
    }

    [Flags]
    public enum VertexFormatBits { Position = 1, PositionNormal = 3, PositionColored = 5, PositionNormalColored = 7 }

    public enum PrimitiveType { TriangleList = 0, LineList = 1, PointList = 2 }

    public partial class VertexPositionColored
    {
        public VertexPositionColored(XYZ position, ColorWithTransparency color) { Position = position; Color = color; }
        public XYZ Position { get; }
        public ColorWithTransparency Color { get; }
        public static int GetSizeInFloats() => 4;
    }

    public partial class IndexLine
    {
        public IndexLine(int index0, int index1) { Index0 = index0; Index1 = index1; }
        public int Index0 { get; }
        public int Index1 { get; }
    }

    /// <summary>Graphics buffers live in Revit's renderer; none exists here.</summary>
    public partial class VertexBuffer : IDisposable
    {
        /// <summary>
        /// Constructing a buffer throws NotSupportedException in this stub, whereas Revit allocates
        /// a vertex buffer of the given size in floats. Map, Unmap and the stream getter also
        /// throw, so no vertex data can be written.
        /// </summary>
        public VertexBuffer(int sizeInFloats) => throw new NotSupportedException("VertexBuffer (Revit's renderer)");
        public void Map(int sizeInFloats) => throw new NotSupportedException("VertexBuffer.Map");
        public void Unmap() => throw new NotSupportedException("VertexBuffer.Unmap");
        public VertexStreamPositionColored GetVertexStreamPositionColored() => throw new NotSupportedException("VertexBuffer.GetVertexStreamPositionColored");
        public void Dispose() { }
    }

    public partial class VertexStreamPositionColored
    {
        public void AddVertex(VertexPositionColored vertex) => throw new NotSupportedException("VertexStreamPositionColored.AddVertex");
    }

    public partial class IndexBuffer : IDisposable
    {
        /// <summary>
        /// Constructing an index buffer throws NotSupportedException here, whereas Revit allocates
        /// one of the given size in shorts. Its Map, Unmap and stream getter throw as well.
        /// </summary>
        public IndexBuffer(int sizeInShorts) => throw new NotSupportedException("IndexBuffer (Revit's renderer)");
        public void Map(int sizeInShorts) => throw new NotSupportedException("IndexBuffer.Map");
        public void Unmap() => throw new NotSupportedException("IndexBuffer.Unmap");
        public IndexStreamLine GetIndexStreamLine() => throw new NotSupportedException("IndexBuffer.GetIndexStreamLine");
        public void Dispose() { }
    }

    public partial class IndexStreamLine
    {
        public void AddLine(IndexLine line) => throw new NotSupportedException("IndexStreamLine.AddLine");
    }

    public partial class VertexFormat : IDisposable
    {
        public VertexFormat(VertexFormatBits bits) => throw new NotSupportedException("VertexFormat (Revit's renderer)");
        public void Dispose() { }
    }

    public partial class EffectInstance : IDisposable
    {
        public EffectInstance(VertexFormatBits bits) => throw new NotSupportedException("EffectInstance (Revit's renderer)");
        public void Dispose() { }
    }

    public static partial class DrawContext
    {
        /// <summary>
        /// Drawing throws NotSupportedException in this stub, whereas Revit draws the given
        /// vertices and indices as primitives of the given type during RenderScene. A server that
        /// reaches this call therefore fails here instead of drawing.
        /// </summary>
        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
            VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount) =>
            throw new NotSupportedException("DrawContext.FlushBuffer");
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>A rectangle in screen pixels.</summary>
    public partial class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }
}

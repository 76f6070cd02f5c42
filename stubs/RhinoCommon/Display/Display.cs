// Stand-in for Rhino's API (Rhino.Display, Rhino.DocObjects.Tables.ViewTable): one active parallel Top view on world XY.
using Rhino.Geometry;

namespace Rhino.Display
{
    public struct Color4f
    {
    }

    public class RhinoViewport
    {
        internal RhinoViewport() { }

        /// <summary>The host's one view is the parallel Top view; tests may turn it to perspective.</summary>
        public bool IsParallelProjection { get; internal set; } = true;

        public Plane ConstructionPlane() => Plane.WorldXY;
    }

    public class RhinoView
    {
        internal RhinoView() { }

        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        internal ViewTable() { }

        public Rhino.Display.RhinoView ActiveView { get; } = new Rhino.Display.RhinoView();

        public bool RedrawEnabled { get; set; } = true;

        /// <summary>Nothing is drawn by the stand-in.</summary>
        public void Redraw() { }
    }
}

using System.Collections.Generic;
using static FenbeVel.AQGridGraph;

namespace FenbeVel
{
    /// <summary>
    /// Pure graph-side rule selection for the beam build.
    /// </summary>
    public static class AQAutoStructureBeamPlan
    {
        /// <summary>
        /// Returns the graph edges that receive beams. With
        /// <paramref name="includeGridEndBeams"/> set every edge is kept.
        /// Otherwise perimeter beams at grid ends
        /// — edges whose either node has at most one incident edge — are
        /// dropped.
        /// </summary>
        public static List<Edge> SelectEdges(GraphResult graph, bool includeGridEndBeams)
        {
            // A fresh list is returned, so callers may change it without touching the graph.
            if (includeGridEndBeams)
                return new List<Edge>(graph.Edges);

            // Degree counts incident edges per node; edge endpoints must be valid node indices.
            int[] degree = new int[graph.Nodes.Count];
            foreach (Edge e in graph.Edges)
            {
                degree[e.A]++;
                degree[e.B]++;
            }

            List<Edge> selected = new List<Edge>();
            foreach (Edge e in graph.Edges)
                if (degree[e.A] >= 2 && degree[e.B] >= 2) selected.Add(e);
            return selected;
        }
    }
}

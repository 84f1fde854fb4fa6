namespace Raven.Core.Services
{
    /// <summary>
    /// Controls whether a partial graph deployment places new nodes around
    /// surviving nodes, or requests a complete graph relayout.
    /// </summary>
    public enum LayoutMode
    {
        /// <summary>
        /// Add newly deployed nodes without moving surviving nodes.
        /// </summary>
        Incremental,

        /// <summary>
        /// Reposition every node in the graph.
        /// </summary>
        ExplicitRelayout
    }
}

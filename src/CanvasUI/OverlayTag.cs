namespace Raven.CanvasUI
{
    /// <summary>
    /// Kind of overlay drawn on a component.
    /// </summary>
    public enum OverlayTag
    {
        /// <summary>
        /// Explicit values keep the numeric meaning stable if members are reordered.
        /// </summary>
        Deleted = 0,
        Added = 1,
        Highlighted = 2
    }
}

// Stand-in for the host's tag artists: objects that paint extra marks on each canvas channel.
namespace Grasshopper.GUI.Canvas.TagArtists
{
    public interface IGH_TagArtist
    {
        Guid ID { get; }
        void Paint(GH_Canvas canvas, GH_CanvasChannel channel);
    }

    public abstract class GH_TagArtist : IGH_TagArtist
    {
        protected GH_TagArtist(Guid id) { ID = id; }
        public Guid ID { get; }
        public abstract void Paint(GH_Canvas canvas, GH_CanvasChannel channel);
    }
}

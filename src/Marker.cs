/*
 * Plain data for one marker, shared by the store, the exporters and the marker list.
 */
namespace FenviVio
{
    /// <summary>A labelled frame position within a clip.</summary>
    internal sealed class Marker
    {
        public long Frame;
        public string Name;
    }
}

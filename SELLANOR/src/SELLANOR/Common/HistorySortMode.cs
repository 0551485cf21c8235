/*
 * Orders history by pinned items first, by recent play, or by play count.
 */
namespace SELLANOR.Common
{
    public enum HistorySortMode
    {
        PinnedFirst = 0,
        RecentlyPlayed = 1,
        MostPlayed = 2
    }
}

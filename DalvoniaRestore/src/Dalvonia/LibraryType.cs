/*
 * The library folders of a mobile device's backup. The server names each such folder by the number
 * of its kind, after the device's internal (1) and external (2) storage: the browse page shows the
 * kind's name instead of the number.
 */
namespace Dalvonia
{
    public enum LibraryType
    {
        DOCUMENTS = 3,
        PHOTOS = 4,
        MUSIC = 5,
        VIDEOS = 6
    }
}

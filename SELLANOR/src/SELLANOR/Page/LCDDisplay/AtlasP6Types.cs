/*
 * Names an image or video background and the AtlasP6 widget kinds, from clock to placeholder.
 */
namespace SELLANOR.Page.LCDDisplay
{
    public enum AtlasP6BackgroundType
    {
        Image = 0,
        Video = 1
    }

    public enum AtlasP6WidgetType
    {
        Clock = 0,
        Calendar = 1,
        Weather = 2,
        Sensor = 3,
        Note = 4,
        Album = 5,
        Placeholder = 6
    }
}

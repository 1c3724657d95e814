/*
 * Run modes, secondary-screen behaviour and colour themes; numeric values double as settings list
 * indexes.
 */
namespace TelveRix.Screensaver;

enum SaverMode
{
    FullScreen = 0,
    PreviewChild = 1,
    Windowed = 2,
}

enum SecondaryMode
{
    Black = 0,
    Frozen = 1,
    Animated = 2,
}

enum ThemeMode
{
    Dark = 0,
    Light = 1,
    System = 2,
}

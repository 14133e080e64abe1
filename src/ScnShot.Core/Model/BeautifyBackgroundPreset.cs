/*
 * Named background presets to choose from, including a transparent option.
 */
namespace ScnShot.Core.Model;

public enum BeautifyBackgroundPreset
{
    Ocean,
    Sunset,
    Aurora,
    Midnight,
    Peach,
    Slate,
    CleanWhite,
    Transparent,
}

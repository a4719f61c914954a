/*
 * Defines the choices for which audio is recorded and the video quality tier.
 */
namespace Vidrion.Capture;

public enum AudioMode
{
    Application,
    System,
    None,
}

public enum VideoQuality
{
    Compact,
    Standard,
    High,
}

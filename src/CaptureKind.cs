/*
 * Names three capture modes: a normal one, plus long captures going down or up.
 */
namespace ScreenShot
{
    internal enum CaptureKind { Normal, LongDown, LongUp }
}

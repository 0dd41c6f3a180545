/*
 * Overlay and Underlay are the values IStamp and IPdfSigner use for their TransparentMode.
 */
namespace SynoVel
{
    public enum SignatureTransparentMode
    {
        Overlay,
        Underlay
    }
}

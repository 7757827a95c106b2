// Stand-in for the maker's parameter definitions (Interop.Parameter2), which cannot be had: the
// small types that EchoSounderViews names.
using System;

namespace Lornevia.CommonAndInterfaces.Interop.Parameter2
{
    /// <summary>
    /// Position of a parameter provider in a channel window; also its overlay id
    /// (IChannelWindowInfo.GetOverlays). The upper echogram registers as 1.
    /// </summary>
    public enum ParameterProviderType
    {
        /// <summary>The lower (bottom) echogram, which registers as overlay 2.</summary>
        Lower = 2,
    }

    /// <summary>A Win32 colour value: 0x00BBGGRR.</summary>
    public struct COLORREF
    {
        public uint Value;
    }
}

// The project's own NameChangeArgs, missing from the first commit; written from its
// caller, EchogramView.channelShort_ValueChangeEvent (EchogramView.ProcessedData.cs).
using System;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// Arguments of EchogramView.NameChanged: the view passes the channel's short name, and a
    /// listener may set ModifiedName to the name the view should show instead.
    /// </summary>
    public class NameChangeArgs : EventArgs
    {
        /// <summary>Short channel name, without a leading "Replay ".</summary>
        public string ShortName { get; set; }

        /// <summary>Name to show instead; null keeps the channel's own name.</summary>
        public string ModifiedName { get; set; }
    }
}

// Stand-in for the host's channel window, which is part of the host and not here: it names the
// channel, keeps the views registered as overlays and offers its top-level control (the history
// storer).
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class ChannelWindow : IChannelWindowInfo
    {
        private readonly Dictionary<int, object> overlays = new Dictionary<int, object>();

        /// <param name="channelId">The channel shown in the window ("1").</param>
        /// <param name="historyStorer">The window's top-level control, or null.</param>
        public ChannelWindow(string channelId, IHistoryStorer historyStorer)
        {
            ChannelId = channelId;
            TopLevelCtrl = historyStorer;
        }

        public string ChannelId { get; private set; }

        public object TopLevelCtrl { get; private set; }

        public void RegisterOverlay(object overlay, int overlayId)
        {
            overlays[overlayId] = overlay;
        }

        public void GetOverlays(int overlayId, out object overlay)
        {
            overlays.TryGetValue(overlayId, out overlay);
        }
    }
}

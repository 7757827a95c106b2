// Stand-in for the maker's screen-management interfaces (Interop.ScreenManagement), which cannot
// be had: only the members that EchoSounderViews calls or implements.
using System;
using System.Collections.Generic;
using Lornevia.MenuManagement;

namespace Lornevia.CommonAndInterfaces.Interop.ScreenManagement
{
    /// <summary>A view shown in a channel window.</summary>
    public interface IScreenWindow
    {
        /// <summary>Gives the view its channel window (an IChannelWindowInfo).</summary>
        void SetWindowInfo(object pUnkWI);

        /// <summary>Returns the channel window given by SetWindowInfo.</summary>
        void GetWindowInfo(out object ppUnkWI);
    }

    /// <summary>The channel window that holds the views of one channel.</summary>
    public interface IChannelWindowInfo
    {
        /// <summary>The channel shown in the window.</summary>
        string ChannelId { get; }

        /// <summary>The window's top-level control (for example the history storer), or null.</summary>
        object TopLevelCtrl { get; }

        /// <summary>Registers a view of the window under an overlay id (1 upper echogram, 2 lower echogram).</summary>
        void RegisterOverlay(object overlay, int overlayId);

        /// <summary>Returns the view registered under the overlay id, or null.</summary>
        void GetOverlays(int overlayId, out object overlay);
    }

    /// <summary>Overlay ids of IChannelWindowInfo.RegisterOverlay, besides 1 and 2 for the two echograms.</summary>
    public enum OverlayId
    {
        /// <summary>The echogram whose border the window draws (inferred: a slot of its own).</summary>
        EchogramBorderId = 3,
    }

    /// <summary>The host's window manager.</summary>
    public interface IWindowManager
    {
        /// <summary>The bar at the top of the screen.</summary>
        ITopBar TopBar { get; }
    }

    /// <summary>The bar at the top of the screen.</summary>
    public interface ITopBar
    {
        /// <summary>The values shown in the bar.</summary>
        ITopBarValues TopBarValues { get; }
    }

    /// <summary>The values that components offer to the top bar, keyed by registration name.</summary>
    public interface ITopBarValues
    {
        /// <summary>Adds the item under its Name, replacing an item of the same name.</summary>
        void RegisterItem(TopValueItem item);

        /// <summary>Removes the item.</summary>
        void UnRegisterItem(TopValueItem item);

        /// <summary>The registered items by registration name.</summary>
        IReadOnlyDictionary<string, TopValueItem> RegisteredItems { get; }
    }
}

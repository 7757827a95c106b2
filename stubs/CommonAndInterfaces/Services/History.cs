// Stand-in for the maker's history interfaces, which cannot be had: only the members that
// EchoSounderViews calls or implements. Kept apart from the other interfaces because it names a
// WPF type (the history image is a BitmapFrame).
using System;
using System.Windows.Media.Imaging;

namespace Lornevia.CommonAndInterfaces.Interop.ScreenManagement
{
    /// <summary>A view whose pictures the history storer saves.</summary>
    public interface IHistoryProvider
    {
        /// <summary>The view's next history image, or null when it has none.</summary>
        BitmapFrame NextImage();
    }

    /// <summary>Saves the history images of its clients (the channel window's top-level control).</summary>
    public interface IHistoryStorer
    {
        void AddClient(IHistoryProvider client);

        void RemoveClient(IHistoryProvider client);

        /// <summary>
        /// Asks the storer to take a new image now: from the given client, or from every client when
        /// client is null. Returns false when no image was stored.
        /// </summary>
        bool NewImage(IHistoryProvider client);
    }
}

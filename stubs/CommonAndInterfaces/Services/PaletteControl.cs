// Stand-in for the maker's palette and global-display interfaces (Interop.PaletteControl,
// Interop.GlobalDisplay), which cannot be had: only the members that EchoSounderViews calls or
// implements.
using System;

namespace Lornevia.CommonAndInterfaces.Interop.PaletteControl
{
    /// <summary>Told when the colour palette changes.</summary>
    public interface IPaletteObserver
    {
        /// <summary>The new colour table, one 0x00BBGGRR value per slot.</summary>
        void NotifyPaletteChanged(int[] saColorTable);
    }

    /// <summary>The host's colour palette.</summary>
    public interface IPaletteManager
    {
        /// <summary>Adds an observer; it is told of every later palette change.</summary>
        void Attach(IPaletteObserver observer);

        /// <summary>Removes an observer.</summary>
        void Detach(IPaletteObserver observer);

        /// <summary>Returns a copy of the current colour table, one 0x00BBGGRR value per slot.</summary>
        void GetColorTable(out int[] colorTable);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.GlobalDisplay
{
    /// <summary>The host's display-wide units (for example "Palette", an IPaletteManager).</summary>
    public interface IGlobalDisplayCtrl
    {
        /// <summary>Returns the unit of that name, or null when there is none.</summary>
        void GetUnitPtr(string unitName, out object unit);
    }
}

// Stand-in for the host's palette manager, which is part of the host and not here: one colour
// table of 256 entries (0x00BBGGRR): entries 1 to 64 a blue-green-yellow-red echogram scale,
// entry 202 the background and 203 the text colour.
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.Interop.PaletteControl;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class PaletteManager : IPaletteManager
    {
        /// <summary>Number of entries in the colour table.</summary>
        public const int TableSize = 256;

        /// <summary>Entry of the background colour.</summary>
        public const int BackgroundIndex = 202;

        /// <summary>Entry of the text colour.</summary>
        public const int TextIndex = 203;

        private readonly List<IPaletteObserver> observers = new List<IPaletteObserver>();
        private int[] table = new int[TableSize];

        public PaletteManager()
        {
            // Three equal steps: blue to green, green to yellow, yellow to red.
            for (int k = 0; k < 64; k++)
            {
                double f = k / 63.0 * 3.0;
                int r, g, b;
                if (f <= 1.0)
                {
                    r = 0; g = (int)(255 * f); b = (int)(255 * (1.0 - f));
                }
                else if (f <= 2.0)
                {
                    r = (int)(255 * (f - 1.0)); g = 255; b = 0;
                }
                else
                {
                    r = 255; g = (int)(255 * (3.0 - f)); b = 0;
                }
                table[k + 1] = Rgb(r, g, b);
            }
            table[0] = Rgb(255, 255, 255);
            table[BackgroundIndex] = Rgb(255, 255, 255);
            table[TextIndex] = Rgb(0, 0, 0);
        }

        /// <summary>A table value from its red, green and blue parts.</summary>
        public static int Rgb(int r, int g, int b)
        {
            return r | (g << 8) | (b << 16);
        }

        /// <summary>Keeps the observer; the table does not change, and the caller reads it itself.</summary>
        public void Attach(IPaletteObserver observer)
        {
            if (observer != null && !observers.Contains(observer))
                observers.Add(observer);
        }

        public void Detach(IPaletteObserver observer)
        {
            observers.Remove(observer);
        }

        public void GetColorTable(out int[] colorTable)
        {
            colorTable = (int[])table.Clone();
        }
    }
}

/*
 * Holds 64 pens that start out as a grey ramp. Pens can be recoloured one at a time or all
 * together from a packed colour table, and disposing the palette disposes every pen.
 */
using System;
using System.Drawing;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    class PenPalette : IDisposable
    {
        const int MAX_PENS = 64;
        Pen[] penArray = new Pen[MAX_PENS];

        public PenPalette()
        {
            initPalette();
        }

        private void initPalette()
        {
            for (int i = 0; i < MAX_PENS; i++)
            {
                // 256 / 64 is 4, so pen i gets grey level 255 - 4i: pen 0 is 255 (white) and pen
                // 63 is 3.
                Color col = Color.FromArgb(255 - (256 / MAX_PENS) * i, 255 - (256 / MAX_PENS) * i, 255 - (256 / MAX_PENS) * i);
                penArray[i] = new Pen(col);
            }
        }

        public Pen Pen(int index)
        {
            return penArray[index];
        }

        public void setPenFromRgb(int index, int red, int green, int blue)
        {
            // Index 0 and any index outside the array are ignored.
            if (0 < index
                && index < penArray.GetLength(0))
            {
                penArray[index].Color = Color.FromArgb(red, green, blue);
            }
        }

        public void setPaletteFromColorTable(Int32[] colorTable)
        {
            // Table entry i+1 goes to pen i. The count is the smaller of 64 and the table length
            // minus one.
            int min = Math.Min(penArray.GetLength(0), colorTable.GetLength(0) - 1);
            for (int i = 0; i < min; ++i)
            {
                // Each entry is packed with red in the low byte, green in the next and blue in the
                // third.
                int red = ((colorTable[i + 1] >> 0) & 0xff);
                int green = ((colorTable[i + 1] >> 8) & 0xff);
                int blue = ((colorTable[i + 1] >> 16) & 0xff);
                this.penArray[i].Color = Color.FromArgb(red, green, blue);
            }
        }

        public void Dispose()
        {
            foreach(Pen p in this.penArray)
            {
                p.Dispose();
            }
        }

    }
}

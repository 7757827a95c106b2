/*
 * Keeps an 8-bit indexed WPF bitmap with a grayscale-plus-red palette and a reusable byte buffer,
 * so callers can write raw palette indices and shift the picture sideways. The constructor builds
 * the palette, and CreateBitmap must run next, since Scroll, Write, GetViewBuffer, ClearBitmap and
 * BitmapRefresh all use the bitmap it makes. BitmapRefresh moves the current pixels into a new
 * bitmap when the palette changes, and these members reuse the same pixelData array as their copy
 * buffer.
 */
using System;
using System.Collections.Generic;

using Lornevia.EchoSounderViews.WpfEchogram;

using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;

using BitmapPalette = System.Windows.Media.Imaging.BitmapPalette;
using s2d = System.Drawing;
using Lornevia.CommonAndInterfaces.Utility.Logging;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    internal class MyWriteableBitmap
    {
        WriteableBitmap writableBitmap;
        private byte[] pixelData;
        BitmapPalette palette;
        // stride! The number of bytes used for each (horizontal) pixel row.
        int viewStride;
        private int width;
        private int height;

        internal MyWriteableBitmap()
        {
            MakePalette();
        }

        /// <summary>
        /// Create the bitmap (with CreateBitmap) and refresh..
        /// </summary>
        /// <returns>BitmapSource (Imaging.CreateBitmapSourceFromMemorySection)</returns>
        internal BitmapSource CreateBitmap(int _width, int _height)
        {
            try
            {
                PixelFormat pixelFormat = PixelFormats.Indexed8;
                // For Indexed8 a pixel is 8 bits, so the stride equals the width: width 500 gives
                // (500*8+7)/8 = 500 bytes per row, which matches the width * height buffers
                // allocated elsewhere.
                int stride = (_width * pixelFormat.BitsPerPixel + 7) / 8;
                byte[] data = new byte[stride * _height];
                BitmapSource source = BitmapSource.Create(_width, _height, 96, 96, System.Windows.Media.PixelFormats.Indexed8, palette, data, stride);
                writableBitmap = new WriteableBitmap(source);
                // The sizes are kept only once the bitmap exists, so a failure leaves them
                // matching the old bitmap.
                height = _height;
                width = _width;
                this.viewStride = stride;
                pixelData = data;
                return writableBitmap;
            }
            catch (Exception)
            {
                // On any failure the caller gets null, and the previous bitmap, sizes, stride and
                // buffer stay in use.
                return null;
            }
        }

        /// <summary>
        /// A BitmapSource palette is read-only, so this copies the current indices out and builds a
        /// new bitmap from them with the new palette; callers must use the returned object, because
        /// later writes go to it.
        /// </summary>
        internal BitmapSource BitmapRefresh(BitmapPalette _palette)
        {
            palette = _palette;
            int w = writableBitmap.PixelWidth;
            int h = writableBitmap.PixelHeight;
            if (pixelData == null)
                pixelData = new byte[w * h];
            writableBitmap.CopyPixels(new System.Windows.Int32Rect(0, 0, w, h), pixelData, this.viewStride, 0);

            BitmapSource source = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Indexed8, palette, pixelData, this.viewStride);
            writableBitmap = new WriteableBitmap(source);
            return writableBitmap;
        }

        /// <summary>
        /// Scroll left - "length" 
        /// </summary>
        /// <param name="length">Length to right to put on left side</param>
        internal void Scroll(int length)
        {
            if (pixelData == null)
                pixelData = new byte[writableBitmap.PixelWidth * writableBitmap.PixelHeight];
            writableBitmap.CopyPixels(new System.Windows.Int32Rect(0, 0, writableBitmap.PixelWidth, writableBitmap.PixelHeight), pixelData, this.viewStride, 0);
            // Reading the buffer from offset length gives each row's pixel x the old pixel at x +
            // length, which moves the image left. For example, width 500 and length 10 fill
            // columns 0..489 from 10..499 and leave columns 490..499 as they were.
            writableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, writableBitmap.PixelWidth - length, writableBitmap.PixelHeight), pixelData, this.viewStride, length);
        }

        internal void Write(Int32Rect rect, Array arr, int stride, int offset)
        {
            this.writableBitmap.WritePixels(rect, arr, stride, offset);
        }

        /// <summary>
        /// Returns the shared pixelData array itself, refreshed from the bitmap, so later Scroll or
        /// refresh calls overwrite what the caller holds.
        /// </summary>
        internal byte[] GetViewBuffer()
        {
            if (pixelData == null)
                pixelData = new byte[writableBitmap.PixelWidth*writableBitmap.PixelHeight];
            writableBitmap.CopyPixels(new System.Windows.Int32Rect(0, 0, writableBitmap.PixelWidth, writableBitmap.PixelHeight), pixelData, this.viewStride, 0);
            return pixelData;
        }

        /// <summary>
        /// Index i for 0..63 is gray at level 255 - 4*i, from white at 0 down to 3 at 63; index 64
        /// is pure red.
        /// </summary>
        private void MakePalette()
        {
            List<Color> colors = new List<Color>(65);
            for (int i = 0; i < 64; i++)
            {
                Color color = new Color();
                color.A = 255;
                color.R = (byte)(255 - 4 * i);
                color.G = (byte)(255 - 4 * i);
                color.B = (byte)(255 - 4 * i);
                colors.Add(color);
            }
            Color c = new Color();
            c.A = 255;
            c.R = 255;
            c.G = 0;
            c.B = 0;
            colors.Add(c);
            palette = new System.Windows.Media.Imaging.BitmapPalette(colors);
        }

        /// <summary>
        /// A zeroed buffer over the whole bitmap sets every pixel to index 0, the white palette
        /// entry.
        /// </summary>
        internal void ClearBitmap()
        {
            pixelData = null;
            pixelData = new byte[writableBitmap.PixelWidth * writableBitmap.PixelHeight];
            writableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, writableBitmap.PixelWidth, writableBitmap.PixelHeight), pixelData, this.viewStride, 0);
        }


        #region properties

        /// <summary>
        /// Without a bitmap these fall back to the stored sizes, which only a successful
        /// CreateBitmap sets.
        /// </summary>
        internal int PixelHeight
        {
            get
            {
                if (writableBitmap != null)
                    return writableBitmap.PixelHeight;
                else
                    return height;
            }
        }

        internal int PixelWidth
        {
            get
            {
                if (writableBitmap != null)
                    return writableBitmap.PixelWidth;
                else
                    return width;
            }
        }


        internal int ViewStride
        {
            get { return viewStride; }
        }


        internal BitmapPalette Palette
        {
            get { return palette; }
        }
        #endregion
    }
}

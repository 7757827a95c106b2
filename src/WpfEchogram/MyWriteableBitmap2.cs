/*
 * Wraps a Win32 memory section backed by the paging file as a WPF Bgr32 bitmap. CreateBitmap works
 * out the row stride, creates a section of stride times height bytes and builds an InteropBitmap
 * over it. Write later maps that same section, fills it and unmaps it, so its pixels land in the
 * memory the bitmap was created over. CreateBitmap must run before Write, because Write relies on
 * the section handle, stride and height that CreateBitmap stores.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Runtime.InteropServices;


namespace Lornevia.EchoSounderViews.WpfEchogram
{
    class MyWriteableBitmap2
    {
        /* Importet from Win32 API*/	
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CloseHandle(IntPtr hFile);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint GetLastError();	

        /// <summary>
        /// Flags passed to MapViewOfFile and CreateFileMapping. Passing INVALID_HANDLE_VALUE as the
        /// file handle makes the mapping backed by the system paging file rather than by a disk
        /// file.
        /// </summary>
        private uint FILE_MAP_ALL_ACCESS = 0xF001F;
        private uint PAGE_READWRITE = 0x04;
        private IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
  
        /// <summary>
        /// Handle of the current mapping. It stays zero until CreateBitmap runs.
        /// </summary>
        IntPtr section = IntPtr.Zero;

        /* Variables */
        BitmapPalette palette;
        int viewStride;
        int height;
        int width;
        BitmapSource myBitmap;
        /* Consructor*/
        public MyWriteableBitmap2()
        {
            palette = BitmapPalettes.Halftone216;
        }
        /* Create a Bitmap */
        public BitmapSource CreateBitmap(int _width, int _height)
        {
            height = _height;
            width = _width;
            PixelFormat pf = PixelFormats.Bgr32;
            // Bytes per row, rounded up to whole bytes. For Bgr32 at width 100 this is
            // (100*32+7)/8 = 400.
            viewStride = (width * pf.BitsPerPixel + 7) / 8;

            System.GC.Collect();
            // Each call makes a new section, so the handle from an earlier call is closed first.
            // This way the object holds only one mapping handle.
            if (section != IntPtr.Zero)
            {
                CloseHandle(section);
                section = IntPtr.Zero;
            }

		    /* Create method for a BitmapSource with memory section (native bitmap) */		
            section = CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, PAGE_READWRITE, 0, (uint)(viewStride * height), null);

            myBitmap = (InteropBitmap)Imaging.CreateBitmapSourceFromMemorySection(section, width, height, pf, viewStride, 0);

            return myBitmap;
        }

        public BitmapSource BitmapRefresh(BitmapPalette _palette)
        {
            return myBitmap;
        }

        public void Scroll(int length)
        {
        }

        public unsafe void Write(Int32Rect rect, Array arr, int stride, int offset)
        {
            uint sectionLength = (uint)(viewStride * height);
            // The whole section is mapped for this call and unmapped at its end, so no view stays
            // open between writes.
            IntPtr viewPtr = MapViewOfFile(this.section, FILE_MAP_ALL_ACCESS, 0, 0, sectionLength);
            Int32* dstPtr = (Int32*)viewPtr.ToPointer();
            // MapViewOfFile returns null on failure. In that case the method returns without
            // writing anything.
            if (dstPtr == null)
            {
                GetLastError();
                return;
            }

            // With Bgr32 the stride is four bytes per pixel, so stride*height/4 is the pixel
            // count. The loop sets every pixel, 5000 in the 100x50 example, to the same 32-bit
            // value.
            for (int i = 0 ; i < viewStride * height / 4; ++i)
            {
                dstPtr[i] = 0x00ff0000;
            }

            UnmapViewOfFile((IntPtr)dstPtr);
        }

        /* Get the viewBuffer */

        public byte[] GetViewBuffer()
        {
            return null;
        }
        /* Clear the image */
        public void ClearBitmap()
        {
        }
        /* Get the pixel height */
        public int PixelHeight
        {
            get
            {
	            return this.height;
            }
        }
        /* Get the pixel width */
        public int PixelWidth
        {
            get
            {
	            return this.width;
            }
        }
        /* Get viewStride*/
        public int ViewStride
        {
            get
            {
	            return viewStride;
            }
        }
        /* return the Palette */
        public BitmapPalette Palette
        {
            get
            {
                return this.palette;
            }
        }
    }
}

// Stand-in for the maker's raw serialising utility, which cannot be had: turns a received byte
// packet into the sequential struct that describes it.
using System;
using System.Runtime.InteropServices;

namespace Lornevia.CommonAndInterfaces.Utility.Raw
{
    public static class RawSerializing
    {
        /// <summary>
        /// The struct of type <paramref name="type"/> read from the start of
        /// <paramref name="buffer"/>. A packet shorter than the struct leaves the rest zero (a
        /// 32-byte bottom packet has no quality flag); bytes beyond the struct are ignored.
        /// </summary>
        public static object Deserialize(byte[] buffer, Type type)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (type == null)
                throw new ArgumentNullException("type");
            int size = Marshal.SizeOf(type);
            byte[] raw = new byte[size];
            Array.Copy(buffer, raw, Math.Min(buffer.Length, size));
            GCHandle handle = GCHandle.Alloc(raw, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type);
            }
            finally
            {
                handle.Free();
            }
        }
    }
}

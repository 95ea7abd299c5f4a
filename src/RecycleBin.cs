/*
 * Reads the Recycle Bin's total size and item count and empties it through shell32 calls. Query
 * picks a struct layout by process pointer size and leaves both outputs at zero when the call
 * fails or throws. Empty passes no window and no drive root.
 */
using System;
using System.Runtime.InteropServices;

namespace RenlaNix
{
    static class RecycleBin
    {
        /// <summary>
        /// Both structs hold a size field the API reads, then total bytes and item count; the
        /// 32-bit one is packed with no padding after cbSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct Info32 { public int cbSize; public long size; public long items; }
        struct Info64 { public int cbSize; public long size; public long items; }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
        static extern int Query32(string root, ref Info32 info);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
        static extern int Query64(string root, ref Info64 info);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHEmptyRecycleBinW")]
        static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, uint flags);

        public static void Query(out long size, out long items)
        {
            // Zeros are what callers get whenever the query fails, so a failed scan reports an
            // empty bin.
            size = 0; items = 0;
            try
            {
                // DllImport isn't bitness checked, so the signature has to match this process.
                if (IntPtr.Size == 8)
                {
                    // cbSize must hold the marshalled size of the exact struct being passed.
                    var i = new Info64 { cbSize = Marshal.SizeOf(typeof(Info64)) };
                    if (Query64(null, ref i) == 0) { size = i.size; items = i.items; }
                }
                else
                {
                    var i = new Info32 { cbSize = Marshal.SizeOf(typeof(Info32)) };
                    if (Query32(null, ref i) == 0) { size = i.size; items = i.items; }
                }
            }
            catch { }
        }

        public static void Empty()
        {
            SHEmptyRecycleBin(IntPtr.Zero, null, 0x0001 | 0x0002 | 0x0004); // no confirm, no progress, no sound
        }
    }
}

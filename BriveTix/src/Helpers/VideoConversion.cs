/*
 * Declares entry points in a native library for converting pixel buffers between packed YUV
 * layouts (UYVY, YUY2) and BGR or BGRA, for copying them and for flipping them. Each takes the
 * destination before the source; no managed code checks sizes, so callers must allocate each
 * destination for its layout.
 */
using System;
using System.Runtime.InteropServices;

namespace BriveTix.Helpers
{
    public class VideoConversion
    {
        /// <summary>
        /// Packed 4:2:2 YUV takes 2 bytes per pixel, BGR 3 and BGRA 4; a 640 x 480 frame is
        /// 614,400, 921,600 and 1,228,800 bytes.
        /// </summary>
        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int UYVYtoRGB(IntPtr dest, IntPtr _src, int width, int height);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int UYVYtoBGR(IntPtr dest, IntPtr _src, int width, int height);

        /// <summary>
        /// Conversions into UYVY come from BGR or BGRA; YUY2 has functions in both directions.
        /// </summary>
        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BGRtoUYVY(IntPtr dest, IntPtr _src, int width, int height);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BGRAtoUYVY(IntPtr dest, IntPtr _src, int width, int height);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BGRtoYUY2(IntPtr dest, IntPtr _src, int width, int height);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BGRAtoYUY2(IntPtr dest, IntPtr _src, int width, int height);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int YUY2toBGR(IntPtr dest, IntPtr _src, int width, int height);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int YUY2toBGRA(IntPtr dest, IntPtr _src, int width, int height);

        /// <summary>
        /// This variant and the Copy functions also take source and destination row strides, for
        /// buffers whose rows may be longer than width times pixel size.
        /// </summary>
        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int YUY2toBGRex(IntPtr dest, IntPtr _src, int width, int height, int srcStride, int destStride);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BGRCopy(IntPtr dest, IntPtr _src, int width, int height, int srcStride, int destStride);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BGRACopy(IntPtr dest, IntPtr _src, int width, int height, int srcStride, int destStride);

        /// <summary>
        /// Vertical and horizontal flips exist separately for 3-byte BGR and 4-byte BGRA pixels.
        /// </summary>
        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int FlipV_BGR(IntPtr dest, IntPtr _src, int width, int height);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int FlipV_BGRA(IntPtr dest, IntPtr _src, int width, int height);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int FlipH_BGR(IntPtr dest, IntPtr _src, int width, int height);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int FlipH_BGRA(IntPtr dest, IntPtr _src, int width, int height);

    }
}

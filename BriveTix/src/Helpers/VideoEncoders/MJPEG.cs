/*
 * Encodes raw BGR or BGRA video frames to JPEG through a process-wide set of native encoding
 * pipelines reused per frame size. EncodeVideoFrame initializes 16 pipelines on first use,
 * converts the frame into a temporary YUY2 buffer, queues the caller's callback and hands the
 * buffer to the matching pipeline. Each encoded result arrives on that pipeline's frame callback,
 * which passes the result pointer and size to the oldest queued callback. Pipelines and the
 * initialized flag are static and shared by every instance.
 */
using BriveTix.FrameTypes;
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace BriveTix.Helpers.VideoEncoders
{
    public class MJPEG
    {
        internal class Pipeline
        {
            private int _frameWidth;
            private int _frameHeight;
            private int _pipelineIndex;
            private FrameCallback _fCallback;
            /// <summary>
            /// Both delegates are kept in fields so they stay reachable while native code holds
            /// pointers to them and the pipeline sits in the static array.
            /// </summary>
            private ProgressCallback _pCallback;

            public bool Open;

            public ConcurrentQueue<FrameInfo> ProcessingFrames;

            public int FrameWidth
            {
                get { return _frameWidth; }
            }

            public int FrameHeight
            {
                get { return _frameHeight; }
            }

            public int Index
            {
                get { return _pipelineIndex; }
            }



            public Pipeline(int frameWidth, int frameHeight, int pipelineIndex, bool useHWlib)
            {
                ProcessingFrames = new ConcurrentQueue<FrameInfo>();
                Open = true;
                _frameWidth = frameWidth;
                _frameHeight = frameHeight;
                _pipelineIndex = pipelineIndex;

                // When the native side reports progress, the reported value is used as the
                // pipeline index for StartPipeline and GetSession.
                _pCallback = delegate (int value)
                {
                    Console.WriteLine("MJPEG Encoder pipeline starting: " + value);
                    pipelineIndex = value;
                    StartPipeline(value);
                    GetSession(pipelineIndex);
                };

                _fCallback = delegate (IntPtr ptr, int size)
                {
                    FrameInfo frameInfo;

                    // Callbacks are matched to results by queue order alone; the loop spins until
                    // an entry can be taken.
                    while (!ProcessingFrames.TryDequeue(out frameInfo))
                    {
                    }

                    if (frameInfo != null)
                    {
                        // The pointer and size are passed straight through; nothing here copies
                        // the encoded bytes.
                        frameInfo.Callback(ptr, size);
                    }
                };

                // Output type "jpeg" at quality 80 with h264 off; sizes are cast to UInt16, so
                // widths above 65535 wrap, 70000 becoming 4464.
                Encode("jpeg", "", pipelineIndex, _pCallback, _fCallback, 80, false, (UInt16)frameWidth, (UInt16)frameHeight);
            }
        }

        /// <summary>
        /// Stored per instance and passed to each pipeline this instance creates.
        /// </summary>
        private bool _useHWlib;

        internal class FrameInfo
        {
            public Action<IntPtr, int> Callback;
        }

        public MJPEG(bool useHWlib)
        {
            _useHWlib = useHWlib;
        }

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Init(int numPipelines);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Encode(string outputType, string destination, int pipelineIndex, ProgressCallback progressCallback, FrameCallback frameCallback, UInt16 quality, bool h264, UInt16 frameWidth, UInt16 frameHeight);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ClosePipeline(int pipelineIndex);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StartPipeline(int pipelineIndex);

         [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FinishPipeline(int pipelineIndex);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ProcessNextFrameInMemory(int pipelineIndex, IntPtr src, uint size);

        [DllImport("hector_encode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetSession(int pipelineIndex);


        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int value);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FrameCallback(IntPtr frameData, int frameSize);

        private static Pipeline[] _pipelines;

        private static bool initialized = false;

        /// <summary>
        /// Fixes the number of pipeline slots; EncodeVideoFrame calls it with 16 when nothing has
        /// initialized yet.
        /// </summary>
        public static void InitPipelines(int numPipelines)
        {
            _pipelines = new Pipeline[numPipelines];
            Init(numPipelines);
            initialized = true;
        }

        /// <summary>
        /// Returns the first empty or not-Open slot, or the array length when every slot holds an
        /// open pipeline.
        /// </summary>
        private int GetFreePipelineIndex()
        {
            int result = 0;

            foreach(var pipeline in _pipelines)
            {
                if(pipeline == null)
                {
                    return result;
                }
                else
                {
                    if(!pipeline.Open)
                    {
                        return result;
                    }
                }

                result++;
            }

            return result;
        }

        public bool EncodeVideoFrame(VideoFrame vFrame, Action<IntPtr, int> callback)
        {
            if (!initialized)
                InitPipelines(16);

            // A frame with no data is skipped; the method still returns true, as it does on every
            // path that does not throw.
            if (vFrame.DataLength > 0)
            {
                Pipeline pipe = null;

                foreach (var p in _pipelines)
                {
                    if(p != null)
                    {
                        if(p.FrameHeight == vFrame.Height && p.FrameWidth == vFrame.Width)
                        {
                            pipe = p;
                            break;
                        }
                    }
                }

                if(pipe == null)
                {
                    int pIndex = GetFreePipelineIndex();

                    _pipelines[pIndex] = new Pipeline(vFrame.Width, vFrame.Height, pIndex, _useHWlib);

                    pipe = _pipelines[pIndex];
                }

                // The frame is pinned only while its pixels are read for conversion.
                vFrame.Pinned = true;

                // YUY2 uses 2 bytes per pixel, so 1920 x 1080 needs 4,147,200 bytes whatever the
                // source layout.
                var yuy2_frame = Marshal.AllocHGlobal(vFrame.Width * vFrame.Height * 2);

                if (vFrame.ContainsAlpha)
                {
                    VideoConversion.BGRAtoYUY2(yuy2_frame, vFrame.DataPtr, vFrame.Width, vFrame.Height);
                }
                else
                    VideoConversion.BGRtoYUY2(yuy2_frame, vFrame.DataPtr, vFrame.Width, vFrame.Height);


                vFrame.Pinned = false;

                FrameInfo fInfo = new FrameInfo()
                {
                    Callback = callback
                };

                // Queued before submission so the frame callback finds the matching entry.
                pipe.ProcessingFrames.Enqueue(fInfo);

                ProcessNextFrameInMemory(pipe.Index, yuy2_frame, (uint)(vFrame.Width * vFrame.Height * 2));

                Marshal.FreeHGlobal(yuy2_frame);
            }

            return true;
        }

       
    }
}

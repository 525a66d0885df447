/*
 * Decodes compressed video frames through a process-wide set of native decoding pipelines, reused
 * per frame size. DecodeVideoFrame picks or creates the pipeline matching the output frame's width
 * and height, queues the output frame with its callback, and submits the compressed bytes. When
 * the native side delivers a decoded YUY2 image, the pipeline's frame callback takes the oldest
 * queued entry, converts into that frame's buffer as BGRA or BGR and invokes its callback. The
 * pipeline array and initialized flag are static, so every instance shares them, and InitPipelines
 * must have run before any decode.
 */
using BriveTix.FrameTypes;
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace BriveTix.Helpers.VideoDecoders
{
    public class MJPEG
    {
        /// <summary>
        /// Pairs the caller's output frame with the callback to run once it is filled.
        /// </summary>
        internal class FrameInfo
        {
            public Action<VideoFrame> Callback;
            public VideoFrame vFrame;
        }

        internal class Pipeline
        {
            private int _pipelineIndex;
            private int _frameWidth;
            private int _frameHeight;
            private FrameCallback _fCallback;
            private ProgressCallback _pCallback;

            /// <summary>
            /// Set on creation; GetFreePipelineIndex treats a slot whose pipeline is not Open as
            /// reusable.
            /// </summary>
            public bool Open;
            /// <summary>
            /// True while queued frames are still waiting for results.
            /// </summary>
            public bool IsBusy;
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

            public Pipeline(int frameWidth, int frameHeight, int pipelineIndex)
            {
                ProcessingFrames = new ConcurrentQueue<FrameInfo>();
                Open = true;
                _pipelineIndex = pipelineIndex;
                _frameWidth = frameWidth;
                _frameHeight = frameHeight;

                // These delegates are held in fields so they stay reachable while the pipeline
                // sits in the static array; native code keeps only function pointers to them.
                _pCallback = delegate (int value)
                {
                    Console.WriteLine("MJPEG Decoder pipeline starting: " + pipelineIndex + " (" + _frameWidth + " x " + _frameHeight + ")");
                };

                _fCallback = delegate (int pIndex, IntPtr ptr, int size)
                {
                    if (ptr != IntPtr.Zero)
                    {
                        FrameInfo frameInfo;

                        // Results are matched to queued frames purely by order, so the native side
                        // must return frames in the order they were submitted to this pipeline;
                        // the loop spins until an entry can be taken.
                        while (!ProcessingFrames.TryDequeue(out frameInfo))
                        {
                        }

                        IsBusy = (ProcessingFrames.Count > 0);

                        if (frameInfo != null)
                        {
                            if (frameInfo.vFrame.ContainsAlpha)
                            {
                                // Four bytes per pixel: 1280 x 720 needs 3,686,400 bytes. When the
                                // frame is smaller, its entry has already been dequeued and its
                                // callback never runs.
                                int size_needed = (frameInfo.vFrame.Width * frameInfo.vFrame.Height * 4);

                                if (size_needed > frameInfo.vFrame.DataLength)
                                {
                                    Console.WriteLine("Allocated video frame is not big enough ("+frameInfo.vFrame.DataLength+", "+size_needed+" needed.");
                                    return;
                                }
                                
                                VideoConversion.YUY2toBGRA(frameInfo.vFrame.DataPtr, ptr, frameInfo.vFrame.Width, frameInfo.vFrame.Height);
                                frameInfo.Callback(frameInfo.vFrame);
                            }
                            else
                            {
                                // The BGR path has no size check, so such frames must hold at
                                // least width*height*3 bytes.
                                VideoConversion.YUY2toBGR(frameInfo.vFrame.DataPtr, ptr, frameInfo.vFrame.Width, frameInfo.vFrame.Height);
                                frameInfo.Callback(frameInfo.vFrame);
                            }
                        }
                    }
                };

                // Decode receives the size and both callbacks before StartDecoder is called on the
                // same index.
                Decode(_pipelineIndex, _frameWidth, _frameHeight, _pCallback, _fCallback);
                StartDecoder(_pipelineIndex);
            }
        }

        [DllImport("hector_decode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int InitDecoder(int numPipelines);

        [DllImport("hector_decode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Decode(int pipelineIndex, int frameWidth, int frameHeight, ProgressCallback progressCallback, FrameCallback frameCallback);

        [DllImport("hector_decode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StartDecoder(int pipelineIndex);

        [DllImport("hector_decode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StopDecoder(int pipelineIndex);

        [DllImport("hector_decode.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DecodeFrame(int pipelineIndex, IntPtr src, ulong size);

        [DllImport("hector_decode.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Sync(int pipelineIndex);



        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallback(int value);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FrameCallback(int pipelineIndex, IntPtr frameData, int frameSize);

        private static Pipeline[] _pipelines;

        private static bool initialized = false;
     
        /// <summary>
        /// Sets the pipeline count for the whole process; calling it again replaces the array and
        /// drops existing pipelines from it.
        /// </summary>
        public static void InitPipelines(int numPipelines)
        {
            _pipelines = new Pipeline[numPipelines];
            InitDecoder(numPipelines);
            initialized = true;
        }

        /// <summary>
        /// Returns the first empty or not-Open slot; with 4 slots all holding open pipelines it
        /// returns 4, the array length.
        /// </summary>
        private int GetFreePipelineIndex()
        {
            int result = 0;

            foreach (var pipeline in _pipelines)
            {
                if (pipeline == null)
                {
                    return result;
                }
                else
                {
                    if (!pipeline.Open)
                    {
                        return result;
                    }
                }

                result++;
            }

            return result;
        }

        public MJPEG(int numPipelines)
        {
            // Only the first construction initializes: after new MJPEG(4), a later new MJPEG(8)
            // still works with 4 pipelines.
            if (!initialized)
                InitPipelines(numPipelines);
        }

        public void DecodeVideoFrame(IntPtr srcPtr, int srcSize, VideoFrame outVideoFrame, Action<VideoFrame> callback)
        {
            Pipeline pipe = null;

            // The first pipeline whose size matches is reused; a new size claims a free slot, and
            // running out of slots throws.
            foreach (var p in _pipelines)
            {
                if (p != null)
                {
                    if (p.FrameHeight == outVideoFrame.Height && p.FrameWidth == outVideoFrame.Width)
                    {
                        pipe = p;
                        break;
                    }
                }
            }

            if (pipe == null)
            {
                int pIndex = GetFreePipelineIndex();

                if (pIndex < _pipelines.Length)
                {

                    _pipelines[pIndex] = new Pipeline(outVideoFrame.Width, outVideoFrame.Height, pIndex);

                    pipe = _pipelines[pIndex];
                }
                else
                {
                    throw new Exception("Run out of decoding pipelines!");
                }
            } 

            FrameInfo fInfo = new FrameInfo()
            {
                Callback = callback,
                vFrame = outVideoFrame
            };

            // The entry is queued before the data is submitted so the frame callback can find it.
            pipe.ProcessingFrames.Enqueue(fInfo);

            pipe.IsBusy = true;

            DecodeFrame(pipe.Index, srcPtr, (ulong)srcSize);

            Sync(pipe.Index);
        }

        public void Flush()
        {
            foreach(var pipe in _pipelines)
            {
                if(pipe != null)
                {
                    Console.WriteLine("Flushing " + pipe.Index + "(" + Sync(pipe.Index) + ")");
                }
            }
        }

    }
}

using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;


namespace BriveTix.FrameTypes
{
    /// <summary>
    /// This class represents an audio signal
    /// </summary>
    public class AudioFrame : GenericFrame, IDisposable
    {
        /// <summary>
        /// A raw pointer to the audio data
        /// </summary>
        [JsonIgnore]
        public IntPtr AudioPtr;

        /// <summary>
        /// The sampling rate
        /// </summary>
        public int SampleRate;

        /// <summary>
        /// The number of bits per sample
        /// </summary>
        public int BitRate;

        /// <summary>
        /// The number of channels
        /// </summary>
        public int Channels;

        /// <summary>
        /// The total number of samples
        /// </summary>
        public int NumSamples;

        /// <summary>
        /// Constructor
        /// </summary>
        public AudioFrame(int sampleRate, int bitRate, int channels, int numSamples) : base()
        {
            SampleRate = sampleRate;
            BitRate = bitRate;
            Channels = channels;
            NumSamples = numSamples;

            Initialize();
        }
        public override void Initialize(int dataLength = 0)
        {
            DataLength = (uint)GetAudioLength();
            AudioPtr = Marshal.AllocHGlobal((int)DataLength);

            // DataPtr shares this block, so freeing AudioPtr in Dispose also invalidates DataPtr.
            DataPtr = AudioPtr;
        }

        public int GetAudioLength()
        {
            // Integer division comes first, so 16-bit stereo with 1000 samples gives 16/8 * 2 *
            // 1000 = 4000 bytes.
            return BitRate /8 * Channels * NumSamples;
        
        }

        /// <summary>
        /// Returns a bitmap representation of the audio signal
        /// </summary>
        public unsafe Bitmap GetBitmap(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            //This only works for 16 bit audio
            short *p = (short*) (void*) AudioPtr;
            for (int x = 0; x < width; x++)
            {
                if (x < NumSamples)
                {
                    if (Channels == 1)
                    {
                        // Maps -32768..32767 onto 0..height; the full-scale value 32767 lands
                        // exactly on height and is clamped to height - 1.
                        int index = (int)Math.Min(Math.Round((p[x] + 32768) / 65535.0 * height), height - 1);
                        bitmap.SetPixel(x, index, Color.Green);
                    }
                    else if (Channels == 2)
                    {

                       

                        // Each column picks a sample frame by scaling, so 4000 samples across 400
                        // columns reads frame 100 at column 10; frames interleave two shorts.
                        int index = (int)Math.Floor(x * ((double)NumSamples/width));


                        short ch1 = p[index * 2];
                        short ch2 = p[index * 2 + 1];

                        int row = (int)Math.Round((ch1 + 32768) / 65535.0 * (height/2.0));
                        bitmap.SetPixel(x, row, Color.Green);

                        // The second channel is drawn in the lower half, shifted by the integer
                        // height/2 and clamped to the last row.
                        row = (int)Math.Min(Math.Round((ch2 + 32768) / 65535.0 * (height/2.0) + (height/2)), height -1);
                        bitmap.SetPixel(x, row, Color.Green);
                    }

                }
               
            }

            return bitmap;
        }

        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            // The flag keeps the finalizer from freeing memory that Dispose already released.
            if (!disposedValue)
            {

                Marshal.FreeHGlobal(AudioPtr);
                disposedValue = true;
            }
        }

        /// <summary>
        /// Clears unmanaged resources
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
        }

        ~AudioFrame()
        {
            Dispose(false);
        }
    }
}

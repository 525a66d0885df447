/*
 * Creates the Main instance and calls Stop on it when Ctrl+C is pressed or when a 100 ms timer
 * finds any key waiting in the console, while Start(false) runs on the main thread.
 */
using System;
using System.Timers;
using HectorService;

namespace HectorServer
{
    class Program
    {
        static Main mainProgram;
        static Timer keyCheck;

        [MTAThread]
        static void Main(string[] args)
        {
            mainProgram = new Main();
            Console.CancelKeyPress += Console_CancelKeyPress;
            // Elapsed fires on a thread-pool thread, not the main thread.
            keyCheck = new Timer(100);
            keyCheck.Elapsed += KeyCheck_Elapsed;
            keyCheck.Start();
            mainProgram.Start(false);
        }

        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // Cancel is left false, so the process still terminates once Stop returns.
            mainProgram.Stop();
        }
        private static void KeyCheck_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Console.KeyAvailable)
            {
                while (Console.KeyAvailable) Console.ReadKey();

                mainProgram.Stop();
            }
        }
    }
}

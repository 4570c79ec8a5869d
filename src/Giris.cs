/*
 * Starts the program by passing a new FasonBantSektoru and the command-line arguments to
 * Baslat.Calistir.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace FasonBant
{
    /// <summary>
    /// FasonBant program giriş noktası.
    /// </summary>
    public static class Giris
    {
        /// <summary>
        /// Runs the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Calistir's integer result becomes the process exit code.
            return CY.Arayuz.Baslat.Calistir(new FasonBantSektoru(), args);
        }
    }
}

using System;

namespace OBRENEX
{
    public static class Program
    {
        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment, so Main carries STAThread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Entry point to start the WPF application
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

    }
}

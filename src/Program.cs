/*
 * Starts the desktop app by initializing the vjsharp runtime, then showing the BFDownloader form
 * with the command-line arguments.
 */
namespace BFDownloader {
    public class Program {
        [System.STAThread]
        public static void Main(string[] args) {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(com.ms.vjsharp.lang.ObjectImpl).TypeHandle);
            System.Windows.Forms.Application.EnableVisualStyles();
            // Run blocks until this form closes, so the cleanup call below runs only after that.
            System.Windows.Forms.Application.Run(new BFDownloader(args));
            com.ms.vjsharp.util.Utilities.cleanupAfterMainReturns();
        }
    }
}

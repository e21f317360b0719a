/*
 * Starts the patcher: it enforces TLS 1.2, accepts no arguments or only the update-failed flag,
 * and allows one window per install folder through a named mutex.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EvtaLia {
    public static class Program {
        [STAThread]
        public static void Main(string[] args) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Any other argument list exits silently without showing a window.
            if (args.Length > 1 || (args.Length == 1 && args[0] != "--patcher-update-failed")) return;
            string directory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).ToLowerInvariant();
            string hash;
            // Hashing the lowercased full path gives a fixed-length mutex name that stays the same
            // whatever letter case the folder path uses.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(directory))).Replace("-", "");
            using (var mutex = new Mutex(false, @"Local\DORVADOR-Patcher-" + hash)) {
                bool acquired = false;
                try {
                    // WaitOne(0) does not block; an abandoned mutex means the previous holder
                    // ended without releasing it, and ownership still passes to this thread.
                    try { acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired) {
                        MessageBox.Show("DORVADOR Patcher is already open for this folder.", "DORVADOR Patcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    Application.Run(new LauncherForm());
                } finally { if (acquired) mutex.ReleaseMutex(); }
            }
        }
    }
}

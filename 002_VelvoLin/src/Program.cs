using System;
using System.Windows.Forms;
using AppManager.AddIns.Crypto;

namespace GalbeTix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Called once at startup, before the message loop starts and the test form exists.
            SimpleCrypto oSimpleCrypto = new SimpleCrypto();
            oSimpleCrypto.GenerateKey(10, "00000000");

            Application.Run(new frmTest());
        }
    }
}

/*
 * Turns launching at user sign-in on or off by keeping or removing GalreRio.lnk in the user's
 * Startup folder, so the file's existence is the only stored state. Attivo just checks for that
 * file, and Imposta builds it through late-bound COM calls on WScript.Shell, pointing it at the
 * running executable.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace GalreRio {
    static class AvvioAutomatico {
        static string Lnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "GalreRio.lnk"); } }

        public static bool Attivo() { return File.Exists(Lnk); }

        public static void Imposta(bool si) {
            // Switching off when no shortcut exists does nothing.
            if (!si) { if (File.Exists(Lnk)) File.Delete(Lnk); return; }
            // An existing shortcut is left untouched, even if the executable has since moved.
            if (File.Exists(Lnk)) return;
            var t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { Lnk });
            var lt = link.GetType();
            string dove = Application.ExecutablePath;
            lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { dove });
            lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(dove) });
            // The ",0" suffix selects the first icon inside the executable.
            lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { dove + ",0" });
            // Nothing reaches disk until Save is invoked.
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
        }
    }
}

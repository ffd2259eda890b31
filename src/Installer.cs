/*
 * Decides whether an archived update package fits the target machine and, if it does, installs it.
 * Apply first asks Incompatible for a rejection message and then copies the item into a new
 * temporary folder. It holds the copy open, checks the signature through MicrosoftSignature for
 * non-.msu files, then launches wusa, msiexec or the file itself and waits for its exit code. The
 * temporary folder is removed afterwards, whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace MelleRo {
    internal static class Installer {
        private static readonly Guid GenericVerify = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        [DllImport("wintrust.dll", ExactSpelling=true, CharSet=CharSet.Unicode, SetLastError=false)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);
        /// <summary>
        /// Returns true only when WinVerifyTrust accepts the file and the signing certificate's
        /// simple name is one of three Microsoft names. A CryptographicException, for example from
        /// reading the certificate, yields false.
        /// </summary>
        internal static bool MicrosoftSignature(string path) {
            var fileInfo = new WinTrustFile {Size=(uint)Marshal.SizeOf(typeof(WinTrustFile)), Path=path};
            // The file descriptor goes to unmanaged memory because WinTrustData carries it by
            // pointer. The finally block frees its marshalled string first and then the block.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFile)));
            try {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var verification = new WinTrustData {Size=(uint)Marshal.SizeOf(typeof(WinTrustData)), UI=2, Choice=1, FileInfo=pFile, Flags=0x00001000};
                Guid action = GenericVerify;
                // Any nonzero result means trust was not established, so the certificate name is
                // never examined.
                if (WinVerifyTrust(new IntPtr(-1), ref action, ref verification) != 0) return false;
                var x509 = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                try {
                    string name = x509.GetNameInfo(X509NameType.SimpleName, false);
                    // The comparison ignores case but matches whole names, so "Microsoft
                    // Corporation Ltd" is rejected.
                    return name.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Microsoft Windows", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Microsoft Windows Publisher", StringComparison.OrdinalIgnoreCase);
                } finally { x509.Reset(); }
            } catch (CryptographicException) { return false; }
            finally { Marshal.DestroyStructure(pFile, typeof(WinTrustFile)); Marshal.FreeHGlobal(pFile); }
        }
        /// <summary>
        /// Field order must follow the native layout, because the Size value handed to
        /// WinVerifyTrust comes from Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData {internal uint Size; internal IntPtr Policy; internal IntPtr Client; internal uint UI; internal uint Revocation; internal uint Choice; internal IntPtr FileInfo; internal uint StateAction; internal IntPtr StateData; internal IntPtr URL; internal uint Flags; internal uint Context;}
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        private struct WinTrustFile {internal uint Size; [MarshalAs(UnmanagedType.LPWStr)] internal string Path; internal IntPtr File; internal IntPtr Subject;}
        /// <summary>
        /// Returns a localized reason when the package cannot suit the target, or null when nothing
        /// rules it out. A name with no recognised version or architecture token passes those
        /// checks.
        /// </summary>
        internal static string Incompatible(string name, Inventory target) {
            string ext = Path.GetExtension(name).ToLowerInvariant();
            if (ext == ".msu" && target.OsVersion.Major < 6) return Localization.Get(30);
            if (ext == ".msp" && !target.MsiOffice) return Localization.Get(31);
            if (ext == ".msu") {
                var family = Regex.Match(name, @"(?:^|[-_])Windows(6\.[0-3]|10\.0|11\.0)(?=[-_.]|$)", RegexOptions.IgnoreCase);
                // For example, "windows6.1-kb123-x64.msu" yields "6.1", which must equal the first
                // two parts of the OS version, so a 6.1 machine passes and a 6.3 machine is
                // rejected. Windows11.0 packages are checked by build number instead, which must
                // be 22000 or above.
                if (family.Success && family.Groups[1].Value != "11.0" && family.Groups[1].Value != target.OsVersion.ToString(2)) return Localization.Get(39);
                if (family.Success && family.Groups[1].Value == "11.0" && target.OsVersion.Build < 22000) return Localization.Get(39);
                var arch = Regex.Match(name, @"(?:^|[-_.])(x86|x64|amd64|arm64|ia64)(?=[-_.]|$)", RegexOptions.IgnoreCase);
                // amd64 is treated as x64 before the lowercase token is compared with
                // target.Architecture.
                if (arch.Success && arch.Groups[1].Value.ToLowerInvariant().Replace("amd64", "x64") != target.Architecture) return Localization.Get(32);
            }
            return null;
        }
        internal static int Apply(ArchiveItem item, Inventory target) {
            string incompatible = Incompatible(item.Name, target);
            if (incompatible != null) throw new IOException(incompatible);
            // A new GUID-named folder keeps runs from sharing or overwriting each other's files.
            string scratch = Path.Combine(Path.GetTempPath(), "mellero-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            try {
                string path = Path.Combine(scratch, item.Name);
                UpdateArchive.CopyVerified(item, path);
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // While this stream stays open, other processes may only read the copy, so it
                // cannot be changed between the signature check and the installer run.
                using (var locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (ext != ".msu" && !MicrosoftSignature(path)) throw new IOException(Localization.Get(33));
                    string system = Environment.SystemDirectory;
                    var startInfo = new ProcessStartInfo {UseShellExecute=true, WorkingDirectory=scratch};
                    // The runas verb, which works only with UseShellExecute, requests elevation on
                    // OS version 6 and later.
                    if (target.OsVersion.Major >= 6) startInfo.Verb = "runas";
                    if (ext == ".msu") {startInfo.FileName=Path.Combine(system, "wusa.exe"); startInfo.Arguments="\"" + path + "\"";}
                    else if (ext == ".msp") {startInfo.FileName=Path.Combine(system, "msiexec.exe"); startInfo.Arguments="/p \"" + path + "\" /norestart";}
                    else {startInfo.FileName=path;}
                    using (Process process = Process.Start(startInfo)) {
                        if (process == null) throw new IOException(Localization.Get(34));
                        // Blocks until the installer exits, then returns its exit code unchanged.
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                }
            } finally {
                // Failures to delete the folder are swallowed so that cleanup never hides the
                // installer's result or an earlier exception.
                try { Directory.Delete(scratch, true); } catch (IOException) {} catch (UnauthorizedAccessException) {}
            }
        }
    }
}

/*
 * Maps each server key to a sealed password, loaded once from passwords.dat on first use and
 * rewritten whole after each change, unless it could not be read whole. Save seals a password
 * with DPAPI for the current Windows user
 * plus fixed entropy bytes, then stores it as Base64. Get reverses this and drops an entry that no
 * longer opens. Sealing needs Windows: elsewhere Save does nothing and Get returns null, while Has
 * and Forget still work on the loaded map. Each file line holds the key in Base64, a tab, then the
 * sealed Base64 value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Configuration;

namespace Hlidskjalf
{
    // Passwords for servers the player asked to remember, one line per server:
    // a key (the server's kind and address, in Base64) and the password, sealed by
    // Windows' DPAPI for the current user.
    internal static class PasswordStore
    {
        private static readonly string FilePath = Path.Combine(
            Path.Combine(BepInEx.Paths.BepInExRootPath, "Hlidskjalf"), "passwords.dat");

        // Extra entropy, so the sealed passwords are not opened by DPAPI without it.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Hlidskjalf server password");

        /// <summary>
        /// Null until Load; values are Base64 of sealed bytes, never plain passwords.
        /// </summary>
        private static Dictionary<string, string> _saved;

        /// <summary>
        /// Set when Load could not read passwords.dat whole; Write then leaves the file as it is.
        /// </summary>
        private static bool _unread;

        /// <summary>
        /// DPAPI exists only on Windows NT-family systems.
        /// </summary>
        internal static bool Available { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        internal static string KeyOf(ServerJoinData server)
        {
            // A server of kind K whose text is A gives "K:A"; ServerSeen uses the same key.
            return server.m_type.ToString() + ":" + server.ToString();
        }

        internal static bool Has(ServerJoinData server)
        {
            Load();
            return _saved.ContainsKey(KeyOf(server));
        }

        internal static string Get(ServerJoinData server)
        {
            Load();
            // Null both off Windows and when nothing is stored for the server.
            if (!Available || !_saved.TryGetValue(KeyOf(server), out string sealedValue)) return null;
            try { return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(sealedValue))); }
            catch (Exception e)
            {
                // An entry that no longer unseals, such as one sealed under another Windows user
                // or other entropy, is removed and the file rewritten.
                HlidskjalfPlugin.Log.LogWarning($"A saved password could not be read ({e.Message}); it was forgotten.");
                Forget(KeyOf(server));
                return null;
            }
        }

        internal static void Save(string key, string password)
        {
            if (!Available) return;
            Load();
            try
            {
                // The map changes before Write, so if Write throws, the new entry stays in memory
                // for this run while the file keeps its old content.
                _saved[key] = Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(password)));
                Write();
            }
            catch (Exception e) { HlidskjalfPlugin.Log.LogWarning($"The password could not be saved: {e.Message}"); }
        }

        internal static bool Forget(ServerJoinData server) { return Forget(KeyOf(server)); }

        internal static bool Forget(string key)
        {
            Load();
            // Nothing removed means no write and a false result.
            if (!_saved.Remove(key)) return false;
            Write();
            return true;
        }

        private static void Load()
        {
            if (_saved != null) return;
            _saved = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // The first tab splits the line; Base64 never contains a tab, so neither part
                    // can hold one.
                    int tab = line.IndexOf('\t');
                    if (tab <= 0) continue;
                    // A line with bad Base64 throws and ends the loop; lines read before it are
                    // kept.
                    _saved[Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(0, tab)))] =
                        line.Substring(tab + 1);
                }
            }
            catch (Exception e)
            {
                _unread = true;
                HlidskjalfPlugin.Log.LogWarning($"Saved passwords could not be read: {e.Message}");
            }
        }

        private static void Write()
        {
            // A file that was not read whole is not overwritten, so the passwords it holds are
            // not lost; changes then last for this run only.
            if (_unread)
            {
                HlidskjalfPlugin.Log.LogWarning("Saved passwords were not read, so passwords.dat is left as it is.");
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var lines = new List<string>();
            foreach (var kv in _saved)
                lines.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Key)) + "\t" + kv.Value);
            // Writes a temporary file first, so an exception while writing lines leaves the
            // existing passwords.dat in place.
            string tmp = FilePath + ".tmp";
            File.WriteAllLines(tmp, lines.ToArray());
            if (File.Exists(FilePath)) File.Delete(FilePath);
            // The old file is deleted first because File.Move does not overwrite an existing
            // target.
            File.Move(tmp, FilePath);
        }

        #region DPAPI

        /// <summary>
        /// SetLastError lets Run read the Windows error code after a failed call.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref DataBlob input, string description,
            ref DataBlob entropy, IntPtr reserved, IntPtr prompt, int flags, ref DataBlob output);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref DataBlob input, IntPtr description,
            ref DataBlob entropy, IntPtr reserved, IntPtr prompt, int flags, ref DataBlob output);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr mem);

        /// <summary>
        /// Matches the native DATA_BLOB layout: a byte count followed by a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob { public int Size; public IntPtr Data; }

        /// <summary>
        /// Makes a call fail rather than show any Windows prompt.
        /// </summary>
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        private static byte[] Protect(byte[] plain) { return Run(plain, true); }
        private static byte[] Unprotect(byte[] sealedBytes) { return Run(sealedBytes, false); }

        private static byte[] Run(byte[] data, bool protect)
        {
            DataBlob input = Blob(data);
            // These bytes must equal those used when sealing. Changing that string makes every
            // stored password fail to unseal, and Get then forgets each one.
            DataBlob entropy = Blob(Entropy);
            DataBlob output = new DataBlob();
            try
            {
                bool ok = protect
                    ? CryptProtectData(ref input, "Hlidskjalf", ref entropy, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output);
                if (!ok) throw new InvalidOperationException("Windows refused (error " + Marshal.GetLastWin32Error() + ")");
                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally
            {
                // Input and entropy came from AllocHGlobal in Blob. Output was allocated by
                // Windows, so it is released with LocalFree, and only when one was returned.
                Marshal.FreeHGlobal(input.Data);
                Marshal.FreeHGlobal(entropy.Data);
                if (output.Data != IntPtr.Zero) LocalFree(output.Data);
            }
        }

        private static DataBlob Blob(byte[] data)
        {
            // At least one byte is allocated, so empty data still gets a valid pointer with Size
            // 0.
            var blob = new DataBlob { Size = data.Length, Data = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
            Marshal.Copy(data, 0, blob.Data, data.Length);
            return blob;
        }

        #endregion
    }
}

using System.IO;
using System.Text;

namespace Alritia.Games {
    /// <summary>Keeps the sign-in token in memory only. It is gone when the app closes.</summary>
    public sealed class MemoryTokenStore : ITokenStore {
        string? _token;
        public string? Load() => _token;
        /// <summary>
        /// Null and empty both clear the token, so Load never returns "".
        /// </summary>
        public void Save(string? refreshToken) => _token = string.IsNullOrEmpty(refreshToken) ? null : refreshToken;
    }

    /// <summary>
    /// Keeps the token in a file, protected (DPAPI on Windows, signed in to that user). On platforms
    /// with no protecting API it is written as-is — nothing stronger is reachable there without
    /// shipping a platform library; the file lives under the platform's per-user application folder.
    /// </summary>
    public sealed class FileTokenStore : ITokenStore {
        /// <summary>
        /// Prefix that marks protected content. A file without it is taken as the token itself.
        /// </summary>
        const string Magic = "ydpapi1:";
        readonly string _path;

        public FileTokenStore(string path) => _path = path ?? throw new System.ArgumentNullException(nameof(path));

        /// <summary>The standard location for an app called <paramref name="appFolderName"/> (folder name only, no extension).</summary>
        public static FileTokenStore ForApp(string appFolderName) {
            var root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            // When ApplicationData is empty, ".config" under the user profile is used instead. The
            // file ends up at root/Alritia/appFolderName/account.token.
            if (string.IsNullOrEmpty(root)) root = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".config");
            return new FileTokenStore(System.IO.Path.Combine(root, "Alritia", appFolderName, "account.token"));
        }

        public string? Load() {
            // Any failure while reading yields null instead of an exception, which reads as signed
            // out.
            try {
                if (!File.Exists(_path)) return null;
                var text = File.ReadAllText(_path, Encoding.UTF8).Trim();
                if (text.StartsWith(Magic, System.StringComparison.Ordinal)) {
                    // Content that can't be unprotected, such as another user's file or one read
                    // where there is no DPAPI, loads as null.
                    var plain = Dpapi.Unprotect(System.Convert.FromBase64String(text.Substring(Magic.Length)));
                    return plain == null ? null : Encoding.UTF8.GetString(plain);
                }
                return text.Length == 0 ? null : text;
            } catch { return null; }
        }

        public void Save(string? refreshToken) {
            if (string.IsNullOrEmpty(refreshToken)) {
                // Failures while deleting are ignored when clearing.
                try { if (File.Exists(_path)) File.Delete(_path); } catch { }
                return;
            }
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path))!);
            var protectedBytes = Dpapi.Protect(Encoding.UTF8.GetBytes(refreshToken));
            // Writes the token as-is when Protect returns null.
            var text = protectedBytes != null ? Magic + System.Convert.ToBase64String(protectedBytes) : refreshToken;
            // Writing to a temporary file first means a failed write never replaces the existing
            // token file.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            // File.Move throws when the target exists, hence the delete first.
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(tmp, _path);
        }
    }

    /// <summary>Windows DPAPI via crypt32; elsewhere it reports that it is unavailable.</summary>
    internal static class Dpapi {
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct Blob { public int Size; public System.IntPtr Data; }
        /// <summary>
        /// Forbids any prompt, so the calls fail instead of asking the user.
        /// </summary>
        private const int UiForbidden = 0x1;

        [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(ref Blob input, string? description, System.IntPtr entropy,
            System.IntPtr reserved, System.IntPtr prompt, int flags, ref Blob output);
        [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(ref Blob input, System.IntPtr description, System.IntPtr entropy,
            System.IntPtr reserved, System.IntPtr prompt, int flags, ref Blob output);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern System.IntPtr LocalFree(System.IntPtr mem);

        /// <summary>
        /// Only Win32NT counts as Windows; on every other platform Protect and Unprotect return
        /// null.
        /// </summary>
        private static bool IsWindows => System.Environment.OSVersion.Platform == System.PlatformID.Win32NT;

        /// <summary>Null where there is no protecting API.</summary>
        public static byte[]? Protect(byte[] data) => IsWindows ? Run(data, true) : null;
        public static byte[]? Unprotect(byte[] data) => IsWindows ? Run(data, false) : null;

        private static byte[]? Run(byte[] data, bool protect) {
            var input = new Blob { Size = data.Length, Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length) };
            Blob outBlob = default;
            try {
                System.Runtime.InteropServices.Marshal.Copy(data, 0, input.Data, data.Length);
                bool ok = protect
                    ? CryptProtectData(ref input, "Alritia", System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, UiForbidden, ref outBlob)
                    : CryptUnprotectData(ref input, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, UiForbidden, ref outBlob);
                if (!ok) return null;
                // The output is copied out before the finally block hands the API-allocated buffer
                // to LocalFree.
                var result = new byte[outBlob.Size];
                System.Runtime.InteropServices.Marshal.Copy(outBlob.Data, result, 0, outBlob.Size);
                return result;
            } catch (System.Exception) {
                return null;
            } finally {
                // input came from AllocHGlobal and output from the API, so each is freed with its
                // own matching call.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(input.Data);
                if (outBlob.Data != System.IntPtr.Zero) LocalFree(outBlob.Data);
            }
        }
    }
}

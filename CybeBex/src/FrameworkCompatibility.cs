/*
 * Gathers helpers that the rest of the code calls in place of newer runtime APIs: platform checks,
 * cryptographic random bytes, length-aware constant-time comparison, SHA-256 hex digests, shared
 * reads and atomic file writes, and a blocking HTTP send. write_atomic_with_retry writes a
 * temporary file and hands it to replace_file, whose three-argument File.Move binds to the
 * runtime's own overload where one exists and otherwise to the File extension block below. Unix
 * modes, symbolic links and link targets go through native System.Native and libc calls, and a
 * failing call becomes an IOException carrying the native error number. NativeLibrary loads
 * libraries and finds exports with kernel32 on Windows and dlopen/dlsym elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

#pragma warning disable RS0030

namespace CybeBex
{
    internal static class FrameworkCompatibility
    {
        internal static bool IsWindows
        {
            get { return RuntimeInformation.IsOSPlatform(OSPlatform.Windows); }
        }

        internal static bool IsMacOS
        {
            get { return RuntimeInformation.IsOSPlatform(OSPlatform.OSX); }
        }

        internal static int CurrentProcessId
        {
            get
            {
                // Each read creates and disposes a Process object just to take its Id.
                using (var process = Process.GetCurrentProcess())
                    return process.Id;
            }
        }

        internal static byte[] random_bytes(int count)
        {
            // A count of zero yields an empty array, while a negative count throws when the array
            // is allocated.
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return bytes;
        }

        internal static bool secure_equals(byte[] left, byte[] right)
        {
            // Starting from the length XOR makes arrays of different length unequal even when the
            // shorter is a zero-padded prefix of the longer.
            var diff = left.Length ^ right.Length;
            // For {1,2} against {1,2,0} the start value is 2 ^ 3 = 1, so the result is false even
            // though the padded byte compares equal.
            var length = Math.Max(left.Length, right.Length);
            // Every position up to the longer length is visited whatever the mismatch, so the time
            // taken does not depend on where bytes differ.
            for (var i = 0; i < length; i++)
            {
                var leftByte = i < left.Length ? left[i] : (byte)0;
                var rightByte = i < right.Length ? right[i] : (byte)0;
                diff |= leftByte ^ rightByte;
            }
            return diff == 0;
        }

        /// <summary>
        /// Length counts hash bytes, so the default 32 gives 64 hex characters. Values above 32
        /// overrun the SHA-256 hash and throw.
        /// </summary>
        internal static string digest_prefix(string value, int length = 32)
        {
            byte[] hash;
            using (var sha256 = SHA256.Create())
                hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
            // Only the first length bytes of the 32-byte hash are encoded, so length 4 yields 8
            // hex characters.
            return encode_hex_prefix(hash, length);
        }

        private static string encode_hex_prefix(byte[] bytes, int length)
        {
            // Each byte becomes two lowercase hex digits, so 0x0A gives "0a" and the capacity
            // exactly fits length * 2 characters.
            var builder = new StringBuilder(length * 2);
            for (var i = 0; i < length; i++)
                builder.Append(bytes[i].ToString("x2"));
            return builder.ToString();
        }

        internal static void replace_file(string source, string destination)
        {
            // Ordinary overload resolution prefers a real File.Move(string, string, bool) over the
            // extension member, so the extension runs only where the runtime lacks that overload.
            File.Move(source, destination, true);
        }

        internal static string read_shared_text(string path)
        {
            // Sharing read, write and delete lets the file be read while another writer holds it
            // or renames it over.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                return reader.ReadToEnd();
        }

        internal static void write_atomic_with_retry(string path, string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique suffix keeps concurrent writers to the same path from sharing a temporary
            // file.
            var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // The temporary file is written without a byte-order mark, so the file that
                // replaces the destination has none either.
                File.WriteAllText(temporaryPath, contents, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // Only Windows IOExceptions whose HResult low word is 32 or 33 are retried, and
                // only while attempt is below 4. The waits are 10, 20, 40 and 80 ms, so a fifth
                // failure propagates after about 150 ms of sleeping.
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        replace_file(temporaryPath, path);
                        return;
                    }
                    catch (IOException exception) when (IsWindows && attempt < 4 && (exception.HResult & 0xffff) is 32 or 33)
                    {
                        Thread.Sleep(10 << attempt);
                    }
                }
            }
            finally
            {
                // After a successful move the temporary file is gone. Cleanup failures are
                // swallowed so they never mask the original exception.
                try { File.Delete(temporaryPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        internal static HttpResponseMessage send_sync(HttpClient client, HttpRequestMessage request)
        {
            // Blocks the calling thread until the response arrives.
            return client.SendAsync(request).GetAwaiter().GetResult();
        }

        internal static bool remove_value<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, out TValue value)
        {
            // When the key is absent, value holds the type's default and the dictionary is left
            // unchanged.
            if (!dictionary.TryGetValue(key, out value)) return false;
            dictionary.Remove(key);
            return true;
        }

        internal static bool add_new<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            // An existing key keeps its current value, and a duplicate returns false where
            // Dictionary.Add would throw.
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }

        internal static bool IsAsciiLetter(char c)
        {
            // Only the 52 ASCII letters count, so accented and other Unicode letters return false.
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        internal static bool IsAsciiLetterOrDigit(char c)
        {
            return IsAsciiLetter(c) || (c >= '0' && c <= '9');
        }

        // .NET 5+ calls that Mono and .NET Framework lack; the callers keep the .NET names.
        [DllImport("System.Native", EntryPoint = "SystemNative_Stat2", SetLastError = true)]
        private static extern int Stat(string path, byte[] status);
        [DllImport("System.Native", EntryPoint = "SystemNative_ChMod", SetLastError = true)]
        private static extern int ChMod(string path, int mode);
        [DllImport("System.Native", EntryPoint = "SystemNative_ReadLink", SetLastError = true)]
        private static extern int ReadLink(string path, byte[] buffer, int size);
        [DllImport("libc", EntryPoint = "symlink", SetLastError = true)]
        private static extern int SymLink(string target, string linkPath);

        extension(File)
        {
            internal static void Move(string source, string destination, bool overwrite)
            {
                // With overwrite set and an existing destination, File.Replace puts the source in
                // its place with no backup file. In every other case a plain Move runs, which
                // fails if the destination already exists.
                if (overwrite && File.Exists(destination)) File.Replace(source, destination, null);
                else File.Move(source, destination);
            }

            // The mode word follows the int flags word of the native FileStatus.
            internal static UnixFileMode GetUnixFileMode(string path)
            {
                // The raw native status record is copied into this buffer. A non-zero return means
                // failure, and the error number comes from the call's last error.
                var status = new byte[256];
                if (Stat(path, status) != 0) throw new IOException("Cannot read the mode of " + path, Marshal.GetLastWin32Error());
                // The mask keeps only the low twelve bits of the mode word.
                return (UnixFileMode)(BitConverter.ToInt32(status, 4) & 0xFFF);
            }

            internal static void SetUnixFileMode(string path, UnixFileMode mode)
            {
                // The enum value is passed through as the numeric mode, so UserExecute alone sets
                // 64 and clears every other permission bit.
                if (ChMod(path, (int)mode) != 0) throw new IOException("Cannot set the mode of " + path, Marshal.GetLastWin32Error());
            }
        }

        extension(Directory)
        {
            internal static FileSystemInfo CreateSymbolicLink(string path, string pathToTarget)
            {
                // symlink takes the target first and the new link path second, the reverse of this
                // method's parameter order.
                if (SymLink(pathToTarget, path) != 0) throw new IOException("Cannot create the link " + path, Marshal.GetLastWin32Error());
                return new DirectoryInfo(path);
            }
        }

        extension(FileSystemInfo info)
        {
            // Null when the entry is no symbolic link (or on Windows).
            internal string LinkTarget
            {
                get
                {
                    var buffer = new byte[4096];
                    // readlink returns a byte count and adds no terminator, so only that many
                    // bytes are decoded. On Windows the -1 gives null without any native call.
                    var length = IsWindows ? -1 : ReadLink(info.FullName, buffer, buffer.Length);
                    return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
                }
            }
        }

        extension(Process process)
        {
            // Only the process itself is killed: the framework has no process-tree kill.
            internal void Kill(bool entireProcessTree) => process.Kill();
        }
    }

    [Flags]
    internal enum UnixFileMode
    {
        /// <summary>
        /// The values combine as flags, so all three execute bits together give 73.
        /// </summary>
        OtherExecute = 1, GroupExecute = 8, UserExecute = 64,
    }

    internal static class NativeLibrary
    {
        [DllImport("kernel32", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("libc", EntryPoint = "dlopen")]
        private static extern IntPtr DlOpen(string path, int flags);
        [DllImport("libc", EntryPoint = "dlsym")]
        private static extern IntPtr DlSym(IntPtr handle, string name);

        internal static IntPtr Load(string path)
        {
            // A zero handle from either loader becomes a DllNotFoundException naming the path.
            var handle = FrameworkCompatibility.IsWindows ? LoadLibrary(path) : DlOpen(path, 2);
            return handle != IntPtr.Zero ? handle : throw new DllNotFoundException("Unable to load " + path);
        }

        /// <summary>
        /// The assignment inside the comparison sets address even on failure, when it is
        /// IntPtr.Zero.
        /// </summary>
        internal static bool TryGetExport(IntPtr handle, string name, out IntPtr address) =>
            (address = FrameworkCompatibility.IsWindows ? GetProcAddress(handle, name) : DlSym(handle, name)) != IntPtr.Zero;

        /// <summary>
        /// The exception message is just the export name.
        /// </summary>
        internal static IntPtr GetExport(IntPtr handle, string name) =>
            TryGetExport(handle, name, out var address) ? address : throw new EntryPointNotFoundException(name);
    }
}

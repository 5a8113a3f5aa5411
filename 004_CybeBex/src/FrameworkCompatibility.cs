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
                using (var process = Process.GetCurrentProcess())
                    return process.Id;
            }
        }

        internal static byte[] random_bytes(int count)
        {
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
            return encode_hex_prefix(hash, length);
        }

        private static string encode_hex_prefix(byte[] bytes, int length)
        {
            var builder = new StringBuilder(length * 2);
            for (var i = 0; i < length; i++)
                builder.Append(bytes[i].ToString("x2"));
            return builder.ToString();
        }

        internal static void replace_file(string source, string destination)
        {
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
                File.WriteAllText(temporaryPath, contents, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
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
            if (!dictionary.TryGetValue(key, out value)) return false;
            dictionary.Remove(key);
            return true;
        }

        internal static bool add_new<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }

        internal static bool IsAsciiLetter(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        internal static bool IsAsciiLetterOrDigit(char c)
        {
            return IsAsciiLetter(c) || (c >= '0' && c <= '9');
        }
    }
}

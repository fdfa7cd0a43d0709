/*
 * Computes an identity string, once per process, from SHA-256 digests of this assembly and three
 * content files beside it. Ready is set only when all three files match embedded digests, and it
 * stays false until Current is first read. The result is cached, so later file changes are not
 * seen. Read and permission errors yield fixed markers with Ready false.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Obruchnik.Runtime
{
    public static class ObruchnikNetIdentity
    {
        static string identity;
        public static bool Ready { get; private set; }
        /// <summary>
        /// Lower-case hex of the file's SHA-256 with the dashes removed.
        /// </summary>
        static string Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
        public static string Current
        {
            get
            {
                if (identity != null) return identity;
                try
                {
                    const string bundle = "8f2da5b7f4388ceadffebb793f4944290e2359d93577103c355ec426dfd2cd15";
                    const string data = "03c17a57d2504b35fb46bb50bb8b53a51d4e8bdbc036ad5633723db01c8fec5f";
                    const string poses = "1d2d9957d57daa7d55d77de7a2dc058aa0c19b94aad470c904594c0cf59d7a9c";
                    var assembly = typeof(ObruchnikNetIdentity).Assembly.Location;
                    var directory = Path.GetDirectoryName(assembly);
                    var actualBundle = Hash(Path.Combine(directory, "Obruchnik.repobundle"));
                    var actualData = Hash(Path.Combine(directory, "Obruchnik.data.json"));
                    var actualPoses = Hash(Path.Combine(directory, "Obruchnik.combatposes"));
                    // Ready needs all three files to match; the assembly's own digest goes only
                    // into the identity string.
                    Ready = actualBundle == bundle && actualData == data && actualPoses == poses;
                    identity = "0.2.10|pose1|bone-spider-v3|" + Hash(assembly) + "|" +
                        actualBundle + "|" + actualData + "|" + actualPoses;
                }
                catch (IOException)
                {
                    // A missing file raises FileNotFoundException, an IOException, so it lands
                    // here. Exceptions not caught here leave identity null, so the next read tries
                    // again.
                    identity = "unavailable-own-content";
                    Ready = false;
                }
                catch (UnauthorizedAccessException)
                {
                    identity = "unreadable-own-content";
                    Ready = false;
                }
                return identity;
            }
        }
    }
}

/*
 * Provides two helpers for the update service. One gives a cheap file fingerprint built from the
 * last-write time and the length. The other deletes a staging directory only when it sits directly
 * under the staging root and holds no transaction journal.
 */
namespace VoiceType.Services {
    internal static class DataFileIdentity {
        internal static string Get(string path) {
            FileInfo file = new(path);
            return file.Exists ? file.LastWriteTimeUtc.Ticks + ":" + file.Length : "missing";
        }
    }

    internal static class DataUpdateStaging {
        internal static void DeleteStage(string directory, string updatesRoot) {
            string full = Path.GetFullPath(directory);
            if (Path.GetDirectoryName(full) != Path.GetFullPath(updatesRoot).TrimEnd(Path.DirectorySeparatorChar) ||
                !Path.GetFileName(full).StartsWith("data-stage-", StringComparison.Ordinal))
                throw new IOException("Unsafe stage cleanup.");
            // A missing directory counts as already removed. A reparse point is returned from
            // untouched, so the recursive delete below never runs through a link.
            if (!Directory.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) return;
            if (File.Exists(Path.Combine(full, "transaction.json"))) throw new IOException("Recovery data must be retained.");
            string payload = Path.Combine(full, "VoiceType.exe");
            if (File.Exists(payload)) File.Delete(payload);
            Directory.Delete(full, true);
        }
    }
}

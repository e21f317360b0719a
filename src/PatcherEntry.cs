/*
 * Describes the patcher build a release advertises, validates that description, and tells the form
 * whether it is newer than the running build.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace EvtaLia {
    public class PatcherEntry {
        public long sequence;
        public string version;
        public long size;
        public string sha256;
    }

    public static class PatcherNotice {
        private const long MaximumPatcherSize = 16000000L;
        public const string NewerMessage = "A new DORVADOR Patcher is available. Download it from the DORVADOR website.";

        /// <summary>
        /// A null entry passes unchecked. Otherwise sequence must run from 1 to the release's
        /// sequence, size from 1 to 16,000,000 bytes, version must look like v1.3.3, and sha256
        /// must be 64 lowercase hex characters.
        /// </summary>
        internal static void ValidateEntry(PatcherEntry entry, long releaseSequence) {
            if (entry == null) return;
            if (entry.sequence < 1 || entry.sequence > releaseSequence ||
                entry.size < 1 || entry.size > MaximumPatcherSize ||
                !Regex.IsMatch(entry.version ?? "", "^v\\d+\\.\\d+\\.\\d+$") ||
                !Regex.IsMatch(entry.sha256 ?? "", "^[a-f0-9]{64}$"))
                throw new InvalidDataException("Invalid patcher update information.");
        }

        public static bool NewerAvailable(Release release, long current) {
            return release != null && release.patcher != null && release.patcher.sequence > current;
        }
    }
}

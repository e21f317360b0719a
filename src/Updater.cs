/*
 * Keeps a local game client folder in step with a signed release manifest served over HTTP or
 * HTTPS. A manifest envelope is fetched, its RSA signature is checked against a configured public
 * key, and its file list is validated. Each listed file is then compared by size and SHA-256 with
 * what sits under the client folder, which yields an UpdatePlan. PatcherSession wraps an Updater
 * and moves through check, install and play states. Installing downloads blobs into a staging
 * folder, backs up files it will overwrite, writes a transaction journal, swaps the files in, and
 * rolls back from that journal on failure or after an interrupted run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvtaLia
{
    /// <summary>
    /// One release file: a forward-slash path relative to the client folder, a lowercase hex
    /// SHA-256, a byte size, and seed, which marks a settings file that is written only when it is
    /// absent.
    /// </summary>
    public class Entry { public string path; public string sha256; public long size; public bool seed; }
    public class Release { public int schema; public long sequence; public string version; public string login; public List<Entry> files; public PatcherEntry patcher; }
    /// <summary>
    /// Both fields are base64 text; the signature covers the decoded payload bytes, and the Release
    /// is parsed from that payload only after verification.
    /// </summary>
    public class Envelope { public string payload; public string signature; }
    /// <summary>
    /// Journal record for one file: existed tells Recover whether to restore a backup from the
    /// previous folder or delete a file the update created.
    /// </summary>
    public class Change { public string path; public bool existed; public bool seed; }
    public class Journal { public List<Change> files; }
    /// <summary>
    /// Contents of installed.json; its sequence is compared with each offered release to refuse
    /// going backwards.
    /// </summary>
    public class State { public long sequence; public string version; }
    public class Settings { public string internet; }

    /// <summary>
    /// Outcome of Inspect, carrying a fingerprint that Update checks so that only an unchanged plan
    /// from the same Updater and endpoint can be installed.
    /// </summary>
    public class UpdatePlan
    {
        public Release Release;
        public List<Entry> Files;
        public bool RecoveryNeeded;
        /// <summary>
        /// True when an interrupted transaction journal was present at check time, even if every
        /// file already matches.
        /// </summary>
        public bool NeedsUpdate { get { return RecoveryNeeded || Files.Count != 0; } }

        /// <summary>
        /// CheckedBy and CheckedEndpoint must match in Update, and the two identity strings are
        /// JSON snapshots taken at check time, so any later edit to Release or Files invalidates
        /// the plan.
        /// </summary>
        internal Updater CheckedBy;
        internal string CheckedEndpoint;
        internal string ReleaseIdentity;
        internal string FilesIdentity;
        /// <summary>
        /// Raw transaction.json text at check time, or null; Update refuses to run if the file on
        /// disk no longer matches it exactly.
        /// </summary>
        internal string RecoveryJournal;
    }

    public class PatcherSession
    {
        private readonly Updater engine;
        internal string Endpoint { get { return endpoint; } }
        private readonly string endpoint;

        public PatcherState State { get; private set; }
        public UpdatePlan Plan { get; private set; }
        /// <summary>
        /// Play is offered only after a successful check or install that left no pending files.
        /// </summary>
        public bool CanPlay { get { return State == PatcherState.Current && Plan != null && !Plan.NeedsUpdate; } }
        /// <summary>
        /// Install stays available in the Failed state so the same plan can be retried.
        /// </summary>
        public bool CanInstall { get { return Plan != null && Plan.NeedsUpdate && (State == PatcherState.UpdateAvailable || State == PatcherState.Failed); } }
        public string MainAction { get { return CanInstall ? "Update" : CanPlay ? "Play" : ""; } }
        public Release ReadyRelease { get { if (!CanPlay) throw new InvalidOperationException("Check for updates before playing."); return Plan.Release; } }

        /// <summary>
        /// Updater.Endpoint also accepts http, but a session insists on https.
        /// </summary>
        public PatcherSession(Updater updater, string address)
        {
            engine = updater;
            endpoint = Updater.Endpoint(address);
            if (!endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The player update address must use HTTPS.");
        }

        /// <summary>
        /// Once a plan exists, later calls return at once. A failed check leaves Plan null, so
        /// Check can be called again.
        /// </summary>
        public void Check()
        {
            if (Plan != null) return;
            State = PatcherState.Checking;
            Plan = null;
            try
            {
                Plan = engine.Check(endpoint);
                State = Plan.NeedsUpdate ? PatcherState.UpdateAvailable : PatcherState.Current;
            }
            catch { State = PatcherState.Failed; throw; }
        }

        /// <summary>
        /// On success the plan is replaced by one with an empty file list, which makes NeedsUpdate
        /// false and CanPlay true. On failure the old plan is kept and the state becomes Failed.
        /// </summary>
        public void Install()
        {
            if (!CanInstall) throw new InvalidOperationException("No update is ready to install.");
            State = PatcherState.Updating;
            try
            {
                var release = engine.Update(endpoint, Plan);
                Plan = new UpdatePlan { Release = release, Files = new List<Entry>() };
                State = PatcherState.Current;
            }
            catch { State = PatcherState.Failed; throw; }
        }

        public void Play() { engine.Play(ReadyRelease); }
    }

    public class Updater
    {
        /// <summary>
        /// MaxJsonLength matches the 6,000,000-byte cap placed on manifests.
        /// </summary>
        internal static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 6000000 };
        /// <summary>
        /// Client is root\client and holds the game files; Work is root\.patcher and holds the
        /// lock, journal, installed state, stage and previous folders; Key is the RSA public key in
        /// XML form.
        /// </summary>
        internal readonly string Root, Client, Work, Key;
        /// <summary>
        /// The network, launch and process-check steps are delegates filled with defaults, so they
        /// can be swapped without changing the update logic.
        /// </summary>
        internal Func<string, byte[]> FetchManifest;
        internal Action<string, string, long> FetchFile;
        /// <summary>
        /// Starts the executable with the argument patchme, using its own folder as the working
        /// directory.
        /// </summary>
        internal Action<string> StartGame = executable => {
            Process.Start(new ProcessStartInfo(executable, "patchme") {
                WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false
            });
        };
        internal Func<bool> GameIsActive = IsGameRunning;
        /// <summary>
        /// Log is called unconditionally and must be set; AfterInstall and FileChecked are checked
        /// for null.
        /// </summary>
        internal Action<string> Log;
        internal Action<int> AfterInstall;
        internal Action<string> FileChecked;

        /// <summary>
        /// Sets process-wide ServicePointManager state, so every WebClient connection made
        /// afterwards uses TLS 1.2.
        /// </summary>
        static Updater()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Creates the three folders first so that SafeRoot can walk existing paths; construction
        /// fails if any of them or an ancestor is a symbolic link or junction.
        /// </summary>
        public Updater(string root, string key, Action<string> log)
        {
            Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            Client = Path.Combine(Root, "client");
            Work = Path.Combine(Root, ".patcher");
            Key = key; Log = log;
            Directory.CreateDirectory(Root); Directory.CreateDirectory(Client); Directory.CreateDirectory(Work);
            SafeRoot(Root); SafeRoot(Client); SafeRoot(Work);
            // The manifest gets a 15-second timeout and a 6,000,000-byte cap. A file gets a
            // 120-second timeout and may not exceed its declared size.
            FetchManifest = url => { using (var client = new WebClientWithTimeout(15000))
                using (var stream = client.OpenRead(url))
                using (var memory = new MemoryStream()) { CopyBounded(stream, memory, 6000000); return memory.ToArray(); } };
            FetchFile = (url, path, size) => { using (var client = new WebClientWithTimeout(120000))
                using (var stream = client.OpenRead(url))
                using (var file = File.Create(path)) CopyBounded(stream, file, size); };
        }

        /// <summary>
        /// An InvalidOperationException, such as for a process with no live handle, means not
        /// running. An access-denied Win32Exception counts as running, so an uncertain answer
        /// blocks installing.
        /// </summary>
        internal static bool HasLiveProcess(Process process)
        {
            try { return !process.HasExited; }
            catch (InvalidOperationException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return true; }
        }

        /// <summary>
        /// Any enumeration failure is likewise treated as the game running.
        /// </summary>
        internal static bool IsGameRunning()
        {
            try {
                foreach (var process in Process.GetProcessesByName("eqgame"))
                    using (process) if (HasLiveProcess(process)) return true;
                return false;
            }
            catch (System.ComponentModel.Win32Exception) { return true; }
        }

        /// <summary>
        /// The check runs before each write, so at most maximum bytes reach the target. With
        /// maximum 10, reads of 8 then 4 give a total of 12 and throw after only 8 bytes were
        /// written.
        /// </summary>
        internal static void CopyBounded(Stream source, Stream target, long maximum)
        {
            var buffer = new byte[1024 * 1024]; long total = 0; int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) > 0) { total += count;
                if (total > maximum) throw new InvalidDataException("Download exceeds its allowed size.");
                target.Write(buffer, 0, count); }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters with no dashes, the same form the manifest regex
        /// requires.
        /// </summary>
        internal static string Hash(string path) { using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Walks from the path up to the drive root; levels that do not exist yet are skipped.
        /// </summary>
        internal static void SafeRoot(string path) { for (var item = new DirectoryInfo(path); item != null; item = item.Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a folder without symbolic links or junctions."); }

        /// <summary>
        /// Validates a manifest path and maps it to an absolute path inside Client, throwing for
        /// anything unsafe or forbidden.
        /// </summary>
        internal string Destination(string relative, bool seed = false)
        {
            if (string.IsNullOrEmpty(relative) || relative.Length > 220 || relative.Contains("\\") || relative.Contains(":")) throw new InvalidDataException("Invalid file path in update.");
            // Every segment must start with a letter, digit or underscore, so empty segments, "."
            // and ".." fail. Trailing dots or spaces and Windows device names such as NUL or
            // COM1.txt are also refused.
            foreach (var part in relative.Split('/')) if (!Regex.IsMatch(part, "^[A-Za-z0-9_][A-Za-z0-9_. ()-]*$") || part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Invalid file path in update.");
            var key = relative.ToLowerInvariant();
            // Seed entries are allowed only for three settings file names, compared
            // case-insensitively.
            var initial = seed && (key == "eqclient.ini" || key == "zeal.ini" || key == "eqautologin.ini");
            if (seed && !initial) throw new InvalidDataException("Invalid initial settings file.");
            // Two UI default .ini files are allowed as ordinary updates. Other .ini files pass
            // only as initial seeds. eqhost.txt, .log, .dmp, any name containing
            // eqautologin.request, and client-copy.json are always refused.
            bool patcherCompatibilityMigration = key == "uifiles/default/defaults.ini" ||
                key == "uifiles/default/targetindicator.ini";
            if (!patcherCompatibilityMigration && !initial && key.EndsWith(".ini") || key == "eqhost.txt" || key.EndsWith(".log") || key.EndsWith(".dmp") || key.Contains("eqautologin.request") || key == "client-copy.json") throw new InvalidDataException("Updates cannot replace personal settings or logs.");
            // The separator in the prefix test stops a sibling such as root\client2 from passing
            // as inside Client.
            var destination = Path.GetFullPath(Path.Combine(Client, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(Client + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update path leaves the client folder.");
            SafeRoot(Path.GetDirectoryName(destination));
            if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("Update target is a symbolic link.");
            return destination;
        }

        /// <summary>
        /// Writes UTF-8 without a BOM to a uniquely named sibling temporary file, then swaps it in,
        /// so readers see either the old or the new content.
        /// </summary>
        internal static void AtomicWrite(string destination, string content)
        {
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            Replace(temporary, destination);
        }

        /// <summary>
        /// File.Replace is used when a target exists and File.Move otherwise; both need the source
        /// on the same volume, which is why callers stage siblings.
        /// </summary>
        internal static void Replace(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (File.Exists(destination)) File.Replace(source, destination, null); else File.Move(source, destination);
        }

        internal static string Endpoint(string endpoint)
        {
            Uri uri;
            if (!Uri.TryCreate(endpoint.TrimEnd('/') + "/", UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https") || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidDataException("Invalid download address.");
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Checks the size, then the envelope, then the signature, then the fields, so no unsigned
        /// data is ever parsed as a Release.
        /// </summary>
        internal Release ReadRelease(byte[] raw)
        {
            if (raw.Length > 6000000) throw new InvalidDataException("Release is too large.");
            var envelope = Json.Deserialize<Envelope>(Encoding.UTF8.GetString(raw));
            var payload = Convert.FromBase64String(envelope.payload);
            var signature = Convert.FromBase64String(envelope.signature);
            // PersistKeyInCsp is false so that importing the key leaves nothing in the machine key
            // store.
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(Key);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("The update signature is invalid. No files were installed.");
            }
            var release = Json.Deserialize<Release>(Encoding.UTF8.GetString(payload));
            // Requires schema 1, a positive sequence, a short safe version, between 1 and 10,000
            // files, and a hostname-like login containing no "..".
            if (release.schema != 1 || release.sequence < 1 || !Regex.IsMatch(release.version ?? "", "^[a-zA-Z0-9._-]{1,64}$") || release.files == null || release.files.Count < 1 || release.files.Count > 10000 || !Regex.IsMatch(release.login ?? "", "^[A-Za-z0-9][A-Za-z0-9.-]{0,252}$") || release.login.Contains(".."))
                throw new InvalidDataException("Invalid release manifest.");
            PatcherNotice.ValidateEntry(release.patcher, release.sequence);
            // Paths are compared case-insensitively, so A.dll and a.dll count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            // Calling Destination validates each path and its seed flag without using the result.
            foreach (var file in release.files) { Destination(file.path, file.seed);
                // Each file may be at most 2,147,483,648 bytes, and the hash must already be
                // lowercase.
                if (!seen.Add(file.path) || file.size < 0 || file.size > 2147483648L || !Regex.IsMatch(file.sha256 ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid or duplicate update file.");
                total += file.size; }
            // The total may not exceed 20,000,000,000 bytes, and the two required files are
            // matched regardless of case.
            if (total > 20000000000L || !seen.Contains("eqgame.exe") || !seen.Contains("EQDualClass.asi")) throw new InvalidDataException("Incomplete or oversized client release.");
            var state = Path.Combine(Work, "installed.json");
            // An equal sequence is accepted, so the same release can be installed again.
            if (File.Exists(state) && Json.Deserialize<State>(File.ReadAllText(state)).sequence > release.sequence)
                throw new InvalidDataException("An older release was offered. Installation was refused.");
            return release;
        }

        /// <summary>
        /// Restores each journaled file, copying its backup to a .recover sibling before the swap
        /// or deleting files the update created. The journal is deleted only after every entry
        /// succeeds, so a throw leaves it for the next attempt.
        /// </summary>
        internal void Recover()
        {
            var path = Path.Combine(Work, "transaction.json"); if (!File.Exists(path)) return;
            Log("Restoring the previous client after an interrupted update..."); var journal = Json.Deserialize<Journal>(File.ReadAllText(path));
            foreach (var change in journal.files) { var current = Destination(change.path, change.seed); var backup = Path.Combine(Work, "previous", change.path.Replace('/', Path.DirectorySeparatorChar));
                if (change.existed) { SafeRoot(Path.GetDirectoryName(backup)); if (!File.Exists(backup) || (File.GetAttributes(backup) & FileAttributes.ReparsePoint) != 0) throw new IOException("Update backup is missing. Keep this folder for recovery."); var restore = current + ".recover"; File.Copy(backup, restore, true); Replace(restore, current); }
                else if (File.Exists(current)) File.Delete(current); }
            File.Delete(path);
        }

        /// <summary>
        /// Checks every directory and file for links before the recursive delete, so the delete
        /// cannot reach outside the work folder.
        /// </summary>
        internal static void RemoveOwnedTree(string work, string name) { var path = Path.Combine(work, name); if (!Directory.Exists(path)) return;
            SafeRoot(path); foreach (var directory in Directory.GetDirectories(path, "*", SearchOption.AllDirectories)) SafeRoot(directory);
            foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories)) if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Unexpected link in update storage.");
            Directory.Delete(path, true); }

        private UpdatePlan Inspect(string endpoint)
        {
            Log("Checking the current release...");
            // The ticks query makes each request URL unique, which keeps caches from returning an
            // old manifest.
            var raw = FetchManifest(endpoint + "current.json?check=" + DateTime.UtcNow.Ticks);
            var release = ReadRelease(raw);
            var journalPath = Path.Combine(Work, "transaction.json");
            // The raw journal text is kept for Update's exact comparison.
            string journalBefore = File.Exists(journalPath) ? File.ReadAllText(journalPath) : null;
            var recorded = journalBefore == null ? new Dictionary<string, Change>(StringComparer.OrdinalIgnoreCase) :
                Json.Deserialize<Journal>(journalBefore).files.ToDictionary(item => item.path, StringComparer.OrdinalIgnoreCase);
            var files = new List<Entry>(); int checkedCount = 0;
            foreach (var file in release.files) { var destination = Destination(file.path, file.seed);
                Change saved; bool hasSaved = recorded.TryGetValue(file.path, out saved);
                if (FileChecked != null) FileChecked(file.path);
                // A present seed file is left alone unless the journal shows the interrupted run
                // created it, in which case recovery will delete it and it is queued again.
                if (file.seed && File.Exists(destination) && (!hasSaved || saved.existed)) { checkedCount++; continue; }
                // Journaled files are always queued because recovery will put back their old
                // content. For the rest, the cheaper size test runs before hashing.
                if (hasSaved || !File.Exists(destination) || new FileInfo(destination).Length != file.size || Hash(destination) != file.sha256) files.Add(file);
                checkedCount++; if (checkedCount % 100 == 0) Log("Checking files: " + checkedCount + " / " + release.files.Count); }
            return new UpdatePlan { Release = release, Files = files, RecoveryNeeded = journalBefore != null,
                RecoveryJournal = journalBefore, CheckedBy = this, CheckedEndpoint = endpoint,
                ReleaseIdentity = Json.Serialize(release), FilesIdentity = Json.Serialize(files) };
        }

        /// <summary>
        /// The lock file is opened with FileShare.None, so a second Check or Update in another
        /// process fails while this one runs.
        /// </summary>
        public UpdatePlan Check(string endpoint)
        {
            endpoint = Endpoint(endpoint);
            using (new FileStream(Path.Combine(Work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                var plan = Inspect(endpoint);
                // The installed state is recorded here only when nothing needs doing.
                if (!plan.NeedsUpdate) AtomicWrite(Path.Combine(Work, "installed.json"), Json.Serialize(new State { sequence = plan.Release.sequence, version = plan.Release.version }));
                Log(plan.NeedsUpdate ? "Updates are available." : "Your client is up to date.");
                return plan; }
        }

        public Release Update(string endpoint) { return Update(endpoint, Check(endpoint)); }

        public Release Update(string endpoint, UpdatePlan plan)
        {
            endpoint = Endpoint(endpoint);
            // Rejects a plan from another Updater or endpoint, or one whose release or file list
            // changed after checking.
            if (plan == null || !ReferenceEquals(plan.CheckedBy, this) || plan.CheckedEndpoint != endpoint ||
                Json.Serialize(plan.Release) != plan.ReleaseIdentity || Json.Serialize(plan.Files) != plan.FilesIdentity)
                throw new InvalidDataException("The checked update is no longer valid. Reopen DORVADOR Patcher.");
            using (var guard = new FileStream(Path.Combine(Work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                var journalPath = Path.Combine(Work, "transaction.json");
                var currentJournal = File.Exists(journalPath) ? File.ReadAllText(journalPath) : null;
                if (currentJournal != plan.RecoveryJournal)
                    throw new IOException("The interrupted update changed. Reopen DORVADOR Patcher.");
                var installedPath = Path.Combine(Work, "installed.json");
                if (File.Exists(installedPath) && Json.Deserialize<State>(File.ReadAllText(installedPath)).sequence > plan.Release.sequence)
                    throw new InvalidDataException("An older release was refused. Reopen DORVADOR Patcher.");
                // A pending journal is restored only while the game is closed, because recovery
                // rewrites client files.
                if (File.Exists(Path.Combine(Work, "transaction.json")) && GameIsActive()) throw new IOException("Close EverQuest before recovering an interrupted update.");
                // Recovery runs before files are chosen, so seed files the interrupted run created
                // are gone again and get reinstalled.
                Recover(); plan.RecoveryJournal = null; var release = plan.Release;
            var needed = plan.Files.Where(file => !file.seed || !File.Exists(Destination(file.path, file.seed))).ToList();
            if (needed.Count > 0) {
                if (GameIsActive()) throw new IOException("Close EverQuest before installing updates.");
                // Stage and previous are rebuilt empty, so backups from an earlier run cannot be
                // mixed in.
                RemoveOwnedTree(Work, "stage"); RemoveOwnedTree(Work, "previous");
                Directory.CreateDirectory(Path.Combine(Work, "stage")); Directory.CreateDirectory(Path.Combine(Work, "previous"));
                int index = 0;
                foreach (var file in needed) { Log("Downloading " + (++index) + " / " + needed.Count + ": " + file.path);
                    // Blobs are named by hash, so entries that share content are downloaded once.
                    var staged = Path.Combine(Work, "stage", file.sha256);
                    if (!File.Exists(staged)) FetchFile(endpoint + "blobs/" + file.sha256, staged, file.size);
                    // Every blob is verified before any client file is touched.
                    if (new FileInfo(staged).Length != file.size || Hash(staged) != file.sha256) throw new InvalidDataException("Download verification failed: " + file.path + ". No update was installed."); }
                var journal = new Journal { files = new List<Change>() };
                foreach (var file in needed) { var destination = Destination(file.path, file.seed); var backup = Path.Combine(Work, "previous", file.path.Replace('/', Path.DirectorySeparatorChar));
                    bool existed = File.Exists(destination);
                    // File.Copy without overwrite throws if a backup path repeats.
                    if (existed) { Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(destination, backup, false); }
                    journal.files.Add(new Change { path = file.path, existed = existed, seed = file.seed }); }
                // The journal is written before the first client file changes, so a crash at any
                // later point leaves enough state for Recover.
                AtomicWrite(Path.Combine(Work, "transaction.json"), Json.Serialize(journal));
                try {
                    if (GameIsActive()) throw new IOException("Close EverQuest before installing updates.");
                    index = 0;
                    // Copying to a .install sibling keeps the final Replace on the same volume as
                    // the destination.
                    foreach (var file in needed) { var destination = Destination(file.path, file.seed); var staged = destination + ".install";
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)); File.Copy(Path.Combine(Work, "stage", file.sha256), staged, true); Replace(staged, destination);
                        if (AfterInstall != null) AfterInstall(++index); }
                    // The installed state is written before the journal is deleted; once the
                    // journal is gone the update counts as complete.
                    AtomicWrite(Path.Combine(Work, "installed.json"), Json.Serialize(new State { sequence = release.sequence, version = release.version }));
                    File.Delete(Path.Combine(Work, "transaction.json"));
                }
                catch { Recover(); throw; }
                // The previous folder stays until the next install clears it.
                RemoveOwnedTree(Work, "stage");
            } else AtomicWrite(Path.Combine(Work, "installed.json"), Json.Serialize(new State { sequence = release.sequence, version = release.version }));
            Log("Ready to play. Version " + release.version + ".");
            return release; }
        }

        /// <summary>
        /// Points the client's login configuration at the release's login host and launches the
        /// game.
        /// </summary>
        public void Play(Release release)
        {
            var login = release.login; var hostPath = Path.Combine(Client, "eqhost.txt");
            // Only the first eqhost.txt ever seen is kept as eqhost.before.txt; later launches do
            // not overwrite that copy.
            if (File.Exists(hostPath) && !File.Exists(Path.Combine(Work, "eqhost.before.txt"))) File.Copy(hostPath, Path.Combine(Work, "eqhost.before.txt"));
            if (File.Exists(hostPath) && (File.GetAttributes(hostPath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Login configuration is a symbolic link.");
            // Writes the same host on port 6001 in both sections; ReadRelease has already limited
            // login to letters, digits, dots and hyphens.
            AtomicWrite(hostPath, "[Registration Servers]\r\n{\r\n\"" + login + ":6001\"\r\n}\r\n[Login Servers]\r\n{\r\n\"" + login + ":6001\"\r\n}\r\n");
            StartGame(Path.Combine(Client, "eqgame.exe"));
        }
    }

    public class WebClientWithTimeout : WebClient
    {
        private readonly int timeout;
        public WebClientWithTimeout(int milliseconds = 120000) { timeout = milliseconds; }
        /// <summary>
        /// The same timeout applies to the request and to each read or write on the response
        /// stream, and gzip responses are decompressed automatically.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address) { var request = base.GetWebRequest(address); request.Timeout = timeout; var http = request as HttpWebRequest; if (http != null) { http.ReadWriteTimeout = timeout; http.AutomaticDecompression = DecompressionMethods.GZip; } return request; }
    }
}

/*
 * Tests run a PatcherSession over a real Updater in a throwaway temp folder, with the network,
 * game and install hooks replaced by in-memory delegates. Publish builds a release whose entries
 * name byte blobs by their SHA-256. FetchManifest signs that release with a shared RSA key, and
 * FetchFile serves the blob named by the URL's last segment. Each Checked call builds a fresh
 * Updater, so field changes made between calls take effect on the next session. Files on disk
 * persist within a test, which is how later checks see earlier installs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace EvtaLia.Tests {
    // Joins Updater and PatcherSession as LauncherForm does; Updater's seams stand in for the
    // release server and the game.
    public class PatcherTests : IDisposable {
        private const string Address = "https://updates.test/patch";
        /// <summary>
        /// Generated once and shared by every test; updaters get only the public half through
        /// ToXmlString(false), while FetchManifest signs with the private half.
        /// </summary>
        private static readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own empty folder tree under
        /// a fresh Guid.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "patcher-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Keyed by lowercase hex SHA-256, which is also the URL segment FetchFile looks up, so a
        /// hash with no blob fails the download with a KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();
        private readonly List<string> started = new List<string>();
        private Release release;
        /// <summary>
        /// badSignature flips the low bit of the signature's first byte, so verification fails
        /// while the payload stays intact.
        /// </summary>
        private bool gameRunning, badSignature;
        /// <summary>
        /// Read only when NewUpdater runs, so setting it affects updaters built afterwards, not
        /// ones already in a session.
        /// </summary>
        private Action<int> afterInstall;

        // Creates the client and .patcher folders, as opening the patcher does.
        public PatcherTests() { NewUpdater(); }

        /// <summary>
        /// Recursive delete removes the client and .patcher folders and anything a test staged.
        /// </summary>
        public void Dispose() { Directory.Delete(root, true); }

        private string Client(string path) { return Path.Combine(root, "client", path); }
        private string Work(string path) { return Path.Combine(root, ".patcher", path); }

        /// <summary>
        /// Each argument is "path=content"; EQDualClass.asi with content "asi" is appended unless
        /// given. Publish(1, "eqgame.exe=game") yields two entries: eqgame.exe then
        /// EQDualClass.asi. Only parts[1] is kept, so content cannot contain '='.
        /// </summary>
        private void Publish(long sequence, params string[] files) {
            var entries = new List<Entry>();
            var all = files.Any(file => file.StartsWith("EQDualClass.asi=")) ? files : files.Concat(new[] { "EQDualClass.asi=asi" });
            foreach (var file in all) {
                var parts = file.Split('='); var bytes = Encoding.UTF8.GetBytes(parts[1]);
                // Hex with dashes stripped and lowercased gives the 64-character form used both as
                // the entry hash and the blobs key.
                string sha; using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                blobs[sha] = bytes;
                // Only eqclient.ini is marked as a seed, the case
                // AnExistingSeedFileIsNeverOverwritten relies on.
                entries.Add(new Entry { path = parts[0], sha256 = sha, size = bytes.Length, seed = parts[0] == "eqclient.ini" });
            }
            // Replaces any earlier release, so a test can publish again before the next check to
            // simulate a new server state.
            release = new Release { schema = 1, sequence = sequence, version = "v" + sequence, login = "login.test", files = entries };
        }

        private Updater NewUpdater() {
            // The log callback discards every line.
            var updater = new Updater(root, key.ToXmlString(false), line => { });
            updater.FetchManifest = url => {
                // The signature covers the exact UTF-8 bytes that are base64-encoded into the
                // envelope, so any change to either breaks verification.
                var payload = Encoding.UTF8.GetBytes(Updater.Json.Serialize(release));
                var signature = key.SignData(payload, "SHA256");
                if (badSignature) signature[0] ^= 1;
                return Encoding.UTF8.GetBytes(Updater.Json.Serialize(new Envelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
            };
            // The size argument is ignored; content comes straight from blobs by the hash after
            // the last '/'.
            updater.FetchFile = (url, path, size) => File.WriteAllBytes(path, blobs[url.Substring(url.LastIndexOf('/') + 1)]);
            updater.GameIsActive = () => gameRunning;
            updater.StartGame = started.Add;
            updater.AfterInstall = afterInstall;
            return updater;
        }

        /// <summary>
        /// Check runs before returning, so Plan and State are already filled.
        /// </summary>
        private PatcherSession Checked() { var session = new PatcherSession(NewUpdater(), Address); session.Check(); return session; }

        private PatcherSession Installed(long sequence, params string[] files) {
            Publish(sequence, files); var session = Checked(); session.Install(); return session;
        }

        [Fact]
        public void StrayArgumentsEndTheProgram() {
            // Without the refusal Main would open the window and never end.
            Assert.True(Task.Run(() => { Program.Main(new[] { "--patcher-update-failed", "extra" }); Program.Main(new[] { "--other" }); }).Wait(10000));
        }

        [Fact]
        public void CheckOnEmptyClientListsTheFiles() {
            Publish(1, "eqgame.exe=game", "eqclient.ini=settings");
            var session = Checked();
            Assert.Equal(PatcherState.UpdateAvailable, session.State);
            // Plan order follows publish order, with the appended EQDualClass.asi last.
            Assert.Equal(new[] { "eqgame.exe", "eqclient.ini", "EQDualClass.asi" }, session.Plan.Files.Select(file => file.path));
            Assert.True(session.CanInstall);
            Assert.Equal("Update", session.MainAction);
        }

        [Fact]
        public void InstallWritesThePublishedFiles() {
            var session = Installed(1, "eqgame.exe=game", "eqclient.ini=settings");
            Assert.Equal("game", File.ReadAllText(Client("eqgame.exe")));
            Assert.Equal("settings", File.ReadAllText(Client("eqclient.ini")));
            // A successful install records the sequence in installed.json and removes
            // transaction.json.
            Assert.Equal(1, Updater.Json.Deserialize<State>(File.ReadAllText(Work("installed.json"))).sequence);
            Assert.True(session.CanPlay);
            Assert.False(File.Exists(Work("transaction.json")));
            // A second check against the same release plans no files and offers Play.
            var again = Checked();
            Assert.Empty(again.Plan.Files);
            Assert.Equal("Play", again.MainAction);
        }

        [Fact]
        public void PlayWritesTheLoginServerAndStartsTheGame() {
            // An existing eqhost.txt shows the first Play backs it up.
            File.WriteAllText(Client("eqhost.txt"), "first");
            var session = Installed(1, "eqgame.exe=game");
            session.Play();
            session.Play();
            // The login host is written quoted with port 6001.
            Assert.Contains("\"login.test:6001\"", File.ReadAllText(Client("eqhost.txt")));
            // After two Play calls the backup still holds "first", so the second Play does not
            // back up the file the first one wrote.
            Assert.Equal("first", File.ReadAllText(Work("eqhost.before.txt")));
            Assert.Equal(new[] { Client("eqgame.exe"), Client("eqgame.exe") }, started);
        }

        [Fact]
        public void InterruptedUpdateIsRestoredThenInstalled() {
            Installed(1, "eqgame.exe=game1");
            // Simulates an interrupted update: previous holds the old maps/zone.txt, and
            // transaction.json marks it as having existed and new.dat as not.
            Directory.CreateDirectory(Path.Combine(Work("previous"), "maps"));
            File.WriteAllText(Path.Combine(Work("previous"), "maps", "zone.txt"), "old map");
            Directory.CreateDirectory(Client("maps"));
            File.WriteAllText(Client("maps/zone.txt"), "half written");
            File.WriteAllText(Client("new.dat"), "created by the interrupted update");
            File.WriteAllText(Work("transaction.json"), "{\"files\":[{\"path\":\"maps/zone.txt\",\"existed\":true},{\"path\":\"new.dat\",\"existed\":false}]}");
            Publish(2, "eqgame.exe=game2");
            var session = Checked();
            Assert.True(session.Plan.RecoveryNeeded);
            Assert.True(session.CanInstall);
            session.Install();
            // Recovery restores the existed file from previous and deletes the one that had not
            // existed before the new install proceeds.
            Assert.Equal("old map", File.ReadAllText(Client("maps/zone.txt")));
            Assert.False(File.Exists(Client("new.dat")));
            Assert.Equal("game2", File.ReadAllText(Client("eqgame.exe")));
            Assert.False(File.Exists(Work("transaction.json")));
        }

        [Fact]
        public void OnlyAStrictlyHigherPatcherSequenceIsNewer() {
            Publish(19, "eqgame.exe=game");
            // A patcher sequence equal to the running BuildVersion.Sequence is not newer; one
            // higher is.
            release.patcher = new PatcherEntry { sequence = BuildVersion.Sequence, version = "v1.3.3", size = 1, sha256 = new string('a', 64) };
            Assert.False(PatcherNotice.NewerAvailable(Checked().Plan.Release, BuildVersion.Sequence));
            release.patcher.sequence = BuildVersion.Sequence + 1;
            Assert.True(PatcherNotice.NewerAvailable(Checked().Plan.Release, BuildVersion.Sequence));
        }

        [Fact]
        public void BadSignaturesAndOlderReleasesAreRefused() {
            Publish(1, "eqgame.exe=game");
            badSignature = true;
            var session = new PatcherSession(NewUpdater(), Address);
            Assert.Throws<InvalidDataException>(() => session.Check());
            Assert.Equal(PatcherState.Failed, session.State);
            Assert.Null(session.Plan);
            badSignature = false;
            // Installing sequence 2 then publishing 1 makes the next check refuse a lower sequence
            // than the one installed.
            Installed(2, "eqgame.exe=game");
            Publish(1, "eqgame.exe=game");
            Assert.Contains("older release", Assert.Throws<InvalidDataException>(() => Checked()).Message);
        }

        [Fact]
        public void PathsOutsideTheClientAndPersonalFilesAreRefused() {
            var updater = NewUpdater();
            // Parent escapes, drive roots, backslashes, device names and per-user files are all
            // refused by default.
            foreach (var path in new[] { "../outside.dat", "maps/../../outside.dat", "C:/x.dat", "maps\\zone.txt", "eqhost.txt", "eqclient.ini", "custom.ini", "logs/eqlog.log", "crash.dmp", "client-copy.json", "CON.txt" })
                Assert.Throws<InvalidDataException>(() => updater.Destination(path));
            // With the second argument true, eqclient.ini maps into the client folder, while
            // custom.ini and eqhost.txt are still refused.
            Assert.Throws<InvalidDataException>(() => updater.Destination("custom.ini", true));
            Assert.Throws<InvalidDataException>(() => updater.Destination("eqhost.txt", true));
            Assert.Equal(Client("eqclient.ini"), updater.Destination("eqclient.ini", true));
            Assert.Equal(Client("uifiles/default/defaults.ini"), updater.Destination("uifiles/default/defaults.ini"));
        }

        [Fact]
        public void AnExistingSeedFileIsNeverOverwritten() {
            // A seed file already on disk survives install and is left out of later plans.
            File.WriteAllText(Client("eqclient.ini"), "mine");
            Installed(1, "eqgame.exe=game", "eqclient.ini=settings");
            Assert.Equal("mine", File.ReadAllText(Client("eqclient.ini")));
            Assert.DoesNotContain(Checked().Plan.Files, file => file.path == "eqclient.ini");
        }

        [Fact]
        public void AFailedDownloadOrInstallLeavesTheOldClient() {
            Installed(1, "eqgame.exe=game1", "EQDualClass.asi=asi1");
            Publish(2, "eqgame.exe=game2", "EQDualClass.asi=asi2");
            var sha = release.files[0].sha256;
            // The stored bytes no longer match the published hash, so the download fails
            // verification and the session stays installable.
            blobs[sha] = Encoding.UTF8.GetBytes("game?");
            var session = Checked();
            Assert.Contains("verification failed", Assert.Throws<InvalidDataException>(() => session.Install()).Message);
            Assert.True(session.CanInstall);
            blobs[sha] = Encoding.UTF8.GetBytes("game2");
            // Set before Checked so the new updater picks it up; it throws during install to
            // simulate a write error.
            afterInstall = index => { throw new IOException("disk full"); };
            Assert.Throws<IOException>(() => Checked().Install());
            // After both failures the old files, the sequence-1 record and the absence of
            // transaction.json all remain.
            Assert.Equal("game1", File.ReadAllText(Client("eqgame.exe")));
            Assert.Equal("asi1", File.ReadAllText(Client("EQDualClass.asi")));
            Assert.False(File.Exists(Work("transaction.json")));
            Assert.Equal(1, Updater.Json.Deserialize<State>(File.ReadAllText(Work("installed.json"))).sequence);
        }

        [Fact]
        public void ARunningGameStopsInstallAndRecovery() {
            Publish(1, "eqgame.exe=game");
            gameRunning = true;
            // With the game running nothing is written, and a pending transaction is kept rather
            // than recovered.
            Assert.StartsWith("Close EverQuest before installing", Assert.Throws<IOException>(() => Checked().Install()).Message);
            Assert.False(File.Exists(Client("eqgame.exe")));
            File.WriteAllText(Work("transaction.json"), "{\"files\":[{\"path\":\"eqgame.exe\",\"existed\":false}]}");
            Assert.StartsWith("Close EverQuest before recovering", Assert.Throws<IOException>(() => Checked().Install()).Message);
            Assert.True(File.Exists(Work("transaction.json")));
        }

        [Fact]
        public void HttpAddressesAreRefused() {
            // The constructor itself rejects a plain http address.
            Assert.Throws<InvalidDataException>(() => new PatcherSession(NewUpdater(), "http://updates.test/patch"));
        }

        [Fact]
        public void ADownloadPastItsSizeIsRefused() {
            var blob = Path.Combine(root, "blob");
            File.WriteAllText(blob, "0123456789");
            var updater = new Updater(root, key.ToXmlString(false), line => { });
            // Uses the default FetchFile with a file URI: the blob is 10 bytes but the allowed
            // size is 9, so it is refused and the staged file is left empty.
            Assert.Throws<InvalidDataException>(() => updater.FetchFile(new Uri(blob).AbsoluteUri, Work("staged"), 9));
            Assert.Equal(0, new FileInfo(Work("staged")).Length);
        }
    }
}

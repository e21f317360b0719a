/*
 * Runs the patcher window: on first show it checks for updates, then offers Retry, Update or Play
 * depending on the session's result. Check and Install each set the busy flag, redraw the controls
 * through RenderState, run the session's work on a thread-pool task and send any exception to
 * ShowError. The Updater's progress lines arrive on a worker thread and are marshalled to the UI
 * thread through BeginInvoke into Report, which appends them to the details log and drives the
 * progress bar. EnsureSession builds the session on the first check, and later checks and installs
 * reuse it.
 */
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvtaLia {
    public class LauncherForm : Form {
        private readonly Button retry = new Button();
        private readonly Button play = new Button();
        private readonly Label status = new Label();
        private readonly Label currentFile = new Label();
        private readonly Label version = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly TextBox output = new TextBox();
        private readonly LinkLabel details = new LinkLabel();
        /// <summary>
        /// True while a check or install is running; it blocks re-entry, disables the buttons, lets
        /// Report update the status and prevents closing.
        /// </summary>
        private bool busy;
        private Updater engine;
        private PatcherSession session;
        /// <summary>
        /// Tells an install apart from a check so the button text and error heading match the
        /// running operation.
        /// </summary>
        private bool installing;

        public LauncherForm() {
            this.Text = "DORVADOR Patcher";
            this.ClientSize = new Size(960, 620);
            // Pinning both size limits to the current size makes the window non-resizable;
            // ToggleDetails has to lift them before changing the height.
            this.MinimumSize = this.MaximumSize = this.Size;
            this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 10F);
            this.BackColor = Color.FromArgb(22, 27, 30);
            this.ForeColor = Color.FromArgb(231, 226, 213);

            var banner = new PictureBox { Location = new Point(0, 0), Size = new Size(960, 320), SizeMode = PictureBoxSizeMode.StretchImage };
            // The image is copied into a new Bitmap because an Image loaded from a stream needs
            // that stream kept open; the copy lets both be disposed here.
            using (var stream = typeof(LauncherForm).Assembly.GetManifestResourceStream("banner.png"))
            using (var image = Image.FromStream(stream)) banner.Image = new Bitmap(image);
            var divider = new Panel { Location = new Point(0, 320), Size = new Size(960, 2), BackColor = Color.FromArgb(150, 112, 53) };
            var title = new Label { Text = "DORVADOR Patcher", Location = new Point(28, 346), AutoSize = true, Font = new Font("Segoe UI Semibold", 18F) };
            version.Text = BuildVersion.Value;
            version.TextAlign = ContentAlignment.MiddleRight;
            version.Location = new Point(700, 346);
            version.Size = new Size(230, 32);
            version.ForeColor = Color.FromArgb(166, 168, 163);
            status.Text = "Checking for updates...";
            status.SetBounds(30, 402, 650, 26); status.Font = new Font("Segoe UI Semibold", 12F);
            currentFile.SetBounds(30, 435, 898, 24); currentFile.ForeColor = Color.FromArgb(166, 168, 163);
            // A range of 0 to 1000 gives Report's ratio tenth-of-a-percent resolution.
            progress.SetBounds(30, 472, 898, 9); progress.Maximum = 1000; progress.MarqueeAnimationSpeed = 35;
            StyleButton(retry, "Retry", new Rectangle(520, 520, 205, 48), false); retry.Visible = false;
            StyleButton(play, "Play", new Rectangle(741, 520, 187, 48), true); play.Visible = false;
            details.Text = "Details"; details.SetBounds(30, 535, 150, 25); details.LinkColor = Color.FromArgb(199, 168, 107); details.ActiveLinkColor = Color.Goldenrod;
            output.SetBounds(30, 590, 898, 145); output.Multiline = true; output.ReadOnly = true; output.ScrollBars = ScrollBars.Vertical; output.Visible = false; output.BorderStyle = BorderStyle.FixedSingle; output.BackColor = Color.FromArgb(14, 18, 21); output.ForeColor = Color.FromArgb(184, 187, 183); output.Font = new Font("Consolas", 9F);
            details.LinkClicked += (s, e) => ToggleDetails(!output.Visible);
            this.Controls.AddRange(new Control[] { banner, divider, title, version, status, currentFile, progress, retry, play, details, output });
            retry.Click += async (s, e) => await Check();
            // An install takes priority, so Play only launches the game once the session no longer
            // needs updating.
            play.Click += async (s, e) => {
                if (session != null && session.CanInstall) await Install();
                else if (session != null && session.CanPlay) {
                    try { session.Play(); }
                    catch (Exception error) { ShowError(error); }
                }
            };
            // Closing during an operation is cancelled so a check or install running on a worker
            // task is not cut off.
            this.FormClosing += (s, e) => { if (busy) { e.Cancel = true; status.Text = "Wait for the update to finish before closing."; } };
            this.Shown += async (s, e) => await Check();
        }
        private void StyleButton(Button button, string text, Rectangle bounds, bool primary) {
            button.Text = text; button.Bounds = bounds;
            button.FlatStyle = FlatStyle.Flat; button.Cursor = Cursors.Hand;
            button.FlatAppearance.BorderColor = primary ? Color.FromArgb(211, 155, 60) : Color.FromArgb(135, 91, 42);
            button.BackColor = primary ? Color.FromArgb(117, 18, 25) : Color.FromArgb(43, 22, 23);
            button.ForeColor = primary ? Color.FromArgb(250, 207, 117) : Color.FromArgb(215, 177, 112);
            button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(153, 31, 36) : Color.FromArgb(66, 29, 30);
            button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(84, 10, 16) : Color.FromArgb(52, 19, 21);
            button.Font = new Font("Segoe UI Semibold", primary ? 14F : 10F);
        }
        private void ToggleDetails(bool show) {
            // The limits are cleared first; otherwise the locked minimum and maximum would clamp
            // the new height back to the old one.
            this.MinimumSize = Size.Empty; this.MaximumSize = Size.Empty;
            // Showing details grows the client area by 140 pixels to reveal the log box below the
            // buttons.
            this.ClientSize = new Size(960, show ? 760 : 620);
            this.MinimumSize = this.MaximumSize = this.Size;
            output.Visible = show; details.Text = show ? "Hide details" : "Details";
        }
        private void Report(string line) {
            output.AppendText(line + Environment.NewLine);
            // Every line is logged, but only lines that arrive during an operation change the
            // status and progress.
            if (!busy) return;
            string prefix = line.StartsWith("Checking files: ") ? "Checking files: " : (line.StartsWith("Downloading ") ? "Downloading " : null);
            if (prefix == null) return;
            status.Text = prefix == "Downloading " ? "Downloading updates..." : "Checking game files...";
            // The text after the prefix must start with "index / total"; lines without it change
            // only the status text.
            var m = Regex.Match(line.Substring(prefix.Length), @"^(\d+) / (\d+)");
            if (m.Success) {
                int index = int.Parse(m.Groups[1].Value), total = int.Parse(m.Groups[2].Value);
                progress.Style = ProgressBarStyle.Continuous;
                // Example: "Downloading 250 / 1000" gives 1000 * 250 / 1000 = 250, a quarter-full
                // bar. The long multiply avoids overflow, Max(1, total) avoids dividing by zero,
                // and Min caps the value at 1000 when index exceeds total.
                progress.Value = Math.Min(1000, (int)(1000L * index / Math.Max(1, total)));
                currentFile.Text = index.ToString("N0") + " of " + total.ToString("N0") + " files";
            }
        }
        private void EnsureSession() {
            // The session and updater are created only once and reused by every later check and
            // install.
            if (session != null) return;
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            // The configuration is read from the executable's folder; a missing or malformed file
            // throws into Check's catch and is shown as an error.
            var config = Updater.Json.Deserialize<Settings>(System.IO.File.ReadAllText(System.IO.Path.Combine(directory, "download-addresses.json")));
            string publicKey;
            using (var stream = typeof(LauncherForm).Assembly.GetManifestResourceStream("release-public-key.xml")) using (var reader = new System.IO.StreamReader(stream)) publicKey = reader.ReadToEnd();
            // The callback is invoked from the worker task, so it posts Report to the UI thread
            // with BeginInvoke instead of touching controls directly.
            engine = new Updater(directory, publicKey, line => BeginInvoke(new Action(() => Report(line))));
            session = new PatcherSession(engine, config.internet);
        }
        private void RenderState() {
            retry.Enabled = !busy;
            // Because && binds tighter than ||, Retry appears when there is no session yet, or
            // when the session failed without producing a plan.
            retry.Visible = !busy && (session == null || session.State == PatcherState.Failed && session.Plan == null);
            // During an operation Play stays visible but disabled, and its text names the running
            // step.
            if (busy) {
                play.Visible = true; play.Enabled = false;
                play.Text = installing ? "Updating..." : "Checking...";
                return;
            }
            bool current = session != null && session.CanPlay;
            bool required = session != null && session.CanInstall;
            play.Visible = current || required;
            play.Enabled = play.Visible;
            play.Text = current ? "Play" : "Update";
            if (current) {
                status.Text = "Your client is up to date.";
                // The new-patcher notice appears only when the release lists a patcher sequence
                // above this build's own sequence.
                currentFile.Text = PatcherNotice.NewerAvailable(session.Plan.Release, BuildVersion.Sequence) ? PatcherNotice.NewerMessage : "";
                version.Text = session.ReadyRelease.version;
                progress.Style = ProgressBarStyle.Continuous; progress.Value = 1000;
            } else if (required) {
                status.Text = "Updates available";
                int count = session.Plan.Files.Count;
                // An interrupted update takes precedence over the file count, and the count uses
                // singular wording for exactly one file.
                currentFile.Text = session.Plan.RecoveryNeeded ? "Complete the interrupted update before playing." : (count.ToString("N0") + (count == 1 ? " file needs updating." : " files need updating."));
                progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
            }
        }
        private void ShowError(Exception error) {
            progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
            status.Text = installing ? "Update failed" : "Unable to check for updates";
            var web = error as WebException;
            var response = web == null ? null : web.Response as HttpWebResponse;
            // Errors are classified in order: HTTP 404, TLS trust or secure-channel failure, a
            // message with the close-the-game prefix shown verbatim, then a generic fallback; the
            // raw message always goes to the details log.
            if (response != null && response.StatusCode == HttpStatusCode.NotFound) {
                currentFile.Text = "The update server was not found at the configured address.";
            } else if (web != null && (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure)) {
                currentFile.Text = "The update server's secure connection could not be verified.";
            } else if (error.Message.StartsWith("Close EverQuest")) {
                currentFile.Text = error.Message;
            } else {
                currentFile.Text = "Could not complete the update check. Try again or view Details.";
            }
            output.AppendText(error.Message + Environment.NewLine);
        }
        private async Task Check() {
            if (busy) return;
            // busy is set before RenderState so the buttons show as disabled before the marquee
            // starts.
            busy = true; installing = false; RenderState(); status.Text = "Checking for updates..."; currentFile.Text = ""; progress.Style = ProgressBarStyle.Marquee;
            try {
                // Session creation sits inside the try, so configuration or resource failures are
                // reported like check failures.
                EnsureSession();
                await Task.Run(() => session.Check());
            } catch (Exception error) { ShowError(error); }
            finally { busy = false; if (!IsDisposed) RenderState(); }
        }
        private async Task Install() {
            // Does nothing unless the form is idle and the last check left something to install.
            if (busy || session == null || !session.CanInstall) return;
            busy = true; installing = true; RenderState(); status.Text = "Updating your client..."; currentFile.Text = ""; progress.Style = ProgressBarStyle.Marquee;
            try { await Task.Run(() => session.Install()); }
            catch (Exception error) { ShowError(error); }
            finally { busy = false; RenderState(); }
        }
    }
}

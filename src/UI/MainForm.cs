/*
 * Main window: it builds all its controls in code, lists the phones that adb reports (plus mDNS
 * services in Wi-Fi mode), and starts one MirrorSession per phone from the chosen connection mode
 * and quality profile. A two-second timer drives RefreshDevices once the engine is installed.
 * RunBusy runs connect, pair and disconnect work one at a time behind the busy flag, which also
 * pauses refreshing. Slow adb calls run on the thread pool and resume on the UI thread, while
 * session events are posted back through OnUi. One AppSettings object is edited in place and
 * written to disk only when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pelex.Core;

namespace Pelex.UI
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// When the log grows past this many characters, AppendLog drops its oldest 100000
        /// characters.
        /// </summary>
        const int MaxLogLength = 200000;

        /// <summary>
        /// Folder that both AppSettings and Engine read from and write to; it is also where
        /// settings are saved on close.
        /// </summary>
        readonly string dataFolder;
        /// <summary>
        /// Shared, mutable settings. Checkboxes and combo boxes write into it directly, so
        /// CreateRequest copies what a session needs.
        /// </summary>
        readonly AppSettings settings;
        /// <summary>
        /// Knows whether the capture engine is present and supplies the adb and scrcpy paths once
        /// it is installed.
        /// </summary>
        readonly Engine engine;
        /// <summary>
        /// Maps each session to its row in sessionList. A session is added before it starts and
        /// removed when it reports Stopped or when the user stops a session that is no longer
        /// active.
        /// </summary>
        readonly Dictionary<MirrorSession, ListViewItem> sessions = new Dictionary<MirrorSession, ListViewItem>();
        /// <summary>
        /// Refresh timer: 2000 ms between device refreshes. It starts only in ConnectEngine, once
        /// adb exists.
        /// </summary>
        readonly Timer refreshTimer = new Timer { Interval = 2000 };
        /// <summary>
        /// 6 × 60 × 60 × 1000 = 21,600,000 ms, so the periodic update check runs every six hours.
        /// </summary>
        readonly Timer updateTimer = new Timer { Interval = 6 * 60 * 60 * 1000 };
        /// <summary>
        /// Built with the running executable's path and assembly version, which it compares against
        /// releases found online. PELEX_UPDATES overrides the site without rebuilding.
        /// </summary>
        readonly Updater updater = new Updater(
            Environment.GetEnvironmentVariable("PELEX_UPDATES") ?? Updater.Site,
            Application.ExecutablePath,
            typeof(MainForm).Assembly.GetName().Version);

        /// <summary>
        /// Stays null until the engine is installed. RefreshDevices, RunBusy, PairClicked,
        /// ReadLimits and UpdateButtons all check it before talking to a phone.
        /// </summary>
        Adb adb;
        /// <summary>
        /// Created only in the Shown handler, so ShowFps and OnFormClosing must allow for null.
        /// </summary>
        FpsDisplay fpsDisplay;
        /// <summary>
        /// busy marks running RunBusy work, refreshing blocks overlapping RefreshDevices calls, and
        /// loadingProfile stops SaveProfile while ApplyMode fills the combo boxes.
        /// </summary>
        bool busy, refreshing, loadingProfile;
        /// <summary>
        /// Counts refreshes in Wi-Fi mode; every third one, starting at 0, also searches the
        /// network.
        /// </summary>
        int tick;
        /// <summary>
        /// Most recent mDNS results. They are kept between searches, so refreshes without a network
        /// search still list the phones found earlier.
        /// </summary>
        List<MdnsService> services = new List<MdnsService>();
        /// <summary>
        /// Releases from the last successful check; the first one names the header button and the
        /// postponed version.
        /// </summary>
        List<Release> updates = new List<Release>();
        /// <summary>
        /// Phone capabilities keyed by adb serial, or by the parsed address string in IP mode.
        /// StartMirror uses the same key.
        /// </summary>
        readonly Dictionary<string, PhoneLimits> limits = new Dictionary<string, PhoneLimits>();

        // Building
        readonly Label engineLabel = Theme.Label("", Theme.Small, Theme.Muted);
        readonly Button updateButton = Theme.Button("", true);
        readonly TableLayoutPanel banner = new TableLayoutPanel();
        readonly Label bannerText = Theme.Label("", Theme.Body, Theme.Text);
        readonly Button installButton = Theme.Button("Baixar agora", true);
        /// <summary>
        /// Indexed by the ConnectionMode value stored in each button's Tag: 0 is USB, 1 is Wi-Fi, 2
        /// is IP.
        /// </summary>
        readonly RadioButton[] modeButtons = new RadioButton[3];
        readonly Label hint = Theme.Label("", Theme.Body, Theme.Muted);
        readonly ListBox deviceList = new ListBox();
        /// <summary>
        /// Placed inside deviceList and shown only while the list has no items.
        /// </summary>
        readonly Label emptyList = new Label();
        readonly ToolTip tips = new ToolTip();
        readonly TableLayoutPanel ipPanel = Theme.Stack();
        readonly ComboBox ipBox = new ComboBox { Dock = DockStyle.Fill };
        readonly Button enableWifiButton = Theme.Button("Ativar pelo cabo", false),
            pairButton = Theme.Button("Parear com código", false),
            disconnectButton = Theme.Button("Desconectar", false),
            startButton = Theme.Button("Espelhar agora", true);
        readonly Label status = Theme.Label(" ", Theme.Body, Theme.Muted);
        /// <summary>
        /// The item order in each box must match the enum it is cast to in SaveProfile and
        /// ApplyMode, because SelectedIndex is converted directly.
        /// </summary>
        readonly ComboBox audioBox = Choice("Sem perdas (FLAC)", "Muito alta (Opus 320 kbps)", "Alta (Opus 192 kbps)", "Economia (Opus 96 kbps)"),
            latencyBox = Choice("Resposta rápida, para jogos", "Equilibrado", "Som mais estável, para vídeo e música"),
            videoBox = Choice(QualityProfile.VideoNames),
            fpsBox = Choice(QualityProfile.FpsOptions.Select(fps => fps + " fps").ToArray());
        /// <summary>
        /// Kept so the fps overlay's hotkey can toggle it; changing Checked runs ShowFps through
        /// the checkbox handler.
        /// </summary>
        CheckBox fpsCheck;
        readonly Label estimate = Theme.Label("", Theme.Small, Theme.Muted);
        readonly ListView sessionList = new ListView();
        readonly Button stopButton = Theme.Button("Encerrar", false);
        readonly TextBox log = new TextBox();

        /// <summary>
        /// updated is true when the caller reports that this launch follows an update; only a
        /// status message depends on it.
        /// </summary>
        public MainForm(bool updated)
        {
            dataFolder = AppSettings.DataFolder;
            settings = AppSettings.Load(dataFolder);
            engine = new Engine(AppDomain.CurrentDomain.BaseDirectory, dataFolder);

            // Layout must be built first: BuildModes fills modeButtons, which the next line
            // indexes.
            BuildLayout();
            // Checking the saved mode's button raises CheckedChanged, and ModeChanged then runs
            // ApplyMode. That is how the first mode is applied. Its RefreshDevices call does
            // nothing yet, because adb is still null.
            modeButtons[(int)settings.Mode].Checked = true;

            refreshTimer.Tick += delegate { RefreshDevices(); };
            updateTimer.Tick += delegate { CheckUpdates(false); };
            // Startup work waits until the window is shown, so the engine check, the fps overlay
            // and any update dialog appear over a visible form.
            Shown += delegate
            {
                // The delegate is re-evaluated whenever it is called, so the overlay always sees
                // the currently active sessions.
                fpsDisplay = new FpsDisplay(() => sessions.Keys.Where(s => s.IsActive))
                {
                    Visible = settings.ShowFps,
                };
                fpsDisplay.HotkeyPressed += () => { fpsCheck.Checked = !fpsCheck.Checked; };
                ConnectEngine();

                if (updated)
                    ShowStatus("Pelex atualizado para a versão " + updater.CurrentName + ".", false);
                // Cleanup runs on the thread pool so it doesn't hold up the window.
                Task.Run(() => updater.CleanUp());

                updateTimer.Start();
                // An immediate check with justOpened true, which is the only case that may open
                // the update dialog on its own.
                CheckUpdates(true);
            };
        }

        /// <summary>
        /// Runs for both buttons when the choice changes: the one being unchecked gets its normal
        /// colors back, and only the newly checked one applies the mode.
        /// </summary>
        void ModeChanged(object sender, EventArgs e)
        {
            var button = (RadioButton)sender;
            button.ForeColor = button.Checked ? Theme.Accent : Theme.Text;
            button.FlatAppearance.BorderColor = button.Checked ? Theme.Accent : Theme.Border;
            if (!button.Checked) return;

            settings.Mode = (ConnectionMode)button.Tag;
            ApplyMode();
            // Resetting tick makes the next Wi-Fi refresh include a network search (0 % 3 == 0)
            // instead of waiting up to two more ticks.
            tick = 0;
            RefreshDevices();
        }

        void ApplyMode()
        {
            switch (settings.Mode)
            {
                case ConnectionMode.Usb:
                    hint.Text =
                        "No celular, ligue a Depuração USB em Configurações > Opções do desenvolvedor. " +
                        "Depois conecte o cabo e aceite o aviso na tela.";
                    break;
                case ConnectionMode.Wifi:
                    hint.Text =
                        "Deixe o PC e o celular na mesma rede. Na primeira vez, conecte o cabo e clique " +
                        "em \"Ativar pelo cabo\" ou, no Android 11 ou mais novo, use \"Parear com código\".";
                    break;
                default:
                    hint.Text =
                        "Para usar de qualquer lugar, instale uma VPN como o Tailscale no PC e no celular " +
                        "e digite o IP que ela mostra. Ligue o modo de rede uma vez com \"Ativar pelo cabo\".";
                    break;
            }

            // IP mode replaces the device list with the address box. The list is cleared so
            // entries from the previous mode don't stay selected.
            bool byIp = settings.Mode == ConnectionMode.Ip;
            ipPanel.Visible = byIp;
            deviceList.Visible = !byIp;
            deviceList.Items.Clear();
            enableWifiButton.Visible = settings.Mode != ConnectionMode.Usb;
            pairButton.Visible = disconnectButton.Visible = settings.Mode == ConnectionMode.Wifi;

            // Setting SelectedIndex raises SelectedIndexChanged, which calls SaveProfile. Without
            // this flag, the first box set would save the other boxes' old-mode values into the
            // new mode's profile.
            loadingProfile = true;
            var profile = settings.ProfileFor(settings.Mode);
            audioBox.SelectedIndex = (int)profile.Audio;
            latencyBox.SelectedIndex = (int)profile.Latency;
            videoBox.SelectedIndex = (int)profile.Video;
            // A stored fps that is not in FpsOptions gives -1, which leaves the box with no
            // selection.
            fpsBox.SelectedIndex = Array.IndexOf(QualityProfile.FpsOptions, profile.Fps);
            loadingProfile = false;

            ShowStatus(" ", false);
            UpdateEstimate();
            UpdateButtons();
        }

        /// <summary>
        /// Writes the four boxes back into the current mode's profile; each mode keeps its own
        /// profile.
        /// </summary>
        void SaveProfile()
        {
            if (loadingProfile) return;
            var profile = settings.ProfileFor(settings.Mode);
            profile.Audio = (AudioQuality)audioBox.SelectedIndex;
            profile.Latency = (LatencyMode)latencyBox.SelectedIndex;
            profile.Video = (VideoQuality)videoBox.SelectedIndex;
            profile.Fps = QualityProfile.FpsOptions[fpsBox.SelectedIndex];
            UpdateEstimate();
        }

        /// <summary>
        /// Works out the bandwidth text. In audio-only mode the video boxes are disabled and no
        /// notice is shown.
        /// </summary>
        void UpdateEstimate()
        {
            var profile = settings.ProfileFor(settings.Mode);
            bool video = !settings.Extras.AudioOnly;
            double mbps = MirrorArguments.EstimatedMbps(settings.Mode, profile, !video);

            PhoneLimits limits = SelectedLimits();
            // Notice choice: none for audio only, the phone's own advice when its limits are
            // known, otherwise a general warning above 60 fps. For example, 90 gives a 90 Hz
            // screen requirement. A null notice adds nothing to the string.
            string notice = !video ? null
                : limits != null ? limits.Advice(settings.Mode, profile, settings.H265)
                : profile.Fps > 60 ? profile.Fps + " fps exige tela de " + profile.Fps + " Hz." : null;

            estimate.Text = "Usa até cerca de " + mbps.ToString("0.0") + " Mbps. " + notice;
            videoBox.Enabled = fpsBox.Enabled = video;
        }

        /// <summary>
        /// Finds limits for the selected phone. In IP mode the key is the typed address in parsed
        /// form. Discovered Wi-Fi entries have no serial and return null.
        /// </summary>
        PhoneLimits SelectedLimits()
        {
            var entry = deviceList.SelectedItem as DeviceEntry;
            string serial = entry == null ? null : entry.Serial;
            if (settings.Mode == ConnectionMode.Ip)
            {
                HostAddress address;
                string error;
                serial = HostAddress.TryParse(ipBox.Text, out address, out error) ? address.ToString() : null;
            }

            PhoneLimits found = null;
            if (serial != null) limits.TryGetValue(serial, out found);
            return found;
        }

        /// <summary>
        /// Runs on each selection change. Phones with a problem or without a serial are skipped,
        /// but the estimate is still redrawn. IsDisposed is checked because the form may close
        /// during the await.
        /// </summary>
        async void ReadLimits()
        {
            var entry = deviceList.SelectedItem as DeviceEntry;
            if (adb != null && entry != null && entry.Serial != null && entry.Problem == null)
            {
                try { await UpdateLimits(entry.Serial); }
                catch (Exception x) { if (!IsDisposed) AppendLog("Não foi possível ler os limites do celular: " + x.Message); }
            }
            if (!IsDisposed) UpdateEstimate();
        }

        /// <summary>
        /// The adb call runs on the thread pool. The dictionary is written after the await resumes
        /// on the UI thread, where every other reader of limits runs.
        /// </summary>
        async Task UpdateLimits(string serial)
        {
            var read = await Task.Run(() => adb.Limits(serial));
            limits[serial] = read;
        }

        /// <summary>
        /// Only H265 is changed here. The estimate is redone because the phone's advice depends on
        /// it.
        /// </summary>
        void SettingsClicked()
        {
            using (var dialog = new SettingsDialog(settings.H265))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                settings.H265 = dialog.H265;
                UpdateEstimate();
            }
        }

        void ShowFps(bool show)
        {
            settings.ShowFps = show;
            if (fpsDisplay != null) fpsDisplay.Visible = show;
        }

        /// <summary>
        /// Called on Shown and again after a successful install. Device refreshing can only start
        /// once the engine exists, because Adb needs its path.
        /// </summary>
        void ConnectEngine()
        {
            bool ready = engine.IsInstalled;
            banner.Visible = !ready;
            engineLabel.Text = ready ? "Motor scrcpy " + Engine.Version + " pronto" : "Motor não instalado";
            if (ready)
            {
                adb = new Adb(engine.AdbPath);
                refreshTimer.Start();
                RefreshDevices();
            }
            else
            {
                bannerText.Text =
                    "Falta baixar o motor de captura: scrcpy " + Engine.Version + ", de código aberto, cerca de 11 MB, " +
                    "direto do GitHub oficial. Só é preciso uma vez.";
            }
            UpdateButtons();
        }

        /// <summary>
        /// The install button stays disabled for the whole download, so a second click cannot start
        /// another install. finally turns it back on after either success or failure.
        /// </summary>
        async void InstallEngine()
        {
            installButton.Enabled = false;
            try
            {
                await engine.InstallAsync(percent => bannerText.Text = "Baixando o motor de captura... " + percent + "%");
                AppendLog("Motor instalado em " + engine.Folder);
                ConnectEngine();
            }
            catch (Exception x)
            {
                AppendLog(x.ToString());
                bannerText.Text = "Não foi possível instalar o motor. " + x.Message + " Confira a internet e tente de novo.";
            }
            finally
            {
                installButton.Enabled = true;
            }
        }

        /// <summary>
        /// On failure it only logs, so a missing network never interrupts the user. The header
        /// button appears whenever at least one release is found.
        /// </summary>
        async void CheckUpdates(bool justOpened)
        {
            List<Release> found;
            try { found = await updater.FindAsync(); }
            catch (Exception x) { if (!IsDisposed) AppendLog("Não foi possível procurar atualizações: " + x.Message); return; }

            if (IsDisposed || found.Count == 0) return;
            updates = found;
            updateButton.Text = "Atualizar para " + updates[0].Name;
            updateButton.Visible = true;

            // The dialog opens by itself only at startup, and only if the window can take focus,
            // nothing busy or mirroring is running, and this release was not postponed before.
            // Periodic checks only show the button.
            if (justOpened && CanFocus && !busy && !IsMirroring
                && settings.PostponedUpdate != updates[0].Name)
            {
                ShowUpdate();
            }
        }

        bool IsMirroring
        {
            get { return sessions.Keys.Any(s => s.IsActive); }
        }

        /// <summary>
        /// Cancelling records the release name, so later startups don't prompt for it again; the
        /// header button still offers it.
        /// </summary>
        void ShowUpdate()
        {
            using (var dialog = new UpdateDialog(updater, updates, IsMirroring))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    settings.PostponedUpdate = updates[0].Name;
                    return;
                }
            }

            // If starting the new version fails, the user is told to reopen the app by hand. The
            // form closes either way, and closing stops every session.
            try { updater.StartInstalled(); }
            catch (Exception x)
            {
                AppendLog(x.ToString());
                MessageBox.Show(this, "A versão nova foi instalada. Abra o Pelex de novo para usá-la.",
                    "Pelex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            Close();
        }

        /// <summary>
        /// Several conditions end this call at once: no engine yet, a refresh still running from an
        /// earlier tick, RunBusy work in progress, or IP mode, which has no list.
        /// </summary>
        async void RefreshDevices()
        {
            if (adb == null || refreshing || busy || settings.Mode == ConnectionMode.Ip) return;
            refreshing = true;
            var mode = settings.Mode;
            // Example: with tick at 0 the search runs; at 1 and 2 it doesn't; at 3 it runs again.
            // With the 2-second timer, that is a network search about every 6 seconds.
            bool searchNetwork = mode == ConnectionMode.Wifi && (tick++ % 3 == 0);

            try
            {
                var devices = await Task.Run(() => adb.Devices());
                List<MdnsService> nearby = null;
                if (searchNetwork) nearby = await Task.Run(() => adb.NetworkServices());

                // Fresh network results are kept even if the mode changed meanwhile. The list is
                // not rebuilt if the user switched modes during the awaits.
                if (nearby != null) services = nearby;
                if (IsDisposed || mode != settings.Mode) return;
                ShowDevices(BuildEntries(mode, devices));
            }
            catch (Exception x)
            {
                // The timer stays stopped after an error. Later refreshes come only from
                // ModeChanged, finished RunBusy work or ConnectEngine.
                refreshTimer.Stop();
                if (!IsDisposed) { AppendLog(x.ToString()); ShowStatus(x.Message, true); }
            }
            finally
            {
                refreshing = false;
            }
        }

        /// <summary>
        /// USB mode lists only cable devices. Wi-Fi mode lists network devices, then adds
        /// discovered services that adb has not connected yet.
        /// </summary>
        List<DeviceEntry> BuildEntries(ConnectionMode mode, List<AdbDevice> devices)
        {
            bool network = mode == ConnectionMode.Wifi;
            var list = devices.Where(d => d.IsNetwork == network).Select(d => Describe(d)).ToList();
            if (!network) return list;

            foreach (var service in services)
            {
                // Pairing services are not phones to mirror; PairClicked uses them to fill in the
                // pairing dialog.
                if (service.Type == "_adb-tls-pairing._tcp") continue;
                // A service is left out when a connected device's serial is its address or begins
                // with its name followed by a dot.
                if (devices.Any(d => d.Serial == service.Address || d.Serial.StartsWith(service.Name + "."))) continue;
                if (list.Any(e => e.Address == service.Address)) continue;
                // These entries carry only an Address, so StartMirror connects to them before
                // mirroring.
                list.Add(new DeviceEntry
                {
                    Address = service.Address,
                    Title = "Celular na rede",
                    Detail = service.Address + " - clique em Espelhar para conectar",
                });
            }
            return list;
        }

        /// <summary>
        /// Turns an adb device into a list row. A non-null Problem marks the phone as unusable,
        /// turns its detail line red and becomes the status message if the user tries to start.
        /// </summary>
        static DeviceEntry Describe(AdbDevice device)
        {
            string problem = null;
            if (device.State == "unauthorized" || device.State == "authorizing")
                problem = "Desbloqueie o celular e aceite o aviso de depuração.";
            else if (!device.IsReady)
                problem = "O celular não está respondendo. Reconecte-o.";

            return new DeviceEntry
            {
                Serial = device.Serial,
                Title = device.Model.Length > 0 ? device.Model : "Celular Android",
                Detail = problem ?? "Pronto - " + device.Serial,
                Problem = problem,
            };
        }

        /// <summary>
        /// Returning early when nothing visible changed keeps the selection. It also stops the
        /// SelectedIndexChanged handlers, including ReadLimits, from running on every 2-second
        /// tick.
        /// </summary>
        void ShowDevices(List<DeviceEntry> entries)
        {
            var current = deviceList.Items.Cast<DeviceEntry>().ToList();
            if (current.Count == entries.Count && current.Zip(entries, (a, b) => a.SameAs(b)).All(same => same))
                return;

            string selected = deviceList.SelectedItem == null ? null : ((DeviceEntry)deviceList.SelectedItem).Key;
            deviceList.BeginUpdate();
            deviceList.Items.Clear();
            deviceList.Items.AddRange(entries.ToArray());
            if (entries.Count > 0)
                deviceList.SelectedIndex = Math.Max(entries.FindIndex(e => e.Key == selected), 0);
            deviceList.EndUpdate();
            UpdateButtons();
        }

        /// <summary>
        /// Lets only one operation run at a time. While busy, other RunBusy calls are ignored,
        /// refreshing pauses and the action buttons are disabled. Errors from work are logged and
        /// shown, and a refresh follows at once.
        /// </summary>
        async void RunBusy(string message, Func<Task> work)
        {
            if (busy || adb == null) return;
            busy = true;
            ShowStatus(message, false);
            UpdateButtons();
            try
            {
                await work();
            }
            catch (Exception x)
            {
                AppendLog(x.ToString());
                ShowStatus("Algo deu errado: " + x.Message, true);
            }
            finally
            {
                busy = false;
                if (!IsDisposed)
                {
                    UpdateButtons();
                    RefreshDevices();
                }
            }
        }

        void StartClicked()
        {
            // Double-click and the Enter key call this directly, so the button's enabled state is
            // checked again here.
            if (!startButton.Enabled) return;
            RunBusy("Conectando...", StartMirror);
        }

        /// <summary>
        /// There are two routes to a serial. IP mode and discovered Wi-Fi entries are parsed and
        /// connected through adb. Listed devices use their adb serial as it is. Every early return
        /// leaves its reason in the status line.
        /// </summary>
        async Task StartMirror()
        {
            var mode = settings.Mode;
            var entry = deviceList.SelectedItem as DeviceEntry;

            string serial;
            string name;
            if (mode == ConnectionMode.Ip || (entry != null && entry.Address != null))
            {
                HostAddress address;
                string error;
                if (!HostAddress.TryParse(mode == ConnectionMode.Ip ? ipBox.Text : entry.Address, out address, out error))
                {
                    ShowStatus(error, true);
                    return;
                }
                // A public internet address goes ahead only after the user says yes in the
                // warning.
                if (address.IsPublicInternet && !ConfirmPublicAddress(address))
                {
                    ShowStatus("Conexão cancelada.", false);
                    return;
                }

                serial = address.ToString();
                // adb.Connect returns null on success or an error text. In Wi-Fi mode the error
                // also mentions pairing, since a first connection from this PC needs it.
                string connectError = await Task.Run(() => adb.Connect(serial));
                if (connectError != null)
                {
                    ShowStatus(mode == ConnectionMode.Wifi
                        ? connectError + " Se for a primeira vez neste PC, use \"Parear com código\"." : connectError, true);
                    return;
                }
                // Only addresses typed in IP mode go into the recent list, not discovered Wi-Fi
                // entries.
                if (mode == ConnectionMode.Ip) RememberAddress(serial);

                var devices = await Task.Run(() => adb.Devices());
                var found = devices.FirstOrDefault(d => d.Serial == serial);
                name = found == null || found.Model.Length == 0 ? "Celular Android" : found.Model;
            }
            else if (entry == null)
            {
                ShowStatus("Nenhum celular encontrado ainda.", true);
                return;
            }
            else if (entry.Problem != null)
            {
                ShowStatus(entry.Problem, true);
                return;
            }
            else
            {
                serial = entry.Serial;
                name = entry.Title;
            }

            // Refuses a second active session for the same serial. Inactive, failed rows don't
            // block a restart.
            if (sessions.Keys.Any(s => s.IsActive && s.Request.Serial == serial))
            {
                ShowStatus("Este celular já está sendo espelhado.", false);
                return;
            }

            var request = CreateRequest(serial, name, mode);
            string message = "Espelhando " + name + ".";

            // SDK numbers are only trusted when positive. Below 30 (Android 10 or earlier) audio
            // capture is not available, so audio-only mode is refused and other requests mirror
            // video only. Below 33 the phone cannot keep playing sound at the same time.
            int sdk = await Task.Run(() => adb.SdkVersion(serial));
            if (sdk > 0 && sdk < 30)
            {
                if (request.Extras.AudioOnly)
                {
                    ShowStatus("Este celular tem Android 10 ou anterior, que não libera a captura de som.", true);
                    return;
                }
                message = "Espelhando só a imagem: o Android 10 ou anterior não libera a captura de som.";
            }
            else if (request.Extras.KeepPhoneAudio && sdk > 0 && sdk < 33)
            {
                // This changes only the request, because CreateRequest copied Extras, so the
                // user's saved choice stays as it was.
                request.Extras.KeepPhoneAudio = false;
                message = "O som vai sair só no PC: manter também no celular exige Android 13.";
            }

            // Limits are read again just before starting, so the H.265 check and the estimate use
            // current data. UpdateLimits has just stored the entry that the indexer reads below.
            await UpdateLimits(serial);
            UpdateEstimate();

            if (request.H265 && !request.Extras.AudioOnly)
            {
                // this. is needed because the local variable shares the field's name.
                var limits = this.limits[serial];
                if (limits != null && limits.LacksH265)
                {
                    request.H265 = false;
                    message += " Este celular não tem H.265 no chip, então a imagem vai em H.264.";
                }
            }

            StartSession(request);
            ShowStatus(message, false);
        }

        /// <summary>
        /// Copies the profile with Clone and copies the extras field by field. A running session is
        /// then unaffected by later UI changes, and changes StartMirror makes to the request never
        /// reach settings.
        /// </summary>
        MirrorRequest CreateRequest(string serial, string name, ConnectionMode mode)
        {
            var extras = settings.Extras;
            return new MirrorRequest
            {
                Serial = serial,
                DeviceName = name,
                Mode = mode,
                Quality = settings.ProfileFor(mode).Clone(),
                H265 = settings.H265,
                Extras = new ExtraOptions
                {
                    KeepPhoneAudio = extras.KeepPhoneAudio,
                    TurnScreenOff = extras.TurnScreenOff,
                    ViewOnly = extras.ViewOnly,
                    AudioOnly = extras.AudioOnly,
                    AlwaysOnTop = extras.AlwaysOnTop,
                    Fullscreen = extras.Fullscreen,
                    Record = extras.Record,
                },
                RecordFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Pelex"),
            };
        }

        /// <summary>
        /// The row is registered before Start, so a Changed event raised while starting finds it.
        /// If Start throws, the row is removed and the exception goes on to RunBusy's handler.
        /// </summary>
        void StartSession(MirrorRequest request)
        {
            var session = new MirrorSession(engine.ScrcpyPath, adb, request);
            // Indexed by ConnectionMode in the same order as the mode buttons.
            string[] modes = { "USB", "Wi-Fi", "IP" };
            var item = new ListViewItem(new[]
            {
                request.DeviceName, modes[(int)request.Mode], session.AudioDescription, session.Message,
            })
            { Tag = session };

            sessions.Add(session, item);
            sessionList.Items.Add(item);
            item.Selected = true;

            // OnUi posts both handlers onto the UI thread, so the session may raise these events
            // from any thread.
            session.Log += line => OnUi(() => AppendLog(line));
            session.Changed += s => OnUi(() => UpdateSession(s));

            try { session.Start(); }
            catch { RemoveSession(session); throw; }
        }

        /// <summary>
        /// Ignores sessions whose row is already gone. Stopped sessions lose their row. Failed ones
        /// stay in red so their message can be read until the user removes them.
        /// </summary>
        void UpdateSession(MirrorSession session)
        {
            ListViewItem item;
            if (!sessions.TryGetValue(session, out item)) return;

            if (session.State == SessionState.Stopped)
            {
                RemoveSession(session);
                ShowStatus("Espelhamento encerrado.", false);
                return;
            }

            // Sub-item 2 is the Som column and 3 is Situação, matching the column order built in
            // BuildFooter.
            item.SubItems[2].Text = session.AudioDescription;
            item.SubItems[3].Text = session.Message;
            item.ToolTipText = session.Message;

            bool failed = session.State == SessionState.Failed;
            item.ForeColor = failed ? Theme.Error : Theme.Text;
            if (failed || session.HasAudioProblem) ShowStatus(session.Message, true);
        }

        /// <summary>
        /// Assumes the session is still in the dictionary; the indexer throws otherwise.
        /// </summary>
        void RemoveSession(MirrorSession session)
        {
            sessionList.Items.Remove(sessions[session]);
            sessions.Remove(session);
            UpdateButtons();
        }

        void StopSelected()
        {
            // Iterates over a copy, because RemoveSession changes the selected items while the
            // loop runs.
            foreach (ListViewItem item in sessionList.SelectedItems.Cast<ListViewItem>().ToList())
            {
                var session = (MirrorSession)item.Tag;
                // Stopping runs on the thread pool. The row goes away later, when the session
                // reports Stopped through UpdateSession.
                if (session.IsActive) Task.Run(() => session.Stop());
                else RemoveSession(session);
            }
        }

        /// <summary>
        /// Uses the first ready cable device only. When none is ready, an unauthorized one leads to
        /// the unlock message instead of the connect-the-cable message.
        /// </summary>
        async Task EnableWifi()
        {
            var devices = await Task.Run(() => adb.Devices());
            var cable = devices.FirstOrDefault(d => !d.IsNetwork && d.IsReady);
            if (cable == null)
            {
                bool waiting = devices.Any(d => d.State == "unauthorized");
                ShowStatus(waiting
                    ? "Desbloqueie o celular e aceite o aviso de depuração."
                    : "Conecte o celular pelo cabo USB, com a Depuração USB ligada, e clique de novo.", true);
                return;
            }

            string address = null;
            string error = await Task.Run(() => adb.EnableWifiFromUsb(cable.Serial, out address));
            if (error != null) { ShowStatus(error, true); return; }

            // In IP mode the phone's new address is put straight into the box, ready for Espelhar.
            if (settings.Mode == ConnectionMode.Ip) ipBox.Text = address;
            ShowStatus("Pronto em " + address + ". Pode tirar o cabo. Isso vale até o celular ser reiniciado.", false);
        }

        /// <summary>
        /// Pre-fills the dialog with the address of the first pairing service discovered, if there
        /// is one.
        /// </summary>
        void PairClicked()
        {
            if (busy || adb == null) return;

            var discovered = services.FirstOrDefault(s => s.Type == "_adb-tls-pairing._tcp");
            using (var dialog = new PairDialog(discovered == null ? null : discovered.Address))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Address and code are copied out because the dialog is disposed at the end of the
                // using block, while the pairing work goes on after it.
                string address = dialog.PairAddress;
                string code = dialog.PairCode;
                RunBusy("Pareando...", async () =>
                {
                    string error = await Task.Run(() => adb.Pair(address, code));
                    // Resetting tick means the refresh that RunBusy starts afterwards searches the
                    // network at once, so the newly paired phone can appear sooner.
                    tick = 0;
                    ShowStatus(error ?? "Pareado. O celular deve aparecer na lista em alguns segundos.", error != null);
                });
            }
        }

        /// <summary>
        /// Only connected entries have a Serial; discovered-only entries have nothing to
        /// disconnect. Matching sessions stop first, then network mode is turned off, both on one
        /// pool thread and in that order.
        /// </summary>
        async Task DisconnectSelected()
        {
            var entry = deviceList.SelectedItem as DeviceEntry;
            if (entry == null || entry.Serial == null) return;

            var active = sessions.Keys.Where(s => s.IsActive && s.Request.Serial == entry.Serial).ToList();
            await Task.Run(() =>
            {
                foreach (var session in active) session.Stop();
                adb.DisableNetwork(entry.Serial);
            });
            ShowStatus("Celular desconectado.", false);
        }

        /// <summary>
        /// Button2, No, is the default, so pressing Enter does not accept the connection.
        /// </summary>
        bool ConfirmPublicAddress(HostAddress address)
        {
            return MessageBox.Show(this,
                address.Host + " é um endereço da internet aberta.\n\n" +
                "Para isso funcionar, a porta de depuração do celular precisa estar exposta na internet, " +
                "e a conexão não é criptografada. Outras pessoas podem tentar controlar o celular.\n\n" +
                "O recomendado é usar uma VPN, como o Tailscale, e digitar o IP que ela mostra.\n\n" +
                "Conectar mesmo assim?",
                "Conexão sem proteção", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// The recent list is rebuilt from settings, which decide its order and size. Text is set
        /// after that so the box still shows the address just used.
        /// </summary>
        void RememberAddress(string address)
        {
            settings.Remember(address);
            ipBox.Items.Clear();
            ipBox.Items.AddRange(settings.RecentAddresses.ToArray());
            ipBox.Text = address;
        }

        /// <summary>
        /// Start needs the engine, no busy work, and either IP mode or a selected row. Rows with a
        /// problem still enable it so StartMirror can explain the problem. Disconnect also needs a
        /// serial.
        /// </summary>
        void UpdateButtons()
        {
            bool ready = adb != null && !busy;
            var entry = deviceList.SelectedItem as DeviceEntry;

            startButton.Enabled = ready && (settings.Mode == ConnectionMode.Ip || entry != null);
            startButton.BackColor = startButton.Enabled ? Theme.Accent : Theme.Border;
            startButton.FlatAppearance.BorderColor = startButton.BackColor;
            enableWifiButton.Enabled = pairButton.Enabled = ready;
            disconnectButton.Enabled = ready && entry != null && entry.Serial != null;
            stopButton.Enabled = sessionList.SelectedItems.Count > 0;

            emptyList.Visible = deviceList.Items.Count == 0;
            emptyList.Text = adb == null ? "Baixe o motor de captura para começar."
                : settings.Mode == ConnectionMode.Usb ? "Nenhum celular no cabo. A lista atualiza sozinha."
                : "Nenhum celular na rede ainda. A lista atualiza sozinha.";
        }

        void ShowStatus(string text, bool error)
        {
            status.Text = text;
            status.ForeColor = error ? Theme.Error : Theme.Muted;
        }

        /// <summary>
        /// Example: at 200,001 characters the first 100,000 are dropped, leaving the newest 100,001
        /// before the new line is added.
        /// </summary>
        void AppendLog(string line)
        {
            if (log.TextLength > MaxLogLength) log.Text = log.Text.Substring(100000);
            log.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// Posts the action to the UI thread. InvalidOperationException is ignored for the case
        /// where the handle is destroyed between the check and BeginInvoke.
        /// </summary>
        void OnUi(Action action)
        {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Base handlers run first and may cancel the close; nothing is torn down if they do.
            base.OnFormClosing(e);
            if (e.Cancel) return;

            refreshTimer.Stop();
            updateTimer.Stop();
            if (fpsDisplay != null) fpsDisplay.Dispose();
            // Settings are saved only here. IO and access errors are ignored so the app can still
            // close.
            try { settings.Save(dataFolder); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // The window hides while sessions stop. All stops run in parallel with a combined 6000
            // ms limit, and adb shuts down after that.
            Hide();
            var stopping = sessions.Keys.Where(s => s.IsActive)
                .Select(s => Task.Run(() => s.Stop())).ToArray();
            Task.WaitAll(stopping, 6000);
            if (adb != null) adb.Shutdown();
        }

        // ---------------------------------------------------------------- Layout

        void BuildLayout()
        {
            // DPI scaling from a 96-dpi design base. The header, banner and mode rows take their
            // natural height, and the body and footer split the rest 71/29.
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Pelex";
            Font = Theme.Body;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(960, 670);
            MinimumSize = new Size(900, 705);
            Padding = new Padding(18, 14, 18, 16);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            var rows = Theme.Stack();
            rows.AutoSize = false;

            Theme.AddRow(rows, BuildHeader(), SizeType.AutoSize, 0);
            Theme.AddRow(rows, BuildBanner(), SizeType.AutoSize, 0);
            Theme.AddRow(rows, BuildModes(), SizeType.AutoSize, 0);
            Theme.AddRow(rows, BuildBody(), SizeType.Percent, 71);
            Theme.AddRow(rows, BuildFooter(), SizeType.Percent, 29);
            Controls.Add(rows);
            ResumeLayout(true);
        }

        Control BuildHeader()
        {
            // Five columns: logo, title, engine label, update button, settings button. The title
            // column at 100 percent pushes the last three to the right edge.
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 5, Margin = new Padding(0, 0, 0, 10),
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 3; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // The logo is read from the embedded resource named Pelex.logo.png.
            var image = new Bitmap(typeof(MainForm).Assembly.GetManifestResourceStream("Pelex.logo.png"));
            var logo = new PictureBox
            {
                Image = image,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(38, 38),
                Margin = new Padding(0, 0, 10, 0),
            };
            var title = Theme.Label("Pelex", Theme.Title, Theme.Text);
            title.Anchor = AnchorStyles.Left;
            title.Margin = Padding.Empty;

            grid.Controls.Add(logo, 0, 0);
            grid.Controls.Add(title, 1, 0);

            engineLabel.Anchor = AnchorStyles.Right;
            grid.Controls.Add(engineLabel, 2, 0);

            updateButton.Anchor = AnchorStyles.Right;
            updateButton.Margin = new Padding(12, 0, 0, 0);
            updateButton.Padding = new Padding(10, 2, 10, 2);
            updateButton.Visible = false;
            updateButton.Click += delegate { ShowUpdate(); };
            grid.Controls.Add(updateButton, 3, 0);

            var settingsButton = Theme.Button("Configurações", false);
            settingsButton.Anchor = AnchorStyles.Right;
            settingsButton.Margin = new Padding(12, 0, 0, 0);
            settingsButton.Click += delegate { SettingsClicked(); };
            grid.Controls.Add(settingsButton, 4, 0);
            return grid;
        }

        /// <summary>
        /// Hidden at first. ConnectEngine shows it only while the engine is missing.
        /// </summary>
        Control BuildBanner()
        {
            banner.Dock = DockStyle.Fill;
            banner.AutoSize = true;
            banner.ColumnCount = 2;
            banner.BackColor = Theme.Notice;
            banner.Padding = new Padding(12, 8, 4, 8);
            banner.Margin = new Padding(0, 0, 0, 12);
            banner.Visible = false;
            banner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            banner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bannerText.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            banner.Controls.Add(bannerText, 0, 0);
            banner.Controls.Add(installButton, 1, 0);
            installButton.Click += delegate { InstallEngine(); };
            return banner;
        }

        Control BuildModes()
        {
            string[] names = { "Cabo USB", "Wi-Fi", "Por IP" };
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, Margin = new Padding(0, 0, 0, 12),
            };
            for (int i = 0; i < names.Length; i++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
                // Tag turns the loop index into ConnectionMode, so the order of names must match
                // the enum. The outer buttons get no outside margin, and the gaps between buttons
                // are 5 + 5 px.
                var button = new RadioButton
                {
                    Text = names[i],
                    Tag = (ConnectionMode)i,
                    Appearance = Appearance.Button,
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = Theme.Strong,
                    BackColor = Theme.Card,
                    Dock = DockStyle.Fill,
                    Height = 42,
                    Margin = new Padding(i == 0 ? 0 : 5, 0, i == 2 ? 0 : 5, 0),
                };
                button.FlatAppearance.CheckedBackColor = Theme.AccentSoft;
                button.FlatAppearance.BorderColor = Theme.Border;
                button.CheckedChanged += ModeChanged;
                modeButtons[i] = button;
                grid.Controls.Add(button, i, 0);
            }
            return grid;
        }

        Control BuildBody()
        {
            var grid = TwoColumns(new Padding(0, 0, 0, 12));
            grid.Controls.Add(BuildConnectionCard(), 0, 0);
            grid.Controls.Add(BuildQualityCard(), 1, 0);
            return grid;
        }

        Control BuildConnectionCard()
        {
            hint.Dock = DockStyle.Fill;
            hint.Margin = new Padding(0, 0, 0, 10);

            deviceList.Dock = DockStyle.Fill;
            deviceList.BorderStyle = BorderStyle.FixedSingle;
            deviceList.IntegralHeight = false;
            deviceList.DrawMode = DrawMode.OwnerDrawFixed;
            // Two text lines plus 14 px: DrawDevice puts 6 px above the title, which leaves 8 px
            // below the detail line.
            deviceList.ItemHeight = Theme.Strong.Height + Theme.Small.Height + 14;
            deviceList.AccessibleName = "Celulares encontrados";
            deviceList.DrawItem += DrawDevice;
            emptyList.Dock = DockStyle.Fill;
            emptyList.TextAlign = ContentAlignment.MiddleCenter;
            emptyList.ForeColor = Theme.Muted;
            // The empty-list message is a child of the list, so it covers the list's area.
            deviceList.Controls.Add(emptyList);
            deviceList.DoubleClick += delegate { StartClicked(); };
            // Changing the selection updates the buttons and reads the new phone's limits for the
            // estimate.
            deviceList.SelectedIndexChanged += delegate { UpdateButtons(); ReadLimits(); };

            ipBox.AccessibleName = "IP do celular";
            ipBox.Items.AddRange(settings.RecentAddresses.ToArray());
            if (ipBox.Items.Count > 0) ipBox.SelectedIndex = 0;
            ipBox.KeyDown += delegate (object s, KeyEventArgs e)
            {
                // SuppressKeyPress keeps Enter from reaching the box as a key press.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; StartClicked(); }
            };

            var ipHelp = Theme.Label("Exemplos: 192.168.0.15 ou 100.101.102.103:5555", Theme.Small, Theme.Muted);
            ipHelp.Margin = new Padding(0, 4, 0, 0);
            Theme.AddRow(ipPanel, Theme.Label("IP do celular (porta opcional)", Theme.Body, Theme.Text), SizeType.AutoSize, 0);
            Theme.AddRow(ipPanel, ipBox, SizeType.AutoSize, 0);
            Theme.AddRow(ipPanel, ipHelp, SizeType.AutoSize, 0);

            var panel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            ipPanel.Dock = DockStyle.Top;
            panel.Controls.Add(deviceList);
            panel.Controls.Add(ipPanel);

            var tools = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 10, 0, 10),
            };
            tools.Controls.AddRange(new Control[] { enableWifiButton, pairButton, disconnectButton });
            enableWifiButton.Click += delegate { RunBusy("Ligando o modo de rede no celular...", EnableWifi); };
            pairButton.Click += delegate { PairClicked(); };
            disconnectButton.Click += delegate { RunBusy("Desconectando...", DisconnectSelected); };

            startButton.Dock = DockStyle.Fill;
            startButton.Margin = Padding.Empty;
            startButton.Click += delegate { StartClicked(); };
            status.Dock = DockStyle.Fill;
            status.Margin = new Padding(0, 10, 0, 0);

            var stack = Theme.Stack();
            stack.AutoSize = false;
            Theme.AddRow(stack, Theme.Label("Conexão", Theme.Strong, Theme.Text), SizeType.AutoSize, 0);
            Theme.AddRow(stack, hint, SizeType.AutoSize, 0);
            Theme.AddRow(stack, panel, SizeType.Percent, 100);
            Theme.AddRow(stack, tools, SizeType.AutoSize, 0);
            Theme.AddRow(stack, startButton, SizeType.AutoSize, 0);
            Theme.AddRow(stack, status, SizeType.AutoSize, 0);
            return Card(stack, new Padding(0, 0, 6, 0));
        }

        Control BuildQualityCard()
        {
            // The handlers are attached now, but the boxes get their values later in ApplyMode,
            // where loadingProfile stops these saves.
            audioBox.SelectedIndexChanged += delegate { SaveProfile(); };
            latencyBox.SelectedIndexChanged += delegate { SaveProfile(); };
            videoBox.SelectedIndexChanged += delegate { SaveProfile(); };
            fpsBox.SelectedIndexChanged += delegate { SaveProfile(); };
            tips.SetToolTip(fpsBox, "É o máximo. A taxa real depende da tela do celular, do monitor do PC e do que está passando na tela.");

            var stack = Theme.Stack();
            stack.AutoSize = false;
            Theme.AddRow(stack, Theme.Label("Som e imagem", Theme.Strong, Theme.Text), SizeType.AutoSize, 0);
            AddChoice(stack, "Qualidade do som", audioBox);
            AddChoice(stack, "Prioridade", latencyBox);

            var left = Theme.Stack();
            var right = Theme.Stack();
            left.Margin = new Padding(0, 0, 10, 0);
            AddChoice(left, "Qualidade da imagem", videoBox);
            AddChoice(right, "Quadros por segundo", fpsBox);
            var pair = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = Padding.Empty };
            pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            pair.Controls.Add(left, 0, 0);
            pair.Controls.Add(right, 1, 0);
            Theme.AddRow(stack, pair, SizeType.AutoSize, 0);

            estimate.Dock = DockStyle.Fill;
            estimate.Margin = new Padding(0, 0, 0, 10);
            Theme.AddRow(stack, estimate, SizeType.AutoSize, 0);

            // Each checkbox writes straight into the shared Extras object. New sessions pick up
            // the change through CreateRequest's copy.
            var extras = settings.Extras;
            var checks = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = Padding.Empty };
            checks.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            checks.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            AddCheck(checks, "Som também no celular",
                "Toca nos dois ao mesmo tempo. Exige Android 13, e alguns aplicativos não permitem.",
                extras.KeepPhoneAudio, v => extras.KeepPhoneAudio = v);
            AddCheck(checks, "Só som, sem imagem", "Usa o PC como caixa de som do celular.",
                extras.AudioOnly, v => extras.AudioOnly = v);
            AddCheck(checks, "Só assistir", "O mouse e o teclado do PC não controlam o celular.",
                extras.ViewOnly, v => extras.ViewOnly = v);
            AddCheck(checks, "Apagar tela do celular", "A imagem continua no PC e o celular economiza bateria.",
                extras.TurnScreenOff, v => extras.TurnScreenOff = v);
            AddCheck(checks, "Janela sempre visível", "Mantém o celular por cima das outras janelas.",
                extras.AlwaysOnTop, v => extras.AlwaysOnTop = v);
            AddCheck(checks, "Abrir em tela cheia", "Aperte F11 para entrar ou sair da tela cheia.",
                extras.Fullscreen, v => extras.Fullscreen = v);
            AddCheck(checks, "Gravar em Vídeos", "Salva som e imagem em Vídeos\\Pelex.",
                extras.Record, v => extras.Record = v);
            fpsCheck = AddCheck(checks, "Contador de fps (Ctrl + \")",
                "Mostra a taxa real sobre a imagem. O atalho funciona com a janela do celular em foco.",
                settings.ShowFps, ShowFps);
            Theme.AddRow(stack, checks, SizeType.AutoSize, 0);

            // An empty row takes all spare height, so the rows above stay at the top of the card.
            Theme.AddRow(stack, new Panel { Margin = Padding.Empty, Height = 0 }, SizeType.Percent, 100);

            return Card(stack, new Padding(6, 0, 0, 0));
        }

        Control BuildFooter()
        {
            sessionList.Dock = DockStyle.Fill;
            sessionList.View = View.Details;
            sessionList.FullRowSelect = true;
            sessionList.MultiSelect = false;
            sessionList.HideSelection = false;
            sessionList.BorderStyle = BorderStyle.None;
            sessionList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            sessionList.ShowItemToolTips = true;
            sessionList.AccessibleName = "Celulares sendo espelhados";
            sessionList.Columns.Add("Celular", 105);
            sessionList.Columns.Add("Conexão", 65);
            sessionList.Columns.Add("Som", 125);
            sessionList.Columns.Add("Situação", 150);
            // The first three columns keep their width and the last fills the rest. Example: a 500
            // px client width minus 105 + 65 + 125 and 2 gives 203, never less than 80.
            sessionList.Resize += delegate
            {
                int fixedWidth = sessionList.Columns[0].Width + sessionList.Columns[1].Width + sessionList.Columns[2].Width;
                sessionList.Columns[3].Width = Math.Max(80, sessionList.ClientSize.Width - fixedWidth - 2);
            };
            sessionList.SelectedIndexChanged += delegate { UpdateButtons(); };
            stopButton.Margin = new Padding(0, 8, 0, 0);
            // StopSelected works on the selected row. MultiSelect is off, so that is at most one.
            stopButton.Click += delegate { StopSelected(); };

            var left = Theme.Stack();
            left.AutoSize = false;
            Theme.AddRow(left, Theme.Label("Espelhando agora", Theme.Strong, Theme.Text), SizeType.AutoSize, 0);
            Theme.AddRow(left, sessionList, SizeType.Percent, 100);
            Theme.AddRow(left, stopButton, SizeType.AutoSize, 0);

            log.Dock = DockStyle.Fill;
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.BorderStyle = BorderStyle.None;
            log.BackColor = Theme.Card;
            log.ForeColor = Theme.Muted;
            log.Font = new Font("Consolas", 8.5f);
            log.AccessibleName = "Detalhes técnicos";

            var right = Theme.Stack();
            right.AutoSize = false;
            Theme.AddRow(right, Theme.Label("Detalhes técnicos", Theme.Strong, Theme.Text), SizeType.AutoSize, 0);
            Theme.AddRow(right, log, SizeType.Percent, 100);

            var grid = TwoColumns(Padding.Empty);
            grid.Controls.Add(Card(left, new Padding(0, 0, 6, 0)), 0, 0);
            grid.Controls.Add(Card(right, new Padding(6, 0, 0, 0)), 1, 0);
            return grid;
        }

        /// <summary>
        /// Shared by the body and footer, so their 54/46 column split lines up.
        /// </summary>
        static TableLayoutPanel TwoColumns(Padding margin)
        {
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = margin };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            return grid;
        }

        static Control Card(Control content, Padding margin)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Card,
                Padding = new Padding(14, 12, 14, 12),
                Margin = margin,
            };
            panel.Controls.Add(content);
            return panel;
        }

        /// <summary>
        /// DropDownList stops free typing, so SelectedIndex can be cast straight to the matching
        /// enum.
        /// </summary>
        static ComboBox Choice(params string[] items)
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8) };
            box.Items.AddRange(items);
            return box;
        }

        static void AddChoice(TableLayoutPanel stack, string label, ComboBox box)
        {
            box.AccessibleName = label;
            Theme.AddRow(stack, Theme.Label(label, Theme.Body, Theme.Text), SizeType.AutoSize, 0);
            Theme.AddRow(stack, box, SizeType.AutoSize, 0);
        }

        /// <summary>
        /// Stores the new value, then redraws the estimate, because audio-only also enables or
        /// disables the video boxes.
        /// </summary>
        CheckBox AddCheck(TableLayoutPanel grid, string text, string tip, bool value, Action<bool> set)
        {
            var box = new CheckBox
            {
                Text = text,
                Checked = value,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2),
            };
            box.CheckedChanged += delegate { set(box.Checked); UpdateEstimate(); };
            tips.SetToolTip(box, tip);
            grid.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Owner-drawn rows: the title is in bold text and the detail line below it turns red when
        /// the entry has a Problem. Index -1 comes with an empty list and draws nothing.
        /// </summary>
        void DrawDevice(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            var entry = (DeviceEntry)deviceList.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var brush = new SolidBrush(selected ? Theme.AccentSoft : Theme.Card)) e.Graphics.FillRectangle(brush, e.Bounds);

            var title = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 6, e.Bounds.Width - 20, Theme.Strong.Height);
            var detail = new Rectangle(title.X, title.Bottom, title.Width, Theme.Small.Height);
            TextRenderer.DrawText(e.Graphics, entry.Title, Theme.Strong, title, Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(e.Graphics, entry.Detail, Theme.Small, detail,
                entry.Problem == null ? Theme.Muted : Theme.Error,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            e.DrawFocusRectangle();
        }

        // --------------------------------------------------------------- Inner types

        sealed class DeviceEntry
        {
            public string Serial;
            /// <summary>
            /// Set only for phones discovered on the network but not connected yet; Serial stays
            /// null for them.
            /// </summary>
            public string Address;
            public string Title;
            public string Detail;
            public string Problem;

            public string Key
            {
                // Identifies the phone across refreshes: its serial when adb knows it, otherwise
                // its network address.
                get { return Serial ?? Address; }
            }

            /// <summary>
            /// Compares the key and every displayed field, so ShowDevices rebuilds the list only
            /// when something on screen would change.
            /// </summary>
            public bool SameAs(DeviceEntry o)
            {
                return Key == o.Key && Title == o.Title && Detail == o.Detail && Problem == o.Problem;
            }
        }
    }
}

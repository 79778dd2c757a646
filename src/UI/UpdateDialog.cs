/*
 * Presents an available update with the release notes of each listed version, and runs the install
 * when asked. Install starts Updater.InstallAsync with a progress callback and a cancellation
 * source held in installing. While that field is set, any attempt to close the form, including the
 * relabeled cancel button, is refused and turned into a cancellation request. A completed install
 * gives OK and a cancelled one gives Cancel; any other failure keeps the dialog open with the
 * error and a retry button.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Pelex.Core;

namespace Pelex.UI
{
    internal sealed class UpdateDialog : Form
    {
        private readonly Updater updater;
        private readonly Release latest;
        private readonly Label status;
        private readonly Button update = Theme.Button("Atualizar agora", true);
        private readonly Button later = Theme.Button("Depois", false);
        private readonly Button openSite = Theme.Button("Abrir o site", false);
        /// <summary>
        /// Non-null only while an install is running; OnFormClosing relies on it to tell a download
        /// in progress from an idle dialog.
        /// </summary>
        private CancellationTokenSource installing;

        public UpdateDialog(Updater updater, System.Collections.Generic.List<Release> releases, bool mirroring)
        {
            this.updater = updater;
            // The first release is the one offered and installed, so the list must be non-empty
            // with that version first; an empty list throws here.
            latest = releases[0];

            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Atualização do Pelex";
            Font = Theme.Body;
            BackColor = Theme.Card;
            ForeColor = Theme.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(470, 360);
            Padding = new Padding(18);

            later.DialogResult = DialogResult.Cancel;
            update.Click += (_, __) => Install();
            // Mono's shell execute never hands an address on to xdg-open, so off Windows it is
            // called by name.
            openSite.Click += (_, __) => {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) System.Diagnostics.Process.Start("https://pelex.example/#versoes");
                else System.Diagnostics.Process.Start("xdg-open", "https://pelex.example/#versoes");
            };
            // The site button stays hidden until an install fails.
            openSite.Visible = false;
            update.Anchor = later.Anchor = openSite.Anchor = AnchorStyles.Left;

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
            buttons.Controls.AddRange(new Control[] { update, later, openSite });

            // Until an install starts, the status line warns that the app restarts, and adds that
            // the current transmission will end when mirroring is true.
            status = Theme.Label("O Pelex fecha e abre de novo, com as suas configurações." + (mirroring ? " A transmissão em andamento será encerrada." : ""), Theme.Small, Theme.Muted);
            status.Dock = DockStyle.Fill;

            var frame = Theme.Stack();
            // Turning off auto-size keeps the frame at the fixed client size, so the notes row,
            // the only one sized by percent, takes all the height the other rows leave.
            frame.AutoSize = false;
            Theme.AddRow(frame, Theme.Label("Pelex " + latest.Name + " disponível", Theme.Title, Theme.Text), SizeType.AutoSize, 0);
            var intro = Theme.Label("Você está usando a versão " + updater.CurrentName + ". Veja o que mudou:", Theme.Body, Theme.Muted);
            intro.Margin = new Padding(0, 0, 0, 10);
            Theme.AddRow(frame, intro, SizeType.AutoSize, 0);
            Theme.AddRow(frame, BuildNews(releases), SizeType.Percent, 100);
            Theme.AddRow(frame, status, SizeType.AutoSize, 0);
            Theme.AddRow(frame, buttons, SizeType.AutoSize, 0);
            Controls.Add(frame);

            AcceptButton = update;
            CancelButton = later;
            ActiveControl = update;
        }

        private static Control BuildNews(System.Collections.Generic.List<Release> releases)
        {
            var list = Theme.Stack();
            // Docking to the top lets the list grow to its full height inside the scrolling
            // container, instead of being squeezed to fit.
            list.Dock = DockStyle.Top;
            list.Padding = new Padding(12, 10, 12, 6);
            foreach (var release in releases) {
                // An empty date leaves only the version name in the heading.
                var heading = Theme.Label("Versão " + release.Name + (release.Date == "" ? "" : ", de " + release.Date), Theme.Strong, Theme.Text);
                Theme.AddRow(list, heading, SizeType.AutoSize, 0);
                foreach (var note in release.News) {
                    var point = Theme.Label("• " + note, Theme.Body, Theme.Text);
                    point.Dock = DockStyle.Fill;
                    Theme.AddRow(list, point, SizeType.AutoSize, 0);
                }
                // The last row of each release gets a larger bottom margin to separate it from the
                // next release; when a release has no notes, that row is the heading itself.
                list.GetControlFromPosition(0, list.RowCount - 1).Margin = new Padding(0, 0, 0, 12);
            }
            var container = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background, Margin = new Padding(0, 0, 0, 10) };
            container.Controls.Add(list);
            return container;
        }

        private async void Install()
        {
            // A new source is made for every attempt, because the finally block disposes the
            // previous one.
            installing = new CancellationTokenSource();
            update.Enabled = openSite.Visible = false;
            // The later button keeps its Cancel result, so pressing it now triggers OnFormClosing,
            // which cancels the download instead of closing.
            later.Text = "Cancelar";
            ShowStatus("Baixando a versão " + latest.Name + "...", false);
            var result = DialogResult.None;
            try {
                await updater.InstallAsync(latest, percent => ShowStatus("Baixando a versão " + latest.Name + "... " + percent + "%", false), installing.Token);
                result = DialogResult.OK;
            } catch (OperationCanceledException) {
                // Reached when the install ends by cancellation, which closes the dialog with
                // Cancel.
                result = DialogResult.Cancel;
            } catch (Exception failure) {
                // Network errors get a fixed hint; any other failure shows its own message.
                ShowStatus(failure is System.Net.WebException ? "Não foi possível baixar. Confira a internet e tente de novo." : failure.Message, true);
                update.Text = "Tentar de novo";
                later.Text = "Depois";
                update.Enabled = openSite.Visible = true;
            } finally {
                // Clearing the field lets the next close request go through.
                installing.Dispose();
                installing = null;
            }
            // Set once installing is cleared: Mono closes the form at once, and OnFormClosing
            // refuses to close while an install runs.
            if (result != DialogResult.None) DialogResult = result;
        }

        private void ShowStatus(string text, bool error)
        {
            status.Text = text;
            status.ForeColor = error ? Theme.Error : Theme.Muted;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Refuses the close and signals the running install to stop; the form closes later
            // only if the install ends by cancellation.
            if (installing != null) { installing.Cancel(); e.Cancel = true; }
            base.OnFormClosing(e);
        }
    }
}

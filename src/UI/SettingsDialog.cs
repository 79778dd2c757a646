/*
 * Offers a choice between H.264 and H.265 video as two radio buttons, starting from the caller's
 * current choice. Saving or cancelling only sets the dialog result. The caller reads H265
 * afterwards, and it reflects whichever button is checked at that moment.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pelex.UI
{
    internal sealed class SettingsDialog : Form
    {
        /// <summary>
        /// Read live from the radio button, so it reports the on-screen selection even after a
        /// cancel; only the dialog result tells whether it was saved.
        /// </summary>
        public bool H265 { get { return h265.Checked; } }

        /// <summary>
        /// Both buttons sit in the same layout panel, so checking one clears the other and exactly
        /// one stays selected once the constructor has run.
        /// </summary>
        private readonly RadioButton h264 = Option("H.264 (recomendado)");
        private readonly RadioButton h265 = Option("H.265");

        public SettingsDialog(bool useH265)
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Configurações";
            Font = Theme.Body;
            BackColor = Theme.Card;
            ForeColor = Theme.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(430, 246);
            Padding = new Padding(18);

            var save = Theme.Button("Salvar", true);
            var cancel = Theme.Button("Cancelar", false);
            // Save needs no validation, because a format is always selected, so it closes the
            // dialog directly.
            save.DialogResult = DialogResult.OK;
            cancel.DialogResult = DialogResult.Cancel;

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0) };
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);

            var stack = Theme.Stack();
            Theme.AddRow(stack, Theme.Label("Formato da imagem", Theme.Strong, Theme.Text), SizeType.AutoSize, 0);
            Theme.AddRow(stack, h264, SizeType.AutoSize, 0);
            Theme.AddRow(stack, Detail("Funciona em mais celulares e é mais leve para o PC."), SizeType.AutoSize, 0);
            Theme.AddRow(stack, h265, SizeType.AutoSize, 0);
            Theme.AddRow(stack, Detail("Pode deixar a imagem mais nítida com os mesmos dados, mas exige mais do PC. Se o celular não aceitar, o Pelex usa H.264."), SizeType.AutoSize, 0);
            Theme.AddRow(stack, Theme.Label("Vale a partir do próximo espelhamento.", Theme.Small, Theme.Muted), SizeType.AutoSize, 0);
            Theme.AddRow(stack, buttons, SizeType.AutoSize, 0);
            Controls.Add(stack);
            AcceptButton = save;
            CancelButton = cancel;

            (useH265 ? h265 : h264).Checked = true;
            // The checked option also gets the initial focus; false selects H.264.
            ActiveControl = useH265 ? h265 : h264;
        }

        private static RadioButton Option(string text)
        {
            return new RadioButton { Text = text, AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        }

        private static Label Detail(string text)
        {
            var label = Theme.Label(text, Theme.Small, Theme.Muted);
            label.Dock = DockStyle.Fill;
            // The left margin of 18 indents each description under its option.
            label.Margin = new Padding(18, 0, 0, 10);
            return label;
        }
    }
}

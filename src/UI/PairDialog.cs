/*
 * Shows a modal form that collects a Wi-Fi pairing address with its port and a six-digit code, and
 * closes with OK only once both pass validation. The pair button calls Accept, which checks the
 * address with HostAddress.TryParse, then checks that the port was typed, then checks the code.
 * The first failure is written to the error label and the dialog stays open. On success, the
 * normalized address and the trimmed code are exposed through PairAddress and PairCode, for the
 * caller to read after ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Pelex.Core;

namespace Pelex.UI
{
    internal sealed class PairDialog : Form
    {
        /// <summary>
        /// Both stay null unless Accept succeeds, so they are meaningful only when the dialog
        /// result is OK.
        /// </summary>
        public string PairAddress { get; private set; }
        public string PairCode { get; private set; }

        private readonly TextBox address = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };
        /// <summary>
        /// MaxLength stops typing at six characters, but Accept still checks that all six are
        /// digits.
        /// </summary>
        private readonly TextBox code = new TextBox { Dock = DockStyle.Fill, MaxLength = 6, Margin = new Padding(0, 0, 0, 10) };
        private readonly Label error = Theme.Label(" ", Theme.Small, Theme.Error);

        public PairDialog(string suggestedAddress)
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Parear com código";
            Font = Theme.Body;
            BackColor = Theme.Card;
            ForeColor = Theme.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(430, 310);
            Padding = new Padding(18);

            var pair = Theme.Button("Parear", true);
            var cancel = Theme.Button("Cancelar", false);
            cancel.DialogResult = DialogResult.Cancel;
            // Unlike cancel, the pair button has no DialogResult of its own, so a click never
            // closes the dialog unless Accept sets OK.
            pair.Click += (_, __) => Accept();

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
            buttons.Controls.Add(pair);
            buttons.Controls.Add(cancel);

            var intro = Theme.Label("No celular, abra Configurações > Opções do desenvolvedor > Depuração por Wi-Fi e toque em \"Parear o dispositivo com um código\". Deixe essa tela aberta e copie os dados abaixo.", Theme.Body, Theme.Muted);
            intro.Dock = DockStyle.Fill;
            intro.Margin = new Padding(0, 0, 0, 12);

            var stack = Theme.Stack();
            Theme.AddRow(stack, intro, SizeType.AutoSize, 0);
            Theme.AddRow(stack, Theme.Label("Endereço IP e porta", Theme.Body, Theme.Text), SizeType.AutoSize, 0);
            Theme.AddRow(stack, address, SizeType.AutoSize, 0);
            Theme.AddRow(stack, Theme.Label("Código de 6 dígitos", Theme.Body, Theme.Text), SizeType.AutoSize, 0);
            Theme.AddRow(stack, code, SizeType.AutoSize, 0);
            Theme.AddRow(stack, error, SizeType.AutoSize, 0);
            Theme.AddRow(stack, buttons, SizeType.AutoSize, 0);
            Controls.Add(stack);
            AcceptButton = pair;
            CancelButton = cancel;

            address.Text = suggestedAddress ?? "";
            // When an address is already filled in, focus starts on the code field.
            if (address.TextLength > 0) ActiveControl = code;
        }

        private void Accept()
        {
            HostAddress parsed; string reason;
            var text = address.Text.Trim();

            if (!HostAddress.TryParse(text, out parsed, out reason)) { error.Text = reason; return; }
            if (!text.EndsWith(":" + parsed.Port)) { error.Text = "Inclua a porta mostrada no celular, depois dos dois-pontos."; return; }
            if (!Regex.IsMatch(code.Text.Trim(), "^[0-9]{6}$")) { error.Text = "O código tem 6 dígitos."; return; }

            // The parsed form is stored, not the raw text the user typed.
            PairAddress = parsed.ToString();
            PairCode = code.Text.Trim();
            DialogResult = DialogResult.OK;
        }
    }
}

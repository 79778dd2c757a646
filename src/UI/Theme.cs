/*
 * Holds the shared colors and fonts, and builds the labels, buttons and one-column layout panels
 * that the dialogs assemble into their forms. A dialog gets a panel from Stack, then appends
 * controls with AddRow one row at a time, from top to bottom.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pelex.UI
{
    internal static class Theme
    {
        public static readonly Color Background = Color.FromArgb(243, 245, 247);
        public static readonly Color Card = Color.White;
        public static readonly Color Text = Color.FromArgb(28, 33, 40);
        public static readonly Color Muted = Color.FromArgb(92, 102, 115);
        public static readonly Color Accent = Color.FromArgb(14, 116, 110);
        public static readonly Color AccentSoft = Color.FromArgb(222, 241, 239);
        public static readonly Color Border = Color.FromArgb(208, 214, 221);
        public static readonly Color Error = Color.FromArgb(176, 42, 42);
        public static readonly Color Notice = Color.FromArgb(255, 244, 214);

        /// <summary>
        /// These fonts are created once and shared by every control that uses them, so no form may
        /// dispose them; disposing one would break every control still using it.
        /// </summary>
        public static readonly Font Body = new Font("Segoe UI", 9.5F);
        public static readonly Font Small = new Font("Segoe UI", 8.5F);
        public static readonly Font Strong = new Font("Segoe UI Semibold", 10F);
        public static readonly Font Title = new Font("Segoe UI Semibold", 16F);

        public static Label Label(string text, Font font, Color color)
        {
            // UseMnemonic fica desligado: sem isso, um "&" vira atalho e corta o rotulo.
            return new Label { Text = text, Font = font, ForeColor = color, AutoSize = true, Margin = new Padding(0, 0, 0, 4), UseMnemonic = false };
        }

        /// <summary>
        /// Primary buttons get the accent fill, white text, the bolder font and wider padding;
        /// secondary buttons are white with the normal border color. Every button has an 8-pixel
        /// right margin, which spaces it from the next button in a flow panel.
        /// </summary>
        public static Button Button(string text, bool primary)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                Font = primary ? Strong : Body,
                BackColor = primary ? Accent : Card,
                ForeColor = primary ? Color.White : Text,
                Padding = primary ? new Padding(14, 6, 14, 6) : new Padding(8, 3, 8, 3),
                Margin = new Padding(0, 0, 8, 0),
                UseVisualStyleBackColor = false,
            };
            button.FlatAppearance.BorderColor = primary ? Accent : Border;
            return button;
        }

        // Uma coluna que ocupa toda a largura, com uma linha por controle.
        public static TableLayoutPanel Stack()
        {
            var panel = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill, AutoSize = true, Margin = Padding.Empty };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            return panel;
        }

        /// <summary>
        /// The new row index is the current number of row styles, so rows must be added only
        /// through this method to keep styles and rows aligned. On a panel from Stack, the first
        /// call uses row 0; after three calls, the next control lands in row 3 and RowCount becomes
        /// 4.
        /// </summary>
        public static void AddRow(TableLayoutPanel panel, Control control, SizeType size, float value)
        {
            int row = panel.RowStyles.Count;
            panel.RowStyles.Add(new RowStyle(size, value));
            panel.RowCount = row + 1;
            // Placing each control by explicit column and row makes the order of calls the visual
            // order.
            panel.Controls.Add(control, 0, row);
        }
    }
}

/*
 * Shows a dark, fixed-size update prompt with an optional headline and icon, a body text and one
 * or two buttons. The constructor docks these parts around the body. A button click records an
 * UpdatePopupAction and sets DialogResult, which closes the form when it is shown modally. Callers
 * read SelectedAction afterwards; it stays None when the window is closed any other way.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ExamClock.SharedUi
{
    public enum UpdatePopupAction
    {
        /// <summary>
        /// The default value, kept when no button was clicked.
        /// </summary>
        None,
        Postpone,
        UpdateNow
    }

    /// <summary>
    /// 更新提示弹窗：取消按钮为“推迟”，操作按钮为“立即更新”；cancelText 为空时不显示取消按钮。
    /// </summary>
    public sealed class UpdatePopupForm : Form
    {
        public UpdatePopupForm(string baseDir, string title, string headline, string body, bool showImage, bool imageEnabled, string cancelText, string actionText)
        {
            Text = title ?? string.Empty;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(480, 260);
            BackColor = Color.FromArgb(26, 26, 26);
            ForeColor = Color.White;
            Font = SharedFontManager.CreateFont(baseDir, 15f, FontStyle.Regular, GraphicsUnit.Pixel);

            // Added first so that, as the fill control, it takes only the space left after the
            // headline, image and button bar dock to their edges.
            var bodyLabel = new Label { Text = body ?? string.Empty, Dock = DockStyle.Fill, Padding = new Padding(18, 8, 18, 8) };
            Controls.Add(bodyLabel);

            if (!string.IsNullOrWhiteSpace(headline))
            {
                Controls.Add(new Label
                {
                    Text = headline,
                    Dock = DockStyle.Top,
                    Height = 52,
                    Padding = new Padding(18, 16, 18, 0),
                    Font = SharedFontManager.CreateFont(baseDir, 22f, FontStyle.Bold, GraphicsUnit.Pixel)
                });
            }

            string imagePath = Path.Combine(baseDir ?? string.Empty, "examclock.ico");
            // The icon shows only when both flags are true and examclock.ico exists in baseDir;
            // otherwise the body takes the full width.
            if (showImage && imageEnabled && File.Exists(imagePath))
            {
                // The icon is disposed once ToBitmap has made a separate bitmap for the picture
                // box.
                using (var icon = new Icon(imagePath, new Size(96, 96)))
                {
                    Controls.Add(new PictureBox { Image = icon.ToBitmap(), SizeMode = PictureBoxSizeMode.CenterImage, Dock = DockStyle.Left, Width = 120 });
                }
            }

            // The right-to-left flow puts the first-added button, the update action, at the right
            // edge, with the postpone button to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 8) };
            // The action button is always shown; with a null actionText it has no label.
            buttons.Controls.Add(CreateButton(actionText, UpdatePopupAction.UpdateNow, Color.FromArgb(47, 128, 237)));
            if (!string.IsNullOrEmpty(cancelText))
            {
                buttons.Controls.Add(CreateButton(cancelText, UpdatePopupAction.Postpone, Color.FromArgb(52, 52, 52)));
            }
            Controls.Add(buttons);
        }

        public UpdatePopupAction SelectedAction { get; private set; }

        private Button CreateButton(string text, UpdatePopupAction action, Color backColor)
        {
            var button = new Button { Text = text ?? string.Empty, AutoSize = true, MinimumSize = new Size(120, 34), FlatStyle = FlatStyle.Flat, BackColor = backColor, ForeColor = Color.White };
            button.Click += delegate
            {
                SelectedAction = action;
                // OK for updating and Cancel for postponing, so the result of ShowDialog matches
                // SelectedAction.
                DialogResult = action == UpdatePopupAction.UpdateNow ? DialogResult.OK : DialogResult.Cancel;
            };
            return button;
        }
    }
}

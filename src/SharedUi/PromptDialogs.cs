/*
 * Builds small modal input dialogs for the settings page from one shared template. CreateDialog
 * makes a fixed-size, always-on-top form with a prompt label and OK and Cancel buttons tied to its
 * bottom edge. Each public method adds one input control, shows the form against owner and reads
 * the control only when OK was chosen. Cancel, Escape or closing the window returns null, while OK
 * returns a value that may be empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ExamClock.SharedUi
{
    /// <summary>
    /// 设置页使用的模态输入框；取消时返回 null。
    /// </summary>
    public static class PromptDialogs
    {
        public static List<string> ShowGroupSelection(IWin32Window owner, string title, IEnumerable<string> available, IEnumerable<string> selected)
        {
            // Preselection ignores case, so a saved "Class1" checks an available "class1".
            var chosen = new HashSet<string>(selected ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            using (Form dialog = CreateDialog(title, "请选择本机加入的组（可多选）：", 420))
            using (var list = new CheckedListBox { CheckOnClick = true, IntegralHeight = false, Bounds = new Rectangle(16, 44, 368, 300) })
            {
                // A null list of available groups shows an empty list, and OK then returns an
                // empty list.
                foreach (string item in available ?? Enumerable.Empty<string>())
                {
                    list.Items.Add(item, chosen.Contains(item));
                }
                dialog.Controls.Add(list);
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return null;
                }
                // Returned in the list's display order, spelled as in available.
                return list.CheckedItems.Cast<string>().ToList();
            }
        }

        public static string ShowSingleLineInput(IWin32Window owner, string title, string prompt, string value, string placeholder)
        {
            using (Form dialog = CreateDialog(title, prompt, 160))
            using (var input = new TextBox { Text = value ?? string.Empty, Bounds = new Rectangle(16, 48, 368, 28) })
            {
                dialog.Controls.Add(input);
                // The placeholder needs the native edit handle, so it is set once the handle
                // exists. wParam 1 asks Windows to keep the hint visible while the box has focus.
                // If the native call fails, the box simply has no hint.
                input.HandleCreated += delegate
                {
                    try
                    {
                        NativeMethods.SendMessage(input.Handle, NativeMethods.EM_SETCUEBANNER, (IntPtr)1, placeholder ?? string.Empty);
                    }
                    catch
                    {
                    }
                };
                // OK returns the text exactly as typed, untrimmed and possibly empty.
                return dialog.ShowDialog(owner) == DialogResult.OK ? input.Text : null;
            }
        }

        private static Form CreateDialog(string title, string prompt, int height)
        {
            var dialog = new Form
            {
                Text = title ?? string.Empty,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                TopMost = true,
                ClientSize = new Size(400, height),
                Font = SharedFontManager.CreateFont(AppDomain.CurrentDomain.BaseDirectory, 14f, FontStyle.Regular, GraphicsUnit.Pixel)
            };
            dialog.Controls.Add(new Label { Text = prompt ?? string.Empty, Bounds = new Rectangle(16, 12, 368, 26) });
            // The buttons sit 44 pixels above the bottom and move with height: at 160 they start
            // at y 116, and at 420 at y 376, below the list that ends at 344.
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Bounds = new Rectangle(208, height - 44, 84, 30) };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(300, height - 44, 84, 30) };
            dialog.Controls.Add(ok);
            dialog.Controls.Add(cancel);
            // Enter triggers OK and Escape triggers Cancel.
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            return dialog;
        }
    }
}

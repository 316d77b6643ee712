/*
 * The layout shared by the window's small dialogs: a fixed dialog with the window's title and icon,
 * a text on top, optional controls under it and a row of buttons at the bottom right.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Dalvonia.Forms
{
    internal static class DialogLayout
    {
        public static void Build(Form form, string text, Control[] body, params Button[] buttons)
        {
            form.Text = GHelper.GetResourceString("APP_TITLE");
            form.Icon = (Icon)GHelper.GetResourceImage("CLOUD_MAIN", form);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            form.Font = new Font(GHelper.GetFont(), 10f);

            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.FlowDirection = FlowDirection.TopDown;
            panel.AutoSize = true;
            panel.Padding = new Padding(15);
            panel.WrapContents = false;

            Label label = new Label();
            label.AutoSize = true;
            label.MaximumSize = new Size(420, 0);
            label.Text = text;
            label.Margin = new Padding(3, 3, 3, 12);
            panel.Controls.Add(label);

            if (body != null)
            {
                foreach (Control control in body)
                    panel.Controls.Add(control);
            }

            FlowLayoutPanel row = new FlowLayoutPanel();
            row.FlowDirection = FlowDirection.RightToLeft;
            row.AutoSize = true;
            row.MinimumSize = new Size(420, 0);
            row.Margin = new Padding(3, 12, 3, 3);
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                buttons[i].AutoSize = true;
                buttons[i].MinimumSize = new Size(90, 30);
                row.Controls.Add(buttons[i]);
            }
            panel.Controls.Add(row);

            form.Controls.Add(panel);
            if (buttons.Length > 0)
                form.AcceptButton = buttons[0];
        }

        public static Button Button(string text, DialogResult result)
        {
            Button button = new Button();
            button.Text = text;
            button.DialogResult = result;
            return button;
        }
    }
}

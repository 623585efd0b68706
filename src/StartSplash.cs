using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// A small borderless window shown while the script starts; it runs its own message loop on its
/// own STA thread, so start-up goes on beside it.
/// </summary>
public static class StartSplash {
    private static readonly object gate = new object();
    private static Form splash;
    private static bool closing;

    /// <summary>
    /// Shows the folded logo above the loading words, or the program's name when neither is given.
    /// </summary>
    public static void Show(byte[] logoFolded, byte[] loadingWords) {
        lock (gate) {
            closing = false;
        }
        Thread thread = new Thread(() => {
            Form form = new Form {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                ShowInTaskbar = false,
                TopMost = true,
                BackColor = Color.White,
                Text = Application.ProductName,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            FlowLayoutPanel content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
            foreach (byte[] picture in new[] { logoFolded, loadingWords }) {
                if (picture != null) {
                    content.Controls.Add(new PictureBox { Image = Image.FromStream(new MemoryStream(picture)), SizeMode = PictureBoxSizeMode.AutoSize });
                }
            }
            if (content.Controls.Count == 0) {
                content.Controls.Add(new Label { Text = form.Text, AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 16f) });
            }
            form.Controls.Add(content);
            // Close may have been asked before the window had a handle to post to.
            form.HandleCreated += (sender, e) => {
                lock (gate) {
                    if (closing) form.BeginInvoke(new MethodInvoker(form.Close));
                    else splash = form;
                }
            };
            Application.Run(form);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Closes the splash from any thread; does nothing when none is shown.
    /// </summary>
    public static void Close() {
        Form form;
        lock (gate) {
            closing = true;
            form = splash;
            splash = null;
        }
        if (form != null) {
            try {
                form.BeginInvoke(new MethodInvoker(form.Close));
            } catch (InvalidOperationException) { }
        }
    }
}

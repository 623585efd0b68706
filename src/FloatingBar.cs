using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// A borderless topmost window outside the taskbar and alt-tab that, unless made interactive,
/// never takes the focus from the game.
/// </summary>
public class OverlayForm : Form {
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, int flags);

    public OverlayForm() {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
    }

    /// <summary>
    /// True when the window can be clicked into and focused.
    /// </summary>
    public bool InteractiveMode { get; private set; }

    /// <summary>
    /// Switches between taking the focus (on) and leaving it with the game (off).
    /// </summary>
    public void SetInteractive(bool on) {
        InteractiveMode = on;
        UpdateStyles();
        if (on && Visible) Activate();
    }

    /// <summary>
    /// Puts the window back above other topmost windows, such as a game's, without activating it
    /// (setting TopMost again would activate it).
    /// </summary>
    public void KeepOnTop() {
        // HWND_TOPMOST with SWP_NOSIZE, SWP_NOMOVE and SWP_NOACTIVATE.
        if (IsHandleCreated) SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x13);
    }

    protected override bool ShowWithoutActivation {
        get { return !InteractiveMode; }
    }

    protected override CreateParams CreateParams {
        get {
            CreateParams parameters = base.CreateParams;
            // WS_EX_TOOLWINDOW keeps it out of alt-tab; WS_EX_NOACTIVATE keeps clicks from taking
            // the focus.
            parameters.ExStyle |= 0x80;
            if (!InteractiveMode) parameters.ExStyle |= 0x08000000;
            return parameters;
        }
    }
}

/// <summary>
/// The floating toolbar: the logo at the left end, glyph buttons, and the close button at the
/// right end. Folded, it is only the folded logo. It raises HotKey with the id of a global hotkey.
/// </summary>
public class FloatingBar : OverlayForm {
    private const int Cell = 30;
    private const int BarHeight = Cell + 4;

    [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
    private static extern bool NativeRegisterHotKey(IntPtr window, int id, int modifiers, int key);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    private static extern bool NativeUnregisterHotKey(IntPtr window, int id);

    private readonly Image logo;
    private readonly Image logoFolded;
    private readonly Image sheet;
    // ShowAlways, since the bar is never the active window.
    private readonly ToolTip tips = new ToolTip { ShowAlways = true };
    private readonly List<int> hotKeys = new List<int>();
    private int expanded;
    private bool dimmed;
    private bool dragged;
    private Point grab;

    public FloatingBar(byte[] logoBytes, byte[] logoFoldedBytes, byte[] emojiSheetBytes) {
        logo = Picture(logoBytes);
        logoFolded = Picture(logoFoldedBytes);
        sheet = Picture(emojiSheetBytes);
        DoubleBuffered = true;
        BackColor = Color.FromArgb(32, 32, 40);
        ForeColor = Color.White;
        CloseButton = new GlyphButton(sheet) { Glyph = "Cross" };
        tips.SetToolTip(CloseButton, "ปิดโปรแกรม");
        Controls.Add(CloseButton);
        Fold(false);
    }

    /// <summary>
    /// Raised with the id given to RegisterHotKey when that hotkey is pressed anywhere.
    /// </summary>
    public event Action<int> HotKey;

    public GlyphButton CloseButton { get; private set; }

    public bool Folded { get; private set; }

    /// <summary>
    /// Eye-dim: the bar is nearly see-through so it hides less of the game.
    /// </summary>
    public bool Dimmed {
        get { return dimmed; }
        set {
            dimmed = value;
            Opacity = value ? 0.35 : 1.0;
        }
    }

    public Rectangle ScreenBounds {
        get { return RectangleToScreen(ClientRectangle); }
    }

    private static Image Picture(byte[] bytes) {
        return bytes == null ? null : Image.FromStream(new MemoryStream(bytes));
    }

    /// <summary>
    /// Adds a button before the close button.
    /// </summary>
    public GlyphButton AddButton(string glyph, string tip) {
        GlyphButton button = new GlyphButton(sheet) { Glyph = glyph };
        tips.SetToolTip(button, tip);
        Controls.Add(button);
        Controls.SetChildIndex(CloseButton, Controls.Count - 1);
        Fold(Folded);
        return button;
    }

    /// <summary>
    /// Folded, the bar is the logo's square; unfolded, it is wide enough for every button, with
    /// the close button one pixel from the right end.
    /// </summary>
    public void Fold(bool fold) {
        Folded = fold;
        SuspendLayout();
        int left = BarHeight;
        foreach (Control control in Controls) {
            control.Visible = !fold;
            if (control == CloseButton) continue;
            control.SetBounds(left, 2, Cell, Cell);
            left += Cell;
        }
        expanded = left + Cell + 1;
        ClientSize = new Size(fold ? BarHeight : expanded, BarHeight);
        CloseButton.SetBounds(ClientSize.Width - Cell - 1, 2, Cell, Cell);
        ResumeLayout();
        Invalidate();
    }

    /// <summary>
    /// Shows a short text under the bar, or hides it when the text is empty.
    /// </summary>
    public void ShowStatus(string text) {
        if (!Visible) return;
        if (string.IsNullOrEmpty(text)) tips.Hide(this);
        else tips.Show(text, this, 0, Height + 2, 5000);
    }

    /// <summary>
    /// Registers a global hotkey on this window; false when another program holds the key.
    /// </summary>
    public bool RegisterHotKey(int id, Keys keys) {
        // MOD_NOREPEAT, then MOD_ALT, MOD_CONTROL and MOD_SHIFT.
        int modifiers = 0x4000;
        if ((keys & Keys.Alt) != 0) modifiers |= 1;
        if ((keys & Keys.Control) != 0) modifiers |= 2;
        if ((keys & Keys.Shift) != 0) modifiers |= 4;
        if (!NativeRegisterHotKey(Handle, id, modifiers, (int)(keys & Keys.KeyCode))) return false;
        hotKeys.Add(id);
        return true;
    }

    protected override void OnHandleDestroyed(EventArgs e) {
        foreach (int id in hotKeys) NativeUnregisterHotKey(Handle, id);
        hotKeys.Clear();
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message message) {
        // WM_HOTKEY carries the registered id in wParam.
        if (message.Msg == 0x0312 && HotKey != null) HotKey(message.WParam.ToInt32());
        base.WndProc(ref message);
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Rectangle square = new Rectangle(2, 2, BarHeight - 4, BarHeight - 4);
        Image image = Folded ? logoFolded : logo;
        if (image != null) {
            e.Graphics.DrawImage(image, square);
        } else {
            using (Brush brush = new SolidBrush(Color.FromArgb(230, 120, 40))) {
                e.Graphics.FillRectangle(brush, square);
            }
        }
    }

    // The bar is moved by dragging its logo; a drag is not a click.
    protected override void OnMouseDown(MouseEventArgs e) {
        grab = e.Location;
        dragged = false;
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        if (e.Button == MouseButtons.Left && (dragged || Math.Abs(e.X - grab.X) + Math.Abs(e.Y - grab.Y) > 4)) {
            dragged = true;
            Location = new Point(Left + e.X - grab.X, Top + e.Y - grab.Y);
        }
        base.OnMouseMove(e);
    }

    protected override void OnClick(EventArgs e) {
        if (!dragged) base.OnClick(e);
    }
}

/// <summary>
/// A toolbar button that never takes the focus, showing its glyph from the emoji sheet when given,
/// else as the emoji character.
/// </summary>
public class GlyphButton : Control {
    /// <summary>
    /// Each glyph's name and emoji, in the order of the emoji sheet's square cells.
    /// </summary>
    private static readonly string[,] Glyphs = {
        { "Play", "\u25B6" }, { "Pause", "\u23F8" }, { "Magnifier", "\U0001F50D" }, { "Frame", "\U0001F5BC" },
        { "Page", "\U0001F4C4" }, { "Megaphone", "\U0001F4E2" }, { "Subtitle", "\U0001F4AC" }, { "TextSize", "\U0001F520" },
        { "Eye", "\U0001F441" }, { "Star", "\u2B50" }, { "Cross", "\u274C" } };
    private static readonly Font EmojiFont = new Font("Segoe UI Emoji", 12f);
    private readonly Image sheet;
    private string glyph;
    private bool isChecked;
    private bool hot;

    public GlyphButton(Image sheet) {
        this.sheet = sheet;
        SetStyle(ControlStyles.Selectable, false);
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
    }

    public string Glyph {
        get { return glyph; }
        set {
            glyph = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Drawn lit, for a setting that is on.
    /// </summary>
    public bool Checked {
        get { return isChecked; }
        set {
            isChecked = value;
            Invalidate();
        }
    }

    protected override void OnMouseEnter(EventArgs e) {
        hot = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e) {
        hot = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (hot || isChecked) {
            using (Brush brush = new SolidBrush(isChecked ? Color.FromArgb(70, 110, 170) : Color.FromArgb(70, 70, 80))) {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }
        }
        int index = 0;
        while (index < Glyphs.GetLength(0) && Glyphs[index, 0] != glyph) index++;
        if (index == Glyphs.GetLength(0)) return;
        if (sheet != null) {
            int cell = sheet.Height;
            Rectangle box = Rectangle.Inflate(ClientRectangle, -3, -3);
            e.Graphics.DrawImage(sheet, box, new Rectangle(index * cell, 0, cell, cell), GraphicsUnit.Pixel);
        } else {
            TextRenderer.DrawText(e.Graphics, Glyphs[index, 1], EmojiFont, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

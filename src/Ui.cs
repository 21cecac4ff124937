/*
 * Custom-painted WinForms parts for the loader card. Item is a product panel whose labels turn
 * grey and whose border turns dashed when locked. ProgBar is a rounded progress bar clamped to
 * 0–100. ErrBox is a dark-red panel with a rounded red outline. All three build their rounded
 * shapes through Chip.Rounded and take their colors from LoaderForm's static palette.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

class Item : Panel {
    public Button Btn1, Btn2;
    bool grey;
    public Item(LoaderForm f, string title, string small, bool locked) {
        grey = locked;
        // v1331fix: item cards fit the 420px card
        Left = 18; Width = 384; Height = 104;
        BackColor = locked ? LoaderForm.Bg : LoaderForm.Bg2;
        var t = new Label { Text = title, ForeColor = locked ? LoaderForm.Grey : Color.White, Font = f.Font, AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter, Left = 6, Top = 10, Width = 372, Height = 24, BackColor = Color.Transparent };
        Controls.Add(t);
        var s = new Label { Text = small, ForeColor = locked ? LoaderForm.Grey : LoaderForm.Sub, Font = UiFonts.Body(9f), AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter, Left = 6, Top = 34, Width = 372, Height = 22, BackColor = Color.Transparent };
        Controls.Add(s);
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var p = new Pen(LoaderForm.Line)) {
            if (grey) p.DashStyle = DashStyle.Dash;
            // The outline is drawn to Width-1 and Height-1 so the right and bottom edges stay
            // inside the control.
            using (var gp = Chip.Rounded(0, 0, Width - 1, Height - 1, 8)) e.Graphics.DrawPath(p, gp);
        }
    }
}

class ProgBar : Control {
    int v;
    /// <summary>
    /// Values are clamped and each set repaints. For example, 150 stores 100 and -5 stores 0.
    /// </summary>
    public int Value { get { return v; } set { v = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
    protected override void OnPaint(PaintEventArgs e) {
        // Clearing with the parent's color makes the corners outside the rounded track blend into
        // the parent.
        var g = e.Graphics; g.Clear(Parent.BackColor); g.SmoothingMode = SmoothingMode.AntiAlias;
        using (Brush b = new SolidBrush(LoaderForm.Dark)) using (var gp = Chip.Rounded(0, 0, Width - 1, Height - 1, 5)) g.FillPath(b, gp);
        // The fill scales with the value; for example, a 384 px bar at 50 fills 192 px. Widths of
        // 10 px or less are not filled, so very low values show only the dark track.
        int w = Width * v / 100;
        if (w > 10) using (Brush b = new SolidBrush(LoaderForm.Green)) using (var gp = Chip.Rounded(0, 0, w - 1, Height - 1, 5)) g.FillPath(b, gp);
    }
}

class ErrBox : Panel {
    public ErrBox() { BackColor = ColorTranslator.FromHtml("#3d1416"); }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        using (var p = new Pen(LoaderForm.Red)) using (var gp = Chip.Rounded(0, 0, Width - 1, Height - 1, 8)) e.Graphics.DrawPath(p, gp);
    }
}

/*
 * Borderless, topmost windows that do not take focus, drawn like paper cards for the pet.
 * PaperWindow lays out clickable areas in fixed page units and scales them by a zoom that Present
 * works out. Subclasses register areas with Button in their constructors and draw the same
 * rectangles in DrawPage. The base WndProc hit-tests the mouse, tracks hover and press, and passes
 * the chosen Command to the execute callback when the button is released. Overlay is a separate
 * layered popup: a caller's drawing is rendered into a DIB section and pushed to the screen with
 * UpdateLayeredWindow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TaskbarTails
{
/// <summary>
/// Everything is drawn and hit-tested in unscaled page units of size Page. OnPaint scales the
/// drawing by zoom, and mouse points are divided by zoom, so one layout serves every display scale.
/// </summary>
internal abstract class PaperWindow : Form
{
  /// <summary>
  /// One clickable region. Name is a delegate, so screen readers get the label that matches the
  /// pet's current state each time it is read.
  /// </summary>
  internal class ActionArea
  {
    public Func<string> Name;
    public RectangleF Bounds;
    public Command Command;
  }

  /// <summary>
  /// Order matters: Hit returns the first area that contains the point, and the accessibility
  /// children are addressed by index into this list.
  /// </summary>
  protected readonly List<ActionArea> Areas = new List<ActionArea>();
  protected readonly Pip Pet;
  protected readonly Art Art;
  private readonly Action<Command> execute;
  protected readonly Size Page;
  private float zoom = 1;
  /// <summary>
  /// Index into Areas of the area under the mouse, or -1 when the mouse is over no area.
  /// </summary>
  private int hover = -1;
  /// <summary>
  /// Index of the area where the left button went down, or -1; it stays set while the press is held
  /// so that a release can be matched to it.
  /// </summary>
  private int down = -1;
  private bool moving;
  /// <summary>
  /// Client point where a header drag began. Keeping it lets the window follow the mouse with the
  /// same offset.
  /// </summary>
  private Point grip;

  /// <summary>
  /// The starting Size is the unscaled page. Present later resizes it by zoom, so the window should
  /// be presented before the user interacts with it.
  /// </summary>
  protected PaperWindow(Pip pet, Art art, Action<Command> execute, Size size, string title)
  {
    Pet = pet;
    Art = art;
    this.execute = execute;
    Page = size;
    Text = title;
    AccessibleName = title;
    FormBorderStyle = FormBorderStyle.None;
    AutoScaleMode = AutoScaleMode.None;
    ShowInTaskbar = false;
    TopMost = true;
    StartPosition = FormStartPosition.Manual;
    SetStyle(ControlStyles.Selectable, false);
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
             ControlStyles.OptimizedDoubleBuffer, true);
    BackColor = Ink.Paper;
    Size = size;
  }

  protected override bool ShowWithoutActivation
  {
    get { return true; }
  }

  protected override CreateParams CreateParams
  {
    get
    {
      CreateParams parameters = base.CreateParams;
      // Together with ShowWithoutActivation and the MOUSEACTIVATE handling in WndProc, these
      // styles keep keyboard focus with whichever window already had it, even when the page is
      // clicked.
      parameters.ExStyle |= Win.WsExToolWindow | Win.WsExNoActivate;
      parameters.ClassStyle |= 0x00020000; // CS_DROPSHADOW
      return parameters;
    }
  }

  protected override void OnHandleCreated(EventArgs e)
  {
    base.OnHandleCreated(e);
    int corners = 2; // DWMWCP_ROUND
    Win.DwmSetWindowAttribute(Handle, Win.DwmWindowCornerPreference, ref corners, 4);
  }

  /// <summary>
  /// The rectangle is in page units and must match where DrawPage draws the control, or clicks and
  /// visuals drift apart.
  /// </summary>
  protected void Button(Command c, RectangleF r, Func<string> name)
  {
    Areas.Add(new ActionArea {Command = c, Bounds = r, Name = name});
  }

  protected void Button(Command c, RectangleF r, string name)
  {
    Button(c, r, delegate { return name; });
  }

  protected bool Hot(Command c)
  {
    return hover >= 0 && Areas[hover].Command == c;
  }

  protected bool Pressed(Command c)
  {
    return down >= 0 && Areas[down].Command == c;
  }

  /// <summary>
  /// Returns client pixels, the page-unit centre multiplied by zoom. For example, FieldGuide's
  /// Close area (810, 0, 50, 55) at zoom 1.5 gives (1252, 41).
  /// </summary>
  internal Point ButtonCenter(Command c)
  {
    ActionArea area = Areas.Find(delegate(ActionArea areaItem) { return areaItem.Command == c; });
    return new Point(
      (int)((area.Bounds.X + area.Bounds.Width / 2f) * zoom),
      (int)((area.Bounds.Y + area.Bounds.Height / 2f) * zoom));
  }

  /// <summary>
  /// Dividing by zoom turns client pixels into page units. At zoom 2, client point (100, 60) is
  /// tested as (50, 30).
  /// </summary>
  private int Hit(Point p)
  {
    for (int i = 0; i < Areas.Count; i++)
      if (Areas[i].Bounds.Contains(p.X / zoom, p.Y / zoom)) return i;
    return -1;
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    Ink.Prepare(e.Graphics);
    e.Graphics.ScaleTransform(zoom, zoom);
    DrawPage(e.Graphics);
  }

  /// <summary>
  /// Renders at a fixed 2x scale, independent of the on-screen zoom, and writes the page to a PNG
  /// file.
  /// </summary>
  internal void SavePlate(string path)
  {
    using (Bitmap image = new Bitmap(Page.Width * 2, Page.Height * 2))
    using (Graphics g = Graphics.FromImage(image))
    {
      Ink.Prepare(g);
      g.ScaleTransform(2, 2);
      DrawPage(g);
      image.Save(path, ImageFormat.Png);
    }
  }

  /// <summary>
  /// The zoom is the monitor scale at the anchor, limited so the page fits the work area with 12
  /// pixels to spare. Example: an 860x564 page, a 1920x1040 work area and scale 1.5 give min(1.5,
  /// 2.218, 1.823) = 1.5, so the window is 1290x846. Centred, x = Left + 315. Otherwise the window
  /// opens up and to the left of the anchor, then is kept within 4 pixels of the work area edges.
  /// </summary>
  public void Present(Point anchor, bool center)
  {
    Rectangle area = Screen.FromPoint(anchor).WorkingArea;
    zoom = (float)Math.Min(Win.ScaleAt(anchor),
      Math.Min((area.Width - 12.0) / Page.Width, (area.Height - 12.0) / Page.Height));
    int w = (int)Math.Round(Page.Width * zoom);
    int h = (int)Math.Round(Page.Height * zoom);
    int x = center ? area.Left + (area.Width - w) / 2 : anchor.X - w + 16;
    int y = center ? area.Top + (area.Height - h) / 2 : anchor.Y - h - 8;
    Bounds = new Rectangle((int)Pip.Clamp(x, area.Left + 4, area.Right - w - 4),
      (int)Pip.Clamp(y, area.Top + 4, area.Bottom - h - 4), w, h);
    // Clears hover and press left over from an earlier showing, so no control is drawn as hot or
    // pressed on arrival.
    hover = down = -1;
    if (!Visible) Show();
    // Topmost is asserted again on every presentation without moving, resizing or activating the
    // window.
    Win.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0013); // NOSIZE | NOMOVE | NOACTIVATE
    Invalidate();
  }

  protected virtual bool DragHeader
  {
    get { return false; }
  }

  /// <summary>
  /// Mouse messages are handled here instead of in the Form mouse events, so that hover, press and
  /// drag stay in page units and the window never activates.
  /// </summary>
  protected override void WndProc(ref Message m)
  {
    if (m.Msg == Win.MOUSEACTIVATE) { m.Result = new IntPtr(3); return; } // MA_NOACTIVATE
    if (m.Msg == Win.CLOSE) { Hide(); return; }
    if (m.Msg == Win.MOUSEMOVE || m.Msg == Win.LBUTTONDOWN || m.Msg == Win.LBUTTONUP)
    {
      Point client = Win.MessagePoint(m.LParam);
      int target = Hit(client);
      if (m.Msg == Win.MOUSEMOVE)
      {
        // Bit 1 of wParam is the left-button flag. A move without it while a drag or press is
        // active means the button was released where no release reached this window, so the state
        // is reset.
        if ((moving || down >= 0) && (m.WParam.ToInt64() & 1) == 0)
        {
          moving = false; down = -1;
          if (Win.GetCapture() == Handle) Win.ReleaseCapture();
        }
        if (moving)
        {
          Point screen = PointToScreen(client);
          Location = new Point(screen.X - grip.X, screen.Y - grip.Y);
        }
        else if (hover != target)
        {
          hover = target;
          Cursor = target < 0 ? Cursors.Default : Cursors.Hand;
          Invalidate();
        }
        // Only idle moves go to the base Form, which keeps its mouse handling, including the
        // mouse-leave notice that clears hover.
        if (!moving && down < 0) base.WndProc(ref m);
      }
      else if (m.Msg == Win.LBUTTONDOWN)
      {
        down = target;
        // A drag starts only on pages that allow it, away from any button, and inside the top 54
        // page units (the header band).
        moving = DragHeader && target < 0 && client.Y < 54 * zoom;
        grip = client;
        // Capture makes later moves and the release reach this window even when the mouse leaves
        // it.
        if (target >= 0 || moving) Win.SetCapture(Handle);
        Invalidate();
      }
      else
      {
        // All press state is cleared before the action runs, because the action may hide this
        // window or open another one.
        int pressed = down;
        moving = false;
        down = -1;
        if (Win.GetCapture() == Handle) Win.ReleaseCapture();
        Invalidate();
        // A command fires only when the press and the release land on the same area. Sliding off a
        // button before letting go cancels it.
        if (pressed >= 0 && pressed == target) InvokeAction(Areas[target].Command);
      }
      return;
    }
    if (m.Msg == 0x0215) { moving = false; down = -1; }
    base.WndProc(ref m);
  }

  protected override void OnMouseLeave(EventArgs e)
  {
    hover = -1;
    Invalidate();
    base.OnMouseLeave(e);
  }

  /// <summary>
  /// The care menu closes after any choice. Other pages close only for Close, which is never passed
  /// to execute.
  /// </summary>
  private void InvokeAction(Command c)
  {
    if (this is CareMenu || c == Command.Close) Hide();
    if (c != Command.Close) execute(c);
  }

  protected override AccessibleObject CreateAccessibilityInstance()
  {
    return new PageAccess(this);
  }

  /// <summary>
  /// Exposes each action area as an accessible child, so screen readers can list and press the
  /// drawn buttons.
  /// </summary>
  private sealed class PageAccess : Control.ControlAccessibleObject
  {
    private readonly PaperWindow page;

    public PageAccess(PaperWindow p) : base(p)
    {
      page = p;
    }

    public override int GetChildCount()
    {
      return page.Areas.Count;
    }

    public override AccessibleObject GetChild(int index)
    {
      if (index < 0 || index >= page.Areas.Count) return null;
      return new ButtonAccess(page, index, this);
    }
  }

  private sealed class ButtonAccess : AccessibleObject
  {
    private readonly PaperWindow page;
    private readonly int index;
    private readonly AccessibleObject parent;

    public ButtonAccess(PaperWindow p, int i, AccessibleObject parent)
    {
      page = p;
      index = i;
      this.parent = parent;
    }

    public override AccessibleObject Parent
    {
      get { return parent; }
    }

    public override string Name
    {
      get { return page.Areas[index].Name(); }
      set { }
    }

    public override AccessibleRole Role
    {
      get { return AccessibleRole.PushButton; }
    }

    public override string DefaultAction
    {
      get { return "Press"; }
    }

    /// <summary>
    /// Turns the page-unit rectangle into screen pixels with the current zoom, matching where the
    /// button appears.
    /// </summary>
    public override Rectangle Bounds
    {
      get
      {
        RectangleF r = page.Areas[index].Bounds;
        float zoom = page.Zoom;
        return page.RectangleToScreen(Rectangle.Round(new RectangleF(
          r.X * zoom, r.Y * zoom, r.Width * zoom, r.Height * zoom)));
      }
    }

    public override void DoDefaultAction()
    {
      // Posted with BeginInvoke, so the action runs later on the window's UI thread, after the
      // accessibility call has returned.
      page.BeginInvoke(new Action(delegate { page.InvokeAction(page.Areas[index].Command); }));
    }
  }

  public float Zoom
  {
    get { return zoom; }
  }

  protected abstract void DrawPage(Graphics g);
}

/// <summary>
/// The guide's area rectangles repeat the coordinates used in DrawPage. For example, Feed at (454,
/// 279, 181, 43) matches CareButton(g, Command.Feed, 454, 181, ...), so both must change together.
/// </summary>
internal sealed class FieldGuide : PaperWindow
{
  private const int W = 860, H = 564;

  public FieldGuide(Pip p, Art a, Action<Command> action)
    : base(p, a, action, new Size(W, H), "Taskbar Tails - Companion field guide")
  {
    Button(Command.Close, new RectangleF(810, 0, 50, 55), "Close field guide");
    Button(Command.Feed, new RectangleF(454, 279, 181, 43), "Feed a biscuit");
    Button(Command.Bed, new RectangleF(644, 279, 188, 43),
      delegate { return Pet.State == Mood.Nap ? "Wake Pip" : "Put to sleep"; });
    // Four specimen tiles 193 wide on a 204 pitch. Tile 3 starts at 28 + 3*204 = 640 and ends at
    // 833.
    for (int i = 0; i < 4; i++)
      Button(commands[i], new RectangleF(28 + i * 204, 405, 193, 101),
        "Try the " + names[i].ToLowerInvariant() + " sample");
  }

  protected override bool DragHeader
  {
    get { return true; }
  }

  protected override void DrawPage(Graphics g)
  {
    g.Clear(Ink.Paper);
    using (Brush header = new SolidBrush(Ink.Forest)) g.FillRectangle(header, 0, 0, W, 55);
    Ink.Box(g, 22, 11, 33, 33, 9, Ink.Honey, Color.Transparent);
    Ink.Glyph(g, "paw", 27, 16, 23, Ink.Forest);
    Ink.Text(g, "Taskbar Tails", 66, 3, 184, 49, 23, Ink.Cream, "Georgia", FontStyle.Bold);
    Ink.Rule(g, Color.FromArgb(104, 120, 96), 245, 18, 245, 37);
    Ink.Text(g, "Companion field guide", 260, 4, 230, 47, 13,
      Color.FromArgb(218, 226, 204), "Segoe UI", FontStyle.Regular);
    if (Hot(Command.Close))
      Ink.Box(g, 816, 10, 33, 34, 7, Color.FromArgb(73, 94, 73), Color.Transparent);
    Ink.Glyph(g, "close", 824, 18, 18, Ink.Cream);

    DrawHabitat(g);
    Ink.Glyph(g, "leaf", 455, 85, 17, Ink.Rust);
    Ink.Text(g, "Procyon lotor", 480, 80, 270, 28, 15, Ink.Rust, "Georgia", FontStyle.Italic);
    Ink.Text(g, "Meet Pip.", 451, 112, 378, 65, 51, Ink.Forest, "Georgia", FontStyle.Bold);
    Ink.Text(g,
      "I picked a raccoon because I like to turn a puzzling find over in both paws until it makes sense.",
      456, 183, 350, 76, 17, Ink.Dark, "Segoe UI", FontStyle.Regular, StringAlignment.Near, true);
    CareButton(g, Command.Feed, 454, 181, "biscuit", "Feed a biscuit", true);
    // The Bed button's icon and label follow the pet's mood, as does its accessible name in the
    // constructor.
    bool asleep = Pet.State == Mood.Nap;
    CareButton(g, Command.Bed, 644, 188, asleep ? "sun" : "moon",
      asleep ? "Wake Pip" : "Put to sleep", false);
    Ink.Rule(g, Ink.Line, 28, 346, 832, 346);
    Ink.Text(g, "Clipboard curiosities", 27, 358, 405, 39, 28, Ink.Forest, "Georgia", FontStyle.Bold);
    Ink.Text(g, "Pick a sample to try it", 521, 367, 310, 26, 13,
      Ink.Muted, "Segoe UI", FontStyle.Regular, StringAlignment.Far);
    for (int i = 0; i < 4; i++) DrawSpecimen(g, i);
    using (Brush footer = new SolidBrush(Color.FromArgb(237, 239, 225)))
      g.FillRectangle(footer, 0, 529, W, 35);
    Ink.Rule(g, Ink.Line, 0, 529, W, 529);
    Ink.Glyph(g, "mouse", 29, 538, 16, Ink.Muted);
    Ink.Text(g, "Grab and toss Pip", 51, 531, 172, 31, 12, Ink.Muted, "Segoe UI", FontStyle.Regular);
    Ink.Glyph(g, "clock", 213, 538, 16, Ink.Muted);
    Ink.Text(g, "Naps after one quiet minute", 237, 531, 257, 31, 12, Ink.Muted, "Segoe UI", FontStyle.Regular);
    Ink.Glyph(g, "leaf", 728, 539, 14, Ink.Muted);
    Ink.Text(g, "Lives offline", 750, 531, 84, 31, 12, Ink.Muted, "Segoe UI", FontStyle.Regular);
  }

  /// <summary>
  /// Pet, badge and speech line are clipped to the rounded habitat rectangle. The frame is drawn
  /// after Restore, so it is not clipped.
  /// </summary>
  private void DrawHabitat(Graphics g)
  {
    RectangleF clip = new RectangleF(28, 80, 400, 243);
    GraphicsState saved = g.Save();
    using (GraphicsPath path = Ink.Round(clip.X, clip.Y, clip.Width, clip.Height, 12))
      g.SetClip(path);
    g.DrawImage(Art.Clearing, clip);
    // Pip sways 35 units either side of x = 230 as Gait advances, for example x = 265 when
    // Sin(Gait * 0.21) is 1.
    float x = 230 + (float)Math.Sin(Pet.Gait * 0.21) * 35;
    float baseY = 304;
    using (Brush shadow = new SolidBrush(Color.FromArgb(35, 66, 72, 42)))
      g.FillEllipse(shadow, x - 55, baseY - 7, 112, 12);
    Art.DrawPip(g, Pet, x, baseY, 1.54f, true);
    using (Font badgeFont = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel))
    {
      // The badge is sized to the measured activity text plus 27 units, which leaves room for the
      // status dot and padding.
      float activityWidth = g.MeasureString(Pet.Activity, badgeFont).Width + 27;
      Ink.Box(g, 42, 94, activityWidth, 25, 12,
        Color.FromArgb(245, Ink.Cream), Color.FromArgb(100, Ink.Muted));
      using (Brush dot = new SolidBrush(Pet.State == Mood.Nap
        ? Ink.Rust : Color.FromArgb(78, 112, 67)))
        g.FillEllipse(dot, 53, 104, 6, 6);
      Ink.Text(g, Pet.Activity, 65, 93, activityWidth - 25, 26, 12,
        Ink.Forest, "Segoe UI", FontStyle.Bold);
    }
    // The speech line shows only while the pet is awake, the line has not expired (LineUntil is
    // later than Time) and there is text.
    if (Pet.State != Mood.Nap && Pet.LineUntil > Pet.Time &&
        !string.IsNullOrEmpty(Pet.Line))
    {
      Ink.Box(g, 119, 130, 286, 27, 12,
        Ink.Cream, Color.FromArgb(120, Ink.Muted));
      Ink.Text(g, Pet.Line, 122, 128, 281, 29, 13,
        Ink.Forest, "Georgia", FontStyle.Italic, StringAlignment.Center);
    }
    if (Pet.State == Mood.Nap) Ink.Text(g, "z z z", x + 33, 182 + (float)Math.Sin(Pet.Age * 2) * 3,
      68, 32, 22, Ink.Forest, "Georgia", FontStyle.Italic);
    g.Restore(saved);
    using (GraphicsPath path = Ink.Round(clip.X, clip.Y, clip.Width, clip.Height, 12))
    using (Pen frame = new Pen(Color.FromArgb(150, Ink.Muted))) g.DrawPath(frame, path);
  }

  /// <summary>
  /// Fill priority is pressed, then hot, then resting, because each later test overwrites fill.
  /// Primary buttons use the fill as their border too, so the border disappears.
  /// </summary>
  private void CareButton(Graphics g, Command c, int x, int w, string icon,
    string label, bool primary)
  {
    Color fill = primary ? Ink.Forest : Ink.Paper;
    if (Hot(c)) fill = primary ? Color.FromArgb(56, 85, 61) : Ink.Sage;
    if (Pressed(c)) fill = primary ? Ink.Dark : Ink.Line;
    Ink.Box(g, x, 279, w, 43, 8, fill, primary ? fill : Color.FromArgb(170, 180, 157));
    Color text = primary ? Ink.Cream : Ink.Forest;
    Ink.Glyph(g, icon, x + 18, 291, 19, primary ? Ink.Honey : text);
    Ink.Text(g, label, x + 49, 278, w - 54, 44, 15, text,
      "Segoe UI", FontStyle.Bold);
  }

  /// <summary>
  /// A tile is outlined in Forest when hovered or when its key equals the pet's current Sprite.
  /// </summary>
  private void DrawSpecimen(Graphics g, int i)
  {
    int x = 28 + i * 204;
    Command c = commands[i];
    bool hot = Hot(c), selected = Pet.Sprite == keys[i];
    Ink.Box(g, x, 405, 193, 101, 9, washes[i], hot || selected ? Ink.Forest : Ink.Line);
    Ink.Text(g, names[i], x + 13, 423, 101, 30, 20, Ink.Forest, "Georgia", FontStyle.Bold);
    Ink.Text(g, samples[i], x + 14, 456, 103, 21, 12, Ink.Muted, "Consolas");
    Bitmap icon = Art[keys[i]];
    // The icon is fitted inside a 91x78 box, grows 3.5% on hover, and is anchored at the tile's
    // bottom-right corner (x + 186, 499). A 120x100 icon gives min(0.758, 0.78) = 0.758, so it is
    // drawn at about 91x76.
    float scale = Math.Min(91f / icon.Width, 78f / icon.Height) * (hot ? 1.035f : 1);
    g.DrawImage(icon, x + 186 - icon.Width * scale, 499 - icon.Height * scale,
      icon.Width * scale, icon.Height * scale);
    Ink.Glyph(g, "arrow", x + 169, 413, 14, hot ? Ink.Forest : Ink.Muted);
  }

  /// <summary>
  /// names, samples, keys, washes and commands are parallel arrays of four, indexed by tile number.
  /// </summary>
  private static readonly string[] names = {"Link", "Number", "Code", "Long text"};
  private static readonly string[] samples = {"https://...", "1,024", "{ ... }", "Once upon..."};
  private static readonly string[] keys = {"scout", "count", "debug", "read"};
  private static readonly Color[] washes = {
    Color.FromArgb(231, 236, 218), Color.FromArgb(246, 232, 207),
    Color.FromArgb(224, 236, 228), Color.FromArgb(241, 227, 215)};
  private static readonly Command[] commands = {Command.Link, Command.Number,
                                                Command.Code, Command.Story};
}

internal sealed class CareMenu : PaperWindow
{
  public CareMenu(Pip p, Art a, Action<Command> action)
    : base(p, a, action, new Size(252, 258), "Pip - Care menu")
  {
    // Rows sit at y = 83 + i*40, with the exit row pushed 5 units lower to make room for its
    // separator: 83, 123, 163 and 208. DrawPage uses the same formula and the same actions order,
    // so the two must change together.
    Command[] actions = {Command.Feed, Command.Bed, Command.Guide, Command.Exit};
    for (int i = 0; i < 4; i++)
    {
      // The for variable is shared by all iterations, so each closure captures its own copy.
      // Without it, every label would read the final value.
      int row = i;
      Button(actions[i], new RectangleF(7, 83 + i * 40 + (i == 3 ? 5 : 0), 238, 39),
        delegate { return Label(row); });
    }
  }

  /// <summary>
  /// Index 3 and any other value fall to the default exit label.
  /// </summary>
  private string Label(int i)
  {
    switch (i)
    {
      case 0: return "Feed a biscuit";
      case 1: return Pet.State == Mood.Nap ? "Wake Pip" : "Put to sleep";
      case 2: return "Field guide";
      default: return "Exit Taskbar Tails";
    }
  }

  protected override void DrawPage(Graphics g)
  {
    g.Clear(Ink.Paper);
    using (Brush header = new SolidBrush(Ink.Forest)) g.FillRectangle(header, 0, 0, 252, 77);
    Ink.Box(g, 13, 10, 56, 56, 12, Ink.Sage, Color.Transparent);
    g.DrawImage(Art["step"], 17, 14, 47, 48);
    Ink.Text(g, "Pip", 82, 8, 156, 36, 28, Ink.Cream, "Georgia", FontStyle.Bold);
    using (Brush dot = new SolidBrush(Ink.Honey)) g.FillEllipse(dot, 84, 54, 5, 5);
    Ink.Text(g, Pet.Activity, 95, 42, 146, 26, 13,
      Color.FromArgb(222, 231, 207), "Segoe UI");
    Command[] actions = {Command.Feed, Command.Bed, Command.Guide, Command.Exit};
    for (int i = 0; i < 4; i++)
    {
      int y = 83 + i * 40 + (i == 3 ? 5 : 0);
      // The separator is drawn 4 units above the exit row, inside the 5-unit gap that the row
      // offset leaves.
      if (i == 3) Ink.Rule(g, Ink.Line, 17, y - 4, 235, y - 4);
      if (Hot(actions[i])) Ink.Box(g, 7, y, 238, 38, 7, Ink.Sage, Color.Transparent);
      string icon = i == 0 ? "biscuit" : i == 1 ? (Pet.State == Mood.Nap ? "sun" : "moon")
                    : i == 2 ? "book" : "exit";
      Ink.Glyph(g, icon, 20, y + 9, 20, i == 0 ? Ink.Rust : Ink.Forest);
      Ink.Text(g, Label(i), 54, y - 1, 186, 39, 15, Ink.Dark,
        "Segoe UI", i == 0 ? FontStyle.Bold : FontStyle.Regular);
    }
  }
}

internal sealed class Overlay : NativeWindow, IDisposable
{
  public delegate bool MessageHandler(ref Message msg);

  private IntPtr dc, dib, previous;
  private Bitmap bitmap;
  private Graphics graphics;
  private bool shown;

  public MessageHandler Handler;
  public Rectangle Bounds {get; private set;}

  /// <summary>
  /// Creates the window immediately. A ghost overlay adds WS_EX_TRANSPARENT, so mouse input passes
  /// through it to whatever lies below.
  /// </summary>
  public Overlay(string title, bool ghost)
  {
    // WS_POPUP with the layered extended style means the window has no frame, and its contents
    // come only from UpdateLayeredWindow calls in Paint.
    CreateParams parameters = new CreateParams();
    parameters.Caption = title;
    parameters.Style = Win.WS_POPUP;
    parameters.ExStyle = Win.WsExLayered | Win.WsExToolWindow | Win.WsExNoActivate |
                         Win.WsExTopmost | (ghost ? Win.WsExTransparent : 0);
    CreateHandle(parameters);
  }

  /// <summary>
  /// The Graphics and the Bitmap that wrap the DIB memory are released first. The DC's previous
  /// object is selected back in before the DIB and the DC are deleted.
  /// </summary>
  private void ReleaseSurface()
  {
    if (graphics != null) {graphics.Dispose(); graphics = null;}
    if (bitmap != null) {bitmap.Dispose(); bitmap = null;}
    if (dc != IntPtr.Zero)
    {
      Win.SelectObject(dc, previous);
      Win.DeleteObject(dib);
      Win.DeleteDC(dc);
      dc = IntPtr.Zero;
    }
  }

  /// <summary>
  /// The drawing surface is rebuilt only when the size changes. Same-size repaints reuse it and
  /// only clear it to transparent.
  /// </summary>
  public void Paint(Rectangle bounds, Action<Graphics> draw, byte opacity)
  {
    if (bitmap == null || bounds.Size != bitmap.Size)
    {
      ReleaseSurface();
      Win.DibInfo information = new Win.DibInfo();
      // 40 is the byte size of the bitmap info header. The negative height makes the DIB top-down,
      // so row 0 is the top row, as in the Bitmap.
      information.Size = 40;
      information.Width = bounds.Width;
      information.Height = -bounds.Height;
      information.Planes = 1;
      information.BitCount = 32;
      dc = Win.CreateCompatibleDC(IntPtr.Zero);
      IntPtr buffer;
      dib = Win.CreateDIBSection(dc, ref information, 0, out buffer, IntPtr.Zero, 0);
      if (dib == IntPtr.Zero)
        throw new Win32Exception(Marshal.GetLastWin32Error());
      previous = Win.SelectObject(dc, dib);
      // The Bitmap wraps the DIB's own pixel memory with a stride of width*4. GDI+ drawing lands
      // directly in the pixels that UpdateLayeredWindow reads from dc.
      bitmap = new Bitmap(bounds.Width, bounds.Height, bounds.Width * 4,
        PixelFormat.Format32bppPArgb, buffer);
      graphics = Graphics.FromImage(bitmap);
      Ink.Prepare(graphics);
    }
    Bounds = bounds;
    graphics.ResetTransform();
    graphics.Clear(Color.Transparent);
    // Save and Restore undo any transform or clip that the draw callback leaves behind, before the
    // next Paint.
    GraphicsState saved = graphics.Save();
    draw(graphics);
    graphics.Restore(saved);
    // The flush waits until GDI+ has finished writing the pixels, before the DC is handed to
    // UpdateLayeredWindow.
    graphics.Flush(FlushIntention.Sync);
    Win.Pt origin = new Win.Pt(bounds.Location), source = new Win.Pt();
    Win.Dim size = new Win.Dim(bounds.Width, bounds.Height);
    Win.Blend blend = new Win.Blend();
    // Opacity scales the whole window, on top of each pixel's own premultiplied alpha.
    blend.Opacity = opacity;
    blend.Alpha = 1;
    if (!Win.UpdateLayeredWindow(Handle, IntPtr.Zero, ref origin, ref size, dc, ref source,
                                 0, ref blend, 2))
      throw new Win32Exception(Marshal.GetLastWin32Error());
    // The window is made visible only on the first Paint after creation or Hide. Later paints just
    // update its contents and position.
    if (!shown)
    {
      Win.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0053);
      shown = true;
    }
  }

  public void Hide()
  {
    if (shown) Win.ShowWindow(Handle, 0);
    shown = false;
  }

  /// <summary>
  /// Reads from the most recently painted surface, in coordinates relative to Bounds. It needs at
  /// least one Paint first.
  /// </summary>
  public int AlphaAt(int x, int y)
  {
    return bitmap.GetPixel(x, y).A;
  }

  protected override void WndProc(ref Message m)
  {
    if (m.Msg == Win.MOUSEACTIVATE) { m.Result = new IntPtr(3); return; } // MA_NOACTIVATE
    if (m.Msg == 0x0014) { m.Result = new IntPtr(1); return; } // erase is unnecessary
    // The handler returns true to consume a message. Otherwise the default window procedure
    // handles it.
    if (Handler == null || !Handler(ref m)) base.WndProc(ref m);
  }

  public void Dispose()
  {
    // The handler is cleared first, so messages that arrive during teardown no longer reach the
    // owner.
    Handler = null;
    Hide();
    ReleaseSurface();
    // Mono 6.8 casts each window that it destroys to a Control's window and throws for a
    // NativeWindow; there the X window goes with the display connection.
    if (Handle != IntPtr.Zero)
      try {DestroyHandle();} catch (InvalidCastException) {}
  }
}
}

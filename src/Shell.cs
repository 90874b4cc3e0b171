namespace ScreenShot {
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

// Captures a region whose height exceeds one screen by scrolling and stitching. On each step
// the view is scrolled with wheel notches, the scroll offset is found by matching row hashes,
// and the newly revealed slice of pixels is appended. Stops on scroll-end, an offset that
// cannot be matched, a stop request, or the height cap. Sticky rows (headers/footers) are detected.
internal static class ScrollCapture {
  public const int MaxHeight = 20000;
  private const uint MOUSEEVENTF_WHEEL = 0x0800;
  /// <summary>
  /// Active and StopRequested are volatile because they are read inside the polling loops while
  /// message handlers run through DoEvents.
  /// </summary>
  public static volatile bool Active;
  public static volatile bool StopRequested;

  [DllImport("user32.dll")]
  private static extern bool SetCursorPos(int x, int y);

  [DllImport("user32.dll")]
  private static extern void mouse_event(uint f, int dx, int dy, uint data, UIntPtr extra);

  private static Bitmap Grab(Rectangle r) {
    var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
    using (var g = Graphics.FromImage(bmp))
      g.CopyFromScreen(r.Left, r.Top, 0, 0, r.Size, CopyPixelOperation.SourceCopy);
    return bmp;
  }

  // Per-row content hash + whether the row is a single flat color
  private static ulong[] RowHashes(Bitmap b, out bool[] uniform) {
    int w = b.Width, h = b.Height;
    var hashes = new ulong[h];
    uniform = new bool[h];
    var data = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
    var row = new int[w];
    for (int y = 0; y < h; y++) {
      Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long) y * data.Stride), row, 0, w);
      // This is 64-bit FNV-1a over the raw ARGB ints: offset basis, then xor and multiply by the
      // prime for each pixel.
      ulong hash = 14695981039346656037UL; bool flat = true; int first = row[0];
      for (int x = 0; x < w; x++) { hash = (hash ^ (uint) row[x]) * 1099511628211UL; if (row[x] != first) flat = false; }
      hashes[y] = hash; uniform[y] = flat;
    }
    b.UnlockBits(data);
    return hashes;
  }

  private static bool Same(ulong[] a, ulong[] b) {
    for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
    return true;
  }

  // Rows fixed at prev's top/bottom because they do not move with the content
  private static int FixedRows(ulong[] a, ulong[] b, bool fromTop) {
    int h = a.Length, n = 0;
    // Only the outer quarter of the view is scanned from each edge, so at most h/4 rows count as
    // sticky.
    for (int i = 0; i < h / 4; i++) {
      int y = fromTop ? i : h - 1 - i;
      if (a[y] != b[y]) break;
      n++;
    }
    return n;
  }

  // cur[y] == prev[y + s] (downward motion). Compares only the region that actually moves
  // (between the fixed header/footer), over matchable rows, so a uniform header or the
  // background outside the page can never fake an offset. Best match wins, not smallest.
  private static int FindShift(ulong[] prev, bool[] uPrev, ulong[] cur, bool down, int lo, int hi) {
    int best = -1; double bestF = 0;
    // The shift stops 24 rows short of the moving band, so every candidate keeps at least 24
    // overlapping rows. For example, lo = 40 and hi = 1000 try s = 1..936.
    for (int s = 1; s <= hi - lo - 24; s++) {
      int match = 0, total = 0;
      for (int y = lo; y < hi - s; y++) {
        int pa = down ? y + s : y;
        int cb = down ? y : y + s;
        if (uPrev[pa]) continue;                 // only rows with detail can disambiguate
        total++; if (prev[pa] == cur[cb]) match++;
      }
      // A shift scored on fewer than 8 detailed rows is skipped, so mostly flat views cannot
      // produce a confident match.
      if (total < 8) continue;                   // too little detail to decide: don't advance
      double f = (double) match / total;
      if (f > bestF + 1e-9) { bestF = f; best = s; }
    }
    // The 0.85 share allows some rows to differ, such as animated or cursor-touched rows, while
    // still rejecting unrelated views.
    return bestF >= 0.85 ? best : -1;
  }

  // Injects real wheel notches
  private static void Wheel(int notches, bool up) {
    for (int i = 0; i < notches; i++) {
      // 120 is one standard wheel notch. unchecked lets the negative value for downward travel
      // pass through the uint parameter.
      mouse_event(MOUSEEVENTF_WHEEL, 0, 0, unchecked((uint) (up ? 120 : -120)), UIntPtr.Zero);
      // The short pause spaces out the notches rather than delivering them as one burst.
      Thread.Sleep(15);
    }
  }

  // Pump the UI while we poll, so the status pill can repaint
  private static void Pump(int ms) {
    var until = DateTime.Now.AddMilliseconds(ms);
    while (DateTime.Now < until) {
      Application.DoEvents();
      Thread.Sleep(10);
    }
  }

  // Grab until two consecutive grabs agree. Smooth-scrolled content moves
  // continuously; a grab taken mid-flight will never stack against the next.
  private static Bitmap GrabStable(Rectangle r, out ulong[] hashes, out bool[] uniform) {
    // The wait lets the previous scroll or the pill's appearance settle before the first
    // comparison.
    Pump(160);
    var bmp = Grab(r);
    hashes = RowHashes(bmp, out uniform);
    var deadline = DateTime.Now.AddMilliseconds(1500);
    // If the content never settles within 1.5 s, the latest grab is returned anyway.
    while (DateTime.Now < deadline) {
      Pump(90);
      var next = Grab(r);
      var nh = RowHashes(next, out var nu);
      bool same = Same(hashes, nh);
      // Only the newest grab is kept. The older bitmap is disposed each round.
      bmp.Dispose();
      bmp = next;
      hashes = nh;
      uniform = nu;
      if (same) break;
    }
    return bmp;
  }

  public static Bitmap Run(Rectangle r, bool up) {
    Active = true;
    StopRequested = false;
    var savedPos = Cursor.Position;
    var pieces = new List<Bitmap>();
    var pill = new StatusPill(r);
    Bitmap prev = null; Bitmap first = null; Bitmap last = null;
    int fixedTop = -1, fixedBot = 0, total = 0;
    try {
      pill.ShowNoActivate();
      Pump(250);
      // The wheel goes to the window under the cursor, so the cursor is parked at the centre of
      // the area before the first grab.
      SetCursorPos(r.Left + r.Width / 2, r.Top + r.Height / 2);
      prev = GrabStable(r, out var prevHashes, out var prevU);
      // first is a separate copy because prev is disposed and replaced as the loop advances.
      first = new Bitmap(prev);
      total = r.Height;
      // Each notch is taken as about 100 scaled pixels. For example, a 1000 px area at Theme.UI =
      // 1 gives 5 notches. The result is at least 1.
      int notches = Math.Max(1, (int) (r.Height * 0.5 / (100 * Theme.UI))); // about half a screen per step
      int stalls = 0;
      pill.SetText(Localizer.LocalizeFormat("scroll.status", total));
      while (total < MaxHeight && !StopRequested) {
        // The cursor is re-centred each step in case it moved between steps.
        SetCursorPos(r.Left + r.Width / 2, r.Top + r.Height / 2); // content under the cursor
        Wheel(notches, up);
        var cur = GrabStable(r, out var curHashes, out var curU);
        if (StopRequested) { cur.Dispose(); break; }
        if (Same(prevHashes, curHashes)) { // the page did not move: end of scroll
          cur.Dispose();
          // A single unchanged grab can be a page that was slow to respond. Two in a row are
          // treated as the end of scrolling.
          if (++stalls >= 2) break;
          continue;
        }
        stalls = 0;
        // fixedTop starts at -1, so detection runs only once. Every later step uses the bands
        // found on the first real move.
        if (fixedTop < 0) { // sticky headers/footers: detected on the first move
          fixedTop = FixedRows(prevHashes, curHashes, up);
          fixedBot = FixedRows(prevHashes, curHashes, !up);
        }
        int h = r.Height;
        int lo = up ? fixedTop : fixedBot;
        int hi = up ? h - fixedBot : h - fixedTop;
        // Find the scroll offset; it is the height of the newly revealed slice
        int slice = FindShift(prevHashes, prevU, curHashes, down: !up, lo, hi);
        if (slice < 0) {
          cur.Dispose();
          if (notches <= 1) break; // cannot get any finer
          // The page is wheeled back to prev's view, so the halved step is matched against it.
          Wheel(notches, !up);
          notches = Math.Max(1, notches / 2);
          continue;
        }
        // This trims the last slice so the total never passes MaxHeight. For example, total =
        // 19800 and slice = 300 gives 200, the 200 new rows next to those already stitched.
        int shift = slice;
        slice = Math.Min(slice, MaxHeight - total); // land exactly on the cap
        // Once total reaches the cap, slice is 0 and the loop ends without an empty piece.
        if (slice <= 0) { cur.Dispose(); break; }
        // Scrolling up, the new rows sit just under the sticky header. Scrolling down, they sit
        // just above the footer. For example, h = 1000, fixedTop = 60, slice = 300 gives srcY =
        // 640.
        int srcY = up ? fixedTop + shift - slice : h - fixedTop - shift;
        var piece = cur.Clone(new Rectangle(0, srcY, r.Width, slice), PixelFormat.Format32bppArgb);
        pieces.Add(piece);
        total += slice;
        prev.Dispose(); prev = cur;
        prevHashes = curHashes; prevU = curU;
        pill.SetText(Localizer.LocalizeFormat("scroll.status", total));
      }
      // Ownership of the final view moves to last. prev is cleared so the finally block disposes
      // it only once.
      last = prev;
      prev = null;
      return Compose(r, up, first, last, pieces, Math.Max(0, fixedTop));
    } finally {
      Active = false;
      pill.Close(); pill.Dispose();
      SetCursorPos(savedPos.X, savedPos.Y);
      foreach (var pc in pieces) pc.Dispose();
      if (prev != null) prev.Dispose();
      if (first != null) first.Dispose();
      if (last != null) last.Dispose();
    }
  }

  private static Bitmap Compose(Rectangle r, bool up, Bitmap first, Bitmap last, List<Bitmap> pieces, int fixedRows) {
    int w = r.Width, h = r.Height;
    // With no slices, the result is just a copy of the first view, because the caller disposes
    // first.
    if (pieces.Count == 0) return new Bitmap(first);
    int stitched = 0;
    foreach (var p in pieces) stitched += p.Height;
    // The canvas is one full view plus every stitched slice.
    var img = new Bitmap(w, h + stitched, PixelFormat.Format32bppArgb);
    using (var g = Graphics.FromImage(img)) {
      if (!up) { // first view on top, slices below; the fixed footer comes from the last view
        int y = 0;
        // The first view is drawn without its bottom fixedRows so that the footer appears once, at
        // the very end.
        g.DrawImage(first, new Rectangle(0, 0, w, h - fixedRows), new Rectangle(0, 0, w, h - fixedRows), GraphicsUnit.Pixel);
        y = h - fixedRows;
        foreach (var p in pieces) { g.DrawImageUnscaled(p, 0, y); y += p.Height; }
        if (fixedRows > 0)
          g.DrawImage(last, new Rectangle(0, y, w, fixedRows), new Rectangle(0, h - fixedRows, w, fixedRows), GraphicsUnit.Pixel);
      } else { // first view at the bottom, slices above; the fixed header comes from the last view
        int y = img.Height - (h - fixedRows);
        g.DrawImage(first, new Rectangle(0, y, w, h - fixedRows), new Rectangle(0, fixedRows, w, h - fixedRows), GraphicsUnit.Pixel);
        foreach (var p in pieces) { y -= p.Height; g.DrawImageUnscaled(p, 0, y); }
        if (fixedRows > 0)
          g.DrawImage(last, new Rectangle(0, 0, w, fixedRows), new Rectangle(0, 0, w, fixedRows), GraphicsUnit.Pixel);
      }
    }
    return img;
  }
}

// The "Scrolling capture" status pill: tiny, click-through, never steals focus from the
// window it sits below.
internal class StatusPill : Form {
  private readonly Rectangle area;
  private string text = "";
  private readonly Font font = Theme.Ui(10f);

  public StatusPill(Rectangle area) {
    this.area = area;
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    TopMost = true;
    StartPosition = FormStartPosition.Manual;
    BackColor = Theme.Window;
    DoubleBuffered = true;
    Size = new Size((int) (300 * Theme.UI), (int) (38 * Theme.UI));
  }
  protected override bool ShowWithoutActivation { get { return true; } }
  protected override CreateParams CreateParams {
    get {
      var cp = base.CreateParams;
      // These flags keep the pill from taking focus, keep it out of Alt+Tab, and let mouse input
      // pass through to the window below.
      cp.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020; // NOACTIVATE | TOOLWINDOW | TRANSPARENT
      return cp;
    }
  }

  public void ShowNoActivate() {
    var screen = Screen.FromRectangle(area).Bounds;
    int margin = (int) (10 * Theme.UI);
    var p = new Point(area.Left + (area.Width - Width) / 2, area.Bottom + margin);
    // If the pill would fall below the screen, it moves above the area.
    if (p.Y + Height > screen.Bottom) p.Y = area.Top - margin - Height;
    if (p.Y < screen.Top) { // no room above or below: put it beside the area
      p.Y = area.Top + margin;
      p.X = area.Right + margin;
      if (p.X + Width > screen.Right) p.X = area.Left - margin - Width;
    }
    // The pill is clamped horizontally to the screen that contains the area.
    p.X = Math.Max(screen.Left, Math.Min(screen.Right - Width, p.X));
    Location = p;
    // Never show over the captured content: the grab would record the pill itself.
    if (new Rectangle(p, Size).IntersectsWith(area)) return;
    Show();
    using (var rgn = Theme.Round(new RectangleF(0, 0, Width, Height), Height / 2f))
      Region = new Region(rgn);
  }

  public void SetText(string t) {
    text = t;
    if (Visible) { Invalidate(); Update(); }
  }

  protected override void OnPaint(PaintEventArgs e) {
    var g = e.Graphics;
    g.Clear(Theme.Window);
    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    Theme.Glyph(g, text, font, Theme.Text, new RectangleF(0, 0, Width, Height));
  }
}

// SetForegroundWindow on its own often fails when another thread owns the foreground window,
// so input is briefly attached to that thread first.
internal static class Foreground {
  [DllImport("user32.dll")]
  private static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")]
  private static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
  [DllImport("kernel32.dll")]
  private static extern uint GetCurrentThreadId();
  [DllImport("user32.dll")]
  private static extern bool AttachThreadInput(uint a, uint b, bool attach);
  [DllImport("user32.dll")]
  private static extern bool SetForegroundWindow(IntPtr h);
  [DllImport("user32.dll")]
  private static extern bool BringWindowToTop(IntPtr h);

  public static void Force(Form f) {
    var fg = GetForegroundWindow();
    uint owner = GetWindowThreadProcessId(fg, IntPtr.Zero);
    uint me = GetCurrentThreadId();
    // Input is attached only when another thread owns the foreground window. The flag records
    // whether to detach afterwards.
    bool attached = owner != me && AttachThreadInput(owner, me, true);
    BringWindowToTop(f.Handle);
    SetForegroundWindow(f.Handle);
    // Detaching right after the calls keeps the two threads' input queues linked no longer than
    // needed.
    if (attached) AttachThreadInput(owner, me, false);
    f.Activate();
    f.Focus();
  }
}
}

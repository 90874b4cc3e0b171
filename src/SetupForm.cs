/*
 * A fixed-size setup window whose whole content is a list of ToolBar items. Build recreates that
 * list whenever the stage or the language changes. Stage 0 shows language pills, two checkboxes
 * and an install button. DoInstall switches to stage 1 and runs Installer.Install on a worker
 * thread while a timer repaints a moving bar. It then returns to the UI thread to show stage 2 or
 * 3 with launch and close buttons. Paint lambdas read the fields live, so a toggle needs only a
 * repaint, while fonts outlive one Build and are tracked for disposal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace ScreenShot
{
    /// <summary>
    /// Native setup wizard for the standalone installer, drawn with the same ToolBar,
    /// language list and theme as the rest of the program.
    /// </summary>
    internal sealed class SetupForm : Form
    {
        private readonly ToolBar surface;
        /// <summary>
        /// Scale factor; every pixel size below is multiplied by it, so at 1.5 the 560×400 client
        /// area becomes 840×600.
        /// </summary>
        private readonly float ui = Theme.UI;
        /// <summary>
        /// Defaults: autostart on, desktop shortcut off. Both reach Installer.Install as non-null
        /// values, so each choice is always applied.
        /// </summary>
        private bool autostart = true;
        private bool desktop;
        /// <summary>
        /// Read by the paint lambdas at draw time, so the progress text follows it without a
        /// rebuild.
        /// </summary>
        private int stage; // 0 choice, 1 installing, 2 done, 3 failed
        private string error;
        private readonly Bitmap logo;
        // Fonts the items of the current Build paint with; the next Build and the close free them.
        private readonly List<Font> fonts = new List<Font>();

        public SetupForm()
        {
            Text = "GarneLia";
            Icon = AppIcon.Small();
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Window;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size((int)(560 * ui), (int)(400 * ui));
            // Created once here and drawn by every rebuilt header.
            logo = AppIcon.Picture((int)(72 * ui));

            surface = new ToolBar { Dock = DockStyle.Fill };
            Controls.Add(surface);
            // A language switch rebuilds every label. The handler is removed again in
            // OnFormClosed.
            Localizer.Changed += Build;
            Build();
        }

        private void Build()
        {
            float W = ClientSize.Width, H = ClientSize.Height;
            float pad = 36 * ui;
            // Items go first and fonts after, so no remaining item can paint with a font that was
            // just disposed.
            surface.Items.Clear();
            surface.Separators.Clear();
            foreach (Font f in fonts) f.Dispose();
            fonts.Clear();

            // The header's fonts and brushes are created and freed inside each paint, so they
            // never enter the fonts list.
            surface.Items.Add(new ToolBar.Item { Bounds = new RectangleF(0, 0, W, 150 * ui), Paint = (g, it) =>
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(logo, pad, 34 * ui);
                using (Font nf = new Font("Segoe UI Semibold", 22f))
                using (SolidBrush ks = new SolidBrush(Theme.Text))
                    g.DrawString("Dorlefen", nf, ks, pad + 88 * ui, 30 * ui);
                using (Font uf = Theme.Ui(10f))
                using (SolidBrush kd = new SolidBrush(Theme.TextDim))
                    g.DrawString(Localizer.Localize("in.welcome"), uf, kd, new RectangleF(pad + 90 * ui, 76 * ui, W - pad * 2 - 90 * ui, 50 * ui));
                using (Font vf = Theme.Ui(8.5f))
                using (SolidBrush kv = new SolidBrush(Color.FromArgb(110, 110, 116)))
                    g.DrawString("v" + Installer.Version, vf, kv, W - pad - 40 * ui, 34 * ui);
            } });

            if (stage == 0) BuildChoice(W, H, pad);
            else BuildProgress(W, H, pad);
            surface.Invalidate();
        }

        private void BuildChoice(float W, float H, float pad)
        {
            // Language
            float barTop = 160 * ui;
            surface.Items.Add(new ToolBar.Item { Bounds = new RectangleF(pad, barTop, 200 * ui, 22 * ui), Paint = (g, it) =>
            {
                using (Font f = Theme.Ui(9f)) using (SolidBrush b = new SolidBrush(Theme.TextDim))
                    g.DrawString(Localizer.Localize("in.lang"), f, b, it.Bounds.X, it.Bounds.Y);
            } });
            barTop += 26 * ui;
            float x = pad;
            // One rounded pill per language, laid left to right.
            for (int i = 0; i < Localizer.Codes.Length; i++)
            {
                // A copy of the loop index, so each Click and Paint closure keeps its own language
                // rather than the final value of i.
                int idx = i;
                // Chinese uses a CJK-capable face. The font stays in the list because the paint
                // lambda uses it long after this loop.
                Font bf = Localizer.Codes[i] == "zh" ? new Font("Microsoft YaHei UI", 9.5f) : new Font("Segoe UI", 9.5f);
                fonts.Add(bf);
                Size tw = TextRenderer.MeasureText(Localizer.NativeNames[i], bf);
                // Width is the text width plus 26*ui, and the next pill starts 8*ui further on;
                // e.g. at ui 1 a 60 px name gives an 86 px pill and the next x is 94 px on.
                float w = tw.Width + 26 * ui;
                surface.Items.Add(new ToolBar.Item { Bounds = new RectangleF(x, barTop, w, 32 * ui), Paint = (g, it) =>
                {
                    bool cur = Localizer.CurrentIndex == idx;
                    // A radius of half the height gives fully round ends. The current language is
                    // accent-filled, a hovered one uses Selected, and any other uses Hover.
                    Theme.Fill(g, it.Bounds, it.Bounds.Height / 2, cur ? Theme.Accent : it.Hover ? Theme.Selected : Theme.Hover);
                    Theme.Glyph(g, Localizer.NativeNames[idx], bf, cur ? Color.White : Theme.Text, it.Bounds);
                }, Click = () => Localizer.Current = Localizer.Codes[idx] });
                x += w + 8 * ui;
            }

            // Choices - styled checkboxes rather than the OS's box.
            float cy = barTop + 54 * ui;
            // Getter and setter lambdas let the checkbox paint and toggle the form's own fields
            // rather than a copied value.
            AddCheck(pad, cy, () => Localizer.Localize("in.autostart"), () => autostart, v => autostart = v);
            AddCheck(pad, cy + 34 * ui, () => Localizer.Localize("in.desktop"), () => desktop, v => desktop = v);

            Font bfontChoice = Theme.UiBold(11f);
            fonts.Add(bfontChoice);
            // At least 170*ui wide, or the label width plus 50*ui if that is larger, and anchored
            // to the bottom-right corner inside the padding.
            float bw = Math.Max(170 * ui, TextRenderer.MeasureText(Localizer.Localize("in.install"), bfontChoice).Width + 50 * ui), bh = 44 * ui;
            surface.Items.Add(new ToolBar.Item { Bounds = new RectangleF(W - pad - bw, H - pad - bh + 6 * ui, bw, bh), Paint = (g, it) =>
            {
                Theme.Fill(g, it.Bounds, bh / 2, it.Down ? Color.FromArgb(0, 110, 220) : it.Hover ? Theme.AccentHover : Theme.Accent);
                Theme.Glyph(g, Localizer.Localize("in.install"), bfontChoice, Color.White, it.Bounds);
            }, Click = DoInstall });
        }

        private void AddCheck(float x, float y, Func<string> text, Func<bool> get, Action<bool> set)
        {
            Font f = Theme.Ui(10f);
            fonts.Add(f);
            // The hit area reaches 4*ui left of and above the box and 360*ui across, so clicking
            // the label toggles it too.
            surface.Items.Add(new ToolBar.Item { Bounds = new RectangleF(x - 4 * ui, y - 4 * ui, 360 * ui, 30 * ui), Paint = (g, it) =>
            {
                RectangleF box = new RectangleF(x, y + 1 * ui, 20 * ui, 20 * ui);
                bool on = get();
                Theme.Fill(g, box, 5 * ui, on ? Theme.Accent : it.Hover ? Theme.Selected : Theme.Hover);
                // The tick is a three-point polyline drawn only while the option is on.
                if (on) using (Pen p = new Pen(Color.White, 2f * ui) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(p, new[] { new PointF(box.X + 5 * ui, box.Y + 10.5f * ui), new PointF(box.X + 8.5f * ui, box.Y + 14 * ui), new PointF(box.X + 15 * ui, box.Y + 6.5f * ui) });
                using (SolidBrush b = new SolidBrush(Theme.Text)) g.DrawString(text(), f, b, x + 30 * ui, y);
            }, Click = () => { set(!get()); surface.Invalidate(); } });
        }

        private void BuildProgress(float W, float H, float pad)
        {
            surface.Items.Add(new ToolBar.Item { Bounds = new RectangleF(pad, 170 * ui, W - pad * 2, 120 * ui), Paint = (g, it) =>
            {
                // On failure, the exception message stored in error is appended to the localized
                // prefix.
                string msg = stage == 1 ? Localizer.Localize("in.installing") : stage == 2 ? Localizer.Localize("in.done") : Localizer.Localize("in.failed") + error;
                using (Font f = Theme.Ui(11f)) using (SolidBrush b = new SolidBrush(stage == 3 ? Color.FromArgb(255, 105, 97) : Theme.Text))
                    g.DrawString(msg, f, b, it.Bounds);
                if (stage == 1)
                {
                    RectangleF bar = new RectangleF(it.Bounds.X, it.Bounds.Y + 50 * ui, it.Bounds.Width, 6 * ui);
                    Theme.Fill(g, bar, 3 * ui, Theme.Hover);
                    // Cycles from 0 to 1 every 1600 ms. The segment is a quarter of the bar and
                    // its left edge travels across the other three quarters, so at x = 0.5 it
                    // starts 37.5% in, and at 1 it ends flush right.
                    float x = (Environment.TickCount % 1600) / 1600f;
                    Theme.Fill(g, new RectangleF(bar.X + bar.Width * 0.75f * x, bar.Y, bar.Width * 0.25f, bar.Height), 3 * ui, Theme.Accent);
                }
            } });
            // No buttons while installing, so the window offers nothing to click until the worker
            // reports back.
            if (stage < 2) return;
            Font bfontLaunch = Theme.UiBold(11f);
            fonts.Add(bfontLaunch);
            float bh = 44 * ui, right = W - pad;
            // Buttons are placed right to left: right is a cursor that moves left past each button
            // and a 10*ui gap.
            if (stage == 2)
            {
                // Launch is offered only after a successful install.
                float bw = Math.Max(150 * ui, TextRenderer.MeasureText(Localizer.Localize("in.launch"), bfontLaunch).Width + 50 * ui);
                right -= bw;
                surface.Items.Add(new ToolBar.Item { Bounds = new RectangleF(right, H - pad - bh + 6 * ui, bw, bh), Paint = (g, it) =>
                {
                    Theme.Fill(g, it.Bounds, bh / 2, it.Down ? Color.FromArgb(0, 110, 220) : it.Hover ? Theme.AccentHover : Theme.Accent);
                    Theme.Glyph(g, Localizer.Localize("in.launch"), bfontLaunch, Color.White, it.Bounds);
                }, Click = () => { try { Installer.Launch(); } catch { } Close(); } });
                right -= 10 * ui;
            }
            // Close is shown both after success and after failure, at least 120*ui wide.
            float cw = Math.Max(120 * ui, TextRenderer.MeasureText(Localizer.Localize("in.close"), bfontLaunch).Width + 40 * ui);
            surface.Items.Add(new ToolBar.Item { Bounds = new RectangleF(right - cw, H - pad - bh + 6 * ui, cw, bh), Paint = (g, it) =>
            {
                Theme.Fill(g, it.Bounds, bh / 2, it.Down ? Theme.Selected : it.Hover ? Color.FromArgb(62, 62, 66) : Theme.Hover);
                Theme.Glyph(g, Localizer.Localize("in.close"), bfontLaunch, Theme.Text, it.Bounds);
            }, Click = Close });
        }

        private void DoInstall()
        {
            // Rebuilding at stage 1 removes the install button, so a second click cannot start
            // another install.
            stage = 1; Build();
            // Runs on the UI thread and repaints every 30 ms to move the progress bar. It is
            // stopped and freed in the completion callback.
            var anim = new System.Windows.Forms.Timer { Interval = 30 }; anim.Tick += (s, e) => surface.Invalidate(); anim.Start();
            // The options are copied before the thread starts, so the worker never reads form
            // fields.
            bool ast = autostart, dsk = desktop;
            var t = new Thread(() =>
            {
                string err = null;
                try { Installer.Install(ast, dsk); }
                catch (Exception e) { err = e.Message; }
                // Stage, error and Build touch the form, so they run back on the UI thread through
                // BeginInvoke.
                BeginInvoke((Action)(() =>
                {
                    anim.Stop(); anim.Dispose();
                    error = err; stage = err == null ? 2 : 3; Build();
                }));
            });
            // The apartment must be set before Start; .NET rejects the change on a running thread.
            t.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive once the window is gone.
            t.IsBackground = true;
            t.Start();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Needs the window handle, so it runs only after the base class has created it.
            Theme.DarkTitleBar(Handle);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Localizer.Changed is static and would otherwise keep calling Build on this closed
            // form.
            Localizer.Changed -= Build;
            base.OnFormClosed(e);
            // Frees the fonts held by the last Build; the header fonts were already freed after
            // each paint.
            foreach (Font f in fonts) f.Dispose();
        }
    }
}

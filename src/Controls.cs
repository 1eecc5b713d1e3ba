/*
 * Supplies the launcher window's own painted controls. ArtPanel is the window's root: it draws the
 * background art scaled to cover it under a black dim, and ForeverHero is the same painting used
 * for the banner on the home page. GlassPanel lays a translucent tint over whatever art lies
 * behind it, or a flat fill while Theme.Solid is set. The top tabs, the sidebar links and the play
 * button share one owner-drawn button base that paints the art behind itself first, so they sit
 * on the glass without a box around them. TransferStrip is the thin progress line in the footer.
 * Every colour that follows the theme is read from Theme at paint time.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NorsaTra
{
    /// <summary>
    /// A double-buffered panel that paints Art scaled to cover it, then a black overlay with alpha
    /// DimOpacity. Without Art it paints the window background colour. The panel never disposes
    /// Art: the same images are shared with the background pool and the hero banner.
    /// </summary>
    internal class ArtPanel : Panel
    {
        /// <summary>
        /// Image to show, or null. The caller invalidates after changing it.
        /// </summary>
        public Image Art;
        /// <summary>
        /// Alpha (0 to 255) of the black layer over the art. The caller invalidates after changing
        /// it.
        /// </summary>
        public int DimOpacity;
        /// <summary>
        /// The scaled and dimmed art at the panel's size, rebuilt when Art, DimOpacity or the size
        /// changes, so child controls that paint the art behind them only copy pixels.
        /// </summary>
        private Bitmap Cache;
        private Image CacheArt;
        private int CacheDim;

        public ArtPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(12, 15, 20);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            PaintArt(e.Graphics);
        }

        /// <summary>
        /// Paints the panel's background into g in the panel's own coordinates. ChromePaint.ParentArt
        /// calls it to draw the art behind a child.
        /// </summary>
        internal void PaintArt(Graphics g)
        {
            if (Art == null || Width <= 0 || Height <= 0)
            {
                using (SolidBrush b = new SolidBrush(BackColor))
                    g.FillRectangle(b, ClientRectangle);
                return;
            }
            if (Cache == null || CacheArt != Art || CacheDim != DimOpacity || Cache.Size != ClientSize)
            {
                if (Cache != null) Cache.Dispose();
                Cache = new Bitmap(Width, Height);
                using (Graphics cg = Graphics.FromImage(Cache))
                {
                    // Cover scaling: the larger of the two ratios fills both sides, and the
                    // overflow is split evenly, so a 1180x720 image in an 860x225 banner is drawn
                    // 860x525 with its middle band showing.
                    float scale = Math.Max((float)Width / Art.Width, (float)Height / Art.Height);
                    float w = Art.Width * scale, h = Art.Height * scale;
                    cg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // Two spare pixels on each side keep the smoothing's faded outer rim out of
                    // the panel.
                    cg.DrawImage(Art, (Width - w) / 2f - 2, (Height - h) / 2f - 2, w + 4, h + 4);
                    using (SolidBrush dim = new SolidBrush(Color.FromArgb(DimOpacity, 0, 0, 0)))
                        cg.FillRectangle(dim, 0, 0, Width, Height);
                }
                CacheArt = Art;
                CacheDim = DimOpacity;
            }
            g.DrawImageUnscaled(Cache, 0, 0);
        }

        /// <summary>
        /// A whole-panel invalidation (theme, glass or art change, RestyleAccent and
        /// ApplyBgChoice) must repaint every control over the art. Invalidate(true) under Mono
        /// reaches only the direct children and the transparent ones below them, so the opaque
        /// descendants (chips, settings rows) are invalidated here too.
        /// </summary>
        protected override void OnInvalidated(InvalidateEventArgs e)
        {
            base.OnInvalidated(e);
            if (e.InvalidRect == ClientRectangle) InvalidateTree(this);
        }

        static void InvalidateTree(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                c.Invalidate();
                InvalidateTree(c);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the private cache is freed; Art belongs to the caller.
            if (disposing && Cache != null) { Cache.Dispose(); Cache = null; }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The home page banner: paints its Art like the window root, with a lighter dim so the
    /// picture reads clearly behind the banner's transparent labels.
    /// </summary>
    internal sealed class ForeverHero : ArtPanel
    {
        public ForeverHero()
        {
            DimOpacity = 60;
        }
    }

    /// <summary>
    /// A rounded panel tinted with Fill. The art behind shows through the tint, unless Theme.Solid
    /// is set, when Fill is painted opaque. Its BackColor is Transparent so child labels and panels
    /// that keep the inherited colour show the glass.
    /// </summary>
    internal class GlassPanel : Panel
    {
        /// <summary>
        /// Tint colour; Color.Empty gives the default dark tint. Its own alpha is ignored.
        /// </summary>
        public Color Fill;

        public GlassPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            PaintGlass(e.Graphics);
        }

        /// <summary>
        /// Paints the art behind the panel, then the tint and a thin accent edge, in the panel's
        /// own coordinates. ChromePaint.ParentArt calls it for controls that sit on the glass.
        /// </summary>
        internal void PaintGlass(Graphics g)
        {
            ChromePaint.ParentArt(this, g);
            Color fill = Fill.IsEmpty ? Color.FromArgb(14, 18, 26) : Fill;
            SmoothingMode mode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = ChromePaint.Round(new Rectangle(0, 0, Width - 1, Height - 1), 10))
            {
                using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.Solid ? 255 : 200, fill)))
                    g.FillPath(b, path);
                using (Pen edge = new Pen(Theme.Alpha(70, Theme.Border)))
                    g.DrawPath(edge, path);
            }
            g.SmoothingMode = mode;
        }
    }

    /// <summary>
    /// Base of the owner-drawn buttons that sit on the art or the glass: flat, no system chrome,
    /// the background behind the button painted first, and a hover flag for the subclasses.
    /// </summary>
    internal abstract class ChromeButton : Button
    {
        /// <summary>
        /// True while the pointer is over the button.
        /// </summary>
        protected bool Hot;

        protected ChromeButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { Hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { Hot = false; Invalidate(); base.OnMouseLeave(e); }

        /// <summary>
        /// A disabled button gets no mouse-leave, so the hover flag is dropped here.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { Hot = false; base.OnEnabledChanged(e); }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The background is drawn at the start of OnPaint instead.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            ChromePaint.ParentArt(this, e.Graphics);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            PaintFace(e.Graphics);
        }

        /// <summary>
        /// Draws the button itself over the background.
        /// </summary>
        protected abstract void PaintFace(Graphics g);

        /// <summary>
        /// Draws Text in r, one line, cut with an ellipsis when too long.
        /// </summary>
        protected void DrawLabel(Graphics g, Rectangle r, Color color, TextFormatFlags align)
        {
            TextRenderer.DrawText(g, Text, Font, r, color, align | TextFormatFlags.VerticalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// One of the top page tabs. Like SettingsNav: Selected is a plain field and the caller
    /// invalidates after changing it.
    /// </summary>
    internal sealed class NavTab : ChromeButton
    {
        public bool Selected;

        public NavTab()
        {
            Font = new Font("Segoe UI Semibold", 10.5f);
        }

        protected override void PaintFace(Graphics g)
        {
            // A selected tab gets an accent wash and a 3 px accent rail along its bottom edge; a
            // hovered one a fainter wash.
            if (Selected || Hot)
            {
                using (GraphicsPath p = ChromePaint.Round(new Rectangle(0, 0, Width - 1, Height - 1), 6))
                using (SolidBrush wash = new SolidBrush(Theme.Alpha(Selected ? 44 : 22, Theme.Accent)))
                    g.FillPath(wash, p);
            }
            if (Selected)
            {
                using (Pen rail = new Pen(Theme.Accent, 3f))
                    g.DrawLine(rail, 10, Height - 2, Width - 10, Height - 2);
            }
            DrawLabel(g, ClientRectangle, Selected ? Theme.AccentText : Hot ? Theme.AccentBright : Color.FromArgb(210, 200, 186),
                TextFormatFlags.HorizontalCenter);
        }
    }

    /// <summary>
    /// A sidebar link: a faint outlined row with its text at the left, brighter under the pointer.
    /// </summary>
    internal sealed class QuickLink : ChromeButton
    {
        public QuickLink()
        {
            Font = new Font("Segoe UI Semibold", 9.5f);
        }

        protected override void PaintFace(Graphics g)
        {
            using (GraphicsPath p = ChromePaint.Round(new Rectangle(0, 0, Width - 1, Height - 1), 6))
            {
                if (Hot)
                {
                    using (SolidBrush wash = new SolidBrush(Theme.Alpha(30, Theme.Accent)))
                        g.FillPath(wash, p);
                }
                using (Pen edge = new Pen(Theme.Alpha(Hot ? 200 : 90, Theme.Border)))
                    g.DrawPath(edge, p);
            }
            DrawLabel(g, new Rectangle(12, 0, Width - 16, Height), Hot ? Theme.AccentText : Color.FromArgb(233, 239, 247),
                TextFormatFlags.Left);
        }
    }

    /// <summary>
    /// The large Play button: an accent fill with dark text, AccentBright under the pointer, the
    /// colours MakeGoldButton gives. MutedLook dims it while it is disabled; the caller
    /// invalidates after setting it.
    /// </summary>
    internal sealed class GoldPlayButton : ChromeButton
    {
        public bool MutedLook;

        protected override void PaintFace(Graphics g)
        {
            bool live = Enabled && !MutedLook;
            using (GraphicsPath p = ChromePaint.Round(new Rectangle(0, 0, Width - 1, Height - 1), 8))
            {
                using (SolidBrush fill = new SolidBrush(live ? (Hot ? Theme.AccentBright : Theme.Accent) : Theme.Alpha(70, Theme.AccentDim)))
                    g.FillPath(fill, p);
                if (!live)
                {
                    using (Pen edge = new Pen(Theme.Alpha(140, Theme.AccentDim)))
                        g.DrawPath(edge, p);
                }
            }
            DrawLabel(g, ClientRectangle, live ? Theme.OnAccent : Color.FromArgb(170, 162, 148), TextFormatFlags.HorizontalCenter);
        }
    }

    /// <summary>
    /// The footer's thin progress line: a faint track with an accent fill for Value percent.
    /// </summary>
    internal sealed class TransferStrip : Control
    {
        /// <summary>
        /// Progress from 0 to 100, a plain field like NavTab.Selected: the caller invalidates.
        /// </summary>
        public int Value;

        public TransferStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The background is drawn at the start of OnPaint instead.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ChromePaint.ParentArt(this, g);
            using (SolidBrush track = new SolidBrush(Theme.Alpha(60, Theme.AccentDim)))
                g.FillRectangle(track, ClientRectangle);
            using (SolidBrush fill = new SolidBrush(Theme.Accent))
                g.FillRectangle(fill, 0, 0, Width * Value / 100, Height);
        }
    }
}

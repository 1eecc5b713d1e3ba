/*
 * Supplies the dark launcher's custom controls, built around a scrolling viewport.
 * SmoothScrollPanel holds a Surface panel and shifts it to a negative Y offset that eases toward a
 * target on a timer. It also paints its own scrollbar track and thumb. Relayout must run after
 * children are added, moved or hidden, so that the Surface height and scroll range are current.
 * WheelRouter, once registered as an application message filter, sends wheel messages to the
 * nearest visible panel's Nudge. FeedHost stacks FeedCard controls on that Surface, while
 * SettingsNav, ChoiceRow and ToggleRow are owner-drawn rows whose Selected or On state callers
 * set.
 */
using System;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

[assembly: System.Reflection.AssemblyVersion("1.8.59.0")]
namespace NorsaTra
{
   // A panel that smooth-scrolls a content surface and draws its own scrollbar.
    internal class SmoothScrollPanel : System.Windows.Forms.Panel
    {
        /// <summary>
        /// Callers add their children here rather than to the panel. Scrolling moves this one panel
        /// to (0, -CurrentY), never the children themselves.
        /// </summary>
        public readonly System.Windows.Forms.Panel Surface;
        /// <summary>
        /// Calls Step every 10 ms while CurrentY lags TargetY. Step stops it once the target is
        /// reached.
        /// </summary>
        private readonly System.Windows.Forms.Timer Anim;
        /// <summary>
        /// Offset the animation heads for. Nudge, track clicks and thumb drags change it, and Clamp
        /// keeps it in 0..MaxScroll.
        /// </summary>
        private int TargetY;
        /// <summary>
        /// Offset actually shown, which trails TargetY during an animation.
        /// </summary>
        private int CurrentY;
        /// <summary>
        /// True from a left press on the thumb until any mouse-up.
        /// </summary>
        private bool DragThumb;
        /// <summary>
        /// Distance from the thumb top to the press point, so the thumb keeps its grip point
        /// instead of jumping its top to the cursor.
        /// </summary>
        private int DragOff;

        public SmoothScrollPanel()
        {
            // The scrollbar is self-drawn, so UserPaint with double buffering lets it repaint
            // without flicker. ResizeRedraw repaints everything on resize, because the track
            // position follows Width.
            this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw
                | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            this.DoubleBuffered = true;
            // Scrolling is done by moving Surface, not by the built-in AutoScroll.
            this.AutoScroll = false;
            this.BackColor = System.Drawing.Color.FromArgb(18, 14, 16);
            // Canvas is the nested double-buffered panel class defined at the end of this class.
            Surface = new Canvas();
            Surface.BackColor = System.Drawing.Color.FromArgb(18, 14, 16);
            Surface.Location = new System.Drawing.Point(0, 0);
            this.Controls.Add(Surface);
            Anim = new System.Windows.Forms.Timer();
            Anim.Interval = 10;
            Anim.Tick += (o, ev) => Step();
            // Any size or visibility change can alter the viewport, so the content size and scroll
            // range are recomputed then.
            this.Resize += (o, ev) => Relayout();
            this.VisibleChanged += (o, ev) => { if (this.Visible) Relayout(); };
        }

        /// <summary>
        /// Content height minus viewport height, never negative. For example, a Surface of 1500 in
        /// a 600-high panel gives 900, and content that fits gives 0.
        /// </summary>
        int MaxScroll { get { return System.Math.Max(0, Surface.Height - System.Math.Max(1, this.Height)); } }

        private const int BarW = 14;

        System.Drawing.Rectangle TrackRect
        {
            // A BarW-wide strip down the right edge, with X floored at 0 when the panel is
            // narrower than the bar.
            get { return new System.Drawing.Rectangle(System.Math.Max(0, this.Width - BarW), 0, BarW, System.Math.Max(1, this.Height)); }
        }

        System.Drawing.Rectangle ThumbRect
        {
            get
            {
                int max = MaxScroll;
                int viewH = System.Math.Max(1, this.Height);
                int contentH = System.Math.Max(viewH, Surface.Height);
                // Thumb height is proportional to view/content, with a floor of 32. For example,
                // 600*600/1500 = 240. The long cast keeps viewH*viewH from overflowing int.
                int thumbH = System.Math.Max(32, (int)((long)viewH * viewH / contentH));
                // When the content barely exceeds the view, the thumb is capped to leave 2 px at
                // each end, but it never gets shorter than 16.
                if (thumbH > viewH - 4) thumbH = System.Math.Max(16, viewH - 4);
                // Travel range of the thumb top inside those 2 px margins, floored at 1 so later
                // divisions are safe.
                int span = System.Math.Max(1, viewH - thumbH - 4);
                int thumbTop = 2;
                // Maps CurrentY linearly onto the travel. With view 600, thumb 240 (span 356) and
                // max 900, CurrentY 450 gives 2 + 178 = 180.
                if (max > 0) thumbTop = 2 + (int)((long)CurrentY * span / max);
                // The thumb is 8 px wide, inset 3 px from the track's left edge.
                return new System.Drawing.Rectangle(this.Width - BarW + 3, thumbTop, 8, thumbH);
            }
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Graphics g = e.Graphics;
            // Clears the whole client area. Only the bar strip to the right of Surface is normally
            // left uncovered.
            g.Clear(this.BackColor);
            System.Drawing.Rectangle track = TrackRect;
            using (System.Drawing.SolidBrush trackFill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(28, 22, 18)))
                g.FillRectangle(trackFill, track);
            using (System.Drawing.Pen trackEdge = new System.Drawing.Pen(System.Drawing.Color.FromArgb(140, 212, 175, 98)))
                g.DrawRectangle(trackEdge, track.X, track.Y, track.Width - 1, track.Height - 1);
            System.Drawing.Rectangle th = ThumbRect;
            if (th.Height > 0)
            {
                // The thumb is solid when there is room to scroll and faded when the content fits.
                using (System.Drawing.SolidBrush thumbFill = new System.Drawing.SolidBrush(MaxScroll > 0
                    ? System.Drawing.Color.FromArgb(212, 175, 98) : System.Drawing.Color.FromArgb(80, 212, 175, 98)))
                    g.FillRectangle(thumbFill, th);
                using (System.Drawing.Pen thumbEdge = new System.Drawing.Pen(System.Drawing.Color.FromArgb(240, 210, 140)))
                    g.DrawRectangle(thumbEdge, th.X, th.Y, th.Width - 1, th.Height - 1);
            }
        }

        /// <summary>
        /// Jumps to the top without animating: both offsets are zeroed before ApplyOffset. Relayout
        /// then resizes and re-clamps.
        /// </summary>
        public void ResetScroll() { TargetY = 0; CurrentY = 0; ApplyOffset(); Relayout(); }

        /// <summary>
        /// Only the sign of the delta counts, so each call moves 96 px whatever its size. A
        /// positive delta (wheel pushed away) scrolls up. The timer is started only if idle, so
        /// repeated notches just move the target further.
        /// </summary>
        public void Nudge(int wheelDelta)
        {
            int step = wheelDelta > 0 ? -96 : 96;
            TargetY += step;
            Clamp();
            if (!Anim.Enabled) Anim.Start();
        }

        // Size the content canvas to cover all children and fit the viewport width.
        public void Relayout()
        {
            // The viewport width excludes the bar and is floored at 40. Hidden children are
            // skipped, so they add no scroll range.
            int viewH = System.Math.Max(1, this.Height);
            int viewW = System.Math.Max(40, this.Width - BarW);
            int bottom = 8;
            foreach (System.Windows.Forms.Control c in Surface.Controls)
            {
                if (!c.Visible) continue;
                if (c.Bottom > bottom) bottom = c.Bottom;
            }
            // Adds bottom padding. For example, if the lowest visible child ends at 700, the
            // Surface becomes 716 tall, or the viewport height if that is taller.
            bottom += 16;
            Surface.Width = viewW;
            Surface.Height = System.Math.Max(bottom, viewH);
            // Resizing may have shrunk MaxScroll, so both offsets are clamped before ApplyOffset
            // moves Surface to the clamped CurrentY.
            Clamp();
            ApplyOffset();
            this.Invalidate();
        }

        void Clamp()
        {
            // Keeps both offsets within 0..MaxScroll. Nudge and track paging rely on this after
            // adding their steps.
            int max = MaxScroll;
            if (TargetY < 0) TargetY = 0;
            if (TargetY > max) TargetY = max;
            if (CurrentY < 0) CurrentY = 0;
            if (CurrentY > max) CurrentY = max;
        }

        void Step()
        {
            // Eases by moving 28% of the remaining distance per tick, truncated. For example, from
            // 0 toward 96 it goes 26, then 45, then 59.
            int remain = TargetY - CurrentY;
            int nextY = CurrentY + (int)(remain * 0.28);
            // Near the end, 28% truncates to zero (a remainder of 3 gives 0.84, which becomes 0).
            // Stepping 1 px toward the target guarantees the animation finishes.
            if (nextY == CurrentY && TargetY != CurrentY) nextY = CurrentY + System.Math.Sign(remain);
            // Within 1 px it snaps exactly onto the target and stops the timer.
            if (System.Math.Abs(TargetY - nextY) <= 1) { nextY = TargetY; Anim.Stop(); }
            CurrentY = nextY;
            ApplyOffset();
        }

        void ApplyOffset()
        {
            Surface.Location = new System.Drawing.Point(0, -CurrentY);
            // Only the track strip is invalidated, because the thumb is the only part this panel
            // draws that depends on CurrentY.
            this.Invalidate(TrackRect);
        }

        protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
        {
            // Wheel messages reaching the panel directly get the same 96 px nudge that routed ones
            // do.
            Nudge(e.Delta);
        }

        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != System.Windows.Forms.MouseButtons.Left) return;
            // Only left presses inside the bar strip matter. Clicks elsewhere fall to the base
            // handling only.
            if (!TrackRect.Contains(e.Location)) return;
            System.Drawing.Rectangle th = ThumbRect;
            if (th.Contains(e.Location))
            {
                DragThumb = true;
                DragOff = e.Y - th.Y;
                // Capturing the mouse keeps moves and the release arriving even when the cursor
                // leaves the panel mid-drag.
                this.Capture = true;
            }
            else
            {
                // A click above or below the thumb pages by the viewport height minus 40, with a
                // floor of 48, and animates there. A 600-high panel pages 560 px.
                int page = System.Math.Max(48, this.Height - 40);
                TargetY += e.Y < th.Y ? -page : page;
                Clamp();
                if (!Anim.Enabled) Anim.Start();
            }
        }

        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!DragThumb) return;
            int viewH = System.Math.Max(1, this.Height);
            int thumbH = ThumbRect.Height;
            int span = System.Math.Max(1, viewH - thumbH - 4);
            int thumbTop = e.Y - DragOff;
            if (thumbTop < 2) thumbTop = 2;
            if (thumbTop > span + 2) thumbTop = span + 2;
            int max = MaxScroll;
            // Inverse of the ThumbRect mapping. With span 356 and max 900, a thumb top of 180
            // gives (180-2)*900/356 = 450.
            TargetY = max <= 0 ? 0 : (int)((long)(thumbTop - 2) * max / span);
            // CurrentY is set directly so the content follows the pointer without easing. A
            // running animation then stops on its next tick, since nothing is left to cover.
            CurrentY = TargetY;
            Clamp();
            ApplyOffset();
        }

        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any button release ends a drag and frees the capture.
            DragThumb = false;
            this.Capture = false;
        }

        /// <summary>
        /// DoubleBuffered is protected on Control, so a subclass is needed to turn it on for the
        /// Surface.
        /// </summary>
        sealed class Canvas : System.Windows.Forms.Panel
        {
            public Canvas()
            {
                this.SetStyle(System.Windows.Forms.ControlStyles.ResizeRedraw | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
                    | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
                this.DoubleBuffered = true;
            }
        }
    }

    // Send mouse-wheel messages to the nearest visible smooth-scroll panel that contains the
    // target control, so the wheel rolls the page instead of flipping the selected tab.
    internal sealed class WheelRouter : System.Windows.Forms.IMessageFilter
    {
        public bool PreFilterMessage(ref System.Windows.Forms.Message m)
        {
            // Any message other than WM_MOUSEWHEEL passes through untouched.
            if (m.Msg != 0x020A) return false;
            System.Windows.Forms.Control ctl = null;
            // If the handle lookup throws, ctl stays null and the message passes on unchanged.
            try { ctl = System.Windows.Forms.Control.FromChildHandle(m.HWnd); } catch { }
            // Walks up the parent chain. The innermost visible SmoothScrollPanel wins, so a nested
            // panel scrolls before its outer one.
            for (System.Windows.Forms.Control c = ctl; c != null; c = c.Parent)
            {
                SmoothScrollPanel sp = c as SmoothScrollPanel;
                if (sp != null && sp.Visible)
                {
                    // The wheel delta is the signed high word of WParam. Casting to short restores
                    // the sign, so a high word of 0xFF88 gives -120.
                    int delta = (short)(((long)m.WParam >> 16) & 0xFFFF);
                    sp.Nudge(delta);
                    // Returning true consumes the message, so the control it was aimed at never
                    // receives it.
                    return true;
                }
            }
            return false;
        }
    }
    // One page entry in the settings sidebar.
    internal sealed class SettingsNav : System.Windows.Forms.Button
    {
        /// <summary>
        /// A plain field that OnPaint reads. Callers must invalidate the button after changing it.
        /// </summary>
        public bool Selected;

        public SettingsNav()
        {
            this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw
                | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            // Flat with no border, so no button chrome peeks around the custom drawing.
            this.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.FlatAppearance.BorderSize = 0;
            this.UseVisualStyleBackColor = false;
            this.BackColor = System.Drawing.Color.FromArgb(16, 14, 16);
            this.ForeColor = System.Drawing.Color.FromArgb(210, 200, 186);
            this.Cursor = System.Windows.Forms.Cursors.Hand;
            this.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f);
            this.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.Height = 36;
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Graphics g = e.Graphics;
            // Paints a fixed dark color rather than BackColor, so the row always matches the
            // sidebar.
            g.Clear(System.Drawing.Color.FromArgb(16, 14, 16));
            System.Drawing.Rectangle rect = this.ClientRectangle;
            if (Selected)
            {
                // A selected entry gets a translucent accent wash and a 3 px accent rail at the
                // left edge, inset 6 px top and bottom.
                using (System.Drawing.SolidBrush wash = new System.Drawing.SolidBrush(Theme.Alpha(44, Theme.Accent)))
                    g.FillRectangle(wash, rect);
                using (System.Drawing.Pen rail = new System.Drawing.Pen(Theme.Accent, 3f))
                    g.DrawLine(rail, 1, 6, 1, this.Height - 6);
            }
            // Text starts at x 14, clear of the rail. NoPrefix shows '&' literally, and
            // EndEllipsis cuts over-long labels.
            System.Windows.Forms.TextRenderer.DrawText(g, this.Text, this.Font, new System.Drawing.Rectangle(14, 0, this.Width - 16, this.Height),
                Selected ? Theme.AccentText : this.ForeColor,
                System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.SingleLine
                | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPrefix);
        }
    }

    // One pickable option in a choice group (radio list).
    internal sealed class ChoiceRow : System.Windows.Forms.Panel
    {
        /// <summary>
        /// Written by SetSelected, which also repaints. Assigning the field directly needs a
        /// separate Invalidate.
        /// </summary>
        public bool Selected;
        /// <summary>
        /// Raised on every click, even on an already selected row. The row never selects itself;
        /// the listener must call SetSelected on the group.
        /// </summary>
        public event System.EventHandler Chosen;

        public ChoiceRow()
        {
            this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw
                | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            this.Cursor = System.Windows.Forms.Cursors.Hand;
            this.Height = 40;
            this.BackColor = System.Drawing.Color.FromArgb(18, 14, 16);
            this.Font = new System.Drawing.Font("Segoe UI Semibold", 10f);
            this.Click += (o, ev) => RaiseChosen();
        }

        public void SetSelected(bool on)
        {
            Selected = on;
            this.Invalidate();
        }

        void RaiseChosen()
        {
            if (Chosen != null) Chosen(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Linear per-channel mix with alpha dropped, so the result is opaque. t is not clamped
        /// here. For example, a channel of 28 blended toward 228 at 0.22 gives 28 + 200*0.22 = 72.
        /// </summary>
        static System.Drawing.Color Blend(System.Drawing.Color a, System.Drawing.Color b, float t)
        {
            return System.Drawing.Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                                                 (int)(a.G + (b.G - a.G) * t),
                                                 (int)(a.B + (b.B - a.B) * t));
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(System.Drawing.Color.FromArgb(18, 14, 16));
            // The rectangle is one pixel short each way so the outline stays inside the client
            // area.
            System.Drawing.Rectangle outer = new System.Drawing.Rectangle(0, 0, this.Width - 1, this.Height - 1);
            using (System.Drawing.Drawing2D.GraphicsPath path = ChromePaint.Round(outer, 6))
            {
                // The selected fill is the card base tinted 22% toward the accent. An unselected
                // row keeps the plain base.
                using (System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(Selected ? Theme.Alpha(255, Blend(System.Drawing.Color.FromArgb(28, 22, 18), Theme.Accent, 0.22f)) : System.Drawing.Color.FromArgb(28, 22, 18)))
                    g.FillPath(fill, path);
                using (System.Drawing.Pen edge = new System.Drawing.Pen(Selected ? Theme.Accent : Theme.Alpha(110, Theme.AccentDim), Selected ? 1.6f : 1f))
                    g.DrawPath(edge, path);
            }
            // radio dot
            System.Drawing.Rectangle dot = new System.Drawing.Rectangle(14, (this.Height - 14) / 2, 14, 14);
            // A 14 px ring centred vertically. A selected row adds an 8 px dot inset 3 px inside
            // it.
            using (System.Drawing.Pen ring = new System.Drawing.Pen(Theme.Accent, 1.5f))
                g.DrawEllipse(ring, dot);
            if (Selected)
            {
                using (System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(Theme.Accent))
                    g.FillEllipse(fill, dot.X + 3, dot.Y + 3, 8, 8);
            }
            // Text starts at x 36, past the dot, with its width floored at 20 on very narrow rows.
            System.Windows.Forms.TextRenderer.DrawText(g, this.Text, this.Font,
                new System.Drawing.Rectangle(36, 0, System.Math.Max(20, this.Width - 48), this.Height),
                Selected ? Theme.AccentText : System.Drawing.Color.FromArgb(210, 200, 186),
                System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.SingleLine
                | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPrefix);
        }
    }

    // A yes/no row: a caption with a hint below it, and a pill switch on the right.
    internal sealed class ToggleRow : System.Windows.Forms.Panel
    {
        /// <summary>
        /// Written by SetOn. Assigning the field alone leaves the knob drawn in its old position.
        /// </summary>
        public bool On;
        /// <summary>
        /// Raised by SetOn whenever fire is true, including clicks on the knob or the title.
        /// </summary>
        public event System.EventHandler Changed;
        private readonly System.Windows.Forms.Label LblTitle;
        private readonly System.Windows.Forms.Label LblHint;
        private readonly PillSwitch Knob;

        public ToggleRow()
        {
            this.Height = 72;
            // A transparent background lets the parent's surface show behind the labels.
            this.BackColor = System.Drawing.Color.Transparent;
            LblTitle = new System.Windows.Forms.Label();
            LblTitle.ForeColor = System.Drawing.Color.FromArgb(232, 224, 210);
            LblTitle.Font = new System.Drawing.Font("Segoe UI Semibold", 10.5f);
            LblTitle.BackColor = System.Drawing.Color.Transparent;
            LblTitle.Location = new System.Drawing.Point(0, 6);
            // These widths are provisional; LayoutKnob resizes both labels to the row width minus
            // 72.
            LblTitle.Size = new System.Drawing.Size(520, 22);
            LblHint = new System.Windows.Forms.Label();
            LblHint.ForeColor = System.Drawing.Color.FromArgb(150, 142, 128);
            LblHint.Font = new System.Drawing.Font("Segoe UI", 8.5f);
            LblHint.BackColor = System.Drawing.Color.Transparent;
            LblHint.Location = new System.Drawing.Point(0, 30);
            LblHint.Size = new System.Drawing.Size(520, 36);
            Knob = new PillSwitch();
            Knob.Size = new System.Drawing.Size(54, 28);
            Knob.Cursor = System.Windows.Forms.Cursors.Hand;
            // Clicking the knob or the title both flip the state and notify listeners.
            Knob.Click += (o, ev) => SetOn(!On, true);
            LblTitle.Click += (o, ev) => SetOn(!On, true);
            this.Controls.Add(LblTitle);
            this.Controls.Add(LblHint);
            this.Controls.Add(Knob);
            this.Resize += (o, ev) => LayoutKnob();
            // Runs once here so the knob is placed and drawn in its off position before the first
            // resize.
            LayoutKnob();
            SnapKnob();
        }

        public void SetTexts(string title, string hint)
        {
            LblTitle.Text = title ?? "";
            LblHint.Text = hint ?? "";
        }
        /// <summary>
        /// Makes room for multi-line hints by growing the row to 118 and the hint label to 80.
        /// </summary>
        public void UseTallHint() { this.Height = 118; LblHint.Height = 80; }

        public void SetOn(bool on, bool fire)
        {
            // The knob animates only on a real change with fire set, yet Changed is raised
            // whenever fire is true. SetOn(true, true) while already on raises Changed without
            // motion. fire false, as when loading values, moves the knob silently with no
            // animation.
            bool changed = on != On;
            On = on;
            Knob.SetOn(on, changed ? fire : false);
            if (fire && Changed != null) Changed(this, System.EventArgs.Empty);
        }

        void LayoutKnob()
        {
            // The knob sits 58 px from the right edge (54 wide plus a 4 px margin) and 12 px down.
            // The labels stop 72 px short of the right edge to stay clear of it.
            Knob.Location = new System.Drawing.Point(System.Math.Max(0, this.Width - 58), 12);
            LblTitle.Width = System.Math.Max(80, this.Width - 72);
            LblHint.Width = System.Math.Max(80, this.Width - 72);
            LblTitle.Cursor = System.Windows.Forms.Cursors.Hand;
        }

        void SnapKnob()
        {
            // Snaps the knob to the current state without animating.
            Knob.SetOn(On, false);
        }

        // The pill that rolls between off and on.
        sealed class PillSwitch : System.Windows.Forms.Button
        {
            public bool On;
            /// <summary>
            /// Knob position from 0 (off) to 1 (on). All colors and the knob's x are interpolated
            /// from it.
            /// </summary>
            private float Pos;
            private readonly System.Windows.Forms.Timer Anim;

            public PillSwitch()
            {
                this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw
                    | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
                this.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
                this.FlatAppearance.BorderSize = 0;
                this.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
                this.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
                this.UseVisualStyleBackColor = false;
                this.BackColor = System.Drawing.Color.Transparent;
                Anim = new System.Windows.Forms.Timer();
                Anim.Interval = 12;
                Anim.Tick += (o, ev) =>
                {
                    float target = On ? 1f : 0f;
                    // Eases 35% of the way per 12 ms tick. From 0 toward 1 that gives 0.35, 0.58,
                    // 0.73, and so on, until it is within 0.02 and snaps.
                    Pos += (target - Pos) * 0.35f;
                    if (System.Math.Abs(target - Pos) < 0.02f) { Pos = target; Anim.Stop(); }
                    this.Invalidate();
                };
            }

            public void SetOn(bool on, bool animate)
            {
                On = on;
                // When animation is off, or before a handle exists, Pos jumps straight to its end
                // value. Otherwise the timer carries it there.
                if (!animate || !this.IsHandleCreated) Pos = on ? 1f : 0f;
                else if (!Anim.Enabled) Anim.Start();
                this.Invalidate();
            }

            protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
            {
                // The parent's art is drawn in OnPaint instead.
            }

            protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
            {
                // The parent's art is drawn first, and the pill is painted over it.
                ChromePaint.ParentArt(this, e.Graphics);
                System.Drawing.Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The track is inset 2 px from the top and is 5 px shorter than the control.
                System.Drawing.Rectangle track = new System.Drawing.Rectangle(0, 2, this.Width - 1, this.Height - 5);
                // A radius of half the track height gives fully rounded ends.
                int radius = track.Height / 2;
                System.Drawing.Color off = System.Drawing.Color.FromArgb(60, 54, 50);
                // Fill and edge fade toward the accent with Pos, so mid-animation frames show
                // in-between colors.
                System.Drawing.Color trackColor = Blend(off, Theme.Accent, Pos);
                using (System.Drawing.Drawing2D.GraphicsPath p = ChromePaint.Round(track, radius))
                {
                    using (System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(trackColor))
                    using (System.Drawing.Pen edge = new System.Drawing.Pen(Blend(System.Drawing.Color.FromArgb(110, 100, 90), Theme.AccentBright, Pos)))
                    {
                        g.FillPath(fill, p);
                        g.DrawPath(edge, p);
                    }
                }
                int size = track.Height - 6;
                // For the 54x28 knob, the track is 53x23, the knob is 17 across, and the travel is
                // 53-17-6 = 30. At Pos 0.5 the knob's x is 3 + 15 = 18.
                int travel = track.Width - size - 6;
                int x = track.X + 3 + (int)(travel * Pos);
                System.Drawing.Rectangle knob = new System.Drawing.Rectangle(x, track.Y + 3, size, size);
                using (System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(Blend(System.Drawing.Color.FromArgb(200, 192, 180), System.Drawing.Color.FromArgb(255, 252, 244), Pos)))
                    g.FillEllipse(fill, knob);
                using (System.Drawing.Pen edge = new System.Drawing.Pen(System.Drawing.Color.FromArgb(90, 0, 0, 0)))
                    g.DrawEllipse(edge, knob);
            }

            static System.Drawing.Color Blend(System.Drawing.Color a, System.Drawing.Color b, float t)
            {
                // Clamps t to 0..1, unlike ChoiceRow's Blend, so easing overshoot can never give
                // out-of-range channels.
                if (t < 0f) t = 0f; if (t > 1f) t = 1f;
                return System.Drawing.Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                                                     (int)(a.G + (b.G - a.G) * t),
                                                     (int)(a.B + (b.B - a.B) * t));
            }
        }
    }

    // A vertical feed of cards inside a smooth-scrolling viewport.
    internal sealed class FeedHost : SmoothScrollPanel
    {
        public FeedHost()
        {
            this.BackColor = System.Drawing.Color.FromArgb(18, 14, 16);
        }

        public void SetEmpty(string text)
        {
            // Disposes every child of the Surface and shows one muted label instead.
            while (Surface.Controls.Count > 0) Surface.Controls[0].Dispose();
            System.Windows.Forms.Label none = new System.Windows.Forms.Label();
            none.Text = text ?? "";
            none.ForeColor = System.Drawing.Color.FromArgb(170, 160, 148);
            none.BackColor = System.Drawing.Color.FromArgb(18, 14, 16);
            none.Location = new System.Drawing.Point(4, 8);
            // Width stops 28 short of the panel so the label clears the 14 px bar with some
            // margin, with a floor of 100.
            none.Size = new System.Drawing.Size(System.Math.Max(100, this.Width - 28), 80);
            Surface.Controls.Add(none);
            Relayout();
        }

        public void SetItems(System.Collections.Generic.List<FeedItem> items, System.Action<FeedItem> openReader, string readLabel)
        {
            // Disposes old children and scrolls to the top before building. An empty or null list
            // falls back to a blank empty label.
            while (Surface.Controls.Count > 0) Surface.Controls[0].Dispose();
            ResetScroll();
            if (items == null || items.Count == 0) { SetEmpty(""); return; }
            int y = 0;
            // Every card gets the same width, the panel width minus 28 with a floor of 200.
            int w = System.Math.Max(200, this.Width - 28);
            for (int i = 0; i < items.Count; i++)
            {
                FeedItem item = items[i];
                // Null entries are skipped without leaving a gap.
                if (item == null) continue;
                FeedCard card = new FeedCard();
                card.Bind(item, readLabel);
                card.Width = w;
                card.Location = new System.Drawing.Point(0, y);
                // ReadClicked is wired only for truncated items and only when a reader callback is
                // given. Other cards get no handler.
                if (item.Truncated && openReader != null)
                {
                    FeedItem captured = item;
                    card.ReadClicked += (o, ev) => openReader(captured);
                }
                Surface.Controls.Add(card);
                // Cards stack downward, each placed below the previous one's Height with an 8 px
                // gap.
                y += card.Height + 8;
            }
            // Sizes the Surface around the new cards now.
            Relayout();
            // A second Relayout is posted to run after the current message has been handled,
            // picking up any card heights that change by then. Any failure to post is ignored.
            if (this.IsHandleCreated) { try { this.BeginInvoke(new System.Action(Relayout)); } catch { } }
        }
    }
}

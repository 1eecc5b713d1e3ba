/*
 * Builds the two news-feed controls: a fixed-layout card that shows one item's type, date, title
 * and excerpt and raises ReadClicked from its button, and a full-window overlay that shows one
 * item's body as plain text inside a centred panel. Both recompute child positions from their
 * current size on every resize, and the card's height depends on whether the item is marked
 * truncated. The overlay's text comes through PlainText, which turns a small set of HTML tags into
 * line breaks and bullets before stripping the rest.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace NorsaTra
{
    /// <summary>
    /// A bordered panel of three stacked labels and a read button; callers fill it through Bind and
    /// listen to ReadClicked.
    /// </summary>
    internal sealed class FeedCard : Panel
    {
        private readonly Label LblMeta;
        private readonly Label LblTitle;
        private readonly Label LblExcerpt;
        private readonly Button BtnRead;
        public event EventHandler ReadClicked;

        public FeedCard()
        {
            Cursor = Cursors.Default;
            BackColor = Color.FromArgb(28, 24, 22);
            LblMeta = new Label { ForeColor = Color.FromArgb(212, 175, 98), Font = new Font("Segoe UI Semibold", 8.5f), BackColor = Color.FromArgb(28, 24, 22), Location = new Point(14, 8), Size = new Size(800, 16) };
            LblTitle = new Label { ForeColor = Color.FromArgb(232, 224, 210), Font = new Font("Segoe UI Semibold", 11f), BackColor = Color.FromArgb(28, 24, 22), Location = new Point(14, 28), Size = new Size(800, 22) };
            LblExcerpt = new Label { ForeColor = Color.FromArgb(160, 152, 140), Font = new Font("Segoe UI", 9f), BackColor = Color.FromArgb(28, 24, 22), Location = new Point(14, 52), Size = new Size(800, 42) };
            BtnRead = new Button { FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(212, 175, 98), BorderSize = 1 }, BackColor = Color.FromArgb(28, 22, 16), ForeColor = Color.FromArgb(232, 198, 118), Font = new Font("Segoe UI Semibold", 9f), Cursor = Cursors.Hand, Size = new Size(140, 28), Visible = false };
            // Raises ReadClicked with the card as sender, and only when something has subscribed,
            // so a click with no handler does nothing.
            BtnRead.Click += delegate { if (ReadClicked != null) ReadClicked(this, EventArgs.Empty); };
            Controls.Add(LblMeta); Controls.Add(LblTitle); Controls.Add(LblExcerpt); Controls.Add(BtnRead);
            Paint += PaintBorder;
            Height = 104;
        }

        /// <summary>
        /// Treats a null item or null fields as empty text, so binding null blanks the card. The
        /// button shows, and the card grows from 104 to 136 pixels, only for truncated items; the
        /// button sits at y 100 and is 28 tall, so it ends at 128, inside the taller card.
        /// </summary>
        public void Bind(FeedItem it, string readLabel)
        {
            var kind = (it != null && !string.IsNullOrEmpty(it.Kind)) ? it.Kind.ToUpperInvariant() : "";
            var date = (it == null) ? "" : (it.Date ?? "");
            // Kind "update" with date D gives "UPDATE   ·   D"; with no kind only the date shows,
            // but a kind with an empty date still keeps the trailing separator.
            LblMeta.Text = string.IsNullOrEmpty(kind) ? date : (kind + "   ·   " + date);
            LblTitle.Text = (it == null) ? "" : (it.Title ?? "");
            LblExcerpt.Text = (it == null) ? "" : (it.Excerpt ?? "");
            var truncated = it != null && it.Truncated;
            // A null or empty label falls back to the built-in text.
            BtnRead.Text = string.IsNullOrEmpty(readLabel) ? "READ ->" : readLabel;
            BtnRead.Visible = truncated;
            Height = truncated ? 136 : 104;
            LayoutInner();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutInner();
        }

        private void LayoutInner()
        {
            // Guards against a resize arriving before the constructor has created the child
            // controls.
            if (LblMeta == null || LblTitle == null || LblExcerpt == null || BtnRead == null) return;
            // Labels span the card minus 32 pixels of margin, never under 80, so a 900-wide card
            // gives 868. The button sits 160 pixels in from the right edge, but never left of x
            // 14.
            var w = Math.Max(80, Width - 32);
            LblMeta.Width = w; LblTitle.Width = w; LblExcerpt.Width = w;
            BtnRead.Location = new Point(Math.Max(14, Width - 160), 100);
        }

        private void PaintBorder(object sender, PaintEventArgs e)
        {
            using (var p = new Pen(Color.FromArgb(80, 212, 175, 98)))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// Fills its parent and stays hidden until ShowItem; the fixed-size Card inside it is
    /// re-centred on every resize.
    /// </summary>
    internal sealed class ReaderOverlay : Panel
    {
        private readonly Panel Card;
        private readonly Label LblTitle;
        private readonly Label LblMeta;
        private readonly Label LblBody;
        private readonly SmoothScrollPanel BodyHost;
        private readonly Button BtnClose;
        private readonly Button BtnX;

        public ReaderOverlay()
        {
            // OnPaint below fills the whole backdrop, so that colour, not BackColor, is what shows
            // behind the card.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Fill;
            Visible = false;
            BackColor = Color.FromArgb(12, 10, 10);

            Card = new Panel { BackColor = Color.FromArgb(24, 20, 18), Size = new Size(860, 580) };
            Card.Paint += delegate (object s, PaintEventArgs e) { using (var p = new Pen(Color.FromArgb(212, 175, 98))) e.Graphics.DrawRectangle(p, 0, 0, Card.Width - 1, Card.Height - 1); };

            LblTitle = new Label { AutoSize = true, ForeColor = Color.FromArgb(232, 210, 150), Font = new Font("Segoe UI Semibold", 15f), BackColor = Color.FromArgb(24, 20, 18), Location = new Point(28, 20), MaximumSize = new Size(760, 0) };
            LblMeta = new Label { ForeColor = Color.FromArgb(180, 150, 90), Font = new Font("Segoe UI Semibold", 9f), BackColor = Color.FromArgb(24, 20, 18), Location = new Point(28, 74), Size = new Size(760, 20) };

            BtnX = new Button { Text = "X", FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 }, BackColor = Color.FromArgb(24, 20, 18), ForeColor = Color.FromArgb(210, 200, 186), Font = new Font("Segoe UI Semibold", 12f), Size = new Size(36, 32), Cursor = Cursors.Hand };
            BtnX.Click += delegate { HideReader(); };

            BodyHost = new SmoothScrollPanel { Location = new Point(24, 104), Size = new Size(812, 400), BackColor = Color.FromArgb(20, 16, 14) };
            LblBody = new Label { AutoSize = true, ForeColor = Color.FromArgb(220, 212, 198), Font = new Font("Segoe UI", 11f), BackColor = Color.FromArgb(20, 16, 14), Location = new Point(8, 8), MaximumSize = new Size(760, 0) };
            BodyHost.Surface.Controls.Add(LblBody);

            BtnClose = new Button { FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 }, BackColor = Color.FromArgb(212, 175, 98), ForeColor = Color.FromArgb(18, 14, 8), Font = new Font("Segoe UI Semibold", 11f), Size = new Size(168, 40), Cursor = Cursors.Hand };
            BtnClose.Click += delegate { HideReader(); };

            Card.Controls.Add(LblTitle);
            Card.Controls.Add(LblMeta);
            Card.Controls.Add(BtnX);
            Card.Controls.Add(BodyHost);
            Card.Controls.Add(BtnClose);
            Controls.Add(Card);

            // A mouse press on the dark backdrop closes the reader, while presses on the card go
            // to the card's own handler, so the reader stays open.
            MouseDown += delegate { HideReader(); };
            Card.MouseDown += delegate { };

            Resize += delegate { LayoutCard(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(16, 12, 12));
        }

        public void SetCloseText(string text)
        {
            // Null restores the default "Close".
            BtnClose.Text = text ?? "Close";
        }

        /// <summary>
        /// The body falls back to the excerpt when empty. Layout runs only after the texts are set,
        /// so the meta line and body follow the title's new wrapped height; the scroll host is then
        /// reset and relaid out for the new text.
        /// </summary>
        public void ShowItem(FeedItem it)
        {
            if (it == null) return;
            LblTitle.Text = it.Title ?? "";
            var meta = "";
            if (!string.IsNullOrEmpty(it.Kind)) meta = it.Kind.ToUpperInvariant();
            if (!string.IsNullOrEmpty(it.Date)) meta = string.IsNullOrEmpty(meta) ? it.Date : (meta + "   ·   " + it.Date);
            LblMeta.Text = meta;
            var raw = it.Body;
            if (string.IsNullOrEmpty(raw)) raw = it.Excerpt ?? "";
            LblBody.Text = PlainText(raw);
            Visible = true;
            BringToFront();
            LayoutCard();
            BodyHost.ResetScroll();
            BodyHost.Relayout();
        }

        public void HideReader()
        {
            Visible = false;
        }

        /// <summary>
        /// An overlay of 1000x700 puts the 860x580 card at (70, 60); a window smaller than the card
        /// pins it at (16, 16). Everything below the title stacks from LblTitle.Bottom because the
        /// title auto-sizes and may wrap.
        /// </summary>
        private void LayoutCard()
        {
            if (Card == null) return;
            Card.Location = new Point(
                Math.Max(16, (Width - Card.Width) / 2),
                Math.Max(16, (Height - Card.Height) / 2));
            BtnX.Location = new Point(Card.Width - 48, 16);
            LblTitle.MaximumSize = new Size(Math.Max(200, Card.Width - 88), 0);
            LblMeta.Location = new Point(28, LblTitle.Bottom + 6);
            LblMeta.Width = Math.Max(200, Card.Width - 80);
            int top = LblMeta.Bottom + 14;
            BodyHost.Location = new Point(24, top);
            // Leaves 68 pixels at the bottom for the close button, which starts 56 above the
            // card's lower edge and is 40 tall; the body is never shorter than 80.
            BodyHost.Size = new Size(Card.Width - 48, Math.Max(80, Card.Height - top - 68));
            BtnClose.Location = new Point(Card.Width - 196, Card.Height - 56);
            LblBody.MaximumSize = new Size(Math.Max(200, BodyHost.Width - 40), 0);
            BodyHost.Relayout();
        }

        private static string PlainText(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            var t = raw.Replace("\r\n", "\n");
            // Block-ending tags become line breaks here, before the general strip below would
            // delete them without trace.
            t = Regex.Replace(t, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"</p>", "\n\n", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"</h[1-6]>", "\n\n", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"</li>", "\n", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"<li[^>]*>", "• ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"<hr[^>]*>", "\n————————\n", RegexOptions.IgnoreCase);
            // Removes every remaining tag, including opening p and h tags and list containers.
            t = Regex.Replace(t, @"<[^>]+>", "");
            // Entities are decoded only after tags are stripped, so an encoded &lt;b&gt; survives
            // as literal text instead of being removed as a tag; a decode error leaves the text
            // undecoded.
            try { t = System.Net.WebUtility.HtmlDecode(t); } catch { }
            // Non-breaking spaces become plain spaces. The loop then limits blank lines to one:
            // "a</p>\n<p>b" becomes "a\n\n\nb" and then "a\n\nb". It repeats because one pass
            // turns five newlines into four.
            t = t.Replace("\u00A0", " ");
            while (t.IndexOf("\n\n\n", StringComparison.Ordinal) >= 0) t = t.Replace("\n\n\n", "\n\n");
            return t.Trim();
        }
    }

    /// <summary>
    /// One changelog or news entry as FetchFeed fills it from the portal API. Url is kept from
    /// the answer but nothing opens it.
    /// </summary>
    internal sealed class FeedItem
    {
        public string Kind;
        public string Date;
        public string Title;
        public string Excerpt;
        public string Body;
        public string Url;
        public string ImageUrl;
        public bool Truncated;
    }
}

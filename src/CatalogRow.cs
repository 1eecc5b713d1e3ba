/*
 * The add-on catalog's data and its row control. CatalogAddon is one entry of the portal catalog
 * or one add-on folder found on disk; BuildAddonDisplay updates entries in place with the remote
 * overlay and the disk state. CatalogCategory is one choice of the category filter. CatalogRow
 * shows one entry as a bordered panel with a headline, a meta line and its action buttons, and
 * sizes itself in Bind so the list can stack rows one under another.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorsaTra
{
    /// <summary>
    /// One add-on as the catalog, the update answer or the AddOns folder describes it. A plain
    /// data holder: the catalog fetch fills it and BuildAddonDisplay sets the display flags.
    /// </summary>
    internal sealed class CatalogAddon
    {
        /// <summary>Row key, matched ignoring case; "cf-&lt;n&gt;" ids take part in update checks.</summary>
        public string Id;
        /// <summary>The add-on's folder name under Interface\AddOns, and the title fallback.</summary>
        public string Name;
        /// <summary>The headline and sort key.</summary>
        public string Title;
        /// <summary>The category slug and its display name.</summary>
        public string Category, CategoryName;
        /// <summary>The short description shown in the meta line.</summary>
        public string Summary;
        /// <summary>The zip download address.</summary>
        public string Url;
        /// <summary>The remote file id, a positive integer as text.</summary>
        public string FileId;
        /// <summary>The installed file id, read from the folder's ".idn-file".</summary>
        public string LocalFileId;
        /// <summary>Further folder names the add-on installs; may be null.</summary>
        public string[] Folders;
        /// <summary>Set when a folder of the add-on is on disk, and when a newer file is offered.</summary>
        public bool Installed, Update;
    }

    /// <summary>
    /// One category of the catalog filter. Ids of 1 or below are never listed.
    /// </summary>
    internal sealed class CatalogCategory
    {
        /// <summary>The id sent back as categoryId.</summary>
        public int Id;
        /// <summary>The category's short key and its display name.</summary>
        public string Slug, Name;
    }

    /// <summary>
    /// A bordered panel with the add-on's headline and meta line on the left and its buttons on
    /// the right; callers fill it through Bind and listen to Act and Remove.
    /// </summary>
    internal sealed class CatalogRow : Panel
    {
        private readonly Label LblTitle;
        private readonly Label LblMeta;
        private readonly Button BtnAct;
        private readonly Button BtnRemove;
        // Kept apart from BtnRemove.Visible, which reads false while the row has no visible parent.
        private bool ShowRemove;
        /// <summary>Raised by the main button: install, update or remove, as its text says.</summary>
        public event EventHandler Act;
        /// <summary>Raised by the second button, shown only next to a pending update.</summary>
        public event EventHandler Remove;

        public CatalogRow()
        {
            BackColor = Color.FromArgb(28, 24, 22);
            LblTitle = new Label { ForeColor = Color.FromArgb(232, 224, 210), Font = new Font("Segoe UI Semibold", 11f), BackColor = Color.FromArgb(28, 24, 22), Location = new Point(14, 9), Size = new Size(500, 22), AutoEllipsis = true, UseMnemonic = false };
            LblMeta = new Label { ForeColor = Color.FromArgb(160, 152, 140), Font = new Font("Segoe UI", 9f), BackColor = Color.FromArgb(28, 24, 22), Location = new Point(14, 34), Size = new Size(500, 18), AutoEllipsis = true, UseMnemonic = false };
            BtnAct = MakeButton();
            BtnRemove = MakeButton();
            // Each button raises its event with the row as sender, and only when something has
            // subscribed.
            BtnAct.Click += delegate { if (Act != null) Act(this, EventArgs.Empty); };
            BtnRemove.Click += delegate { if (Remove != null) Remove(this, EventArgs.Empty); };
            Controls.Add(LblTitle); Controls.Add(LblMeta); Controls.Add(BtnAct); Controls.Add(BtnRemove);
            Paint += PaintBorder;
            Height = 62;
        }

        private static Button MakeButton()
        {
            return new Button { FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Theme.Accent, BorderSize = 1 }, BackColor = Color.FromArgb(28, 22, 16), ForeColor = Theme.AccentBright, Font = new Font("Segoe UI Semibold", 9f), Cursor = Cursors.Hand, Size = new Size(120, 30) };
        }

        /// <summary>
        /// Shows the title (the folder name when the catalog gave none) and the meta line. The
        /// remove button shows only with a pending update, because the main button already removes
        /// an installed add-on otherwise. disabled turns both buttons off while another row
        /// installs. The row is always 62 pixels tall.
        /// </summary>
        public void Bind(CatalogAddon it, string meta, string actionText, string removeText, bool hasUpdate, bool disabled)
        {
            LblTitle.Text = it == null ? "" : (string.IsNullOrEmpty(it.Title) ? (it.Name ?? "") : it.Title);
            LblMeta.Text = meta ?? "";
            BtnAct.Text = actionText ?? "";
            BtnRemove.Text = removeText ?? "";
            ShowRemove = hasUpdate;
            BtnRemove.Visible = hasUpdate;
            BtnAct.Enabled = BtnRemove.Enabled = !disabled;
            Height = 62;
            LayoutInner();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutInner();
        }

        private void LayoutInner()
        {
            // Guards against a resize arriving before the constructor has created the children.
            if (LblTitle == null || LblMeta == null || BtnAct == null || BtnRemove == null) return;
            // The main button sits 14 pixels in from the right edge and the remove button left of
            // it; the labels end 12 pixels before the leftmost visible button.
            BtnAct.Location = new Point(Width - 14 - BtnAct.Width, 16);
            BtnRemove.Location = new Point(BtnAct.Left - 8 - BtnRemove.Width, 16);
            var right = ShowRemove ? BtnRemove.Left : BtnAct.Left;
            LblTitle.Width = LblMeta.Width = Math.Max(80, right - 12 - LblTitle.Left);
        }

        private void PaintBorder(object sender, PaintEventArgs e)
        {
            using (var p = new Pen(Theme.Alpha(80, Theme.Accent)))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }
}

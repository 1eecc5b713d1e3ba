/*
 * Builds and restyles the launcher window's parts: stat tiles, step cards, buttons, labels and
 * choice chips. Accent-coloured controls are registered in AccentLabels, GhostButtons and
 * AccentButtons so that RestyleAccent can recolour them after SetTheme. Each settings handler
 * (theme, background, start tab, autostart, interface language, client locale) updates its Opt
 * field, resyncs the matching chips or toggles and then calls SaveState. Background art is loaded
 * from embedded resources into BgPool, chosen by ApplyBgChoice and advanced by RotateBackground.
 * ShowTab and ShowSettingsPage switch the visible panels by string id, and ApplyLang rewrites
 * every visible string from the current T table.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using NorsaTra;

namespace NorsaTra
{
    sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Adds one realm statistic tile to PanelWorlds and stores its title and value labels at
        /// the same index in RealmStatTitles and RealmStatValues, so ApplyLang and the stat refresh
        /// can find them later.
        /// </summary>
        void AddRealmStat(int index, Color accent)
        {
            GlassPanel tile = new GlassPanel();
            // Tiles step 218 px across while each is 206 px wide, which leaves a 12 px gap: index
            // 0 sits at x 20, index 1 at 238 and index 2 at 456.
            tile.Location = new Point(20 + 218 * index, 254); tile.Size = new Size(206, 77);
            tile.Fill = Color.FromArgb(17, 32, 51);
            Label ttl = MakePanelBody(14, 9, 178, 23);
            ttl.Font = new Font("Segoe UI Semibold", 9.5f); ttl.ForeColor = Muted; ttl.AutoEllipsis = true;
            Label val = MakePanelBody(14, 33, 178, 35);
            // The value starts as a dash until real data arrives, and the tile at index 2 uses a
            // smaller 14 pt font instead of 17 pt.
            val.Font = new Font("Segoe UI Semibold", index == 2 ? 14f : 17f); val.ForeColor = accent; val.Text = "—";
            val.AutoEllipsis = true;
            tile.Controls.Add(ttl); tile.Controls.Add(val);
            RealmStatTitles[index] = ttl; RealmStatValues[index] = val;
            PanelWorlds.Controls.Add(tile);
        }

        /// <summary>
        /// Adds one getting-started card to PanelWorlds and records its title and detail labels in
        /// HomeStepTitles and HomeStepDetails. The button is created with empty text and returned,
        /// so the caller keeps it and ApplyLang labels it.
        /// </summary>
        Button AddHomeStep(int index, EventHandler onClick)
        {
            GlassPanel step = new GlassPanel();
            // Cards step 292 px across and are 276 px wide, which leaves a 16 px gap: x is 20, 312
            // and 604 for indexes 0 to 2.
            step.Location = new Point(20 + 292 * index, 376); step.Size = new Size(276, 114);
            step.Fill = Color.FromArgb(19, 32, 49);
            Label ttl = MakePanelBody(14, 11, 248, 25);
            ttl.Font = new Font("Segoe UI Semibold", 10f); ttl.AutoEllipsis = true;
            Label det = MakePanelBody(14, 35, 248, 38);
            det.Font = new Font("Segoe UI", 9f); det.ForeColor = Muted;
            Button btn = MakeGhostButton("", 14, 76, 248, 28);
            btn.Click += onClick;
            step.Controls.Add(ttl); step.Controls.Add(det); step.Controls.Add(btn);
            PanelWorlds.Controls.Add(step);
            HomeStepTitles[index] = ttl; HomeStepDetails[index] = det;
            return btn;
        }

        /// <summary>
        /// Only these four tab ids are valid start tabs, so "accounts" and "settings" are never
        /// accepted and SetStartTab replaces them with "worlds".
        /// </summary>
        static bool IsStartTab(string id)
        {
            return id == "worlds" || id == "update" || id == "events" || id == "addons";
        }

        /// <summary>
        /// Section headers go into AccentLabels so RestyleAccent recolours them when the theme
        /// changes.
        /// </summary>
        Label MakeSectionHead(int x, int y)
        {
            Label l = new Label();
            l.ForeColor = Gold; l.Font = new Font("Segoe UI Semibold", 9f);
            l.BackColor = Color.Transparent; l.Location = new Point(x, y);
            l.AutoSize = true;
            AccentLabels.Add(l);
            return l;
        }

        ChoiceRow MakeChoiceChip(int x, int y, int w)
        {
            ChoiceRow c = new ChoiceRow();
            c.Location = new Point(x, y); c.Size = new Size(w, 40);
            return c;
        }

        QuickLink MakeQuickLink(int x, int y)
        {
            QuickLink q = new QuickLink();
            q.Location = new Point(x, y); q.Size = new Size(192, 30);
            return q;
        }

        /// <summary>
        /// Marks only the row at index as selected and clears all the others. Null entries are
        /// skipped, and an index of -1 (a value not found by Array.IndexOf) leaves every row
        /// unselected.
        /// </summary>
        void SelectChoice(ChoiceRow[] rows, int index)
        {
            for (int i = 0; i < rows.Length; i++)
                if (rows[i] != null) rows[i].SetSelected(i == index);
        }

        /// <summary>
        /// OptTheme is read back from Theme.Name after Apply, not taken from the argument, so the
        /// saved value is the name that was actually applied. A name that is missing from
        /// Theme.Names gives index -1, which leaves no theme chip selected.
        /// </summary>
        void SetTheme(string name)
        {
            Theme.Apply(name);
            OptTheme = Theme.Name;
            SelectChoice(new ChoiceRow[] { ThemeGold, ThemeFrost, ThemeEmber, ThemeFel }, Array.IndexOf(Theme.Names, OptTheme));
            // Restyling happens after Theme.Apply, so the Theme colours it reads are already the
            // new ones.
            RestyleAccent();
            SaveState();
        }

        /// <summary>
        /// Every control reference is null-checked because this can run before the matching control
        /// has been built.
        /// </summary>
        void RestyleAccent()
        {
            if (LblBrand != null) LblBrand.ForeColor = Gold;
            if (LangMenu != null) LangMenu.ForeColor = Gold;
            if (LblSideTitle != null) LblSideTitle.ForeColor = Gold;
            if (LblClient != null) LblClient.ForeColor = Gold;
            if (LblStats != null) LblStats.ForeColor = GoldDim;
            foreach (Label l in AccentLabels) l.ForeColor = Gold;
            // Ghost buttons only get a new border and text colour here. Their hover colour stays
            // the fixed value set in MakeGhostButton.
            foreach (Button b in GhostButtons)
            {
                b.FlatAppearance.BorderColor = Theme.Border;
                b.ForeColor = Fg;
            }
            foreach (Button b in AccentButtons)
            {
                b.BackColor = Gold;
                b.ForeColor = Theme.OnAccent;
                b.FlatAppearance.MouseOverBackColor = Theme.AccentBright;
            }
            // Invalidate(true) also repaints child controls, so panels drawn over the art pick up
            // the new accent.
            if (ArtRoot != null) ArtRoot.Invalidate(true);
        }

        /// <summary>
        /// Any choice that is not listed in BackgroundChoices falls back to "forever". The rotation
        /// timer runs only when rotation is enabled and the choice is "auto", so any fixed choice
        /// stops rotation.
        /// </summary>
        void SetBgChoice(string choice)
        {
            OptBgChoice = Array.IndexOf(BackgroundChoices, choice) >= 0 ? choice : "forever";
            ShowBgChoice();
            ApplyBgChoice();
            if (BgTimer != null) BgTimer.Enabled = OptBgRotate && OptBgChoice == "auto";
            SaveState();
        }

        /// <summary>
        /// The rotation toggle can only be used for the "auto" choice. For any other choice it is
        /// shown off, but OptBgRotate keeps its stored value for when "auto" is picked again.
        /// </summary>
        void ShowBgChoice()
        {
            SelectChoice(new ChoiceRow[] { BgForever, BgAuto, BgArt1, BgArt2, BgArt3 },
                Array.IndexOf(BackgroundChoices, OptBgChoice));
            TogBg.Enabled = OptBgChoice == "auto";
            TogBg.SetOn(TogBg.Enabled && OptBgRotate, false);
        }

        /// <summary>
        /// Picks the art to show. "forever" uses ForeverBackground when that image exists. "auto",
        /// or "forever" without that image, uses the current BgIndex from BgPool. Any other choice
        /// is parsed as a one-based art number, so "2" gives BgPool[1], and an out-of-range number
        /// falls back to index 0.
        /// </summary>
        void ApplyBgChoice()
        {
            if (ArtRoot == null) return;
            bool forever = OptBgChoice == "forever" && ForeverBackground != null;
            // ForeverBackground is set first so it stays the art when the pool is empty, even for
            // non-forever choices.
            ArtRoot.Art = ForeverBackground;
            if (!forever && BgPool.Count > 0)
            {
                int want = OptBgChoice == "auto" || OptBgChoice == "forever"
                    ? BgIndex : int.Parse(OptBgChoice) - 1;
                BgIndex = want >= 0 && want < BgPool.Count ? want : 0;
                ArtRoot.Art = BgPool[BgIndex];
            }
            // The Forever art gets a DimOpacity of 142, and every pool image gets 190.
            ArtRoot.DimOpacity = forever ? 142 : 190;
            ArtRoot.Invalidate(true);
        }

        /// <summary>
        /// ids and rows are parallel arrays, so the position of the id in ids selects the chip at
        /// the same position.
        /// </summary>
        void SetStartTab(string id)
        {
            if (!IsStartTab(id)) id = "worlds";
            OptStartTab = id;
            string[] ids = { "worlds", "update", "events", "addons" };
            ChoiceRow[] rows = { StartWorlds, StartUpdate, StartEvents, StartAddons };
            SelectChoice(rows, Array.IndexOf(ids, id));
            SaveState();
        }

        void OnAutoStartToggled()
        {
            // The option is updated before ApplyAutoStart, which reads OptAutoStart to decide
            // whether to add or remove the value.
            OptAutoStart = TogAutoStart.On;
            ApplyAutoStart();
            SaveState();
        }

        // Adds or removes the launcher's quoted executable path under the autostart key.
        void ApplyAutoStart()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey run = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(AutoStartKey, true))
                {
                    // A missing key, or a key that cannot be opened, is left alone rather than
                    // created, so nothing is written.
                    if (run == null) return;
                    if (OptAutoStart)
                    {
                        string exe = Assembly.GetExecutingAssembly().Location;
                        if (!string.IsNullOrEmpty(exe))
                            run.SetValue(AutoStartValue, "\"" + exe + "\"");
                    }
                    else if (run.GetValue(AutoStartValue) != null)
                        run.DeleteValue(AutoStartValue, false);
                }
            }
            catch { }
        }

        // Link-row "Discord" button: prefer the known https invite URL;
        // fall back to the portal's own /discord path.
        void OpenDiscord()
        {
            string invite = DiscordUrl;
            if (string.IsNullOrEmpty(invite) || !invite.StartsWith("https://",
                StringComparison.OrdinalIgnoreCase)) invite = PortalBase() + "/discord";
            // Without a shell (Mono) xdg-open starts the browser. Failure is ignored silently.
            try { Process.Start(invite); } catch { try { Process.Start("xdg-open", invite); } catch { } }
        }

        Image LoadBackgroundArt()
        {
            return LoadEmbeddedImage("NorsaTra.launcher_bg.jpg");
        }

        /// <summary>
        /// Returns null when the resource is missing or cannot be decoded. The stream is left open,
        /// because Image.FromStream needs its stream for the whole life of the image.
        /// </summary>
        static Image LoadEmbeddedImage(string name)
        {
            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                if (s != null) return Image.FromStream(s);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Loads the three embedded background images, skipping any that fail. If exactly one
        /// loads, two colour-tinted copies of it are added so that rotation still has three images
        /// to cycle through.
        /// </summary>
        void InitBackgroundPool()
        {
            string[] arts = { "NorsaTra.launcher_bg.jpg", "NorsaTra.launcher_bg2.jpg",
                "NorsaTra.launcher_bg3.jpg" };
            for (int i = 0; i < arts.Length; i++)
            {
                Image im = LoadEmbeddedImage(arts[i]);
                if (im != null) BgPool.Add(im);
            }
            if (BgPool.Count == 1)
            {
                try
                {
                    // The tint factors scale red, green and blue. The icy copy lowers red and
                    // raises blue, and the ember copy does the opposite.
                    BgPool.Add(TintImage(BgPool[0], 0.72f, 0.88f, 1.18f));   // icy
                    BgPool.Add(TintImage(BgPool[0], 1.15f, 0.82f, 0.70f));   // ember
                }
                catch { }
            }
            // Rotation starts at a random pool image, which ApplyBgChoice then shows unless a
            // fixed choice overrides it.
            if (BgPool.Count > 0) BgIndex = new Random().Next(BgPool.Count);
            ApplyBgChoice();
        }

        /// <summary>
        /// Redraws src into a new bitmap of the same size through a colour matrix that scales each
        /// channel and adds a small offset to red and blue. The caller owns the returned bitmap.
        /// </summary>
        static Image TintImage(Image src, float r, float g, float b)
        {
            Bitmap bmp = new Bitmap(src.Width, src.Height);
            using (Graphics gx = Graphics.FromImage(bmp))
            using (ImageAttributes ia = new ImageAttributes())
            {
                System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix(new float[][]
                {
                    new float[] { r, 0, 0, 0, 0 },
                    new float[] { 0, g, 0, 0, 0 },
                    new float[] { 0, 0, b, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 },
                    new float[] { 0.02f, 0, 0.04f, 0, 1 }
                });
                ia.SetColorMatrix(cm);
                gx.DrawImage(src, new Rectangle(0, 0, bmp.Width, bmp.Height),
                    0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
            }
            return bmp;
        }

        /// <summary>
        /// Does nothing with fewer than two images or when a fixed background is chosen. Otherwise
        /// it steps the index with wraparound, so with 3 images index 2 goes to 0.
        /// </summary>
        void RotateBackground()
        {
            if (BgPool.Count < 2 || ArtRoot == null || OptBgChoice != "auto") return;
            BgIndex = (BgIndex + 1) % BgPool.Count;
            ArtRoot.Art = BgPool[BgIndex];
            ArtRoot.Invalidate(true);
        }

        GlassPanel MakeContentPanel()
        {
            GlassPanel p = new GlassPanel();
            // Content panels start hidden, and ShowTab makes exactly one of them visible.
            p.Location = new Point(260, 96); p.Size = new Size(900, 508); p.Visible = false;
            return p;
        }

        NavTab MakeNavTab(int x, int y, int w)
        {
            NavTab t = new NavTab();
            t.Location = new Point(x, y); t.Size = new Size(w, 36);
            return t;
        }

        SettingsNav MakeSettingsNav(int x, int y)
        {
            SettingsNav n = new SettingsNav();
            n.Location = new Point(x, y); n.Size = new Size(168, 36);
            return n;
        }

        ToggleRow MakeToggle(int x, int y)
        {
            ToggleRow r = new ToggleRow();
            r.Location = new Point(x, y); r.Width = 650;
            return r;
        }

        /// <summary>
        /// The page id is stored even before the nav tabs exist, so the requested page is
        /// remembered until the controls are built.
        /// </summary>
        void ShowSettingsPage(string id)
        {
            SettingsPage = id;
            if (NavSetLauncher == null) return;  // nav tabs not built yet
            NavSetLauncher.Selected = id == "launcher";
            NavSetClient.Selected = id == "client";
            NavSetLook.Selected = id == "look";
            NavSetAbout.Selected = id == "about";
            PanelSetLauncher.Visible = id == "launcher";
            PanelSetClient.Visible = id == "client";
            PanelSetLook.Visible = id == "look";
            PanelSetAbout.Visible = id == "about";
            NavSetLauncher.Invalidate(); NavSetClient.Invalidate(); NavSetLook.Invalidate(); NavSetAbout.Invalidate();
            // Only the launcher and look pages are laid out again when shown.
            if (id == "launcher") PanelSetLauncher.Relayout();
            else if (id == "look") PanelSetLook.Relayout();
        }

        /// <summary>
        /// Panel titles are added to AccentLabels like section headers, so a theme change recolours
        /// them too.
        /// </summary>
        Label MakePanelTitle(int x, int y)
        {
            Label l = new Label();
            l.ForeColor = Gold; l.Font = new Font("Segoe UI Semibold", 16f);
            l.BackColor = Color.Transparent; l.Location = new Point(x, y);
            l.AutoSize = true;
            AccentLabels.Add(l);
            return l;
        }

        Label MakePanelBody(int x, int y, int w, int h)
        {
            Label l = new Label();
            l.ForeColor = Fg; l.BackColor = Color.Transparent;
            l.Location = new Point(x, y); l.Size = new Size(w, h);
            return l;
        }

        /// <summary>
        /// Shows the panel that matches id and hides all the others. "settings" has no tab of its
        /// own, so all five tabs appear unselected while it is showing.
        /// </summary>
        void ShowTab(string id)
        {
            ActiveTab = id;
            TabWorlds.Selected = id == "worlds";
            TabUpdate.Selected = id == "update";
            TabEvents.Selected = id == "events";
            TabAddons.Selected = id == "addons";
            TabAccounts.Selected = id == "accounts";
            PanelWorlds.Visible = id == "worlds";
            PanelSettings.Visible = id == "settings";
            PanelUpdate.Visible = id == "update";
            PanelEvents.Visible = id == "events";
            PanelAddons.Visible = id == "addons";
            PanelAccounts.Visible = id == "accounts";
            TabWorlds.Invalidate(); TabUpdate.Invalidate(); TabEvents.Invalidate();
            TabAddons.Invalidate(); TabAccounts.Invalidate();
            // The addon list is rebuilt every time its tab opens, and the feed panels are laid out
            // again only when their own tab is shown.
            if (id == "addons") RefreshAddonList();
            if (id == "update" && FeedUpdates != null) FeedUpdates.Relayout();
            if (id == "events" && FeedEvents != null) FeedEvents.Relayout();
            if (Reader != null) Reader.HideReader();  // reader is panel-bound; gone with the tab
        }

        void OpenPortal(string path)
        {
            string url = Str(Config, "portal_url");
            if (string.IsNullOrEmpty(url)) url = "https://wow.norsatra.example";
            // A trailing slash is trimmed so a path that starts with "/" does not produce a double
            // slash.
            url = url.TrimEnd('/');
            if (!string.IsNullOrEmpty(path)) url += path;
            try { Process.Start(url); } catch { try { Process.Start("xdg-open", url); } catch { } }
        }

        void OpenReader(FeedItem item)
        {
            // The close text is set again on every open so the reader always uses the current
            // language.
            if (Reader == null || item == null) return;
            Reader.SetCloseText(T["btn_close"]);
            Reader.ShowItem(item);
        }

        void PaintPanelBorder(object sender, PaintEventArgs e)
        {
            Control c = (Control)sender;
            // Width and height are reduced by 1 because DrawRectangle also draws the far edge,
            // which keeps the border inside the control.
            using (Pen p = new Pen(Line))
                e.Graphics.DrawRectangle(p, 0, 0, c.Width - 1, c.Height - 1);
        }

        Button MakeGhostButton(string text, int x, int y, int w, int h)
        {
            Button b = new Button();
            b.Text = text; b.Location = new Point(x, y); b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Theme.Border; b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(40, 48, 62);
            b.BackColor = PanelBg; b.ForeColor = Fg; b.Cursor = Cursors.Hand;
            b.Font = new Font("Segoe UI Semibold", 10f);
            // Registered so RestyleAccent can update the border and text colours after a theme
            // change.
            GhostButtons.Add(b);
            return b;
        }

        Button MakeGoldButton(string text, int x, int y, int w, int h)
        {
            Button b = new Button();
            b.Text = text; b.Location = new Point(x, y); b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Theme.AccentBright;
            b.BackColor = Gold; b.ForeColor = Theme.OnAccent; b.Cursor = Cursors.Hand;
            b.Font = new Font("Segoe UI Semibold", 12f);
            // Registered so RestyleAccent can repaint the fill, text and hover colours with the
            // new accent.
            AccentButtons.Add(b);
            return b;
        }

        // ---------------------------------------------------------------
        //  Localization

        void SetUiLang(string code)
        {
            // An empty or unknown code falls back to "en". The client locale is derived again from
            // the new language only if the user never picked one explicitly.
            if (string.IsNullOrEmpty(code) || !I18n.ContainsKey(code)) code = "en";
            Lang = code;
            if (!ForeverLocaleChosen) ForeverLocale = DefaultForeverLocale();
            T = I18n[Lang];
            ApplyLang();   // also repaints the chips
            SaveState();
        }

        // The language button shows the current language; the dropdown marks it in bold.
        void ApplyLangMenu()
        {
            if (BtnLang == null) return;
            // An unknown Lang falls back to index 0 of the parallel UiLangCodes, UiLangShort and
            // UiLangNames arrays.
            int cur = Array.IndexOf(UiLangCodes, Lang);
            if (cur < 0) cur = 0;
            BtnLang.Text = UiLangShort[cur] + "  " + UiLangNames[cur] + " ▾";
            if (LangMenu != null)
            {
                // The menu items are assumed to follow UiLangCodes order, and the loop stops at
                // the shorter of the two lengths so that extra items are ignored.
                for (int i = 0; i < LangMenu.Items.Count && i < UiLangCodes.Length; i++)
                    LangMenu.Items[i].Font = new Font("Segoe UI Semibold", 10f,
                        i == cur ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        void SetLangButtonEnabled(bool enabled)
        {
            if (BtnLang != null) BtnLang.Enabled = enabled;
        }

        /// <summary>
        /// Rewrites every visible string from T and resyncs the toggles, chips and combos with the
        /// stored options. It therefore also acts as a full refresh of the settings view.
        /// </summary>
        void ApplyLang()
        {
            Text = T["title"];
            TabWorlds.Text = T["home_tab"]; TabUpdate.Text = T["tab_update"];
            TabEvents.Text = T["tab_events"]; TabAddons.Text = T["tab_addons"];
            TabAccounts.Text = T["tab_accounts"];
            LblSideTitle.Text = "Forever x1";
            BtnSettings.Text = T["btn_settings"];
            LblSettingsTitle.Text = T["settings_title"];
            NavSetLauncher.Text = T["set_nav_launcher"]; NavSetClient.Text = T["set_nav_client"];
            NavSetLook.Text = T["set_nav_look"]; NavSetAbout.Text = T["set_nav_about"];
            TogMinPlay.SetTexts(T["set_min_play"], T["set_min_play_h"]);
            TogRestore.SetTexts(T["set_restore"], T["set_restore_h"]);
            TogTray.SetTexts(T["set_tray"], T["set_tray_h"]);
            TogClearCache.SetTexts(T["set_clear_cache"], T["set_clear_cache_h"]);
            TogHdGraphics.SetTexts(T["set_hd_graphics"], T["set_hd_graphics_h"]);
            TogReShade.SetTexts(T["set_reshade"], T["set_reshade_h"]);
            // The ReShade toggle can only be used while HD graphics is on.
            TogReShade.Enabled = OptHdGraphics;
            TogFlyPatch.SetTexts(T["set_fly_patch"], T["set_fly_patch_h"]);
            TogBg.SetTexts(T["set_bg_rotate"], T["set_bg_rotate_h"]);
            TogSolid.SetTexts(T["set_solid"], T["set_solid_h"]); TogSolid.SetOn(OptSolidGlass, false);
            TogAutoStart.SetTexts(T["set_autostart"], T["set_autostart_h"]); TogAutoStart.SetOn(OptAutoStart, false);
            LblThemeHead.Text = T["set_theme"];
            ThemeGold.Text = T["theme_gold"];
            ThemeFrost.Text = T["theme_frost"];
            ThemeEmber.Text = T["theme_ember"];
            ThemeFel.Text = T["theme_fel"];
            // Math.Max(0, …) selects the first chip when the saved theme is unknown, whereas
            // SetTheme would leave no chip selected in that case.
            SelectChoice(new ChoiceRow[] { ThemeGold, ThemeFrost, ThemeEmber, ThemeFel }, Math.Max(0, Array.IndexOf(Theme.Names, OptTheme)));

            LblBgHead.Text = T["set_bg_pick"];
            BgForever.Text = "Forever"; BgAuto.Text = T["bg_auto"];
            BgArt1.Text = string.Format(T["bg_art_n"], 1); BgArt2.Text = string.Format(T["bg_art_n"], 2);
            BgArt3.Text = string.Format(T["bg_art_n"], 3);
            ShowBgChoice();

            LblStartHead.Text = T["set_start_tab"];
            StartWorlds.Text = T["tab_worlds"]; StartUpdate.Text = T["tab_update"];
            StartEvents.Text = T["tab_events"]; StartAddons.Text = T["tab_addons"];
            {
                string[] ids = { "worlds", "update", "events", "addons" };
                ChoiceRow[] rows = { StartWorlds, StartUpdate, StartEvents, StartAddons };
                // An unknown saved start tab shows the first chip selected, but OptStartTab itself
                // is not changed here.
                SelectChoice(rows, Math.Max(0, Array.IndexOf(ids, OptStartTab)));
            }
            if (LblWorldHead != null) LblWorldHead.Text = T["set_world_pref"];
            if (PrefStock != null)
            {
                PrefStock.Text = T["pref_wotlk"]; PrefHd.Text = T["pref_hd"];
                PrefT12.Text = T["pref_forever"];
                SyncPrefWorld();
            }
            LinkDiscord.Text = T["link_discord"]; LinkCabinet.Text = T["link_cabinet"];
            LinkShop.Text = T["link_shop"]; LinkPortal.Text = T["portal"];
            LinkLauncherHelp.Text = T["launcher_security_title"];
            ShowLauncherUpdate(AvailableLauncherVersion, LauncherUpdateManualOnly);

            TogMinPlay.SetOn(OptMinOnPlay, false);
            TogRestore.SetOn(OptRestoreOnExit, false);
            TogTray.SetOn(OptTrayClose, false);
            TogClearCache.SetOn(OptClearCache, false);
            TogHdGraphics.SetOn(OptHdGraphics, false);
            TogReShade.SetOn(OptReShade, false);
            TogFlyPatch.SetOn(OptFlyPatch, false);
            BtnOpenData.Text = T["set_open_data"];
            LblAboutBody.Text = string.Format(T["set_about"], Version);
            LblHint.Text = T["no_credentials"];
            LblChannel.Text = T["channel_label"];
            PickStock.Text = T["channel_stock"]; PickHd.Text = T["channel_hd"]; PickT12.Text = T["channel_t12"];
            PickStock.Invalidate(); PickHd.Invalidate(); PickT12.Invalidate();
            LblPath.Text = ChannelPathLabel();

            BtnBrowse.Text = T["browse"];
            ForeverSetupButton.Text = ForeverSetupText("Forever setup", "Налаштування Forever");
            BtnHdTorrent.Text = T["btn_hd_torrent"];
            BtnPause.Text = Xfer.IsPaused ? T["btn_resume"] : T["btn_pause"];
            BtnSync.Text = T["sync"];
            BtnForeverCheck.Text = T["btn_forever_check"];
            if (BtnForeverRepair != null) BtnForeverRepair.Text = T["btn_forever_repair"];
            if (LblForeverLocale != null) LblForeverLocale.Text = T["forever_locale"];
            FillForeverLocaleCombo();
            BtnPortal.Text = T["portal"];
            ApplyLangMenu();
            LblClient.Text = T["forever_target_build"];
            LblActiveClient.Text = ForeverProfile.Build;
            FillClientCombo();
            LblWorldsTitle.Text = "Forever";
            LblRetirement.Text = T["retirement_note"];
            BtnRetirementNews.Text = T["retirement_button"];
            LblWorldsBody.Text = T["home_hero"];
            for (int i = 0; i < RealmStatKeys.Length; i++) RealmStatTitles[i].Text = T[RealmStatKeys[i]];
            LblHomeStepsTitle.Text = T["home_steps"];
            for (int i = 0; i < HomeStepTitles.Length; i++)
            {
                string n = (i + 1).ToString();
                // Titles are numbered from the index: for i = 0 the text is "01  /  " followed by
                // T["home_title_1"]. The keys home_title_N and home_detail_N must exist for every
                // step.
                HomeStepTitles[i].Text = "0" + n + "  /  " + T["home_title_" + n];
                HomeStepDetails[i].Text = T["home_detail_" + n];
            }
            BtnHomeAccount.Text = T["btn_register"]; BtnWorldsGo.Text = T["home_folder"]; BtnHomeHelp.Text = T["home_guide"];
            LblUpdateTitle.Text = T["updates_title"]; BtnAllUpdates.Text = T["btn_all_updates"];
            LblEventsTitle.Text = T["events_title"]; BtnAllNews.Text = T["btn_all_news"];
            ApplyAddonChannelLabels(); BtnAddonSync.Text = T["sync"]; BtnAddonFolder.Text = T["addons_open"];
            BtnAddonRefresh.Text = T["addons_refresh"];
            if (TxtAddonSearch != null && string.IsNullOrEmpty(TxtAddonSearch.Text)) TxtAddonSearch.Text = "";
            FillAddonCatCombo(); FillAddonSortCombo();
            LblAccountsTitle.Text = T["accounts_title"]; LblAccountsBody.Text = T["accounts_body"];
            BtnLogin.Text = T["btn_login"]; BtnRegister.Text = T["btn_register"];
            if (Reader != null) Reader.SetCloseText(T["btn_close"]);
            // Placeholders are set only while these labels are empty, so live data already shown
            // is not replaced when the language changes.
            if (string.IsNullOrEmpty(LblOnline.Text)) LblOnline.Text = T["online_unknown"];
            if (string.IsNullOrEmpty(LblRealmRow.Text)) LblRealmRow.Text = T["worlds_loading"];

            // While Busy, the status line keeps its current progress text.
            if (!Busy) LblStatus.Text = ChannelIdleStatus();

            ApplyPlayChrome();
            // Live data is refreshed only once the window handle exists, so this is skipped during
            // initial construction.
            if (IsHandleCreated) { RefreshRealmStats(); RefreshPortalFeeds(); RefreshAddonList(); }
            TabWorlds.Invalidate(); TabUpdate.Invalidate(); TabEvents.Invalidate();
            TabAddons.Invalidate(); TabAccounts.Invalidate();
        }

        /// <summary>
        /// Null or empty codes are rejected, and otherwise this is an exact, case-sensitive match
        /// against ForeverLocaleCodes.
        /// </summary>
        static bool IsForeverLocale(string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            for (int i = 0; i < ForeverLocaleCodes.Length; i++)
                if (ForeverLocaleCodes[i] == code) return true;
            return false;
        }

        /// <summary>
        /// Maps the interface language to a client locale. "uk" and "ru" share ruRU, "es-ar" maps
        /// to esMX, and any language not listed gets enUS.
        /// </summary>
        string DefaultForeverLocale()
        {
            if (Lang == "uk" || Lang == "ru") return "ruRU";
            if (Lang == "de") return "deDE";
            if (Lang == "fr") return "frFR";
            if (Lang == "es") return "esES";
            if (Lang == "es-ar") return "esMX";
            if (Lang == "pt") return "ptBR";
            if (Lang == "zh") return "zhCN";
            if (Lang == "pl" || Lang == "cs") return "enUS";
            return "enUS";
        }

        void FillForeverLocaleCombo()
        {
            if (CmbForeverLocale == null) return;
            // Without an explicit user pick, the locale follows the interface language. If the
            // active profile does not include that locale, the first code in ForeverLocaleCodes
            // order that the profile does include is used.
            if (!ForeverLocaleChosen)
            {
                ForeverLocale = DefaultForeverLocale();
                if (!ForeverProfile.IncludesLocale(ForeverLocale))
                    foreach (string c in ForeverLocaleCodes)
                        if (ForeverProfile.IncludesLocale(c)) { ForeverLocale = c; break; }
            }
            // Suppression stops OnForeverLocalePicked from treating the refill and reselection as
            // a user choice, and finally turns it off again even if filling throws.
            SuppressLocaleEvents = true;
            try
            {
                CmbForeverLocale.Items.Clear();
                // Only locales included in ForeverProfile are listed, using names from
                // ForeverLocaleNames, which runs parallel to ForeverLocaleCodes.
                for (int i = 0; i < ForeverLocaleNames.Length; i++)
                    if (ForeverProfile.IncludesLocale(ForeverLocaleCodes[i]))
                        CmbForeverLocale.Items.Add(ForeverLocaleNames[i]);
                int cur = Array.IndexOf(ForeverLocaleCodes, ForeverLocale);
                if (cur >= 0) CmbForeverLocale.SelectedItem = ForeverLocaleNames[cur];
                // If the current locale is not in the list, nothing gets selected and the label
                // shows the raw code in parentheses, so the active setting stays visible.
                LblForeverLocale.Text = CmbForeverLocale.SelectedIndex >= 0
                    ? T["forever_locale"]
                    : T["forever_locale"] + " (" + ForeverLocale + ")";
            }
            finally { SuppressLocaleEvents = false; }
        }

        /// <summary>
        /// Owner-draw handler for the locale combo. It returns on index -1, which occurs when there
        /// is no item to draw. The highlighted item uses PanelBg and the others FieldBg, with the
        /// text inset 5 px on each side.
        /// </summary>
        void DrawLocaleItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            ComboBox combo = (ComboBox)sender;
            bool hover = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush bg = new SolidBrush(hover ? PanelBg : FieldBg))
                e.Graphics.FillRectangle(bg, e.Bounds);
            Rectangle textBounds = Rectangle.Inflate(e.Bounds, -5, 0);
            TextRenderer.DrawText(e.Graphics, combo.GetItemText(combo.Items[e.Index]), combo.Font,
                textBounds, Fg, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        }

        void OnForeverLocalePicked()
        {
            if (SuppressLocaleEvents || CmbForeverLocale == null) return;
            // The display name is mapped back to its code through the parallel name and code
            // arrays, and anything that is not found is ignored.
            int i = Array.IndexOf(ForeverLocaleNames, CmbForeverLocale.SelectedItem as string);
            if (i < 0 || i >= ForeverLocaleCodes.Length) return;
            string code = ForeverLocaleCodes[i];
            // Picking the same locale again after an explicit choice does nothing. The first pick
            // of the default locale still counts as a choice, so it stops following the interface
            // language.
            if (ForeverLocale == code && ForeverLocaleChosen) return;
            ForeverLocale = code;
            ForeverLocaleChosen = true;
            LblForeverLocale.Text = T["forever_locale"];
            // The state is saved before the locale files are written, so the choice persists even
            // if writing the files fails and the error is ignored.
            SaveState();
            try { WriteForeverLocaleFiles(); }
            catch { }
        }
    }
}

/*
 * Builds the launcher's whole control tree in code, in one method that runs once. The top strip
 * holds the brand, a language menu, window buttons and navigation tabs, with a sidebar of realm
 * info and quick links below them. The middle area stacks content panels for worlds, updates,
 * settings, events, add-ons and accounts, and ShowTab decides which one shows. A bottom bar with
 * the play controls and an overlay reader sit above all of these. Handlers are thin delegates that
 * route clicks to shared methods (ShowTab, OpenPortal, RunSync, SaveState) and copy toggle states
 * into the Opt fields, so control fields must be assigned before any handler that reads them can
 * fire.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NorsaTra {
    internal sealed partial class LauncherForm : Form {
        /// <summary>
        /// Creates every control fresh and attaches it under ArtRoot, so a second call would build
        /// and add a second full set. It ends by starting the background pool and choosing the
        /// first tab, which is why those calls come only after every panel exists.
        /// </summary>
        private void BuildUi() {
            // ArtRoot fills the form and is the parent of every other control. Its MouseDown goes
            // to DragWindow, as do the brand label's and the crest's, so a press on bare
            // background is handled the same way as a press on the brand.
            ArtRoot = new ArtPanel();
            ArtRoot.Dock = DockStyle.Fill;
            ArtRoot.MouseDown += DragWindow;
            Controls.Add(ArtRoot);

            LblBrand = new Label();
            LblBrand.Text = "NorsaTra";
            LblBrand.Font = new Font("Segoe UI Semibold", 16);
            LblBrand.ForeColor = Gold;
            LblBrand.AutoSize = true;
            LblBrand.BackColor = Color.Transparent;
            LblBrand.Location = new Point(66, 8);
            LblBrand.MouseDown += DragWindow;

            PictureBox brandIcon = new PictureBox();
            brandIcon.Location = new Point(20, 5);
            brandIcon.Size = new Size(38, 38);
            brandIcon.BackColor = Color.Transparent;
            // LoadEmbeddedImage gets a manifest resource name, which carries the namespace prefix,
            // so the string must match the embedded resource exactly.
            brandIcon.Image = LoadEmbeddedImage("NorsaTra.forever_crest.png");
            brandIcon.SizeMode = PictureBoxSizeMode.Zoom;
            brandIcon.MouseDown += DragWindow;
            // Disposing a PictureBox does not dispose its Image, so this handler frees the crest
            // bitmap along with the control. The null check lets it pass when no image was set.
            brandIcon.Disposed += delegate(Object sender, EventArgs e) { if (brandIcon.Image != null) brandIcon.Image.Dispose(); };
            ArtRoot.Controls.Add(brandIcon);

            // Language picker: picks the text language for the whole UI.
            BtnLang = MakeGhostButton("EN  English ▾", 842, 8, 206, 30);
            BtnLang.TextAlign = ContentAlignment.MiddleLeft;
            // The menu is built once here with one item per language. Choosing an item calls
            // SetUiLang, and the button only opens the menu.
            LangMenu = new ContextMenuStrip();
            LangMenu.ShowImageMargin = false;
            LangMenu.BackColor = Color.FromArgb(18, 22, 30);
            LangMenu.ForeColor = Gold;
            LangMenu.Font = new Font("Segoe UI Semibold", 10);
            // UiLangCodes, UiLangShort and UiLangNames are parallel arrays indexed together, and
            // the loop is bounded by UiLangCodes, so the other two must be at least as long.
            for (int i = 0; i < UiLangCodes.Length; i++) {
                // In C# 5 a for loop variable is shared across iterations, so a delegate that
                // captured i would read its final value. With three languages every click would
                // see i == 3 and index past the end. The per-iteration copy gives each item its
                // own index.
                int captured = i;
                ToolStripMenuItem item = new ToolStripMenuItem(UiLangShort[i] + "  " + UiLangNames[i]);
                item.Click += delegate { SetUiLang(UiLangCodes[captured]); };
                LangMenu.Items.Add(item);
            }
            // Passing the button's height as the y offset opens the menu just below the button's
            // lower edge.
            BtnLang.Click += delegate { LangMenu.Show(BtnLang, 0, BtnLang.Height); };

            BtnMin = MakeGhostButton("—", 1060, 8, 40, 28);
            BtnMin.Click += delegate { WindowState = FormWindowState.Minimized; };
            BtnClose = MakeGhostButton("✕", 1108, 8, 40, 28);
            BtnClose.Click += delegate { Close(); };

            // The tab x positions follow from width plus an 8 px gap: 28 + 130 + 8 = 166, 166 +
            // 150 + 8 = 324, 324 + 140 + 8 = 472, 472 + 140 + 8 = 620. Resizing one tab means
            // shifting every tab after it.
            TabWorlds = MakeNavTab(28, 48, 130);
            TabWorlds.Click += delegate { ShowTab("worlds"); };
            TabUpdate = MakeNavTab(166, 48, 150);
            TabUpdate.Click += delegate { ShowTab("update"); };
            TabEvents = MakeNavTab(324, 48, 140);
            TabEvents.Click += delegate { ShowTab("events"); };
            TabAddons = MakeNavTab(472, 48, 140);
            TabAddons.Click += delegate { ShowTab("addons"); };
            TabAccounts = MakeNavTab(620, 48, 150);
            TabAccounts.Click += delegate { ShowTab("accounts"); };

            SideBar = new GlassPanel();
            SideBar.Location = new Point(20, 96);
            SideBar.Size = new Size(228, 508);

            LblSideTitle = new Label();
            LblSideTitle.ForeColor = Gold;
            LblSideTitle.Font = new Font("Segoe UI Semibold", 11);
            LblSideTitle.BackColor = Color.Transparent;
            LblSideTitle.Location = new Point(18, 16);
            LblSideTitle.AutoSize = true;

            LblOnline = new Label();
            LblOnline.ForeColor = Fg;
            LblOnline.Font = new Font("Segoe UI Semibold", 12);
            LblOnline.BackColor = Color.Transparent;
            LblOnline.Location = new Point(18, 100);
            LblOnline.Size = new Size(192, 56);

            // The realm row sits above the online label (y 62 against y 100) even though it is
            // created later. The Location values, not creation or add order, set the vertical
            // layout.
            LblRealmRow = new Label();
            LblRealmRow.ForeColor = Color.FromArgb(120, 210, 140);
            LblRealmRow.BackColor = Color.Transparent;
            LblRealmRow.Location = new Point(18, 62);
            LblRealmRow.Size = new Size(192, 34);
            LblRealmRow.Font = new Font("Segoe UI Semibold", 10);

            // Like most buttons here it is created with empty text, and no caption is set for it
            // in this method.
            BtnSettings = MakeGhostButton("", 18, 430, 192, 32);
            BtnSettings.Click += delegate { ShowTab("settings"); };

            LblVersion = new Label();
            LblVersion.Text = "v " + Version;
            LblVersion.ForeColor = Muted;
            LblVersion.Font = new Font("Segoe UI", 9);
            LblVersion.BackColor = Color.Transparent;
            LblVersion.Location = new Point(18, 472);
            LblVersion.AutoSize = true;

            // The quick links are 38 px apart (180, 218, 256, 294), then a 52 px gap leads to the
            // update link at 346 and a 40 px step to the help link at 386.
            LinkDiscord = MakeQuickLink(18, 180);
            LinkDiscord.Click += delegate { OpenDiscord(); };

            LinkCabinet = MakeQuickLink(18, 218);
            LinkCabinet.Click += delegate { OpenPortal("/cabinet"); };

            LinkShop = MakeQuickLink(18, 256);
            LinkShop.Click += delegate { OpenPortal("/shop"); };

            LinkPortal = MakeQuickLink(18, 294);
            LinkPortal.Click += delegate { OpenPortal(""); };

            LinkLauncherUpdate = MakeQuickLink(18, 346);
            LinkLauncherUpdate.Visible = false;
            // With LauncherUpdateStage set, a click ends the launcher, but only when Busy is
            // false; while busy it does nothing. ForceQuit is set before Close so it already holds
            // when the closing path runs. Without a stage the link opens the security page
            // instead.
            LinkLauncherUpdate.Click += delegate {
                if (LauncherUpdateStage != null) {
                    if (!Busy) {
                        ForceQuit = true;
                        Close();
                    }
                } else {
                    OpenPortal("/forever#launcher-security");
                }
            };

            LinkLauncherHelp = MakeQuickLink(18, 386);
            LinkLauncherHelp.Click += delegate {
                // Both strings come from T by key, and the portal opens only on Yes. No or closing
                // the dialog leaves everything as it was.
                if (MessageBox.Show(this, T["launcher_security_body"],
                    T["launcher_security_title"], MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) == DialogResult.Yes) {
                    OpenPortal("/forever#launcher-security");
                }
            };

            // The add order only sets z-order inside the sidebar. None of these controls overlap,
            // so the order has no visible effect.
            SideBar.Controls.Add(LblSideTitle);
            SideBar.Controls.Add(LblOnline);
            SideBar.Controls.Add(LblRealmRow);
            SideBar.Controls.Add(LinkDiscord);
            SideBar.Controls.Add(LinkCabinet);
            SideBar.Controls.Add(LinkShop);
            SideBar.Controls.Add(LinkPortal);
            SideBar.Controls.Add(LinkLauncherUpdate);
            SideBar.Controls.Add(LinkLauncherHelp);
            SideBar.Controls.Add(BtnSettings);
            SideBar.Controls.Add(LblVersion);

            PanelWorlds = MakeContentPanel();

            ForeverHero heroBanner = new ForeverHero();
            heroBanner.Location = new Point(20, 18);
            heroBanner.Size = new Size(860, 225);
            // ForeverBackground and the banner's Art hold the same image object, so code that
            // later swaps or frees one affects what the banner draws.
            ForeverBackground = LoadEmbeddedImage("NorsaTra.forever_hero.png");
            heroBanner.Art = ForeverBackground;

            Label heroKicker = MakePanelTitle(28, 25);
            heroKicker.Text = "WORLD OF WARCRAFT   /   PvP";
            heroKicker.Font = new Font("Segoe UI Semibold", 10);
            LblWorldsTitle = MakePanelTitle(23, 50);
            LblWorldsTitle.Font = new Font("Georgia", 43, FontStyle.Bold);
            LblWorldsBody = MakePanelBody(29, 124, 365, 57);
            LblWorldsBody.Font = new Font("Segoe UI", 11);
            Label heroRule = MakePanelBody(29, 183, 342, 24);
            heroRule.Text = "NORSATRA    ·    x1";
            heroRule.ForeColor = Color.FromArgb(160, 201, 221);
            heroRule.Font = new Font("Segoe UI Semibold", 10);
            heroBanner.Controls.Add(heroKicker);
            heroBanner.Controls.Add(LblWorldsTitle);
            heroBanner.Controls.Add(LblWorldsBody);
            heroBanner.Controls.Add(heroRule);
            PanelWorlds.Controls.Add(heroBanner);

            // Each call gets the stat's index (0 to 3) and its accent color, so the index ties
            // each color to a fixed stat slot.
            AddRealmStat(0, Color.FromArgb(133, 190, 255));
            AddRealmStat(1, Color.FromArgb(250, 151, 144));
            AddRealmStat(2, Color.FromArgb(145, 224, 202));
            AddRealmStat(3, Color.FromArgb(244, 210, 137));

            LblHomeStepsTitle = MakePanelTitle(20, 342);
            LblHomeStepsTitle.Font = new Font("Segoe UI Semibold", 13);
            PanelWorlds.Controls.Add(LblHomeStepsTitle);
            // AddHomeStep takes the step's index and the action to run, and returns the created
            // button, which is kept in a field.
            BtnHomeAccount = AddHomeStep(0, delegate { OpenPortal("/register"); });
            // The settings tab is shown first and the client page chosen second, so the step lands
            // directly on the client setup page rather than on whatever settings page was last
            // open.
            BtnWorldsGo = AddHomeStep(1, delegate { ShowTab("settings"); ShowSettingsPage("client"); });
            BtnHomeHelp = AddHomeStep(2, delegate { OpenPortal("/forever"); });

            // The notice and its news button are created hidden, and nothing in this method makes
            // them visible.
            LblRetirement = MakePanelBody(20, 264, 840, 88);
            BtnRetirementNews = MakeGhostButton("", 20, 366, 430, 40);
            BtnRetirementNews.Click += delegate { OpenPortal("/news/32"); };

            LblRetirement.Visible = false;
            BtnRetirementNews.Visible = false;
            PanelWorlds.Controls.Add(LblRetirement);
            PanelWorlds.Controls.Add(BtnRetirementNews);

            PanelUpdate = MakeContentPanel();

            LblUpdateTitle = MakePanelTitle(20, 16);
            BtnAllUpdates = MakeGhostButton("", 680, 14, 196, 32);
            BtnAllUpdates.Click += delegate { OpenPortal("/changelog"); };
            // The update feed fills the panel below the title row: y 56 plus 432 reaches 488.
            FeedUpdates = new FeedHost();
            FeedUpdates.Location = new Point(20, 56);
            FeedUpdates.Size = new Size(860, 432);

            PanelUpdate.Controls.Add(LblUpdateTitle);
            PanelUpdate.Controls.Add(BtnAllUpdates);
            PanelUpdate.Controls.Add(FeedUpdates);

            PanelSettings = MakeContentPanel();
            LblSettingsTitle = MakePanelTitle(20, 12);
            // LblHint is created for the settings panel but is moved and re-parented onto the
            // launcher settings page further down, so this location never shows.
            LblHint = MakePanelBody(20, 46, 840, 32);

            // ---------------- Client setup page ----------------
            LblChannel = new Label();
            LblChannel.ForeColor = Fg;
            LblChannel.BackColor = Color.Transparent;
            LblChannel.Location = new Point(12, 12);
            LblChannel.AutoSize = true;
            // The three channel rows work as a radio group. PickStock and PickHd start hidden,
            // leaving PickT12 as the only visible choice.
            PickStock = new ChoiceRow();
            PickStock.Location = new Point(12, 36);
            PickStock.Size = new Size(650, 40);
            PickStock.Visible = false;
            // Each row's Chosen handler selects itself and clears the other two before calling
            // OnChannelChanged. A fourth row would have to be cleared in every handler by hand.
            PickStock.Chosen += delegate { PickStock.SetSelected(true); PickHd.SetSelected(false); PickT12.SetSelected(false); OnChannelChanged(); };
            PickHd = new ChoiceRow();
            PickHd.Location = new Point(12, 80);
            PickHd.Size = new Size(650, 40);
            PickHd.Visible = false;
            PickHd.Chosen += delegate { PickHd.SetSelected(true); PickStock.SetSelected(false); PickT12.SetSelected(false); OnChannelChanged(); };
            PickT12 = new ChoiceRow();
            // PickT12 takes the same spot as PickStock (12, 36). Only one of them is meant to be
            // visible at a time, or they would draw on top of each other.
            PickT12.Location = new Point(12, 36);
            PickT12.Size = new Size(650, 40);
            PickT12.Chosen += delegate { PickT12.SetSelected(true); PickStock.SetSelected(false); PickHd.SetSelected(false); OnChannelChanged(); };

            LblPath = new Label();
            LblPath.ForeColor = Fg;
            LblPath.BackColor = Color.Transparent;
            LblPath.Location = new Point(12, 88);
            LblPath.AutoSize = true;

            // The borderless TextBox sits inside a panel with the field color, and
            // PaintPanelBorder draws the frame. The TextBox ends at 12 + 510 = 522 and the browse
            // button spans 530 to 638, leaving an 8 px gap and a 12 px right margin in the 650 px
            // panel.
            PathPanel = new Panel();
            PathPanel.Location = new Point(12, 112);
            PathPanel.Size = new Size(650, 44);
            PathPanel.BackColor = FieldBg;
            PathPanel.Paint += PaintPanelBorder;
            TxtPath = new TextBox();
            TxtPath.BorderStyle = BorderStyle.None;
            TxtPath.BackColor = FieldBg;
            TxtPath.ForeColor = Fg;
            TxtPath.Font = new Font("Segoe UI", 11);
            TxtPath.Location = new Point(12, 12);
            TxtPath.Width = 510;
            PathPanel.Controls.Add(TxtPath);
            BtnBrowse = MakeGhostButton("", 530, 6, 108, 32);
            BtnBrowse.Click += delegate { BrowseFolder(); };
            PathPanel.Controls.Add(BtnBrowse);

            ForeverSetupButton = MakeGhostButton("", 404, 75, 258, 32);
            ForeverSetupButton.Click += delegate { ShowForeverSetup(); };

            LblForeverLocale = new Label();
            LblForeverLocale.ForeColor = Fg;
            LblForeverLocale.BackColor = Color.Transparent;
            LblForeverLocale.Location = new Point(12, 168);
            LblForeverLocale.AutoSize = true;
            LblForeverLocale.Visible = false;

            // The list is owner-drawn with a fixed item height, so DrawLocaleItem must paint every
            // item, including the selected one, or the rows show blank.
            CmbForeverLocale = new ComboBox();
            CmbForeverLocale.DropDownStyle = ComboBoxStyle.DropDownList;
            CmbForeverLocale.FlatStyle = FlatStyle.Flat;
            CmbForeverLocale.BackColor = FieldBg;
            CmbForeverLocale.ForeColor = Fg;
            CmbForeverLocale.Font = new Font("Segoe UI", 11);
            CmbForeverLocale.DrawMode = DrawMode.OwnerDrawFixed;
            CmbForeverLocale.DrawItem += DrawLocaleItem;
            CmbForeverLocale.Location = new Point(220, 162);
            CmbForeverLocale.Size = new Size(442, 32);
            CmbForeverLocale.Visible = false;
            // SelectedIndexChanged also fires when code sets SelectedIndex or refills the items.
            // Unlike the add-on lists there is no suppress flag, so those changes also reach
            // OnForeverLocalePicked.
            CmbForeverLocale.SelectedIndexChanged += delegate { OnForeverLocalePicked(); };

            BtnHdTorrent = MakeGhostButton("", 12, 246, 260, 32);
            BtnHdTorrent.Click += delegate { OpenHdTorrent(); };
            BtnHdTorrent.Visible = false;

            LblStatus = new Label();
            LblStatus.ForeColor = Muted;
            LblStatus.BackColor = Color.Transparent;
            LblStatus.Location = new Point(12, 206);
            LblStatus.Size = new Size(500, 36);
            // Pause starts disabled and stays so until other code enables it.
            BtnPause = MakeGhostButton("", 546, 292, 116, 40);
            BtnPause.Click += delegate { TogglePause(); };
            BtnPause.Enabled = false;

            LblStats = new Label();
            LblStats.ForeColor = GoldDim;
            LblStats.Font = new Font("Segoe UI", 9);
            LblStats.BackColor = Color.Transparent;
            LblStats.Location = new Point(12, 246);
            LblStats.Size = new Size(650, 22);
            LblStats.Text = "";

            Progress = new ProgressBar();
            Progress.Location = new Point(12, 270);
            Progress.Size = new Size(650, 12);
            Progress.Style = ProgressBarStyle.Continuous;
            Progress.BackColor = FieldBg;

            // Sync passes false to RunSync and the play button passes true, so both run the same
            // file check and the flag alone separates syncing from syncing then launching.
            BtnSync = MakeGhostButton("", 12, 292, 190, 40);
            BtnSync.Click += delegate { RunSync(false); };

            // This button and BtnForeverRepair in the bottom bar both call RunForeverCheck, so the
            // check starts from two places.
            BtnForeverCheck = MakeGhostButton("", 356, 292, 180, 40);
            BtnForeverCheck.Click += delegate { RunForeverCheck(); };
            BtnForeverCheck.Visible = false;

            BtnPortal = MakeGhostButton("", 214, 292, 130, 40);
            BtnPortal.Click += delegate { OpenPortal(""); };

            BtnReleasePreload = MakeGhostButton("", 12, 414, 650, 26);
            BtnReleasePreload.Click += delegate { RunReleasePreload(); };

            // ---------------- Browser-style settings layout ----------------
            LblSettingsTitle.Location = new Point(20, 12);

            // The settings nav items are 40 px apart (52, 92, 132, 172). Each one only switches
            // the visible page.
            NavSetLauncher = MakeSettingsNav(16, 52);
            NavSetLauncher.Click += delegate { ShowSettingsPage("launcher"); };
            NavSetClient = MakeSettingsNav(16, 92);
            NavSetClient.Click += delegate { ShowSettingsPage("client"); };
            NavSetLook = MakeSettingsNav(16, 132);
            NavSetLook.Click += delegate { ShowSettingsPage("look"); };
            NavSetAbout = MakeSettingsNav(16, 172);
            NavSetAbout.Click += delegate { ShowSettingsPage("about"); };

            // All four settings pages share one rectangle at (196, 48), 684 by 444, and stack in
            // the same place. ShowSettingsPage decides which one is seen.
            PanelSetClient = new Panel();
            PanelSetClient.Location = new Point(196, 48);
            PanelSetClient.Size = new Size(684, 444);
            PanelSetClient.BackColor = Color.Transparent;
            PanelSetClient.Controls.Add(LblChannel);
            PanelSetClient.Controls.Add(PickStock);
            PanelSetClient.Controls.Add(PickHd);
            PanelSetClient.Controls.Add(PickT12);
            PanelSetClient.Controls.Add(LblPath);
            PanelSetClient.Controls.Add(ForeverSetupButton);
            PanelSetClient.Controls.Add(PathPanel);
            PanelSetClient.Controls.Add(LblForeverLocale);
            PanelSetClient.Controls.Add(CmbForeverLocale);
            PanelSetClient.Controls.Add(BtnHdTorrent);
            PanelSetClient.Controls.Add(LblStatus);
            PanelSetClient.Controls.Add(BtnPause);
            PanelSetClient.Controls.Add(LblStats);
            PanelSetClient.Controls.Add(Progress);
            PanelSetClient.Controls.Add(BtnSync);
            PanelSetClient.Controls.Add(BtnForeverCheck);
            PanelSetClient.Controls.Add(BtnPortal);
            PanelSetClient.Controls.Add(BtnReleasePreload);

            // Children go onto Surface, not the panel itself. The content reaches y 676 (button at
            // 640 plus 36) in a 444 px view, so this page scrolls.
            PanelSetLauncher = new SmoothScrollPanel();
            PanelSetLauncher.Location = new Point(196, 48);
            PanelSetLauncher.Size = new Size(684, 444);

            LblStartHead = MakeSectionHead(8, 8);
            // The start chips step by 164 px, a 156 px chip plus an 8 px gap. There is no chip for
            // accounts, so accounts is never offered as a start tab.
            StartWorlds = MakeChoiceChip(8, 32, 156);
            StartWorlds.Chosen += delegate { SetStartTab("worlds"); };
            StartUpdate = MakeChoiceChip(172, 32, 156);
            StartUpdate.Chosen += delegate { SetStartTab("update"); };
            StartEvents = MakeChoiceChip(336, 32, 156);
            StartEvents.Chosen += delegate { SetStartTab("events"); };
            StartAddons = MakeChoiceChip(500, 32, 158);
            StartAddons.Chosen += delegate { SetStartTab("addons"); };
            // As with the channel rows, the stock and HD chips start hidden and the T12 chip spans
            // the full 650 px width from the same x.
            LblWorldHead = MakeSectionHead(8, 86);
            PrefStock = MakeChoiceChip(8, 110, 210);
            PrefStock.Visible = false;
            PrefStock.Chosen += delegate { SetPreferredWorld(ChannelStock); };
            PrefHd = MakeChoiceChip(226, 110, 210);
            PrefHd.Visible = false;
            PrefHd.Chosen += delegate { SetPreferredWorld(ChannelHd); };
            PrefT12 = MakeChoiceChip(8, 110, 650);
            PrefT12.Chosen += delegate { SetPreferredWorld(ChannelT12); };
            // The toggles are 78 px apart (182, 260, 338, 416, 494, 572, 650, 728). The last three
            // start hidden and keep their slots.
            TogAutoStart = MakeToggle(8, 182);
            TogAutoStart.Changed += delegate { OnAutoStartToggled(); };
            TogMinPlay = MakeToggle(8, 260);
            // Each of these toggles copies its state into the matching Opt field and calls
            // SaveState right away, so every flip is persisted on its own.
            TogMinPlay.Changed += delegate { OptMinOnPlay = TogMinPlay.On; SaveState(); };
            TogRestore = MakeToggle(8, 338);
            TogRestore.Changed += delegate { OptRestoreOnExit = TogRestore.On; SaveState(); };
            TogTray = MakeToggle(8, 416);
            TogTray.Changed += delegate { OptTrayClose = TogTray.On; SaveState(); };
            TogClearCache = MakeToggle(8, 494);
            TogClearCache.Changed += delegate { OptClearCache = TogClearCache.On; SaveState(); };
            TogHdGraphics = MakeToggle(8, 572);
            TogHdGraphics.Visible = false;
            TogHdGraphics.Changed += delegate { OnHdGraphicsToggled(); };
            TogReShade = MakeToggle(8, 650);
            TogReShade.Visible = false;
            TogReShade.Changed += delegate { OnReShadeToggled(); };
            TogFlyPatch = MakeToggle(8, 728);
            TogFlyPatch.Visible = false;
            // The fly patch toggle is the only one set to the tall hint variant.
            TogFlyPatch.UseTallHint();
            TogFlyPatch.Changed += delegate { OnFlyPatchToggled(); };

            // This re-places the label created for the settings panel. Because it is then added to
            // this page's Surface, it scrolls with the launcher options.
            LblHint.Location = new Point(8, 580);
            LblHint.Size = new Size(640, 48);

            BtnOpenData = MakeGhostButton("", 8, 640, 220, 36);
            // Process.Start on a folder path opens it in the shell; where the runtime has no shell
            // (Mono), xdg-open does. Any failure is swallowed, so the click then has no effect.
            BtnOpenData.Click += delegate {
                try { System.Diagnostics.Process.Start(AppDataDir); } catch { try { System.Diagnostics.Process.Start("xdg-open", "\"" + AppDataDir + "\""); } catch { } }
            };

            PanelSetLauncher.Surface.Controls.Add(LblStartHead);
            PanelSetLauncher.Surface.Controls.Add(StartWorlds);
            PanelSetLauncher.Surface.Controls.Add(StartUpdate);
            PanelSetLauncher.Surface.Controls.Add(StartEvents);
            PanelSetLauncher.Surface.Controls.Add(StartAddons);
            PanelSetLauncher.Surface.Controls.Add(LblWorldHead);
            PanelSetLauncher.Surface.Controls.Add(PrefStock);
            PanelSetLauncher.Surface.Controls.Add(PrefHd);
            PanelSetLauncher.Surface.Controls.Add(PrefT12);
            PanelSetLauncher.Surface.Controls.Add(TogAutoStart);
            PanelSetLauncher.Surface.Controls.Add(TogMinPlay);
            PanelSetLauncher.Surface.Controls.Add(TogRestore);
            PanelSetLauncher.Surface.Controls.Add(TogTray);
            PanelSetLauncher.Surface.Controls.Add(TogClearCache);
            PanelSetLauncher.Surface.Controls.Add(TogHdGraphics);
            PanelSetLauncher.Surface.Controls.Add(TogReShade);
            PanelSetLauncher.Surface.Controls.Add(TogFlyPatch);
            PanelSetLauncher.Surface.Controls.Add(LblHint);
            PanelSetLauncher.Surface.Controls.Add(BtnOpenData);

            PanelSetLook = new SmoothScrollPanel();
            PanelSetLook.Location = new Point(196, 48);
            PanelSetLook.Size = new Size(684, 444);

            LblThemeHead = MakeSectionHead(8, 8);
            ThemeGold = MakeChoiceChip(8, 32, 156);
            ThemeGold.Chosen += delegate { SetTheme("gold"); };
            ThemeFrost = MakeChoiceChip(172, 32, 156);
            ThemeFrost.Chosen += delegate { SetTheme("frost"); };
            ThemeEmber = MakeChoiceChip(336, 32, 156);
            ThemeEmber.Chosen += delegate { SetTheme("ember"); };
            ThemeFel = MakeChoiceChip(500, 32, 158);
            ThemeFel.Chosen += delegate { SetTheme("fel"); };
            LblBgHead = MakeSectionHead(8, 90);
            // Background choices are passed as the strings forever, auto, 1, 2 and 3. The rotation
            // handler below compares against auto, so those names must stay in step.
            BgForever = MakeChoiceChip(8, 114, 124);
            BgForever.Chosen += delegate { SetBgChoice("forever"); };
            BgAuto = MakeChoiceChip(142, 114, 160);
            BgAuto.Chosen += delegate { SetBgChoice("auto"); };
            BgArt1 = MakeChoiceChip(312, 114, 112);
            BgArt1.Chosen += delegate { SetBgChoice("1"); };
            BgArt2 = MakeChoiceChip(434, 114, 112);
            BgArt2.Chosen += delegate { SetBgChoice("2"); };
            BgArt3 = MakeChoiceChip(556, 114, 112);
            BgArt3.Chosen += delegate { SetBgChoice("3"); };
            TogBg = MakeToggle(8, 170);
            // The timer runs only when rotation is on and the choice is auto. For example,
            // rotation on with choice 2 keeps it off. BgTimer is checked for null because the
            // toggle can change before a timer has been made.
            TogBg.Changed += delegate {
                OptBgRotate = TogBg.On;
                if (BgTimer != null) BgTimer.Enabled = OptBgRotate && OptBgChoice == "auto";
                SaveState();
            };
            TogSolid = MakeToggle(8, 248);
            // Invalidate(true) repaints ArtRoot together with all its child controls, so every
            // glass panel picks up the solid or translucent look at once.
            TogSolid.Changed += delegate {
                OptSolidGlass = TogSolid.On;
                Theme.SetSolid(OptSolidGlass);
                if (ArtRoot != null) ArtRoot.Invalidate(true);
                SaveState();
            };

            PanelSetLook.Surface.Controls.Add(LblThemeHead);
            PanelSetLook.Surface.Controls.Add(ThemeGold);
            PanelSetLook.Surface.Controls.Add(ThemeFrost);
            PanelSetLook.Surface.Controls.Add(ThemeEmber);
            PanelSetLook.Surface.Controls.Add(ThemeFel);
            PanelSetLook.Surface.Controls.Add(LblBgHead);
            PanelSetLook.Surface.Controls.Add(BgForever);
            PanelSetLook.Surface.Controls.Add(BgAuto);
            PanelSetLook.Surface.Controls.Add(BgArt1);
            PanelSetLook.Surface.Controls.Add(BgArt2);
            PanelSetLook.Surface.Controls.Add(BgArt3);
            PanelSetLook.Surface.Controls.Add(TogBg);
            PanelSetLook.Surface.Controls.Add(TogSolid);

            PanelSetAbout = new Panel();
            PanelSetAbout.Location = new Point(196, 48);
            PanelSetAbout.Size = new Size(684, 444);
            PanelSetAbout.BackColor = Color.Transparent;
            LblAboutBody = MakePanelBody(8, 8, 650, 360);
            PanelSetAbout.Controls.Add(LblAboutBody);

            PanelSettings.Controls.Add(LblSettingsTitle);
            PanelSettings.Controls.Add(NavSetLauncher);
            PanelSettings.Controls.Add(NavSetClient);
            PanelSettings.Controls.Add(NavSetLook);
            PanelSettings.Controls.Add(NavSetAbout);
            PanelSettings.Controls.Add(PanelSetLauncher);
            PanelSettings.Controls.Add(PanelSetClient);
            PanelSettings.Controls.Add(PanelSetLook);
            PanelSettings.Controls.Add(PanelSetAbout);
            // Runs after all four pages and nav items are created and added, so it can reach any
            // of them. The launcher page becomes the default.
            ShowSettingsPage("launcher");

            PanelEvents = MakeContentPanel();
            LblEventsTitle = MakePanelTitle(20, 16);
            BtnAllNews = MakeGhostButton("", 680, 14, 196, 32);
            BtnAllNews.Click += delegate { OpenPortal("/news"); };
            FeedEvents = new FeedHost();
            FeedEvents.Location = new Point(20, 56);
            FeedEvents.Size = new Size(860, 432);
            PanelEvents.Controls.Add(LblEventsTitle);
            PanelEvents.Controls.Add(BtnAllNews);
            PanelEvents.Controls.Add(FeedEvents);

            // ---------------- Addons ----------------
            PanelAddons = MakeContentPanel();
            LblAddonsTitle = MakePanelTitle(20, 16);
            BtnAddonSync = MakeGhostButton("", 680, 14, 196, 32);
            BtnAddonSync.Click += delegate { RunAddonProfileSync(); };

            TxtAddonSearch = new TextBox();
            TxtAddonSearch.BorderStyle = BorderStyle.FixedSingle;
            TxtAddonSearch.BackColor = FieldBg;
            TxtAddonSearch.ForeColor = Fg;
            TxtAddonSearch.Font = new Font("Segoe UI", 10);
            TxtAddonSearch.Location = new Point(20, 52);
            TxtAddonSearch.Size = new Size(400, 26);
            // The search box and timer form a debounce. Each keystroke restarts the 450 ms
            // countdown, so typing five letters 100 ms apart gives one fetch about 450 ms after
            // the last letter.
            AddonSearchTimer = new System.Windows.Forms.Timer();
            AddonSearchTimer.Interval = 450;
            // The timer is stopped before fetching so that one pause in typing yields exactly one
            // fetch, not one every 450 ms.
            AddonSearchTimer.Tick += delegate { AddonSearchTimer.Stop(); FetchAddonCatalog(); };
            TxtAddonSearch.TextChanged += delegate {
                if (AddonSearchTimer == null) return;
                AddonSearchTimer.Stop();
                AddonSearchTimer.Start();
            };

            CmbAddonCat = new ComboBox();
            CmbAddonCat.DropDownStyle = ComboBoxStyle.DropDownList;
            CmbAddonCat.FlatStyle = FlatStyle.Flat;
            CmbAddonCat.BackColor = FieldBg;
            CmbAddonCat.ForeColor = Fg;
            CmbAddonCat.Font = new Font("Segoe UI Semibold", 9.5f);
            CmbAddonCat.Location = new Point(430, 52);
            CmbAddonCat.Size = new Size(260, 26);
            CmbAddonCat.IntegralHeight = false;
            CmbAddonCat.MaxDropDownItems = 18;
            CmbAddonCat.DropDownWidth = 320;
            // While SuppressCatFill is set, index changes are ignored, so code that fills or
            // reselects the list does not start a catalog fetch.
            CmbAddonCat.SelectedIndexChanged += delegate {
                if (SuppressCatFill) return;
                FetchAddonCatalog(false);
            };

            CmbAddonSort = new ComboBox();
            CmbAddonSort.DropDownStyle = ComboBoxStyle.DropDownList;
            CmbAddonSort.FlatStyle = FlatStyle.Flat;
            CmbAddonSort.BackColor = FieldBg;
            CmbAddonSort.ForeColor = Fg;
            CmbAddonSort.Font = new Font("Segoe UI Semibold", 9.5f);
            CmbAddonSort.Location = new Point(700, 52);
            CmbAddonSort.Size = new Size(180, 26);
            CmbAddonSort.IntegralHeight = false;
            // The selected index itself becomes AddonSortMode, so the item order in this list must
            // match the sort mode numbering. An index of -1, as after clearing, is skipped.
            // Sorting only re-renders what is loaded and fetches nothing.
            CmbAddonSort.SelectedIndexChanged += delegate {
                if (SuppressSortFill || CmbAddonSort.SelectedIndex < 0) return;
                AddonSortMode = CmbAddonSort.SelectedIndex;
                RenderAddonCatalog();
            };

            // The rows area is a scroll panel, so the catalog can grow past its 328 px height.
            AddonRows = new SmoothScrollPanel();
            AddonRows.Location = new Point(20, 88);
            AddonRows.Size = new Size(860, 328);
            AddonRows.BackColor = Color.FromArgb(18, 14, 16);

            LblAddonsPath = new Label();
            LblAddonsPath.ForeColor = Muted;
            LblAddonsPath.BackColor = Color.Transparent;
            LblAddonsPath.Location = new Point(20, 422);
            LblAddonsPath.Size = new Size(860, 22);
            LblAddonsPath.AutoEllipsis = true;

            BtnAddonFolder = MakeGhostButton("", 450, 454, 160, 32);
            BtnAddonFolder.Click += delegate { OpenAddonsFolder(); };
            BtnAddonRefresh = MakeGhostButton("", 620, 454, 160, 32);
            // Clears the cached catalog and resets AddonUpdateKey before RefreshAddonList, so the
            // list is rebuilt without reusing earlier results.
            BtnAddonRefresh.Click += delegate { AddonCatalog.Clear(); AddonUpdateKey = ""; RefreshAddonList(); };

            PanelAddons.Controls.Add(LblAddonsTitle);
            PanelAddons.Controls.Add(BtnAddonSync);
            PanelAddons.Controls.Add(TxtAddonSearch);
            PanelAddons.Controls.Add(CmbAddonCat);
            PanelAddons.Controls.Add(CmbAddonSort);
            PanelAddons.Controls.Add(AddonRows);
            PanelAddons.Controls.Add(LblAddonsPath);
            PanelAddons.Controls.Add(BtnAddonFolder);
            PanelAddons.Controls.Add(BtnAddonRefresh);
            // Called only after all add-on controls exist and are added to the panel.
            InitAddonProfiles();

            PanelAccounts = MakeContentPanel();
            LblAccountsTitle = MakePanelTitle(20, 18);
            LblAccountsBody = MakePanelBody(20, 58, 840, 280);

            BtnLogin = MakeGoldButton("", 20, 360, 200, 44);
            BtnLogin.Click += delegate { OpenPortal("/login"); };
            BtnRegister = MakeGhostButton("", 232, 360, 200, 44);
            BtnRegister.Click += delegate { OpenPortal("/register"); };

            PanelAccounts.Controls.Add(LblAccountsTitle);
            PanelAccounts.Controls.Add(LblAccountsBody);
            PanelAccounts.Controls.Add(BtnLogin);
            PanelAccounts.Controls.Add(BtnRegister);

            // ---------------- Persistent bottom bar (always visible) ----------------
            BottomBar = new GlassPanel();
            BottomBar.Location = new Point(20, 612);
            BottomBar.Size = new Size(1140, 88);

            LblGameState = new Label();
            LblGameState.ForeColor = Fg;
            LblGameState.BackColor = Color.Transparent;
            LblGameState.Font = new Font("Segoe UI Semibold", 10);
            LblGameState.Location = new Point(22, 18);
            LblGameState.Size = new Size(424, 52);
            LblGameState.AutoEllipsis = true;
            // The transfer labels and footer strip take the same 424 px column as LblGameState
            // (transfer title at y 10, detail at 35, strip at 65), so they overlap the state label
            // while both are shown.
            LblTransferTitle = MakePanelBody(22, 10, 424, 23);
            LblTransferTitle.AutoEllipsis = true;
            LblTransferDetail = MakePanelBody(22, 35, 424, 23);
            LblTransferDetail.AutoEllipsis = true;
            LblTransferDetail.ForeColor = Muted;
            FooterProgress = new TransferStrip();
            FooterProgress.Location = new Point(22, 65);
            FooterProgress.Size = new Size(424, 5);
            // Whatever code writes to the status and stats labels on the client page is copied to
            // the bottom bar. Progress text therefore shows even while the settings panel is
            // hidden.
            LblStatus.TextChanged += delegate { LblTransferTitle.Text = LblStatus.Text; };
            LblStats.TextChanged += delegate { LblTransferDetail.Text = LblStats.Text; };

            LblClient = new Label();
            LblClient.ForeColor = Gold;
            LblClient.BackColor = Color.Transparent;
            LblClient.Font = new Font("Segoe UI Semibold", 8.5f);
            LblClient.Location = new Point(470, 18);
            LblClient.AutoSize = true;
            LblActiveClient = new Label();
            LblActiveClient.Location = new Point(470, 41);
            LblActiveClient.Size = new Size(178, 28);
            LblActiveClient.ForeColor = Fg;
            LblActiveClient.BackColor = Color.Transparent;
            LblActiveClient.Font = new Font("Segoe UI Semibold", 11);
            // The client combo starts hidden, and LblActiveClient sits in its place. A change of
            // selection goes to OnBottomClientChanged.
            CmbClient = new ComboBox();
            CmbClient.Visible = false;
            CmbClient.DropDownStyle = ComboBoxStyle.DropDownList;
            CmbClient.FlatStyle = FlatStyle.Flat;
            CmbClient.BackColor = FieldBg;
            CmbClient.ForeColor = Fg;
            CmbClient.Font = new Font("Segoe UI Semibold", 10);
            CmbClient.Location = new Point(470, 30);
            CmbClient.Size = new Size(300, 28);
            CmbClient.SelectedIndexChanged += delegate { OnBottomClientChanged(); };

            BtnPlay = new GoldPlayButton();
            BtnPlay.Location = new Point(788, 16);
            BtnPlay.Size = new Size(328, 56);
            BtnPlay.Font = new Font("Segoe UI Semibold", 13);
            BtnPlay.Click += delegate {
                // BrowseFolder runs only when the path is blank, through short-circuit evaluation.
                // If it returns false the click stops, and otherwise RunSync(true) follows with
                // the chosen path.
                if (String.IsNullOrWhiteSpace(TxtPath.Text) && !BrowseFolder()) return;
                RunSync(true);
            };

            // The repair button starts hidden. Its bounds (700 to 910) overlap the play button
            // (788 to 1116).
            BtnForeverRepair = MakeGhostButton("", 700, 20, 210, 48);
            BtnForeverRepair.Font = new Font("Segoe UI Semibold", 9);
            BtnForeverRepair.Click += delegate { RunForeverCheck(); };
            BtnForeverRepair.Visible = false;

            BottomBar.Controls.Add(LblGameState);
            BottomBar.Controls.Add(LblTransferTitle);
            BottomBar.Controls.Add(LblTransferDetail);
            BottomBar.Controls.Add(FooterProgress);
            BottomBar.Controls.Add(LblClient);
            BottomBar.Controls.Add(CmbClient);
            BottomBar.Controls.Add(LblActiveClient);
            BottomBar.Controls.Add(BtnForeverRepair);
            BottomBar.Controls.Add(BtnPlay);

            // This handler is added only after the bottom bar exists. ApplyPlayChrome then runs on
            // every change of the path text, whether typed or assigned in code.
            TxtPath.TextChanged += delegate { ApplyPlayChrome(); };

            // In WinForms, controls added earlier sit higher in z-order. The brand, window buttons
            // and tabs therefore draw above the panels added after them, and the bottom bar comes
            // near the end.
            ArtRoot.Controls.Add(LblBrand);
            ArtRoot.Controls.Add(BtnLang);
            ArtRoot.Controls.Add(BtnMin);
            ArtRoot.Controls.Add(BtnClose);
            ArtRoot.Controls.Add(TabWorlds);
            ArtRoot.Controls.Add(TabUpdate);
            ArtRoot.Controls.Add(TabEvents);
            ArtRoot.Controls.Add(TabAddons);
            ArtRoot.Controls.Add(TabAccounts);
            ArtRoot.Controls.Add(SideBar);
            ArtRoot.Controls.Add(PanelWorlds);
            ArtRoot.Controls.Add(PanelSettings);
            ArtRoot.Controls.Add(PanelUpdate);
            ArtRoot.Controls.Add(PanelEvents);
            ArtRoot.Controls.Add(PanelAddons);
            ArtRoot.Controls.Add(PanelAccounts);

            ArtRoot.Controls.Add(BottomBar);
            // The reader is added last and then brought to the front, so it covers every panel and
            // the bottom bar when shown. Its close text is set in English here.
            Reader = new ReaderOverlay();
            Reader.SetCloseText("Close");
            ArtRoot.Controls.Add(Reader);
            Reader.BringToFront();

            InitBackgroundPool();
            // A stored start tab that IsStartTab rejects falls back to worlds. The strings used by
            // SetStartTab, IsStartTab and ShowTab must therefore stay the same.
            ShowTab(IsStartTab(OptStartTab) ? OptStartTab : "worlds");
        }
    }
}

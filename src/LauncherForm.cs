/*
 * Sets up the launcher's main borderless window. The constructor resolves the program folder and a
 * per-user state folder, then loads the saved config, the bundled build profile and the
 * translation tables. It restores saved state and corrects the language, client path and game
 * locale before any control is built. It then applies the theme, fixes the window at one size,
 * builds the controls, fills their text and channel view, and hooks the Shown event. The many
 * fields hold the controls and options that the rest of the partial class reads and writes. Two
 * native calls let the window be dragged by its body and put hint text into empty text boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Holds the same host string as ForeverPortal below, but the two are separate constants,
        /// so changing one leaves the other as it is.
        /// </summary>
        private const string DefaultRealmHost = "wow.norsatra.online";
        
        
        private const int T12BnetPort = 1119;
        private const string ForeverPortal = "wow.norsatra.online";
        private const string ForeverDefaultRoot = @"D:\wow\Forever";
        /// <summary>
        /// Names of the three client channels. Channel starts as ChannelT12, and PathStock, PathHd
        /// and PathT12 each hold the install folder for one channel.
        /// </summary>
        private const string ChannelStock = "stock";
        private const string ChannelHd = "hd";
        private const string ChannelT12 = "t12";
        private const string FlyLocaleLetter = "V";
        private const string WorgoblinMpqName = "patch-N.MPQ";
        private const string WorgoblinLocaleLetter = "Y";
        private const string WorgoblinZipPrefix = "Data/patch-A.MPQ/";
        private const string WorgoblinLayout = "n2";
        private const int EmSetCueBanner = 0x1501;
        /// <summary>
        /// Per-user Run registry key. AutoStartValue is also reused by the constructor as the name
        /// of the default state folder under local application data.
        /// </summary>
        private const string AutoStartKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AutoStartValue = "VelveLor";
        private const ushort ImageFileLargeAddressAware = 0x0020;
        /// <summary>
        /// ReleaseCapture and SendMessage work as a pair in DragWindow.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        /// <summary>
        /// Unicode overload that takes a string lParam, so SetCueBanner can pass its hint text
        /// directly.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageW(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        /// <summary>
        /// Accent colours are read from Theme on every access, so they follow Theme.Apply without
        /// being stored again. The readonly colours below are fixed and do not change with the
        /// theme.
        /// </summary>
        private Color Gold { get { return Theme.Accent; } }
        private Color GoldDim { get { return Theme.AccentDim; } }
        private readonly Color Bg = Color.FromArgb(12, 15, 20);
        private readonly Color PanelBg = Color.FromArgb(22, 27, 36);
        private readonly Color FieldBg = Color.FromArgb(28, 34, 46);
        private readonly Color Fg = Color.FromArgb(233, 239, 247);
        private readonly Color Muted = Color.FromArgb(167, 183, 200);
        private readonly Color Line = Color.FromArgb(48, 56, 70);

        /// <summary>
        /// Folder that holds state.json. The constructor creates it, so it exists once the form is
        /// built.
        /// </summary>
        private readonly string AppDataDir;
        private const string ReleasePreloadUrl = "https://wow.norsatra.online/client/downloads/forever-release-70532.json";
        private readonly string StatePath;
        private readonly string ProgramDir;
        private Dictionary<string, object> Config;
        private Dictionary<string, Dictionary<string, string>> I18n;
        /// <summary>
        /// Table for the active language, taken from I18n by the constructor. UI text is looked up
        /// by key, and a key missing from this dictionary throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, string> T;
        private string Lang = "en";
        private bool Busy;
        private DateTime LastUiPulse = DateTime.MinValue;
        private string Channel = ChannelT12;
        private string PathStock = "";
        private string PathHd = "";
        private string PathT12 = "";
        private bool SuppressChannelEvents;
        private TransferControl Xfer = new TransferControl();
        private Aria2Session ActiveAria;
        private string ActiveAriaGid = "";
        private string TorrentResumePath;
        private string TorrentResumeDir;
        private bool TorrentResumeCheck;
        private string TorrentResumeSelect;

        private Label LblBrand;
        private Label LblHint;
        private Label LblPath;
        private Label LblChannel;
        private Label LblForeverLocale;
        private Label LblStatus;
        private Label LblStats;
        private Label LblVersion;
        private Label LblActiveClient;

        private Label LblSideTitle;
        private Label LblOnline;
        private Label LblRealmRow;
        private Label LblGameState;
        private Label LblWorldsTitle;
        private Label LblWorldsBody;
        private Label LblEventsTitle;
        private Label LblUpdateTitle;
        private Label LblRetirement;
        private Label LblHomeStepsTitle;
        private Label LblTransferTitle;
        private Label LblTransferDetail;
        private System.Windows.Forms.Timer RealmStatsTimer;
        private bool RealmMaintenanceShown;
        private readonly Label[] HomeStepTitles = new Label[3];
        private readonly Label[] HomeStepDetails = new Label[3];
        /// <summary>
        /// RealmStatKeys lines up by index with RealmStatTitles and RealmStatValues, so all three
        /// must keep four entries in the same order.
        /// </summary>
        private readonly Label[] RealmStatTitles = new Label[4];
        private readonly Label[] RealmStatValues = new Label[4];
        private readonly string[] RealmStatKeys = new string[] { "stat_alliance", "stat_horde", "stat_uptime", "stat_fixes" };
        private int RealmStatsPending;
        private Button BtnHomeAccount;
        private Button BtnHomeHelp;
        private TransferStrip FooterProgress;
        private Button BtnRetirementNews;
        private Label LblAddonsTitle;
        private Label LblAddonsPath;
        private List<CatalogAddon> AddonCatalog = new List<CatalogAddon>();
        private List<CatalogCategory> CatalogCategories = new List<CatalogCategory>();
        private List<int> AddonCatIds = new List<int>();
        private string InstallingAddonId = "";
        private string CatalogSource = "";
        private string CatalogError = "";
        private string AvailableLauncherVersion = "";
        private readonly object LauncherUpdateLock = new object();
        private string AddonUpdateKey = "";
        private Dictionary<string, CatalogAddon> RemoteByMod = new Dictionary<string, CatalogAddon>();
        private Label LblAccountsTitle;
        private Label LblAccountsBody;
        private string DiscordUrl = "";
        private Label LblSettingsTitle;
        private Label LblClient;

        private TextBox TxtPath;
        private ChoiceRow PickStock;
        private ChoiceRow PickHd;
        private ChoiceRow PickT12;
        private ComboBox CmbClient;
        private ComboBox CmbForeverLocale;
        private ProgressBar Progress;
        private Button BtnBrowse;
        private Button BtnSync;
        private Button BtnPortal;
        private Button BtnForeverCheck;
        private Button BtnForeverRepair;
        private Button BtnHdTorrent;
        private Button BtnPause;
        private Button ForeverSetupButton;
        private Button BtnLang;
        private ContextMenuStrip LangMenu;
        private Button BtnMin;
        private Button BtnClose;
        private Button BtnSettings;
        private Button BtnLogin;
        private Button BtnRegister;
        private Button BtnAllNews;
        private Button BtnAllUpdates;
        private Button BtnWorldsGo;
        private Button BtnAddonSync;
        private Button BtnAddonFolder;
        private Button BtnAddonRefresh;
        private TextBox TxtAddonSearch;
        private ComboBox CmbAddonCat;
        private ComboBox CmbAddonSort;
        private int CatalogTotal;
        private int CatalogFetchSeq;
        private bool CatalogLoading;
        private bool CatalogHasMore;
        private bool LauncherUpdateManualOnly;
        private string LauncherUpdateStage;
        private bool LauncherUpdateChecking;
        private bool LauncherUpdateClosed;
        private bool SuppressCatFill;
        private bool SuppressSortFill;
        private int AddonSortMode;
        private int AddonUpdateSeq;
        private GoldPlayButton BtnPlay;
        private Panel PathPanel;
        private SmoothScrollPanel AddonRows;

        private ArtPanel ArtRoot;
        private GlassPanel SideBar;
        private GlassPanel BottomBar;
        private GlassPanel PanelWorlds;
        private GlassPanel PanelSettings;
        private GlassPanel PanelUpdate;
        private GlassPanel PanelEvents;
        private GlassPanel PanelAddons;
        private GlassPanel PanelAccounts;
        private readonly List<Button> GhostButtons = new List<Button>();
        private readonly List<Button> AccentButtons = new List<Button>();
        private readonly List<Label> AccentLabels = new List<Label>();

        // Tab + settings navigation.
        private string ActiveTab = "worlds";
        private string SettingsPage = "launcher";
        private SmoothScrollPanel PanelSetLauncher;
        private SmoothScrollPanel PanelSetLook;
        private Panel PanelSetClient;
        private Panel PanelSetAbout;
        private FeedHost FeedUpdates;
        private FeedHost FeedEvents;
        private ReaderOverlay Reader;
        private NavTab TabWorlds;
        private NavTab TabUpdate;
        private NavTab TabEvents;
        private NavTab TabAddons;
        private NavTab TabAccounts;
        private SettingsNav NavSetLauncher;
        private SettingsNav NavSetClient;
        private SettingsNav NavSetLook;
        private SettingsNav NavSetAbout;
        private ToggleRow TogMinPlay;
        private ToggleRow TogRestore;
        private ToggleRow TogTray;
        private ToggleRow TogClearCache;
        private ToggleRow TogHdGraphics;
        private ToggleRow TogReShade;
        private ToggleRow TogFlyPatch;
        private ToggleRow TogBg;
        private ToggleRow TogSolid;
        private ToggleRow TogAutoStart;
        private ChoiceRow ThemeGold;
        private ChoiceRow ThemeFrost;
        private ChoiceRow ThemeEmber;
        private ChoiceRow ThemeFel;
        private ChoiceRow BgForever;
        private ChoiceRow BgAuto;
        private ChoiceRow BgArt1;
        private ChoiceRow BgArt2;
        private ChoiceRow BgArt3;
        private ChoiceRow StartWorlds;
        private ChoiceRow StartUpdate;
        private ChoiceRow StartEvents;
        private ChoiceRow StartAddons;
        private ChoiceRow PrefStock;
        private ChoiceRow PrefHd;
        private ChoiceRow PrefT12;
        private Label LblThemeHead;
        private Label LblBgHead;
        private Label LblStartHead;
        private Label LblWorldHead;
        private QuickLink LinkDiscord;
        private QuickLink LinkCabinet;
        private QuickLink LinkShop;
        private QuickLink LinkPortal;
        private QuickLink LinkLauncherUpdate;
        private QuickLink LinkLauncherHelp;
        private bool OptSolidGlass;
        private bool OptAutoStart;
        private Label LblAboutBody;
        private Button BtnOpenData;

        // Launcher options and state.
        private NotifyIcon Tray;
        private WheelRouter WheelHook;
        private System.Windows.Forms.Timer PulseTimer;
        private System.Windows.Forms.Timer AddonSearchTimer;
        private System.Windows.Forms.Timer BgTimer;
        private Image ForeverBackground;
        private readonly List<Image> BgPool = new List<Image>();
        private int BgIndex;
        private bool GameRunning;
        private bool OptMinOnPlay = true;
        private bool OptTrayClose;
        private bool OptRestoreOnExit = true;
        private bool OptClearCache = true;
        private bool OptHdGraphics;
        private bool OptReShade = true;
        private DateTime LastWdbPrepUtc = DateTime.MinValue;
        private bool OptFlyPatch;
        private bool HdVulkanCrashed;
        private bool OptBgRotate = true;
        private bool PendingGraphicsCacheClear;
        private string OptTheme = "gold";
        private string OptBgChoice = "forever";
        private string OptStartTab = "worlds";
        private bool ForceQuit;
        private string ForeverLocale = "enUS";
        private string PathForeverRelease = "";
        private ForeverBuildProfile ForeverProfile;
        private bool ForeverProfileLoading;
        private bool ForeverProfileOnline;
        private bool ForeverSetupSeen;
        private bool ForeverLocaleChosen;
        private bool SuppressLocaleEvents;
        private Button BtnReleasePreload;
        private bool ReleaseAddons;
        private ComboBox CmbAddonProfile;
        private Button BtnAddonProfilePath;
        private Button BtnAddonMigrate;

        /// <summary>
        /// Prefers the assembly's informational version string and falls back to the numeric
        /// assembly version only when that attribute is absent.
        /// </summary>
        private static string LauncherVersion()
        {
            Assembly assembly = typeof(LauncherForm).Assembly;
            AssemblyInformationalVersionAttribute info = Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
            if (info == null)
            {
                return assembly.GetName().Version.ToString();
            }
            return info.InformationalVersion;
        }

        /// <summary>
        /// Passing null makes the state folder fall back to the per-user default under local
        /// application data.
        /// </summary>
        public LauncherForm() : this(null)
        {
        }

        internal LauncherForm(string stateDirectory)
        {
            // Folder of the running assembly, used below to find i18n.json. It becomes "." if the
            // directory name comes back null.
            ProgramDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            // With no argument this resolves to LocalApplicationData\VelveLor. A given path, even a
            // relative one, is made absolute against the current directory.
            AppDataDir = String.IsNullOrEmpty(stateDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AutoStartValue)
                : Path.GetFullPath(stateDirectory);
            // Created before StatePath is used, so a first run on a clean machine has a folder to
            // write state into.
            Directory.CreateDirectory(AppDataDir);
            StatePath = Path.Combine(AppDataDir, "state.json");
            // Config, the build profile and the tables are loaded before LoadState, so the
            // restored values below can be checked against them.
            Config = LoadConfig();
            ForeverProfile = LoadBundledForeverProfile();
            I18n = BuildI18n();
            // Every UI language code without its own table gets a copy of the English one. This
            // way T can be set for any listed code without a missing-language failure.
            foreach (string code in UiLangCodes)
            {
                if (!I18n.ContainsKey(code))
                {
                    I18n[code] = CloneI18n(I18n["en"]);
                }
            }
            // Merged after the English copies are made, so entries from the i18n.json file beside
            // the program replace the copied English text.
            MergeI18nJson(Path.Combine(ProgramDir, "i18n.json"));
            // Restores saved fields such as Lang, the channel paths and the options. The checks
            // that follow correct whatever it left empty or invalid.
            LoadState();
            // If no T12 path was saved and the default folder is a valid product root, that folder
            // is used instead.
            if (String.IsNullOrEmpty(PathT12) && ForeverTorrentLayout.IsProductRoot(ForeverDefaultRoot))
            {
                PathT12 = ForeverDefaultRoot;
            }
            // A saved language with no table, for example one removed from UiLangCodes, falls back
            // to English, so the lookup of T cannot fail.
            if (!I18n.ContainsKey(Lang))
            {
                Lang = "en";
            }
            // An unchosen or unknown game locale is reset to the default, and the chosen flag is
            // cleared so the choice is still treated as not made.
            if (!ForeverLocaleChosen || !IsForeverLocale(ForeverLocale))
            {
                ForeverLocaleChosen = false;
                ForeverLocale = DefaultForeverLocale();
            }
            // Must be set before Text and BuildUi, which both read strings from T.
            T = I18n[Lang];
            // Theme is applied before BuildUi, so controls created there pick up the chosen accent
            // and glass style.
            Theme.Apply(OptTheme);
            Theme.SetSolid(OptSolidGlass);

            Text = T["title"];
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            // Equal minimum and maximum sizes, together with MaximizeBox off, keep the window at
            // exactly 1180 by 720.
            ClientSize = new Size(1180, 720);
            MinimumSize = new Size(1180, 720);
            MaximumSize = new Size(1180, 720);
            BackColor = Color.Black;
            ForeColor = Fg;
            Font = new Font("Segoe UI", 10F);
            DoubleBuffered = true;
            MaximizeBox = false;
            // Loads the window icon from an embedded resource. If the resource is missing or
            // unreadable, the default icon is kept and any error is ignored.
            try
            {
                Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("NorsaTra.app.ico");
                if (iconStream != null)
                {
                    using (iconStream)
                    {
                        Icon = new Icon(iconStream);
                    }
                }
            }
            catch
            {
            }
            // Order matters: controls must exist before ApplyLang fills their text, and before
            // ApplyChannelUi shows the channel state loaded above.
            BuildUi();
            ApplyLang();
            ApplyChannelUi();
            Shown += OnShown;
        }

        /// <summary>
        /// Has no effect until the text box's handle exists, so calls made earlier are silently
        /// dropped. A null text is sent as an empty string, and any error from the native call is
        /// ignored.
        /// </summary>
        private void SetCueBanner(TextBox box, string text)
        {
            if (box == null || !box.IsHandleCreated)
            {
                return;
            }
            try
            {
                SendMessageW(box.Handle, EmSetCueBanner, (IntPtr)1, text ?? "");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Responds only to the left button. It releases the mouse capture held by the clicked
        /// control, then sends a message to the form's own handle while the button is still down.
        /// </summary>
        private void DragWindow(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 0x2, 0);
        }
    }
}

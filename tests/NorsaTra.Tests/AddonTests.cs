/*
 * Drives the add-on tab of a real LauncherForm, addressing its controls and non-public methods by
 * member name. WithForm gives each test a fresh state folder, optionally with a client under the
 * saved T12 path. It runs the body on a window whose 50 ms timer records and closes every message
 * box, and most tests end by asserting that none appeared. Background work such as catalog pages
 * and downloads is awaited with Pump, which spins the message loop until a condition holds.
 * Installs are checked through the two marker files in each add-on folder: .idn-pack holds the
 * catalog id and .idn-file holds the downloaded file id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NorsaTra.Tests
{
    /// <summary>
    /// The Add-ons tab as Program.Main builds the window, against the shared stand-in server and
    /// its sample add-ons (stubs/addons.py): catalog, install, update, remove, open folder and the
    /// add-on folder rules.
    /// </summary>
    public class AddonTests
    {
        /// <summary>
        /// Looked up once for the class; the argument list picks the non-public instance overload
        /// that takes a single bool, and LoadFirstPage invokes it with false.
        /// </summary>
        static readonly MethodInfo FetchPage = typeof(LauncherForm).GetMethod("FetchAddonCatalog",
            BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(bool) }, null);

        /// <summary>A window whose T12 path holds a client (or none), with message boxes recorded and closed.</summary>
        static void WithForm(bool client, Action<LauncherForm, string, List<string>> body)
        {
            // The state folder is always fresh, so with client false no state.json exists and the
            // form starts with no client path.
            string dir = Ui.NewStateDir();
            // A client needs only the _classic_beta_ folder with WowB.exe in it; the two-byte "MZ"
            // content is enough for the tests that follow.
            if (client)
            {
                string root = Ui.NewStateDir();
                Directory.CreateDirectory(Path.Combine(root, "_classic_beta_"));
                File.WriteAllText(Path.Combine(root, "_classic_beta_", "WowB.exe"), "MZ");
                // The path is spliced into the JSON text as it stands, without escaping.
                File.WriteAllText(Path.Combine(dir, "state.json"), "{\"client_path_t12\":\"" + root + "\"}");
            }
            Ui.Sta(() =>
            {
                using (var form = new LauncherForm(dir))
                {
                    var boxes = new List<string>();
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += delegate
                    {
                        // The open forms are copied first because closing a form inside the loop
                        // would change Application.OpenForms while it is being enumerated.
                        foreach (Form f in new ArrayList(Application.OpenForms))
                            if (f.GetType().Name == "MessageBoxForm") { boxes.Add(Ui.Get<string>(f, "msgbox_text")); f.Close(); }
                    };
                    timer.Start();
                    // Reading Handle creates the native window without showing the form.
                    IntPtr handle = form.Handle;
                    // The add-ons folder is derived from the client path, so it is empty exactly
                    // when no client was written; the assert ties WithForm's flag to that.
                    string addons = (string)Ui.Call(form, "ActiveAddonsDir");
                    Assert.Equal(client, addons != "");
                    body(form, addons, boxes);
                    // The timer is disposed before the form's using block ends, so no tick can run
                    // against a disposed form.
                    timer.Dispose();
                }
            });
        }

        /// <summary>
        /// The condition is tested before each pump, so a condition that already holds returns at
        /// once. Otherwise it pumps every 15 ms and fails the test after 30 seconds.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        /// <summary>
        /// Reads the form's AddonCatalog list, which the update test also adds an entry to
        /// directly.
        /// </summary>
        static List<CatalogAddon> Catalog(LauncherForm f) { return Ui.Get<List<CatalogAddon>>(f, "AddonCatalog"); }

        /// <summary>
        /// The direct invoke only starts the fetch; the page counts as loaded once CatalogLoading
        /// reads false again.
        /// </summary>
        static void LoadFirstPage(LauncherForm f)
        {
            FetchPage.Invoke(f, new object[] { false });
            Pump(() => !Ui.Get<bool>(f, "CatalogLoading"));
        }

        /// <summary>
        /// OfType keeps only catalog rows, so the "more" button and the empty-result label on the
        /// same surface are not counted.
        /// </summary>
        static List<CatalogRow> Rows(LauncherForm f)
        {
            return Ui.Get<SmoothScrollPanel>(f, "AddonRows").Surface.Controls.OfType<CatalogRow>().ToList();
        }

        /// <summary>
        /// Single throws when no row or several rows carry the title, so a missing or duplicated
        /// row fails the test here. It is internal because ClientTests reuses it.
        /// </summary>
        internal static CatalogRow Row(LauncherForm f, string title)
        {
            return Rows(f).Single(r => Ui.Get<Label>(r, "LblTitle").Text == title);
        }

        static string T(LauncherForm f, string key) { return Ui.Get<Dictionary<string, string>>(f, "T")[key]; }

        /// <summary>
        /// The id must already be in the loaded catalog or Single throws, so callers load a page
        /// first. The install counts as finished when InstallingAddonId is back to "".
        /// </summary>
        static void Install(LauncherForm f, string id)
        {
            Ui.Call(f, "ToggleCatalogAddon", Catalog(f).Single(a => a.Id == id), true);
            Pump(() => Ui.Get<string>(f, "InstallingAddonId") == "");
        }

        /// <summary>
        /// Builds an installed add-on on disk: a folder with name.toc inside. A null pack leaves
        /// out the .idn-pack marker, which makes the folder look hand-installed rather than
        /// catalog-installed.
        /// </summary>
        static void AddonFolder(string addons, string name, string pack)
        {
            Directory.CreateDirectory(Path.Combine(addons, name));
            File.WriteAllText(Path.Combine(addons, name, name + ".toc"), "## Title: " + name);
            if (pack != null) File.WriteAllText(Path.Combine(addons, name, ".idn-pack"), pack);
        }

        /// <summary>
        /// The first page holds 40 of the 44 sample add-ons, and the "more" button fetches the
        /// remaining 4.
        /// </summary>
        [Fact]
        public void CatalogListsWithCategoriesAndSearchCategorySortAndMoreChangeIt()
        {
            WithForm(true, (f, addons, boxes) =>
            {
                LoadFirstPage(f);
                Assert.Equal(40, Catalog(f).Count);
                // The path label opens with the total count, here 44, formatted into the
                // addons_cf_count_forever text.
                Assert.StartsWith(string.Format(T(f, "addons_cf_count_forever"), 44), Ui.Get<Label>(f, "LblAddonsPath").Text);
                var cats = Ui.Get<ComboBox>(f, "CmbAddonCat");
                Assert.Equal(new[] { T(f, "addon_cat_all"), "Bags", "Interface", "Map" }, cats.Items.Cast<string>());
                Assert.Equal(40, Rows(f).Count);
                Assert.Contains("Bags", Ui.Get<Label>(Row(f, "Tidy Bags"), "LblMeta").Text);

                // Single also proves that the surface holds exactly one button below the rows.
                var more = Ui.Get<SmoothScrollPanel>(f, "AddonRows").Surface.Controls.OfType<Button>().Single();
                Assert.Equal(string.Format(T(f, "addons_more"), 40, 44), more.Text);
                Ui.Click(more);
                Pump(() => Catalog(f).Count == 44);
                Assert.Equal(44, Rows(f).Count);

                Ui.Get<TextBox>(f, "TxtAddonSearch").Text = "whisp";
                // Waiting on the count alone is not enough, because a fetch can still be running;
                // the loading flag must also be clear.
                Pump(() => Catalog(f).Count == 1 && !Ui.Get<bool>(f, "CatalogLoading"));
                // "whisp" does not occur in the title "Chat Tabs", so the search matches more than
                // the title.
                Assert.Equal("Chat Tabs", Ui.Get<Label>(Rows(f).Single(), "LblTitle").Text);

                Ui.Get<TextBox>(f, "TxtAddonSearch").Text = "zzz";
                Pump(() => Catalog(f).Count == 0 && !Ui.Get<bool>(f, "CatalogLoading"));
                // With no match, the surface carries one label with the addons_filter_empty text
                // instead of rows.
                Assert.Equal(T(f, "addons_filter_empty"), Ui.Get<SmoothScrollPanel>(f, "AddonRows").Surface.Controls.OfType<Label>().Single().Text);

                Ui.Get<TextBox>(f, "TxtAddonSearch").Text = "";
                // Index 3 is "Map" in the list checked above (all, Bags, Interface, Map), which
                // leaves Swift Map alone.
                cats.SelectedIndex = 3;
                Pump(() => !Ui.Get<bool>(f, "CatalogLoading") && Catalog(f).Count == 1);
                Assert.Equal("Swift Map", Catalog(f)[0].Title);

                // An unmarked folder is created before the list is reloaded, so the sort check
                // below can find it.
                AddonFolder(addons, "MyOwnAddon", null);
                cats.SelectedIndex = 0;
                Pump(() => !Ui.Get<bool>(f, "CatalogLoading") && Catalog(f).Count == 40);
                // These asserts follow the SelectedIndex changes with no Pump, so a sort change
                // re-renders the rows at once. Index 1 shows only the unmarked local folder, and
                // index 2 brings back all 40 catalog rows.
                Ui.Get<ComboBox>(f, "CmbAddonSort").SelectedIndex = 1;
                Assert.Equal("MyOwnAddon", Ui.Get<Label>(Rows(f).Single(), "LblTitle").Text);
                Ui.Get<ComboBox>(f, "CmbAddonSort").SelectedIndex = 2;
                Assert.Equal(40, Rows(f).Count);
                Assert.Empty(boxes);
            });
        }

        /// <summary>
        /// Swift Map (cf-102) ships two folders, and each must get its .toc and both markers: pack
        /// cf-102 and file 5101.
        /// </summary>
        [Fact]
        public void InstallPutsFoldersWithMarkersAndRowOffersRemove()
        {
            WithForm(true, (f, addons, boxes) =>
            {
                LoadFirstPage(f);
                Install(f, "cf-102");
                foreach (var name in new[] { "SwiftMap", "SwiftMap_Options" })
                {
                    Assert.True(File.Exists(Path.Combine(addons, name, name + ".toc")));
                    Assert.Equal("cf-102", File.ReadAllText(Path.Combine(addons, name, ".idn-pack")));
                    Assert.Equal("5101", File.ReadAllText(Path.Combine(addons, name, ".idn-file")));
                }
                Assert.Equal(T(f, "addon_remove"), Ui.Get<Button>(Row(f, "Swift Map"), "BtnAct").Text);
                Assert.Empty(boxes);
            });
        }

        /// <summary>
        /// After the install, .idn-file is rewound from 5001 to 4999 and core.lua is overwritten,
        /// so a real update is needed to restore both.
        /// </summary>
        [Fact]
        public void NewerFileFromTheUpdateAnswerShowsAnUpdateAndUpdatingInstallsIt()
        {
            WithForm(true, (f, addons, boxes) =>
            {
                LoadFirstPage(f);
                Install(f, "cf-101");
                string dir = Path.Combine(addons, "TidyBags");
                File.WriteAllText(Path.Combine(dir, ".idn-file"), "4999");
                File.WriteAllText(Path.Combine(dir, "core.lua"), "-- old");
                // A search leaves the add-on out of the catalog, so only /api/addons/updates names its file.
                Ui.Get<TextBox>(f, "TxtAddonSearch").Text = "whisp";
                // Two rows are expected: the one search hit, plus the installed Tidy Bags, whose
                // button must offer an update.
                Pump(() => Rows(f).Count == 2 && Rows(f).Any(r => Ui.Get<Button>(r, "BtnAct").Text == T(f, "addon_update")));
                Ui.Click(Ui.Get<Button>(Row(f, "Tidy Bags"), "BtnAct"));
                Pump(() => Ui.Get<string>(f, "InstallingAddonId") == "");
                // The new file id and the new file content both carry 5001, which proves the
                // download replaced the folder's content.
                Assert.Equal("5001", File.ReadAllText(Path.Combine(dir, ".idn-file")));
                Assert.Contains("5001", File.ReadAllText(Path.Combine(dir, "core.lua")));
                Assert.Equal(T(f, "addon_remove"), Ui.Get<Button>(Row(f, "Tidy Bags"), "BtnAct").Text);
                Assert.Empty(boxes);
            });
        }

        /// <summary>
        /// Both Swift Map folders carry pack cf-102 and TidyBags carries none, so removal must go
        /// by marker and not touch the unmarked folder.
        /// </summary>
        [Fact]
        public void RemoveDeletesEveryFolderOfTheAddon()
        {
            WithForm(true, (f, addons, boxes) =>
            {
                LoadFirstPage(f);
                AddonFolder(addons, "SwiftMap", "cf-102");
                AddonFolder(addons, "SwiftMap_Options", "cf-102");
                AddonFolder(addons, "TidyBags", null);
                // The folders were created behind the form's back, so the rows are rebuilt before
                // clicking.
                Ui.Call(f, "RenderAddonCatalog");
                // Removal is checked right after the click with no pump, so it runs synchronously.
                Ui.Click(Ui.Get<Button>(Row(f, "Swift Map"), "BtnAct"));
                Assert.False(Directory.Exists(Path.Combine(addons, "SwiftMap")));
                Assert.False(Directory.Exists(Path.Combine(addons, "SwiftMap_Options")));
                Assert.True(Directory.Exists(Path.Combine(addons, "TidyBags")));
                Assert.Equal(T(f, "addon_install"), Ui.Get<Button>(Row(f, "Swift Map"), "BtnAct").Text);

                // The .toc name differs from the folder name, yet the row is titled by the folder
                // and its button still deletes it.
                Directory.CreateDirectory(Path.Combine(addons, "MyOwnAddon"));
                File.WriteAllText(Path.Combine(addons, "MyOwnAddon", "MyOwnAddon_Classic.toc"), "## Title: Mine");
                Ui.Call(f, "RenderAddonCatalog");
                Ui.Click(Ui.Get<Button>(Row(f, "MyOwnAddon"), "BtnAct"));
                Assert.False(Directory.Exists(Path.Combine(addons, "MyOwnAddon")));
                Assert.Empty(boxes);
            });
        }

        [Fact]
        public void OpenFolderOpensTheAddOnsFolderOrSaysWhyNot()
        {
            // The bin folder under Ui.Stubs is prepended to PATH once, with a ':' separator, so
            // any program found there runs before one of the same name later on PATH; the test
            // then expects the add-ons path as a line in the log file.
            string bin = Path.Combine(Ui.Stubs, "bin");
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            string log = Environment.GetEnvironmentVariable("NORSATRA_BROWSER_LOG") ?? "/tmp/xdg-open.log";
            WithForm(true, (f, addons, boxes) =>
            {
                // Clicking must create the add-ons folder when it is missing, as the next assert
                // checks.
                Ui.Click(Ui.Get<Button>(f, "BtnAddonFolder"));
                Assert.True(Directory.Exists(addons));
                Pump(() => File.Exists(log) && File.ReadAllLines(log).Contains(addons));
                Assert.Empty(boxes);
            });
            // With no client there is no add-ons folder to open, so the expected result is one
            // message box with addons_path_empty.
            WithForm(false, (f, addons, boxes) =>
            {
                Ui.Click(Ui.Get<Button>(f, "BtnAddonFolder"));
                Pump(() => boxes.Count == 1);
                Assert.Equal(T(f, "addons_path_empty"), boxes[0]);
            });
        }

        /// <summary>
        /// The sample download for cf-104 is not a zip: the test expects one addon_err_notzip box
        /// and no add-on folder; the add-ons folder itself may never have been created.
        /// </summary>
        [Fact]
        public void CatalogDownloadThatIsNotAZipIsRefused()
        {
            WithForm(true, (f, addons, boxes) =>
            {
                LoadFirstPage(f);
                Install(f, "cf-104");
                Pump(() => boxes.Count == 1);
                Assert.Equal(T(f, "addon_err_notzip"), boxes[0]);
                Assert.Empty(Directory.Exists(addons) ? Directory.GetDirectories(addons) : new string[0]);
            });
        }

        [Fact]
        public void ProtectedFoldersAreNeitherListedNorRemoved()
        {
            // The lower-case "blizzard_" prefix still counts as protected, so the check matches at
            // least that prefix regardless of case.
            Assert.True((bool)Ui.Call(typeof(LauncherForm), "IsProtectedAddon", "blizzard_AuctionUI"));
            Assert.False((bool)Ui.Call(typeof(LauncherForm), "IsProtectedAddon", "TidyBags"));
            WithForm(true, (f, addons, boxes) =>
            {
                // A protected folder is left out of the display list and survives removal, even
                // though it carries a catalog marker.
                AddonFolder(addons, "Blizzard_AuctionUI", "cf-9");
                var display = (List<CatalogAddon>)Ui.Call(f, "BuildAddonDisplay", addons);
                Assert.Empty(display);
                Ui.Call(f, "RemoveCatalogAddon", new CatalogAddon { Id = "cf-9", Name = "Blizzard_AuctionUI" }, addons);
                Assert.True(Directory.Exists(Path.Combine(addons, "Blizzard_AuctionUI")));
            });
        }

        [Fact]
        public void UpdateShowsOnlyForALargerRemoteFileId()
        {
            WithForm(true, (f, addons, boxes) =>
            {
                // The entry's URL ends in 120; only a local id below that, here 95, should turn
                // Update on.
                var it = new CatalogAddon { Id = "cf-101", Name = "TidyBags", Url = "https://x/cf/101/120" };
                Catalog(f).Add(it);
                AddonFolder(addons, "TidyBags", "cf-101");
                string file = Path.Combine(addons, "TidyBags", ".idn-file");
                var seen = new List<bool>();
                // The first pass has no .idn-file at all, and once a value is written it stays for
                // the later passes. The expected sequence is missing gives false, 95 gives true,
                // 120 gives false, and 1000 gives false.
                foreach (var local in new[] { null, "95", "120", "1000" })
                {
                    if (local != null) File.WriteAllText(file, local);
                    Ui.Call(f, "BuildAddonDisplay", addons);
                    seen.Add(it.Update);
                }
                Assert.Equal(new[] { false, true, false, false }, seen);
            });
        }

        [Fact]
        public void RemoveRefusesALinkedFolder()
        {
            WithForm(true, (f, addons, boxes) =>
            {
                string elsewhere = Ui.NewStateDir();
                File.WriteAllText(Path.Combine(elsewhere, "keep.txt"), "x");
                // The add-ons folder may not exist yet, and ln needs a parent in which to create
                // the link.
                Directory.CreateDirectory(addons);
                // ln -s makes TidyBags a symbolic link to a folder outside the add-ons tree.
                var ln = System.Diagnostics.Process.Start("ln", "-s \"" + elsewhere + "\" \"" + Path.Combine(addons, "TidyBags") + "\"");
                ln.WaitForExit();
                var it = new CatalogAddon { Id = "cf-101", Name = "TidyBags" };
                // Removal must throw an IOException that mentions "link", and the file behind the
                // link must survive.
                var ex = Assert.Throws<IOException>(() => Ui.Call(f, "RemoveCatalogAddon", it, addons));
                Assert.Contains("link", ex.Message);
                Assert.True(File.Exists(Path.Combine(elsewhere, "keep.txt")));
            });
        }
    }
}

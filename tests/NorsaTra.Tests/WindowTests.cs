/*
 * Builds LauncherForm on a fresh state folder and reads its private members by name to check that
 * saved language, look and launcher settings come back, and that the language menu rewrites texts
 * and saves the choice. Settings reach a later form only through state.json in that folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace NorsaTra.Tests
{
    /// <summary>
    /// The window as Program.Main builds it: new LauncherForm(stateFolder).
    /// </summary>
    public class WindowTests
    {
        [Theory]
        [InlineData(null)]
        [InlineData("en")]
        [InlineData("uk")]
        [InlineData("ru")]
        [InlineData("pt")]
        public void WindowBuildsWithSavedLanguage(string lang)
        {
            string dir = Ui.NewStateDir();
            // For null no file is written, so the form must choose "en" itself; otherwise
            // state.json holds only the language.
            if (lang != null) File.WriteAllText(Path.Combine(dir, "state.json"), "{\"lang\":\"" + lang + "\"}");
            Ui.Sta(() =>
            {
                using (var form = new LauncherForm(dir))
                {
                    var table = Ui.Get<Dictionary<string, Dictionary<string, string>>>(form, "I18n")[lang ?? "en"];
                    Assert.Equal(lang ?? "en", Ui.Get<string>(form, "Lang"));
                    Assert.Equal(table["title"], form.Text);
                    // Index 2 of RealmStatTitles must carry the stat_uptime text of the chosen
                    // table.
                    Assert.Equal(table["stat_uptime"], Ui.Get<Label[]>(form, "RealmStatTitles")[2].Text);
                }
            });
        }

        [Fact]
        public void LookAndLauncherSettingsSurviveRestart()
        {
            string dir = Ui.NewStateDir();
            Ui.Sta(() =>
            {
                using (var form = new LauncherForm(dir))
                {
                    Ui.Click(Ui.Get<object>(form, "ThemeFel"));
                    Ui.Call(Ui.Get<object>(form, "TogSolid"), "SetOn", true, true);
                    Ui.Click(Ui.Get<object>(form, "StartAddons"));
                    Ui.Call(Ui.Get<object>(form, "TogMinPlay"), "SetOn", true, true);
                }
                // Theme is static, so resetting it to gold means the second form's "fel" can only
                // come from what the first form saved.
                Theme.Apply("gold");
                using (var form = new LauncherForm(dir))
                {
                    Assert.Equal("fel", Theme.Name);
                    Assert.True(Ui.Get<bool>(form, "OptSolidGlass"));
                    Assert.Equal("addons", Ui.Get<string>(form, "OptStartTab"));
                    Assert.True(Ui.Get<bool>(form, "OptMinOnPlay"));
                }
            });
        }

        [Fact]
        public void LanguageMenuRewritesVisibleTexts()
        {
            string dir = Ui.NewStateDir();
            Ui.Sta(() =>
            {
                using (var form = new LauncherForm(dir))
                {
                    var uk = Ui.Get<Dictionary<string, Dictionary<string, string>>>(form, "I18n")["uk"];
                    // Item 1 is the Ukrainian entry, as the asserts against the "uk" table show.
                    Ui.Get<ContextMenuStrip>(form, "LangMenu").Items[1].PerformClick();
                    Assert.Equal(uk["sync"], Ui.Get<Button>(form, "BtnSync").Text);
                    Assert.Equal(uk["title"], form.Text);
                    // The choice is already in state.json while the form is still open.
                    Assert.Contains("\"lang\":\"uk\"", File.ReadAllText(Path.Combine(dir, "state.json")));
                }
            });
        }
    }
}

/*
 * Builds the launcher's interface text tables: one string-to-string dictionary per language, keyed
 * by short text identifiers, gathered into an outer dictionary keyed by the codes en, uk, ru and
 * pt. The English dictionary is filled first. CloneI18n is then called on it three times to seed
 * the Ukrainian, Russian and Portuguese dictionaries, and each of those overwrites keys with its
 * own wording. A final batch of English assignments runs after all three CloneI18n calls, so those
 * keys reach the other languages only through their own assignments. Many values are composite
 * format strings whose numbered placeholders must match in every language.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace NorsaTra
{
    sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Static and self-contained: each call allocates new dictionaries and reads no fields, so
        /// a caller that edits the result cannot affect a later call. The returned map always has
        /// exactly four entries: en, uk, ru and pt. Both levels use the default string comparer,
        /// which is ordinal and case-sensitive, so a lookup with "EN" or "Title" finds nothing.
        /// Keys are matched as exact strings, so renaming a key means renaming it in every language
        /// block and in every lookup that uses it.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> BuildI18n()
        {
            // English table and the seed for the three translations. It is filled key by key
            // before the first CloneI18n call, and a second English batch is added only after all
            // three calls. It ends with the widest key set here, because it alone holds the stat_
            // keys.
            var en = new Dictionary<string, string>();
            // Indexer assignment adds a missing key or replaces an existing value and never throws
            // on a repeat, unlike Add. Reordering or duplicating lines therefore changes only
            // which text wins. This title has no placeholders and is used as written.
            en["title"] = "NorsaTra Launcher";
            // The client_path family holds one folder prompt per client channel: the generic
            // prompt plus stock, HD and t12. Every translation overrides all four. A key that a
            // language block does not assign keeps the value CloneI18n gave it.
            en["client_path"] = "Game folder (Wow.exe or empty install dir)";
            en["client_path_stock"] = "Stock client folder (separate from HD)";
            en["client_path_hd"] = "HD client folder (separate from stock)";
            en["client_path_t12"] = "Empty folder, or an existing Forever folder";
            // Channel captions. channel_stock includes the download size as plain text, so a new
            // size means editing this string in all four languages. channel_t12 is the same word
            // in every language.
            en["channel_label"] = "Client type";
            en["channel_stock"] = "Stock 3.3.5a (~23 GB CDN)";
            en["channel_hd"] = "HD models & textures";
            en["channel_t12"] = "Forever";
            // Idle hint for the t12 channel. It describes two outcomes: an empty folder gets the
            // full client and then the current update, while a folder that already holds the game
            // gets only the update. It has no placeholders.
            en["status_idle_t12"] = "An empty folder downloads the full Forever client, then the current update. A folder that already has the game only gets the update.";
            en["status_t12_ready"] = "Forever client ready. Login with the same email and password as the website.";
            // Takes one argument, {0}, placed right after the word portal. The translations keep
            // {0} but write it as "portal = {0}". With the argument online, the English line reads
            // "Forever portal online. Starting WowB — login = site email + password."
            en["status_t12_realm_ok"] = "Forever portal {0}. Starting WowB — login = site email + password.";
            // Offline counterpart of the line above, with the same single {0}. The port number is
            // fixed text inside the sentence, not a placeholder, so no argument changes it.
            en["status_t12_realm_offline"] = "Forever portal {0}, but bnet :1119 did not answer. Login = site email + password.";
            en["err_t12_no_exe"] = "The Forever client did not finish downloading. Press Install / Update again.";
            // The host name in this English sentence is literal text. The Ukrainian, Russian and
            // Portuguese versions do not repeat it and only say that hosts could not be written.
            // No placeholders.
            en["err_t12_need_burralis"] = "Could not add trinity.actual.battle.net to hosts or trust the Forever certificate. Approve the Windows prompt, then Play again.";
            // Shown when the game process does not stay running after launch. It tells the user to
            // close the game and press Play again; the executable name is literal text.
            en["err_t12_wow_not_started"] = "WowB.exe did not stay open. Close the game and press Play again.";
            // Six placeholders, {0} through {5}. A composite format call with fewer than six
            // arguments throws FormatException. Each \n escape is a line feed, so the text has
            // four lines. With arguments A, B, C, D, 12 and 340 it reads "A · B · C", then "D",
            // then "Real players: 12", then "Realm population: 340".
            en["worlds_realm_line"] = "{0}  ·  {1}  ·  {2}\n{3}\nReal players: {4}\nRealm population: {5}";
            // Compact variant with five placeholders, {0} to {4}, on two lines. The population
            // goes after a middle dot on the second line instead of on its own labelled line, and
            // there is no slot for the real-player count.
            en["worlds_realm_line_total"] = "{0}  ·  {1}  ·  {2}\n{3}  ·  population {4}";
            // Same sentence that closes worlds_body and worlds_body_total. A change to this
            // wording means changing all three keys in each language to keep them consistent.
            en["worlds_pick"] = "Open Settings, pick a client, then Play.";
            // Short status words. online and offline are lowercase, while the two maintenance
            // texts start with a capital letter. Some strings here are identical in several
            // languages, such as online and offline in Portuguese, and are still set per language.
            en["status_online_short"] = "online";
            en["status_offline_short"] = "offline";
            en["status_maintenance_short"] = "Scheduled maintenance";
            en["status_maintenance_queued"] = "Maintenance scheduled";
            // preparing is lowercase like online and offline, and each translation keeps it
            // lowercase, so it reads the same way in any sentence that uses these short words.
            en["status_preparing_short"] = "preparing";
            // Worgen/Goblin option with its download, install and error texts. The size in the
            // option caption is literal text. The unpublished error names the signed manifest as
            // where the pack must be listed first.
            en["opt_worgoblin"] = "Worgen / Goblin races (~120 MB extra)";
            en["status_worgoblin_dl"] = "Downloading Worgen/Goblin pack...";
            en["status_worgoblin_install"] = "Installing Worgen/Goblin client files...";
            en["err_worgoblin_unpublished"] = "Worgen/Goblin pack is not in the signed manifest yet.";
            // Caption for the button that opens the HD torrent page. The trailing ellipsis in
            // every language marks it as opening something outside the current view.
            en["btn_hd_torrent"] = "HD torrent page...";
            // Pause and resume each have two keys: btn_ for the button caption and status_ for the
            // message after the action. In Ukrainian and Russian the pause button and the paused
            // status use the same word, while English uses Pause and Paused.
            en["btn_pause"] = "Pause";
            en["btn_resume"] = "Resume";
            en["status_paused"] = "Paused";
            en["status_resumed"] = "Resumed";
            // Cancel message with no placeholder. It is the only download status that states the
            // transfer was stopped on purpose rather than failing.
            en["status_cancelled"] = "Download cancelled.";
            // Torrent engine messages in the order they would appear: setup, start, then a tool
            // download that takes the tool name as its single {0}. With the name N, the last one
            // reads "Downloading tool: N".
            en["status_aria2_setup"] = "Preparing torrent engine (aria2)...";
            en["status_aria2_start"] = "Starting torrent engine...";
            en["status_aria2_dl"] = "Downloading tool: {0}";
            // Metadata phase: one message while the small torrent file loads and one once it has
            // loaded, after which the client files themselves download.
            en["status_torrent_meta"] = "Downloading torrent metadata...";
            en["status_torrent_meta_done"] = "Torrent metadata OK — downloading HD client files...";
            // Fixed caption for the torrent transfer line, with no placeholder. Progress numbers
            // come from the status_dl_stats texts, not from here.
            en["status_torrent_dl"] = "Torrent: HD client";
            // Shown while files already on disk are checked. The text warns that speed stays at 0
            // during this step so the user does not take it for a stall; each translation keeps
            // that warning.
            en["status_torrent_verify"] = "Checking client files already on disk (speed stays at 0)...";
            // The torrent error texts all tell the user to keep the client folder, and none take
            // placeholders. This one covers a folder that exists without its resume file.
            en["err_torrent_control"] = "The client folder is already there, but the resume file is missing. Update the launcher and press Install / Update again. Files are checked in place. Do not delete the folder.";
            en["err_torrent_meta"] = "The small torrent file did not finish. Press Install / Update again. Do not delete the client folder.";
            en["err_torrent_rpc"] = "The local download engine did not accept the torrent file. Press Install / Update again. Do not delete the client folder.";
            // Reported when the torrent completes but the game executable is not in the folder.
            // The executable name is fixed text, not a placeholder.
            en["err_torrent_no_wow"] = "Torrent finished but Wow.exe was not found in the folder.";
            // Incomplete-download error. It explains that launching a half-downloaded client
            // produces a corrupted-game message, which is why the user is told to wait before
            // pressing Play.
            en["err_torrent_incomplete"] = "HD download is still incomplete. Press Install / Update and wait until tens of GB finish. Do not press Play early — a half-downloaded client says the game is corrupted.";
            // The 15 minutes is wording only. Nothing in this method reads it, so a different
            // stall limit needs this text and its three translations edited by hand.
            en["err_torrent_stalled"] = "Torrent stalled (no progress for 15 minutes). Check network / try Resume or restart Install.";
            // HTTP failures are split into a timeout case and a dropped-connection case. Neither
            // takes a placeholder; the wording asks the user to retry and, for repeated drops, to
            // send the error text to support.
            en["err_http_timeout"] = "Download timed out. Check the connection and retry Install — the HD client is tens of GB.";
            en["err_http_interrupted"] = "The connection dropped during download. Press Install / Update again to resume. If it happens again, send support the error message.";
            // Takes one argument, {0}, shown in brackets, naming the download being resumed. With
            // the argument X it reads "Link dropped. Resuming the same download (X) — leave the
            // launcher open."
            en["status_net_retry"] = "Link dropped. Resuming the same download ({0}) — leave the launcher open.";
            // Captions for the folder picker and the two main action buttons. Many other texts
            // quote the Install / Update and Play captions by name, so renaming a caption leaves
            // those sentences out of step unless they are edited too.
            en["browse"] = "Browse...";
            en["sync"] = "Install / Update";
            en["play"] = "Play";
            // Generic idle hint plus one per channel. None have placeholders. The HD hint says the
            // torrent download comes first and the launcher's own files and addons after it.
            en["status_idle"] = "Pick a channel and folder, Install/Update, then Play.";
            en["status_idle_stock"] = "Stock channel: installs/updates the CDN 3.3.5a client into its own folder.";
            en["status_idle_hd"] = "HD channel: Install/Update downloads the HD client via torrent, then sets NorsaTra + addons.";
            // Sync progress and success texts with no placeholders. The success text reports game
            // files only; ok_synced further down covers client and addons together.
            en["status_syncing"] = "Updating...";
            en["status_client_ok"] = "Game files up to date.";
            // Forever update texts. The 430 MB and 1.2 GB figures are fixed wording.
            // err_forever_build_open covers a running game blocking the replacement of client
            // files.
            en["status_forever_build"] = "Updating Forever (about 430 MB of changed files), then our files...";
            // Progress line for the full Forever download from the publisher CDN. It has no
            // placeholder; size and speed come from the download statistics texts.
            en["status_forever_cdn"] = "Downloading Forever from Blizzard's CDN...";
            en["err_forever_build"] = "The Forever client update did not match. Press Install / Update again. Do not delete the folder.";
            en["err_forever_build_open"] = "Close the Forever game, then press Install / Update so the client can be replaced.";
            en["err_forever_disk"] = "Not enough free disk space for the Forever update (about 1.2 GB). Free some space and press Install / Update again. Do not delete the game folder.";
            // Shown when the existing Forever folder is too old for a small update. It tells the
            // user to install once through the launcher, after which updates stay small.
            en["err_forever_old"] = "This Forever folder is too old for the small update. Install the client once with the launcher, then updates stay small.";
            // Check and repair captions with their index-damage texts. status_forever_idx
            // announces an automatic repair, while err_forever_idx sends the user to the repair
            // button first and Install / Update second.
            en["btn_forever_check"] = "Check client";
            en["btn_forever_repair"] = "Repair files";
            en["status_forever_idx"] = "Index files look damaged. Starting an automatic repair...";
            en["err_forever_idx"] = "The client indexes are damaged. Press Repair files. If that fails, press Install / Update. Do not delete the folder.";
            // Caption for the client language picker. Only the caption is stored here, not the
            // list of languages.
            en["forever_locale"] = "Client language";
            // status_forever_check_scan takes one argument, {0}, placed directly after the words
            // game files. With the argument 40% it reads "Checking game files 40%...".
            en["status_forever_check"] = "Checking the Forever client against Blizzard...";
            en["status_forever_check_scan"] = "Checking game files {0}...";
            // Uses {0}, {3} and {2} but never {1}, so a composite format call must still pass at
            // least four arguments even though one is not shown. With arguments 5, 0, 12 and 3 it
            // reads "Extra files removed: 5." and, after the line feed, "Not part of this update
            // (left in place): 3. Downloaded: 12." Every translation uses the same indices.
            en["status_forever_check_done"] = "Check finished. Extra files removed: {0}.\nNot part of this update (left in place): {3}. Downloaded: {2}.";
            // Success text after a clean check. It repeats the login reminder from
            // status_t12_ready so the user sees it at the point of playing.
            en["status_forever_check_ok"] = "Client files are intact. Press Play. Login is the same email and password as the site.";
            // Two refusals for the check. One applies when there is no Forever install to check.
            // The other applies when game files are hard-linked to another install, which the
            // check leaves unchanged so the other folder is not altered.
            en["err_forever_check_missing"] = "Install the Forever client first, then run the check. The check repairs an existing folder.";
            en["err_forever_shared"] = "These game files are still shared with another Battle.net folder. The check does not change them, because that would change the original install. Copy the client as normal files, without hard links.";
            // Three placeholders: position, total and file name. With 3, 120 and N it reads "Game
            // file 3/120: N". status_client_verify uses the same position/total pair without a
            // name.
            en["status_client_file"] = "Game file {0}/{1}: {2}";
            // Takes the addon name as {0}. With the name N it reads "Downloading addon: N".
            en["status_addon_dl"] = "Downloading addon: {0}";
            // Download statistics with four placeholders. The variant below drops the ETA slot and
            // its separator and takes three. As far as this table goes, the arguments are
            // ready-made text: nothing here formats byte counts or speeds.
            en["status_dl_stats"] = "{0} / {1}  ·  {2}  ·  ETA {3}";
            en["status_dl_stats_no_eta"] = "{0} / {1}  ·  {2}";
            // ETA texts from shortest to longest: a fixed under-five-seconds string, then seconds
            // and minutes with one placeholder each, then hours with two. eta_hour with 1 and 25
            // gives "~1h 25m". The Russian and Ukrainian versions put spaces and unit words
            // between the numbers.
            en["eta_almost"] = "< 5s";
            en["eta_sec"] = "~{0}s";
            en["eta_min"] = "~{0} min";
            en["eta_hour"] = "~{0}h {1}m";
            // Short status texts for ready, cache clearing and launching, with no placeholders.
            // The cache text fits with the clear-cache option in the settings texts.
            en["status_ready"] = "Ready.";
            en["status_clear_cache"] = "Clearing client cache...";
            en["status_launching"] = "Starting WoW...";
            // {0} holds the reason the update was skipped, and the game is reported as started
            // anyway. With the reason R it reads "Started WoW (update skipped: R)".
            en["status_launch_offline"] = "Started WoW (update skipped: {0})";
            // Shown when the game is started first and the update check continues in the
            // background. No placeholder.
            en["status_sync_after_play"] = "Game started. Checking updates in background...";
            // Two placeholders, done and total. With 40 and 200 it reads "Verifying game files
            // 40/200...".
            en["status_client_verify"] = "Verifying game files {0}/{1}...";
            // {0} holds the failure detail after a fixed prefix naming the executable.
            // Translations keep the single placeholder at the end.
            en["err_launch"] = "Could not start Wow.exe: {0}";
            // Caption for the portal link. It is the same word in English and Portuguese but is
            // still assigned in each language block.
            en["portal"] = "Portal";
            // The English table holds UA and the Ukrainian table holds EN. The Russian and
            // Portuguese blocks assign no lang key, so theirs is whatever CloneI18n gave them.
            en["lang"] = "UA";
            // Folder errors. err_no_exe takes one argument, {0}, naming the missing file. With the
            // name F it reads "Missing F after update. Client channel incomplete or not published
            // yet."
            en["err_no_client"] = "Select a folder for the game (existing Wow.exe or empty install directory).";
            en["err_no_exe"] = "Missing {0} after update. Client channel incomplete or not published yet.";
            // Manifest failures are split into download/verify and signature cases. err_hash takes
            // the file name as {0}, and err_sig states that the update is refused.
            en["err_manifest"] = "Could not download or verify the update manifest.";
            en["err_hash"] = "Download hash mismatch for {0}.";
            en["err_sig"] = "Manifest signature is invalid. Refusing to update.";
            // HD folder checks. The texts name the presence of loginui.lua as what tells an HD
            // folder from a stock one, and both warn against converting a folder in place.
            en["err_hd_need_client"] = "HD client not found. Use Install/Update to download via torrent into this folder.";
            en["err_hd_folder_looks_stock"] = "This folder looks like a stock client (no loginui.lua). Use a separate HD folder — do not convert stock↔HD in place.";
            en["err_stock_folder_looks_hd"] = "This folder looks like an HD client (loginui.lua present). Switch to the HD channel or pick a different stock folder.";
            // Takes the realm as {0}. With the realm R it reads "Client + addons updated. Realm:
            // R."
            en["ok_synced"] = "Client + addons updated. Realm: {0}.";
            // Status line while the flying patch is installed. The on/off wording for that patch
            // is in the set_fly_patch and status_fly_ texts further down.
            en["status_fly_patch"] = "Installing old-world flying patch...";
            // Self-update texts, each taking the launcher version as {0}. update_available is
            // phrased as a yes/no question.
            en["update_available"] = "Launcher update {0} available. Download?";
            en["status_self_update"] = "Updating launcher to {0}...";
            en["status_self_restart"] = "Restarting launcher {0}...";
            en["err_self_update"] = "Launcher auto-update failed: {0}";
            // Realm-list outcomes for folders that are not complete HD clients. Both state that
            // realmlist.wtf was written; one covers a stock client and one an HD client whose
            // login files are incomplete.
            en["status_hd_skip_stock"] = "Stock client: realmlist.wtf set (no HD loginui.lua).";
            en["status_hd_skip_incomplete"] = "HD loginui incomplete — left unchanged; realmlist.wtf is set.";
            // Reminder that account login happens on the portal. The same promise is repeated in
            // accounts_body and set_about, so a wording change touches all three in every
            // language.
            en["no_credentials"] = "Account login stays on the portal - this launcher never asks for your password.";
            // Tab captions in capitals. The translations keep the capitals, and tab widths must
            // fit the longest one, which is the Portuguese ATUALIZAÇÕES.
            en["tab_worlds"] = "WORLDS";
            en["tab_update"] = "UPDATE";
            en["tab_events"] = "EVENTS";
            en["tab_addons"] = "ADDONS";
            en["tab_accounts"] = "ACCOUNTS";
            // Settings button caption in normal case, unlike the uppercase tab captions above.
            en["btn_settings"] = "Settings";
            // online_fmt puts two spaces between the word Forever and {0}. With the argument 57 it
            // reads "Forever  57". online_unknown is the fixed text used instead when there is no
            // count.
            en["online_fmt"] = "Forever  {0}";
            en["online_unknown"] = "— online";
            // Realm header texts. realm_offline is a short label, and worlds_title is an uppercase
            // heading like the tab captions.
            en["realm_offline"] = "Realm unreachable";
            en["worlds_title"] = "REALM";
            // worlds_body takes five placeholders, {0} to {4}, and worlds_body_total takes four,
            // {0} to {3}. The total variant drops the real-player line, so every later index moves
            // down by one. With N, S, 12, 340 and U the first reads "N", then "Forever · S", then
            // "Real players: 12", "Realm population: 340" and "Uptime: U".
            en["worlds_body"] = "{0}\nForever  ·  {1}\nReal players: {2}\nRealm population: {3}\nUptime: {4}\n\nOpen Settings, pick a client, then Play.";
            en["worlds_body_total"] = "{0}\nForever  ·  {1}\nRealm population: {2}\nUptime: {3}\n\nOpen Settings, pick a client, then Play.";
            // Expansion caption. Every language holds the same word, so the block assignments only
            // keep each table explicit.
            en["exp_wotlk"] = "Forever";
            // Offline body with two lines and no placeholders. It tells the user that installing
            // still works while the realm cannot be reached.
            en["worlds_body_offline"] = "Could not reach the realm pulse.\nYou can still install the client and play when the world is up.";
            // Caption for the button that opens Settings from the worlds view, matching the
            // instruction at the end of the worlds texts.
            en["worlds_go"] = "Open Settings";
            // Settings heading and navigation captions, all uppercase. Each translation supplies
            // all five keys.
            en["settings_title"] = "SETTINGS";
            en["set_nav_launcher"] = "LAUNCHER";
            en["set_nav_client"] = "CLIENT";
            en["set_nav_look"] = "APPEARANCE";
            en["set_nav_about"] = "ABOUT";
            // Theme names. Each language picks its own word rather than a literal translation, as
            // with Vil in Portuguese and Скверна in Ukrainian and Russian.
            en["set_theme"] = "Theme";
            en["theme_gold"] = "Gold";
            en["theme_frost"] = "Frost";
            en["theme_ember"] = "Ember";
            en["theme_fel"] = "Fel";
            // Background picker. bg_art_n takes the art number as {0}. With 3 it reads "Art 3" in
            // English and "Арт 3" in Ukrainian and Russian.
            en["set_bg_pick"] = "Background";
            en["bg_auto"] = "Automatic";
            en["bg_art_n"] = "Art {0}";
            // Start-tab and preferred-world captions. The pref_ values are the same in every
            // language and are repeated per block anyway.
            en["set_start_tab"] = "Open on";
            en["set_world_pref"] = "Preferred world";
            en["pref_wotlk"] = "3.3.5a";
            en["pref_hd"] = "HD";
            en["pref_forever"] = "Forever";
            // Each option has a caption key and a help key ending in _h, and the translations
            // override both. The autostart help mentions signing in to Windows, the only trigger
            // it describes.
            en["set_autostart"] = "Start with Windows";
            en["set_autostart_h"] = "Open NorsaTra when you sign in to Windows.";
            // The solid-panels help says the option turns off the glass blur so panels stay a flat
            // dark colour.
            en["set_solid"] = "Solid panels";
            en["set_solid_h"] = "Turn off the glass blur so panels stay a flat dark color.";
            // Link captions for the portal sections. Cabinet becomes Conta in Portuguese, so
            // captions are not word-for-word translations.
            en["link_cabinet"] = "Cabinet";
            en["link_discord"] = "Discord";
            en["link_shop"] = "Shop";
            // Hint describing the gold border as the world the launcher opens first, tied to the
            // preferred-world setting above.
            en["worlds_hint"] = "Pick a world, then Play. The gold border is the world the launcher opens first.";
            // Loading text ending in a single ellipsis character rather than three dots. The
            // translations keep the same character.
            en["worlds_loading"] = "Loading realm status…";
            // Window behaviour options, each with caption and help. The restore help names the
            // game executable closing as the trigger for bringing the launcher back.
            en["set_min_play"] = "Minimize when the game starts";
            en["set_min_play_h"] = "Hide the launcher window after you click Play.";
            en["set_restore"] = "Restore when the game exits";
            en["set_restore_h"] = "Bring the launcher back when Wow.exe closes.";
            // The tray help says the close button hides the window to the tray and that exiting is
            // done from the tray icon's right-click menu. The translations show the close button
            // as the ✕ character.
            en["set_tray"] = "Minimize to tray on close";
            en["set_tray_h"] = "The X button hides to the tray instead of quitting. Right-click the tray icon to exit.";
            // The \\ escape yields one backslash, so the help text shows Cache\WDB. The help says
            // only part of that folder is cleared, not the whole folder.
            en["set_clear_cache"] = "Clear game cache before Play";
            en["set_clear_cache_h"] = "Deletes stale item / quest / NPC gossip cache so texts match the realm. Does not wipe the whole Cache\\WDB folder (that crashed Wow.exe on Play).";
            // Graphics options. The first switches between the Vulkan path and plain DirectX 9.
            // The second turns the effects overlay on or off, and its help names Error #132 as the
            // case for turning it off.
            en["set_hd_graphics"] = "HD graphics and Vulkan (DXVK + ReShade)";
            en["set_hd_graphics_h"] = "Sharper image through Vulkan (DXVK). Off uses normal DirectX 9. Needs a Vulkan driver.";
            en["set_reshade"] = "Enable ReShade effects";
            en["set_reshade_h"] = "Off keeps Vulkan smooth and unloads the ReShade overlay. Turn this off if Play crashes with Error #132.";
            // Flying patch option. The help text explains both states: on shows errors at startup
            // until the game has been launched several times, and off removes the patch.
            en["set_fly_patch"] = "Azeroth flying patch";
            en["set_fly_patch_h"] = "Off by default. Eastern Kingdoms and Kalimdor flying is turned on only with this switch in the launcher settings. On: the client shows errors when it starts. Launch the game several times — the error then stops. Off: the patch is removed and the client starts without those errors.";
            // Messages after toggling the flying patch: on, removed, the game must be closed
            // first, and the two deferred messages saying the change happens on the next Play.
            en["status_fly_warn"] = "Flight patch is on. If the client errors on start, launch it several times until the error stops.";
            en["status_fly_removed"] = "Flight patch removed. The client starts without those errors.";
            en["status_fly_close_wow"] = "Close the game, then switch the flight patch again.";
            en["status_fly_next_on"] = "Flight patch will install on the next Play. Expect startup errors until you launch a few times.";
            en["status_fly_next_off"] = "Flight patch will be removed on the next Play.";
            // Vulkan fallback texts. err_no_vulkan reports the switch to DX9, and hd_crash_ask is
            // a yes/no question about resetting to DirectX 9 after a crash.
            en["err_no_vulkan"] = "Your graphics card does not support the Vulkan API. Starting in standard DX9 mode.";
            en["hd_crash_ask"] = "The Vulkan graphics stack crashed. Reset to standard DirectX 9?";
            // The 45 seconds is fixed text. The help says turning rotation off keeps the current
            // image.
            en["set_bg_rotate"] = "Rotate background every 45s";
            en["set_bg_rotate_h"] = "Cycle cinematic art while the launcher is open. Off keeps the current image.";
            // Caption for opening the launcher's data folder. It has no placeholder and no path in
            // the text.
            en["set_open_data"] = "Open data folder";
            // {0} takes the launcher version. The \n\n pair leaves a blank line between blocks.
            // With version V the first line reads "NorsaTra launcher V".
            en["set_about"] = "NorsaTra launcher {0}\nForever x1\n\nLogin stays on the portal. This app never asks for a password.\n\nportal.example";
            // Tray menu captions for reopening the window and exiting.
            en["set_tray_open"] = "Open";
            en["set_tray_exit"] = "Exit";
            // Updates heading and link buttons. The arrows are written as a hyphen and a
            // greater-than sign in every language, not as an arrow character.
            en["updates_title"] = "UPDATES";
            en["btn_all_updates"] = "All updates ->";
            en["btn_all_news"] = "All news ->";
            en["btn_read"] = "READ ->";
            en["btn_close"] = "Close";
            // Client picker heading and the two empty-feed messages. Each feed message points to
            // the matching portal page instead of retrying.
            en["client_pick"] = "CLIENT";
            en["feed_empty_updates"] = "Could not load the changelog. Open the portal Updates page.";
            en["feed_empty_news"] = "Could not load news. Open the portal News page.";
            // Events view heading and body, plus captions for switching between news and the
            // changelog.
            en["events_title"] = "EVENTS";
            en["events_body"] = "Realm news from the portal.";
            en["btn_news"] = "News";
            en["btn_changelog"] = "Changelog";
            // The addons body writes the path with an escaped backslash, which shows one
            // backslash. addons_path writes the same folder with a forward slash, and both stay
            // the same in every language.
            en["addons_title"] = "ADDONS";
            en["addons_body"] = "Required NorsaTra addons plus anything already in Interface\\AddOns.";
            en["addons_open"] = "Open folder";
            en["addons_refresh"] = "Refresh list";
            en["addons_path"] = "Interface/AddOns";
            // Two empty-state texts for the addon path: one when no client folder is chosen yet,
            // and one when the folder is chosen but holds no game executable.
            en["addons_path_empty"] = "Pick a client folder in Settings first.";
            en["addons_path_missing_exe"] = "The game folder is already selected. The launcher cannot find Wow.exe inside it, so addons have nowhere to install.";
            // Catalogue texts. addons_cf_count takes the number of addons as {0}. With 480 it
            // reads "CurseForge 3.3.5 · 480 addons". The fallback caption has no count.
            en["addons_catalog_empty"] = "Could not load the 3.3.5a catalog. Check the portal, then Refresh.";
            en["addons_cf_count"] = "CurseForge 3.3.5 · {0} addons";
            en["addons_gh_count"] = "Fallback catalog (GitHub)";
            en["addons_search"] = "Search CurseForge 3.3.5…";
            // Forever catalogue counterparts, parallel to the 3.3.5a keys with a _forever suffix.
            // addons_cf_count_forever also takes its count as {0}.
            en["addons_title_forever"] = "ADDONS FOREVER";
            en["addons_cf_count_forever"] = "CurseForge Forever · {0} addons";
            en["addons_search_forever"] = "Search CurseForge Forever…";
            en["addons_catalog_empty_forever"] = "Could not load the Forever catalog. Check the portal, then Refresh.";
            en["addons_loading_forever"] = "Loading CurseForge Forever catalog…";
            // {0} takes the free space in GB on the chosen drive, while the 90 GB requirement is
            // fixed text. With 42 it reads "This drive has 42 GB free."
            en["err_disk_forever"] = "Not enough free disk space for the Forever client (about 90 GB). This drive has {0} GB free. Free some space, then press Install again.";
            // Shown while free disk space is checked. It ends in a single ellipsis character like
            // the other loading texts.
            en["status_disk_check"] = "Checking free disk space…";
            // Loading text for the 3.3.5a catalogue, placed after the Forever keys in source
            // order. Order inside the table does not affect lookups.
            en["addons_loading"] = "Loading CurseForge 3.3.5 catalog…";
            // Two placeholders: shown and total. With 50 and 480 it reads "Show more (50 of 480)".
            en["addons_more"] = "Show more ({0} of {1})";
            // Empty-category text. It suggests clearing the filter or searching by name, since
            // only the addons loaded so far are filtered.
            en["addons_cat_empty"] = "Nothing in this category among the loaded addons. Reset the filter or search by name.";
            // Per-addon state labels. addon_update is a short button caption and
            // addon_update_available is the longer status text for the same situation.
            en["addon_missing"] = "Not installed";
            en["addon_installed"] = "Installed";
            en["addon_update"] = "Update";
            en["addon_update_available"] = "Update available";
            // Sort captions and a counter with two placeholders, installed and updates. With 7 and
            // 2 it reads "Installed 7 · Updates 2".
            en["addons_sort_all"] = "All";
            en["addons_sort_updates"] = "Updates";
            en["addons_counts"] = "Installed {0} · Updates {1}";
            // Shown when the chosen filter matches nothing. It differs from addons_cat_empty,
            // which is for an empty category.
            en["addons_filter_empty"] = "Nothing matches this filter.";
            // Install button states and removal caption. addon_installing is the in-progress form
            // of the same button.
            en["addon_install"] = "Install";
            en["addon_installing"] = "Installing...";
            en["addon_remove"] = "Remove";
            // Addon archive errors. The first is for a zip with no usable addon folder. The second
            // is for a download that was not a zip at all, such as an error page.
            en["addon_err_empty"] = "The zip did not contain a 3.3.5a addon folder.";
            en["addon_err_notzip"] = "The download was not a zip (site returned an error page). Try again.";
            // Category captions for the filter. Bags / AH and Auction both mention the auction
            // house in English and stay two separate captions in every translation.
            en["addon_cat_all"] = "All categories";
            en["addon_cat_ui"] = "UI";
            en["addon_cat_raid"] = "Raid / heal";
            en["addon_cat_combat"] = "Combat";
            en["addon_cat_quest"] = "Quests";
            en["addon_cat_bags"] = "Bags / AH";
            en["addon_cat_map"] = "Map";
            en["addon_cat_class"] = "Class";
            en["addon_cat_quality"] = "Quality of life";
            en["addon_cat_chat"] = "Chat";
            en["addon_cat_bots"] = "Bots";
            en["addon_cat_tmog"] = "Transmog";
            en["addon_cat_ah"] = "Auction";
            // The English text for addon_cat_other is Player, and the translations follow that
            // meaning, as Гравець, Игрок and Jogador.
            en["addon_cat_other"] = "Player";
            // Accounts view. Its body repeats the rule that the launcher has no password field and
            // sends registration and login to the portal.
            en["accounts_title"] = "PORTAL ACCOUNT";
            en["accounts_body"] = "No linked accounts in the launcher — and there never will be a password field here.\n\nRegister, log in, shop and vote on the NorsaTra portal. Then start Wow from Play.";
            // Portal button captions. The login caption is uppercase in every language and the
            // register caption is not.
            en["btn_login"] = "LOG IN";
            en["btn_register"] = "Register";
            // Play-state texts. game_running starts with the ● character and uses several spaces
            // as a separator inside one line.
            en["play_ingame"] = "In game";
            en["game_running"] = "●  GAME RUNNING    Close the game from the in-game menu.";
            en["game_ready"] = "Ready to play";
            // Version lines. game_ver_have and game_ver_need take one version each as {0}.
            // game_ver_missing is the word shown in place of a version.
            en["game_ver_have"] = "Installed: {0}";
            en["game_ver_need"] = "Required: {0}";
            en["game_ver_missing"] = "not installed";
            // game_update_need takes two arguments, installed and required. With A and B it reads
            // "Update the game. Installed: A. Required: B."
            en["game_update_btn"] = "Update the game";
            en["game_update_need"] = "Update the game. Installed: {0}. Required: {1}.";
            // Shown for a folder with no Forever files. It states that the launcher no longer
            // downloads an older client.
            en["err_forever_no_base"] = "This folder has no Forever files. The launcher no longer downloads an older client.";
            // Ukrainian table seeded from the English one as it stands before the late English
            // batch. Every key assigned below on uk replaces what CloneI18n gave it, and any key
            // left unassigned keeps that value.
            var uk = CloneI18n(en);
            uk["title"] = "Лаунчер NorsaTra";
            uk["client_path"] = "Папка гри (Wow.exe або порожня для встановлення)";
            uk["client_path_stock"] = "Папка звичайного клієнта (окремо від HD)";
            uk["client_path_hd"] = "Папка HD-клієнта (окремо від звичайного)";
            uk["client_path_t12"] = "Порожня папка або вже наявна папка Forever";
            uk["channel_t12"] = "Forever";
            uk["status_idle_t12"] = "Порожня папка завантажує повний клієнт Forever, потім поточне оновлення. Якщо гра вже є, докачується лише оновлення.";
            uk["status_t12_ready"] = "Клієнт Forever готовий. Логін — той самий email і пароль, що на сайті.";
            // Keeps the single {0} but writes it as "portal = {0}", which the Russian and
            // Portuguese blocks also do.
            uk["status_t12_realm_ok"] = "Forever portal = {0}. Запускаю WowB — вхід = email і пароль з сайту.";
            uk["status_t12_realm_offline"] = "Forever portal = {0}, але bnet :1119 не відповів. Вхід = email і пароль з сайту.";
            uk["err_t12_no_exe"] = "Клієнт Forever не докачався. Натисніть Встановити / Оновити ще раз.";
            uk["err_t12_need_burralis"] = "Не вдалося дописати hosts або довірити сертифікат Forever. Підтвердіть запит Windows і натисніть Грати ще раз.";
            uk["err_t12_wow_not_started"] = "WowB.exe не лишився відкритим. Закрийте гру і натисніть Грати ще раз.";
            // Same six placeholders in the same order as the English line. Only the labels change,
            // so the same arguments fill both.
            uk["worlds_realm_line"] = "{0}  ·  {1}  ·  {2}\n{3}\nЖиві гравці: {4}\nНаселення світу: {5}";
            uk["worlds_realm_line_total"] = "{0}  ·  {1}  ·  {2}\n{3}  ·  населення {4}";
            uk["worlds_pick"] = "Відкрийте Налаштування, оберіть клієнт, потім Грати.";
            uk["status_online_short"] = "онлайн";
            uk["status_offline_short"] = "офлайн";
            uk["status_maintenance_short"] = "Планове техобслуговування";
            uk["status_maintenance_queued"] = "Заплановано техобслуговування";
            uk["status_preparing_short"] = "готується";
            uk["channel_label"] = "Тип клієнта";
            uk["channel_stock"] = "Звичайний 3.3.5a (~23 ГБ CDN)";
            uk["channel_hd"] = "HD моделі та текстури";
            uk["opt_worgoblin"] = "Раси Worgen / Goblin (~120 МБ додатково)";
            uk["status_worgoblin_dl"] = "Завантаження паку Worgen/Goblin...";
            uk["status_worgoblin_install"] = "Встановлення файлів Worgen/Goblin...";
            uk["err_worgoblin_unpublished"] = "Пак Worgen/Goblin ще не в підписаному маніфесті.";
            uk["btn_hd_torrent"] = "Сторінка HD torrent...";
            uk["btn_pause"] = "Пауза";
            uk["btn_resume"] = "Продовжити";
            uk["status_paused"] = "Пауза";
            uk["status_resumed"] = "Продовжено";
            uk["status_cancelled"] = "Завантаження скасовано.";
            uk["status_aria2_setup"] = "Підготовка torrent-рушія (aria2)...";
            uk["status_aria2_start"] = "Запуск torrent-рушія...";
            uk["status_aria2_dl"] = "Завантаження інструмента: {0}";
            uk["status_torrent_meta"] = "Завантаження torrent-метаданих...";
            uk["status_torrent_meta_done"] = "Метадані OK — качаємо файли HD-клієнта...";
            uk["status_torrent_dl"] = "Torrent: HD клієнт";
            uk["status_torrent_verify"] = "Перевірка файлів, які вже є на диску (швидкість 0 — це нормально)...";
            // The Ukrainian torrent errors keep the English rule of never telling the user to
            // delete the client folder. None add placeholders.
            uk["err_torrent_control"] = "Папка клієнта вже є, але файл продовження завантаження зник. Оновіть лаунчер і натисніть Встановити / Оновити ще раз. Файли перевіряються на місці. Папку не видаляйте.";
            uk["err_torrent_meta"] = "Маленький файл торента не докачався. Натисніть «Встановити / Оновити» ще раз. Папку клієнта не видаляйте.";
            uk["err_torrent_rpc"] = "Локальний рушій не прийняв файл торента. Натисніть «Встановити / Оновити» ще раз. Папку клієнта не видаляйте.";
            uk["err_torrent_no_wow"] = "Torrent завершено, але Wow.exe у папці не знайдено.";
            uk["err_torrent_incomplete"] = "HD-завантаження ще неповне. Натисніть Встановити / Оновити і дочекайтесь десятків ГБ. Не тисність Грати завчасно — недокачаний клієнт пише, що гра пошкоджена.";
            uk["err_torrent_stalled"] = "Torrent завис (немає прогресу 15 хвилин). Перевірте мережу / Продовжити або знову Встановити.";
            uk["err_http_timeout"] = "Час очікування завантаження вичерпано. Перевірте мережу і натисніть Встановити ще раз — HD-клієнт це десятки ГБ.";
            uk["err_http_interrupted"] = "З’єднання обірвалося під час завантаження. Натисніть «Встановити / Оновити» ще раз, щоб продовжити. Якщо помилка повториться, надішліть її текст підтримці.";
            // Same single {0} in brackets as the English resume text.
            uk["status_net_retry"] = "Зв'язок урвався. Продовжую те саме завантаження ({0}) — не закривайте лаунчер.";
            uk["browse"] = "Огляд...";
            uk["sync"] = "Встановити / Оновити";
            uk["play"] = "Грати";
            uk["status_idle"] = "Оберіть тип клієнта й папку, Встановити/Оновити, потім Грати.";
            uk["status_idle_stock"] = "Звичайний канал: ставить/оновлює клієнт з CDN у свою папку.";
            uk["status_idle_hd"] = "HD канал: Встановити/Оновити качає HD torrent, потім ставить NorsaTra + аддони.";
            uk["status_syncing"] = "Оновлення...";
            uk["status_client_ok"] = "Файли гри актуальні.";
            uk["status_forever_build"] = "Оновлення Forever (близько 430 МБ змінених файлів), потім наші файли...";
            uk["status_forever_cdn"] = "Завантаження Forever з CDN Blizzard...";
            uk["err_forever_build"] = "Оновлення клієнта Forever не збіглося. Натисни Встановити / Оновити ще раз. Папку не видаляй.";
            uk["err_forever_build_open"] = "Закрий гру Forever, потім натисни Встановити / Оновити, щоб замінити клієнт.";
            uk["err_forever_disk"] = "Не вистачає місця на диску для оновлення Forever (близько 1.2 ГБ). Звільни місце і натисни Встановити / Оновити ще раз. Папку з грою не видаляй.";
            uk["err_forever_old"] = "Ця папка Forever застара для малого оновлення. Один раз встанови клієнт через лаунчер, далі оновлення будуть малими.";
            uk["btn_forever_check"] = "Перевірити клієнт";
            uk["btn_forever_repair"] = "Відновити файли";
            uk["status_forever_idx"] = "Виявлено пошкодження індексів. Запуск автоматичного відновлення...";
            uk["err_forever_idx"] = "Індекси клієнта пошкоджені. Натисни «Відновити файли». Якщо не допоможе — «Встановити / Оновити». Папку не видаляй.";
            uk["forever_locale"] = "Мова клієнта";
            uk["status_forever_check"] = "Перевірка клієнта Forever за CDN Blizzard...";
            uk["status_forever_check_scan"] = "Перевірка файлів гри {0}...";
            // Keeps the English indices {0}, {3} and {2} in the same places, so a caller passing
            // four arguments gets the same numbers in either language.
            uk["status_forever_check_done"] = "Перевірку завершено. Зайвих файлів прибрано: {0}.\nНе з цього оновлення (залишено): {3}. Докачано: {2}.";
            uk["status_forever_check_ok"] = "Файли клієнта цілі. Натисніть Грати. Вхід — той самий email і пароль, що на сайті.";
            uk["err_forever_check_missing"] = "Спочатку встанови клієнт Forever, потім запускай перевірку. Вона лагодить уже наявну папку.";
            uk["err_forever_shared"] = "Ці файли гри досі спільні з іншою папкою Battle.net. Перевірка їх не змінює, бо тоді зміниться й оригінал. Скопіюй клієнт звичайним копіюванням, без жорстких посилань.";
            uk["status_client_file"] = "Файл гри {0}/{1}: {2}";
            uk["status_addon_dl"] = "Завантаження аддона: {0}";
            // The ETA slot is introduced by a word meaning remaining instead of ETA. The stats
            // variant without ETA is the same as English.
            uk["status_dl_stats"] = "{0} / {1}  ·  {2}  ·  залишилось {3}";
            uk["status_dl_stats_no_eta"] = "{0} / {1}  ·  {2}";
            uk["eta_almost"] = "< 5 с";
            uk["eta_sec"] = "~{0} с";
            uk["eta_min"] = "~{0} хв";
            // Hour format with two placeholders and unit words. With 1 and 25 it reads "~1 год 25
            // хв".
            uk["eta_hour"] = "~{0} год {1} хв";
            uk["status_ready"] = "Готово.";
            uk["status_clear_cache"] = "Очищення кешу клієнта...";
            uk["status_launching"] = "Запуск WoW...";
            uk["status_launch_offline"] = "WoW запущено (оновлення пропущено: {0})";
            uk["status_sync_after_play"] = "Гру запущено. Перевірка оновлень у фоні...";
            uk["status_client_verify"] = "Перевірка файлів гри {0}/{1}...";
            uk["err_launch"] = "Не вдалося запустити Wow.exe: {0}";
            uk["portal"] = "Портал";
            // This is the only translated lang value. The Russian and Portuguese blocks have no
            // such line.
            uk["lang"] = "EN";
            uk["err_no_client"] = "Оберіть папку гри (з Wow.exe або порожню для встановлення).";
            uk["err_no_exe"] = "Немає {0} після оновлення. Канал клієнта неповний або ще не опублікований.";
            uk["err_manifest"] = "Не вдалося завантажити або перевірити маніфест оновлень.";
            uk["err_hash"] = "Хеш завантаження не збігається: {0}.";
            uk["err_sig"] = "Підпис маніфесту недійсний. Оновлення скасовано.";
            uk["err_hd_need_client"] = "Немає HD-клієнта. Натисніть Встановити/Оновити — завантаження піде через torrent.";
            uk["err_hd_folder_looks_stock"] = "Схоже на звичайний клієнт (немає loginui.lua). Використовуйте окрему HD-папку — не конвертуйте stock↔HD на місці.";
            uk["err_stock_folder_looks_hd"] = "Схоже на HD-клієнт (є loginui.lua). Перемкніть канал на HD або оберіть іншу папку для звичайного.";
            // This key already received the same text earlier in this block, so the indexer
            // replaces it with an identical value and the result does not change.
            uk["err_torrent_no_wow"] = "Torrent завершено, але Wow.exe у папці не знайдено.";
            uk["ok_synced"] = "Клієнт + аддони оновлено. Realm: {0}.";
            uk["status_fly_patch"] = "Встановлення патча польоту в старому світі...";
            uk["update_available"] = "Доступне оновлення лаунчера {0}. Завантажити?";
            uk["status_self_update"] = "Оновлення лаунчера до {0}...";
            uk["status_self_restart"] = "Перезапуск лаунчера {0}...";
            uk["err_self_update"] = "Автооновлення лаунчера не вдалося: {0}";
            uk["status_hd_skip_stock"] = "Звичайний клієнт: записано realmlist.wtf (немає HD loginui.lua).";
            uk["status_hd_skip_incomplete"] = "HD loginui неповний — не змінено; realmlist.wtf записано.";
            uk["no_credentials"] = "Вхід в акаунт - лише на порталі. Лаунчер ніколи не запитує пароль.";
            uk["tab_worlds"] = "СВІТИ";
            uk["tab_update"] = "ОНОВЛЕННЯ";
            uk["tab_events"] = "ПОДІЇ";
            uk["tab_addons"] = "АДДОНИ";
            uk["tab_accounts"] = "АКАУНТИ";
            uk["btn_settings"] = "Налаштування";
            uk["online_fmt"] = "Forever  {0}";
            uk["online_unknown"] = "— онлайн";
            uk["realm_offline"] = "Реалм недоступний";
            uk["worlds_title"] = "РЕАЛМ";
            uk["worlds_body"] = "{0}\nForever  ·  {1}\nЖиві гравці: {2}\nНаселення світу: {3}\nАптайм: {4}\n\nВідкрийте Налаштування, оберіть клієнт, потім Грати.";
            uk["worlds_body_total"] = "{0}\nForever  ·  {1}\nНаселення світу: {2}\nАптайм: {3}\n\nВідкрийте Налаштування, оберіть клієнт, потім Грати.";
            uk["exp_wotlk"] = "Forever";
            uk["worlds_body_offline"] = "Не вдалося отримати пульс реалму.\nКлієнт усе одно можна встановити й запустити, коли світ підніметься.";
            uk["worlds_go"] = "Відкрити налаштування";
            uk["settings_title"] = "НАЛАШТУВАННЯ";
            uk["set_nav_launcher"] = "ЛАУНЧЕР";
            uk["set_nav_client"] = "КЛІЄНТ";
            uk["set_nav_look"] = "ВИГЛЯД";
            uk["set_nav_about"] = "ПРО ПРОГРАМУ";
            uk["set_theme"] = "Тема";
            uk["theme_gold"] = "Золото";
            uk["theme_frost"] = "Крига";
            uk["theme_ember"] = "Жар";
            uk["theme_fel"] = "Скверна";
            uk["set_bg_pick"] = "Тло";
            uk["bg_auto"] = "Автоматично";
            uk["bg_art_n"] = "Арт {0}";
            uk["set_start_tab"] = "Відкривати";
            uk["set_world_pref"] = "Світ за замовчуванням";
            uk["pref_wotlk"] = "3.3.5a";
            uk["pref_hd"] = "HD";
            uk["pref_forever"] = "Forever";
            uk["set_autostart"] = "Запускати з Windows";
            uk["set_autostart_h"] = "NorsaTra відкривається разом із входом у Windows.";
            uk["set_solid"] = "Суцільні панелі";
            uk["set_solid_h"] = "Вимикає розмиття скла — панелі лишаються рівними й темними.";
            uk["link_cabinet"] = "Кабінет";
            uk["link_discord"] = "Discord";
            uk["link_shop"] = "Магазин";
            uk["worlds_hint"] = "Оберіть світ і натисніть Грати. Золота рамка — світ, який лаунчер відкриває першим.";
            uk["worlds_loading"] = "Завантаження стану світу…";
            uk["set_min_play"] = "Згорнути після запуску гри";
            uk["set_min_play_h"] = "Сховати вікно лаунчера після натискання Грати.";
            uk["set_restore"] = "Відновити після виходу з гри";
            uk["set_restore_h"] = "Повернути лаунчер наперед, коли Wow.exe закриється.";
            uk["set_tray"] = "Згортати в трей замість виходу";
            // The help shows the close button as the ✕ character, while the English help says "The
            // X button".
            uk["set_tray_h"] = "Кнопка ✕ ховає в трей, а не закриває. Вихід — права кнопка на іконці в треї.";
            uk["set_clear_cache"] = "Чистити кеш гри перед Грати";
            // Keeps the escaped backslash, so the path shows as Cache\WDB as in English.
            uk["set_clear_cache_h"] = "Чистить застарілий кеш предметів / квестів / gossip NPC. Не чіпає всю папку Cache\\WDB (повне витирання ронило Wow.exe при Грати).";
            uk["set_hd_graphics"] = "HD графіка та Vulkan (DXVK + ReShade)";
            uk["set_hd_graphics_h"] = "Плавніший кадр через Vulkan (DXVK). Вимкнено — звичайний DirectX 9. Потрібен драйвер Vulkan.";
            uk["set_reshade"] = "Увімкнути ефекти ReShade";
            uk["set_reshade_h"] = "Вимкнено — лишається Vulkan без оверлею ReShade. Вимикайте, якщо Грати падає з Error #132.";
            uk["set_fly_patch"] = "Патч польоту по Азероту";
            uk["set_fly_patch_h"] = "За замовчуванням вимкнено. Політ Східними королівствами і Калімдором вмикається лише цим перемикачем у налаштуваннях лаунчера. Увімкнено: при запуску клієнта будуть помилки. Запустіть гру кілька разів — після цього помилка більше не з’являється. Вимкнено: патч прибирається, клієнт стартує без цих помилок.";
            uk["status_fly_warn"] = "Патч польоту ввімкнено. Якщо клієнт показує помилку на старті, запустіть його кілька разів, поки помилка не зникне.";
            uk["status_fly_removed"] = "Патч польоту прибрано. Клієнт стартує без цих помилок.";
            uk["status_fly_close_wow"] = "Закрийте гру, потім знову перемкніть патч польоту.";
            uk["status_fly_next_on"] = "Патч польоту стане на наступному Грати. На старті будуть помилки, поки не запустите кілька разів.";
            uk["status_fly_next_off"] = "Патч польоту прибереться на наступному Грати.";
            uk["err_no_vulkan"] = "Ваша відеокарта не підтримує Vulkan API. Запуск у стандартному режимі DX9.";
            uk["hd_crash_ask"] = "Виявлено збій графічного стеку Vulkan. Бажаєте скинути налаштування до стандартного DirectX 9?";
            uk["set_bg_rotate"] = "Змінювати фон кожні 45 с";
            uk["set_bg_rotate_h"] = "Цикл кінематичних артов, поки лаунчер відкритий. Вимкнено — поточна картинка.";
            uk["set_open_data"] = "Відкрити папку даних";
            // Same {0} version slot and \n\n blank-line layout as the English about text.
            uk["set_about"] = "Лаунчер NorsaTra {0}\nForever x1\n\nВхід лише на порталі. Пароль цей додаток не питає.\n\nportal.example";
            uk["set_tray_open"] = "Відкрити";
            uk["set_tray_exit"] = "Вийти";
            uk["updates_title"] = "ОНОВЛЕННЯ";
            uk["btn_all_updates"] = "Усі оновлення ->";
            uk["btn_all_news"] = "Усі новини ->";
            uk["btn_read"] = "ЧИТАТИ ->";
            uk["btn_close"] = "Закрити";
            uk["client_pick"] = "КЛІЄНТ";
            uk["feed_empty_updates"] = "Не вдалося завантажити changelog. Відкрийте розділ Оновлення на порталі.";
            uk["feed_empty_news"] = "Не вдалося завантажити новини. Відкрийте розділ Новини на порталі.";
            uk["events_title"] = "ПОДІЇ";
            uk["events_body"] = "Новини реалму з порталу.";
            uk["btn_news"] = "Новини";
            uk["btn_changelog"] = "Оновлення";
            uk["addons_title"] = "АДДОНИ";
            uk["addons_body"] = "Обов'язкові аддони NorsaTra плюс усе, що вже є в Interface\\AddOns.";
            uk["addons_open"] = "Відкрити папку";
            uk["addons_refresh"] = "Оновити список";
            uk["addons_path"] = "Interface/AddOns";
            uk["addons_path_empty"] = "Спочатку оберіть папку клієнта в Налаштуваннях.";
            uk["addons_path_missing_exe"] = "Папка гри вже вибрана. Лаунчер не бачить у ній Wow.exe, тому аддони немає куди встановити.";
            uk["addons_catalog_empty"] = "Не вдалося завантажити каталог 3.3.5a. Перевірте портал і натисніть Оновити.";
            uk["addons_cf_count"] = "CurseForge 3.3.5 · {0} аддонів";
            uk["addons_gh_count"] = "Резервний каталог (GitHub)";
            uk["addons_search"] = "Пошук по CurseForge 3.3.5…";
            uk["addons_title_forever"] = "АДДОНИ FOREVER";
            uk["addons_cf_count_forever"] = "CurseForge Forever · {0} аддонів";
            uk["addons_search_forever"] = "Пошук по CurseForge Forever…";
            uk["addons_catalog_empty_forever"] = "Не вдалося завантажити каталог Forever. Перевірте портал і натисніть Оновити.";
            uk["addons_loading_forever"] = "Завантаження каталогу CurseForge Forever…";
            uk["err_disk_forever"] = "Недостатньо вільного місця для клієнта Forever (потрібно близько 90 ГБ). На цьому диску вільно {0} ГБ. Звільніть місце і натисніть Встановити ще раз.";
            uk["status_disk_check"] = "Перевірка вільного місця на диску…";
            uk["addons_loading"] = "Завантаження каталогу CurseForge 3.3.5…";
            uk["addons_more"] = "Показати ще ({0} з {1})";
            uk["addons_cat_empty"] = "У завантажених аддонах немає цієї категорії. Скинь фільтр або шукай назвою.";
            uk["addon_missing"] = "Не встановлено";
            uk["addon_installed"] = "Встановлено";
            uk["addon_update"] = "Оновити";
            uk["addon_update_available"] = "Є оновлення";
            uk["addons_sort_all"] = "Усі";
            uk["addons_sort_updates"] = "Оновлення";
            uk["addons_counts"] = "Встановлено {0} · Оновлень {1}";
            uk["addons_filter_empty"] = "За цим фільтром нічого немає.";
            uk["addon_install"] = "Встановити";
            uk["addon_installing"] = "Встановлення...";
            uk["addon_remove"] = "Прибрати";
            uk["addon_err_empty"] = "У архіві немає папки аддона для 3.3.5a.";
            uk["addon_err_notzip"] = "Завантажений файл не є архівом (сайт повернув помилку). Спробуйте ще раз.";
            uk["addon_cat_all"] = "Усі категорії";
            uk["addon_cat_ui"] = "Інтерфейс";
            uk["addon_cat_raid"] = "Рейд / хіл";
            uk["addon_cat_combat"] = "Бій";
            uk["addon_cat_quest"] = "Квести";
            uk["addon_cat_bags"] = "Сумки / Аукціон";
            uk["addon_cat_map"] = "Карта";
            uk["addon_cat_class"] = "Клас";
            uk["addon_cat_quality"] = "Зручності";
            uk["addon_cat_chat"] = "Чат";
            uk["addon_cat_bots"] = "Боти";
            uk["addon_cat_tmog"] = "Трансмог";
            uk["addon_cat_ah"] = "Аукціон";
            uk["addon_cat_other"] = "Гравець";
            uk["accounts_title"] = "АКАУНТ НА ПОРТАЛІ";
            uk["accounts_body"] = "У лаунчері немає прив'язаних акаунтів — і поля пароля тут ніколи не буде.\n\nРеєстрація, вхід, магазин і голосування — на порталі NorsaTra. Потім запускайте Wow кнопкою Грати.";
            uk["btn_login"] = "УВІЙТИ";
            uk["btn_register"] = "Реєстрація";
            uk["play_ingame"] = "У грі";
            uk["game_running"] = "●  ГРА ЗАПУЩЕНА    Закрийте гру через меню в WoW.";
            uk["game_ready"] = "Готово до гри";
            uk["game_ver_have"] = "Встановлено: {0}";
            uk["game_ver_need"] = "Потрібно: {0}";
            uk["game_ver_missing"] = "немає";
            uk["game_update_btn"] = "Онови гру";
            uk["game_update_need"] = "Онови гру. Встановлено: {0}. Потрібно: {1}.";
            uk["err_forever_no_base"] = "У цій папці немає файлів Forever. Лаунчер більше не скачує старий клієнт.";
            // The Ukrainian block assigns the retirement, home, profile and launcher-update keys
            // itself. The English values for these keys are set only after all CloneI18n calls, so
            // these lines are what give uk its texts for them.
            uk["retirement_note"] = "Єдиний світ — Forever x1. Оберіть його папку, потім «Встановити / Оновити» і «Грати».";
            uk["retirement_button"] = "Forever x1";
            uk["forever_worlds_intro"] = "Вкажіть окрему папку Forever, натисніть «Встановити / Оновити», потім «Грати». Вхід — email і пароль із сайту.";
            // The offline text is the same as the intro in every language, so both keys show the
            // same guidance.
            uk["forever_worlds_offline"] = "Вкажіть окрему папку Forever, натисніть «Встановити / Оновити», потім «Грати». Вхід — email і пароль із сайту.";
            uk["home_tab"] = "Головна";
            uk["home_missing"] = "Гру ще не встановлено";
            uk["home_incomplete"] = "Гру встановлено не повністю";
            uk["home_client_idle"] = "Виберіть папку для встановлення або перевірте файли наявного клієнта.";
            uk["home_hero"] = "Класичний Азерот. Нові пригоди.";
            uk["home_steps"] = "Початок гри";
            uk["home_title_1"] = "Створіть акаунт";
            uk["home_title_2"] = "Встановіть Forever";
            uk["home_title_3"] = "Увійдіть у світ";
            uk["home_detail_1"] = "Зареєструйтеся на сайті NorsaTra.";
            uk["home_detail_2"] = "Виберіть папку гри й натисніть «Встановити / Оновити» внизу.";
            uk["home_detail_3"] = "Натисніть «Грати» й увійдіть з email і паролем від сайту.";
            uk["home_folder"] = "Папка гри";
            uk["home_guide"] = "Гайд для новачків";
            uk["home_folder_hint"] = "Виберіть папку для Forever.";
            uk["home_working"] = "Виконується";
            // Takes the online count as {0}. With 57 it reads "57 онлайн".
            uk["home_online"] = "{0} онлайн";
            uk["home_status_unknown"] = "Статус недоступний";
            // Forever version check texts. The error refers to the signed manifest, and the build
            // caption is uppercase like the other headings.
            uk["status_forever_profile"] = "Перевіряємо версію Forever…";
            uk["err_forever_profile_unavailable"] = "Підписаний маніфест Forever недоступний. Перевір з’єднання й повтори спробу.";
            uk["forever_target_build"] = "ПОТРІБНИЙ БІЛД";
            // launcher_update_link takes the version as {0}. The security text is a question that
            // ends by offering to open the official download page.
            uk["launcher_update_link"] = "Лаунчер {0} доступний";
            uk["launcher_update_manual"] = "Ручне завантаження";
            uk["launcher_security_title"] = "Оновлення й безпека";
            uk["launcher_security_body"] = "Підписані оновлення встановлюються після виходу з лаунчера. Якщо антивірус блокує файл, залиште захист увімкненим і повідомте підтримці версію лаунчера та назву виявленої загрози. Відкрити офіційну сторінку завантаження?";
            // Russian table seeded the same way as uk. It never assigns lang, so that key keeps
            // what CloneI18n gave it.
            var ru = CloneI18n(en);
            ru["title"] = "Лаунчер NorsaTra";
            ru["client_path"] = "Папка игры (Wow.exe или пустая для установки)";
            ru["client_path_stock"] = "Папка обычного клиента (отдельно от HD)";
            ru["client_path_hd"] = "Папка HD-клиента (отдельно от обычного)";
            ru["client_path_t12"] = "Пустая папка или уже готовая папка Forever";
            ru["channel_t12"] = "Forever";
            ru["status_idle_t12"] = "Пустая папка скачивает полный клиент Forever, затем текущее обновление. Если игра уже есть, докачивается только обновление.";
            ru["status_t12_ready"] = "Клиент Forever готов. Вход — тот же email и пароль, что на сайте.";
            // Same "portal = {0}" form and single placeholder as the Ukrainian text.
            ru["status_t12_realm_ok"] = "Forever portal = {0}. Запускаю WowB — вход = email и пароль с сайта.";
            ru["status_t12_realm_offline"] = "Forever portal = {0}, но bnet :1119 не ответил. Вход = email и пароль с сайта.";
            ru["err_t12_no_exe"] = "Клиент Forever не докачался. Нажмите Установить / Обновить ещё раз.";
            ru["err_t12_need_burralis"] = "Не удалось дописать hosts или доверить сертификат Forever. Подтвердите запрос Windows и нажмите Играть ещё раз.";
            ru["err_t12_wow_not_started"] = "WowB.exe не остался открытым. Закройте игру и нажмите Играть ещё раз.";
            // Six placeholders kept in the English order, with the labels translated.
            ru["worlds_realm_line"] = "{0}  ·  {1}  ·  {2}\n{3}\nЖивые игроки: {4}\nНаселение мира: {5}";
            ru["worlds_realm_line_total"] = "{0}  ·  {1}  ·  {2}\n{3}  ·  население {4}";
            ru["worlds_pick"] = "Откройте Настройки, выберите клиент, затем Играть.";
            ru["status_online_short"] = "онлайн";
            ru["status_offline_short"] = "офлайн";
            ru["status_maintenance_short"] = "Плановое обслуживание";
            ru["status_maintenance_queued"] = "Запланировано обслуживание";
            ru["status_preparing_short"] = "готовится";
            ru["channel_label"] = "Тип клиента";
            ru["channel_stock"] = "Обычный 3.3.5a (~23 ГБ CDN)";
            ru["channel_hd"] = "HD модели и текстуры";
            ru["opt_worgoblin"] = "Расы Worgen / Goblin (~120 МБ дополнительно)";
            ru["status_worgoblin_dl"] = "Загрузка пакета Worgen/Goblin...";
            ru["status_worgoblin_install"] = "Установка файлов Worgen/Goblin...";
            ru["err_worgoblin_unpublished"] = "Пакет Worgen/Goblin ещё не в подписанном манифесте.";
            ru["btn_hd_torrent"] = "Страница HD torrent...";
            ru["btn_pause"] = "Пауза";
            ru["btn_resume"] = "Продолжить";
            ru["status_paused"] = "Пауза";
            ru["status_resumed"] = "Продолжено";
            ru["status_cancelled"] = "Загрузка отменена.";
            ru["status_aria2_setup"] = "Подготовка torrent-движка (aria2)...";
            ru["status_aria2_start"] = "Запуск torrent-движка...";
            ru["status_aria2_dl"] = "Загрузка инструмента: {0}";
            ru["status_torrent_meta"] = "Загрузка torrent-метаданных...";
            ru["status_torrent_meta_done"] = "Метаданные OK — качаем файлы HD-клиента...";
            ru["status_torrent_dl"] = "Torrent: HD клиент";
            ru["status_torrent_verify"] = "Проверка файлов, которые уже есть на диске (скорость 0 — это нормально)...";
            // The Russian torrent errors repeat the keep-the-folder instruction of the English
            // texts. None take placeholders.
            ru["err_torrent_control"] = "Папка клиента уже есть, но файл продолжения загрузки пропал. Обновите лаунчер и нажмите Установить / Обновить ещё раз. Файлы проверяются на месте. Папку не удаляйте.";
            ru["err_torrent_meta"] = "Маленький файл торрента не докачался. Нажмите «Установить / Обновить» ещё раз. Папку клиента не удаляйте.";
            ru["err_torrent_rpc"] = "Локальный движок не принял файл торрента. Нажмите «Установить / Обновить» ещё раз. Папку клиента не удаляйте.";
            ru["err_torrent_no_wow"] = "Torrent завершён, но Wow.exe в папке не найден.";
            ru["err_torrent_incomplete"] = "HD-загрузка ещё не закончена. Нажмите Установить / Обновить и дождитесь десятков ГБ. Не нажимайте Играть заранее — недокачанный клиент пишет, что игра повреждена.";
            ru["err_torrent_stalled"] = "Torrent завис (нет прогресса 15 минут). Проверьте сеть / Продолжить или снова Установить.";
            ru["err_http_timeout"] = "Время ожидания загрузки истекло. Проверьте сеть и нажмите Установить ещё раз — HD-клиент это десятки ГБ.";
            ru["err_http_interrupted"] = "Соединение оборвалось во время загрузки. Нажмите «Установить / Обновить» ещё раз, чтобы продолжить. Если ошибка повторится, сообщите её текст поддержке.";
            ru["status_net_retry"] = "Связь оборвалась. Продолжаю ту же загрузку ({0}) — не закрывайте лаунчер.";
            ru["browse"] = "Обзор...";
            ru["sync"] = "Установить / Обновить";
            ru["play"] = "Играть";
            ru["status_idle"] = "Выберите тип клиента и папку, Установить/Обновить, затем Играть.";
            ru["status_idle_stock"] = "Обычный канал: ставит/обновляет клиент с CDN в свою папку.";
            ru["status_idle_hd"] = "HD канал: Установить/Обновить качает HD torrent, затем ставит NorsaTra + аддоны.";
            ru["status_syncing"] = "Обновление...";
            ru["status_client_ok"] = "Файлы игры актуальны.";
            ru["status_forever_build"] = "Обновление Forever (около 430 МБ изменённых файлов), затем наши файлы...";
            ru["status_forever_cdn"] = "Загрузка Forever с CDN Blizzard...";
            ru["err_forever_build"] = "Обновление клиента Forever не совпало. Нажми Установить / Обновить ещё раз. Папку не удаляй.";
            ru["err_forever_build_open"] = "Закрой игру Forever, затем нажми Установить / Обновить, чтобы заменить клиент.";
            ru["err_forever_disk"] = "Не хватает места на диске для обновления Forever (около 1.2 ГБ). Освободи место и нажми Установить / Обновить ещё раз. Папку с игрой не удаляй.";
            ru["err_forever_old"] = "Эта папка Forever слишком старая для малого обновления. Один раз установи клиент через лаунчер, дальше обновления будут малыми.";
            ru["btn_forever_check"] = "Проверить клиент";
            ru["btn_forever_repair"] = "Восстановить файлы";
            ru["status_forever_idx"] = "Индексы повреждены. Запуск автоматического восстановления...";
            ru["err_forever_idx"] = "Индексы клиента повреждены. Нажми «Восстановить файлы». Если не поможет — «Установить / Обновить». Папку не удаляй.";
            ru["forever_locale"] = "Язык клиента";
            ru["status_forever_check"] = "Проверка клиента Forever по CDN Blizzard...";
            ru["status_forever_check_scan"] = "Проверка файлов игры {0}...";
            // Keeps indices {0}, {3} and {2}, so at least four arguments are still required.
            ru["status_forever_check_done"] = "Проверка завершена. Лишних файлов убрано: {0}.\nНе из этого обновления (оставлено): {3}. Докачано: {2}.";
            ru["status_forever_check_ok"] = "Файлы клиента целы. Нажмите Играть. Вход — тот же email и пароль, что на сайте.";
            ru["err_forever_check_missing"] = "Сначала установи клиент Forever, затем запускай проверку. Она чинит уже существующую папку.";
            ru["err_forever_shared"] = "Эти файлы игры всё ещё общие с другой папкой Battle.net. Проверка их не меняет, потому что тогда изменится и оригинал. Скопируй клиент обычным копированием, без жёстких ссылок.";
            ru["status_client_file"] = "Файл игры {0}/{1}: {2}";
            ru["status_addon_dl"] = "Загрузка аддона: {0}";
            ru["status_dl_stats"] = "{0} / {1}  ·  {2}  ·  осталось {3}";
            ru["status_dl_stats_no_eta"] = "{0} / {1}  ·  {2}";
            ru["eta_almost"] = "< 5 с";
            ru["eta_sec"] = "~{0} с";
            ru["eta_min"] = "~{0} мин";
            // Hour format with a space and short unit words between the two placeholders. With 1
            // and 25 it reads "~1 ч 25 м".
            ru["eta_hour"] = "~{0} ч {1} м";
            ru["status_ready"] = "Готово.";
            ru["status_clear_cache"] = "Очистка кэша клиента...";
            ru["status_launching"] = "Запуск WoW...";
            ru["status_launch_offline"] = "WoW запущен (обновление пропущено: {0})";
            ru["status_sync_after_play"] = "Игра запущена. Проверка обновлений в фоне...";
            ru["status_client_verify"] = "Проверка файлов игры {0}/{1}...";
            ru["err_launch"] = "Не удалось запустить Wow.exe: {0}";
            // The Russian block goes from portal straight to err_no_client and has no lang
            // assignment.
            ru["portal"] = "Портал";
            ru["err_no_client"] = "Выберите папку игры (с Wow.exe или пустую для установки).";
            ru["err_no_exe"] = "Нет {0} после обновления. Канал клиента неполный или ещё не опубликован.";
            ru["err_manifest"] = "Не удалось загрузить или проверить манифест обновлений.";
            ru["err_hash"] = "Хеш загрузки не совпадает: {0}.";
            ru["err_sig"] = "Подпись манифеста недействительна. Обновление отменено.";
            ru["err_hd_need_client"] = "Нет HD-клиента. Нажмите Установить/Обновить — загрузка пойдёт через torrent.";
            ru["err_hd_folder_looks_stock"] = "Похоже на обычный клиент (нет loginui.lua). Используйте отдельную HD-папку — не конвертируйте stock↔HD на месте.";
            ru["err_stock_folder_looks_hd"] = "Похоже на HD-клиент (есть loginui.lua). Переключите канал на HD или выберите другую папку для обычного.";
            ru["ok_synced"] = "Клиент + аддоны обновлены. Realm: {0}.";
            ru["status_fly_patch"] = "Установка патча полёта в старом мире...";
            ru["update_available"] = "Доступно обновление лаунчера {0}. Загрузить?";
            ru["status_self_update"] = "Обновление лаунчера до {0}...";
            ru["status_self_restart"] = "Перезапуск лаунчера {0}...";
            ru["err_self_update"] = "Автообновление лаунчера не удалось: {0}";
            ru["status_hd_skip_stock"] = "Обычный клиент: записан realmlist.wtf (нет HD loginui.lua).";
            ru["status_hd_skip_incomplete"] = "HD loginui неполный — не изменён; realmlist.wtf записан.";
            ru["no_credentials"] = "Вход в аккаунт — только на портале. Лаунчер никогда не спрашивает пароль.";
            ru["tab_worlds"] = "МИРЫ";
            ru["tab_update"] = "ОБНОВЛЕНИЯ";
            ru["tab_events"] = "СОБЫТИЯ";
            ru["tab_addons"] = "АДДОНЫ";
            ru["tab_accounts"] = "АККАУНТЫ";
            ru["btn_settings"] = "Настройки";
            ru["online_fmt"] = "Forever  {0}";
            ru["online_unknown"] = "— онлайн";
            ru["realm_offline"] = "Реалм недоступен";
            ru["worlds_title"] = "РЕАЛМ";
            ru["worlds_body"] = "{0}\nForever  ·  {1}\nЖивые игроки: {2}\nНаселение мира: {3}\nАптайм: {4}\n\nОткройте Настройки, выберите клиент, затем Играть.";
            ru["worlds_body_total"] = "{0}\nForever  ·  {1}\nНаселение мира: {2}\nАптайм: {3}\n\nОткройте Настройки, выберите клиент, затем Играть.";
            ru["exp_wotlk"] = "Forever";
            ru["worlds_body_offline"] = "Не удалось получить пульс реалма.\nКлиент всё равно можно установить и запустить, когда мир поднимется.";
            ru["worlds_go"] = "Открыть настройки";
            ru["settings_title"] = "НАСТРОЙКИ";
            ru["set_nav_launcher"] = "ЛАУНЧЕР";
            ru["set_nav_client"] = "КЛИЕНТ";
            ru["set_nav_look"] = "ВИД";
            ru["set_nav_about"] = "О ПРОГРАММЕ";
            ru["set_theme"] = "Тема";
            ru["theme_gold"] = "Золото";
            ru["theme_frost"] = "Лёд";
            ru["theme_ember"] = "Уголь";
            ru["theme_fel"] = "Скверна";
            ru["set_bg_pick"] = "Фон";
            ru["bg_auto"] = "Автоматически";
            ru["bg_art_n"] = "Арт {0}";
            ru["set_start_tab"] = "Открывать";
            ru["set_world_pref"] = "Мир по умолчанию";
            ru["pref_wotlk"] = "3.3.5a";
            ru["pref_hd"] = "HD";
            ru["pref_forever"] = "Forever";
            ru["set_autostart"] = "Запускать с Windows";
            ru["set_autostart_h"] = "NorsaTra открывается вместе со входом в Windows.";
            ru["set_solid"] = "Сплошные панели";
            ru["set_solid_h"] = "Выключает размытие стекла — панели остаются ровными и тёмными.";
            ru["link_cabinet"] = "Кабинет";
            ru["link_discord"] = "Discord";
            ru["link_shop"] = "Магазин";
            ru["worlds_hint"] = "Выберите мир и нажмите Играть. Золотая рамка — мир, который лаунчер открывает первым.";
            ru["worlds_loading"] = "Загрузка состояния мира…";
            ru["set_min_play"] = "Свернуть после запуска игры";
            ru["set_min_play_h"] = "Скрыть окно лаунчера после нажатия Играть.";
            ru["set_restore"] = "Восстановить после выхода из игры";
            ru["set_restore_h"] = "Вернуть лаунчер на передний план, когда Wow.exe закроется.";
            ru["set_tray"] = "Сворачивать в трей вместо выхода";
            ru["set_tray_h"] = "Кнопка ✕ прячет в трей, а не закрывает. Выход — правая кнопка на иконке в трее.";
            ru["set_clear_cache"] = "Чистить кэш игры перед Играть";
            // Escaped backslash kept. The help repeats the English note about clearing only part
            // of the cache folder.
            ru["set_clear_cache_h"] = "Чистит устаревший кэш предметов / квестов / gossip NPC. Не трогает всю папку Cache\\WDB (полное стирание роняло Wow.exe при Играть).";
            ru["set_hd_graphics"] = "HD графика и Vulkan (DXVK + ReShade)";
            ru["set_hd_graphics_h"] = "Более плавный кадр через Vulkan (DXVK). Выключено — обычный DirectX 9. Нужен драйвер Vulkan.";
            ru["set_reshade"] = "Включить эффекты ReShade";
            ru["set_reshade_h"] = "Выключено — остаётся Vulkan без оверлея ReShade. Выключайте, если Играть падает с Error #132.";
            ru["set_fly_patch"] = "Патч полёта по Азероту";
            ru["set_fly_patch_h"] = "По умолчанию выключено. Полёт в Восточных королевствах и Калимдоре включается только этим переключателем в настройках лаунчера. Включено: при запуске клиента будут ошибки. Запустите игру несколько раз — после этого ошибка больше не появляется. Выключено: патч убирается, клиент стартует без этих ошибок.";
            ru["status_fly_warn"] = "Патч полёта включён. Если клиент показывает ошибку на старте, запустите его несколько раз, пока ошибка не пропадёт.";
            ru["status_fly_removed"] = "Патч полёта убран. Клиент стартует без этих ошибок.";
            ru["status_fly_close_wow"] = "Закройте игру, затем снова переключите патч полёта.";
            ru["status_fly_next_on"] = "Патч полёта встанет при следующем Играть. На старте будут ошибки, пока не запустите несколько раз.";
            ru["status_fly_next_off"] = "Патч полёта уберётся при следующем Играть.";
            ru["err_no_vulkan"] = "Ваша видеокарта не поддерживает Vulkan API. Запуск в стандартном режиме DX9.";
            ru["hd_crash_ask"] = "Обнаружен сбой графического стека Vulkan. Сбросить настройки на обычный DirectX 9?";
            ru["set_bg_rotate"] = "Менять фон каждые 45 с";
            ru["set_bg_rotate_h"] = "Цикл кинематических артов, пока лаунчер открыт. Выключено — текущая картинка.";
            ru["set_open_data"] = "Открыть папку данных";
            // Same version placeholder and blank-line layout as the English about text.
            ru["set_about"] = "Лаунчер NorsaTra {0}\nForever x1\n\nВход только на портале. Пароль это приложение не спрашивает.\n\nportal.example";
            ru["set_tray_open"] = "Открыть";
            ru["set_tray_exit"] = "Выйти";
            ru["updates_title"] = "ОБНОВЛЕНИЯ";
            ru["btn_all_updates"] = "Все обновления ->";
            ru["btn_all_news"] = "Все новости ->";
            ru["btn_read"] = "ЧИТАТЬ ->";
            ru["btn_close"] = "Закрыть";
            ru["client_pick"] = "КЛИЕНТ";
            ru["feed_empty_updates"] = "Не удалось загрузить changelog. Откройте раздел Обновления на портале.";
            ru["feed_empty_news"] = "Не удалось загрузить новости. Откройте раздел Новости на портале.";
            ru["events_title"] = "СОБЫТИЯ";
            ru["events_body"] = "Новости реалма с портала.";
            ru["btn_news"] = "Новости";
            ru["btn_changelog"] = "Обновления";
            ru["addons_title"] = "АДДОНЫ";
            ru["addons_body"] = "Обязательные аддоны NorsaTra плюс всё, что уже есть в Interface\\AddOns.";
            ru["addons_open"] = "Открыть папку";
            ru["addons_refresh"] = "Обновить список";
            ru["addons_path"] = "Interface/AddOns";
            ru["addons_path_empty"] = "Сначала выберите папку клиента в Настройках.";
            ru["addons_path_missing_exe"] = "Папка игры уже выбрана. Лаунчер не видит в ней Wow.exe, поэтому дополнения некуда установить.";
            ru["addons_catalog_empty"] = "Не удалось загрузить каталог 3.3.5a. Проверьте портал и нажмите Обновить.";
            ru["addons_cf_count"] = "CurseForge 3.3.5 · {0} аддонов";
            ru["addons_gh_count"] = "Резервный каталог (GitHub)";
            ru["addons_search"] = "Поиск по CurseForge 3.3.5…";
            ru["addons_title_forever"] = "АДДОНЫ FOREVER";
            ru["addons_cf_count_forever"] = "CurseForge Forever · {0} аддонов";
            ru["addons_search_forever"] = "Поиск по CurseForge Forever…";
            ru["addons_catalog_empty_forever"] = "Не удалось загрузить каталог Forever. Проверьте портал и нажмите Обновить.";
            ru["addons_loading_forever"] = "Загрузка каталога CurseForge Forever…";
            ru["err_disk_forever"] = "Недостаточно свободного места для клиента Forever (нужно около 90 ГБ). На этом диске свободно {0} ГБ. Освободите место и нажмите Установить ещё раз.";
            ru["status_disk_check"] = "Проверка свободного места на диске…";
            ru["addons_loading"] = "Загрузка каталога CurseForge 3.3.5…";
            ru["addons_more"] = "Показать ещё ({0} из {1})";
            ru["addons_cat_empty"] = "В загруженных аддонах нет этой категории. Сбросьте фильтр или ищите по названию.";
            ru["addon_missing"] = "Не установлено";
            ru["addon_installed"] = "Установлено";
            ru["addon_update"] = "Обновить";
            ru["addon_update_available"] = "Есть обновление";
            ru["addons_sort_all"] = "Все";
            ru["addons_sort_updates"] = "Обновления";
            ru["addons_counts"] = "Установлено {0} · Обновлений {1}";
            ru["addons_filter_empty"] = "По этому фильтру ничего нет.";
            ru["addon_install"] = "Установить";
            ru["addon_installing"] = "Установка...";
            ru["addon_remove"] = "Убрать";
            ru["addon_err_empty"] = "В архиве нет папки аддона для 3.3.5a.";
            ru["addon_err_notzip"] = "Скачанный файл не является архивом (сайт вернул ошибку). Попробуйте ещё раз.";
            ru["addon_cat_all"] = "Все категории";
            ru["addon_cat_ui"] = "Интерфейс";
            ru["addon_cat_raid"] = "Рейд / хил";
            ru["addon_cat_combat"] = "Бой";
            ru["addon_cat_quest"] = "Квесты";
            ru["addon_cat_bags"] = "Сумки / Аукцион";
            ru["addon_cat_map"] = "Карта";
            ru["addon_cat_class"] = "Класс";
            ru["addon_cat_quality"] = "Удобства";
            ru["addon_cat_chat"] = "Чат";
            ru["addon_cat_bots"] = "Боты";
            ru["addon_cat_tmog"] = "Трансмог";
            ru["addon_cat_ah"] = "Аукцион";
            ru["addon_cat_other"] = "Игрок";
            ru["accounts_title"] = "АККАУНТ НА ПОРТАЛЕ";
            ru["accounts_body"] = "В лаунчере нет привязанных аккаунтов — и поля пароля здесь никогда не будет.\n\nРегистрация, вход, магазин и голосование — на портале NorsaTra. Затем запускайте Wow кнопкой Играть.";
            ru["btn_login"] = "ВОЙТИ";
            ru["btn_register"] = "Регистрация";
            ru["play_ingame"] = "В игре";
            ru["game_running"] = "●  ИГРА ЗАПУЩЕНА    Закройте игру через меню в WoW.";
            ru["game_ready"] = "Готово к игре";
            ru["game_ver_have"] = "Установлено: {0}";
            ru["game_ver_need"] = "Нужно: {0}";
            ru["game_ver_missing"] = "нет";
            ru["game_update_btn"] = "Обнови игру";
            ru["game_update_need"] = "Обнови игру. Установлено: {0}. Нужно: {1}.";
            ru["err_forever_no_base"] = "В этой папке нет файлов Forever. Лаунчер больше не скачивает старый клиент.";
            // Retirement, home and launcher-update keys assigned in Russian directly, as in the
            // Ukrainian block, not picked up from the late English batch.
            ru["retirement_note"] = "Единственный мир — Forever x1. Выберите его папку, затем «Установить / Обновить» и «Играть».";
            ru["retirement_button"] = "Forever x1";
            ru["forever_worlds_intro"] = "Укажите отдельную папку Forever, нажмите «Установить / Обновить», затем «Играть». Вход — email и пароль с сайта.";
            ru["forever_worlds_offline"] = "Укажите отдельную папку Forever, нажмите «Установить / Обновить», затем «Играть». Вход — email и пароль с сайта.";
            ru["home_tab"] = "Главная";
            ru["home_missing"] = "Игра не установлена";
            ru["home_incomplete"] = "Игра установлена не полностью";
            ru["home_client_idle"] = "Выберите папку для установки или проверьте файлы существующего клиента.";
            ru["home_hero"] = "Классический Азерот. Новые приключения.";
            ru["home_steps"] = "Начало игры";
            ru["home_title_1"] = "Создайте аккаунт";
            ru["home_title_2"] = "Установите Forever";
            ru["home_title_3"] = "Войдите в мир";
            ru["home_detail_1"] = "Зарегистрируйтесь на сайте NorsaTra.";
            ru["home_detail_2"] = "Выберите папку игры и нажмите «Установить / Обновить» внизу.";
            ru["home_detail_3"] = "Нажмите «Играть» и войдите с email и паролем от сайта.";
            ru["home_folder"] = "Папка игры";
            ru["home_guide"] = "Руководство для новичков";
            ru["home_folder_hint"] = "Выберите папку для Forever.";
            ru["home_working"] = "Выполняется";
            // Takes the online count as {0}. With 57 it reads "57 онлайн".
            ru["home_online"] = "{0} онлайн";
            ru["home_status_unknown"] = "Статус недоступен";
            ru["status_forever_profile"] = "Проверяем версию Forever…";
            ru["err_forever_profile_unavailable"] = "Подписанный манифест Forever недоступен. Проверьте соединение и повторите попытку.";
            ru["forever_target_build"] = "ТРЕБУЕМЫЙ БИЛД";
            ru["launcher_update_link"] = "Доступен лаунчер {0}";
            ru["launcher_update_manual"] = "Ручная загрузка";
            ru["launcher_security_title"] = "Обновления и безопасность";
            ru["launcher_security_body"] = "Подписанные обновления устанавливаются после выхода из лаунчера. Если антивирус блокирует файл, оставьте защиту включённой и сообщите поддержке версию лаунчера и название обнаруженной угрозы. Открыть официальную страницу загрузки?";
            // Portuguese table seeded like the others. Like ru, it assigns no lang key.
            var pt = CloneI18n(en);
            pt["title"] = "Launcher NorsaTra";
            pt["client_path"] = "Pasta do jogo (Wow.exe ou pasta vazia para instalar)";
            pt["client_path_stock"] = "Pasta do cliente padrão (separada do HD)";
            pt["client_path_hd"] = "Pasta do cliente HD (separada do padrão)";
            pt["client_path_t12"] = "Pasta vazia ou uma pasta Forever já existente";
            pt["channel_t12"] = "Forever";
            pt["status_idle_t12"] = "Uma pasta vazia transfere o cliente completo do Forever e depois a atualização atual. Se o jogo já estiver na pasta, só vem a atualização.";
            pt["status_t12_ready"] = "Cliente Forever pronto. Entre com o mesmo e-mail e senha do site.";
            // Same "portal = {0}" form with one placeholder.
            pt["status_t12_realm_ok"] = "Forever portal = {0}. Iniciando WowB — login = e-mail e senha do site.";
            pt["status_t12_realm_offline"] = "Forever portal = {0}, mas o bnet :1119 não respondeu. Login = e-mail e senha do site.";
            pt["err_t12_no_exe"] = "O cliente Forever não terminou de baixar. Pressione Instalar / Atualizar de novo.";
            pt["err_t12_need_burralis"] = "Não foi possível gravar o hosts nem confiar no certificado Forever. Aceite o pedido do Windows e clique em Jogar de novo.";
            pt["err_t12_wow_not_started"] = "O WowB.exe não ficou aberto. Feche o jogo e clique em Jogar de novo.";
            // Same six placeholders in English order, with Portuguese labels.
            pt["worlds_realm_line"] = "{0}  ·  {1}  ·  {2}\n{3}\nJogadores reais: {4}\nPopulação do reino: {5}";
            pt["worlds_realm_line_total"] = "{0}  ·  {1}  ·  {2}\n{3}  ·  população {4}";
            pt["worlds_pick"] = "Abra Configurações, escolha um cliente e depois Jogar.";
            pt["status_online_short"] = "online";
            pt["status_offline_short"] = "offline";
            pt["status_maintenance_short"] = "Manutenção programada";
            pt["status_maintenance_queued"] = "Manutenção agendada";
            pt["status_preparing_short"] = "preparando";
            pt["channel_label"] = "Tipo de cliente";
            pt["channel_stock"] = "Padrão 3.3.5a (~23 GB CDN)";
            pt["channel_hd"] = "Modelos e texturas HD";
            pt["opt_worgoblin"] = "Raças Worgen / Goblin (~120 MB extra)";
            pt["status_worgoblin_dl"] = "Baixando o pacote Worgen/Goblin...";
            pt["status_worgoblin_install"] = "Instalando arquivos Worgen/Goblin...";
            pt["err_worgoblin_unpublished"] = "O pacote Worgen/Goblin ainda não está no manifesto assinado.";
            pt["btn_hd_torrent"] = "Página do torrent HD...";
            pt["btn_pause"] = "Pausar";
            pt["btn_resume"] = "Continuar";
            pt["status_paused"] = "Pausado";
            pt["status_resumed"] = "Retomado";
            pt["status_cancelled"] = "Download cancelado.";
            pt["status_aria2_setup"] = "Preparando o motor de torrent (aria2)...";
            pt["status_aria2_start"] = "Iniciando o motor de torrent...";
            pt["status_aria2_dl"] = "Baixando ferramenta: {0}";
            pt["status_torrent_meta"] = "Baixando metadados do torrent...";
            pt["status_torrent_meta_done"] = "Metadados OK — baixando os arquivos do cliente HD...";
            pt["status_torrent_dl"] = "Torrent: cliente HD";
            pt["status_torrent_verify"] = "A verificar os ficheiros que já estão no disco (a velocidade fica a 0)...";
            // The Portuguese torrent errors keep the rule of not deleting the client folder and
            // add no placeholders.
            pt["err_torrent_control"] = "A pasta do cliente já existe, mas o ficheiro de retoma desapareceu. Atualize o launcher e clique em Instalar / Atualizar outra vez. Os ficheiros são verificados no lugar. Não apague a pasta.";
            pt["err_torrent_meta"] = "O ficheiro torrent pequeno não terminou. Clique em Instalar / Atualizar outra vez. Não apague a pasta do cliente.";
            pt["err_torrent_rpc"] = "O motor local não aceitou o ficheiro torrent. Clique em Instalar / Atualizar outra vez. Não apague a pasta do cliente.";
            pt["err_torrent_no_wow"] = "O torrent terminou, mas o Wow.exe não foi encontrado na pasta.";
            pt["err_torrent_incomplete"] = "O download HD ainda está incompleto. Clique em Instalar / Atualizar e espere dezenas de GB. Não clique em Jogar cedo — um cliente pela metade diz que o jogo está corrompido.";
            pt["err_torrent_stalled"] = "O torrent travou (sem progresso por 15 minutos). Verifique a rede / Continuar ou Instalar de novo.";
            pt["err_http_timeout"] = "O download expirou. Verifique a conexão e tente Instalar de novo — o cliente HD tem dezenas de GB.";
            pt["err_http_interrupted"] = "A ligação caiu durante a descarga. Selecione Instalar / Atualizar para continuar. Se voltar a acontecer, envie a mensagem de erro ao suporte.";
            pt["status_net_retry"] = "A ligação caiu. A retomar o mesmo download ({0}) — não feche o launcher.";
            pt["browse"] = "Procurar...";
            pt["sync"] = "Instalar / Atualizar";
            pt["play"] = "Jogar";
            pt["status_idle"] = "Escolha um canal e uma pasta, Instalar/Atualizar e depois Jogar.";
            pt["status_idle_stock"] = "Canal padrão: instala/atualiza o cliente 3.3.5a da CDN na própria pasta.";
            pt["status_idle_hd"] = "Canal HD: Instalar/Atualizar baixa o cliente HD por torrent e depois aplica NorsaTra + addons.";
            pt["status_syncing"] = "Atualizando...";
            pt["status_client_ok"] = "Arquivos do jogo atualizados.";
            pt["status_forever_build"] = "A atualizar o Forever (cerca de 430 MB de ficheiros alterados) e depois os nossos ficheiros...";
            pt["status_forever_cdn"] = "A transferir o Forever a partir da CDN da Blizzard...";
            pt["err_forever_build"] = "A atualização do cliente Forever não coincidiu. Prime Instalar / Atualizar outra vez. Não apagues a pasta.";
            pt["err_forever_build_open"] = "Fecha o jogo Forever e depois prime Instalar / Atualizar para substituir o cliente.";
            pt["err_forever_disk"] = "Não há espaço livre suficiente para a atualização do Forever (cerca de 1.2 GB). Liberta espaço e prime Instalar / Atualizar outra vez. Não apagues a pasta do jogo.";
            pt["err_forever_old"] = "Esta pasta do Forever é antiga demais para a atualização pequena. Instala o cliente uma vez pelo launcher; as atualizações seguintes ficam pequenas.";
            pt["btn_forever_check"] = "Verificar cliente";
            pt["btn_forever_repair"] = "Reparar ficheiros";
            pt["status_forever_idx"] = "Ficheiros de índice danificados. A iniciar a reparação automática...";
            pt["err_forever_idx"] = "Os índices do cliente estão danificados. Prime Reparar ficheiros. Se não chegar, prime Instalar / Atualizar. Não apagues a pasta.";
            pt["forever_locale"] = "Idioma do cliente";
            pt["status_forever_check"] = "A verificar o cliente Forever com a CDN da Blizzard...";
            pt["status_forever_check_scan"] = "A verificar ficheiros do jogo {0}...";
            // Same indices {0}, {3} and {2} as English, so the four-argument requirement holds in
            // every language.
            pt["status_forever_check_done"] = "Verificação concluída. Ficheiros a mais removidos: {0}.\nFora desta atualização (mantidos): {3}. Transferidos: {2}.";
            pt["status_forever_check_ok"] = "Os ficheiros do cliente estão intactos. Clique em Jogar. O login é o mesmo e-mail e senha do site.";
            pt["err_forever_check_missing"] = "Instala primeiro o cliente Forever e depois corre a verificação. Ela repara uma pasta que já existe.";
            pt["err_forever_shared"] = "Estes ficheiros do jogo ainda são partilhados com outra pasta da Battle.net. A verificação não os altera, porque isso mudaria também o original. Copia o cliente como ficheiros normais, sem ligações físicas.";
            pt["status_client_file"] = "Arquivo do jogo {0}/{1}: {2}";
            pt["status_addon_dl"] = "Baixando addon: {0}";
            pt["status_dl_stats"] = "{0} / {1}  ·  {2}  ·  resta {3}";
            pt["status_dl_stats_no_eta"] = "{0} / {1}  ·  {2}";
            pt["eta_almost"] = "< 5s";
            pt["eta_sec"] = "~{0}s";
            pt["eta_min"] = "~{0} min";
            // The Portuguese ETA texts are identical to English. They are still assigned here so
            // the table is set explicitly for every key.
            pt["eta_hour"] = "~{0}h {1}m";
            pt["status_ready"] = "Pronto.";
            pt["status_clear_cache"] = "Limpando o cache do cliente...";
            pt["status_launching"] = "Iniciando WoW...";
            pt["status_launch_offline"] = "WoW iniciado (atualização pulada: {0})";
            pt["status_sync_after_play"] = "O jogo iniciou. Verificando atualizações em segundo plano...";
            pt["status_client_verify"] = "Verificando arquivos do jogo {0}/{1}...";
            pt["err_launch"] = "Não foi possível iniciar o Wow.exe: {0}";
            // As in Russian, the Portuguese block moves from portal to err_no_client without a
            // lang line.
            pt["portal"] = "Portal";
            pt["err_no_client"] = "Selecione a pasta do jogo (com Wow.exe ou vazia para instalar).";
            pt["err_no_exe"] = "Falta {0} após a atualização. O canal do cliente está incompleto ou ainda não foi publicado.";
            pt["err_manifest"] = "Não foi possível baixar ou verificar o manifesto de atualização.";
            pt["err_hash"] = "O hash do download não confere: {0}.";
            pt["err_sig"] = "A assinatura do manifesto é inválida. Atualização recusada.";
            pt["err_hd_need_client"] = "Cliente HD não encontrado. Use Instalar/Atualizar para baixar por torrent nesta pasta.";
            pt["err_hd_folder_looks_stock"] = "Esta pasta parece um cliente padrão (sem loginui.lua). Use uma pasta HD separada — não converta stock↔HD no mesmo lugar.";
            pt["err_stock_folder_looks_hd"] = "Esta pasta parece um cliente HD (tem loginui.lua). Mude para o canal HD ou escolha outra pasta padrão.";
            pt["ok_synced"] = "Cliente + addons atualizados. Realm: {0}.";
            pt["status_fly_patch"] = "Instalando o patch de voo do mundo antigo...";
            pt["update_available"] = "Atualização do launcher {0} disponível. Baixar?";
            pt["status_self_update"] = "Atualizando o launcher para {0}...";
            pt["status_self_restart"] = "Reiniciando o launcher {0}...";
            pt["err_self_update"] = "Falha na atualização automática do launcher: {0}";
            pt["status_hd_skip_stock"] = "Cliente padrão: realmlist.wtf gravado (sem loginui.lua HD).";
            pt["status_hd_skip_incomplete"] = "loginui HD incompleto — não alterado; realmlist.wtf gravado.";
            pt["no_credentials"] = "O login da conta fica no portal — este launcher nunca pede sua senha.";
            pt["tab_worlds"] = "MUNDOS";
            pt["tab_update"] = "ATUALIZAÇÕES";
            pt["tab_events"] = "EVENTOS";
            pt["tab_addons"] = "ADDONS";
            pt["tab_accounts"] = "CONTAS";
            pt["btn_settings"] = "Configurações";
            pt["online_fmt"] = "Forever  {0}";
            pt["online_unknown"] = "— online";
            pt["realm_offline"] = "Reino inacessível";
            pt["worlds_title"] = "REINO";
            pt["worlds_body"] = "{0}\nForever  ·  {1}\nJogadores reais: {2}\nPopulação do reino: {3}\nUptime: {4}\n\nAbra Configurações, escolha um cliente e depois Jogar.";
            pt["worlds_body_total"] = "{0}\nForever  ·  {1}\nPopulação do reino: {2}\nUptime: {3}\n\nAbra Configurações, escolha um cliente e depois Jogar.";
            pt["exp_wotlk"] = "Forever";
            pt["worlds_body_offline"] = "Não foi possível obter o pulso do reino.\nVocê ainda pode instalar o cliente e jogar quando o mundo estiver no ar.";
            pt["worlds_go"] = "Abrir configurações";
            pt["settings_title"] = "CONFIGURAÇÕES";
            pt["set_nav_launcher"] = "LAUNCHER";
            pt["set_nav_client"] = "CLIENTE";
            pt["set_nav_look"] = "APARÊNCIA";
            pt["set_nav_about"] = "SOBRE";
            pt["set_theme"] = "Tema";
            pt["theme_gold"] = "Ouro";
            pt["theme_frost"] = "Gelo";
            pt["theme_ember"] = "Brasa";
            pt["theme_fel"] = "Vil";
            pt["set_bg_pick"] = "Fundo";
            pt["bg_auto"] = "Automático";
            pt["bg_art_n"] = "Arte {0}";
            pt["set_start_tab"] = "Abrir em";
            pt["set_world_pref"] = "Mundo preferido";
            pt["pref_wotlk"] = "3.3.5a";
            pt["pref_hd"] = "HD";
            pt["pref_forever"] = "Forever";
            pt["set_autostart"] = "Iniciar com o Windows";
            pt["set_autostart_h"] = "Abre o NorsaTra quando você entra no Windows.";
            pt["set_solid"] = "Painéis sólidos";
            pt["set_solid_h"] = "Desliga o desfoque de vidro — os painéis ficam escuros e lisos.";
            pt["link_cabinet"] = "Conta";
            pt["link_discord"] = "Discord";
            pt["link_shop"] = "Loja";
            pt["worlds_hint"] = "Escolha um mundo e clique em Jogar. A borda dourada é o mundo que o launcher abre primeiro.";
            pt["worlds_loading"] = "Carregando o estado do reino…";
            pt["set_min_play"] = "Minimizar quando o jogo iniciar";
            pt["set_min_play_h"] = "Esconde a janela do launcher depois de clicar em Jogar.";
            pt["set_restore"] = "Restaurar quando o jogo fechar";
            pt["set_restore_h"] = "Traz o launcher de volta quando o Wow.exe fechar.";
            pt["set_tray"] = "Minimizar para a bandeja ao fechar";
            pt["set_tray_h"] = "O botão ✕ esconde na bandeja em vez de sair. Clique com o botão direito no ícone da bandeja para sair.";
            pt["set_clear_cache"] = "Limpar o cache do jogo antes de Jogar";
            // Escaped backslash kept, so the folder path shows the same as in the other languages.
            pt["set_clear_cache_h"] = "Limpa o cache velho de itens / missões / gossip de NPCs. Não apaga a pasta Cache\\WDB inteira (isso derrubava o Wow.exe no Jogar).";
            pt["set_hd_graphics"] = "Gráficos HD e Vulkan (DXVK + ReShade)";
            pt["set_hd_graphics_h"] = "Imagem mais fluida via Vulkan (DXVK). Desligado usa o DirectX 9 normal. Precisa de driver Vulkan.";
            pt["set_reshade"] = "Ativar efeitos ReShade";
            pt["set_reshade_h"] = "Desligado mantém o Vulkan sem o overlay ReShade. Desligue se Jogar cair com Error #132.";
            pt["set_fly_patch"] = "Patch de voo em Azeroth";
            pt["set_fly_patch_h"] = "Desligado por padrão. O voo nos Reinos do Leste e em Kalimdor liga só com este interruptor nas configurações do launcher. Ligado: o cliente mostra erros ao abrir. Inicie o jogo várias vezes — o erro deixa de aparecer. Desligado: o patch é removido e o cliente abre sem esses erros.";
            pt["status_fly_warn"] = "Patch de voo ligado. Se o cliente der erro ao abrir, inicie-o várias vezes até o erro parar.";
            pt["status_fly_removed"] = "Patch de voo removido. O cliente abre sem esses erros.";
            pt["status_fly_close_wow"] = "Feche o jogo e mude o patch de voo de novo.";
            pt["status_fly_next_on"] = "O patch de voo entra no próximo Jogar. Haverá erros no arranque até iniciar algumas vezes.";
            pt["status_fly_next_off"] = "O patch de voo sai no próximo Jogar.";
            pt["err_no_vulkan"] = "A sua placa de vídeo não suporta a API Vulkan. A iniciar no modo DX9 padrão.";
            pt["hd_crash_ask"] = "A pilha gráfica Vulkan falhou. Repor o DirectX 9 normal?";
            pt["set_bg_rotate"] = "Trocar o fundo a cada 45s";
            pt["set_bg_rotate_h"] = "Cicla a arte cinemática enquanto o launcher está aberto. Desligado mantém a imagem atual.";
            pt["set_open_data"] = "Abrir pasta de dados";
            // Same {0} version slot and \n\n layout as the other about texts.
            pt["set_about"] = "Launcher NorsaTra {0}\nForever x1\n\nO login fica no portal. Este app nunca pede senha.\n\nportal.example";
            pt["set_tray_open"] = "Abrir";
            pt["set_tray_exit"] = "Sair";
            pt["updates_title"] = "ATUALIZAÇÕES";
            pt["btn_all_updates"] = "Todas as atualizações ->";
            pt["btn_all_news"] = "Todas as notícias ->";
            pt["btn_read"] = "LER ->";
            pt["btn_close"] = "Fechar";
            pt["client_pick"] = "CLIENTE";
            pt["feed_empty_updates"] = "Não foi possível carregar o changelog. Abra a página de Atualizações no portal.";
            pt["feed_empty_news"] = "Não foi possível carregar as notícias. Abra a página de Notícias no portal.";
            pt["events_title"] = "EVENTOS";
            pt["events_body"] = "Notícias do reino pelo portal.";
            pt["btn_news"] = "Notícias";
            pt["btn_changelog"] = "Atualizações";
            pt["addons_title"] = "ADDONS";
            pt["addons_body"] = "Addons obrigatórios do NorsaTra mais o que já estiver em Interface\\AddOns.";
            pt["addons_open"] = "Abrir pasta";
            pt["addons_refresh"] = "Atualizar lista";
            pt["addons_path"] = "Interface/AddOns";
            pt["addons_path_empty"] = "Escolha a pasta do cliente em Configurações primeiro.";
            pt["addons_path_missing_exe"] = "A pasta do jogo já está escolhida. O launcher não encontra Wow.exe nela, por isso os addons não têm onde instalar.";
            pt["addons_catalog_empty"] = "Não foi possível carregar o catálogo 3.3.5a. Verifique o portal e clique em Atualizar.";
            pt["addons_cf_count"] = "CurseForge 3.3.5 · {0} addons";
            pt["addons_gh_count"] = "Catálogo reserva (GitHub)";
            pt["addons_search"] = "Buscar no CurseForge 3.3.5…";
            pt["addons_title_forever"] = "ADDONS FOREVER";
            pt["addons_cf_count_forever"] = "CurseForge Forever · {0} addons";
            pt["addons_search_forever"] = "Buscar no CurseForge Forever…";
            pt["addons_catalog_empty_forever"] = "Não foi possível carregar o catálogo Forever. Verifique o portal e atualize.";
            pt["addons_loading_forever"] = "A carregar o catálogo CurseForge Forever…";
            pt["err_disk_forever"] = "Não há espaço livre suficiente para o cliente Forever (cerca de 90 GB). Este disco tem {0} GB livres. Liberte espaço e prima Instalar outra vez.";
            pt["status_disk_check"] = "A verificar o espaço livre no disco…";
            pt["addons_loading"] = "Carregando catálogo CurseForge 3.3.5…";
            pt["addons_more"] = "Mostrar mais ({0} de {1})";
            pt["addons_cat_empty"] = "Nada nesta categoria entre os addons carregados. Limpe o filtro ou busque pelo nome.";
            pt["addon_missing"] = "Não instalado";
            pt["addon_installed"] = "Instalado";
            pt["addon_update"] = "Atualizar";
            pt["addon_update_available"] = "Atualização disponível";
            pt["addons_sort_all"] = "Todos";
            pt["addons_sort_updates"] = "Atualizações";
            pt["addons_counts"] = "Instalados {0} · Atualizações {1}";
            pt["addons_filter_empty"] = "Nada corresponde a este filtro.";
            pt["addon_install"] = "Instalar";
            pt["addon_installing"] = "Instalando...";
            pt["addon_remove"] = "Remover";
            pt["addon_err_empty"] = "O zip não continha uma pasta de addon 3.3.5a.";
            pt["addon_err_notzip"] = "O download não era um zip (o site devolveu uma página de erro). Tente de novo.";
            pt["addon_cat_all"] = "Todas as categorias";
            pt["addon_cat_ui"] = "Interface";
            pt["addon_cat_raid"] = "Raide / cura";
            pt["addon_cat_combat"] = "Combate";
            pt["addon_cat_quest"] = "Missões";
            pt["addon_cat_bags"] = "Bolsas / CL";
            pt["addon_cat_map"] = "Mapa";
            pt["addon_cat_class"] = "Classe";
            pt["addon_cat_quality"] = "Qualidade de vida";
            pt["addon_cat_chat"] = "Chat";
            pt["addon_cat_bots"] = "Bots";
            pt["addon_cat_tmog"] = "Transmog";
            pt["addon_cat_ah"] = "Leilão";
            pt["addon_cat_other"] = "Jogador";
            pt["accounts_title"] = "CONTA DO PORTAL";
            pt["accounts_body"] = "Não há contas vinculadas no launcher — e nunca haverá campo de senha aqui.\n\nCadastro, login, loja e voto ficam no portal NorsaTra. Depois inicie o Wow em Jogar.";
            pt["btn_login"] = "ENTRAR";
            pt["btn_register"] = "Cadastrar";
            pt["play_ingame"] = "No jogo";
            pt["game_running"] = "●  JOGO ABERTO    Feche o jogo pelo menu dentro do WoW.";
            pt["game_ready"] = "Pronto para jogar";
            pt["game_ver_have"] = "Instalado: {0}";
            pt["game_ver_need"] = "Necessário: {0}";
            pt["game_ver_missing"] = "não instalado";
            pt["game_update_btn"] = "Atualiza o jogo";
            pt["game_update_need"] = "Atualiza o jogo. Instalado: {0}. Necessário: {1}.";
            pt["err_forever_no_base"] = "Esta pasta não tem ficheiros do Forever. O launcher já não transfere o cliente antigo.";
            // Portuguese retirement, home and launcher-update texts, assigned directly like the
            // Ukrainian and Russian ones.
            pt["retirement_note"] = "O único mundo é o Forever x1. Escolha a pasta dele, depois Instalar / Atualizar e Jogar.";
            pt["retirement_button"] = "Forever x1";
            pt["forever_worlds_intro"] = "Escolha uma pasta separada para o Forever, clique em Instalar / Atualizar e depois Jogar. Entre com o e-mail e a senha do site.";
            pt["forever_worlds_offline"] = "Escolha uma pasta separada para o Forever, clique em Instalar / Atualizar e depois Jogar. Entre com o e-mail e a senha do site.";
            pt["home_tab"] = "Início";
            pt["home_missing"] = "Jogo não instalado";
            pt["home_incomplete"] = "Instalação do jogo incompleta";
            pt["home_client_idle"] = "Escolha uma pasta para instalar o Forever ou verifique os ficheiros existentes.";
            pt["home_hero"] = "Azeroth clássico. Novas aventuras.";
            pt["home_steps"] = "Comece a jogar";
            pt["home_title_1"] = "Crie uma conta";
            pt["home_title_2"] = "Instale o Forever";
            pt["home_title_3"] = "Entre no mundo";
            pt["home_detail_1"] = "Registe-se no site NorsaTra.";
            pt["home_detail_2"] = "Escolha a pasta do jogo e clique em Instalar / Atualizar.";
            pt["home_detail_3"] = "Clique em Jogar e entre com o e-mail e a senha do site.";
            pt["home_folder"] = "Pasta do jogo";
            pt["home_guide"] = "Guia para começar";
            pt["home_folder_hint"] = "Escolha uma pasta para o Forever.";
            pt["home_working"] = "Em andamento";
            // Takes the online count as {0}. With 57 it reads "57 online", the same as English.
            pt["home_online"] = "{0} online";
            pt["home_status_unknown"] = "Estado indisponível";
            pt["status_forever_profile"] = "A verificar a versão do Forever…";
            pt["err_forever_profile_unavailable"] = "O manifesto assinado do Forever não está disponível. Verifique a ligação e tente novamente.";
            pt["forever_target_build"] = "VERSÃO NECESSÁRIA";
            pt["launcher_update_link"] = "Launcher {0} disponível";
            pt["launcher_update_manual"] = "Descarga manual";
            pt["launcher_security_title"] = "Atualizações e segurança";
            pt["launcher_security_body"] = "As atualizações assinadas são instaladas ao sair do launcher. Se o antivírus bloquear um ficheiro, mantenha a proteção ativa e informe o suporte da versão do launcher e do nome da deteção. Abrir a página oficial de descarga?";
            // Late English batch, assigned after all three CloneI18n calls. Every key here except
            // the stat_ keys also has its own Ukrainian, Russian and Portuguese assignment above,
            // so each language has its own text for them.
            en["retirement_note"] = "Forever x1 is the only world. Choose its folder, then Install / Update and Play.";
            en["retirement_button"] = "Forever x1";
            en["forever_worlds_intro"] = "Choose a separate Forever folder, press Install / Update, then Play. Login with your website email and password.";
            en["forever_worlds_offline"] = "Choose a separate Forever folder, press Install / Update, then Play. Login with your website email and password.";
            // Home view texts: tab caption, install-state headings, a hero line and three numbered
            // steps, each with a title and a detail sentence.
            en["home_tab"] = "Home";
            en["home_missing"] = "Game not installed";
            en["home_incomplete"] = "Game installation incomplete";
            en["home_client_idle"] = "Choose a folder to install Forever, or check the files of an existing installation.";
            en["home_hero"] = "Classic Azeroth. New adventures.";
            en["home_steps"] = "Get started";
            en["home_title_1"] = "Create an account";
            en["home_title_2"] = "Set up Forever";
            en["home_title_3"] = "Enter the world";
            en["home_detail_1"] = "Register on the NorsaTra website.";
            en["home_detail_2"] = "Choose a game folder, then use Install / Update below.";
            en["home_detail_3"] = "Click Play and sign in with your website email and password.";
            en["home_folder"] = "Game folder";
            en["home_guide"] = "Getting started guide";
            en["home_folder_hint"] = "Choose a folder for Forever.";
            en["home_working"] = "In progress";
            // Takes the online count as {0}. With 57 it reads "57 online".
            en["home_online"] = "{0} online";
            // Fallback home status text with no placeholder, used in place of home_online when
            // there is no count.
            en["home_status_unknown"] = "Status unavailable";
            // The stat_ keys are assigned only in the English table. No language block sets them:
            // uk, ru and pt take theirs from the embedded i18n.json (MergeI18nJson).
            en["stat_alliance"] = "Alliance online";
            en["stat_horde"] = "Horde online";
            en["stat_uptime"] = "Since restart";
            en["stat_fixes"] = "Published fixes";
            // Three duration formats from longest to shortest. stat_days with 2, 5 and 30 gives
            // "2d 5h 30m", stat_hours with 5 and 30 gives "5h 30m", and stat_minutes with 30 gives
            // "30m".
            en["stat_days"] = "{0}d {1}h {2}m";
            en["stat_hours"] = "{0}h {1}m";
            en["stat_minutes"] = "{0}m";
            // English versions of the Forever version-check texts. They are assigned after the
            // clones like the rest of this batch, and each translation sets its own values.
            en["status_forever_profile"] = "Checking the Forever version…";
            en["err_forever_profile_unavailable"] = "The signed Forever version is unavailable. Check your connection and try again.";
            en["forever_target_build"] = "REQUIRED BUILD";
            // launcher_update_link takes the version as {0}. With V it reads "Launcher V
            // available".
            en["launcher_update_link"] = "Launcher {0} available";
            en["launcher_update_manual"] = "Manual launcher download";
            en["launcher_security_title"] = "Updates and security";
            // Security notice phrased as a yes/no question, with no placeholders.
            en["launcher_security_body"] = "Signed launcher updates install when you exit the launcher. If antivirus blocks a download, keep protection enabled and send support the launcher version and detection name. Open the official download page?";
            // Collection initializer calling Add four times with distinct keys, so it cannot throw
            // for a duplicate. The dictionaries are placed as they are, and e includes the late
            // English batch.
            return new Dictionary<string, Dictionary<string, string>> { { "en", en }, { "uk", uk }, { "ru", ru }, { "pt", pt } };
        }
    }
}

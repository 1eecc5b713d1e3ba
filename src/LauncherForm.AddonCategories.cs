/*
 * Resolves the active addons folder and fills the addon category filter from the catalog. The
 * combo items and AddonCatIds stay index-aligned, with index 0 meaning all categories, so a
 * selection maps back to a category id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// On T12 the folder lies under the forever client directory; other channels use the active
        /// root. An empty result means unresolved, which RefreshAddonList shows as a path message.
        /// </summary>
        private string ActiveAddonsDir()
        {
            if (Channel == ChannelT12)
            {
                string clientDir = ForeverClientDirForAddons();
                if (!String.IsNullOrEmpty(clientDir))
                    return Path.Combine(clientDir, "Interface", "AddOns");
                return "";
            }
            string root = "";
            try { root = ResolveActiveWowRoot(); }
            catch { }
            if (String.IsNullOrEmpty(root)) return "";
            return Path.Combine(root, "Interface", "AddOns");
        }

        /// <summary>
        /// The current selection is read before clearing so it can be restored by id. If that id no
        /// longer exists, the selection falls back to All. SuppressCatFill is raised for the
        /// rebuild. Categories with an id of 1 or lower are skipped.
        /// </summary>
        private void FillAddonCatCombo()
        {
            if (CmbAddonCat == null) return;
            int pick = SelectedAddonCategoryId();
            SuppressCatFill = true;
            CmbAddonCat.Items.Clear();
            if (AddonCatIds == null) AddonCatIds = new List<int>();
            AddonCatIds.Clear();
            CmbAddonCat.Items.Add(T["addon_cat_all"]);
            AddonCatIds.Add(0);
            int sel = 0;
            if (CatalogCategories != null)
            {
                for (int i = 0; i < CatalogCategories.Count; i++)
                {
                    CatalogCategory c = CatalogCategories[i];
                    if (c == null || c.Id <= 1) continue;
                    string name = !String.IsNullOrEmpty(c.Name) ? c.Name : c.Slug;
                    CmbAddonCat.Items.Add(name ?? "");
                    AddonCatIds.Add(c.Id);
                    if (pick > 0 && c.Id == pick)
                        sel = CmbAddonCat.Items.Count - 1;
                }
            }
            CmbAddonCat.SelectedIndex = sel;
            SuppressCatFill = false;
        }

        /// <summary>
        /// Index 0, no selection, and out-of-range indices all map to 0, the all-categories id.
        /// </summary>
        private int SelectedAddonCategoryId()
        {
            if (CmbAddonCat == null || AddonCatIds == null) return 0;
            int idx = CmbAddonCat.SelectedIndex;
            if (idx > 0 && idx < AddonCatIds.Count) return AddonCatIds[idx];
            return 0;
        }

        /// <summary>
        /// Prefers the display name, then the raw category, then the localized Other label. A null
        /// item also gives Other.
        /// </summary>
        private string AddonCatLabel(CatalogAddon it)
        {
            if (it == null) return T["addon_cat_other"];
            if (!String.IsNullOrEmpty(it.CategoryName)) return it.CategoryName;
            if (!String.IsNullOrEmpty(it.Category)) return it.Category;
            return T["addon_cat_other"];
        }

        private void FetchAddonCatalog()
        {
            FetchAddonCatalog(false);
        }
    }
}

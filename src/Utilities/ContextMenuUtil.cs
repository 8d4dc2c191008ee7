/*
 * Static page event handlers that reshape the current right-click context menu for web parts
 * editing. They locate the web parts edit item by the ContextMenuPostBackHandler prefix, then
 * disable it, split it into page and dynamic web parts entries, or flag it when a newer version
 * exists. Others add save, publish and cancel postback items, drop the publish item, or add a
 * versions submenu linking to each version. Two handlers detach from Load or LoadComplete on first
 * run, so their change happens once per page.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Personalization;
using EPiServer.Web;
using EPiServer.Web.PageExtensions;
using Dorvatix.WebParts.Providers.PlugIn;
using Dorvatix.WebParts.Providers.WebControls.WebParts;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Dorvatix.WebParts.Providers.Utilities
{
    class ContextMenuUtil
    {
        private static readonly string VERSIONS_CONTEXT_MENU_ROOT = "VERSIONS_ROOT";
        private static readonly string CONTEXT_MENU_EDIT_IMAGE = "EditMode.gif";
        private static readonly string CONTEXT_MENU_PUBLISH_IMAGE = "SavePublish.gif";
        private static readonly string CONTEXT_MENU_SAVE_IMAGE = "Save.gif";
        private static readonly string CONTEXT_MENU_CANCEL_IMAGE = "Cancel.gif";
        private static readonly string CONTEXT_MENU_NO_IMAGE = "Clear.gif";
        private static readonly string CONTEXT_MENU_LANGUGE_IMAGE = "LanguageProperty.gif";
        private static readonly string CONTEXT_MENU_DYNAMIC_PROPERY_IMAGE = "Property.gif";

        public static void DisableItems(object sender, EventArgs e)
        {
            // The sender is cast to PageBase; the language check below needs its current page.
            var currentPage = (sender as PageBase).CurrentPage;
            RightClickMenuItem editWebParts = ContextMenu.Current.Menu.Items[ContextMenuPostBackHandler.EPICODE_WEBPARTS_CORE_MENU_PREFIX + "webPartsEditView"];
            if (editWebParts != null)
            {
                // Only non-master language branches are affected. There, a storage property that
                // is not language specific cannot be edited per language, so the item is disabled
                // and given a tooltip and a language icon.
                if (currentPage.IsMasterLanguageBranch == false)
                {
                    var webPartsProperty = currentPage.Property[EPiServerUtil.WEBPART_STORAGE_PROPERTY_NAME];

                    if (editWebParts != null && webPartsProperty != null && webPartsProperty.IsLanguageSpecific == false)
                    {
                        editWebParts.EnabledScript = "false";
                        editWebParts.Caption = string.Format("<span title='{0}'>{1}</span>", EPiServerUtil.TranslateFallback("/webpartspageversionprovider/propertynotlanguagespecific", "Web parts are not editable in this language"), editWebParts.Caption);
                        editWebParts.ImageUrl = ThemeUtility.GetImageThemeUrl(sender as Page, "Tools/" + CONTEXT_MENU_LANGUGE_IMAGE);
                    }
                }
            }
        }

        public static void EnableEditDynamicWebParts(object sender, EventArgs e)
        {
            Page page = sender as Page;
            WebPartManager webPartManager = WebPartManager.GetCurrentWebPartManager(page);

            // Nothing changes unless a web part manager exists and is in browse display mode.
            if (webPartManager == null || webPartManager.DisplayMode != WebPartManager.BrowseDisplayMode)
                return;

            ContextMenu cm = ContextMenu.Current;
            RightClickMenuItem editWebParts = ContextMenu.Current.Menu.Items[ContextMenuPostBackHandler.EPICODE_WEBPARTS_CORE_MENU_PREFIX + "webPartsEditView"];
            if (editWebParts != null)
            {
                // The postback argument is the EditDynamicPropertyWebParts verb name, so
                // ContextMenuPostBackHandler can tell this action apart.
                string dynamicVerb = page.ClientScript.GetPostBackEventReference(page, ContextMenuPostBackHandler.PostBackVerbs.EditDynamicPropertyWebParts.ToString());
                string editDynamicWebPartsText = EPiServerUtil.TranslateFallback("/webpartspageversionprovider/editdynamicwebparts", "Edit Dynamic Web Parts");
                string editWebPartsText = EPiServerUtil.TranslateFallback("/webpartspageversionprovider/epidpageparts", "Edit Page's Web Parts");

                RightClickMenuItem editDynamicWebPartsMenuItem = cm.CreateMenuItem(editDynamicWebPartsText, null, dynamicVerb, "true", CONTEXT_MENU_DYNAMIC_PROPERY_IMAGE, RightClickMode.GroupRoot);
                // The static entry copies the original item's script, enabled script and mode, so
                // the old action stays reachable as the first submenu entry after the original's
                // script is cleared.
                RightClickMenuItem editWebPartsMenuItem = cm.CreateMenuItem(editWebPartsText, null, editWebParts.Javascript, editWebParts.EnabledScript, CONTEXT_MENU_EDIT_IMAGE, editWebParts.Mode);

                // The original item becomes a submenu parent with no click script of its own, so
                // it only opens the two entries.
                editWebParts.SubMenu = new RightClickMenu();
                editWebParts.Javascript = null;
                editWebParts.SubMenu.Add("editStatic", editWebPartsMenuItem);
                editWebParts.SubMenu.Add("editDynamic", editDynamicWebPartsMenuItem);
            }
        }

        public static void RemoveEpicodePublishItem(object sender, EventArgs e)
        {
            (sender as Page).LoadComplete -= RemoveEpicodePublishItem;
            // The handler was unsubscribed just above, so the publish item is removed only on the
            // first LoadComplete.
            ContextMenu cm = ContextMenu.Current;
            cm.Menu.Items.Remove(ContextMenuPostBackHandler.EPICODE_WEBPARTS_CORE_MENU_PREFIX + "webPartsPagePublish");
        }

        public static void AddWebPartsDirtyActions(object sender, EventArgs e)
        {
            (sender as Page).Load -= AddWebPartsDirtyActions;
            ContextMenu cm = ContextMenu.Current;

            // Each item is keyed by an underscore plus the verb name and posts back the verb's
            // event name; the separator follows the three items.
            AddMenuItem("/button/save", ContextMenuPostBackHandler.PostBackVerbs.Save, CONTEXT_MENU_SAVE_IMAGE);
            AddMenuItem("/button/saveandpublish", ContextMenuPostBackHandler.PostBackVerbs.SaveAndPublish, CONTEXT_MENU_PUBLISH_IMAGE);
            AddMenuItem("/button/cancel", ContextMenuPostBackHandler.PostBackVerbs.Cancel, CONTEXT_MENU_CANCEL_IMAGE);

            cm.Menu.AddSeparator();
        }

        public static void AddVersionsSubMenu(object sender, EventArgs e)
        {
            var page = sender as PageBase;
            var cp = page.CurrentPage;
            // Versions are listed for this page in its current language; with fewer than two there
            // is nothing to switch between, so no submenu is added.
            var versions = DataFactory.Instance.ListVersions(cp.PageLink, cp.LanguageBranch);
            if (versions.Count < 2)
                return;

            var versionMenuItem = ContextMenu.Current.CreateMenuItem(EPiServerUtil.Translate("/edit/editpanel/tabversionlist/displayname"), null, null, "true", "", RightClickMode.Group);
            versionMenuItem.SubMenu = new RightClickMenu();
            ContextMenu.Current.Menu.Items.Add(VERSIONS_CONTEXT_MENU_ROOT, versionMenuItem);
            UrlBuilder url = new UrlBuilder(page.Request.RawUrl);

            var versionCount = 0;
            var unpublishedVersionCount = 0;

            foreach (PageVersion version in versions)
            {
                versionCount++;
                var status = EPiServerUtil.Translate("/versionstatus/" + version.Status.ToString());
                // Checked-in versions are counted for the caption suffix; for example, three of
                // them append " (3)" to the submenu caption.
                if (version.Status == VersionStatus.CheckedIn)
                    unpublishedVersionCount++;
                var imageFile = CONTEXT_MENU_NO_IMAGE;
                var tagType = "span";
                // The UrlBuilder is shared across iterations, so id and idkeep are set again each
                // time; the published version removes them and links to the plain page URL.
                url.QueryCollection["idkeep"] = "true";
                url.QueryCollection["id"] = version.ID.ToString();

                // The version being viewed is bold with the edit icon: the one whose WorkID
                // matches the page link, or the published one when the link's WorkID is 0. A
                // published version then switches to the publish icon.
                if (cp.PageLink.WorkID == version.ID.WorkID || (cp.PageLink.WorkID == 0 && version.Status == VersionStatus.Published))
                {
                    tagType = "b";
                    imageFile = CONTEXT_MENU_EDIT_IMAGE;
                }

                if (version.Status == VersionStatus.Published)
                {
                    imageFile = CONTEXT_MENU_PUBLISH_IMAGE;
                    url.QueryCollection.Remove("idkeep");
                    url.QueryCollection.Remove("id");
                }

                // The tooltip puts an encoded CRLF between the saved time and the saved-by name;
                // the name is attribute-encoded.
                var savedText = string.Format("{0}:{1}&#xD;&#xA;{2}:{3}",
                    EPiServerUtil.TranslateFallback("/edit/editversionlist/columnheadingdatesaved", "Saved"), version.Saved.ToString(),
                    EPiServerUtil.TranslateFallback("/edit/editversionlist/columnheadingsavedby", "Saved"), HttpUtility.HtmlAttributeEncode(version.SavedBy));

                var caption = string.Format("<{0} title='{1}' style='display:block;white-space:nowrap;'>{2}</{0}>", tagType, savedText, status);
                var menuItem = new RightClickMenuItem(caption, url.ToString(), null, "true", ContextMenu.Current.ImagePath + imageFile, RightClickMode.Group);
                versionMenuItem.SubMenu.Add("", menuItem);
            }

            if (unpublishedVersionCount > 0)
                versionMenuItem.Caption += string.Format(" ({0})", unpublishedVersionCount);
        }

        public static void CreateNewerVersionExistsWarning(object sender, EventArgs e)
        {
            ContextMenu cm = ContextMenu.Current;
            RightClickMenuItem editWebParts = cm.Menu.Items[ContextMenuPostBackHandler.EPICODE_WEBPARTS_CORE_MENU_PREFIX + "webPartsEditView"];
            if (editWebParts == null)
                return;

            var page = (sender as PageBase).CurrentPage;
            var versions = DataFactory.Instance.ListVersions(page.PageLink, page.LanguageBranch);
            // Without a published version there is no baseline, so no warning is added.
            var publishedVersion = versions.Find(version => version.Status == VersionStatus.Published);
            if (publishedVersion == null)
                return;

            // The baseline is the viewed WorkID when the link has one, otherwise the published
            // version's. For example, viewing WorkID 5 while WorkID 7 exists triggers the warning.
            var workId = publishedVersion.ID.WorkID;

            if (page.PageLink.WorkID > 0)
                workId = page.PageLink.WorkID;

            foreach (PageVersion version in versions)
            {
                if (version.ID.WorkID > workId)
                {
                    var warningMessage = EPiServerUtil.TranslateFallback("/webpartspageversionprovider/newerversionexists", "A newer version of this page exists!\\r\\nYou should consider selecting newer version from version list in the context menu.\\r\\nDo you still want to edit web parts on this version?");
                    // The literal \r\n sequences become encoded CRLFs in the tooltip, but stay as
                    // JavaScript escapes in the confirm text below.
                    editWebParts.Caption = string.Format("<i title='{0}'>{1}</i>", warningMessage.Replace("\\r\\n", "&#xD;&#xA;"), editWebParts.Caption);
                    // When the setting is on, the original edit script runs only after the user
                    // confirms.
                    if (WebPartsProvidersSettings.Instance.UseOlderVersionWarning)
                        editWebParts.Javascript = "if(confirm('" + warningMessage + "')){" + editWebParts.Javascript + "}";
                    // One newer version is enough; breaking stops the caption from being wrapped
                    // again.
                    break;
                }
            }
        }

        private static void AddMenuItem(string captionPath, ContextMenuPostBackHandler.PostBackVerbs verb, string imageFile)
        {
            // The current HTTP handler is assumed to be a Page, because the postback reference is
            // built from it.
            var page = HttpContext.Current.Handler as Page;
            var contextMenu = ContextMenu.Current;

            contextMenu.Menu.Add("_" + verb.ToString(), contextMenu.CreateMenuItem(EPiServerUtil.Translate(captionPath), null, page.ClientScript.GetPostBackEventReference(page, ContextMenuPostBackHandler.GetPostbackEventName(verb)), "true", imageFile, RightClickMode.GroupRoot));
        }
    }
}

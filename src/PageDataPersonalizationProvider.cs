/*
 * Stores web part personalization for pages built on the CMS page base class. User-scope data, and
 * all data for plain ASP.NET pages, goes to the SQL base provider under a path rebuilt from the
 * page ID plus optional template and language parts. Shared changes are written to CacheBlob, and
 * the page is reloaded by a redirect that carries the web part display mode in a short-lived
 * cookie, which InitComplete reads back. Loading prefers cached edits for users allowed to edit
 * shared parts, then the page's stored shared state, then SQL data; an optional fallback provider
 * fills blobs still null. The provider's own Load, LoadComplete and InitComplete handlers detach
 * themselves when they run.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;
using Dorvatix.WebParts.Providers.Legacy;
using EPiServer.Web.PageExtensions;
using Dorvatix.WebParts.Providers.PlugIn;
using Dorvatix.WebParts.Providers.Proxy;
using Dorvatix.WebParts.Providers.Utilities;
using Dorvatix.WebParts.Providers.WebControls.WebParts;
using log4net;

namespace Dorvatix.WebParts.Providers
{
    internal class PageDataPersonalizationProvider : SqlPersonalizationProvider
    {
        /// <summary>
        /// Carries the display mode name across the redirect. ReloadPageMaintainWpmDisplayMode
        /// writes it, and SetWpmDisplayModeOnRedirect reads it and expires it.
        /// </summary>
        private const string CookieDisplayModeName = "__WebPartManager.DisplayMode";
        private static readonly ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both fields are static, so the fallback name from the last Initialize call applies to
        /// every instance.
        /// </summary>
        private static string _fallbackProviderName;
        private static PersonalizationProvider _fallbackProvider;

        public PersonalizationProvider FallbackProvider
        {
            get
            {
                if (string.IsNullOrEmpty(_fallbackProviderName))
                {
                    return null;
                }

                // The provider is looked up on every read, so a missing provider throws each time.
                // An empty name means there is no fallback.
                _fallbackProvider = PersonalizationAdministration.Providers[_fallbackProviderName];
                if (_fallbackProvider == null)
                {
                    throw new ProviderException(
                        string.Format("Provider \"{0}\" defined in fallbackProviderName was not found", _fallbackProviderName));
                }

                return _fallbackProvider;
            }
        }

        public override void Initialize(string name, NameValueCollection configSettings)
        {
            // The base provider rejects attributes it does not recognize, so this custom setting
            // is removed before base.Initialize.
            _fallbackProviderName = configSettings["fallbackProviderName"];
            if (!string.IsNullOrEmpty(_fallbackProviderName))
            {
                configSettings.Remove("fallbackProviderName");
            }

            base.Initialize(name, configSettings);
        }

        protected override void ResetPersonalizationBlob(WebPartManager webPartManager, string path, string userName)
        {
            // The path is rewritten before the branch so that user-scope resets use the same key
            // as saves.
            path = ReformatPath(path, webPartManager);
            
            // Only shared-scope resets on CMS pages are handled here. The cached edits are dropped
            // and the page is reloaded, while the stored data is left as it is.
            if (!string.IsNullOrEmpty(userName) || !(webPartManager.Page is PageBase))
            {
                base.ResetPersonalizationBlob(webPartManager, path, userName);
                return;
            }

            // cancel clears local data
            CacheBlob.ClearDataBlob(webPartManager);
            // The reload follows the clearing so the next request loads without the cached edits.
            ReloadPageMaintainWpmDisplayMode(webPartManager);
        }

        protected override void LoadPersonalizationBlobs(WebPartManager webPartManager, string path, string userName, ref byte[] sharedDataBlob, ref byte[] userDataBlob)
        {
            // The handler is attached on every load, including plain pages. It only runs the
            // anonymous orphan check and then detaches.
            webPartManager.Page.Load += Page_Load;

            if (!(webPartManager.Page is PageBase))
            {
                // raw aspx? do nothing
                base.LoadPersonalizationBlobs(webPartManager, path, userName, ref sharedDataBlob, ref userDataBlob);
                return;
            }

            // Computed once and used twice: to restore the display mode after a redirect, and to
            // decide whether cached edits may replace stored data.
            bool sharedCapability = CanUserEditSharedParts(webPartManager);
            
            if(sharedCapability)
            {
                MaintainWpmDisplayModeOnReload(webPartManager);
            }

            // The page is fetched by link from the data factory. Without read access the blobs
            // stay as they were passed in, and neither the fallback nor the cache is consulted.
            PageData page = DataFactory.Instance.GetPage(((PageBase)webPartManager.Page).CurrentPageLink);
            if (!page.ACL.QueryDistinctAccess(AccessLevel.Read))
            {
                return;
            }

            BlobPersonalizationStateHelper sharedState = page.GetSharedPersonalizationState();
            // User-scope requests, and pages with no stored shared state, read from SQL under the
            // reformatted path. The shared blob then goes through the legacy property repair,
            // which returns null when the blob has no manager record.
            if (sharedState == null || !string.IsNullOrEmpty(userName))
            {
                // load prouduction or creator data for user
                base.LoadPersonalizationBlobs(webPartManager, ReformatPath(path, webPartManager), userName, ref sharedDataBlob, ref userDataBlob);
                sharedDataBlob = LegacyBlobHelper.RestorePropertyDataObjects(sharedDataBlob);
            }

            if (FallbackProvider != null)
            {
                // LoadPersonalizationBlobs is protected, so it is called by reflection. The ref
                // arguments come back in args, and only blobs that are still null take the
                // fallback's values. The fallback receives the original path, not the reformatted
                // one.
                var loadMethod = FallbackProvider.GetType().GetMethod("LoadPersonalizationBlobs", BindingFlags.NonPublic | BindingFlags.Instance);
                object[] args = { webPartManager, path, userName, sharedDataBlob, userDataBlob };
                loadMethod.Invoke(FallbackProvider, args);
                if (sharedDataBlob == null)
                {
                    sharedDataBlob = args[3] as byte[];
                }
                if (userDataBlob == null)
                {
                    userDataBlob = args[4] as byte[];
                }
            }

            // Cached edits apply only to users who may edit shared parts while the context menu is
            // enabled. The LoadComplete handler is attached for them even when nothing is cached.
            if (sharedCapability && ContextMenu.Current != null && ContextMenu.Current.IsMenuEnabled)
            {
                webPartManager.Page.LoadComplete += Page_LoadComplete;

                // check if there're any changes in cache to replace db-blob
                if (CacheBlob.HasData(webPartManager))
                {
                    webPartManager.Page.LoadComplete += ContextMenuUtil.RemoveEpicodePublishItem;

                    // Cached data replaces the shared blob, and the early return below keeps the
                    // page's stored state from overwriting it.
                    sharedDataBlob = CacheBlob.GetDataBlob(webPartManager);
                    webPartManager.Page.Load += ContextMenuUtil.AddWebPartsDirtyActions;

                    // add popup that shows that non saved data is being used
                    // this message wont be shown when personalization has been wrongly saved
                    // to the episerver API, e.g. when using property.Save
                    InfoBox.CreateInfoBox(webPartManager, sharedState == null ? 
                        EPiServerUtil.TranslateFallback("/webpartspageversionprovider/webpartsnotsavedinepiserver", "Web part changes are not saved!")
                        :
                        // load not saved version from cache (this can happen when the administrator is editing Web Parts while another administrator has published a new version since the changes were done)
                        EPiServerUtil.TranslateFallback("/webpartspageversionprovider/readfromintermediatestorage", "Web part changes are not saved!"));
                    return;
                }
            }

            // Stored shared state overrides whatever the SQL or fallback step put in
            // sharedDataBlob, but never overrides cached edits, which returned earlier.
            if (sharedState != null)
            {
                sharedDataBlob = sharedState.SerializeData();
            }
        }

        protected override void SavePersonalizationBlob(WebPartManager webPartManager, string path, string userName, byte[] dataBlob)
        {
            // Plain pages save through SQL with the path unchanged.
            if (!(webPartManager.Page is PageBase))
            {
                // raw aspx? do nothing
                base.SavePersonalizationBlob(webPartManager, path, userName, dataBlob);
                return;
            }

            PageData page = ((PageBase)webPartManager.Page).CurrentPage;
            path = ReformatPath(path, webPartManager);
            // user scope data?
            if (!string.IsNullOrEmpty(userName))
            {
                base.SavePersonalizationBlob(webPartManager, path, userName, dataBlob);
                return;
            }

            // avoid unnecessary save operations.
            if (page.HasSharedPersonalizationState())
            {
                BlobPersonalizationStateHelper newWpState = new BlobPersonalizationStateHelper(dataBlob);
                BlobPersonalizationStateHelper prevWpState = page.GetSharedPersonalizationState();
                if (newWpState.Equals(prevWpState))
                {
                    // this code will make publish button disabled again, if 
                    // user clicked legitimately cause of e.g. toggle minimize Web Part 
                    if (CacheBlob.HasData(webPartManager))
                    {
                        // remove cached data
                        CacheBlob.RemoveDataBlob(webPartManager);
                        ReloadPageMaintainWpmDisplayMode(webPartManager);
                    }

                    return;
                }
            }

            // Update is triggered when entering edit layout and does not have any selected web part. 
            // Using web part editor do not trigger this event. 
            bool isWppDesignMode = webPartManager.Page.Request["__EVENTARGUMENT"] == "webPartsEditView";
            // Computed before SaveDataBlob because that call makes HasData true. A reload follows
            // only the first cached save outside the editor, when nothing was cached, no web part
            // is selected, and the request is not entering the edit view. Later saves only update
            // the cache.
            bool saveToIntermediateStorage = (!CacheBlob.HasData(webPartManager) && webPartManager.SelectedWebPart == null && !isWppDesignMode);
            
            // save to cache
            CacheBlob.SaveDataBlob(webPartManager, dataBlob);
            if (saveToIntermediateStorage)
            {
                ReloadPageMaintainWpmDisplayMode(webPartManager);
            }
        }

        private void Page_Load(object sender, EventArgs e)
        {
            EnsureModifyStateCapabilityForAnonymousUser(sender as Page);
            // Detaches the handler after one run, so it does not fire again for the same page.
            (sender as Page).Load -= Page_Load;
        }

        /// <summary>
        /// Runs once per page after load, only for users with cached-edit rights. It adds the
        /// newer-version warning, the versions submenu, disabled items, the edit panel check and
        /// postback handling, in that order.
        /// </summary>
        private void Page_LoadComplete(object sender, EventArgs e)
        {
            (sender as Page).LoadComplete -= Page_LoadComplete;
            ContextMenuUtil.CreateNewerVersionExistsWarning(sender, e);
            ContextMenuUtil.AddVersionsSubMenu(sender, e);
            ContextMenuUtil.DisableItems(sender, e);
            EPiServerUtil.EditPanelUpdateCheck(sender, e);
            ContextMenuPostBackHandler.HandlePostbackEvents(sender, e);
        }

        /// <summary>
        /// Registered users return at once. For anonymous users, the first web part with no zone
        /// grants the modify-state capability for this request, and the loop stops there.
        /// </summary>
        private void EnsureModifyStateCapabilityForAnonymousUser(Page page)
        {
            // check if anonymous, orphaned webparts exists, if so, modifystatecapability needs to be set to avoid NullReference caused by InvalidOperationException
            if (!HttpContext.Current.Profile.IsAnonymous)
            {
                return;
            }

            WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(page);
            foreach (WebPart wp in wpm.WebParts)
            {
                if (wp.Zone != null)
                {
                    continue;
                }

                // one orhpaned webpart indicates error.
                // log and exit
                _log.Warn(
                    string.Format("{0}:Forcing ModifyStateUserCapability for anonymous user as orphaned web parts exists. This is to avoid InvalidOperationException",
                            GetType().FullName)
                            );
                Proxy.WebPartPersonalizationProxy.EnsureModifyStateUserCapability(wpm.Personalization);
                break;
            }
        }

        private void MaintainWpmDisplayModeOnReload(WebPartManager webPartManager)
        {
            // The InitComplete handler is attached only when the browser sent the reload cookie
            // back.
            if (webPartManager.Page.Request.Cookies[CookieDisplayModeName] == null)
            {
                return;
            }

            webPartManager.Page.InitComplete += SetWpmDisplayModeOnRedirect;
        }

        private void SetWpmDisplayModeOnRedirect(object sender, EventArgs e)
        {
            try
            {
                Page page = sender as Page;
                page.InitComplete -= SetWpmDisplayModeOnRedirect;
                WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(page);
                // The cookie value is a display mode name. If the lookup or assignment fails, the
                // empty catch leaves the page in its default mode and the cookie is not expired.
                WebPartDisplayMode mode = wpm.DisplayModes[page.Request.Cookies[CookieDisplayModeName].Value];
                wpm.DisplayMode = mode;
                // Giving the response cookie a past expiry removes it, so later requests are not
                // forced into the mode.
                page.Response.Cookies[CookieDisplayModeName].Expires = DateTime.Now.AddDays(-1);
            }
            catch (Exception) { }
        }

        internal static void ReloadPageMaintainWpmDisplayMode(WebPartManager webPartManager)
        {
            try
            {
                // The cookie lives 20 seconds, long enough for the browser's redirected request to
                // carry it back. Redirecting to RawUrl makes the browser request the same page
                // again, which reruns loading with the new blobs.
                HttpCookie cookie = new HttpCookie(CookieDisplayModeName, webPartManager.DisplayMode.Name);
                cookie.Expires = DateTime.Now.AddSeconds(20);
                webPartManager.Page.Response.Cookies.Add(cookie);
                webPartManager.Page.Response.Redirect(webPartManager.Page.Request.RawUrl);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns false for non-CMS pages, and also when any exception occurs while checking.
        /// </summary>
        private static bool CanUserEditSharedParts(WebPartManager webPartManager)
        {
            PageBase page = webPartManager.Page as PageBase;
            if (page == null)
            {
                return false;
            }

            try
            {
                PageData pd = page.CurrentPage;
                // Without shared-scope rights the answer is false; with them the setting picks
                // Publish or Administer access.
                return webPartManager.Personalization.CanEnterSharedScope &&
                    (WebPartsProvidersSettings.Instance.EnableWithPublishAccess ? 
                    pd.ACL.QueryDistinctAccess(AccessLevel.Publish) :
                    pd.ACL.QueryDistinctAccess(AccessLevel.Administer));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the SQL key from the original path and a bar (optional), then the page ID, then a
        /// bar and the language branch (optional). For example, path "/tpl.aspx", ID 42 and
        /// language "sv" with both settings on give "/tpl.aspx|42|sv"; with both off the key is
        /// "42". Plain pages keep the path unchanged.
        /// </summary>
        private static string ReformatPath(string path, WebPartManager webPartManager)
        {
            PageBase page = webPartManager.Page as PageBase;
            if (page == null)
            {
                return path;
            }

            StringBuilder persistentPath = new StringBuilder();

            if (WebPartsProvidersSettings.Instance.IncludeTemplateNameInPath && webPartManager.Page is PageBase)
            {
                persistentPath.Append(path);
                if (persistentPath.Length > 0)
                {
                    persistentPath.Append('|');
                }
            }

            persistentPath.Append(page.CurrentPage.PageLink.ID.ToString());

            if (WebPartsProvidersSettings.Instance.IncludeLanguageBranchInPath)
            {
                persistentPath.Append('|');
                persistentPath.Append(page.CurrentPage.LanguageBranch);
            }

            return persistentPath.ToString();
        }
    }
}

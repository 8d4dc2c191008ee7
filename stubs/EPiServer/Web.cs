// Stand-in for the EPiServer CMS 6 host: the page base class with its context menu, URLs,
// permanent links, themes, profiles, dynamic content and the start-up module.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.Core;
using EPiServer.PlugIn;
using EPiServer.Security;
using EPiServer.Web.PageExtensions;

namespace EPiServer
{
    /// <summary>A page template showing the CMS page named by the request's id.</summary>
    public class PageBase : Page
    {
        private PageData _currentPage;

        public PageReference CurrentPageLink
        {
            get { return PageReference.Parse(Request.QueryString["id"]); }
        }

        public PageData CurrentPage
        {
            get { return _currentPage ?? (_currentPage = DataFactory.Instance.GetPage(CurrentPageLink)); }
        }

        protected override void OnPreInit(EventArgs e)
        {
            Context.Items[typeof(ContextMenu)] = new ContextMenu();
            base.OnPreInit(e);
        }

        protected override void OnPreRenderComplete(EventArgs e)
        {
            base.OnPreRenderComplete(e);
            ClientScript.RegisterStartupScript(typeof(ContextMenu), "contextmenu", ContextMenu.Current.Render(), false);
        }
    }

    /// <summary>A URL whose query can be changed through QueryCollection.</summary>
    public class UrlBuilder
    {
        private readonly string _path;

        public UrlBuilder(string url)
        {
            int query = url.IndexOf('?');
            _path = query < 0 ? url : url.Substring(0, query);
            QueryCollection = HttpUtility.ParseQueryString(query < 0 ? string.Empty : url.Substring(query + 1));
        }

        public NameValueCollection QueryCollection { get; private set; }

        public string QueryId
        {
            get { return QueryCollection["id"]; }
            set { QueryCollection["id"] = value; }
        }

        public override string ToString()
        {
            string query = string.Join("&", QueryCollection.AllKeys.Select(key => HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(QueryCollection[key])));
            return query.Length == 0 ? _path : _path + "?" + query;
        }
    }
}

namespace EPiServer.Web
{
    public static class PermanentLinkUtility
    {
        /// <summary>The GUID in a permanent link such as ~/link/0f8fad5bd9cb469fa16570867728950e.aspx.</summary>
        public static Guid GetGuid(string permanentLink)
        {
            string name = permanentLink.Substring(permanentLink.LastIndexOf('/') + 1);
            return new Guid(name.Substring(0, name.IndexOf('.')));
        }

        public static PageReference FindPageReference(Guid guid)
        {
            return DataFactory.Instance.FindByGuid(guid);
        }
    }

    public static class ThemeUtility
    {
        /// <summary>
        /// The path is always built under the Default theme, whatever theme the page uses, unlike
        /// EPiServer, which resolves the image under the page's current theme.
        /// </summary>
        public static string GetImageThemeUrl(Page page, string imagePath)
        {
            return page.ResolveUrl("~/App_Themes/Default/Images/" + imagePath);
        }
    }

    /// <summary>
    /// Start-up as the host does it: each class marked [PagePlugIn] has its static
    /// Initialize(int) called once.
    /// </summary>
    public class InitializationModule : IHttpModule
    {
        private static bool _initialized;

        public void Init(HttpApplication application)
        {
            lock (typeof(InitializationModule))
            {
                if (_initialized)
                {
                    return;
                }
                _initialized = true;
                foreach (Assembly assembly in System.Web.Compilation.BuildManager.GetReferencedAssemblies())
                {
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException exception)
                    {
                        types = exception.Types.Where(type => type != null).ToArray();
                    }
                    foreach (Type type in types.Where(type => type.IsDefined(typeof(PagePlugInAttribute), false)))
                    {
                        MethodInfo initialize = type.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int) }, null);
                        if (initialize != null)
                        {
                            initialize.Invoke(null, new object[] { 0 });
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace EPiServer.Web.PageExtensions
{
    public enum RightClickMode
    {
        Default,
        Group,
        GroupRoot
    }

    public class RightClickMenuItem
    {
        public RightClickMenuItem(string caption, string url, string javascript, string enabledScript, string imageUrl, RightClickMode mode)
        {
            Caption = caption;
            Url = url;
            Javascript = javascript;
            EnabledScript = enabledScript;
            ImageUrl = imageUrl;
            Mode = mode;
        }

        public string Caption { get; set; }

        public string Url { get; set; }

        public string Javascript { get; set; }

        public string EnabledScript { get; set; }

        public string ImageUrl { get; set; }

        public RightClickMode Mode { get; set; }

        public RightClickMenu SubMenu { get; set; }
    }

    public class RightClickMenuItemCollection : List<KeyValuePair<string, RightClickMenuItem>>
    {
        public RightClickMenuItem this[string name]
        {
            get { return this.FirstOrDefault(item => item.Key == name).Value; }
        }

        public void Add(string name, RightClickMenuItem item)
        {
            Add(new KeyValuePair<string, RightClickMenuItem>(name, item));
        }

        public void Remove(string name)
        {
            RemoveAll(item => item.Key == name);
        }
    }

    public class RightClickMenu
    {
        public RightClickMenu()
        {
            Items = new RightClickMenuItemCollection();
        }

        public RightClickMenuItemCollection Items { get; private set; }

        public void Add(string name, RightClickMenuItem item)
        {
            Items.Add(name, item);
        }

        public void AddSeparator()
        {
            Items.Add("separator" + Items.Count, null);
        }

        internal void Render(StringBuilder html)
        {
            html.Append("<ul>");
            foreach (KeyValuePair<string, RightClickMenuItem> item in Items)
            {
                if (item.Value == null)
                {
                    html.Append("<li class=\"separator\"></li>");
                    continue;
                }
                html.AppendFormat("<li data-name=\"{0}\" data-enabled=\"{1}\" data-url=\"{2}\" data-script=\"{3}\" data-image=\"{4}\">{5}",
                    HttpUtility.HtmlAttributeEncode(item.Key), HttpUtility.HtmlAttributeEncode(item.Value.EnabledScript), HttpUtility.HtmlAttributeEncode(item.Value.Url),
                    HttpUtility.HtmlAttributeEncode(item.Value.Javascript), HttpUtility.HtmlAttributeEncode(item.Value.ImageUrl), item.Value.Caption);
                if (item.Value.SubMenu != null)
                {
                    item.Value.SubMenu.Render(html);
                }
                html.Append("</li>");
            }
            html.Append("</ul>");
        }
    }

    /// <summary>
    /// The page's right-click menu, enabled for users with edit access to the page; rendered as a
    /// list of items with their captions, scripts and enabled state.
    /// </summary>
    public class ContextMenu
    {
        public ContextMenu()
        {
            Menu = new RightClickMenu();
        }

        public static ContextMenu Current
        {
            get { return HttpContext.Current.Items[typeof(ContextMenu)] as ContextMenu; }
        }

        public RightClickMenu Menu { get; private set; }

        public string ImagePath
        {
            get { return VirtualPathUtility.ToAbsolute("~/App_Themes/Default/Images/Tools/"); }
        }

        public bool IsMenuEnabled
        {
            get
            {
                var page = HttpContext.Current.Handler as PageBase;
                return page != null && PrincipalInfo.CurrentPrincipal.Identity.IsAuthenticated && page.CurrentPage.ACL.QueryDistinctAccess(AccessLevel.Edit);
            }
        }

        public RightClickMenuItem CreateMenuItem(string caption, string url, string javascript, string enabledScript, string imageFile, RightClickMode mode)
        {
            return new RightClickMenuItem(caption, url, javascript, enabledScript, string.IsNullOrEmpty(imageFile) ? imageFile : ImagePath + imageFile, mode);
        }

        internal string Render()
        {
            if (!IsMenuEnabled)
            {
                return string.Empty;
            }
            var html = new StringBuilder();
            Menu.Render(html);
            return "<div id=\"contextmenu\">" + html + "</div>";
        }
    }
}

namespace EPiServer.Personalization
{
    public class EPiServerProfile
    {
        public static bool Enabled
        {
            get { return System.Web.Profile.ProfileManager.Enabled; }
        }

        /// <summary>The visitor's profile; the language comes from the epslanguage cookie.</summary>
        public static EPiServerProfile Current
        {
            // A new profile is built on each call, with only the language read from the
            // epslanguage cookie, unlike EPiServer, whose profile is loaded from the ASP.NET
            // profile of the current user.
            get
            {
                HttpCookie cookie = HttpContext.Current == null ? null : HttpContext.Current.Request.Cookies["epslanguage"];
                return new EPiServerProfile { Language = cookie == null ? null : cookie.Value };
            }
        }

        public string Language { get; set; }
    }
}

namespace EPiServer.DynamicContent
{
    public class DynamicContentFactory
    {
        private static readonly DynamicContentFactory _instance = new DynamicContentFactory();

        public static DynamicContentFactory Instance
        {
            get { return _instance; }
        }

        /// <summary>The class id that marks dynamic content spans in XHTML.</summary>
        public string DynamicContentId
        {
            get { return "3bd8d7f1-2a4c-4b35-9a8e-6f5d0f0c2d11"; }
        }
    }
}

namespace EPiServer.Configuration
{
    /// <summary>The host's site settings; only its namespace is imported by the project.</summary>
    public static class Settings
    {
    }
}

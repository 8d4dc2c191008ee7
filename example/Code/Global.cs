/*
 * Builds the demo content once at application start: three page types, the layout property on type
 * 1, and seven pages under ids 1 to 6, with page 1 stored in both "en" and "sv". The pages cover
 * different cases: a layout read from App_Data, a type without the property, an external link, a
 * hex layout file, an editors-only ACL and a page with no layout value. Signing in works in two
 * steps. Login writes the "user" query value into the "exampleuser" cookie. Then, on every later
 * request, Application_PostAuthenticateRequest turns that cookie into Context.User.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Web;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using Dorvatix.WebParts.Providers.SpecializedProperties;

namespace Example
{
    /// <summary>
    /// Seeds the page types and pages, and signs the visitor in from the cookie Login.aspx sets:
    /// "editor" (role WebEditors), any other name as a plain user, none as anonymous.
    /// </summary>
    public class Global : HttpApplication
    {
        /// <summary>
        /// Name of the page property that holds a page's web part layout; Layout() and EditProperty
        /// both find the value by this name.
        /// </summary>
        public const string LayoutProperty = "SYSTEM_aspnet_PersonalizationAllUsers";

        protected void Application_Start(object sender, EventArgs e)
        {
            var standard = new PageType { ID = 1, Name = "Standard page", FileName = "~/Templates/WebPartsPage.aspx" };
            standard.Save();
            // Only pages of type 1 get this definition, and it is marked not language specific,
            // yet the en and sv start pages each store their own value below.
            new PageDefinition
            {
                Name = LayoutProperty,
                PageTypeID = 1,
                Type = PageDefinitionType.Load(typeof(PropertyWebPartPersonalizationState).FullName, typeof(PropertyWebPartPersonalizationState).Assembly.GetName().Name),
                LanguageSpecific = false,
            }.Save();
            new PageType { ID = 2, Name = "Page without layout property", FileName = "~/Templates/WebPartsPage.aspx" }.Save();
            new PageType { ID = 3, Name = "Link", FileName = "~/Templates/WebPartsPage.aspx" }.Save();

            // Without an "Everyone" entry, editorsOnly grants Read only to users in the WebEditors
            // role, so anonymous and plain signed-in visitors fail a Read check on page 5.
            var open = new AccessControlList { { "Everyone", AccessLevel.Read }, { "WebEditors", AccessLevel.FullAccess } };
            var editorsOnly = new AccessControlList { { "WebEditors", AccessLevel.FullAccess } };
            string layout = ReadData("layout.xml");
            // The arguments are id, page type, language branch, master branch, name, ACL, external
            // URL and properties; the sv copy of page 1 names "en" as master, so a request for a
            // missing branch falls back to "en".
            DataFactory.Instance.CreatePage(1, 1, "en", "en", "Start", open, null, Layout(layout));
            DataFactory.Instance.CreatePage(1, 1, "sv", "en", "Start (svenska)", open, null, Layout(layout));
            DataFactory.Instance.CreatePage(2, 2, "en", "en", "Page without layout property", open, null);
            // A non-null external URL makes the page an External link, so its LinkURL is this
            // address rather than a template URL.
            DataFactory.Instance.CreatePage(3, 3, "en", "en", "External link", open, "http://www.example.com/");
            // The file's text is stored as the layout value as it is, apart from the trimming in
            // ReadData.
            DataFactory.Instance.CreatePage(4, 1, "en", "en", "Legacy hex layout", open, null, Layout(ReadData("legacy-layout.hex")));
            DataFactory.Instance.CreatePage(5, 1, "en", "en", "Editors only", editorsOnly, null, Layout(layout));
            // Page 6 has type 1 but is given no properties.
            DataFactory.Instance.CreatePage(6, 1, "en", "en", "No layout yet", open, null);
        }

        private static string ReadData(string name)
        {
            // Reads from App_Data under the application root; Trim drops surrounding whitespace
            // such as a final newline, and a missing file throws out of Application_Start.
            return File.ReadAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", name)).Trim();
        }

        private static PropertyData Layout(string value)
        {
            return new PropertyWebPartPersonalizationState { Name = LayoutProperty, Value = value };
        }

        protected void Application_PostAuthenticateRequest(object sender, EventArgs e)
        {
            // If there is no cookie, or its value is empty (what Login writes when no user is
            // given), Context.User is left as it was.
            HttpCookie cookie = Request.Cookies["exampleuser"];
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
            {
                // Only the exact name "editor" gets the WebEditors role; a name such as "bob" is
                // authenticated but has no roles.
                Context.User = new GenericPrincipal(new GenericIdentity(cookie.Value, "Example"), cookie.Value == "editor" ? new[] { "WebEditors" } : new string[0]);
            }
        }
    }

    /// <summary>Login.aspx?user=editor (or another name; none signs out).</summary>
    public class Login : System.Web.UI.Page
    {
        protected override void OnLoad(EventArgs e)
        {
            // With no "user" query value the cookie is set to an empty string, which signs the
            // visitor out on the next request; Response.Redirect then ends this response and sends
            // the browser to the English start page.
            Response.Cookies.Add(new HttpCookie("exampleuser", Request.QueryString["user"] ?? string.Empty));
            Response.Redirect("~/Templates/WebPartsPage.aspx?id=1");
        }
    }
}

/*
 * Integration tests against the example site, each class deriving from SiteTest, which starts a
 * new site for every test instance and stops it in Dispose. Tests act through Browser and check
 * both the returned HTML and, through Site.Call, state inside the site's domain, where the static
 * helpers here read or publish a page's shared layout property, or fake a signed-in request. The
 * shared layout lives in the page property SYSTEM_aspnet_PersonalizationAllUsers. The edit tests
 * expect an editor's design-mode change to show on the page with an unsaved notice while the
 * stored property stays unchanged until Save or Save and Publish, and the store tests expect
 * per-user changes to stay with that user.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.PlugIn;
using Dorvatix.WebParts.Providers.PlugIn;
using Xunit;

namespace Dorvatix.WebParts.Providers.Tests
{
    /// <summary>Each test gets a freshly started example site.</summary>
    public abstract class SiteTest : IDisposable
    {
        /// <summary>
        /// Posted as the event argument with target "__Page"; the Save and Cancel tests use the
        /// same prefix with their own endings.
        /// </summary>
        protected const string SaveAndPublish = "Dorvatix.WebParts.Providers.WebControls.WebParts.ContextMenuPostBackHandler.SaveAndPublish";
        /// <summary>
        /// Text the tests look for in the page to tell whether a changed layout is still pending.
        /// </summary>
        protected const string Unsaved = "Web part changes are not saved!";
        /// <summary>
        /// xUnit creates one instance per test, so this initializer starts a fresh site for every
        /// test and Dispose stops it.
        /// </summary>
        protected readonly Site Site = Site.Start();

        public void Dispose()
        {
            Site.Stop();
        }

        protected static string Layout(int pageId)
        {
            // Runs inside the site's domain through Site.Call; returns the property's string form,
            // which the Delete All test expects to be empty.
            return DataFactory.Instance.GetPage(new PageReference(pageId)).Property["SYSTEM_aspnet_PersonalizationAllUsers"].ToString();
        }

        /// <summary>Publishes a layout on a page: page id, then the layout XML.</summary>
        protected static PageReference Publish(string[] pageAndLayout)
        {
            // Takes one array because Call<TArg, T> passes a single argument: element 0 is parsed
            // as the page id (a non-number throws FormatException) and element 1 is the layout
            // XML. The change goes on a writable clone, saved with SaveAction.Publish, and the
            // saved version's reference is returned.
            PageData page = DataFactory.Instance.GetPage(new PageReference(int.Parse(pageAndLayout[0]))).CreateWritableClone();
            page.Property["SYSTEM_aspnet_PersonalizationAllUsers"].Value = pageAndLayout[1];
            return DataFactory.Instance.Save(page, SaveAction.Publish);
        }

        /// <summary>Gives code run inside the site a request signed in as the user; null ends it.</summary>
        protected static void InRequest(string user)
        {
            // Sets the current thread's context in the site's domain: a request for the site root
            // with no file or query, a response that discards output and a principal with no
            // roles; passing null clears it so later code on that thread no longer runs as that
            // user.
            System.Web.HttpContext.Current = user == null ? null : new System.Web.HttpContext(new System.Web.HttpRequest("", "http://127.0.0.1/", ""), new System.Web.HttpResponse(System.IO.TextWriter.Null))
            {
                User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(user), new string[0]),
            };
        }

        protected static string SeedLayout()
        {
            // ExampleDirectory is set only in the domain that ran Start, so the tests call this
            // outside Site.Call and pass the text in.
            return System.IO.File.ReadAllText(System.IO.Path.Combine(Site.ExampleDirectory, "App_Data", "layout.xml"));
        }

        protected Browser EditorInDesignMode(string page)
        {
            var editor = new Browser(Site, "editor");
            editor.Get(page);
            // Posting "webPartsEditView" to "__Page" is what the edit tests use to put the page
            // into design mode before sending web part actions.
            editor.PostBack("__Page", "webPartsEditView");
            return editor;
        }
    }

    public class LoadTests : SiteTest
    {
        [Fact]
        public void PageOpensWithTheLayoutStoredInItsProperty()
        {
            var visitor = new Browser(Site);
            visitor.Get("/Templates/WebPartsPage.aspx?id=1");

            // The seed layout places wp100 in Left and wp200 in Right.
            Assert.Equal(new[] { "wp100:TextPart" }, visitor.Zone("Left"));
            Assert.Equal(new[] { "wp200:LinkPart" }, visitor.Zone("Right"));
            Assert.Contains("<p class=\"Highlight\">Welcome</p>", visitor.Html);
            Assert.Contains("href=\"/Templates/WebPartsPage.aspx?id=2&amp;epslanguage=en\">Page without layout property</a>", visitor.Html);
        }

        [Fact]
        public void UserWithoutReadAccessGetsNoSharedLayout()
        {
            var visitor = new Browser(Site);
            visitor.Get("/Templates/WebPartsPage.aspx?id=5");

            // For page 5 the anonymous visitor sees neither zone filled.
            Assert.Empty(visitor.Zone("Left"));
            Assert.Empty(visitor.Zone("Right"));
        }

        [Fact]
        public void AnonymousVisitorGetsPageWhoseLayoutHasPartsWithoutZone()
        {
            // Replace changes every zoneid="Left", leaving wp100 in a zone the page lacks; the
            // test expects a normal 200 response with that part not rendered.
            Site.Call(Publish, new[] { "1", SeedLayout().Replace("zoneid=\"Left\"", "zoneid=\"Removed\"") });

            var visitor = new Browser(Site);
            visitor.Get("/Templates/WebPartsPage.aspx?id=1");

            Assert.Equal(200, visitor.Status);
            Assert.Empty(visitor.Zone("Left"));
            Assert.Equal(new[] { "wp200:LinkPart" }, visitor.Zone("Right"));
        }
    }

    public class EditTests : SiteTest
    {
        [Fact]
        public void EditorsChangeIsCachedWithInfoBoxAndSaveMenu()
        {
            Browser editor = EditorInDesignMode("/Templates/WebPartsPage.aspx?id=1");
            // Arguments read action:part:zone:index; index 2 in Right, which holds only wp200,
            // puts wp100 after it.
            editor.PostBack("wpm", "move:wp100:Right:2");

            Assert.Equal(new[] { "wp200:LinkPart", "wp100:TextPart" }, editor.Zone("Right"));
            Assert.Contains(Unsaved, editor.Html);
            Assert.Contains("<span id=\"displaymode\">Design</span>", editor.Html);
            Assert.NotNull(editor.MenuItem("_Save"));
            Assert.NotNull(editor.MenuItem("_SaveAndPublish"));
            Assert.NotNull(editor.MenuItem("_Cancel"));
            Assert.Null(editor.MenuItem("menu_webPartsPagePublish"));
            // The stored property still has wp100 in Left, so the move exists only on the page.
            Assert.Contains("id=\"wp100\" zoneid=\"Left\"", Site.Call(() => Layout(1)));
        }

        [Fact]
        public void ChangeEqualToStoredLayoutIsNotCached()
        {
            Browser editor = EditorInDesignMode("/Templates/WebPartsPage.aspx?id=1");
            // Moving wp100 to Left at index 0 keeps it where it already is, so the layout matches
            // the stored one and no unsaved notice or Save item is expected.
            editor.PostBack("wpm", "move:wp100:Left:0");

            Assert.DoesNotContain(Unsaved, editor.Html);
            Assert.Null(editor.MenuItem("_Save"));
        }

        [Fact]
        public void SaveAndPublishWritesCachedLayoutToNewPublishedVersion()
        {
            Browser editor = EditorInDesignMode("/Templates/WebPartsPage.aspx?id=1");
            editor.PostBack("wpm", "move:wp100:Right:2");
            editor.PostBack("__Page", SaveAndPublish);

            Assert.Equal("/Templates/WebPartsPage.aspx?id=1&epslanguage=en", editor.Url);
            Assert.DoesNotContain(Unsaved, editor.Html);
            Assert.Equal(new[] { "wp200:LinkPart", "wp100:TextPart" }, editor.Zone("Right"));
            Assert.Contains("id=\"wp100\" zoneid=\"Right\"", Site.Call(() => Layout(1)));
            // Statuses are turned into strings inside the site's domain so only plain values come
            // back.
            Assert.Equal(new[] { "PreviouslyPublished", "Published" }, Site.Call(() => DataFactory.Instance.ListVersions(new PageReference(1), "en").Select(version => version.Status.ToString()).ToArray()));
        }

        [Fact]
        public void SaveAddsTheLayoutPropertyToPageTypeWithoutItAndPinsTheNewVersion()
        {
            // Page 2 is the page the seed layout links to as "Page without layout property".
            Browser editor = EditorInDesignMode("/Templates/WebPartsPage.aspx?id=2");
            editor.PostBack("wpm", "close:wp200");
            editor.PostBack("__Page", "Dorvatix.WebParts.Providers.WebControls.WebParts.ContextMenuPostBackHandler.Save");

            // After the redirect the URL carries the page id joined to a version number, and the
            // newest version is expected to be checked out rather than published.
            Assert.Matches("id=2_[0-9]+&idkeep=true", editor.Url);
            Assert.True(Site.Call(() => PageType.Load(2).Definitions.Any(definition => definition.Name == "SYSTEM_aspnet_PersonalizationAllUsers")));
            Assert.Equal("CheckedOut", Site.Call(() => DataFactory.Instance.ListVersions(new PageReference(2), "en").Last().Status.ToString()));
            Assert.Empty(editor.Zone("Right"));
        }

        [Fact]
        public void CancelDropsTheCachedLayout()
        {
            Browser editor = EditorInDesignMode("/Templates/WebPartsPage.aspx?id=1");
            editor.PostBack("wpm", "close:wp100");
            editor.PostBack("__Page", "Dorvatix.WebParts.Providers.WebControls.WebParts.ContextMenuPostBackHandler.Cancel");

            Assert.DoesNotContain(Unsaved, editor.Html);
            Assert.Equal(new[] { "wp100:TextPart" }, editor.Zone("Left"));
        }

        [Fact]
        public void SharedResetClearsTheLayoutInTheCacheOnly()
        {
            Browser editor = EditorInDesignMode("/Templates/WebPartsPage.aspx?id=1");
            editor.PostBack("wpm", "reset");

            Assert.Contains(Unsaved, editor.Html);
            Assert.Empty(editor.Zone("Left"));
            Assert.Contains("id=\"wp100\"", Site.Call(() => Layout(1)));
        }
    }

    public class StoreTests : SiteTest
    {
        [Fact]
        public void UserScopeChangesGoToTheSqlStoreForThatUserOnly()
        {
            var user = new Browser(Site, "visitor2");
            user.Get("/Templates/WebPartsPage.aspx?id=1");
            // This user switches to design mode directly through "mode:Design" instead of the
            // editor's menu action.
            user.PostBack("wpm", "mode:Design");
            user.PostBack("wpm", "move:wp100:Right:0");
            // A fresh Get after the postback shows the change persisting across requests.
            user.Get("/Templates/WebPartsPage.aspx?id=1");
            var visitor = new Browser(Site);
            visitor.Get("/Templates/WebPartsPage.aspx?id=1");

            Assert.Contains("<span id=\"scope\">User</span>", user.Html);
            Assert.Equal(new[] { "wp100:TextPart", "wp200:LinkPart" }, user.Zone("Right"));
            Assert.Equal(new[] { "wp100:TextPart" }, visitor.Zone("Left"));
            // The anonymous visitor and the stored shared property are both unaffected by the
            // user's move.
            Assert.Contains("id=\"wp100\" zoneid=\"Left\"", Site.Call(() => Layout(1)));
        }

        [Fact]
        public void UserDataIsKeyedByPageIdAndLanguageWhenTheSettingSaysSo()
        {
            var user = new Browser(Site, "visitor2");
            user.Get("/Templates/WebPartsPage.aspx?id=1");
            user.PostBack("wpm", "mode:Design");
            user.PostBack("wpm", "close:wp100");
            // Saves the plug-in setting inside the site's domain; the lambda returns true only
            // because Call needs a result.
            Site.Call(() =>
            {
                PlugInSettings.Save(typeof(WebPartsProvidersSettings), new System.Collections.Generic.Dictionary<string, string> { { "IncludeLanguageBranchInPath", "True" } });
                return true;
            });
            user.Get("/Templates/WebPartsPage.aspx?id=1");

            // After the setting changes, wp100, closed before, shows again, so the test expects
            // user data saved earlier not to be found under the key now in use.
            Assert.Equal(new[] { "wp100:TextPart" }, user.Zone("Left"));
        }

        [Fact]
        public void NonCmsPageKeepsItsLayoutInTheSqlStore()
        {
            var user = new Browser(Site, "visitor2");
            user.Get("/Raw.aspx");
            user.PostBack("wpm", "mode:Design");
            // "add" takes a part type and a zone, here a TextPart into Left.
            user.PostBack("wpm", "add:Example.TextPart:Left");
            user.Get("/Raw.aspx");
            var other = new Browser(Site, "visitor3");
            other.Get("/Raw.aspx");

            Assert.Single(user.Zone("Left"));
            // visitor3 requests the same page but does not see visitor2's added part.
            Assert.Empty(other.Zone("Left"));
        }

        [Fact]
        public void LegacyHexInTheSqlStoreIsRestoredWithItsPropertyObjects()
        {
            var visitor = new Browser(Site);
            visitor.Get("/Templates/WebPartsPage.aspx?id=6");

            Assert.Contains("From the SQL store", visitor.Html);
            // The shown text includes the link caption of page 2, checked together with the text
            // from the SQL store.
            Assert.Contains(">Page without layout property</a>", visitor.Html);
        }

        [Fact]
        public void FallbackProviderFillsPagesWithoutLayout()
        {
            var visitor = new Browser(Site);
            visitor.Get("/Templates/WebPartsPage.aspx?id=2");

            Assert.Contains("From the fallback provider", visitor.Html);
        }

        [Fact]
        public void UnregisteredFallbackProviderNameRaisesProviderException()
        {
            string message = Site.Call(() =>
            {
                // Reads the configured provider collection before building the provider by hand;
                // the string is discarded.
                System.Web.UI.WebControls.WebParts.PersonalizationAdministration.Providers.ToString();
                var provider = new PageDataPersonalizationProvider();
                provider.Initialize("Broken", new NameValueCollection { { "fallbackProviderName", "Missing" }, { "connectionStringName", "PersonalizationStore" } });
                try
                {
                    // Only the getter is inside try, so the expected exception must come from
                    // reading FallbackProvider, not from Initialize.
                    return provider.FallbackProvider == null ? "none" : "found";
                }
                catch (System.Configuration.Provider.ProviderException exception)
                {
                    return exception.Message;
                }
            });

            Assert.Equal("Provider \"Missing\" defined in fallbackProviderName was not found", message);
        }
    }

    public class MenuTests : SiteTest
    {
        [Fact]
        public void EditModeMenuListsVersionsWarnsOfNewerOneAndHasEditModeField()
        {
            // Republishing creates a new published version, and the save below adds a newer one on
            // top of it.
            Site.Call(Publish, new[] { "1", SeedLayout() });
            Site.Call(() =>
            {
                // The user name holds a quote and markup characters so the page's encoding of
                // version authors can be checked.
                InRequest("O'Brien <b>");
                // SaveAction.Save stores a new version without publishing it; the test expects it
                // listed as checked out.
                PageReference saved = DataFactory.Instance.Save(DataFactory.Instance.GetPage(new PageReference(1)).CreateWritableClone(), SaveAction.Save);
                InRequest(null);
                return saved;
            });

            var editor = new Browser(Site, "editor");
            editor.Get("/Templates/WebPartsPage.aspx?id=1");

            Assert.Contains(">Versions<ul>", editor.Html);
            Assert.Contains("Previously published", editor.Html);
            Assert.Contains("Checked out", editor.Html);
            // The name must appear HTML-encoded inside a single-quoted attribute: the apostrophe
            // as &#39; and < as &lt;, with > left as is.
            Assert.Contains(":O&#39;Brien &lt;b>' style=", editor.Html);
            Assert.Contains("<i title='A newer version of this page exists!", editor.MenuItem("menu_webPartsEditView"));
            Assert.Contains("data-script=\"if(confirm(", editor.MenuItem("menu_webPartsEditView"));
            Assert.Contains("name=\"_isEditMode\"", editor.Html);
        }

        [Fact]
        public void EditItemIsDisabledOnNonMasterLanguageWhenPropertyIsNotLanguageSpecific()
        {
            var editor = new Browser(Site, "editor");
            // The Swedish branch is expected to be a non-master language here, so the edit item
            // must be disabled.
            editor.Get("/Templates/WebPartsPage.aspx?id=1&epslanguage=sv");

            Assert.Contains("data-enabled=\"false\"", editor.MenuItem("menu_webPartsEditView"));
            Assert.Contains("Web parts are not editable in this language", editor.MenuItem("menu_webPartsEditView"));
        }
    }

    public class PropertyTests : SiteTest
    {
        [Fact]
        public void EditControlListsPartsAndAppliesEditedXml()
        {
            var editor = new Browser(Site, "editor");
            editor.Get("/EditProperty.aspx?id=1");
            Assert.Contains("<br/>TextPart", editor.Html);
            Assert.Contains("<br/>LinkPart", editor.Html);
            Assert.Contains("id=\"rawXml\"", editor.Html);

            // Takes the first text input's value, which holds the layout XML, and decodes it
            // before editing.
            string xml = System.Web.HttpUtility.HtmlDecode(Regex.Match(editor.Html, "<input type=\"text\" value=\"([^\"]*)\"").Groups[1].Value);
            // Sending the button name "save" with its caption makes ASP.NET treat that button as
            // clicked; the edited XML goes under the control's posted name.
            editor.PostBack("", "", "layout$SYSTEM_aspnet_PersonalizationAllUsers", xml.Replace("Welcome", "Edited"), "save", "Save and Publish");

            Assert.Contains("id=\"saved\"", editor.Html);
            Assert.Contains("value=\"Edited\"", Site.Call(() => Layout(1)));
        }

        [Fact]
        public void DeleteAllEmptiesTheLayout()
        {
            var editor = new Browser(Site, "editor");
            editor.Get("/EditProperty.aspx?id=1");
            // The Delete All button's generated name is read from the page, then clicked before a
            // second postback saves.
            string button = Regex.Match(editor.Html, "<input type=\"submit\" name=\"([^\"]+)\" value=\"Delete All\"").Groups[1].Value;
            editor.PostBack("", "", button, "Delete All");
            editor.PostBack("", "", "save", "Save and Publish");

            Assert.Equal(string.Empty, Site.Call(() => Layout(1)));
        }

        [Fact]
        public void EditControlShowsMissingTypesAndTheParseError()
        {
            // Replaces the part's type with one the site lacks, expected back as
            // "Missing:Example.Gone", and changes a value just before the Text property from
            // Normal to Bad.
            Site.Call(Publish, new[] { "1", SeedLayout().Replace(" type=\"Example.TextPart\"", " type=\"Example.Gone\"").Replace("Normal\" /><property name=\"Text\"", "Bad\" /><property name=\"Text\"") });
            // This XML stops after its opening tags, so it cannot be parsed; the editor is
            // expected to show a red error and saving is expected to keep the text unchanged.
            Site.Call(Publish, new[] { "6", "<pagedatapersonalizationprovider version=\"1.7.1971.0\"><webpartmanager>" });
            var editor = new Browser(Site, "editor");

            Assert.Contains("<br/>Missing:Example.Gone", editor.Get("/EditProperty.aspx?id=1"));
            Assert.Contains("<span style=\"color:#f00;\">", editor.Get("/EditProperty.aspx?id=6"));
            editor.PostBack("", "", "save", "Save and Publish");
            Assert.Contains("id=\"saved\"", editor.Html);
            Assert.Equal("<pagedatapersonalizationprovider version=\"1.7.1971.0\"><webpartmanager>", Site.Call(() => Layout(6)));
        }

        [Fact]
        public void ExportTransformsTheLayoutAsXhtml()
        {
            string export = new Browser(Site).Get("/Export.aspx?id=1");
            // Group 2 is the exported property value; the match is not Singleline, so it must sit
            // on one line.
            string layout = Regex.Match(export, "<property name=\"SYSTEM_aspnet_PersonalizationAllUsers\" typename=\"([^\"]+)\">(.*?)</property>").Groups[2].Value;

            Assert.Contains("typename=\"EPiServer.SpecializedProperties.PropertyXhtmlString\"", export);
            Assert.DoesNotContain("WebPartsPage.aspx?id=2", layout);
            // The exported layout is expected to hold a ~/link/ URL where the seed had the page-2
            // URL.
            Assert.Contains("~/link/00000002000000000000000000000000.aspx&quot;&gt;the next page", layout);
        }

        [Fact]
        public void SettingsPlugInShowsDefaultsAndAppliesSavedValues()
        {
            var admin = new Browser(Site, "editor");
            admin.Get("/Settings.aspx");
            // Defaults before anything is saved.
            Assert.Contains("IntermediatePageLifeTime=20 UseOlderVersionWarning=True", admin.Html);
            Assert.Matches("name=\"settings\\$UseOlderVersionWarning\" checked=\"checked\"", admin.Html);

            admin.PostBack("", "", "settings$IntermediatePageLifeTime", "5", "settings$save", "Save");

            // PostBack sends only hidden fields and the given pairs, so the checkbox is absent
            // from the post and the saved warning setting becomes False.
            Assert.Contains("IntermediatePageLifeTime=5 UseOlderVersionWarning=False", admin.Html);
        }

        [Fact]
        public void LegacyHexLayoutConvertsToXmlOnce()
        {
            var admin = new Browser(Site, "editor");

            // The first conversion reports True and leaves the property starting with an XML
            // declaration; a second run finds nothing to convert, and the page still renders the
            // text.
            Assert.Contains("Converted: True", admin.Get("/Convert.aspx?id=4"));
            Assert.StartsWith("<?xml", Site.Call(() => Layout(4)));
            Assert.Contains("Converted: False", admin.Get("/Convert.aspx?id=4"));
            Assert.Contains("Legacy hex layout", admin.Get("/Templates/WebPartsPage.aspx?id=4"));
        }
    }
}

// Stand-in for the EPiServer CMS 6 host: page references, pages, their properties and the
// in-memory page store with versions.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer.Core
{
    [Serializable]
    public class PageReference
    {
        public static readonly PageReference EmptyReference = new PageReference(0);
        public static readonly PageReference SelfReference = new PageReference(-1);

        public PageReference(int id) : this(id, 0)
        {
        }

        public PageReference(int id, int workId)
        {
            ID = id;
            WorkID = workId;
        }

        public int ID { get; private set; }

        public int WorkID { get; private set; }

        public static bool IsNullOrEmpty(PageReference reference)
        {
            return reference == null || reference.ID == 0;
        }

        /// <summary>Parses "5" or "5_3" (page id, work id).</summary>
        public static PageReference Parse(string value)
        {
            string[] parts = value.Split('_');
            // Only a page id and a work id are read; EPiServer's reference format can also carry a
            // provider name after a further underscore, which this stub drops.
            return new PageReference(int.Parse(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 0);
        }

        /// <summary>Reads the page from the id in a URL's query, or gives EmptyReference.</summary>
        public static PageReference ParseUrl(string url)
        {
            int query = url.IndexOf('?');
            string id = query < 0 ? null : HttpUtility.ParseQueryString(url.Substring(query + 1))["id"];
            return string.IsNullOrEmpty(id) ? EmptyReference : Parse(id);
        }

        public override string ToString()
        {
            return WorkID == 0 ? ID.ToString() : ID + "_" + WorkID;
        }

        public override bool Equals(object obj)
        {
            var other = obj as PageReference;
            return (object)other != null && other.ID == ID && other.WorkID == WorkID;
        }

        public override int GetHashCode()
        {
            return ID ^ (WorkID << 16);
        }

        public static bool operator ==(PageReference a, PageReference b)
        {
            return (object)a == null ? (object)b == null : a.Equals(b);
        }

        public static bool operator !=(PageReference a, PageReference b)
        {
            return !(a == b);
        }
    }

    public class PageNotFoundException : Exception
    {
        public PageNotFoundException(PageReference pageLink) : base("Page not found: " + pageLink)
        {
        }
    }

    public enum PageShortcutType
    {
        Normal,
        External
    }

    public class LanguageSelector
    {
        public LanguageSelector(string languageBranch)
        {
            LanguageBranch = languageBranch;
        }

        public string LanguageBranch { get; private set; }
    }

    public class PropertyDataCollection : List<PropertyData>
    {
        public PropertyData this[string name]
        {
            get { return Find(property => property.Name == name); }
        }
    }

    public class PageData
    {
        internal Guid Guid;
        internal string MasterLanguageBranch;
        internal string ExternalUrl;

        public PageData()
        {
            Property = new PropertyDataCollection();
            ACL = new AccessControlList();
        }

        public PageReference PageLink { get; set; }

        public int PageTypeID { get; set; }

        public string PageName { get; set; }

        public string LanguageBranch { get; set; }

        public PageShortcutType LinkType { get; set; }

        public PropertyDataCollection Property { get; private set; }

        public AccessControlList ACL { get; internal set; }

        public bool IsMasterLanguageBranch
        {
            get { return LanguageBranch == MasterLanguageBranch; }
        }

        /// <summary>The template URL with the page id, or the target of an external link.</summary>
        public string LinkURL
        {
            get { return LinkType == PageShortcutType.External ? ExternalUrl : PageType.Load(PageTypeID).FileName + "?id=" + PageLink + "&epslanguage=" + LanguageBranch; }
        }

        public PageData CreateWritableClone()
        {
            var clone = (PageData)MemberwiseClone();
            clone.Property = new PropertyDataCollection();
            clone.Property.AddRange(Property.Select(property => property.Copy()));
            return clone;
        }
    }

    public class LanguageManager
    {
        private static readonly LanguageManager _instance = new LanguageManager();
        private readonly Lazy<System.Xml.XmlDocument[]> _files = new Lazy<System.Xml.XmlDocument[]>(() =>
            System.IO.Directory.GetFiles(System.Web.Hosting.HostingEnvironment.MapPath("~/lang"), "*.xml").Select(file =>
            {
                var doc = new System.Xml.XmlDocument();
                doc.Load(file);
                return doc;
            }).ToArray());

        public static LanguageManager Instance
        {
            get { return _instance; }
        }

        /// <summary>Looks the key up in the site's ~/lang/*.xml files (read once) for the language.</summary>
        public string TranslateFallback(string key, string fallback, string language)
        {
            foreach (System.Xml.XmlDocument doc in _files.Value)
            {
                var node = doc.SelectSingleNode("/languages/language[@id='" + language + "']" + key);
                if (node != null)
                {
                    return node.InnerText;
                }
            }
            return fallback;
        }

        public string TranslateFallback(string key, string fallback)
        {
            return TranslateFallback(key, fallback, DataFactory.MasterLanguage);
        }

        public string Translate(string key, string language)
        {
            return TranslateFallback(key, string.Format("[Missing text '{0}' for '{1}']", key, language), language);
        }

        public string Translate(string key)
        {
            return Translate(key, DataFactory.MasterLanguage);
        }
    }
}

namespace EPiServer.DataAccess
{
    public enum SaveAction
    {
        Save = 1,
        CheckIn = 2,
        Publish = 3,
        ForceNewVersion = 0x80
    }
}

namespace EPiServer
{
    /// <summary>
    /// The page store: every page keeps its versions per language; Save adds a version.
    /// </summary>
    public class DataFactory
    {
        public const string MasterLanguage = "en";
        private static readonly DataFactory _instance = new DataFactory();
        private readonly List<PageData> _versions = new List<PageData>();
        private readonly Dictionary<PageData, PageVersion> _status = new Dictionary<PageData, PageVersion>();
        private int _nextWorkId = 1;

        public static DataFactory Instance
        {
            get { return _instance; }
        }

        public PageData GetPage(PageReference pageLink)
        {
            string language = HttpContext.Current == null ? null : HttpContext.Current.Request.QueryString["epslanguage"];
            return GetPage(pageLink, new LanguageSelector(language ?? MasterLanguage));
        }

        /// <summary>
        /// A work id picks that version; otherwise the published version of the language branch
        /// (the master branch when it has none), else its newest.
        /// </summary>
        public PageData GetPage(PageReference pageLink, LanguageSelector selector)
        {
            lock (_versions)
            {
                PageData found;
                if (pageLink.WorkID != 0)
                {
                    found = _versions.Find(page => page.PageLink.ID == pageLink.ID && page.PageLink.WorkID == pageLink.WorkID);
                }
                else
                {
                    var branch = _versions.Where(page => page.PageLink.ID == pageLink.ID && page.LanguageBranch == selector.LanguageBranch).ToList();
                    if (branch.Count == 0)
                    {
                        branch = _versions.Where(page => page.PageLink.ID == pageLink.ID && page.IsMasterLanguageBranch).ToList();
                    }
                    found = branch.LastOrDefault(page => _status[page].Status == VersionStatus.Published) ?? branch.LastOrDefault();
                }
                if (found == null)
                {
                    throw new PageNotFoundException(pageLink);
                }

                // This stub hands out a writable copy on every call, whereas EPiServer returns a
                // read-only cached instance that has to be cloned with CreateWritableClone before
                // it is changed.
                PageData result = found.CreateWritableClone();
                if (pageLink.WorkID == 0 && _status[found].Status == VersionStatus.Published)
                {
                    result.PageLink = new PageReference(found.PageLink.ID);
                }
                foreach (PageDefinition definition in PageType.Load(found.PageTypeID).Definitions)
                {
                    if (result.Property[definition.Name] == null)
                    {
                        PropertyData property = definition.CreateProperty();
                        result.Property.Add(property);
                    }
                    result.Property[definition.Name].IsLanguageSpecific = definition.LanguageSpecific;
                }
                result.Property.Add(new PropertyString { Name = "PageLinkUrl", Value = found.LinkType == PageShortcutType.External ? found.ExternalUrl : "~/link/" + found.Guid.ToString("N") + ".aspx" });
                return result;
            }
        }

        /// <summary>Stores the page as a new version; Publish makes it the published one.</summary>
        public PageReference Save(PageData page, SaveAction action)
        {
            // No access rights are checked here; EPiServer's Save checks the current user's rights
            // on the page and throws when they are missing.
            lock (_versions)
            {
                PageData version = page.CreateWritableClone();
                version.Property.RemoveAll(property => property.Name == "PageLinkUrl");
                version.PageLink = new PageReference(page.PageLink.ID, _nextWorkId++);
                var status = VersionStatus.CheckedOut;
                SaveAction kind = action & ~SaveAction.ForceNewVersion;
                if (kind == SaveAction.Publish)
                {
                    foreach (PageData published in _versions.Where(p => p.PageLink.ID == page.PageLink.ID && p.LanguageBranch == page.LanguageBranch && _status[p].Status == VersionStatus.Published))
                    {
                        _status[published].Status = VersionStatus.PreviouslyPublished;
                    }
                    status = VersionStatus.Published;
                }
                else if (kind == SaveAction.CheckIn)
                {
                    status = VersionStatus.CheckedIn;
                }
                _status[version] = new PageVersion(version.PageLink, status, DateTime.Now, PrincipalInfo.CurrentPrincipal.Identity.Name);
                _versions.Add(version);
                return version.PageLink;
            }
        }

        /// <summary>Adds a new page (its first version published) and gives its reference.</summary>
        public PageReference CreatePage(int id, int pageTypeId, string languageBranch, string masterLanguageBranch, string pageName, AccessControlList acl, string externalUrl, params PropertyData[] properties)
        {
            var page = new PageData
            {
                PageLink = new PageReference(id),
                PageTypeID = pageTypeId,
                PageName = pageName,
                LanguageBranch = languageBranch,
                MasterLanguageBranch = masterLanguageBranch,
                LinkType = externalUrl == null ? PageShortcutType.Normal : PageShortcutType.External,
                ExternalUrl = externalUrl,
                ACL = acl,
            };
            page.Guid = new Guid(id, 0, 0, new byte[8]);
            page.Property.AddRange(properties);
            return Save(page, SaveAction.Publish);
        }

        public PageVersionCollection ListVersions(PageReference pageLink, string languageBranch)
        {
            lock (_versions)
            {
                var versions = new PageVersionCollection();
                versions.AddRange(_versions.Where(page => page.PageLink.ID == pageLink.ID && page.LanguageBranch == languageBranch).Select(page => _status[page]));
                return versions;
            }
        }

        internal PageReference FindByGuid(Guid guid)
        {
            lock (_versions)
            {
                PageData page = _versions.Find(p => p.Guid == guid);
                return page == null ? PageReference.EmptyReference : new PageReference(page.PageLink.ID);
            }
        }
    }
}

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel
    {
        NoAccess = 0,
        Read = 1,
        Create = 2,
        Edit = 4,
        Delete = 8,
        Publish = 16,
        Administer = 32,
        FullAccess = 63
    }

    /// <summary>Access per role or user name; "Everyone" matches all visitors.</summary>
    public class AccessControlList : Dictionary<string, AccessLevel>
    {
        public bool QueryDistinctAccess(AccessLevel access)
        {
            var user = PrincipalInfo.CurrentPrincipal;
            AccessLevel granted = AccessLevel.NoAccess;
            foreach (KeyValuePair<string, AccessLevel> entry in this)
            {
                if (entry.Key == "Everyone" || (user.Identity.IsAuthenticated && (user.Identity.Name == entry.Key || user.IsInRole(entry.Key))))
                {
                    granted |= entry.Value;
                }
            }
            return (granted & access) == access;
        }
    }

    public static class PrincipalInfo
    {
        public static System.Security.Principal.IPrincipal CurrentPrincipal
        {
            get
            {
                var context = HttpContext.Current;
                return context != null && context.User != null ? context.User : new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(string.Empty), new string[0]);
            }
        }
    }
}

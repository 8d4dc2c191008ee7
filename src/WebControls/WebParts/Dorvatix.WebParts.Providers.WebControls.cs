/*
 * Shared web part state for an EPiServer page is held as a byte blob in the ASP.NET runtime cache
 * between edits. The cache key is the page ID plus the language branch. The postback handler reads
 * that blob on Save or SaveAndPublish, turns it into XML and writes it to the page's
 * SYSTEM_aspnet_PersonalizationAllUsers property as a new page version, then redirects or reloads
 * the edit panel. Cancel drops the blob and redirects. Extension methods read the stored state
 * back, strip dynamic content from its text, and build or prune the XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
using System.Reflection;
using System.Web.UI;
using System.Xml;
using Dorvatix.WebParts.Providers.Utilities;
using EPiServer;
using System.Web.UI.HtmlControls;
using System.Web;
using EPiServer.Core;
using EPiServer.Configuration;
using EPiServer.DataAccess;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using Dorvatix.WebParts.Providers.PlugIn;
using System.Xml.Serialization;
using Dorvatix.WebParts.Providers.SpecializedProperties;

namespace Dorvatix.WebParts.Providers.WebControls.WebParts
{
	//utility class
	internal static class IDictionaryExtensionMethods
	{
		/// <summary>
		/// Copies every key into a new ArrayList in enumeration order; an empty dictionary gives an
		/// empty list.
		/// </summary>
		public static ArrayList GetKeyArray(this IDictionary dictionary)
		{
			ArrayList result = new ArrayList();
			foreach (DictionaryEntry dictionaryEntry in dictionary)
			{
				result.Add(dictionaryEntry.Key);
			}
			return result;
		}
	}

    internal sealed class CacheBlob
    {
        /// <summary>
        /// One-byte marker that means "cleared": GetDataBlob reports no data for a cached array
        /// with the same length and first byte as this marker.
        /// </summary>
        private static byte[] ZERO_BLOB = new byte[1];
        
        internal static bool HasData(WebPartManager wpm)
        {
            // Checks only that an entry exists, so after ClearDataBlob this returns true while
            // GetDataBlob returns null.
            return HttpRuntime.Cache[GetKey(wpm)] != null;
        }

        internal static byte[] GetDataBlob(WebPartManager wpm)
        {
            byte[] result = HttpRuntime.Cache[GetKey(wpm)] as byte[];
            if (result != null)
            {
                if (result.Length != ZERO_BLOB.Length || result[0] != ZERO_BLOB[0])
                {
                    return result;
                }
            }
            return null;
        }

        internal static void SaveDataBlob(WebPartManager wpm, byte[] dataBlob)
        {
			int pageLifeTime = WebPartsProvidersSettings.Instance.IntermediatePageLifeTime;
			
			// Uses a sliding expiration of IntermediatePageLifeTime minutes, and Insert replaces
			// any entry under the same key. With a setting of 20, the blob is dropped once it has
			// gone 20 minutes without being accessed.
			HttpRuntime.Cache.Insert(GetKey(wpm), dataBlob, null, System.Web.Caching.Cache.NoAbsoluteExpiration, new TimeSpan(0, pageLifeTime, 0));
        }

        internal static void RemoveDataBlob(WebPartManager wpm)
        {
            HttpRuntime.Cache.Remove(GetKey(wpm));
        }

        internal static void ClearDataBlob(WebPartManager wpm)
        {
            SaveDataBlob(wpm, ZERO_BLOB);
        }

        internal static string GetKey(WebPartManager wpm)
        {
			// The page must derive from PageBase, or the cast throws. Page 42 in branch "en" gives
			// the key "42.en", so every editor of that page and language shares one entry.
			PageBase pageBase = (PageBase)wpm.Page;
            PageData cp = pageBase.CurrentPage;
            return string.Format("{0}.{1}", cp.PageLink.ID, cp.LanguageBranch);
        }
    }

    #region helper class ContextMenuPostBackHandler

	internal class ContextMenuPostBackHandler
	{
		/// <summary>
		/// Made from the full type name plus a dot; GetPostbackEventName prepends it and
		/// HandlePostbackEvents strips it again.
		/// </summary>
		private static readonly string POSTBACK_EVENT_PREFIX = typeof(ContextMenuPostBackHandler).FullName.ToString() + ".";
		public static string EPICODE_WEBPARTS_CORE_MENU_PREFIX = "menu_";
		public const string EPICODE_WEBPARTS_CORE_POSTBACK_EDIT_VIEW = "webPartsEditView";
        public const string EPICODE_WEBPARTS_CORE_POSTBACK_PUBLISH_VERSION = "webPartsPagePublish";
		private const string EDIT_DYNAMIC_PAGEDATA = "_EditDynamicPageData";
        
        public enum PostBackVerbs
		{
			SaveAndPublish,
			Save,
			Cancel,
            EditDynamicPropertyWebParts
		}

		/// <summary>
		/// Handles a page event, so the sender must be a PageBase page that has a WebPartManager.
		/// It returns early when the request has no event argument.
		/// </summary>
		internal static void HandlePostbackEvents(object sender, EventArgs e)
		{
			Page p = sender as Page;
            if (p.Request["__EVENTARGUMENT"] == null)
                return;

            PageData cp = ((PageBase)p).CurrentPage;
			WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(p);

			string data = Regex.Replace(p.Request["__EVENTARGUMENT"].ToString(), "^" + POSTBACK_EVENT_PREFIX, string.Empty);

            // Arguments left after stripping that are not an exact, case-sensitive PostBackVerbs
            // name are ignored, such as postbacks from other controls.
            if (!Enum.IsDefined(typeof(PostBackVerbs), data))
			{
				return;
			}

            PostBackVerbs verb = (PostBackVerbs)Enum.Parse(typeof(PostBackVerbs), data);

			switch (verb)
			{
				case PostBackVerbs.Save:
				case PostBackVerbs.SaveAndPublish:
					//the data has been associated with the CACHE. If there is no data,
					//it means that the user hasn't changed anything thus the CACHE has been
					//cleared (depends how long the same user sits idle)
					if (!CacheBlob.HasData(wpm))
					{
						InfoBox.CreateInfoBox(wpm, EPiServerUtil.TranslateFallback("/webpartspageversionprovider/emptycache", "The cache is empty, so nothing is saved!"));
						return;
					}

					// Save stores a draft version, and SaveAndPublish maps to SaveAction.Publish.
					SaveAction action =
						( verb.Equals(PostBackVerbs.Save) ) 
						? SaveAction.Save 
						: SaveAction.Publish;
					byte[] dataBlob = CacheBlob.GetDataBlob(wpm);
					XmlDocument xDoc = new BlobPersonalizationStateHelper(dataBlob).CreateXml(PersonalizationScope.Shared);
					// When the cache holds only the cleared marker, dataBlob is null and the
					// property is saved as null, so the new version carries no shared state.
					PageReference newVersion = cp.SavePage(dataBlob == null ? null : xDoc.InnerXml, action);
					PageData newPageVersion = DataFactory.Instance.GetPage(newVersion);
					// Combines page ID and work ID, for example "42_7", which both the query
					// string and the edit-panel script use.
					string id = string.Format("{0}_{1}", newPageVersion.PageLink.ID, newPageVersion.PageLink.WorkID);

					//point to the new version if the user has saved manually or the query id is provided by the client
					UrlBuilder navigationUrl = new UrlBuilder(p.Request.RawUrl);

					// Rewrites the query only on Save, or when an id is already present, and marks
					// it with idkeep.
					if (verb.Equals(PostBackVerbs.Save) || navigationUrl.QueryCollection["id"] != null)
					{
						navigationUrl.QueryCollection["idkeep"] = "true";
						navigationUrl.QueryCollection["id"] = id;
					}


					// Dropping the blob after a save means a later Save finds an empty cache and
					// shows the info box instead.
					CacheBlob.RemoveDataBlob(wpm);

					bool isEditMode = false;
					// TryParse leaves false when the field is missing or not a boolean, so the
					// redirect path runs.
					bool.TryParse(HttpContext.Current.Request["_isEditMode"], out isEditMode);
					if (isEditMode)
					{
						// If the parent frame is on EditPanel.aspx, this reloads it with the new
						// version's id instead of redirecting the inner page.
						string script = "var match = new String(window.parent.location).match('.*/EditPanel.aspx');" 
							+ "if(match!=null){\r\n"
							+ "                                        window.parent.location = match + '?id=" + id + "'; }";
						ScriptManager.RegisterClientScriptBlock(p, typeof(ContextMenuPostBackHandler), "updateEditPanel", script, true);
						return;
					}

					// Save stays on the new version's URL, while Publish returns to the page's
					// public link.
					HttpContext.Current.Response.Redirect(
						(verb.Equals(PostBackVerbs.Save))
						? navigationUrl.ToString()
						: cp.LinkURL);

					break;
				case PostBackVerbs.Cancel:
					//remove the temporary state.
					CacheBlob.RemoveDataBlob(wpm);
					// Cancel drops the staged state before the page reloads, so the shared state
					// stored on the page is shown again.
					PageDataPersonalizationProvider.ReloadPageMaintainWpmDisplayMode(wpm);

					//redirect to the original edit page
					HttpContext.Current.Response.Redirect(cp.LinkURL);
					break;
			}
		}

		/// <summary>
		/// Builds the event argument that HandlePostbackEvents parses, for example the prefix
		/// followed by "Cancel".
		/// </summary>
		public static string GetPostbackEventName(PostBackVerbs verb)
		{
			return POSTBACK_EVENT_PREFIX + verb.ToString();
		}
	}
    #endregion

	internal sealed class InfoBox
	{
		private static readonly string CLIENT_SCRIPT_KEY = "_PageDataPersonalizationProviderInfo";
		private static readonly string _style = @"position:fixed; top:0; z-index:100; border:solid 1px #000; left:50%; width:300px; margin-left:-150px; padding:7px; background-color:#ffd053; font-family:tahoma; font-size:11px;";

        /// <summary>
        /// Used for warning for the user what's going to happen to the web parts state if he saves.
        /// </summary>
        internal static void CreateInfoBox(WebPartManager webPartManager, string innerHTML)
        {
            // decorates the info string
            Page p = webPartManager.Page;
            // Only the first message in a request is registered; later calls that reuse the script
            // key are ignored.
            string clientScript = String.Format(@"<div style='{0}'>{1}</div>", _style, innerHTML);
            if (!p.ClientScript.IsClientScriptBlockRegistered(CLIENT_SCRIPT_KEY))
            {
                p.ClientScript.RegisterClientScriptBlock(p.GetType(), CLIENT_SCRIPT_KEY, clientScript);
            }
        }
	}

	public static class PageDataExtentions
	{
		public static BlobPersonalizationStateHelper GetSharedPersonalizationState(this PageData pageData)
		{
			// Typed page data always gets a helper, even for an empty value; the untyped path
			// below returns null when the property is missing or empty.
			if (pageData is IHaveWebPartState)
				return new BlobPersonalizationStateHelper((PropertyLongString)((IHaveWebPartState)pageData).SYSTEM_aspnet_PersonalizationAllUsers);

			if (pageData.Property["SYSTEM_aspnet_PersonalizationAllUsers"] == null || pageData.Property["SYSTEM_aspnet_PersonalizationAllUsers"].Value == null)
				return null;

			return new BlobPersonalizationStateHelper(pageData.Property["SYSTEM_aspnet_PersonalizationAllUsers"] as PropertyLongString);
		}

		public static bool HasSharedPersonalizationState(this PageData pageData)
		{
			return (pageData.Property["SYSTEM_aspnet_PersonalizationAllUsers"] != null && pageData.Property["SYSTEM_aspnet_PersonalizationAllUsers"].Value != null);

		}

		internal static PageReference SavePage(this PageData pageData, string propertyValue, SaveAction saveAction)
		{
			// The writable clone keeps the read-only page instance unchanged.
			pageData = pageData.CreateWritableClone();
			if (pageData.Property["SYSTEM_aspnet_PersonalizationAllUsers"] == null)
			{
				// If the page type lacks the property, storage is created and the page is reloaded
				// in the same language so that the property exists.
				EPiServerUtil.CreateWebPartStorage(pageData.PageTypeID);
				pageData = DataFactory.Instance.GetPage(pageData.PageLink, new LanguageSelector(pageData.LanguageBranch)).CreateWritableClone();
			}

			pageData.Property["SYSTEM_aspnet_PersonalizationAllUsers"].Value = propertyValue;
			// Returns the reference of the version created by the save.
			return DataFactory.Instance.Save(pageData, saveAction);
		}

		public static string GetSharedWebPartsInnerText(this PageData pageData)
		{
			BlobPersonalizationStateHelper statelHelper = GetSharedPersonalizationState(pageData);
			if (statelHelper == null)
				return string.Empty;

			// Returns an empty string when the page has no shared state.
			return StripDynamicContent(statelHelper.CreateXml().InnerText);
		}

		private static string StripDynamicContent(string text)
		{
			// Removes each span whose classid equals the dynamic content ID, non-greedily and
			// across lines. For example, a<span classid="ID">b</span>c becomes ac.
			Regex getRidOfDynamicContent = new Regex(string.Format("<span.*?classid=\"{0}\".*?</span>", EPiServer.DynamicContent.DynamicContentFactory.Instance.DynamicContentId)
				, RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if(text != null)
				return getRidOfDynamicContent.Replace(text, string.Empty);

			return string.Empty;
		}
	}

	public static class XmlExtentions
	{
		public enum WpmCustomProperties
		{
			WebPartStateShared,
			DynamicWebPartsShared,
			WebPartStateUser,
			DynamicWebPartsUser,
			DynamicConnectionsUser,
			DeletedConnectionsUser,
			DeletedConnectionsShared,
			DynamicConnectionsShared,
		}

		public static XmlAttribute AppendAttribute(this XmlNode node, string AttributeName, object value)
		{
			// A null value adds nothing and returns null; otherwise the value's ToString text is
			// stored.
			if (value == null)
				return null;

			XmlAttribute a = node.Attributes.Append(node.OwnerDocument.CreateAttribute(AttributeName));
			a.Value = value.ToString();
			return a;
		}

		public static XmlNode AppendChild(this XmlNode parent, string nodeName)
		{
			return parent.AppendChild(parent.OwnerDocument.CreateElement(nodeName));
		}

		/// <summary>
		/// Returns null when the attribute is absent, instead of throwing.
		/// </summary>
		public static string AttributeValue(this XmlNode node, string attributeName)
		{
			XmlAttribute a = node.Attributes[attributeName];
			if (a != null)
				return a.Value;

			return null;
		}

		public static XmlNodeList SelectNodes(this XmlNode node, string nodeName)
		{
			return node.SelectNodes(nodeName);
		}

		public static XmlDocument RemoveObsoleteNodes(this XmlDocument xml)
		{
			//clear the rootwpm attribute
			XmlElement wpmNode = xml.SelectSingleNode("//pagedatapersonalizationprovider/webpartmanager") as XmlElement;
			// Only the first webpartmanager node under the provider root loses its controltype
			// attribute.
			if (wpmNode != null)
				wpmNode.RemoveAttribute("controltype");

			//clean up some unnecessary property nodes.
			foreach (XmlNode node in xml.SelectNodes("//webparts/webpart/property[@name='IsSaved']").Cast<XmlNode>().ToList())
				node.ParentNode.RemoveChild(node);
			// Each node set is copied into a list before any node is removed, so removals do not
			// disturb the enumeration.
			foreach (XmlNode node in xml.SelectNodes("//webparts/webpart/property[@name='IsLegacyPart']").Cast<XmlNode>().ToList())
				node.ParentNode.RemoveChild(node);
			foreach (XmlNode node in xml.SelectNodes("//webparts/webpart/property[@name='ChromeState' and @value='Normal']").Cast<XmlNode>().ToList())
				node.ParentNode.RemoveChild(node);

			//fourth step, eliminate the empty webpart nodes
			foreach (XmlNode node in xml.SelectNodes("//webparts/webpart").Cast<XmlNode>().ToList())
			{
				// A webpart left with no children, for example one whose only property was
				// IsSaved, is removed.
				if (node.ChildNodes.Count <= 0)
					node.ParentNode.RemoveChild(node);
			}

			return xml;
		}
	}

	/// <summary>
	/// Lets typed page classes expose the shared state property directly, which
	/// GetSharedPersonalizationState uses instead of a name lookup.
	/// </summary>
	public interface IHaveWebPartState
	{
		PropertyWebPartPersonalizationState SYSTEM_aspnet_PersonalizationAllUsers { get; }
	}

	/// <summary>
	/// Attribute used with searchable dynamic properties
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
	public sealed class SearchableAttribute : Attribute
	{
		/// <summary>
		/// The parameterless form marks the property as searchable.
		/// </summary>
		public SearchableAttribute() : this(true)
		{
		}

		public SearchableAttribute(bool searchable)
		{
			Boolean = searchable;
		}

		public bool Boolean { get; set; }
	}
}

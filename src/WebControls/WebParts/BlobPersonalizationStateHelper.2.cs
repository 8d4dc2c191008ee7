/*
 * Converts web part personalization state between three forms: a binary blob, an XML text kept in
 * a long-string page property, and an in-memory dictionary. Constructors fill the private _state
 * dictionary in one of two ways: by deserializing a blob through the state proxy, or by parsing
 * stored XML with CreatePersonalizationState. Text that starts with 0x or FF is first converted by
 * the legacy blob helpers. CreateXml renders _state back to the same XML schema and uses
 * CreatePropertyNode to choose how each value is written, while SerializeData hands _state to the
 * proxy for binary storage. Append and AddWebPart render both states to XML, graft the source
 * nodes into the target document and rebuild _state from it.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Schema;

using EPiServer;
using EPiServer.Core;
using EPiServer.Web;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using Dorvatix.WebParts.Providers.Legacy;

using log4net;
using Dorvatix.WebParts.Providers.Proxy;

namespace Dorvatix.WebParts.Providers.WebControls.WebParts
{
    /// <summary>
    /// Holds one personalization state in _state. Its keys are control ids, with the web part
    /// manager stored under BlobPersonalizationStateProxy.WebPartManagerPersonalizationID, and its
    /// values are the objects exposed by PersonalizationInfoProxy.ReflectedObject.
    /// </summary>
    public class BlobPersonalizationStateHelper
    {
        #region Fields
        /// <summary>
        /// These names appear in a property element's encoding attribute. XML marks a value escaped
        /// by EscapeTagInnerText, Html marks one passed through HttpUtility.HtmlEncode, and None
        /// marks one written unchanged. A missing attribute reads as None.
        /// </summary>
        private enum EncodingTypes { None, XML, Html };
        private static readonly ILog _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Its version becomes the root version attribute written by CreateXml and AddWebPart.
        /// CreatePersonalizationState later compares that version's revision with 1971 to choose
        /// how element content is decoded.
        /// </summary>
        private static AssemblyName _assemblyName = Assembly.GetExecutingAssembly().GetName();
        /// <summary>
        /// Read once when the type initializes, from the configured personalization provider. Its
        /// lower-cased name becomes the XML root element and its full name the root type attribute.
        /// Parsing looks for a root named pagedatapersonalizationprovider, so XML written here
        /// reads back only when the provider type has that name.
        /// </summary>
        private static Type _providerType = PersonalizationAdministration.Provider.GetType();
        /// <summary>
        /// Stays null when the long-string constructor gets a null or empty property or fails to
        /// parse the XML. CreateXml then yields the root element alone, and Append takes over the
        /// other state.
        /// </summary>
        private IDictionary _state;
        #endregion

        #region Properties

        /// <summary>
        /// Set only when parsing stored XML fails in the long-string constructor; the exception is
        /// kept here instead of thrown.
        /// </summary>
        public Exception LastException
        {
            get;
            private set;
        }

        /// <summary>
        /// Holds the version attribute of parsed XML. It stays null when state came from a blob, a
        /// legacy bit string or an empty property.
        /// </summary>
        public Version VersionInfo
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Builds state from a binary blob such as the one SerializeData returns. AddWebPart uses
        /// this to wrap freshly built state before merging it.
        /// </summary>
        public BlobPersonalizationStateHelper(byte[] dataBlob)
        {
            _state = BlobPersonalizationStateProxy.DeserializeData(dataBlob);
        }

        /// <summary>
        /// The format is picked from the start of the text: XML, or a legacy bit string beginning
        /// with 0x or FF. Any other non-empty text throws ArgumentException, while null or empty
        /// text returns with _state left null.
        /// </summary>
        public BlobPersonalizationStateHelper(PropertyLongString stateProperty)
        {
            if (stateProperty == null || string.IsNullOrEmpty(stateProperty.ToString()))
                return;

            string stateString = stateProperty.ToString();
            if (stateString.StartsWith("<?xml") || stateString.StartsWith("<pagedatapersonalizationprovider"))
            {
                // Only the exact PropertyLongString type is rewritten through PropertyXhtmlString;
                // subclasses keep their own ToString text.
                if (stateProperty.GetType() == typeof(PropertyLongString))
                {
                    stateString = new PropertyXhtmlString(stateProperty.ToString()).ToString();
                }
                // Escapes every '&' that does not begin a short entity so that LoadXml accepts
                // loose ampersands. For example, "A & B" becomes "A &amp; B", while "&lt;" is left
                // as it is.
                stateString = Regex.Replace(
                    stateString,
                    "&(?!\\w{2,4};)",
                    SecurityElement.Escape("&")
                    );
                // The CDATA opener here, and the closer in the next step, are turned into escaped
                // text, so a CDATA block is read as plain characters rather than as a CDATA
                // section.
                stateString = Regex.Replace(
                    stateString,
                    "<!\\[CDATA\\[",
                    SecurityElement.Escape("<![CDATA[")
                    );
                stateString = Regex.Replace(
                        stateString,
                        @"]]>",
                        SecurityElement.Escape("]]>")
                        );

                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external resources named in the stored text, such as a DTD,
                // are not fetched during LoadXml.
                xmlDoc.XmlResolver = null;
                try
                {
                    xmlDoc.LoadXml(stateString);
                    // The root must be pagedatapersonalizationprovider with a version attribute.
                    // If either is missing, the lookup throws and the exception is handled by the
                    // catch below.
                    VersionInfo = new Version(xmlDoc.SelectSingleNode("/pagedatapersonalizationprovider").Attributes["version"].Value);
                    _state = CreatePersonalizationState(xmlDoc);
                }
                catch (Exception ex)
                {
                    // Parse errors are logged and kept in LastException rather than rethrown,
                    // leaving _state null.
                    _log.Error("Error parsing value as XML", ex);
                    LastException = ex;
                }
            }
            else if (stateString.StartsWith("0x") || stateString.StartsWith("FF"))
            {
                // The bit string is turned into bytes and restored by the legacy helper before the
                // proxy deserializes it.
                byte[] data = LegacyBlobConverter.FromBitString(stateString);
                data = LegacyBlobHelper.RestorePropertyDataObjects(data);
                _state = BlobPersonalizationStateProxy.DeserializeData(data);
            }
            else
            {
                throw new ArgumentException("Invalid format in provider");
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Hands the current _state to the proxy serializer; the result can be fed back to the
        /// byte-array constructor.
        /// </summary>
        public byte[] SerializeData()
        {
            return BlobPersonalizationStateProxy.SerializeData(_state);
        }
        #endregion

        #region private Methods
        /// <summary>
        /// Rebuilds a personalization dictionary from the XML schema that CreateXml writes. The web
        /// part manager is read first because its dynamic records supply the types that non-static
        /// web parts need. Each web part's property elements are then decoded and converted to the
        /// types of the part's properties, and a property that fails is logged and skipped.
        /// </summary>
        private static IDictionary CreatePersonalizationState(XmlDocument doc)
        {
            IDictionary state = new HybridDictionary();
            HybridDictionary webPartTypesDictionary = null;

            // The revision of this version decides below whether element content is decoded by its
            // encoding attribute or by the older tag-shape rules.
            Version verion = new Version(doc.SelectSingleNode("/pagedatapersonalizationprovider").Attributes["version"].Value);

            XmlNode wpmNode = doc.SelectSingleNode("//webpartmanager");

            if (wpmNode != null)
            {
                // Receives the two sections read below, shared state and shared dynamic parts,
                // under the key names given by the WpmCustomProperties enum.
                PersonalizationDictionary customProperties = new PersonalizationDictionary(2);
                PersonalizationInfoProxy info = new PersonalizationInfoProxy(wpmNode.AttributeValue("controlid"), wpmNode.AttributeValue("controltype"), wpmNode.AttributeValue("isstatic"), null, customProperties, null);
                state.Add(BlobPersonalizationStateProxy.WebPartManagerPersonalizationID, info.ReflectedObject);

                #region WebPartStateShared
                XmlNode webPartStateShared = wpmNode.SelectSingleNode("customproperties/webpartstateshared");
                // The manager element must contain customproperties/webpartstateshared with
                // issensitive and scope attributes; parsing throws without them.
                bool isSensitive = bool.Parse(webPartStateShared.AttributeValue("issensitive"));

                PersonalizationScope scope = (PersonalizationScope)Enum.Parse(typeof(PersonalizationScope), webPartStateShared.AttributeValue("scope"));
                XmlNodeList webPartStates = webPartStateShared.SelectNodes("webpartstate");
                // Each record is flattened into four slots: id, zone id, zone index as an int and
                // the closed flag as a bool. Two records give eight slots, with the second
                // starting at index 4, and CreateXml reads the array back in steps of four.
                object[] value = new object[webPartStates.Count * 4];
                int count = 0;
                foreach (XmlNode webPartState in webPartStates)
                {
                    value[count + 0] = webPartState.AttributeValue("id");
                    value[count + 1] = webPartState.AttributeValue("zoneid");
                    value[count + 2] = int.Parse(webPartState.AttributeValue("zoneindex"));
                    value[count + 3] = bool.Parse(webPartState.AttributeValue("isclosed"));
                    count += 4;
                }
                customProperties.Add(XmlExtentions.WpmCustomProperties.WebPartStateShared.ToString(), new PersonalizationEntry(value, scope, isSensitive));
                #endregion

                #region DynamicWebPartsShared
                XmlNode dynamicWebPartsShared = wpmNode.SelectSingleNode("customproperties/dynamicwebpartsshared");
                if (dynamicWebPartsShared != null)
                {

                    isSensitive = bool.Parse(dynamicWebPartsShared.AttributeValue("issensitive"));
                    scope = (PersonalizationScope)Enum.Parse(typeof(PersonalizationScope), dynamicWebPartsShared.AttributeValue("scope"));
                    XmlNodeList dynamicWebparts = dynamicWebPartsShared.SelectNodes("dynamicwebpart");
                    value = new object[dynamicWebparts.Count * 4];
                    count = 0;
                    // Maps each dynamic part id to its resolved type for the web part loop below.
                    // A part whose type can't be resolved maps to null, and a repeated id makes
                    // Add throw.
                    webPartTypesDictionary = new HybridDictionary(dynamicWebparts.Count);

                    foreach (XmlNode dynamicWebPart in dynamicWebparts)
                    {
                        string id = dynamicWebPart.AttributeValue("id");
                        string type = dynamicWebPart.AttributeValue("type");
                        // The slot order here is id, type, path and generic id, which CreateXml
                        // reads back as i, i+1, i+2 and i+3.
                        value[count + 0] = id;
                        value[count + 1] = type;
                        value[count + 2] = dynamicWebPart.AttributeValue("path");
                        value[count + 3] = dynamicWebPart.AttributeValue("genericwebpartid");
                        count += 4;

                        // Resolves the type from the type attribute, or by loading the user
                        // control at its path when a generic web part id is present.
                        Type webPartType = GetWebPartType(dynamicWebPart);
                        webPartTypesDictionary.Add(id, webPartType);
                    }
                    customProperties.Add(XmlExtentions.WpmCustomProperties.DynamicWebPartsShared.ToString(), new PersonalizationEntry(value, scope, isSensitive));
                }
                #endregion
            }

            #region DynamicWebparts
            // Each webpart element becomes one state entry keyed by its controlid. A repeated
            // controlid makes the Add at the end throw, and that exception is not caught in this
            // method.
            XmlNodeList webParts = doc.SelectNodes("//webparts/webpart");
            foreach (XmlNode webPartNode in webParts)
            {
                Type partType = null;

                XmlNodeList properties = webPartNode.SelectNodes("property");

                HybridDictionary propertyDictionary = new HybridDictionary(properties.Count); ;

                bool isStatic = bool.Parse(webPartNode.AttributeValue("isstatic"));

                VirtualPathProxy vPath = null;

                if (!isStatic)
                {
                    // A user control part's controlid has the form 'partid$genericid', and only
                    // the part before '$' matches a dynamic record id. For example, 'wp123$wp456'
                    // looks up 'wp123'. The lookup uses the table built above, so non-static parts
                    // need the dynamicwebpartsshared section.
                    string[] ids = webPartNode.AttributeValue("controlid").Split(new char[] { '$' });
                    string userControlId = ids[0];
                    partType = webPartTypesDictionary[userControlId] as Type;
                }
                else
                {
                    string controlVirtualPath = webPartNode.AttributeValue("controlvpath");

                    if (!string.IsNullOrEmpty(controlVirtualPath))
                    {
                        // Static parts are typed by loading their control through the current
                        // request's page, which needs an HTTP context whose handler is a Page. The
                        // base type of the loaded control is kept rather than the loaded type
                        // itself.
                        partType = ((Page)HttpContext.Current.Handler).LoadControl(controlVirtualPath).GetType().BaseType;
                        vPath = new VirtualPathProxy(controlVirtualPath);
                    }

                }

                // The instance exists only to read the default PropertyData objects of the part's
                // properties. Activator needs a public parameterless constructor on the type.
                object webpartInstance = partType == null ? null : Activator.CreateInstance(partType);

                string key = string.Empty;
                string val = string.Empty;

                foreach (XmlNode property in properties)
                {
                    try
                    {
                        key = property.AttributeValue("name");
                        val = string.Empty;

                        XmlAttribute valueAttributeValue = property.Attributes["value"];
                        XmlAttribute internaltype = property.Attributes["internaltype"];

                        bool isPageLink = false;
                        // The value comes from the first of these that applies: the href of a
                        // PermanentLink child link, a value attribute, or the element's content.
                        if (internaltype != null && internaltype.Value == "PermanentLink")
                        {
                            val = property.SelectSingleNode("a").Attributes["href"].Value;
                            isPageLink = true;
                        }
                        else if (valueAttributeValue != null)
                        {
                            val = property.AttributeValue("value");
                        }
                        else
                        {
                            // A missing encoding attribute counts as None, and an unknown name
                            // throws so the catch below skips the property. The encoding is parsed
                            // even for old revisions, where it is then not used.
                            EncodingTypes encoding = (EncodingTypes)Enum.Parse(typeof(EncodingTypes), property.AttributeValue("encoding") ?? BlobPersonalizationStateHelper.EncodingTypes.None.ToString());

                            // For revisions below 1971 the encoding attribute is not consulted.
                            // Instead, the content is classified by whether its text or its inner
                            // XML starts with something shaped like a tag, such as '<p>'.
                            if (verion.Revision < 1971)
                            {
                                // If the decoded text itself starts with a tag, the markup was
                                // stored escaped. For example, content '&lt;p&gt;hi&lt;/p&gt;'
                                // gives the InnerText '<p>hi</p>'.
                                if (Regex.IsMatch(property.InnerText, "^<.([^>]*)>"))
                                {
                                    val = property.InnerText;
                                }
                                else if (Regex.IsMatch(property.InnerXml, "^<.([^>]*)>"))
                                {
                                    // Turns "&amp;" back into "&" unless it is followed by "amp;".
                                    // This reverses the XML escaping that CreatePropertyNode
                                    // applied through EscapeTagInnerText.
                                    val = Regex.Replace(property.InnerXml, "&amp;(?!amp;)", "&", RegexOptions.IgnoreCase);
                                }
                                else
                                {
                                    // Plain text is HTML-decoded once more. For example,
                                    // '&amp;amp;' in the XML reads as '&amp;' in InnerText and as
                                    // '&' after decoding.
                                    val = HttpUtility.HtmlDecode(property.InnerText);
                                }
                            }
                            else
                            {
                                // Each case mirrors one branch of CreatePropertyNode. Html
                                // reverses HtmlEncode, XML reverses the ampersand escaping of
                                // EscapeTagInnerText, and None takes the content exactly as it was
                                // written into InnerXml.
                                switch (encoding)
                                {
                                    case EncodingTypes.Html:
                                        val = HttpUtility.HtmlDecode(property.InnerText);
                                        break;
                                    case EncodingTypes.XML:
                                        val = Regex.Replace(property.InnerXml, "&amp;(?!amp;)", "&", RegexOptions.IgnoreCase);
                                        break;
                                    default:
                                        val = property.InnerXml;
                                        break;
                                }

                            }
                        }

                        // ChromeState is stored as a PartChromeState value even when the part's
                        // type is unknown, so it is kept for parts that fail to load.
                        if (key == "ChromeState")
                        {
                            PartChromeState chromeState = (PartChromeState)Enum.Parse(typeof(PartChromeState), val);
                            propertyDictionary.Add(key, chromeState);
                            continue;
                        }


                        if (partType == null) // no point in continuing
                            continue;

                        // The lookup includes non-public instance properties, and a name the type
                        // lacks is skipped without any error.
                        PropertyInfo pi = partType.GetProperty(key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                        if (pi == null) // no point in continuing
                            continue;

                        if (pi.PropertyType.IsSubclassOf(typeof(PropertyData)))
                        {
                            // Special handling of PropertyPageReference
                            // because page reference should resolved every time in order to keep language sync and support movements (via move replace link)
                            PropertyData val_pd = Activator.CreateInstance(pi.PropertyType) as PropertyData;
                            // If the fresh instance already holds a PropertyData object for this
                            // property, that object is reused and given the stored value, with
                            // everything else it carries kept. Otherwise the new empty one is
                            // used.
                            var pd = pi.GetValue(webpartInstance, null) as PropertyData;

                            val_pd = pd ?? val_pd;
                            val_pd.Name = key;

                            // A '~/link/...' value is a permanent link, and its GUID is resolved
                            // to the page's current reference.
                            if (pi.PropertyType == typeof(PropertyPageReference) && val.StartsWith("~/link/"))
                            {
                                val_pd.Value = PermanentLinkUtility.FindPageReference(PermanentLinkUtility.GetGuid(val));
                            }
                            else if ((val_pd is PropertyPageReference && isPageLink))
                            {
                                // An href read from a PermanentLink element is a rendered URL
                                // rather than a permanent link, so it is parsed as a page URL.
                                val_pd.Value = PageReference.ParseUrl(val);
                            }
                            else
                            {
                                // Any other PropertyData parses the text through its own
                                // ParseToObject, and only the resulting Value is copied over.
                                val_pd.Value = val_pd.ParseToObject((val ?? String.Empty).ToString()).Value;
                            }

                            propertyDictionary.Add(key, val_pd);
                        }
                        else
                        {
                            object val_o = null;
                            if (pi.PropertyType.IsEnum)
                            {
                                val_o = Enum.Parse(pi.PropertyType, val);
                            }
                            else
                            {
                                // Non-PropertyData values are converted with the type's public
                                // static Parse(string), if it has one. Otherwise the raw string is stored.
                                MethodInfo m = pi.PropertyType.GetMethod("Parse", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
                                // The null target is ignored because the method is static. For
                                // example, an int property given '5' becomes 5 through int.Parse,
                                // while a string property has no Parse(string) and keeps the raw
                                // text.
                                val_o = m == null ? (object)val : m.Invoke(val_o, new object[] { val });
                            }

                            // A null result throws so that the catch logs the property as
                            // unparseable and leaves it out of the dictionary.
                            if (val_o != null)
                                propertyDictionary.Add(key, val_o);
                            else
                                throw new ArgumentException("Unable to parse object of type " + pi.PropertyType.ToString());
                        }


                    }
                    catch (Exception ex)
                    {
                        // The message names the part by its resolved type, or by its controltype
                        // attribute when no type was found.
                        string msg = string.Format("Error reconstructing property:{0}.{1} - {2}", partType == null ? webPartNode.AttributeValue("controltype") : partType.FullName, key, ex.Message);
                        _log.Error(msg, ex);
                        // One bad property never drops the whole part; the remaining properties
                        // are still read.
                        continue; // silently continue
                    }
                }

                PersonalizationInfoProxy webPartInfo = new PersonalizationInfoProxy(webPartNode.AttributeValue("controlid"), webPartNode.AttributeValue("controltype"), webPartNode.AttributeValue("isstatic"), vPath, null, propertyDictionary);
                // Web part entries carry properties and a virtual path but no custom properties,
                // the reverse of the manager entry.
                state.Add(webPartNode.AttributeValue("controlid"), webPartInfo.ReflectedObject);
            }
            #endregion

            return state;
        }

        /// <summary>
        /// Renders only the shared scope.
        /// </summary>
        public XmlDocument CreateXml()
        {
            return CreateXml(PersonalizationScope.Shared);
        }

        /// <summary>
        /// Renders _state to XML. The output is a root named after the provider type, then a
        /// webpartmanager section with the requested scope's state and dynamic parts, then a
        /// webparts section with one webpart element for every other entry. Parts are sorted by
        /// control id and properties by name, so the output does not depend on dictionary order.
        /// </summary>
        public XmlDocument CreateXml(PersonalizationScope scope)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", "yes"));
            doc.Schemas.Add(new XmlSchema());
            // The version written is the executing assembly's, and its revision later selects the
            // decoding rules. The OwnerElement calls step back from each added attribute to the
            // root element.
            XmlNode pageData = doc.AppendChild(doc.CreateElement(_providerType.Name.ToLower()).AppendAttribute("version", _assemblyName.Version).OwnerElement.AppendAttribute("type", _providerType.FullName).OwnerElement);

            if (_state == null || _state.Count == 0)
                return doc;

            string serializationKey = BlobPersonalizationStateProxy.WebPartManagerPersonalizationID;

            // A state without a manager entry gets no webpartmanager section, and Append then
            // treats this document as having nothing to merge into.
            if (_state.Contains(serializationKey))
            {
                PersonalizationInfoProxy wpm = new PersonalizationInfoProxy(_state[serializationKey]);

                // For User scope the user keys are read, but the sections below are still written
                // under the shared element names, so parsing reads them back as shared.
                XmlExtentions.WpmCustomProperties stateKey = scope.Equals(PersonalizationScope.Shared) ? XmlExtentions.WpmCustomProperties.WebPartStateShared : XmlExtentions.WpmCustomProperties.WebPartStateUser;
                XmlExtentions.WpmCustomProperties dynamicWebPartsKey = scope.Equals(PersonalizationScope.Shared) ? XmlExtentions.WpmCustomProperties.DynamicWebPartsShared : XmlExtentions.WpmCustomProperties.DynamicWebPartsUser;

                // A scope with no entry, such as the user scope of a rebuilt state, is written as
                // an empty one.
                PersonalizationEntry stateData = wpm.CustomProperties[stateKey.ToString()] ?? new PersonalizationEntry(new object[0], scope, false);
                // This entry may be null, in which case the dynamicwebpartsshared section is left
                // out.
                PersonalizationEntry dynamicWebPartsData = wpm.CustomProperties[dynamicWebPartsKey.ToString()];

                // Any custom property other than the four known state keys stops rendering with
                // NotSupportedException rather than being dropped silently.
                foreach (string keyName in wpm.CustomProperties.GetKeyArray())
                {
                    if (!keyName.Equals(XmlExtentions.WpmCustomProperties.WebPartStateShared.ToString())
                    && !keyName.Equals(XmlExtentions.WpmCustomProperties.DynamicWebPartsShared.ToString())
                    && !keyName.Equals(XmlExtentions.WpmCustomProperties.WebPartStateUser.ToString())
                    && !keyName.Equals(XmlExtentions.WpmCustomProperties.DynamicWebPartsUser.ToString()))
                    {
                        string msg = string.Format("State {0} is not supported yet in {1}", keyName, _providerType.Name);
                        throw new NotSupportedException(msg);
                    }
                }

                #region webpartmanager
                XmlNode webpartmanager = pageData.AppendChild("webpartmanager");
                webpartmanager.AppendAttribute("controlid", wpm.ControlID);
                webpartmanager.AppendAttribute("controltype", wpm.ControlType.ToString());
                webpartmanager.AppendAttribute("isstatic", wpm.IsStatic);

                #region customproperties
                XmlNode customproperties = webpartmanager.AppendChild("customproperties");

                #region WebPartStateShared
                XmlNode webpartstateshared = customproperties.AppendChild(doc.CreateElement(XmlExtentions.WpmCustomProperties.WebPartStateShared.ToString().ToLower()));
                webpartstateshared.AppendAttribute("issensitive", stateData.IsSensitive);
                webpartstateshared.AppendAttribute("scope", stateData.Scope);

                // Read in steps of four, in the slot order that CreatePersonalizationState wrote,
                // so the array length must be a multiple of four.
                object[] valueList = stateData.Value as object[];
                for (int i = 0; i < valueList.Length; i += 4)
                {
                    XmlNode webpartstate = webpartstateshared.AppendChild("webpartstate");
                    webpartstate.AppendAttribute("id", valueList[i]);
                    webpartstate.AppendAttribute("zoneid", valueList[i + 1]);
                    webpartstate.AppendAttribute("zoneindex", valueList[i + 2]);
                    webpartstate.AppendAttribute("isclosed", valueList[i + 3]);
                }
                #endregion

                #region DynamicWebpartsShared
                if (dynamicWebPartsData != null)
                {
                    XmlNode webpartstatesdynamic = customproperties.AppendChild(doc.CreateElement(XmlExtentions.WpmCustomProperties.DynamicWebPartsShared.ToString().ToLower()));
                    webpartstatesdynamic.AppendAttribute("issensitive", dynamicWebPartsData.IsSensitive);
                    webpartstatesdynamic.AppendAttribute("scope", dynamicWebPartsData.Scope);
                    if (dynamicWebPartsData != null)
                    {
                        valueList = dynamicWebPartsData.Value as object[];
                        for (int i = 0; i < valueList.Length; i += 4)
                        {
                            XmlNode dynamicwebpart = webpartstatesdynamic.AppendChild("dynamicwebpart");
                            dynamicwebpart.AppendAttribute("id", valueList[i]);
                            // The slots hold id, type, path and generic id in that order, so index
                            // i+2 is the path and i+1 is the type.
                            dynamicwebpart.AppendAttribute("path", valueList[i + 2]);
                            dynamicwebpart.AppendAttribute("genericwebpartid", valueList[i + 3]);
                            dynamicwebpart.AppendAttribute("type", valueList[i + 1]);
                        }
                    }
                }
                #endregion
                #endregion
                #endregion
            }

            #region webparts
            // Sorting by control id makes the webpart elements come out in a stable order;
            // SortedList.Add throws on a repeated control id.
            SortedList webPartList = new SortedList(_state.Count);
            XmlNode webPartsElement = pageData.AppendChild("webparts");

            foreach (DictionaryEntry stateItem in _state)
            {
                string idString = stateItem.Key.ToString();
                if (idString.Equals(BlobPersonalizationStateProxy.WebPartManagerPersonalizationID))
                    continue;

                PersonalizationInfoProxy info = new PersonalizationInfoProxy(stateItem.Value);
                XmlElement webPartElement = doc.CreateElement("webpart");
                // The element stays outside the tree until every part is built, and the elements
                // are then appended in sorted order. It already belongs to doc, so
                // CreatePropertyNode can still search doc through OwnerDocument.
                webPartList.Add(info.ControlID, webPartElement);
                webPartElement.AppendAttribute("controlid", info.ControlID);
                webPartElement.AppendAttribute("controltype", info.ControlType);
                webPartElement.AppendAttribute("isstatic", info.IsStatic);
                if (info.ControlVPath != null)
                    webPartElement.AppendAttribute("controlvpath", info.ControlVPath.ToString());

                SortedList properties = new SortedList();
                foreach (DictionaryEntry property in info.Properties)
                {
                    // Title is not written for static parts.
                    if (info.IsStatic && property.Key.ToString().Equals("Title"))
                        continue;

                    properties.Add(property.Key.ToString(), property.Value);
                }

                foreach (string key in properties.Keys)
                {
                    // The part id passed on is the control id before any '$', which is the id the
                    // dynamic records use. Those records are already in doc because the manager
                    // section was written first.
                    CreatePropertyNode(webPartElement, info.ControlID.Split(new char[] { '$' })[0], key, properties[key]);
                }
            }

            foreach (XmlNode webPartElement in webPartList.Values)
            {
                webPartsElement.AppendChild(webPartElement);
            }

            return doc;
            #endregion
        }

        /// <summary>
        /// Writes one property element. It chooses between a value attribute, a link child or inner
        /// markup, and records how the text was escaped so that CreatePersonalizationState can
        /// reverse it.
        /// </summary>
        private void CreatePropertyNode(XmlNode webPartElement, string partId, string key, object propertyValue)
        {
            XmlNode node = webPartElement.AppendChild("property");
            node.AppendAttribute("name", key);

            // A null value leaves an element with only a name, which reads back as an empty
            // string.
            if (propertyValue == null)
                return;

            PropertyData pd = propertyValue as PropertyData;
            // A plain value is written through ToString into a value attribute, which the parser
            // prefers over element content.
            if (pd == null)
            {
                node.AppendAttribute("value", propertyValue.ToString());
                return;
            }

            if (pd.Value == null)
            {
                return;
            }

            // Finds this part's dynamic record in the document being built. Static parts have no
            // such record, so they skip the check below.
            XmlNode dynamicWebPart = webPartElement.OwnerDocument.SelectSingleNode(string.Format("//webpartmanager/customproperties/dynamicwebpartsshared/dynamicwebpart[@id='{0}']", partId));

            if (dynamicWebPart != null)
            {
                Type wpType = GetWebPartType(dynamicWebPart);

                PropertyInfo pi = wpType == null ? null : wpType.GetProperty(key);
                if (pi != null)
                {
                    object[] searchableAttributes = pi.GetCustomAttributes(typeof(SearchableAttribute), true);
                    // A property marked with exactly one Searchable attribute whose Boolean is
                    // false is written as a plain value attribute. It bypasses the link and
                    // encoding handling below.
                    if (searchableAttributes.Length == 1 && !((SearchableAttribute)searchableAttributes[0]).Boolean)
                    {
                        node.AppendAttribute("value", pd.Value.ToString());
                        return;
                    }
                }
            }



            // Special handling of PropertyPageReference because
            // page reference should be resolved every time in order to keep language sync
            if (pd is PropertyPageReference)
            {
                try
                {
                    PageReference pr = pd.Value as PageReference;
                    // A self reference or an empty reference writes no content, leaving only the
                    // name.
                    if (pr != PageReference.SelfReference && !PageReference.IsNullOrEmpty(pr))
                    {
                        string renderedLink = string.Empty;
                        PageData pg = DataFactory.Instance.GetPage(pr);
                        // Pages with an External link type are written as the page type's file
                        // name plus an id query. For example, file 'Page.aspx' and id 42 give
                        // 'Page.aspx?id=42'. Other pages use their PageLinkUrl property.
                        if (pg.LinkType == PageShortcutType.External)
                        {
                            PageType pt = PageType.Load(pg.PageTypeID);
                            renderedLink = pt.FileName + "?id=" + pr.ID;
                        }
                        else
                        {
                            renderedLink = pg.Property["PageLinkUrl"].Value as string;
                        }

                        node.AppendAttribute("internaltype", "PermanentLink");
                        // The href is escaped before it is placed in InnerXml, and parsing reads
                        // it back through the PermanentLink branch.
                        node.InnerXml = string.Format("<a href=\"{0}\"></a>", SecurityElement.Escape(renderedLink));
                    }
                }
                catch (PageNotFoundException exc)
                {
                    _log.Warn("Persisted page reference is invalid", exc);
                    // Do nothing - result in pageReference not being serialized
                }
                // Every page reference returns here, whether or not a link was written.
                return;
            }

            if (pd is PropertyUrl)
            {
                // URLs use the same link element as page references. On parsing they are not page
                // references, so the href goes through the property's ParseToObject.
                node.AppendAttribute("internaltype", "PermanentLink");
                node.InnerXml =
                    string.Format(
                        "<a href=\"{0}\"></a>",
                        SecurityElement.Escape(pd.Value as String));
                return;
            }

            string val = pd.Value.ToString();

            // If the value parses as element content, it is written unchanged with no encoding
            // attribute.
            bool validXml = IsValidXml(val);

            EncodingTypes encoding = EncodingTypes.None;
            if (!validXml)
            {
                // Otherwise, escaping '&' and quotes in tag text is tried. For example, 'a & b' is
                // invalid, escapes to 'a &amp; b', which parses, so the XML encoding is recorded.
                string escaped = EscapeTagInnerText(val);
                validXml = IsValidXml(escaped);
                if (validXml && !escaped.Equals(val))
                {
                    encoding = EncodingTypes.XML;
                    val = escaped;
                }
            }

            // Text that is still invalid is HTML-encoded. For example, '<b>x' has no closing tag,
            // gains nothing from the XML escaping, and becomes '&lt;b&gt;x' with the Html
            // encoding.
            if (!validXml)
            {
                string escaped = HttpUtility.HtmlEncode(val);
                if (!escaped.Equals(val))
                {
                    encoding = EncodingTypes.Html;
                    val = escaped;
                }

            }

            // The attribute is written only when the text was changed, so None never appears
            // explicitly.
            if (encoding != EncodingTypes.None) node.AppendAttribute("encoding", encoding.ToString());

            // String properties put the text into the element as markup, and other types get a
            // value attribute. The parser reads a value attribute before looking at any encoding
            // attribute.
            if (pd is PropertyLongString || pd.GetType().IsSubclassOf(typeof(PropertyLongString)) || pd is PropertyString)
            {
                node.InnerXml = val;
            }
            else
            {
                node.AppendAttribute("value", val);
            }

        }

        /// <summary>
        /// Tests whether the text is well-formed as element content by wrapping it in a root
        /// element. Failures are logged as warnings and return false.
        /// </summary>
        private static bool IsValidXml(string value)
        {
            try
            {
                XmlDocument testDoc = new XmlDocument();
                testDoc.XmlResolver = null;
                testDoc.LoadXml(string.Format("<root>{0}</root>", value));
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn("Parse property as xml failed, parsing as html instead", ex);
            }

            return false;
        }

        /// <summary>
        /// Merges another helper's shared state into this one. Both states are rendered to XML, the
        /// source's state records, dynamic records and web parts are copied into the target
        /// document, and _state is rebuilt from it. If this state has no manager section, the other
        /// helper's dictionary object is assigned as is and is then shared by both helpers.
        /// </summary>
        public void Append(BlobPersonalizationStateHelper datablob)
        {
            XmlDocument docTarget = CreateXml();
            XmlDocument docSource = datablob.CreateXml();

            XmlNode webpartstateshared = docTarget.SelectSingleNode("//webpartmanager/customproperties/webpartstateshared");
            if (webpartstateshared == null)
            {
                _state = datablob._state;
                return;
            }
            #region webpartstateshared merge
            // Source records are appended after the target's, so the zone positions of both are
            // kept side by side.
            foreach (XmlNode webpartstate in docSource.SelectNodes("//webpartmanager/customproperties/webpartstateshared/webpartstate"))
            {
                webpartstateshared.AppendChild(docTarget.ImportNode(webpartstate, true));
            }
            #endregion

            #region dynamicwebpartshared merge
            XmlNode dynamicwebpartshared = docTarget.SelectSingleNode("//webpartmanager/customproperties/dynamicwebpartsshared");
            // A target with only static parts takes over the source's section, without its records.
            XmlNode sourceDynamicwebpartshared = docSource.SelectSingleNode("//webpartmanager/customproperties/dynamicwebpartsshared");
            if (dynamicwebpartshared == null && sourceDynamicwebpartshared != null)
                dynamicwebpartshared = webpartstateshared.ParentNode.AppendChild(docTarget.ImportNode(sourceDynamicwebpartshared, false));
            foreach (XmlNode dynamicwebpart in docSource.SelectNodes("//webpartmanager/customproperties/dynamicwebpartsshared/dynamicwebpart"))
            {
                dynamicwebpartshared.AppendChild(docTarget.ImportNode(dynamicwebpart, true));
            }
            #endregion

            #region webparts merge
            XmlNode webParts = docTarget.SelectSingleNode("//webparts");
            XmlNode webPart;
            foreach (XmlNode webPartEnew in docSource.SelectNodes("//webparts/webpart"))
            {
                // The property is added to the source element before import, so every merged part
                // carries AllowDelete set to false.
                webPart = webPartEnew.AppendChild("property");
                webPart.AppendAttribute("name", "AllowDelete");
                webPart.AppendAttribute("value", "false");
                webParts.AppendChild(docTarget.ImportNode(webPartEnew, true));
            }
            // Rebuilding requires control ids to differ between the two states, because a repeated
            // id makes CreatePersonalizationState throw.
            _state = CreatePersonalizationState(docTarget);
            #endregion
        }

        /// <summary>
        /// Adds a part that is not a user control.
        /// </summary>
        public void AddWebPart(Control wp, string zoneID, int zoneIndex)
        {
            AddWebPart(wp, null, zoneID, zoneIndex);
        }

        /// <summary>
        /// Adds a new, unnamed web part at a zone position. It builds a one-part document in the
        /// stored schema, converts that to state and merges it through Append. A user control is
        /// recorded through a generic web part: the zone record uses a second generated id, and the
        /// webpart element's control id joins both ids with '$'.
        /// </summary>
        public void AddWebPart(Control wp, string pathToUserControl, string zoneID, int zoneIndex)
        {
            bool isUserControlWebPart = !string.IsNullOrEmpty(pathToUserControl);

            if (!string.IsNullOrEmpty(wp.ID))
                throw new InvalidProgramException("Cannot add webparts which allready has an ID");

            if (!(wp is IWebPart))
                throw new ArgumentException("Only controls which implement IWebPart interface is supported yet.");

            // UserControl parts need a path because their type is later recovered by loading the
            // control from that path.
            if (!isUserControlWebPart && wp is UserControl)
                throw new ArgumentException("Path to user control is not provided for UserControls based WebPart");

            // The passed control's ID is set here, so the call changes the caller's control.
            wp.ID = CreateWebPartId();

            string genericWebPartId = isUserControlWebPart ? CreateWebPartId() : string.Empty;


            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", "yes"));
            doc.Schemas.Add(new XmlSchema());
            XmlNode pageData = doc.AppendChild(doc.CreateElement(_providerType.Name.ToLower()).AppendAttribute("version", _assemblyName.Version).OwnerElement.AppendAttribute("type", _providerType.FullName).OwnerElement);

            #region webpartmanager

            XmlNode webpartmanager = pageData.AppendChild("webpartmanager");
            webpartmanager.AppendAttribute("controlid", "__wpm");
            webpartmanager.AppendAttribute("controltype", typeof(WebPartManager).FullName);
            webpartmanager.AppendAttribute("isstatic", "True");

            #region customproperties
            XmlNode customproperties = webpartmanager.AppendChild("customproperties");

            #region WebPartStateShared
            XmlNode webpartstateshared = customproperties.AppendChild(doc.CreateElement(XmlExtentions.WpmCustomProperties.WebPartStateShared.ToString().ToLower()));
            webpartstateshared.AppendAttribute("issensitive", "False");
            webpartstateshared.AppendAttribute("scope", "Shared");
            XmlNode webpartstate = webpartstateshared.AppendChild("webpartstate");
            // The zone record names the generic wrapper for user controls and the part itself
            // otherwise.
            webpartstate.AppendAttribute("id", isUserControlWebPart ? genericWebPartId : wp.ID);
            webpartstate.AppendAttribute("zoneid", zoneID);
            webpartstate.AppendAttribute("zoneindex", zoneIndex);
            webpartstate.AppendAttribute("isclosed", "False");

            #endregion

            #region DynamicWebpartsShared
            XmlNode webpartstatesdynamic = customproperties.AppendChild(doc.CreateElement(XmlExtentions.WpmCustomProperties.DynamicWebPartsShared.ToString().ToLower()));
            webpartstatesdynamic.AppendAttribute("issensitive", "False");
            webpartstatesdynamic.AppendAttribute("scope", "Shared");
            XmlNode dynamicwebpart = webpartstatesdynamic.AppendChild("dynamicwebpart");
            dynamicwebpart.AppendAttribute("id", wp.ID);

            // For user controls the recorded type is UserControl itself. The real type comes from
            // loading the path, which GetWebPartType does whenever a generic id is present.
            if (isUserControlWebPart)
            {
                dynamicwebpart.AppendAttribute("path", pathToUserControl);
                dynamicwebpart.AppendAttribute("genericwebpartid", genericWebPartId);
                dynamicwebpart.AppendAttribute("type", typeof(UserControl).AssemblyQualifiedName);
            }
            else
            {
                dynamicwebpart.AppendAttribute("type", wp.GetType().FullName);
            }
            #endregion


            #endregion

            #endregion



            #region webparts

            XmlNode webParts = pageData.AppendChild("webparts");
            XmlNode webPart = webParts.AppendChild("webpart");
            // For example, ids 'wp12' and 'wp34' give 'wp12$wp34', and CreatePersonalizationState
            // splits this at '$' to find the dynamic record 'wp12'.
            webPart.AppendAttribute("controlid", isUserControlWebPart ? string.Format("{0}${1}", wp.ID, genericWebPartId) : wp.ID);
            webPart.AppendAttribute("isstatic", "False");

            // Only public instance properties whose type derives from PropertyData and that carry
            // PersonalizableAttribute are written. The dynamic record is already in doc, so
            // CreatePropertyNode can find it by wp.ID.
            PropertyInfo[] myProperties = wp.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            object[] wpAttributes;
            foreach (PropertyInfo pi in myProperties)
            {
                wpAttributes = pi.GetCustomAttributes(typeof(PersonalizableAttribute), true);
                if (pi.PropertyType.IsSubclassOf(typeof(PropertyData)) && wpAttributes.Length >= 1)
                    CreatePropertyNode(webPart, wp.ID, pi.Name, pi.GetValue(wp, null));
            }
            #endregion

            // The new state goes through a serialize and deserialize round trip into a separate
            // helper, which Append then renders to XML again.
            IDictionary newState = CreatePersonalizationState(doc);
            BlobPersonalizationStateHelper newData = new BlobPersonalizationStateHelper(BlobPersonalizationStateProxy.SerializeData(newState));
            Append(newData);
        }

        /// <summary>
        /// Compares two helpers by their shared-scope XML rather than by reference. An empty
        /// webparts element counts the same as none.
        /// </summary>
        public bool Equals(object compareObject)
        {
            BlobPersonalizationStateHelper compareState = compareObject as BlobPersonalizationStateHelper;
            if (compareState == null)
                return false;

            XmlDocument thisDoc = CreateXml(PersonalizationScope.Shared);
            XmlDocument otherDoc = compareState.CreateXml(PersonalizationScope.Shared);

            thisDoc = thisDoc.RemoveObsoleteNodes();
            otherDoc = otherDoc.RemoveObsoleteNodes();

            XmlNode webParts = thisDoc.SelectSingleNode("//webparts");
            if (webParts != null && webParts.ChildNodes.Count == 0)
            {
                webParts.ParentNode.RemoveChild(webParts);
            }
            webParts = otherDoc.SelectSingleNode("//webparts");
            if (webParts != null && webParts.ChildNodes.Count == 0)
            {
                webParts.ParentNode.RemoveChild(webParts);
            }
            return thisDoc.SelectSingleNode("//*").InnerXml.Equals(otherDoc.SelectSingleNode("//*").InnerXml);
        }

        #endregion

        #region Static helpers

        /// <summary>
        /// Resolves the type of a dynamic web part record. It throws when id or type is empty and
        /// returns null when the type can't be found or the control can't be loaded.
        /// </summary>
        internal static Type GetWebPartType(XmlNode dynamicWebPartNode)
        {
            string id = dynamicWebPartNode.AttributeValue("id");
            string type = dynamicWebPartNode.AttributeValue("type");
            string path = dynamicWebPartNode.AttributeValue("path");
            string genericWebPartId = dynamicWebPartNode.AttributeValue("genericwebpartid");

            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(type))
                throw new ArgumentException("DynamicWebPartNode does not contain ID and Type.");

            Type webPartType = null;

            if (string.IsNullOrEmpty(genericWebPartId))
            {
                // The type is looked up without throwing and ignoring case, so an unknown name
                // yields null.
                webPartType = BuildManager.GetType(type, false, true);
            }
            else
            {
                Page page = HttpContext.Current.Handler as Page;
                try
                {
                    // A generic id marks a user control, whose type is found by loading it from
                    // path through the current page. Any failure, including a handler that is not
                    // a Page, is logged and yields null.
                    webPartType = (page.LoadControl(path) as UserControl).GetType().BaseType;
                }
                catch (Exception ex)
                {
                    _log.Warn("Unable load webpart. Skipping silently", ex);
                }

            }
            return webPartType;
        }

        /// <summary>
        /// Escapes '&amp;', apostrophes and double quotes inside text between tags, leaving tag
        /// names and attribute values untouched, for CreatePropertyNode's XML encoding.
        /// </summary>
        private string EscapeTagInnerText(string html)
        {
            char[] escape = new char[] { '&', '\'', '\"' };
            foreach (char c in escape)
            {
                html = EscapeTagInnerText(html, c.ToString());
            }
            // After the inner-text pass, any '&' not followed by 2 to 4 word characters and ';' is
            // escaped anywhere in the string. Entities such as "&lt;" stay as they are.
            html = Regex.Replace(html, "&(?!\\w{2,4};)", SecurityElement.Escape("&"));
            return html;
        }

        private string EscapeTagInnerText(string html, string find)
        {
            string replace = SecurityElement.Escape(find);

            // Only '&' escapes to a string that starts with itself, so only it gets a '(?!amp;)'
            // lookahead; for quotes this part is empty.
            string equalsToReplaceText = replace.StartsWith(find) ? String.Format("(?!{0})", replace.Replace(find, string.Empty)) : string.Empty;
            // The lookbehind and lookahead limit a match to text between a '>' and the next '<',
            // so attribute values and tag names are left alone. The negative lookahead skips text
            // already escaped, e.g. "&amp;" is not turned into "&amp;amp;".
            Regex rx = new Regex(String.Format("(?<=>[^<>]*)({0}{1})(?=([^<>]*)<)", find, equalsToReplaceText));
            return rx.Replace(html, replace);
        }

        /// <summary>
        /// Ids are 'wp' followed by the decimal absolute value of a new GUID's hash code. For
        /// example, a hash of -123 gives 'wp123'.
        /// </summary>
        private string CreateWebPartId()
        {
            return "wp" + Math.Abs(Guid.NewGuid().GetHashCode()).ToString(CultureInfo.InvariantCulture);
        }
        #endregion
    }
}

/*
 * Converts web part personalization state between the dictionary that a binary blob deserializes
 * to and an XML document, in both directions. CreateXml walks the state dictionary and writes two
 * things: a web part manager element holding zone placements and dynamic part type records, and
 * one webpart element per control with its properties sorted by name. It encodes each value so the
 * text stays well-formed XML. CreatePersonalizationState reverses this, rebuilding typed property
 * values by reflecting over each part's type. Remove, Append and AddWebPart edit an XML rendering
 * and rebuild _state from it, so _state is the one shared value that the public methods read and
 * replace. The PropertyLongString constructor also accepts string-encoded binary blobs starting
 * with 0x or FF and XML written with older value encodings.
 */
#region Imports

using System;
using System.Collections;
using System.Collections.Specialized;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using log4net;
using Dorvatix.WebParts.Providers.Legacy;
using Dorvatix.WebParts.Providers.Proxy;
using System.Reflection;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Globalization;
using System.Web.UI.WebControls;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using EPiServer.Web;

#endregion

namespace Dorvatix.WebParts.Providers.WebControls.WebParts
{
    ///<remarks>
    /// Class must be in the same assembly as WebControls because version is based on assemblyName.Version
    /// Changes made directly in datablobs written directly to sql may be overidden
    ///</remarks>
    public class BlobPersonalizationStateHelper
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Its Version becomes the version attribute on every generated root element.
        /// CreatePersonalizationState reads that attribute back to choose how property values
        /// without a value attribute were encoded.
        /// </summary>
        private static AssemblyName _assemblyName = Assembly.GetExecutingAssembly().GetName();
        /// <summary>
        /// Resolved once from the configured personalization provider. Its lower-cased Name names
        /// the XML root element and its FullName fills the root's type attribute. Documents are
        /// read back from the root /pagedatapersonalizationprovider, so generated XML round-trips
        /// only when this name lower-cases to that.
        /// </summary>
        private static Type _providerType = PersonalizationAdministration.Provider.GetType();
        /// <summary>
        /// Holds the personalization dictionary keyed by control id, with the web part manager
        /// under its own key. Every public operation either serializes it or replaces it with a
        /// dictionary rebuilt from XML. It stays null when the PropertyLongString constructor gets
        /// an empty value or fails to parse XML.
        /// </summary>
        private IDictionary _state;

        /// <summary>
        /// Removes webpart from blob. Value from specified blob is used to compare
        /// </summary>
        /// <param name="datablob"></param>
        public void Remove(BlobPersonalizationStateHelper datablob)
        {
            // A null blob leaves the current state untouched.
            if (datablob == null)
                return;

            // Both sides are rendered to shared-scope XML so that entries can be matched by their
            // id attributes rather than by dictionary contents.
            var doc = CreateXml();

            var datablobDoc = datablob.CreateXml(PersonalizationScope.Shared);

            var nodeWebPartState = doc.SelectSingleNode(
                "//webpartmanager/customproperties/webpartstateshared");
            // When this state has no shared webpart state element, for instance because it was
            // empty and CreateXml returned only a root, there is nothing to remove.
            if (nodeWebPartState == null)
            {
                return;
            }

            // Each zone placement record listed in the other blob is deleted here by matching id;
            // ids that are not in this document are skipped.
            foreach (
                XmlNode removeNode in
                    datablobDoc.SelectNodes(
                        "//webpartmanager/customproperties/webpartstateshared/webpartstate"))
            {
                var nodeToErase =
                    doc.SelectSingleNode(
                        string.Format("//webpartstate [@id='{0}']", removeNode.Attributes["id"].Value));
                if (nodeToErase != null)
                    nodeToErase.ParentNode.RemoveChild(nodeToErase);
            }

            // remove webpart state data
            var nodeWebPartsShared = doc.SelectSingleNode(
                "//webpartmanager/customproperties/dynamicwebpartsshared");

            // The dynamic web part type records are matched the same way, so a removed part leaves
            // no type entry from which CreatePersonalizationState would try to resolve it.
            foreach (
                XmlNode removeNode in
                    datablobDoc.SelectNodes(
                        "//webpartmanager/customproperties/dynamicwebpartsshared/dynamicwebpart"))
            {
                var nodeToErase =
                    doc.SelectSingleNode(
                        string.Format("//dynamicwebpart [@id='{0}']", removeNode.Attributes["id"].Value));
                if (nodeToErase != null)
                    nodeToErase.ParentNode.RemoveChild(nodeToErase);
            }

            var nodeWebParts = doc.SelectSingleNode("//webparts");

            // Part entries are matched on the full controlid, so a user control part such as
            // wp23$wp2471 must match both halves.
            foreach (
                XmlNode removeNode in
                    datablobDoc.SelectNodes(
                        "//webparts/webpart"))
            {
                var nodeToErase =
                    doc.SelectSingleNode(
                        string.Format("//webpart [@controlid='{0}']",
                                      removeNode.Attributes["controlid"].Value));
                if (nodeToErase != null)
                    nodeToErase.ParentNode.RemoveChild(nodeToErase);
            }

            // Rebuilding from the edited XML is what commits the removals; until this point _state
            // is unchanged.
            _state = CreatePersonalizationState(doc);
        }

        /// <summary>
        /// Appends datablob to the current blob
        /// </summary>
        /// <param name="datablob"></param>
        public void Append(BlobPersonalizationStateHelper datablob)
        {
            // Both states are rendered in shared scope, so only shared placements and type records
            // take part in the merge.
            var doc = CreateXml(PersonalizationScope.Shared);

            /* Although it is logically to only use the webpartmanager element we are also using webparts
             * with attribute IsSensitive set to false. */
            var datablobDoc = datablob.CreateXml(PersonalizationScope.Shared);

            var nodeWebPartState = doc.SelectSingleNode(
                "//webpartmanager/customproperties/webpartstateshared");
            // With no webpart state element to append into, the other blob's dictionary simply
            // becomes this state.
            if (nodeWebPartState == null)
            {
                _state = datablob._state;
                return;
            }

            // Append webpart state data
            foreach (
                XmlNode appendNode in datablobDoc.SelectNodes(
                    "//webpartmanager/customproperties/webpartstateshared/webpartstate"))
            {
                // ImportNode with deep set to true copies the node and its subtree into this
                // document, because a node owned by another XmlDocument cannot be appended
                // directly. No id check is made. Appending parts whose control ids already exist
                // here makes the rebuild at the end throw, because the state dictionary rejects
                // the duplicate key.
                nodeWebPartState.AppendChild(doc.ImportNode(appendNode, true));
            }

            // Append webpart state data
            var nodeWebPartsShared = doc.SelectSingleNode(
                "//webpartmanager/customproperties/dynamicwebpartsshared");
            // A state with only static parts has no type record element; the other blob's one is
            // taken over with its attributes but without its records, which the loop appends.
            var datablobWebPartsShared = datablobDoc.SelectSingleNode(
                "//webpartmanager/customproperties/dynamicwebpartsshared");
            if (nodeWebPartsShared == null && datablobWebPartsShared != null)
                nodeWebPartsShared = nodeWebPartState.ParentNode.AppendChild(doc.ImportNode(datablobWebPartsShared, false));
            foreach (
                XmlNode appendNode in datablobDoc.SelectNodes(
                    "//webpartmanager/customproperties/dynamicwebpartsshared/dynamicwebpart"))
            {
                // Type records travel with their placements so that every appended dynamic part
                // can still be resolved to a type when the state is rebuilt.
                nodeWebPartsShared.AppendChild(doc.ImportNode(appendNode, true));
            }

            /* Every appended webpart gets the property AllowDelete set to false */
            var nodeWebParts = doc.SelectSingleNode("//webparts");
            XmlNode nodeWebpartProp;
            foreach (
                XmlNode appendNode in datablobDoc.SelectNodes(
                    "//webparts/webpart"))
            {
                // The AllowDelete property is added to the other blob's document before import, so
                // the imported copy carries it. Every part arriving through Append, including
                // those from AddWebPart, is therefore stored with AllowDelete false.
                nodeWebpartProp = appendNode.AppendChild("property");
                nodeWebpartProp.AppendAttribute("name", "AllowDelete");
                nodeWebpartProp.AppendAttribute("value", "false");
                nodeWebParts.AppendChild(doc.ImportNode(appendNode, true));
            }

            // The state is rebuilt from the merged XML. Properties whose values fail to parse are
            // logged and dropped rather than stopping the append.
            _state = CreatePersonalizationState(doc);
        }

        ///<summary>
        /// Add a webpart definition to current installation.
        ///</summary>
        /// <exception cref="ArgumentException">thrown if <paramref name="wp"/> is not derived from IWebPart</exception>
        /// <exception cref="InvalidProgramException">thrown if <paramref name="wp"/> has a ID allready set</exception>
        public void AddWebPart(Control wp, String zoneID, int zoneIndex)
        {
            // Passing no path means the control is handled as a compiled web part, and the
            // overload below rejects UserControl instances in that case.
            AddWebPart(wp, null, zoneID, zoneIndex);
        }

        ///<summary>
        /// Add a webpart definition to current installation.
        ///</summary>
        /// <exception cref="ArgumentException">thrown if <paramref name="wp"/> is not derived from IWebPart</exception>
        /// <exception cref="InvalidProgramException">thrown if <paramref name="wp"/> has a ID allready set</exception>
        public void AddWebPart(Control wp, string pathToUserControl, String zoneID, int zoneIndex)
        {
            // A non-empty path switches to user control mode, in which the control is wrapped by a
            // generic web part that gets its own generated id.
            var isUserControl = !String.IsNullOrEmpty(pathToUserControl);
            // The ID is generated below, so a control that arrives with one is rejected before
            // anything is changed.
            if (!String.IsNullOrEmpty(wp.ID))
            {
                throw new InvalidProgramException("Cannot add webparts which allready has an ID");
            }
            if (!(wp is IWebPart))
            {
                throw new ArgumentException("Only controls which implement IWebPart interface is supported yet.");
            }
            // UserControl-based parts need a path because they are restored by loading the control
            // from it.
            if (!isUserControl && wp is UserControl)
            {
                throw new ArgumentException("Path to user control is not provided for UserControls based WebPart");
            }

            // For a user control, wp.ID becomes for example wp123 and controlId wp456. That gives
            // webpart controlid wp123$wp456 and webpartstate id wp456. For a plain web part
            // controlId stays empty and every id is wp123.
            wp.ID = CreateWebPartId();
            var controlId = isUserControl ? CreateWebPartId() : String.Empty;

            // A minimal one-part document in the same shape CreateXml produces is built, so the
            // normal XML-to-state path can turn it into a dictionary.
            var doc = new XmlDocument();

            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", "yes"));
            doc.Schemas.Add(new XmlSchema());

            // The root gets the same name, version and type attributes that CreateXml writes,
            // because CreatePersonalizationState reads the version from the root.
            var root = doc.AppendChild(
                doc.CreateElement(
                    _providerType.Name.ToLower()).AppendAttribute("version", _assemblyName.Version).OwnerElement.
                    AppendAttribute("type", _providerType.FullName).OwnerElement);
            var nodeWpm = root.AppendChild("webpartmanager");
            nodeWpm.AppendAttribute("controlid", "__wpm");
            nodeWpm.AppendAttribute("controltype", typeof (WebPartManager).FullName);
            nodeWpm.AppendAttribute("isstatic", "True");

            var nodeCustomProperties = nodeWpm.AppendChild("customproperties");
            // Element names come from the enum member names lower-cased, matching what CreateXml
            // writes and what CreatePersonalizationState selects.
            var nodeWebPartStateShared = nodeCustomProperties.AppendChild(
                doc.CreateElement(XmlExtentions.WpmCustomProperties.WebPartStateShared.ToString().ToLower()));
            nodeWebPartStateShared.AppendAttribute("issensitive", "False");
            nodeWebPartStateShared.AppendAttribute("scope", "Shared");

            // Zone placement for the new part; zoneIndex orders it within the zone.
            var nodeWebpartState = nodeWebPartStateShared.AppendChild("webpartstate");
            nodeWebpartState.AppendAttribute("id", isUserControl ? controlId : wp.ID); // either generic webpart id or type id
            nodeWebpartState.AppendAttribute("zoneid", zoneID);
            nodeWebpartState.AppendAttribute("zoneindex", zoneIndex);
            nodeWebpartState.AppendAttribute("isclosed", "False");

            var nodeWebPartsShared = nodeCustomProperties.AppendChild(
                doc.CreateElement(XmlExtentions.WpmCustomProperties.DynamicWebPartsShared.ToString().ToLower()));
            nodeWebPartsShared.AppendAttribute("issensitive", "False");
            nodeWebPartsShared.AppendAttribute("scope", "Shared");

            // CreatePersonalizationState puts this type record in its type cache under wp.ID.
            // CreatePropertyNode looks it up to check Searchable attributes.
            var nodeDynamicWebPart = nodeWebPartsShared.AppendChild("dynamicwebpart");
            nodeDynamicWebPart.AppendAttribute("id", wp.ID);
            if (isUserControl) {
                // controlpath provided. Must be user control or derived
                nodeDynamicWebPart.AppendAttribute("path", pathToUserControl);
                nodeDynamicWebPart.AppendAttribute("genericwebpartid", controlId);
                // User control parts are recorded with the UserControl type. Because
                // genericwebpartid is set, their real type is later resolved by loading the
                // control from its path.
                nodeDynamicWebPart.AppendAttribute("type", typeof(UserControl).AssemblyQualifiedName);
            } else {
                nodeDynamicWebPart.AppendAttribute("type", wp.GetType().FullName);
            }

            var nodeWebParts = root.AppendChild("webparts");

            var nodeWebpart = nodeWebParts.AppendChild("webpart");
            nodeWebpart.AppendAttribute("controlid", isUserControl ? string.Format("{0}${1}", wp.ID, controlId) : wp.ID);
            nodeWebpart.AppendAttribute("isstatic", "False");

            // Only public instance properties that are PropertyData subclasses and marked
            // Personalizable are saved. Other personalizable values on the control are not
            // written.
            var pInfo = wp.GetType().GetProperties((BindingFlags.Public | BindingFlags.Instance));
            foreach (var pi in pInfo)
            {
                var customAttributes = pi.GetCustomAttributes(typeof (PersonalizableAttribute), true);
                if (pi.PropertyType.IsSubclassOf(typeof (PropertyData))
                    && customAttributes.Length >= 1)
                {
                    // The dynamicwebpart node for wp.ID is already in doc, so CreatePropertyNode
                    // can see a Searchable(false) attribute on the property and store its raw
                    // value.
                    CreatePropertyNode(nodeWebpart, wp.ID, pi.Name, pi.GetValue(wp, null));
                }
            }

            // The dictionary goes through the binary serializer and back into a new helper, so
            // Append receives it the same way as any stored blob.
            var state = CreatePersonalizationState(doc);
            var helper = new BlobPersonalizationStateHelper(
                BlobPersonalizationStateProxy.SerializeData(state));
            Append(helper);
        }

        ///<summary>
        /// Serializes the current state to a datablob
        ///</summary>
        public byte[] SerializeData()
        {
            // Returns the binary form of _state as it stands after the latest Remove, Append or
            // AddWebPart.
            return BlobPersonalizationStateProxy.SerializeData(_state);
        }

        // -- Handle LastException to display debugging info 
        public Exception LastException { get; private set; }
        /// <summary>
        /// Read from the root version attribute in the XML branch of the PropertyLongString
        /// constructor, and stays null for every other way of building the helper.
        /// </summary>
        public Version VersionInfo { get; private set; }

        /// <summary>
        /// Uses datablob to create object
        /// </summary>
        /// <param name="dataBlob"></param>
        public BlobPersonalizationStateHelper(byte[] dataBlob)
        {
            _state = BlobPersonalizationStateProxy.DeserializeData(dataBlob);
        }

        /// <summary>
        /// Uses PersonalizationStateProperty to create object
        /// </summary>
        /// <param name="stateProperty"></param>
        public BlobPersonalizationStateHelper(PropertyLongString stateProperty)
        {
            // A null or empty property leaves _state null, which CreateXml renders as a bare root
            // element.
            if (stateProperty == null || string.IsNullOrEmpty(stateProperty.ToString()))
            {
                return;
            }
            var value = stateProperty.ToString();

            //Since value contains html encoded stuff, we must first create an XhtmlString and get the InternalFragment
            if (value.StartsWith("<?xml") || value.StartsWith("<pagedatapersonalizationprovider"))
            {
                // Only an exact PropertyLongString is passed through PropertyXhtmlString; derived
                // property types keep their string as it is.
                if (stateProperty.GetType() == typeof (PropertyLongString))
                {
                    value = new PropertyXhtmlString(stateProperty.ToString()).ToString();
                }
                // Escapes ampersands that do not start a short entity, then CDATA start and end
                // markers, so LoadXml treats them as text. For example, a&b becomes a&amp;b, while
                // &nbsp; and &lt; stay as they are because they match the 2-to-4 character entity
                // pattern.
                value = Regex.Replace(value, @"&(?!\w{2,4};)", SecurityElement.Escape("&"));
                value = Regex.Replace(value, @"<!\[CDATA\[", SecurityElement.Escape("<![CDATA["));
                value = Regex.Replace(value, @"]]>", SecurityElement.Escape("]]>"));
                var doc = new XmlDocument { XmlResolver = null };
                try
                {
                    doc.LoadXml(value);

                    // A document without the expected root makes this throw, which lands in the
                    // catch below. CreatePersonalizationState reads the same version again on its
                    // own.
                    VersionInfo = new Version(doc.SelectSingleNode("/pagedatapersonalizationprovider").Attributes["version"].Value);
                    _state = CreatePersonalizationState(doc);
                }
                catch (Exception exception)
                {
                    // Parse failures are logged and stored in LastException instead of thrown,
                    // leaving _state null.
                    _log.Error("Error parsing value as XML", exception);
                    LastException = exception;
                }
                return;
            }
            else if (value.StartsWith("0x") || value.StartsWith("FF"))
            {
                // The string is converted to bytes, the bytes have their PropertyData objects
                // restored, and the result is deserialized the same way as the byte array
                // constructor does.
                var dataBlobBytes = LegacyBlobConverter.FromBitString(value);
                dataBlobBytes = LegacyBlobHelper.RestorePropertyDataObjects(dataBlobBytes);
                _state = BlobPersonalizationStateProxy.DeserializeData(dataBlobBytes);
                return;
            }
            // Any other non-empty value is rejected.
            throw new ArgumentException("Invalid format in provider");
        }

        #region Private Methods

        ///<summary>
        /// Create a serializable IDictionary (state) to set current personalization state
        ///</summary>
        private static IDictionary CreatePersonalizationState(XmlDocument doc)
        {
            // use HybridDictionary like personalization system, as its capabilities to change internal
            // storae responding to the concrete amount of data.
            IDictionary dictionary = new HybridDictionary();
            // Filled only when a dynamicwebpartsshared element exists. Non-static parts are looked
            // up in it by the first segment of their control id.
            HybridDictionary typeCache = null;

            // Since new personalization records can be persisted. We must anticipate changes in 
            // persistence and should not assume the structure of the xml document.
            var nodeListCustomProps = doc.SelectSingleNode("//webpartmanager");
            // The root version decides below which decoding rules apply to property values written
            // without a value attribute.
            var versionInfo = new Version(doc.SelectSingleNode("/pagedatapersonalizationprovider").Attributes["version"].Value);
            if (nodeListCustomProps != null)
            {
                // Dont know what this is used for, is it a "fake"?
                var props = new PersonalizationDictionary(2);
                // The manager's own entry is stored under the fixed manager key and is given
                // props, which is filled with the custom property entries below.
                var state =
                    new PersonalizationInfoProxy(nodeListCustomProps.AttributeValue("controlid"),
                                                 nodeListCustomProps.AttributeValue("controltype"),
                                                 nodeListCustomProps.AttributeValue("isstatic"), null, props,
                                                 null);
                dictionary.Add(BlobPersonalizationStateProxy.WebPartManagerPersonalizationID,
                               state.ReflectedObject);

                // First all webpart state nodes, both shared and user content
                // There is only one node now. Child elements are subscopes. But we do a soft check for parseable subnodes
                // such as webpartstate, webpartshared and ready for futhure changes to structure. Hint: A node can 
                // contain both scopes
                XmlNode nodeWebPartStateShared = nodeListCustomProps.SelectSingleNode("customproperties/webpartstateshared");

                // The issensitive and scope attributes must be present and parseable; bool.Parse
                // accepts True or False in any letter case.
                bool state_issensitive = bool.Parse(nodeWebPartStateShared.AttributeValue("issensitive"));
                PersonalizationScope state_scope = (PersonalizationScope)Enum.Parse(typeof(PersonalizationScope), nodeWebPartStateShared.AttributeValue("scope"));
                XmlNodeList webState = nodeWebPartStateShared.SelectNodes("webpartstate");
                //              int zone, index, closed
                var webStateValues = new object[webState.Count * 4];
                int index = 0;
                foreach (XmlNode partState in webState)
                {
                    webStateValues[index] = partState.AttributeValue("id");
                    webStateValues[1 + index] = partState.AttributeValue("zoneid");
                    webStateValues[2 + index] = int.Parse(partState.AttributeValue("zoneindex"));
                    webStateValues[3 + index] = bool.Parse(partState.AttributeValue("isclosed"));
                    index += 4;
                }
                // Create a new personalization entry and add to dictionary
                // There cannot be an overide of the _wpsStateSharedKey entry, since 
                // there are only one root node in the xml document
                props.Add(XmlExtentions.WpmCustomProperties.WebPartStateShared.ToString(),
                          new PersonalizationEntry(webStateValues, state_scope, state_issensitive));

                // Create typeCache if such node overiding WebPartTypeCacheState^Scope exists.
                // This nodes is not expected to exist. We need this to instatiate a control or
                // usercontrol
                var nodeDynamicWebPartState = nodeListCustomProps.SelectSingleNode("customproperties/dynamicwebpartsshared");
                if (nodeDynamicWebPartState != null)
                {
                    state_issensitive = bool.Parse(nodeDynamicWebPartState.AttributeValue("issensitive"));
                    state_scope =
                        (PersonalizationScope)
                        Enum.Parse(typeof (PersonalizationScope), nodeDynamicWebPartState.AttributeValue("scope"));
                    XmlNodeList dynWebParts = nodeDynamicWebPartState.SelectNodes("dynamicwebpart");
                    // Dynamic parts use the same four-slot layout but in the order id, type, path,
                    // generic web part id. CreateXml reads them back by the same offsets.
                    webStateValues = new object[dynWebParts.Count*4];
                    index = 0;
                    typeCache = new HybridDictionary(dynWebParts.Count);
                    foreach (XmlNode partState in dynWebParts)
                    {
                        // For compatibility with the WebPartPersonalization state. Otherwise
                        // we could have only accessed the IteamData values
                        string partId = partState.AttributeValue("id");
                        string partType = partState.AttributeValue("type");

                        webStateValues[index] = partId;
                        webStateValues[1 + index] = partType;
                        webStateValues[2 + index] = partState.AttributeValue("path");
                        webStateValues[3 + index] = partState.AttributeValue("genericwebpartid");
                        index += 4;

                        // Each part's type is resolved here while its node is at hand. A duplicate
                        // part id makes the cache Add throw. A type that cannot be resolved is
                        // cached as null, which later leaves that part's properties unrestored
                        // apart from ChromeState.
                        var builtType = GetWebPartType(partState);
                        typeCache.Add(partId, builtType);
                    }
                    props.Add(XmlExtentions.WpmCustomProperties.DynamicWebPartsShared.ToString(),
                              new PersonalizationEntry(webStateValues, state_scope, state_issensitive));
                }
            }

            // Each webpart element becomes one dictionary entry keyed by its controlid. A second
            // element with the same controlid makes the Add at the end of the loop throw.
            var partEntries = doc.SelectNodes("//webparts/webpart");
            PersonalizationInfoProxy partInfo;
            foreach (XmlNode partEntry in partEntries)
            {
                // Get properties and a PersonalizationDictionary entry for a single
                // controlid. 
                //
                // ControlID format = {id} if control, {wpid}${controlid} if usercontrol
                // eg: wp48234
                // eg: wp23$wp2471
                Type type = null;
                XmlNodeList partEntryProperties = partEntry.SelectNodes("property");
                var props = new HybridDictionary(partEntryProperties.Count);

                // The isstatic attribute must be True or False. It decides whether the part type
                // comes from the type cache or from the control's virtual path.
                var isStatic = bool.Parse(partEntry.AttributeValue("isstatic"));

                VirtualPathProxy userControlPath = null;
                if (!isStatic)
                {
                    // Locate the type in type cache for already analyzed webparts, webpartcontrols
                    var ids = partEntry.AttributeValue("controlid").Split('$');
                    // For wp23$wp2471 the lookup key is wp23, the id under which the
                    // dynamicwebpart type was cached.
                    var webpartCtrlId = ids[0];
                    type = typeCache[webpartCtrlId] as Type;
                }
                else
                {
                    // Static parts get a type only when they carry controlvpath. Loading it needs
                    // the current request handler to be a Page, and the base type of the loaded
                    // control is used.
                    var virtualPath = partEntry.AttributeValue("controlvpath");
                    if (!string.IsNullOrEmpty(virtualPath))
                    {
                        // must cast as System.Web.UI.Page and check availability
                        type = ((HttpContext.Current.Handler as Page).LoadControl(virtualPath)).GetType().BaseType;
                        userControlPath = new VirtualPathProxy(virtualPath);
                    }
                }
                // A temporary instance is created with the type's parameterless constructor so the
                // reflection below can reuse its existing PropertyData objects. Parts without a
                // type get no instance.
                var instance = type == null ? null :Activator.CreateInstance(type);
                foreach (XmlNode partEntryProperty in partEntryProperties)
                {
                    // Errors are caught per property, so one bad value is logged and skipped while
                    // the part's remaining properties are still restored.
                    try
                    {
                        // Get property information and assign a new object to the propertyvalue (PropertyData or other)
                        var name = partEntryProperty.AttributeValue("name");
                        var valString = partEntryProperty.AttributeValue("value");
                        var internalType = partEntryProperty.Attributes["internaltype"];
                        // Set when the value was written as a PermanentLink anchor; the href of
                        // the child a element then becomes the value string.
                        var isPermanentLink = false;
                        // Change behaviour depending on versions
                        if (internalType != null && internalType.Value == "PermanentLink")
                        {
                            // Not good. Should use own property "PermanentLink" and handle both. EPiServer.Url and EPiServer.Core.PageReference will convert to internal url
                            valString = partEntryProperty.SelectSingleNode("a").Attributes["href"].Value;
                            isPermanentLink = true;
                        }
                        else if (valString == null)
                        {
                            // A missing encoding attribute counts as None.
                            var encoding = (EncodingTypes)Enum.Parse(typeof(EncodingTypes), partEntryProperty.AttributeValue("encoding") ?? EncodingTypes.None.ToString());
                            // A property without a value attribute was stored as element content.
                            // Documents whose version build is below 1971 carry no encoding
                            // attribute to rely on, so the form is judged from the content
                            // instead.
                            if (versionInfo.Build < 1971)
                            {
                                // In v1.6.10 page personalization does not create the correct valstring
                                // | Value is embedded in an xml format.
                                // | The current behaviour is to always use the InnerText (native) 
                                // | which is specified by the awkward rule which requires a value 
                                // | group of customdata to be 1971
                                if (Regex.IsMatch(partEntryProperty.InnerText, @"^<.([^>]*)>"))
                                {
                                    // begins as xml node. Potential risk of problems occuring for minor values
                                    valString = partEntryProperty.InnerText;
                                }
                                else if (Regex.IsMatch(partEntryProperty.InnerXml, @"^<.([^>]*)>"))
                                {
                                    // Expect this to be a true escaped value, which was not escaped by the specific version
                                    // Still contains the bug which escapes already escaped &:'s
                                    valString = Regex.Replace(partEntryProperty.InnerXml, @"&amp;(?!amp;)", "&", RegexOptions.IgnoreCase);
                                }
                                else
                                {
                                    // Content that does not begin like a tag, either as text or as
                                    // markup, is treated as HTML-encoded text.
                                    valString = HttpUtility.HtmlDecode(partEntryProperty.InnerText);
                                }
                            }
                            else
                            {
                                // 1971 introduces special attribute EncodingType which defines the way the values are encoded
                                switch (encoding)
                                {
                                    // Reverses the escaping done by EscapeTagInnerText when
                                    // writing. For example, stored content <p>Tom &amp; Jerry</p>
                                    // becomes <p>Tom & Jerry</p>.
                                    case EncodingTypes.XML:
                                        // Expects the concrete value to be unencoded. 
                                        // Still contains the bug which escapes already escaped &:'s
                                        valString = Regex.Replace(partEntryProperty.InnerXml, @"&amp;(?!amp;)", "&", RegexOptions.IgnoreCase);
                                        break;
                                    // Reverses the HtmlEncode step of CreatePropertyNode; for
                                    // example a &lt; b becomes a < b.
                                    case EncodingTypes.Html:
                                        // Expects the concrete value to be unencoded
                                        valString = HttpUtility.HtmlDecode(partEntryProperty.InnerText);
                                        break;
                                    // None means the content was valid XML as written, so the
                                    // inner markup is used as the value.
                                    default:
                                        // Default native behaviour
                                        valString = partEntryProperty.InnerXml;
                                        break;
                                }
                            }
                        }
                        // Handle objects which must specifically be restored to value
                        if (name == "ChromeState")
                        {
                            // ChromeState is stored as a PartChromeState enum even when the part
                            // type is unknown, because parsing it needs no instance.
                            var chromeState =
                                (PartChromeState)
                                Enum.Parse(typeof (PartChromeState), valString);
                            props.Add(name, chromeState);
                            continue;
                        }

                        if (instance == null)
                            continue;

                        // Non-public properties are matched too. Names with no matching property
                        // are skipped silently.
                        var pi = type.GetProperty(name, (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
                        if (pi == null)
                            continue;

                        // Handles PropertyData. Most common usage scenario.
                        if (pi.PropertyType.IsSubclassOf(typeof(PropertyData)))
                        {
                            // An existing PropertyData from the instance is reused so that
                            // settings made by the control's constructor survive. The newly
                            // created one is used only when the property is null.
                            var pd = Activator.CreateInstance(pi.PropertyType) as PropertyData;
                            
                            // Keep previous instance of propertydata to keep values such as PageTypeDefinition intact
                            var ppd = pi.GetValue(instance, null) as PropertyData;
                            pd = ppd ?? pd; // keep previous instance if allready exists

                            // Page references stored as ~/link/ permanent links are resolved to a
                            // page through their GUID. Others marked as a permanent link are
                            // parsed as URLs. Everything else goes through the property type's own
                            // ParseToObject, with a null value string passed as empty.
                            pd.Name = name;
                            // Has to parse before adding to collection
                            if (pi.PropertyType == typeof(PropertyPageReference) && valString.StartsWith("~/link/"))
                            {
                                // PermanentLinks erase any information about previous values. Parse as pageLink
                                pd.Value = PermanentLinkUtility.FindPageReference(PermanentLinkUtility.GetGuid(valString));
                            }
                            else if (pd is PropertyPageReference && isPermanentLink)
                            {
                                // Is not a permalink but a full valued pagereference
                                pd.Value = PageReference.ParseUrl(valString);
                            }
                            else
                            {
                                pd.Value = pd.ParseToObject(valString ?? string.Empty).Value;
                            }
                            props.Add(name, pd);
                        }
                        else
                        {
                            // else supports enum, objects and primitive values
                            object propvalue = null;
                            // Enums are parsed by name. Other types are passed to a public static
                            // Parse(string) method, and when there is none the raw text is kept, as
                            // for string properties.
                            if (pi.PropertyType.IsEnum)
                            {
                                propvalue = Enum.Parse(pi.PropertyType, valString);
                            }
                            else
                            {
                                var parseMethod = pi.PropertyType.GetMethod("Parse", (BindingFlags.Static | BindingFlags.Public), null, new[] { typeof(string) }, null);
                                propvalue = parseMethod != null ? parseMethod.Invoke(propvalue, new object[] { valString }) : valString;
                            }
                            if (propvalue != null)
                            {
                                props.Add(name, propvalue);
                            }
                            else
                            {
                                // A null result, such as a missing value on a type without a Parse
                                // method, is reported through the catch below.
                                throw new ArgumentException("Unable to parse object of type " + pi.PropertyType);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // The message names the part type and the property. The exception is
                        // logged and not rethrown.
                        var message = string.Format("Error reconstructing property:{0}.{1} - {2}", type == null ? partEntry.AttributeValue("controltype") : type.FullName,
                                                   partEntryProperty.AttributeValue("name"), exception.Message);
                        _log.Error(message, exception);
                    }
                }
                // userControlPath is set only for static parts that carried controlvpath.
                partInfo =
                    new PersonalizationInfoProxy(partEntry.AttributeValue("controlid"),
                                                 partEntry.AttributeValue("controltype"),
                                                 partEntry.AttributeValue("isstatic"), userControlPath, null, props);
                dictionary.Add(partEntry.AttributeValue("controlid"),
                               partInfo.ReflectedObject);
            }
            return dictionary;
        }

        ///<summary>
        /// Although this class could theoretically support the IXmlSerializable interface
        /// we prefer the interface in this manner.
        ///</summary>
        public XmlDocument CreateXml()
        {
            // Shared scope is the rendering used by Remove, Append and Equals.
            return CreateXml(PersonalizationScope.Shared);
        }

        /// <summary>
        /// Creates a provider specific xmldata blob
        /// </summary>
        /// <param name="scope"></param>
        /// <exception cref="System.NotSupportedException"/>
        public XmlDocument CreateXml(PersonalizationScope scope)
        {
            // Create xmldocument and declaration
            var doc = new XmlDocument();
            // Same header that AddWebPart builds, so documents from both paths share one shape.
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", "yes"));
            doc.Schemas.Add(new XmlSchema());

            /* Version information is important not only when serializing and deserializing
             * but also for both the provider and DynamicWebPartManager, which uses AssemblyName
             * in a key. The version information is used at runtime to determine how to 
             * treat subnodename keys. E.g. we cannot use keywords as element names, so webpart
             * state gets slightly modified */
            var root =
                doc.AppendChild(
                    doc.CreateElement(_providerType.Name.ToLower()).AppendAttribute("version", _assemblyName.Version)
                        .OwnerElement.AppendAttribute("type", _providerType.FullName).OwnerElement);

            // An empty or missing state yields only the root element, with no webpartmanager or
            // webparts nodes. Remove and Append detect this through the missing webpartstateshared
            // element.
            if (_state == null || _state.Count == 0)
            {
                return doc;
            }


            var webpartManagerID = BlobPersonalizationStateProxy.WebPartManagerPersonalizationID;
            // The manager section is written only when the state holds an entry under the manager
            // key; parts are still written without it.
            if (_state.Contains(webpartManagerID))
            {
                // assert that one provider can only serve one webpartmanager
                var state = new PersonalizationInfoProxy(_state[webpartManagerID]);

                // supports both shared and user scope simultaneously
                // hit also contains property AllowCustomization but dont think its of any importance
                var key = scope.Equals(PersonalizationScope.Shared)
                              ? XmlExtentions.WpmCustomProperties.WebPartStateShared
                              : XmlExtentions.WpmCustomProperties.WebPartStateUser;
                // The scope only picks which custom property entries are read. The elements are
                // always named after the shared keys, which is what CreatePersonalizationState
                // looks for.
                var dynamicKey = scope.Equals(PersonalizationScope.Shared)
                               ? XmlExtentions.WpmCustomProperties.DynamicWebPartsShared
                               : XmlExtentions.WpmCustomProperties.DynamicWebPartsUser;

                // A scope with no entry, such as the user scope of a rebuilt state, is written as
                // an empty one.
                var nodeEntry = state.CustomProperties[key.ToString()] ?? new PersonalizationEntry(new object[0], scope, false);
                var dynamicEntry = state.CustomProperties[dynamicKey.ToString()];

                // Only webpart states and dynamic webparts of both scopes are supported. Other
                // webpartmanager states such as HelpMode, DisplayMode, ExportMode, ConnectMode
                // and EditItemID are rejected.
                foreach (string prop in state.CustomProperties.GetKeyArray())
                {
                    // Shared and user entries pass. Any other manager custom property stops the
                    // whole rendering with NotSupportedException, so such a state cannot be turned
                    // into XML.
                    if (prop == XmlExtentions.WpmCustomProperties.WebPartStateShared.ToString() ||
                        prop == XmlExtentions.WpmCustomProperties.DynamicWebPartsShared.ToString())
                    {
                        continue;
                    }
                    if (prop == XmlExtentions.WpmCustomProperties.WebPartStateUser.ToString() ||
                        prop == XmlExtentions.WpmCustomProperties.DynamicWebPartsUser.ToString())
                    {
                        continue;
                    }
                    string msg = string.Format("State {0} is not supported yet in {1}", prop, _providerType.Name);
                    throw new NotSupportedException(msg);
                }

                var nodeWpm = root.AppendChild("webpartmanager");
                // Should be a provider constant not compiled like this
                nodeWpm.AppendAttribute("controlid", state.ControlID);
                nodeWpm.AppendAttribute("controltype", state.ControlType.ToString());
                nodeWpm.AppendAttribute("isstatic", state.IsStatic);

                var propEntry = nodeWpm.AppendChild("customproperties");
                // webpart state, define scope
                var webPartStateNode = propEntry.AppendChild(doc.CreateElement(XmlExtentions.WpmCustomProperties.WebPartStateShared.ToString().ToLower()));
                webPartStateNode.AppendAttribute("issensitive", nodeEntry.IsSensitive);
                webPartStateNode.AppendAttribute("scope", nodeEntry.Scope);

                // Reads the four-slot array built by CreatePersonalizationState; for example, 8
                // elements give two webpartstate children.
                var webStates = nodeEntry.Value as object[];
                for (var i = 0; i < webStates.Length; i += 4)
                {
                    var subNode = webPartStateNode.AppendChild("webpartstate");
                    subNode.AppendAttribute("id", webStates[i]);
                    subNode.AppendAttribute("zoneid", webStates[i + 1]);
                    subNode.AppendAttribute("zoneindex", webStates[i + 2]);
                    subNode.AppendAttribute("isclosed", webStates[i + 3]);
                }

                // provide typecache, e.g. dynamic webpart state. Will not be persisted if webpartstates are all empty
                if (dynamicEntry != null)
                {
                    // Written only when the chosen scope has a dynamic parts entry; without it
                    // CreatePersonalizationState builds no type cache.
                    webPartStateNode = propEntry.AppendChild(doc.CreateElement(XmlExtentions.WpmCustomProperties.DynamicWebPartsShared.ToString().ToLower()));
                    webPartStateNode.AppendAttribute("issensitive", dynamicEntry.IsSensitive);
                    webPartStateNode.AppendAttribute("scope", dynamicEntry.Scope);

                    if (dynamicEntry != null)
                    {
                        var webParts = dynamicEntry.Value as object[];

                        for (var i = 0; i < webParts.Length; i += 4)
                        {
                            // The offsets match the rebuild order: slot 1 is the type, slot 2 the
                            // path, slot 3 the generic web part id.
                            var subNode = webPartStateNode.AppendChild("dynamicwebpart");
                            subNode.AppendAttribute("id", webParts[i]);

                            subNode.AppendAttribute("path", webParts[i + 2]);
                            subNode.AppendAttribute("genericwebpartid", webParts[i + 3]);
                            subNode.AppendAttribute("type", webParts[i + 1]);
                        }
                    }
                }
            }

            // As ordinary hashtable containing invalid characters will cause xmlelement to throw exceptions we sort the keys by name
            var nodeListEntries = new SortedList(_state.Count);
            // Add webpart entries with its properties
            var nodeWps = root.AppendChild("webparts");
            foreach (DictionaryEntry de in _state)
            {
                var partEntry = de.Key.ToString();
                // The manager entry was rendered above, so only part entries get webpart elements.
                if (partEntry.Equals(webpartManagerID))
                {
                    // must skip here
                    continue;
                }
                var part = new PersonalizationInfoProxy(de.Value);
                var nodeWp = doc.CreateElement("webpart");


                // Part elements are collected in a SortedList keyed by control id and appended
                // only after the loop. Their order therefore does not depend on the hash order of
                // the state dictionary, which Equals needs for its text comparison. A duplicate
                // control id makes this Add throw.
                nodeListEntries.Add(part.ControlID, nodeWp);

                nodeWp.AppendAttribute("controlid", part.ControlID);
                nodeWp.AppendAttribute("controltype", part.ControlType);
                nodeWp.AppendAttribute("isstatic", part.IsStatic);
                if (part.ControlVPath != null)
                {
                    // On reading, controlvpath marks a static part whose type comes from loading
                    // that path.
                    nodeWp.AppendAttribute("controlvpath", part.ControlVPath.ToString());
                }

                /* Sorting hashtable (by key). Properties like webpartconnections will cause problem during serializing.
                 * But since properties are detectable we try to convert value to a supported type */
                var sortedParts = new SortedList();
                // Properties are sorted by name for a stable order, and a static part's Title is
                // left out.
                foreach (DictionaryEntry property in part.Properties)
                {
                    // omit any internal attributes such as Title must be set with in elements, such as datafactory
                    if (part.IsStatic && property.Key.ToString().Equals("Title"))
                    {
                        continue;
                    }
                    sortedParts.Add(property.Key.ToString(), property.Value);
                }

                foreach (string n in sortedParts.Keys)
                {
                    // The first segment of the control id is passed so CreatePropertyNode can find
                    // the part's dynamicwebpart record; for wp23$wp2471 that is wp23. The manager
                    // section is already in doc at this point, and that lookup depends on it.
                    CreatePropertyNode(nodeWp, part.ControlID.Split('$')[0], n, sortedParts[n]);
                }
            }

            // It would have been much more secure to create elements within a specific namespace.
            // But since we are guarded with MS. Indexed properites could have caused this, but not the sorting...?
            foreach (XmlNode node in nodeListEntries.Values)
            {
                // Appending in SortedList order gives webpart elements in ascending order of
                // control id as strings; for example, wp12 comes before wp7.
                nodeWps.AppendChild(node);
            }
            return doc;
        }

        /// <summary>
        /// Writes one property element under the part's element. A null value leaves only the name.
        /// A non-PropertyData value goes into a value attribute as ToString. Page references and
        /// URLs become an a element marked PermanentLink. Other PropertyData values are encoded so
        /// the text is well-formed XML before going into content or a value attribute.
        /// </summary>
        private void CreatePropertyNode(XmlNode webPartElement, string partId, string key, object propertyValue)
        {
            var nodeProp = webPartElement.AppendChild("property");
            nodeProp.AppendAttribute("name", key);
            if (propertyValue == null)
            {
                return;
            }

            // Dont know the best way to handle when the value is not serializeable 
            if (!(propertyValue is PropertyData))
            {
                nodeProp.AppendAttribute("value", propertyValue.ToString());
                return;
            }


            // Check if its nullable and retrieve childnode
            var prop = propertyValue as PropertyData;
            // A PropertyData holding no value writes only the name; on reading, it falls into the
            // element content path as an empty string.
            if (prop.Value == null)
            {
                return;
            }

            // Check for attributes, such as Searchable which turns of full text property indexing
            // and escapes values since they are unecpected an xml fragment when reconstructing property
            var nodeDynamicWebpart = webPartElement.OwnerDocument.SelectSingleNode(
                string.Format("//webpartmanager/customproperties/dynamicwebpartsshared/dynamicwebpart[@id='{0}']",
                              partId));
            // The Searchable check needs the part's type record, found by part id in the same
            // document. Parts without such a record, or whose record resolves to no type, skip
            // the check.
            if(nodeDynamicWebpart != null)
            {
                var type = GetWebPartType(nodeDynamicWebpart);

                var propertyInfo = type == null ? null : type.GetProperty(key);
                if (propertyInfo != null)
                {
                    object[] attributes = propertyInfo.GetCustomAttributes(typeof(SearchableAttribute), true);
                    if (attributes.Length == 1 && ((SearchableAttribute)attributes[0]).Boolean == false)
                    {
                        // With Searchable(false) the raw value goes into a value attribute without
                        // any encoding step.
                        nodeProp.AppendAttribute("value", prop.Value.ToString());
                        return;
                    }
                }
            }

            if (prop is PropertyPageReference)
            {
                try
                {
                    var pageReferenceValue = prop.Value as PageReference;
                    // Self references and empty references write only the name.
                    if (pageReferenceValue != PageReference.SelfReference &&
                        !PageReference.IsNullOrEmpty(pageReferenceValue))
                    {
                        var link = string.Empty;
                        var p = DataFactory.Instance.GetPage(pageReferenceValue);
                        if (p.LinkType == PageShortcutType.External)
                        {
                            var type = PageType.Load(p.PageTypeID);
                            link = string.Concat(type.FileName, "?id=", pageReferenceValue.ID);
                        }
                        else
                        {
                            // Other pages store their permanent link, which is read back through its GUID.
                            link = p.Property["PageLinkUrl"].Value as string;
                        }

                        // When the page has no link and its page type has no file name, a
                        // query-only URL carrying the page id is written so the reference can
                        // still be rebuilt.
                        if (string.IsNullOrEmpty(link) && string.IsNullOrEmpty(PageType.Load(p.PageTypeID).FileName))
                        {
                            link = new UrlBuilder(string.Empty) { QueryId = pageReferenceValue.ID.ToString() }.ToString(); // to resolve page personaliztion, must have id
                        }

                        // A bit harsh. We should have our own custom type which checks for PermanentLinks and ways to
                        // encode guid values to paths
                        nodeProp.AppendAttribute("internaltype", "PermanentLink");
                        // Stored as a element content marked internaltype PermanentLink, and
                        // CreatePersonalizationState reads the href back. SecurityElement.Escape
                        // keeps quotes and ampersands in the link from breaking the attribute.
                        nodeProp.InnerXml = string.Format("<a href=\"{0}\"></a>", SecurityElement.Escape(link));
                    }
                }
                catch (PageNotFoundException exception)
                {
                    // A reference to a page that no longer exists is logged as a warning and
                    // leaves only the name.
                    _log.Warn("Persisted page reference is invalid", exception);
                }
                return;
            }
            if (prop is PropertyUrl)
            {
                // URLs use the same anchor form as page references.
                nodeProp.AppendAttribute("internaltype", "PermanentLink");
                nodeProp.InnerXml = string.Format("<a href=\"{0}\"></a>", SecurityElement.Escape(prop.Value as string));
                return;
            }
            

            // Since BlobPersonalizationStateVersion06 we can be sure to store an encoding and decided type to the property.
            // Everything is still anticipated a binary string, but there should be very little left to provider internals.
            //
            // There are still some restrictions:
            //
            //  Application uses a permalink as property value, and the target stops to exist. When reconstructing value
            //  the targets name (its not the ID!) will show up as broken link.
            //
            // Nothing to do about this without writing custom serializer and events. Will add new event for this purpose and
            // hook into PropertyInternalUrl. Although it could been possible to check syncronously its disabled for 
            // performance.
            var value = prop.Value.ToString();
            // Encoding is chosen in steps. A value that parses as an XML fragment is kept.
            // Otherwise the text between tags is escaped (XML), and failing that the value is
            // HTML-encoded (Html). Example: <p>Tom & Jerry</p> fails to parse, escapes to <p>Tom
            // &amp; Jerry</p>, parses and gets XML. a < b still fails after escaping and becomes a
            // &lt; b with Html.
            var valueIsValid = IsValidXml(value);

            var encoding = EncodingTypes.None;
            if (!valueIsValid)
            {
                var validTag = EscapeTagInnerText(value);
                valueIsValid = IsValidXml(validTag);

                // Encoding is marked only when escaping actually changed the text.
                if (valueIsValid && (!validTag.Equals(value)))
                {
                    encoding = EncodingTypes.XML;
                    value = validTag;
                }
            }
            if (!valueIsValid)
            {
                var htmlEncode = HttpUtility.HtmlEncode(value);
                // If HtmlEncode changes nothing, the value is written as it is with no encoding
                // attribute.
                if (!htmlEncode.Equals(value))
                {
                    encoding = EncodingTypes.Html;
                    value = htmlEncode;
                }
            }
            
            if(encoding != EncodingTypes.None)
            {
                nodeProp.AppendAttribute("encoding", encoding.ToString());
            }
            // String-like properties keep their value as element content, which on reading is
            // taken from InnerXml or InnerText according to the encoding. All others use the value
            // attribute, which on reading is used directly.
            if (prop is PropertyLongString || prop.GetType().IsSubclassOf(typeof(PropertyLongString)) || prop is PropertyString)
            {
                nodeProp.InnerXml = value;
                return;
            }
            nodeProp.AppendAttribute("value", value);
        }

        static private bool IsValidXml(string value)
        {
            try
            {
                // The value is wrapped in a root element because property values are fragments
                // that may have several top-level nodes or be plain text. With the resolver
                // cleared, no external entity or DTD is fetched.
                new XmlDocument { XmlResolver = null }.LoadXml(string.Format("<root>{0}</root>", value)); // its an xmlfragment..., so we must wrap it
                return true;
            }
            catch (Exception ex)
            {
                // Every failure is logged as a warning before returning false.
                _log.Warn("Parse property as xml failed, parsing as html instead", ex);
            }
            return false;
        }

        /// <summary>
        /// Create a dynamic control for IsUserControl and a plain dynamic object for DynamicWebParts.
        /// There is a chanse that users stops implementing custom webparts and convertes them.
        /// Ensure firstly to remove unused webparts and secondly to write a convert bag.
        /// </summary>
        /// <param name="dynamicWebPartNode"></param>
        static internal Type GetWebPartType(XmlNode dynamicWebPartNode)
        {
            // For compatibility with the WebPartPersonalization state. Otherwise
            // we could have only accessed the IteamData values
            var partId = dynamicWebPartNode.AttributeValue("id");
            var partType = dynamicWebPartNode.AttributeValue("type");
            var partPath = dynamicWebPartNode.AttributeValue("path");
            var genericWebpartid = dynamicWebPartNode.AttributeValue("genericwebpartid");

            // The id and type attributes are required even for user controls; the path is used
            // only when genericwebpartid is set.
            if (string.IsNullOrEmpty(partId) || string.IsNullOrEmpty(partType))
            {
                throw new ArgumentException("DynamicWebPartNode does not contain ID and Type.");
            }
            Type type = null;
            if (string.IsNullOrEmpty(genericWebpartid))
            {
                // Plain web parts resolve by type name through the build manager, without throwing
                // and ignoring case, so an unknown name returns null.
                type = BuildManager.GetType(partType, false, true);
            }
            else
            {
                // User control parts need a current request. The control is loaded from its path
                // through the handler Page, and the base type of the compiled control is taken as
                // the part type.
                var page = HttpContext.Current.Handler as Page;
                try
                {
                    type = (page.LoadControl(partPath) as UserControl).GetType().BaseType;
                }
                catch (Exception ex)
                {
                    // Load failures, including a handler that is not a Page, are logged and return
                    // null instead of throwing.
                    _log.Warn("Unable load webpart. Skipping silently", ex);

                    // if one switch implementation we wish to silently ignore them 
                }
            }
            return type;
        }


        // http://www.w3.org/TR/2000/REC-xml-20001006#dt-escape
        private string EscapeTagInnerText(string html)
        {
            // Escapes ampersands, apostrophes and quotes only where they sit in text between a >
            // and the next <. It then escapes any remaining & that does not begin a 2-to-4
            // character entity. Example: <b>A & B</b> becomes <b>A &amp; B</b>, while an existing
            // &lt; is left alone.
            var escape = new[] { '&', '\'', '"' };
            foreach (char t in escape)
            {
                html = EscapeTagInnerText(html, t.ToString());
            }

            // When escaping value first, escape & separately as we expect
            // also escape the & sign, whereas other characters dont have
            // special meaning and dont require further escaping (' blocks and " blocks)
            html = Regex.Replace(html, @"&(?!\w{2,4};)", SecurityElement.Escape("&"));
            return html;
        }

        private string EscapeTagInnerText(string html, string find)
        {
            // ensure that any existing & or ' are also escaped
            var escReplace = SecurityElement.Escape(find);
            // For & the replacement itself starts with &, so a negative lookahead for amp; is
            // added to skip an & that is already &amp;. For apostrophe and quote no lookahead is
            // needed. Example: find & gives the pattern (?<=>[^<>]*)(&(?!amp;))(?=([^<>]*)<).
            var removeZeroWidthAssertion = escReplace.StartsWith(find) ? string.Format(@"(?!{0})", escReplace.Replace(find, string.Empty)) : string.Empty;
            
            // The lookbehind and lookahead restrict matches to text lying between a closing > and
            // an opening <, so values inside tags such as attributes are not touched.
            var regexpPropValues = new Regex(string.Format(@"(?<=>[^<>]*)({0}{1})(?=([^<>]*)<)", find, removeZeroWidthAssertion));
            return regexpPropValues.Replace(html, escReplace);
        }

        #region Create identifiers

        ///<summary>
        /// Creates a new webpart identifier
        ///</summary>
        private string CreateWebPartId() // must be safe with respect to path names..?
        {
            // Ids are wp followed by the absolute value of a new GUID's hash code; for example, a
            // hash of -48234 gives wp48234. Only letters and digits appear, so the id fits the
            // $-joined controlid form.
            return "wp" + Math.Abs(Guid.NewGuid().GetHashCode()).ToString(CultureInfo.InvariantCulture);
        }

        // Replaced name value constants with enum as we allways use one of two variants. Can beextended to masterpages and other places
        // This is not supported unless there is a big version change...
        private enum EncodingTypes
        {
            /// <summary>
            /// Member names are written as the encoding attribute and parsed back with Enum.Parse,
            /// so renaming a member stops stored documents from reading back.
            /// </summary>
            None,
            XML,
            Html
        }

        #endregion

        /// <summary>
        /// Compares xmldocuments instead of data contents
        /// </summary>
        /// <param name="compareObject"></param>
        public bool Equals(Object compareObject)
        {
            // Null and objects of any other type compare unequal.
            var compareHelper = compareObject as BlobPersonalizationStateHelper;
            if (compareHelper == null)
                return false;
            
            // Cleanup xml document prior to compare to 
            var thisXml = XmlExtentions.RemoveObsoleteNodes(CreateXml());
            // Both sides are rendered in shared scope, so user scope entries play no part in the
            // comparison.
            var compareXml = XmlExtentions.RemoveObsoleteNodes(compareHelper.CreateXml());
            
            
            // Remove empty webparts nodes before comparing
            var webpartsNode = thisXml.SelectSingleNode("//webparts");
            // An empty webparts element is dropped so that a state whose entry holds only the
            // manager compares equal to an empty state, which CreateXml renders with no webparts
            // element.
            if (webpartsNode != null && webpartsNode.ChildNodes.Count == 0)
                webpartsNode.ParentNode.RemoveChild(webpartsNode);
            var compareNode = compareXml.SelectSingleNode("//webparts");
            if (compareNode != null && compareNode.ChildNodes.Count == 0)
                compareNode.ParentNode.RemoveChild(compareNode);

            return thisXml.SelectSingleNode("//*").InnerXml.Equals(compareXml.SelectSingleNode("//*").InnerXml);
        }

        #endregion

    }
}

// Stand-in for the framework's WebPartManager, zones, display modes and WebPartPersonalization,
// which Mono's System.Web lacks: zones hold parts, display modes switch, and personalization
// is loaded from and saved to the configured provider as BlobPersonalizationState blobs.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.Compilation;
using System.Web.Configuration;

namespace System.Web.UI.WebControls.WebParts
{
    /// <summary>
    /// Concrete here, with RequiresPersonalization fixed by the constructor; the framework's
    /// WebPartDisplayMode is abstract, with a protected constructor that takes only a name, and
    /// each mode overrides its virtual members.
    /// </summary>
    public class WebPartDisplayMode
    {
        public WebPartDisplayMode(string name, bool requiresPersonalization)
        {
            Name = name;
            RequiresPersonalization = requiresPersonalization;
        }

        public string Name { get; private set; }

        public bool RequiresPersonalization { get; private set; }
    }

    public sealed class WebPartDisplayModeCollection : List<WebPartDisplayMode>
    {
        public WebPartDisplayMode this[string modeName]
        {
            get { return Find(mode => mode.Name == modeName); }
        }
    }

    public sealed class WebPartCollection : List<WebPart>
    {
        public WebPart this[string id]
        {
            get { return Find(part => part.ID == id); }
        }
    }

    public static class WebPartZoneExtensions
    {
        extension(WebPart part)
        {
            /// <summary>The zone the part stands in, or null when the part is orphaned.</summary>
            public WebPartZoneBase Zone => WebPartManager.ZoneOf(part);
        }
    }

    public abstract class WebPartZoneBase : WebControl
    {
        public WebPartCollection WebParts
        {
            get
            {
                var manager = WebPartManager.GetCurrentWebPartManager(Page);
                var parts = new WebPartCollection();
                parts.AddRange(manager.WebParts.Where(part => part.Zone == this && !manager.IsClosed(part)).OrderBy(part => manager.ZoneIndexOf(part)));
                return parts;
            }
        }

        /// <summary>
        /// Writes each part as a plain div that carries its ID, type name and chrome state,
        /// followed by the part's contents; the framework's zone lays its parts out in a table with
        /// each part's chrome.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"webpartzone\" id=\"{0}\">", ID);
            foreach (WebPart part in WebParts)
            {
                writer.Write("<div class=\"webpart\" id=\"{0}\" data-type=\"{1}\" data-chrome=\"{2}\">", part.ID, part.GetType().FullName, part.ChromeState);
                if (part.ChromeState != PartChromeState.Minimized)
                {
                    // Mono's WebPart cannot render its own frame, so only its contents are rendered.
                    typeof(WebControl).GetMethod("RenderContents", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(part, new object[] { writer });
                }
                writer.Write("</div>");
            }
            writer.Write("</div>");
        }
    }

    /// <summary>
    /// Holds the static parts written inside it on the page.
    /// </summary>
    [ParseChildren(false), PersistChildren(true)]
    public class WebPartZone : WebPartZoneBase
    {
    }

    public class WebPartPersonalization
    {
        public static readonly WebPartUserCapability ModifyStateUserCapability = new WebPartUserCapability("modifyState");
        public static readonly WebPartUserCapability EnterSharedScopeUserCapability = new WebPartUserCapability("enterSharedScope");

        private IDictionary _userCapabilities;

        /// <summary>
        /// Takes no arguments here; the framework's WebPartPersonalization is built with the
        /// WebPartManager that owns it.
        /// </summary>
        public WebPartPersonalization()
        {
            InitialScope = PersonalizationScope.User;
        }

        [DefaultValue(PersonalizationScope.User)]
        public PersonalizationScope InitialScope { get; set; }

        public string ProviderName { get; set; }

        public PersonalizationScope Scope
        {
            get { return InitialScope == PersonalizationScope.Shared && CanEnterSharedScope ? PersonalizationScope.Shared : PersonalizationScope.User; }
        }

        public bool CanEnterSharedScope
        {
            get { return UserCapabilities.Contains(EnterSharedScopeUserCapability); }
        }

        /// <summary>State may be changed only by a user holding the modify-state capability.</summary>
        public bool IsModifiable
        {
            get { return UserCapabilities.Contains(ModifyStateUserCapability); }
        }

        public PersonalizationProvider Provider
        {
            get { return string.IsNullOrEmpty(ProviderName) ? PersonalizationAdministration.Provider : PersonalizationAdministration.Providers[ProviderName]; }
        }

        /// <summary>
        /// Capabilities come from the authorization rules of web.config's webParts/personalization
        /// section: the first rule that names a verb and matches the user decides; by default only
        /// signed-in users may modify state.
        /// </summary>
        private IDictionary UserCapabilities
        {
            get
            {
                if (_userCapabilities == null)
                {
                    var capabilities = new HybridDictionary();
                    foreach (WebPartUserCapability capability in new[] { ModifyStateUserCapability, EnterSharedScopeUserCapability })
                    {
                        if (IsAllowed(capability.Name))
                        {
                            capabilities.Add(capability, capability);
                        }
                    }
                    _userCapabilities = capabilities;
                }
                return _userCapabilities;
            }
        }

        private static bool IsAllowed(string verb)
        {
            var user = HttpContext.Current.User;
            bool authenticated = user != null && user.Identity.IsAuthenticated;
            var section = (WebPartsSection)WebConfigurationManager.GetSection("system.web/webParts");
            foreach (AuthorizationRule rule in section.Personalization.Authorization.Rules)
            {
                if (!rule.Verbs.Cast<string>().Contains(verb))
                {
                    continue;
                }
                bool matches = rule.Users.Cast<string>().Any(name => name == "*" || (name == "?" && !authenticated) || (authenticated && name == user.Identity.Name))
                    || (authenticated && rule.Roles.Cast<string>().Any(user.IsInRole));
                if (matches)
                {
                    return rule.Action == AuthorizationRuleAction.Allow;
                }
            }
            return verb == ModifyStateUserCapability.Name && authenticated;
        }
    }

    public sealed class WebPartUserCapability
    {
        public WebPartUserCapability(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as WebPartUserCapability;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }

    /// <summary>
    /// Manages the parts of a page. Postback arguments it handles (target: its UniqueID):
    /// mode:{name}, move:{part}:{zone}:{index}, close:{part}, minimize:{part}, restore:{part},
    /// add:{type}:{zone}, edit:{part}:{property}:{value}, reset.
    /// </summary>
    [ParseChildren(true), PersistChildren(false)]
    public class WebPartManager : Control, IPostBackEventHandler
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse", false);
        public static readonly WebPartDisplayMode DesignDisplayMode = new WebPartDisplayMode("Design", true);
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit", true);
        public static readonly WebPartDisplayMode CatalogDisplayMode = new WebPartDisplayMode("Catalog", true);

        private sealed class PartState
        {
            public WebPartZoneBase Zone;
            public int ZoneIndex;
            public bool IsClosed;
            public bool IsStatic;
        }

        private static readonly ConditionalWeakTable<WebPart, WebPartManager> _managers = new ConditionalWeakTable<WebPart, WebPartManager>();
        private readonly Dictionary<WebPart, PartState> _states = new Dictionary<WebPart, PartState>();
        /// <summary>
        /// Only four modes are listed; the framework's WebPartManager also offers
        /// ConnectDisplayMode.
        /// </summary>
        private readonly WebPartDisplayModeCollection _displayModes = new WebPartDisplayModeCollection { BrowseDisplayMode, DesignDisplayMode, EditDisplayMode, CatalogDisplayMode };
        private WebPartDisplayMode _displayMode = BrowseDisplayMode;
        private readonly WebPartPersonalization _personalization = new WebPartPersonalization();
        private byte[] _sharedBlob;
        private byte[] _userBlob;
        private bool _dirty;
        private bool _reset;

        [PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public WebPartPersonalization Personalization
        {
            get { return _personalization; }
        }

        public WebPartCollection WebParts
        {
            get
            {
                var parts = new WebPartCollection();
                parts.AddRange(_states.Keys);
                return parts;
            }
        }

        public List<WebPartZoneBase> Zones
        {
            get { return FindZones(Page).ToList(); }
        }

        public WebPartDisplayModeCollection DisplayModes
        {
            get { return _displayModes; }
        }

        public WebPartDisplayMode DisplayMode
        {
            get { return _displayMode; }
            set
            {
                // Only the personalization capability is checked here; the framework's setter also
                // rejects a mode that is not in SupportedDisplayModes, such as Catalog when the
                // page has no CatalogZone.
                if (value.RequiresPersonalization && !Personalization.IsModifiable)
                {
                    throw new ArgumentException("The display mode " + value.Name + " needs personalization the user may modify.");
                }
                _displayMode = value;
            }
        }

        public WebPart SelectedWebPart { get; private set; }

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        internal static WebPartZoneBase ZoneOf(WebPart part)
        {
            WebPartManager manager;
            return _managers.TryGetValue(part, out manager) ? manager._states[part].Zone : null;
        }

        internal int ZoneIndexOf(WebPart part)
        {
            return _states[part].ZoneIndex;
        }

        internal bool IsClosed(WebPart part)
        {
            return _states[part].IsClosed;
        }

        private static IEnumerable<WebPartZoneBase> FindZones(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is WebPartZoneBase)
                {
                    yield return (WebPartZoneBase)child;
                }
                foreach (WebPartZoneBase zone in FindZones(child))
                {
                    yield return zone;
                }
            }
        }

        private string UserName
        {
            get
            {
                var user = HttpContext.Current.User;
                return user != null && user.Identity.IsAuthenticated ? user.Identity.Name : null;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
            Page.InitComplete += Page_InitComplete;
            Page.LoadComplete += Page_LoadComplete;
            Page.SaveStateComplete += Page_SaveStateComplete;
            Personalization.Provider.LoadPersonalizationBlobs(this, Page.AppRelativeVirtualPath, UserName, ref _sharedBlob, ref _userBlob);
        }

        private void Page_InitComplete(object sender, EventArgs e)
        {
            foreach (WebPartZoneBase zone in Zones)
            {
                int index = 0;
                foreach (WebPart part in zone.Controls.OfType<WebPart>())
                {
                    Register(part, zone, index++, true);
                }
            }

            ApplyState(BlobPersonalizationState.DeserializeData(_sharedBlob), "Shared");
            if (Personalization.Scope == PersonalizationScope.User)
            {
                ApplyState(BlobPersonalizationState.DeserializeData(_userBlob), "User");
            }
        }

        private void Register(WebPart part, WebPartZoneBase zone, int zoneIndex, bool isStatic)
        {
            _states[part] = new PartState { Zone = zone, ZoneIndex = zoneIndex, IsStatic = isStatic };
            _managers.Remove(part);
            _managers.Add(part, this);
        }

        /// <summary>
        /// Recreates the added parts, places every part in its zone and order, and sets the
        /// personalized properties. A part whose zone is not on the page stays orphaned.
        /// </summary>
        private void ApplyState(IDictionary state, string scope)
        {
            if (state == null)
            {
                return;
            }

            var wpm = state[BlobPersonalizationState.WebPartManagerPersonalizationID] as BlobPersonalizationState.PersonalizationInfo;
            PersonalizationDictionary custom = wpm == null ? null : wpm._customProperties;
            Func<string, object[]> entry = name => custom == null || custom[name + scope] == null ? new object[0] : (object[])custom[name + scope].Value;
            var dynamicParts = entry("DynamicWebParts");
            for (int i = 0; i < dynamicParts.Length; i += 4)
            {
                string id = (string)dynamicParts[i];
                Type type = BuildManager.GetType((string)dynamicParts[i + 1], false, true);
                if (type == null || WebParts[id] != null || !typeof(WebPart).IsAssignableFrom(type))
                {
                    continue;
                }
                var part = (WebPart)Activator.CreateInstance(type);
                part.ID = id;
                Controls.Add(part);
                Register(part, null, 0, false);
            }

            var placements = entry("WebPartState");
            List<WebPartZoneBase> zones = Zones;
            for (int i = 0; i < placements.Length; i += 4)
            {
                WebPart part = WebParts[(string)placements[i]];
                if (part != null)
                {
                    PartState partState = _states[part];
                    partState.Zone = zones.Find(zone => zone.ID == (string)placements[i + 1]);
                    partState.ZoneIndex = (int)placements[i + 2];
                    partState.IsClosed = (bool)placements[i + 3];
                }
            }

            foreach (DictionaryEntry partEntry in state)
            {
                var info = partEntry.Value as BlobPersonalizationState.PersonalizationInfo;
                WebPart part = WebParts[(string)partEntry.Key];
                if (part == null || info == null || info._properties == null)
                {
                    continue;
                }
                foreach (DictionaryEntry property in info._properties)
                {
                    PropertyInfo pi = part.GetType().GetProperty((string)property.Key);
                    if (pi != null && pi.CanWrite && (property.Value == null || pi.PropertyType.IsInstanceOfType(property.Value)))
                    {
                        pi.SetValue(part, property.Value, null);
                    }
                }
            }
        }

        /// <summary>
        /// Parts left without a zone are closed; that changes personalization, so it needs the
        /// modify-state capability.
        /// </summary>
        private void Page_LoadComplete(object sender, EventArgs e)
        {
            foreach (KeyValuePair<WebPart, PartState> pair in _states.Where(pair => pair.Value.Zone == null && !pair.Value.IsClosed).ToList())
            {
                if (!Personalization.IsModifiable)
                {
                    throw new InvalidOperationException("The web part " + pair.Key.ID + " has no zone and personalization cannot be modified to close it.");
                }
                pair.Value.IsClosed = true;
            }
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            string[] args = (eventArgument ?? string.Empty).Split(new[] { ':' }, 4);
            if (args[0] == "mode")
            {
                DisplayMode = DisplayModes[args[1]];
                return;
            }
            if (args[0] != "reset" && (!Personalization.IsModifiable || DisplayMode == BrowseDisplayMode && args[0] != "minimize" && args[0] != "restore"))
            {
                return;
            }

            WebPart part = args.Length > 1 ? WebParts[args[1]] : null;
            switch (args[0])
            {
                case "move":
                    PartState moved = _states[part];
                    var target = Zones.Find(zone => zone.ID == args[2]);
                    int index = int.Parse(args[3]);
                    foreach (PartState other in _states.Values.Where(other => other.Zone == target && other.ZoneIndex >= index))
                    {
                        other.ZoneIndex++;
                    }
                    moved.Zone = target;
                    moved.ZoneIndex = index;
                    break;
                case "close":
                    _states[part].IsClosed = true;
                    break;
                case "minimize":
                case "restore":
                    part.ChromeState = args[0] == "minimize" ? PartChromeState.Minimized : PartChromeState.Normal;
                    break;
                case "add":
                    var added = (WebPart)Activator.CreateInstance(BuildManager.GetType(args[1], true, true));
                    added.ID = "wp" + Math.Abs(Guid.NewGuid().GetHashCode());
                    Controls.Add(added);
                    Register(added, Zones.Find(zone => zone.ID == args[2]), _states.Count, false);
                    break;
                case "edit":
                    SelectedWebPart = part;
                    PropertyInfo pi = part.GetType().GetProperty(args[2]);
                    object current = pi.GetValue(part, null);
                    Type valueType = current != null ? current.GetType() : pi.PropertyType;
                    MethodInfo parse = valueType.GetMethod("ParseToObject", new[] { typeof(string) });
                    pi.SetValue(part, parse != null ? parse.Invoke(current ?? Activator.CreateInstance(valueType), new object[] { args[3] })
                        : valueType.IsEnum ? Enum.Parse(valueType, args[3]) : Convert.ChangeType(args[3], valueType), null);
                    break;
                case "reset":
                    _reset = true;
                    return;
                default:
                    return;
            }
            _dirty = true;
        }

        private void Page_SaveStateComplete(object sender, EventArgs e)
        {
            string userName = Personalization.Scope == PersonalizationScope.Shared ? null : UserName;
            if (_reset)
            {
                Personalization.Provider.ResetPersonalizationBlob(this, Page.AppRelativeVirtualPath, userName);
            }
            else if (_dirty)
            {
                Personalization.Provider.SavePersonalizationBlob(this, Page.AppRelativeVirtualPath, userName, BlobPersonalizationState.SerializeData(ExtractState()));
            }
        }

        /// <summary>
        /// The state of every part in the current scope: placements, the added parts' types, and
        /// the [Personalizable] properties with the chrome state.
        /// </summary>
        private IDictionary ExtractState()
        {
            string scope = Personalization.Scope.ToString();
            var placements = new List<object>();
            var dynamicParts = new List<object>();
            IDictionary state = new HybridDictionary();
            foreach (KeyValuePair<WebPart, PartState> pair in _states)
            {
                placements.AddRange(new object[] { pair.Key.ID, pair.Value.Zone == null ? null : pair.Value.Zone.ID, pair.Value.ZoneIndex, pair.Value.IsClosed });
                if (!pair.Value.IsStatic)
                {
                    dynamicParts.AddRange(new object[] { pair.Key.ID, pair.Key.GetType().FullName, null, null });
                }

                var properties = new HybridDictionary();
                foreach (PropertyInfo pi in pair.Key.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    var attribute = (PersonalizableAttribute)Attribute.GetCustomAttribute(pi, typeof(PersonalizableAttribute), true);
                    if (attribute != null && attribute.IsPersonalizable && (scope == "Shared" || attribute.Scope == PersonalizationScope.User))
                    {
                        properties[pi.Name] = pi.GetValue(pair.Key, null);
                    }
                }
                properties["ChromeState"] = pair.Key.ChromeState;
                state[pair.Key.ID] = new BlobPersonalizationState.PersonalizationInfo { _controlID = pair.Key.ID, _controlType = pair.Key.GetType(), _isStatic = pair.Value.IsStatic, _properties = properties };
            }

            var custom = new PersonalizationDictionary();
            custom["WebPartState" + scope] = new PersonalizationEntry(placements.ToArray(), Personalization.Scope, false);
            custom["DynamicWebParts" + scope] = new PersonalizationEntry(dynamicParts.ToArray(), Personalization.Scope, false);
            state[BlobPersonalizationState.WebPartManagerPersonalizationID] = new BlobPersonalizationState.PersonalizationInfo { _controlID = BlobPersonalizationState.WebPartManagerPersonalizationID, _controlType = GetType(), _isStatic = true, _customProperties = custom };
            return state;
        }

        /// <summary>Parts are rendered by their zones; orphaned parts are not rendered.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
        }

        protected override object SaveViewState()
        {
            return _displayMode.Name;
        }

        protected override void LoadViewState(object savedState)
        {
            if (savedState != null)
            {
                _displayMode = DisplayModes[(string)savedState];
            }
        }
    }
}

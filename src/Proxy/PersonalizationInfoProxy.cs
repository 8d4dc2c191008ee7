/*
 * Wraps the framework's non-public PersonalizationInfo record so it can be built or read through
 * reflection. The static constructor resolves the record's fields once. One constructor creates a
 * new record and fills it from strings and proxies; the other wraps an existing record after
 * checking its exact type. The properties read and write the wrapped object's fields directly, and
 * control type names are resolved through BuildManager and cached in a shared dictionary under a
 * lock.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.Web.Compilation;
using System.Web.UI.WebControls.WebParts;

namespace Dorvatix.WebParts.Providers.Proxy
{
    internal sealed class PersonalizationInfoProxy
    {
         private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Members

        private static Type _type = BuildManager.GetType("System.Web.UI.WebControls.WebParts.BlobPersonalizationState+PersonalizationInfo", throwOnError: true);
        /// <summary>
        /// Seeded with the web part manager's type name. Other control types are added on first use
        /// and kept for the life of the process.
        /// </summary>
        private static HybridDictionary _cachedTypes = new HybridDictionary { { "System.Web.UI.WebControls.WebParts.WebPartManager", typeof(WebPartManager) } };
        private static FieldInfo _controlIDAccessor;
        private static FieldInfo _controlTypeAccessor;
        private static FieldInfo _controlVPathAccessor;
        private static FieldInfo _customPropertiesAccessor;
        private static FieldInfo _isStaticAccessor;
        private static FieldInfo _propertiesAccessor;
        private object _persInfo;
        #endregion

        #region Static Constructor

        static PersonalizationInfoProxy()
        {
            BindingFlags accessor = BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetField | BindingFlags.SetField;
            _controlIDAccessor = _type.GetField("_controlID", accessor);
            _controlTypeAccessor = _type.GetField("_controlType", accessor);
            _controlVPathAccessor = _type.GetField("_controlVPath", accessor);
            _isStaticAccessor = _type.GetField("_isStatic", accessor);
            _propertiesAccessor = _type.GetField("_properties", accessor);
            _customPropertiesAccessor = _type.GetField("_customProperties", accessor);
        }

        #endregion

        #region Constructors

        public PersonalizationInfoProxy(string controlID, string controlType, string isStatic, VirtualPathProxy virtualPath, PersonalizationDictionary customProperties, IDictionary properties)
        {
            // Each type name is resolved only once. Because GetType is called with true, an
            // unknown name throws here, before the record is created.
            lock (_cachedTypes)
            {
                if (controlType != null && !_cachedTypes.Contains(controlType))
                {
                    _cachedTypes.Add(controlType, BuildManager.GetType(controlType, true));
                }
            }

            // The record is created with its parameterless constructor and then filled field by
            // field. A null controlType, isStatic or virtualPath leaves that field at its default,
            // while ID, properties and custom properties are always assigned, even when null.
            _persInfo = Activator.CreateInstance(_type);
            _controlIDAccessor.SetValue(_persInfo, controlID);
            if (controlType != null)
            {
                lock (_cachedTypes)
                {
                    _controlTypeAccessor.SetValue(_persInfo, _cachedTypes[controlType]);
                }
            }
            if (isStatic != null)
            {
                // isStatic must parse as a Boolean, such as "true" or "False". Any other text
                // makes bool.Parse throw FormatException.
                _isStaticAccessor.SetValue(_persInfo, bool.Parse(isStatic));
            }
            if (virtualPath != null)
            {
                _controlVPathAccessor.SetValue(_persInfo, virtualPath.ReflectedObject);
            }
            _propertiesAccessor.SetValue(_persInfo, properties);
            _customPropertiesAccessor.SetValue(_persInfo, customProperties);
        }

        public PersonalizationInfoProxy(object persInfo)
        {
            // The type must match exactly, so a subclass is rejected.
            if (!persInfo.GetType().Equals(_type))
            {
                throw new NotSupportedException("Only BlobPersonalizationState+PersonalizationInfo type supported");
            }
            _persInfo = persInfo;
        }
        #endregion

        #region Properties

        /// <summary>
        /// The underlying record, for handing back to framework code that expects the real type.
        /// </summary>
        public object ReflectedObject
        {
            get { return _persInfo; }
        }

        public string ControlID
        {
            get { return _controlIDAccessor.GetValue(_persInfo) as string; }
            set { _controlIDAccessor.SetValue(_persInfo, value); }
        }

        public Type ControlType
        {
            get { return _controlTypeAccessor.GetValue(_persInfo) as Type; }
        }

        public Object ControlVPath
        {
            get { return _controlVPathAccessor.GetValue(_persInfo); }
        }

        public bool IsStatic
        {
            get { return (bool)_isStaticAccessor.GetValue(_persInfo); }
        }

        /// <summary>
        /// Returns the dictionary stored in the record itself, so changes to it change the record.
        /// </summary>
        public IDictionary Properties
        {
            get { return _propertiesAccessor.GetValue(_persInfo) as IDictionary; }
        }

        public PersonalizationDictionary CustomProperties
        {
            get { return _customPropertiesAccessor.GetValue(_persInfo) as PersonalizationDictionary; }
        }
        #endregion
    }
}

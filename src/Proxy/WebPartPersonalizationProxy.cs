/*
 * Adds the modify-state user capability to a WebPartPersonalization by editing its private
 * _userCapabilities dictionary through reflection. The provider calls it for anonymous users when
 * a web part without a zone is found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;

namespace Dorvatix.WebParts.Providers.Proxy
{
    internal static class WebPartPersonalizationProxy
    {
        #region Members

        private static Type _type = typeof(WebPartPersonalization);
        private static FieldInfo _userCapabilitiesAccessor;
        #endregion

        #region Static Constructor

        static WebPartPersonalizationProxy()
        {
            _type = typeof (WebPartPersonalization);
            _userCapabilitiesAccessor = _type.GetField("_userCapabilities", BindingFlags.Instance | BindingFlags.NonPublic);
        }
        #endregion

        #region Private Static Methods

        private static IDictionary GetUserCapabilities(this WebPartPersonalization personalization)
        {
            return _userCapabilitiesAccessor.GetValue(personalization) as IDictionary;
        }

        private static void SetUserCapabilities(this WebPartPersonalization personalization, IDictionary dictionary)
        {
            _userCapabilitiesAccessor.SetValue(personalization, dictionary);
        }
        #endregion

        #region Public Static Methods

        /// <summary>
        /// Does nothing when the capability is already present. Otherwise it adds the capability
        /// with itself as the value and writes the same dictionary back to the field.
        /// </summary>
        public static void EnsureModifyStateUserCapability(this WebPartPersonalization personalization)
        {
            IDictionary dict = GetUserCapabilities(personalization);
            if (dict.Contains(WebPartPersonalization.ModifyStateUserCapability))
            {
                return;
            }
            
            dict.Add(WebPartPersonalization.ModifyStateUserCapability, WebPartPersonalization.ModifyStateUserCapability);
            SetUserCapabilities(personalization, dict);
        }
        #endregion
    }
}

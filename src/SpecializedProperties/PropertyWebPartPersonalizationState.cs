/*
 * Registers a page property type, stored like an XHTML string, that holds shared web part
 * personalization as XML and is edited through PropertyWebPartsPersonalizationControl.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.PlugIn;
using EPiServer.SpecializedProperties;
using EPiServer.Web.PropertyControls;
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Web.UI.WebControls.WebParts;

namespace Dorvatix.WebParts.Providers.SpecializedProperties
{
    [Serializable]
    [PageDefinitionTypePlugIn(
            Description = "Shared WebParts Personalization as XML",
            DisplayName = "WebParts Personalization",
            LanguagePath = "/properties/webparts"
        )]
    public class PropertyWebPartPersonalizationState : PropertyXhtmlString
    {
        /// <summary>
        /// Overriding the control is this type's only change from its base; each call returns a new
        /// edit control.
        /// </summary>
        public override IPropertyControl CreatePropertyControl()
        {
            return new PropertyWebPartsPersonalizationControl();
        }
    }
}

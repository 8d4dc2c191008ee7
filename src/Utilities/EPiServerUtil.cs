/*
 * Shared helpers for the providers. They post a client-side edit-mode flag back with the form,
 * create the hidden property that stores shared web parts state on a page type, and look up
 * translations in the current profile's language. The storage property name constant is the key
 * other code uses to find that property on pages.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using EPiServer.Personalization;
using EPiServer.SpecializedProperties;
using EPiServer.Web.PageExtensions;
using Dorvatix.WebParts.Providers.SpecializedProperties;
using Dorvatix.WebParts.Providers.WebControls.WebParts;
using System;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Dorvatix.WebParts.Providers.Utilities
{
    public sealed class EPiServerUtil
    {
        public const string WEBPART_STORAGE_PROPERTY_NAME = "SYSTEM_aspnet_PersonalizationAllUsers";

        internal static void EditPanelUpdateCheck(object sender, EventArgs e)
        {
            var page = sender as Page;

            // The hidden field is registered under a fixed key, so it appears once per page; the
            // startup script below fills it so the edit-mode state is posted back with the form.
            page.ClientScript.RegisterClientScriptBlock(typeof(ContextMenuPostBackHandler), "_isEditMode", "<input type=\"hidden\" name=\"_isEditMode\" id=\"_isEditMode\"/>", false);

            // Uses EPi.ope.isEditMode when that object exists, otherwise a global isEditMode
            // function.
            var isEditModeScript = "document.getElementById('_isEditMode').value=(EPi.ope != null ? EPi.ope.isEditMode() : isEditMode());";

            ScriptManager.RegisterStartupScript(page, typeof(ContextMenuPostBackHandler), "_setIsEditMode", isEditModeScript, true);
        }

        #region property methods

        internal static void CreateWebPartStorage(int pageTypeId)
        {
            PageDefinition webpartPageDefinition = new PageDefinition();
            webpartPageDefinition.FieldOrder = 1000;
            webpartPageDefinition.DisplayEditUI = false;
            webpartPageDefinition.Searchable = true;
            webpartPageDefinition.Name = WEBPART_STORAGE_PROPERTY_NAME;
            webpartPageDefinition.EditCaption = "WebParts";
            webpartPageDefinition.HelpText = "BlobPersonalizationState for shared WebParts";
            // The property type is resolved from the full name of the personalization property
            // class in the assembly of this method's caller.
            webpartPageDefinition.Type = PageDefinitionType.Load(typeof(PropertyWebPartPersonalizationState).FullName, Assembly.GetCallingAssembly().GetName().Name);
            webpartPageDefinition.PageTypeID = pageTypeId;

            webpartPageDefinition.LongStringSettings = EditorToolOption.None;
            // This setting decides whether stored web parts differ per language; when it is false,
            // the context menu code disables web parts editing on non-master language branches.
            webpartPageDefinition.LanguageSpecific = Providers.PlugIn.WebPartsProvidersSettings.Instance.AutoCreateedPropertieyIsLanguageSpecific;
            webpartPageDefinition.Tab = TabDefinition.Load(1);

            webpartPageDefinition.Save();
        }

        #endregion property methods

        #region Language related methods

        internal static string Translate(string key)
        {
            // Uses the default-language lookup when profiles are disabled or the profile has no
            // language.
            if (EPiServerProfile.Enabled == true && string.IsNullOrEmpty(EPiServerProfile.Current.Language) == false)
                return LanguageManager.Instance.Translate(key, EPiServerProfile.Current.Language);
            else
                return LanguageManager.Instance.Translate(key);
        }

        internal static string TranslateFallback(string key, string fallback)
        {
            // Unlike Translate, this reads the current profile's language without first checking
            // EPiServerProfile.Enabled.
            if (string.IsNullOrEmpty(EPiServerProfile.Current.Language) == false)
                return LanguageManager.Instance.TranslateFallback(key, fallback, EPiServerProfile.Current.Language);
            else
                return LanguageManager.Instance.TranslateFallback(key, fallback);
        }

        #endregion Language related methods
    }
}

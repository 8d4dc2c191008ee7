/*
 * Holds the plug-in settings as a lazily built, process-wide instance whose properties
 * PlugInSettings.AutoPopulate fills from the stored plug-in settings. The constructor sets
 * defaults before population and subscribes to SettingsChanged. A change clears the cached
 * instance, so the next Instance read builds a fresh one.
 */
using System;
using System.Web.UI.WebControls;
using EPiServer.PlugIn;

namespace Dorvatix.WebParts.Providers.PlugIn
{
    [GuiPlugIn(Area = PlugInArea.None, DisplayName = "Settings")]
    public class WebPartsProvidersSettings
    {
        #region members

        private static WebPartsProvidersSettings _instance;

        #endregion


        /// <summary>
        /// These defaults stand until AutoPopulate assigns stored values. EnableWithPublishAccess
        /// and IncludeTemplateNameInPath start as false.
        /// </summary>
        private WebPartsProvidersSettings()
        {
            UseOlderVersionWarning = true;
            AutoCreateedPropertieyIsLanguageSpecific = true;
            IncludeLanguageBranchInPath = false;
            IntermediatePageLifeTime = 20;
            EPiServer.PlugIn.PlugInSettings.SettingsChanged += PlugInSettings_SettingsChanged;
        }

        private void PlugInSettings_SettingsChanged(object sender, EventArgs e)
        {
            // Clearing the cached instance makes the next read of Instance load the changed
            // values; the discarded instance stops listening.
            EPiServer.PlugIn.PlugInSettings.SettingsChanged -= PlugInSettings_SettingsChanged;
            _instance = null;
        }

        public static WebPartsProvidersSettings Instance
        {
            get
            {
                // Not locked, so concurrent first reads may each build and populate an instance;
                // the last one assigned is kept. It is assigned only once populated.
                var instance = _instance;
                if(instance == null)
                {
                    instance = new WebPartsProvidersSettings();
                    PlugInSettings.AutoPopulate(instance);
                    _instance = instance;
                }

                return instance;
            }
        }

        /// <summary>
        /// When true, Publish access is enough to edit shared web parts. Otherwise Administer
        /// access is required.
        /// </summary>
        [PlugInProperty(Description = "Enable with Publish access", AdminControl = typeof(CheckBox), AdminControlValue = "Checked")]
        public bool EnableWithPublishAccess { get; set; }

        /// <summary>
        /// Read when building SQL keys: when true, a bar and the page's language branch are
        /// appended after the page ID.
        /// </summary>
        [PlugInProperty(Description = "Use language branch as part of path for user scope", AdminControl = typeof(CheckBox), AdminControlValue = "Checked")]
        public bool IncludeLanguageBranchInPath { get; set; }

        /// <summary>
        /// Read when building SQL keys: when true, the incoming path and a bar are placed before
        /// the page ID.
        /// </summary>
        [PlugInProperty(Description = "Use template name as part of path for shared scope", AdminControl = typeof(CheckBox), AdminControlValue = "Checked")]
        public bool IncludeTemplateNameInPath { get; set; }

        [PlugInProperty(Description = "Lifetime of cached version of page when editing web parts (min.)", AdminControl = typeof(TextBox), AdminControlValue = "Text")]
        public int IntermediatePageLifeTime { get; set; }

        [PlugInProperty(Description = "Ask for confirmation before editing older versions", AdminControl = typeof(DefaultOnCheckBox), AdminControlValue = "Checked")]
        public bool UseOlderVersionWarning { get; set; }

        [PlugInProperty(DisplayName = "Default langauge specific",Description = "Select if auto created properties for storing web parts should be langauge specific. Administrators can always changes this on a template later.", AdminControl = typeof(CheckBox), AdminControlValue = "Checked")]
        public bool AutoCreateedPropertieyIsLanguageSpecific { get; set; }
    }
}

/*
 * Repairs a serialized web part personalization blob so that properties typed as PropertyData hold
 * PropertyData objects instead of raw values. RestorePropertyDataObjects unpacks the blob through
 * BlobPersonalizationStateProxy and reads the "DynamicWebPartsShared" entry from the custom
 * properties of the "__wpm" record. For every other record it resolves the web part type with
 * GetWebPartType, creates an instance, rewrites matching property values, and then serializes the
 * dictionary again. GetWebPartType may load a user control through the current page, so it needs
 * an HttpContext whose handler is a Page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using EPiServer;
using EPiServer.Core;
using EPiServer.PlugIn;
using System.Reflection;
using Dorvatix.WebParts.Providers.Proxy;
using Dorvatix.WebParts.Providers.WebControls.WebParts;

namespace Dorvatix.WebParts.Providers.Legacy
{
    internal class LegacyBlobHelper
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Fix corrupted WebPart properties (PropertyDataObjects)
        /// </summary>
        /// <param name="dataBlob">byte array</param>
        public static byte[] RestorePropertyDataObjects(byte[] dataBlob)
        {
            // A null input skips all work and returns null at the end.
            if (dataBlob != null)
            {
                IDictionary unpickledState = BlobPersonalizationStateProxy.DeserializeData(dataBlob);

                // The "__wpm" key holds the web part manager's own record. Without it there is no
                // list of dynamic parts to resolve types from, so the method returns null instead
                // of the input blob.
                object wpmInfo = unpickledState["__wpm"];
                if (wpmInfo == null)
                {
                    return null;
                }

                // The record type is not public, so its _customProperties field is read by
                // reflection as a PersonalizationDictionary.
                PersonalizationDictionary customProperties = wpmInfo.GetType().InvokeMember(
                    "_customProperties",
                    BindingFlags.GetField | BindingFlags.Public | BindingFlags.Instance,
                    null,
                    wpmInfo,
                    null) as PersonalizationDictionary;
                PersonalizationEntry dynPerEntry = customProperties["DynamicWebPartsShared"];
                PersonalizationEntry webPartEntry = customProperties["WebPartStateShared"];
                foreach (DictionaryEntry pair in unpickledState)
                {
                    if (pair.Key.ToString().Equals("__wpm"))
                    {
                        continue;
                    }

                    // Each remaining record keeps the web part's personalized values in its
                    // _properties field, keyed by property name.
                    var persInfo = pair.Value.GetType().InvokeMember(
                        "_properties",
                        BindingFlags.GetField | BindingFlags.Public | BindingFlags.Instance,
                        null,
                        pair.Value,
                        null) as IDictionary;
                    if (persInfo == null)  // avoid error, should never happen
                    {
                        continue;
                    }

                    // Record keys are web part IDs. A record whose ID matches no dynamic part
                    // entry is left as it is.
                    Type webPartType = GetWebPartType(dynPerEntry, pair.Key.ToString());
                    if (webPartType == null)
                    {
                        continue;
                    }

                    // A fresh instance is built only so that each PropertyData-typed property can
                    // be read for an existing value object.
                    object webPart = Activator.CreateInstance(webPartType);
                    foreach (string key in persInfo.GetKeyArray())
                    {
                        PropertyInfo pi = webPartType.GetProperty(key, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                        if (pi != null && pi.PropertyType.IsSubclassOf(typeof(PropertyData)))
                        {
                            // When the getter returns null, a new instance of the declared
                            // property type is used. Either way the stored value is parsed from
                            // its string form, with null read as an empty string, and the
                            // PropertyData object replaces the raw value in the dictionary.
                            var pData = Activator.CreateInstance(pi.PropertyType) as PropertyData;
                            var propObj = pi.GetValue(webPart, null) as PropertyData;
                            pData = propObj ?? pData;
                            pData.Value = pData.ParseToObject((persInfo[key] ?? string.Empty).ToString()).Value;
                            persInfo[key] = pData;
                        }
                    }
                }

                // The changed dictionary is serialized again by the framework's own serializer.
                return BlobPersonalizationStateProxy.SerializeData(unpickledState);
            }

            return null;
        }

        /// <summary>
        /// perEntry.Value is a flat object array read in strides of four: ID, type name, user
        /// control path, and one more value not read here. Matching uses StartsWith, so a record ID
        /// "gwp1_x" matches entry ID "gwp1". The first match in array order wins unless its control
        /// fails to load.
        /// </summary>
        private static Type GetWebPartType(PersonalizationEntry perEntry, string webPartId)
        {
            if (perEntry == null)
            {
                return null;
            }

            object[] perEntryArray = (object[])perEntry.Value;

            for (int i = 0; i < perEntryArray.Length && perEntryArray != null; i += 4)
            {
                string id = (string)perEntryArray[i];
                if (webPartId.StartsWith(id))
                {
                    string type = (string)perEntryArray[i + 1];
                    string controlVPath = (string)perEntryArray[i + 2];
                    // normal?
                    if (String.IsNullOrEmpty(controlVPath))
                    {
                        // With no control path, BuildManager resolves the stored type name.
                        // Passing false means an unknown name yields null rather than an
                        // exception.
                        return BuildManager.GetType(type, false);
                    }

                    // it's a shared webpart, make sure we return UC type, not the CodeBehind base of the UC
                    var page = HttpContext.Current.Handler as Page;
                    Type resultType;
                    try
                    {
                        // LoadControl returns an instance of the class generated for the .ascx
                        // file, and BaseType is the class that generated type inherits from.
                        resultType = (page.LoadControl(controlVPath) as UserControl).GetType().BaseType;
                    }
                    catch (Exception ex)
                    {
                        // A failed load is logged and the scan moves on to the next group of four,
                        // so a later matching entry can still supply the type.
                        _log.Warn("Unable load webpart. Skipping silently", ex);
                        continue;
                    }

                    return resultType;
                }
            }
            return null;
        }
    }
}

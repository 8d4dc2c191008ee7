/*
 * Converts a page's stored web part state from the older hex-string form into the XML form and
 * publishes it as a new page version. A string starting with "0x" is decoded to bytes, passed
 * through LegacyBlobHelper.RestorePropertyDataObjects, turned into XML for shared scope, and saved
 * with SaveAction.Publish. Any other value is left unchanged and the method reports false.
 */
using System;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using System.Reflection;
using Dorvatix.WebParts.Providers.WebControls.WebParts;

namespace Dorvatix.WebParts.Providers.Legacy
{
    public class XmlBlobConverter
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static bool Convert(PageData currentPage, PropertyLongString stateProperty)
        {
            try
            {
                if (stateProperty == null || string.IsNullOrEmpty(stateProperty.ToString()))
                {
                    return false;
                }

                string blobString = stateProperty.ToString();

                // if old legacy format
                if (blobString.StartsWith("0x"))
                {
                    byte[] blob = LegacyBlobConverter.FromBitString(blobString);
                    blob = LegacyBlobHelper.RestorePropertyDataObjects(blob);

                    XmlDocument xml = new BlobPersonalizationStateHelper(blob).CreateXml(PersonalizationScope.Shared);
                    // The reference that SavePage returns is loaded again only to log the
                    // published version's ID and URL.
                    PageReference newVersionLink = currentPage.SavePage(xml.InnerXml, SaveAction.Publish);

                    PageData newVersion = DataFactory.Instance.GetPage(newVersionLink);
                    _log.Info(string.Format("Page converted: pageid {0}, pageurl {1},", newVersion.PageLink.ID, newVersion.LinkURL));
                    return true;
                }

            }
            catch (Exception ex)
            {
                // Errors are logged with the page ID and rethrown, so callers still see the
                // failure.
                _log.Error(string.Format("Error converting pageid {0}, pageurl {1},", currentPage.PageLink.ID, currentPage.PageLink.ToString()), ex);
                throw;
            }

            return false;
        }
    }
}

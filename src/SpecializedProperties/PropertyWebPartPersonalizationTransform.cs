/*
 * Subscribes to the data exporter's property export event. For each property from a page transfer
 * context that is a long string typed as PropertyWebPartPersonalizationState, it relabels the type
 * as PropertyXhtmlString and passes the event to the XHTML transform's export handler. The
 * bitflags argument is not read.
 */
using EPiServer;
using EPiServer.Core.Transfer;
using EPiServer.Enterprise;
using EPiServer.PlugIn;
using EPiServer.SpecializedProperties;
using System;

namespace Dorvatix.WebParts.Providers.SpecializedProperties
{
    [PagePlugInAttribute(DisplayName = "DataExporterImporterInitializer", Description = "Wires up events for exporting and importing PropertyWebPartPersonalizationState")]
    class PropertyWebPartPersonalizationTransform
    {
        private static string TypeName = typeof(PropertyWebPartPersonalizationState).Name;

        public static void Initialize(int bitflags)
        {
            DataExporter.ExportPropertyEvent += DataExporter_ExportPropertyEvent;
        }

        private static void DataExporter_ExportPropertyEvent(object sender, TransformPropertyEventArgs e)
        {
            IPageTransferContext iPageTransferContext = sender as IPageTransferContext;
            if (iPageTransferContext != null && e != null && IsLongStringProperty(e.PropertySource))
            {
                // The type name is rewritten on the exported raw property before delegating, so
                // the XHTML handler treats the value as its own type.
                e.PropertySource.TypeName = typeof(PropertyXhtmlString).FullName;
                PropertyXhtmlTransform.ExportEventHandler(sender, e);
            }
        }

        private static bool IsLongStringProperty(EPiServer.Core.RawProperty prop)
        {
            // All conditions must hold: a non-null property and type name, LongString storage, and
            // an exact full-name match; any other property is ignored by this handler.
            return prop != null && prop.TypeName != null && prop.Type == EPiServer.Core.PropertyDataType.LongString && prop.TypeName.Equals(typeof(PropertyWebPartPersonalizationState).FullName);
        }
    }
}

/*
 * Drives BlobPersonalizationStateHelper and PageDataExtentions through Site.Call, which takes a
 * lambda and, optionally, a value such as SeedLayout()'s XML that the lambda receives. Each lambda
 * packs its observations into a string array, and the assertions run on that array after the call
 * returns. Layouts are built from seeded XML, a hex file or empty helpers, then changed with
 * AddWebPart, Append and Remove. The results are read back through CreateXml, through Equals, or
 * through a serialize and deserialize round trip in Property.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Dorvatix.WebParts.Providers.Proxy;
using Dorvatix.WebParts.Providers.SpecializedProperties;
using Dorvatix.WebParts.Providers.WebControls.WebParts;
using EPiServer;
using EPiServer.Core;
using EPiServer.SpecializedProperties;
using Example;
using Xunit;

namespace Dorvatix.WebParts.Providers.Tests
{
    /// <summary>The helper and page extensions as callers use them, run inside the site.</summary>
    public class HelperTests : SiteTest
    {
        /// <summary>
        /// Wraps the layout XML in a PropertyLongString, so the helper parses it the same way it
        /// parses a stored page value.
        /// </summary>
        private static BlobPersonalizationStateHelper Seed(string xml)
        {
            return new BlobPersonalizationStateHelper(new PropertyLongString(xml));
        }

        /// <summary>
        /// Reads a value only after SerializeData and DeserializeData, so the test sees what a
        /// stored blob would hold; a PropertyData result is unwrapped to its Value, so callers can
        /// compare plain strings and numbers.
        /// </summary>
        private static object Property(BlobPersonalizationStateHelper helper, string controlId, string name)
        {
            IDictionary state = BlobPersonalizationStateProxy.DeserializeData(helper.SerializeData());
            object value = new PersonalizationInfoProxy(state[controlId]).Properties[name];
            return value is PropertyData ? ((PropertyData)value).Value : value;
        }

        [Fact]
        public void AddedPartIsAppendedAndRemovedAgain()
        {
            string[] result = Site.Call(xml =>
            {
                var added = new BlobPersonalizationStateHelper((byte[])null);
                added.AddWebPart(new LinkPart { Target = new PropertyPageReference { Value = new PageReference(3) } }, "Left", 1);
                BlobPersonalizationStateHelper page = Seed(xml);
                page.Append(added);
                string appended = page.CreateXml().InnerXml;
                page.Remove(added);
                // Strips the dynamicwebpartsshared block and marks every part static, so after the
                // append only the added part should be dynamic; result[3] expects exactly one
                // dynamicwebpart element.
                BlobPersonalizationStateHelper staticOnly = Seed(System.Text.RegularExpressions.Regex.Replace(xml, "<dynamicwebpartsshared.*</dynamicwebpartsshared>", "").Replace("isstatic=\"False\"", "isstatic=\"True\""));
                staticOnly.Append(added);
                // The user-control overload is called inside a request for "editor" and the
                // request is cleared afterwards; the path it receives is written unchanged to the
                // path attribute (result[4]).
                InRequest("editor");
                var userControl = new BlobPersonalizationStateHelper((byte[])null);
                userControl.AddWebPart(new LinkPart { Body = new PropertyXhtmlString("<p>text</p>") }, "~/Gone.ascx", "Left", 0);
                InRequest(null);
                // result[1] and result[2] expect that removing the appended layout restores one
                // equal to the seed, both directly and after a serialize/deserialize round trip.
                return new[] { appended, page.Equals(Seed(xml)).ToString(), new BlobPersonalizationStateHelper(page.SerializeData()).Equals(Seed(xml)).ToString(),
                    staticOnly.CreateXml().SelectNodes("//dynamicwebpart").Count.ToString(), userControl.CreateXml().SelectSingleNode("//dynamicwebpart").Attributes["path"].Value };
            }, SeedLayout());

            // The added part receives a generated ID of the form wp followed by digits, and it
            // keeps the zone and index that were passed to AddWebPart.
            Assert.Matches("<webpartstate id=\"wp[0-9]+\" zoneid=\"Left\" zoneindex=\"1\" isclosed=\"False\" />", result[0]);
            // A page-reference property is stored as a PermanentLink anchor whose URL carries page
            // id 3.
            Assert.Contains("<property name=\"Target\" internaltype=\"PermanentLink\"><a href=\"~/Templates/WebPartsPage.aspx?id=3\"></a></property>", result[0]);
            Assert.Equal("True", result[1]);
            Assert.Equal("True", result[2]);
            Assert.Equal("1", result[3]);
            Assert.Equal("~/Gone.ascx", result[4]);
        }

        [Fact]
        public void AddWebPartRejectsPartsItCannotStore()
        {
            // Tries three controls: a TextPart whose ID is already set, a plain Label and a
            // UserControl. Each attempt records "added" or the name of the exception type.
            string[] result = Site.Call(() => new Func<Control>[] { () => new TextPart { ID = "given" }, () => new Label(), () => new UserControl() }.Select(create =>
            {
                try
                {
                    new BlobPersonalizationStateHelper((byte[])null).AddWebPart(create(), "Left", 0);
                    return "added";
                }
                catch (Exception exception)
                {
                    return exception.GetType().Name;
                }
            }).ToArray());

            // A preset ID throws InvalidProgramException and both controls that are not web parts
            // throw ArgumentException, so none of the three is added.
            Assert.Equal(new[] { "InvalidProgramException", "ArgumentException", "ArgumentException" }, result);
        }

        /// <summary>
        /// Plain markup gets no encoding attribute, a bare ampersand gets XML encoding and a bare
        /// "&lt;" gets Html encoding; in every case the body reads back unchanged.
        /// </summary>
        [Theory]
        [InlineData("<p>plain</p>", null)]
        [InlineData("<p>Tom & Jerry</p>", "XML")]
        [InlineData("a < b", "Html")]
        public void PropertyValuesAreEncodedSoTheyReadBack(string body, string encoding)
        {
            string[] result = Site.Call(value =>
            {
                var helper = new BlobPersonalizationStateHelper((byte[])null);
                helper.AddWebPart(new LinkPart { Body = new PropertyXhtmlString(value) }, "Left", 0);
                // The generated control ID is taken from the XML, because Property needs it to
                // find the part in the deserialized state.
                string id = helper.CreateXml().SelectSingleNode("//webpart").Attributes["controlid"].Value;
                return new[] { helper.CreateXml().SelectSingleNode("//property[@name='Body']").Attributes["encoding"]?.Value, (string)Property(helper, id, "Body") };
            }, body);

            Assert.Equal(encoding, result[0]);
            Assert.Equal(body, result[1]);
        }

        [Fact]
        public void LayoutReadsBackLinksVersionAndUnsearchableValues()
        {
            string[] result = Site.Call(xml =>
            {
                // Inserts a Width property in front of Text on wp100, to check that a value held
                // in the value attribute reads back as "200px".
                BlobPersonalizationStateHelper helper = Seed(xml.Replace("<property name=\"Text\"", "<property name=\"Width\" value=\"200px\" /><property name=\"Text\""));
                return new[] { Property(helper, "wp200", "Target").ToString(), (string)Property(helper, "wp200", "More"), helper.VersionInfo.ToString(), helper.CreateXml().InnerXml,
                    Convert.ToString(Property(helper, "wp100", "Width")), helper.CreateXml(System.Web.UI.WebControls.WebParts.PersonalizationScope.User).SelectSingleNode("//webpartstateshared").OuterXml };
            }, SeedLayout());

            // Target reads back as page id 2, More keeps both parts of its query string, and Code
            // stays in a value attribute in the XML.
            Assert.Equal("2", result[0]);
            Assert.Equal("http://www.example.com/?a=1&b=2", result[1]);
            Assert.Equal("1.7.1971.0", result[2]);
            Assert.Contains("<property name=\"Code\" value=\"internal-42\" />", result[3]);
            Assert.Equal("200px", result[4]);
            // With User scope, CreateXml writes a webpartstateshared element that has no children
            // and carries scope User.
            Assert.Equal("<webpartstateshared issensitive=\"False\" scope=\"User\" />", result[5]);
        }

        [Fact]
        public void StoredValueIsReadAsXmlAsHexOrRejected()
        {
            // The hex text comes from the example site's App_Data folder and is trimmed before it
            // is used as the stored value.
            string hex = System.IO.File.ReadAllText(System.IO.Path.Combine(Site.ExampleDirectory, "App_Data", "legacy-layout.hex")).Trim();
            string[] result = Site.Call(value =>
            {
                // An unclosed root element still constructs; LastException records an
                // XmlException, and CreateXml then contains no webparts element.
                var broken = new BlobPersonalizationStateHelper(new PropertyLongString("<pagedatapersonalizationprovider version=\"1.7.1971.0\">"));
                string rejected;
                try
                {
                    // Text that parses as neither XML nor hex throws ArgumentException with the
                    // message "Invalid format in provider".
                    new BlobPersonalizationStateHelper(new PropertyLongString("plain text"));
                    rejected = "accepted";
                }
                catch (ArgumentException exception)
                {
                    rejected = exception.Message;
                }
                return new[] { (string)Property(new BlobPersonalizationStateHelper(new PropertyLongString(value)), "wp100", "Text"), broken.LastException == null ? null : broken.LastException.GetType().Name, broken.CreateXml().SelectNodes("//webparts").Count.ToString(), rejected };
            }, hex);

            Assert.Equal("Legacy hex layout", result[0]);
            Assert.Equal("XmlException", result[1]);
            Assert.Equal("0", result[2]);
            Assert.Equal("Invalid format in provider", result[3]);
        }

        [Fact]
        public void EqualsComparesLayoutsAndRemoveSkipsMissingParts()
        {
            string[] result = Site.Call(xml =>
            {
                BlobPersonalizationStateHelper page = Seed(xml);
                // Moving every Left part to Right must make Equals false, as must comparing with a
                // string, while a fresh seed of the same XML must compare equal.
                BlobPersonalizationStateHelper moved = Seed(xml.Replace("zoneid=\"Left\"", "zoneid=\"Right\""));
                var other = new BlobPersonalizationStateHelper((byte[])null);
                other.AddWebPart(new TextPart(), "Left", 0);
                // other holds only a part that appears in neither layout, so Remove must leave the
                // seeded layout unchanged and must not throw on the empty helper, which keeps zero
                // webpart elements.
                page.Remove(other);
                var empty = new BlobPersonalizationStateHelper((byte[])null);
                empty.Remove(other);
                return new[] { page.Equals(moved).ToString(), page.Equals("text").ToString(), page.Equals(Seed(xml)).ToString(), empty.CreateXml().SelectNodes("//webpart").Count.ToString() };
            }, SeedLayout());

            Assert.Equal(new[] { "False", "False", "True", "0" }, result);
        }

        /// <summary>
        /// A page type that implements IHaveWebPartState and holds the shared layout in a typed
        /// property; GetSharedPersonalizationState must read two webpart elements from its
        /// Layout(1).
        /// </summary>
        private class TypedPage : PageData, IHaveWebPartState
        {
            public PropertyWebPartPersonalizationState SYSTEM_aspnet_PersonalizationAllUsers { get; set; }
        }

        [Fact]
        public void PageExtensionsReadTheSharedLayout()
        {
            string[] result = Site.Call(() =>
            {
                PageData page = DataFactory.Instance.GetPage(new PageReference(1)).CreateWritableClone();
                string body = "a < b <span classid=\"" + EPiServer.DynamicContent.DynamicContentFactory.Instance.DynamicContentId + "\">dynamic</span>";
                // Replaces the Body property on a writable clone of page 1 with an Html-encoded
                // body that holds a dynamic-content span, to see what GetSharedWebPartsInnerText
                // keeps.
                page.Property["SYSTEM_aspnet_PersonalizationAllUsers"].Value = System.Text.RegularExpressions.Regex.Replace(page.Property["SYSTEM_aspnet_PersonalizationAllUsers"].ToString(),
                    "<property name=\"Body\".*?</property>", "<property name=\"Body\" encoding=\"Html\">" + System.Web.HttpUtility.HtmlEncode(body) + "</property>");
                var typed = new TypedPage { SYSTEM_aspnet_PersonalizationAllUsers = new PropertyWebPartPersonalizationState { Value = Layout(1) } };
                return new[]
                {
                    PageDataExtentions.GetSharedWebPartsInnerText(DataFactory.Instance.GetPage(new PageReference(1))),
                    PageDataExtentions.GetSharedWebPartsInnerText(page),
                    PageDataExtentions.HasSharedPersonalizationState(DataFactory.Instance.GetPage(new PageReference(1))).ToString(),
                    PageDataExtentions.HasSharedPersonalizationState(DataFactory.Instance.GetPage(new PageReference(2))).ToString(),
                    PageDataExtentions.GetSharedPersonalizationState(typed).CreateXml().SelectNodes("//webpart").Count.ToString(),
                };
            });

            // Page 1 yields its seeded text, and the clone yields "a < b " with the span's text
            // dropped; page 1 has a shared layout and page 2 does not.
            Assert.Equal(new[] { "Read the next page & more", "a < b ", "True", "False", "2" }, result);
        }
    }
}

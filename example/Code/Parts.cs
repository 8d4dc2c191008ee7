/*
 * Defines two web parts. TextPart keeps a string and a Tone as personalized state and renders them
 * as one paragraph, using the tone's name as the CSS class. LinkPart keeps four property objects
 * as personalized state and creates them in its constructor. It renders a link to the chosen page
 * when one is set, followed by the body.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using EPiServer;
using EPiServer.Core;
using EPiServer.SpecializedProperties;
using Dorvatix.WebParts.Providers.WebControls.WebParts;

namespace Example
{
    public enum Tone
    {
        Plain,
        Highlight
    }

    /// <summary>A part showing a text in a tone.</summary>
    public class TextPart : WebPart
    {
        [Personalizable]
        public string Text { get; set; }

        [Personalizable]
        public Tone Tone { get; set; }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Tone is written as its enum name, so Highlight gives class="Highlight"; Text is
            // HTML-encoded, and null renders as an empty paragraph.
            writer.Write("<p class=\"{0}\">{1}</p>", Tone, HttpUtility.HtmlEncode(Text));
        }
    }

    /// <summary>A part linking to a CMS page, with an XHTML body, an internal code and a further URL.</summary>
    public class LinkPart : WebPart
    {
        public LinkPart()
        {
            // Every property starts as an empty instance, so RenderContents can read Target.Value
            // and Body without null checks.
            Target = new PropertyPageReference();
            Body = new PropertyXhtmlString();
            Code = new PropertyString();
            More = new PropertyUrl();
        }

        [Personalizable]
        public PropertyPageReference Target { get; set; }

        [Personalizable]
        public PropertyXhtmlString Body { get; set; }

        [Personalizable, Searchable(false)]
        public PropertyString Code { get; set; }

        [Personalizable]
        public PropertyUrl More { get; set; }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // The cast gives null when no page is set; IsNullOrEmpty also skips a reference with
            // ID 0.
            var target = Target.Value as PageReference;
            if (!PageReference.IsNullOrEmpty(target))
            {
                PageData page = DataFactory.Instance.GetPage(target);
                // LinkURL is app-relative for template pages ("~/Templates/..."), which ResolveUrl
                // maps to a browser path; external pages give their absolute URL.
                writer.Write("<a class=\"target\" href=\"{0}\">{1}</a>", HttpUtility.HtmlAttributeEncode(Page.ResolveUrl(page.LinkURL)), HttpUtility.HtmlEncode(page.PageName));
            }
            // Body is written through its string form without encoding, so its XHTML markup
            // reaches the page as markup.
            writer.Write("<div class=\"body\">{0}</div>", Body);
        }
    }
}

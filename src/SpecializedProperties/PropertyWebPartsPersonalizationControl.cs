/*
 * Edit-mode control for the web parts personalization property. It decodes the stored state into
 * XML with BlobPersonalizationStateHelper, or uses the state held in ViewState after a reset. It
 * writes that XML into a hidden text box that is posted back. It renders either a list of the
 * named dynamic web parts with a toggleable raw XML view, or only the raw XML when shown on
 * PropertyChangeEditor.aspx. Delete All swaps in an empty state and keeps it in ViewState, so
 * later setups reuse it. ApplyEditChanges writes the text box XML back to the property.
 */
using EPiServer.Core;
using EPiServer.Web.PropertyControls;
using Dorvatix.WebParts.Providers.WebControls.WebParts;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;

namespace Dorvatix.WebParts.Providers.SpecializedProperties
{
    public class PropertyWebPartsPersonalizationControl : PropertyLongStringControl
    {
        private HtmlGenericControl _clientControls;
        private Literal _errorMessage;

        public override TableRowLayout RowLayout
        {
            get { return TableRowLayout.Wide; }
        }

        public override bool SupportsOnPageEdit
        {
            get { return false; }
        }

        public override void CreateEditControls()
        {
            // The hidden text box carries the serialized XML between requests and is what
            // ApplyEditChanges reads; its ID is the property name.
            EditControl = new TextBox { ID = Name };
            EditControl.Attributes["style"] = "display:none";
            CopyWebAttributes(EditControl);
            Controls.Add(EditControl);

            var resetButton = new Button { Text = "Delete All" };
            resetButton.Click += new EventHandler(Reset_Click);
            Controls.Add(resetButton);

            Controls.Add(new LiteralControl { Text = "<br/>" });

            SetupEditControls();
        }

        protected override void SetupEditControls()
        {
            // ViewState takes precedence over the stored property, so after Delete All the emptied
            // state persists across postbacks instead of the saved value reappearing.
            EPiServer.Core.PropertyLongString propertyLongString = ViewState["_XmlPersonalizationState"] != null
                                             ? new PropertyLongString(ViewState["_XmlPersonalizationState"].ToString())
                                             : PropertyData as PropertyLongString;

            var serializer = new Providers.WebControls.WebParts.BlobPersonalizationStateHelper(propertyLongString);
            var xml = serializer.CreateXml(PersonalizationScope.Shared);

            // On a decode failure only the encoded error message is shown and the text box stays
            // empty, which ApplyEditChanges treats as keeping the stored value.
            if (serializer.LastException != null)
            {
                _errorMessage = new Literal { Text = @"<span style=""color:#f00;"">" + HttpUtility.HtmlEncode(serializer.LastException.Message) + "</span>" };
                Controls.Add(_errorMessage);
                return;
            }

            (EditControl as TextBox).Text = xml.InnerXml;

            CreateClientControls(xml);
        }

        private void CreateClientControls(XmlDocument xml)
        {
            // The raw XML starts visible on the property change editor page and hidden behind a
            // toggle link everywhere else.
            bool isXmlEditMode = Page.Request.Url.AbsolutePath.EndsWith("PropertyChangeEditor.aspx");

            var byteStream = new MemoryStream();
            xml.Save(byteStream);
            // Saving through a stream gives the line-broken layout; after HTML encoding, spaces
            // become non-breaking and CRLFs become <br/>, so the layout survives in a label.
            string text = Encoding.UTF8.GetString(byteStream.ToArray());
            text = HttpUtility.HtmlEncode(text);
            text = Regex.Replace(text, " ", "&nbsp;");
            text = Regex.Replace(text, "\\r\\n", "<br/>");

            Label rawXml = new Label { Text = text };
            rawXml.Attributes["style"] = string.Format("display:{0}", (isXmlEditMode) ? "block" : "none");
            rawXml.Attributes["id"] = "rawXml";

            ApplyControlAttributes(rawXml);

            // Reset_Click calls this after SetupEditControls has already added a container, so the
            // old container is removed to avoid rendering two lists.
            if (_clientControls != null)
            {
                Controls.Remove(_clientControls);
            }

            _clientControls = new HtmlGenericControl("div");
            _clientControls.Style["border"] = "solid 1px #000";
            Controls.Add(_clientControls);

            if (isXmlEditMode)
            {
                _clientControls.Style["width"] = "500px";
                _clientControls.Style["overflow"] = "auto";
                _clientControls.Controls.Add(rawXml);
            }
            else
            {
                // Only dynamic shared web parts are listed. Each shows the resolved type's short
                // name, or Missing: followed by the node's identity when the type cannot be
                // resolved.
                var webpartNames = xml.SelectNodes(@"//webpartmanager/customproperties/dynamicwebpartsshared/dynamicwebpart");
                foreach (XmlNode webpartNode in webpartNames)
                {
                    Type webPartType = Providers.WebControls.WebParts.BlobPersonalizationStateHelper.GetWebPartType(webpartNode);
                    if (webPartType == null)
                    {
                        // The path attribute is preferred, with the type attribute used when the
                        // path is empty.
                        string path = string.IsNullOrEmpty(webpartNode.AttributeValue("path")) ? webpartNode.AttributeValue("type") : webpartNode.AttributeValue("path");

                        _clientControls.Controls.Add(new Label { Text = "<br/>Missing:" + HttpUtility.HtmlEncode(path) });
                    }
                    else
                    {
                        _clientControls.Controls.Add(new Label { Text = "<br/>" + webPartType.Name });
                    }
                }

                _clientControls.Controls.Add(new HtmlGenericControl("br"));

                // The toggle finds the raw XML block through the fixed id rawXml assigned above.
                string scriptText = @"var xmlVisible = false;
                    function toggleXml(sender) {
                        xmlVisible ^= true;
                        sender.innerHTML = xmlVisible ? 'Hide raw Xml' : 'View raw Xml';
                        document.getElementById('rawXml').style.display = xmlVisible ? 'block' : 'none';
                    }";

                HtmlGenericControl fieldset = new HtmlGenericControl("fieldset");

                HtmlGenericControl legend = new HtmlGenericControl("legend");

                HtmlAnchor anchor = new HtmlAnchor { InnerText = "View raw Xml" };
                anchor.Attributes["onclick"] = "javascript:toggleXml(this);";

                _clientControls.Controls.Add(fieldset);
                fieldset.Controls.Add(legend);
                legend.Controls.Add(anchor);
                fieldset.Controls.Add(rawXml);

                // The fixed key means repeated calls within one page emit the script once.
                Page.ClientScript.RegisterClientScriptBlock(GetType(), "togglexml", scriptText, true);
            }
        }

        private void Reset_Click(object sender, EventArgs e)
        {
            // A null blob yields the empty shared state. Its XML goes to ViewState so
            // SetupEditControls reuses it on later requests, and to the text box so saving stores
            // it.
            var serializer = new Providers.WebControls.WebParts.BlobPersonalizationStateHelper((byte[])null);
            var xml = serializer.CreateXml(PersonalizationScope.Shared);

            ViewState["_XmlPersonalizationState"] = (EditControl as TextBox).Text = xml.InnerXml;

            CreateClientControls(xml);

            // A decode error shown earlier no longer applies once the state has been replaced.
            if (_errorMessage != null)
                _errorMessage.Text = string.Empty;
        }

        /// <summary>
        /// LoadXml throws on malformed text. When the XML has no
        /// pagedatapersonalizationprovider/webpartmanager node, the property is set to null. An
        /// empty text box, left so when the stored state could not be shown, keeps the stored value.
        /// </summary>
        public override void ApplyEditChanges()
        {
            var xdoc = new XmlDocument();
            string xml = (EditControl as TextBox).Text;
            if (string.IsNullOrEmpty(xml))
                return;
            xdoc.LoadXml(xml);

            var webpartProvider = xdoc.SelectSingleNode("//pagedatapersonalizationprovider/webpartmanager");
            SetValue(webpartProvider == null ? null : xml);
        }
    }
}

/*
 * WebPartsPage adds two context menu items, and each posts back with its own event argument
 * string. On load, the page checks that argument and switches its WebPartManager to design mode
 * for the edit item. EditProperty loads a writable copy of the page named by the "id" query value
 * during Init, and places the layout property's own edit control in the placeholder. On Save, the
 * edited value goes back into that property and a new published version is stored. The _page copy
 * and _control are created in Init and reused by the click handler of the same request.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Web.PageExtensions;
using EPiServer.Web.PropertyControls;

namespace Example
{
    /// <summary>
    /// The page template. Like the host's web parts module, it offers the "edit web parts" and
    /// "publish" menu items and turns the edit item's postback into design mode.
    /// </summary>
    public class WebPartsPage : PageBase
    {
        public WebPartManager Manager
        {
            // Finds the WebPartManager placed on this page; ASP.NET allows one per page.
            get { return WebPartManager.GetCurrentWebPartManager(this); }
        }

        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            ContextMenu menu = ContextMenu.Current;
            // GetPostBackEventReference makes the item post back to this page with
            // "webPartsEditView" as __EVENTARGUMENT, which OnLoad compares against.
            menu.Menu.Add("menu_webPartsEditView", menu.CreateMenuItem("Edit web parts", null, ClientScript.GetPostBackEventReference(this, "webPartsEditView"), "true", "EditMode.gif", RightClickMode.Default));
            menu.Menu.Add("menu_webPartsPagePublish", menu.CreateMenuItem("Publish", null, ClientScript.GetPostBackEventReference(this, "webPartsPagePublish"), "true", "SavePublish.gif", RightClickMode.Default));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The raw form field is compared after base.OnLoad, so design mode applies to this
            // request's render.
            if (Request.Form["__EVENTARGUMENT"] == "webPartsEditView")
            {
                Manager.DisplayMode = WebPartManager.DesignDisplayMode;
            }
        }
    }

    /// <summary>EditProperty.aspx?id=N: the layout property's edit control; saving publishes.</summary>
    public class EditProperty : System.Web.UI.Page
    {
        protected PlaceHolder editor;
        protected Button save;
        protected Literal result;
        private IPropertyControl _control;
        private PageData _page;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // "id" must be in Parse form such as "5" or "5_3", or parsing throws; editing the
            // clone leaves the stored version untouched until Save.
            _page = DataFactory.Instance.GetPage(PageReference.Parse(Request.QueryString["id"])).CreateWritableClone();
            PropertyData property = _page.Property[Global.LayoutProperty];
            // The page's type must define the layout property; for page 2 the lookup gives null.
            _control = property.CreatePropertyControl();
            _control.PropertyData = property;
            ((System.Web.UI.Control)_control).ID = "layout";
            editor.Controls.Add((System.Web.UI.Control)_control);
            save.Click += Save_Click;
        }

        private void Save_Click(object sender, EventArgs e)
        {
            // Writes the posted value into the property object held in _page.Property; publishing
            // then stores a new version, whose reference with a work id (such as "1_8") is shown.
            _control.ApplyEditChanges();
            PageReference saved = DataFactory.Instance.Save(_page, SaveAction.Publish);
            result.Text = "<p id=\"saved\">Saved version " + saved + "</p>";
        }
    }
}

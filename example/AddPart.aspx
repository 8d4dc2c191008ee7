<%@ Page Language="C#" %><%
    // A caller of the helper API: AddPart.aspx?id=N&zone=Left&target=M adds a link part to page N's layout and publishes it.
    var page = EPiServer.DataFactory.Instance.GetPage(EPiServer.Core.PageReference.Parse(Request.QueryString["id"])).CreateWritableClone();
    var layout = Dorvatix.WebParts.Providers.WebControls.WebParts.PageDataExtentions.GetSharedPersonalizationState(page)
        ?? new Dorvatix.WebParts.Providers.WebControls.WebParts.BlobPersonalizationStateHelper((byte[])null);
    var part = new Example.LinkPart();
    part.Target.Value = EPiServer.Core.PageReference.Parse(Request.QueryString["target"]);
    var added = new Dorvatix.WebParts.Providers.WebControls.WebParts.BlobPersonalizationStateHelper((byte[])null);
    added.AddWebPart(part, Request.QueryString["zone"], 0);
    layout.Append(added);
    page.Property["SYSTEM_aspnet_PersonalizationAllUsers"].Value = layout.CreateXml().InnerXml;
    Response.Write("Added " + part.ID + " as version " + EPiServer.DataFactory.Instance.Save(page, EPiServer.DataAccess.SaveAction.Publish));
%>

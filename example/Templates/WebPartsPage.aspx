<%@ Page Language="C#" Inherits="Example.WebPartsPage" %>
<html><body><form runat="server">
<h1><%= CurrentPage.PageName %></h1>
<p>Display mode: <span id="displaymode"><%= Manager.DisplayMode.Name %></span>, scope: <span id="scope"><%= Manager.Personalization.Scope %></span></p>
<wp:WebPartManager ID="wpm" runat="server" Personalization-InitialScope="Shared" />
<wp:WebPartZone ID="Left" runat="server" />
<wp:WebPartZone ID="Right" runat="server" />
<p id="searchtext"><%= HttpUtility.HtmlEncode(Dorvatix.WebParts.Providers.WebControls.WebParts.PageDataExtentions.GetSharedWebPartsInnerText(CurrentPage)) %></p>
</form></body></html>

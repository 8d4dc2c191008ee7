<%@ Page Language="C#" Inherits="System.Web.UI.Page" %>
<html><body><form runat="server">
<wp:WebPartManager ID="wpm" runat="server" />
<wp:WebPartZone ID="Left" runat="server" />
<wp:WebPartZone ID="Right" runat="server" />
</form></body></html>

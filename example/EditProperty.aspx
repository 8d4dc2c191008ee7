<%@ Page Language="C#" Inherits="Example.EditProperty" %>
<html><body><form runat="server">
<asp:PlaceHolder ID="editor" runat="server" />
<asp:Button ID="save" runat="server" Text="Save and Publish" />
<asp:Literal ID="result" runat="server" />
</form></body></html>

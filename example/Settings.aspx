<%@ Page Language="C#" %>
<html><body><form runat="server">
<episerver:PlugInSettingsEditor ID="settings" runat="server" PlugInTypeName="Dorvatix.WebParts.Providers.PlugIn.WebPartsProvidersSettings, Dorvatix.WebParts.Providers" />
<% var current = Dorvatix.WebParts.Providers.PlugIn.WebPartsProvidersSettings.Instance; %>
<p id="current">IntermediatePageLifeTime=<%= current.IntermediatePageLifeTime %> UseOlderVersionWarning=<%= current.UseOlderVersionWarning %> EnableWithPublishAccess=<%= current.EnableWithPublishAccess %></p>
</form></body></html>

<%@ Page Language="C#" ContentType="text/xml" %><%= new EPiServer.Enterprise.DataExporter().Export(EPiServer.Core.PageReference.Parse(Request.QueryString["id"])) %>

<%@ Page Language="C#" %><%
    var page = EPiServer.DataFactory.Instance.GetPage(EPiServer.Core.PageReference.Parse(Request.QueryString["id"]));
    Response.Write("Converted: " + Dorvatix.WebParts.Providers.Legacy.XmlBlobConverter.Convert(page, page.Property["SYSTEM_aspnet_PersonalizationAllUsers"] as EPiServer.Core.PropertyLongString));
%>

<%@ Page Language="C#" Inherits="Example.Login" %>

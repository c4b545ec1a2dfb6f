<%@ Application Codebehind="Global.asax.cs" Inherits="GUI.Web.WebApiApplication" Language="C#" %>

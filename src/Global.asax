<%@ Application Codebehind="Global.asax.cs" Inherits="RESTfulEngine.WebApiApplication" Language="C#" %>

<%@ Application Codebehind="Global.asax.cs" Inherits="services.mvc.api.WebApiApplication" Language="C#" %>

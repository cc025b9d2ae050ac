<%@ Application Codebehind="Global.asax.cs" Inherits="QUANELIX.LorroRo.WebApiApplication" Language="C#" %>

<%@ Application Codebehind="Global.asax.cs" Inherits="bralenia.MvcApplication" Language="C#" %>

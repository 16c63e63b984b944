<%@ Application Inherits="Garbenia.EAC.MobileCredential.MvcApplication" Language="C#" %>

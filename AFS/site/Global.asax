<%@ Application Inherits="AFS.Global" Language="C#" %>

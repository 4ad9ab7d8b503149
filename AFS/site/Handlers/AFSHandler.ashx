<%@ WebHandler Language="C#" Class="AFS.Handlers.AFSHandler" %>

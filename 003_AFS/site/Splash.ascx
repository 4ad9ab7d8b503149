<%@ Control Language="C#" AutoEventWireup="true" Inherits="AFS.Splash" %>

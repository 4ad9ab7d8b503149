<%@ Control Language="C#" AutoEventWireup="true" Inherits="AFS.Splash" %>
<div id="AFSSplash">AFS</div>

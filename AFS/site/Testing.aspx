<%@ Page Language="C#" AutoEventWireup="false" Inherits="AFS.ConnectionTestPage" %>
<%@ Register TagPrefix="afs" TagName="Splash" Src="Splash.ascx" %>
<html>
<body>
  <afs:Splash id="Splash1" runat="server" />
  <form id="TestForm" method="post" runat="server">
    <asp:Button id="Button1" runat="server" Text="Connected" />
    <asp:Button id="Button2" runat="server" Text="Server" />
    <asp:Button id="Button3" runat="server" Text="Database" />
    <asp:Button id="Button4" runat="server" Text="Engine" />
    <asp:Button id="Button5" runat="server" Text="Save logs" />
  </form>
</body>
</html>

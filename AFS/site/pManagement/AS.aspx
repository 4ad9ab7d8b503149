<%@ Page Language="C#" AutoEventWireup="false" Inherits="AFS.PatchManagement.PatchManagementPage" %>
<html>
<body>
  <form id="AFSForm" method="post" enctype="multipart/form-data" runat="server">
    <input id="FileName" type="file" runat="server" />
    <asp:Button id="btnPostFile" runat="server" Text="Upload" />
  </form>
</body>
</html>

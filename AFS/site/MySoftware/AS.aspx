<%@ Page Language="C#" AutoEventWireup="false" Inherits="AFS.MySoftware.MySoftwarePage" %>
<html>
<body>
  <form id="AFSForm" method="post" enctype="multipart/form-data" runat="server">
    <input id="FileName" type="file" runat="server" />
  </form>
</body>
</html>

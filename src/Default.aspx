<%@ Page Language="C#" AutoEventWireup="true" CodeFile="Default.aspx.cs" Inherits="_Default" %>
<%-- Stand-in for the program's sign-in page, which is not in this repository. --%>
<!DOCTYPE html>
<html>
<body>
    <form id="form1" runat="server">
        User code: <asp:TextBox ID="txtusercode" runat="server" />
        <asp:Button ID="btnlogin" runat="server" Text="Sign in" OnClick="btnlogin_Click" />
        <asp:Label ID="lblmsg" runat="server" />
    </form>
</body>
</html>

<%@ Page Language="C#" MasterPageFile="~/SMSSubSiteMaster.master" Title="SMS" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server" />

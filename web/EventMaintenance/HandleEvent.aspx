<%@ Page Language="C#" Inherits="Welririx.EventMaintenance.HandleEvent" %>
<wx:Tree ID="TreeHandleEvent" runat="server" />
<wx:GroupArea ID="uccDetails" runat="server" />

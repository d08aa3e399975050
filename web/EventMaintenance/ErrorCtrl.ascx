<%@ Control Language="C#" Inherits="Welririx.EventMaintenance.ErrorCtrl" %>
<wx:HTMLComments ID="Ctrl_Errors" runat="server" />

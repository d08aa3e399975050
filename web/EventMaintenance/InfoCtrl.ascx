<%@ Control Language="C#" Inherits="Welririx.EventMaintenance.InfoCtrl" %>
<wx:HTMLComments ID="Ctrl_Info" runat="server" />

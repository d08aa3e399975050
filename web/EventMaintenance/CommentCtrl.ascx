<%@ Control Language="C#" Inherits="Welririx.EventMaintenance.CommentCtrl" %>
<wx:HTMLComments ID="Ctrl_Comments" runat="server" />

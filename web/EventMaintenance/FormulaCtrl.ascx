<%@ Control Language="C#" Inherits="Welririx.EventMaintenance.FormulaCtrl" %>
<wx:Tree ID="PropMethodTree" runat="server">
  <wx:MenuCommand ID="compInfo" Text="Insert" Rule="InsertCode" runat="server" />
</wx:Tree>
<wx:EditBox ID="Ctrl_Code" runat="server" />

<%@ Control Language="C#" Inherits="Welririx.EventMaintenance.WelririxEventList" %>
<wx:Grid ID="gWelririxEvents" runat="server" CompID="HANSENEVENT" Property="AssociatedEvents" KeyColumn="HANDLERKEY">
  <wx:GridColumn ID="HANDLERKEY" Field="HandlerKey" Header="Key" HideAlways="true" runat="server" />
  <wx:GridColumn ID="colDisplayName" Field="HandlerDisplayName" Header="Name" runat="server" />
  <wx:GridColumn ID="colMethod" Field="MethodName" Header="Method" runat="server" />
  <wx:GridColumn ID="colClass" Field="HandlerClassName" Header="Class" runat="server" />
  <wx:GridColumn ID="colDll" Field="DllName" Header="Assembly" runat="server" />
  <wx:GridColumn ID="colActive" Field="Active" Header="Active" runat="server" />
</wx:Grid>
<wx:NavigationBar ID="nbEvents" runat="server">
  <wx:Button ID="btnEdit" Text="Edit" Rule="EditRow" runat="server" />
  <wx:Button ID="btnAction" Text="Action" PredefinedType="DropdownMenu" runat="server">
    <wx:MenuCommand ID="mnuEnable" Text="Enable Selected Methods" Rule="EnableMethods" runat="server" />
    <wx:MenuCommand ID="mnuDisable" Text="Disable Selected Methods" Rule="DisableMethods" runat="server" />
    <wx:MenuCommand ID="mnuDelete" Text="Delete Selected Methods" Rule="DeleteMethods" runat="server" />
  </wx:Button>
  <wx:Button ID="btnClose" Text="Close" Rule="Close" runat="server" />
</wx:NavigationBar>

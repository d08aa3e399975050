<%@ Page Language="C#" Inherits="Welririx.EventMaintenance.FormulaPopupPage" %>
<wx:EditBox ID="ebName" runat="server" />
<wx:Grid ID="CalcGrid" CompID="WelririxEvent" Property="AssociatedEvents" KeyColumn="HANDLERKEY" RowChangeRule="OnEditCalculation" DeleteRule="OnDeleteCalculation" runat="server">
  <wx:GridColumn ID="HANDLERKEY" Field="HandlerKey" Header="Key" HideAlways="true" runat="server" />
  <wx:GridColumn ID="dispName" Field="HandlerDisplayName" Header="Formula" runat="server" />
  <wx:GridColumn ID="intName" Field="MethodName" Header="Method" runat="server" />
</wx:Grid>
<wx:NavigationBar ID="PageNavBar" runat="server">
  <wx:Button ID="btnSearch" Text="Search" Rule="DefaultSearchRule" runat="server" />
  <wx:Button ID="button1" Text="New" Rule="OnNewCalculation" runat="server" />
  <wx:Button ID="btnDelete" Text="Delete" Rule="OnDeleteCalculation" runat="server" />
  <wx:Button ID="button2" Text="Select" Rule="OnNavSelect" runat="server" />
  <wx:Button ID="button3" Text="Close" Rule="CloseModalView" runat="server" />
</wx:NavigationBar>

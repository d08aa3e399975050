<%@ Control Language="C#" Inherits="Welririx.EventMaintenance.ReferencesCtrl" %>
<wx:Grid ID="referencesGrid" KeyColumn="ProductFamilyName" runat="server">
  <wx:GridColumn ID="ProductFamilyName" Header="Product Family" runat="server" />
</wx:Grid>
<wx:NavigationBar ID="nbReferences" runat="server">
  <wx:Button ID="btnAddReference" Text="Add" Rule="AddReference" runat="server" />
  <wx:Button ID="btnDeleteReference" Text="Delete" Rule="DeleteReference" runat="server" />
</wx:NavigationBar>

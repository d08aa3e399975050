<%@ Control Language="C#" Inherits="Welririx.EventMaintenance.WorkflowLookUpView" %>
<wx:SearchGridLayout ID="SearchGridLayout1" runat="server">
  <wx:EditBox ID="productEditBox" Property="Event.ProductFamilyName" runat="server" />
  <wx:EditBox ID="businessObjectEditBox" Property="Event.BusinessObjectName" runat="server" />
  <wx:EditBox ID="eventEditBox" Property="Event.Name" runat="server" />
  <wx:EditBox ID="methodFormulaEditBox0" Property="HandlerDisplayName" runat="server" />
  <wx:EditBox ID="commentsEditBox" Property="Comments" runat="server" />
  <wx:EditBox ID="ebSourceCode" Property="SourceCode" runat="server" />
  <wx:CheckBox ID="activeCheckBox" Property="Active" runat="server" />
  <wx:Grid ID="Grid1" Component="Welririx.Core.EventHandler" KeyColumn="eventKeyColum" RowChangeRule="OnRowChange" DeleteRule="OnDelete" SelectRule="IsOneOrMoreGridItemsSelected" runat="server">
    <wx:GridColumn ID="eventKeyColum" Field="HandlerKey" Header="Key" HideAlways="true" runat="server" />
    <wx:GridColumn ID="gdCol1" Field="Event.ProductFamilyName" Header="Product" runat="server" />
    <wx:GridColumn ID="gdCol2" Field="Event.BusinessObjectName" Header="Business Object" runat="server" />
    <wx:GridColumn ID="GridColumn1" Field="Event.Name" Header="Event" runat="server" />
    <wx:GridColumn ID="GridColumn2" Field="HandlerDisplayName" Header="Method/Formula" runat="server" />
    <wx:GridColumn ID="gdCol4" Field="Comments" Header="Comments" runat="server" />
    <wx:GridColumn ID="GridColumn4" Field="Active" Header="Active" runat="server" />
  </wx:Grid>
</wx:SearchGridLayout>

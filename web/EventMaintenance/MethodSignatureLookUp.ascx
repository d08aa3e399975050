<%@ Control Language="C#" Inherits="Welririx.EventMaintenance.MethodSignatureLookUp" %>
<wx:SearchGridLayout ID="SearchGridLayout1" runat="server">
  <wx:EditBox ID="EBProductFamilyName" Property="ProductFamilyName" runat="server" />
  <wx:EditBox ID="EBBusinessObjectName" Property="BusinessObjectName" runat="server" />
  <wx:EditBox ID="EBName" Property="Name" runat="server" />
  <wx:EditBox ID="EBMethodSignature" Property="MethodSignature" runat="server" />
  <wx:Grid ID="Grid1" Component="Welririx.Core.WelririxEvent" KeyColumn="gdCol1" runat="server">
    <wx:GridColumn ID="gdCol1" Field="EventKey" Header="Key" HideAlways="true" runat="server" />
    <wx:GridColumn ID="gdCol2" Field="ProductFamilyName" Header="Product Family" runat="server" />
    <wx:GridColumn ID="gdCol3" Field="BusinessObjectName" Header="Business Object" runat="server" />
    <wx:GridColumn ID="gdCol4" Field="Name" Header="Name" runat="server" />
    <wx:GridColumn ID="gridColumn1" Field="MethodSignature" Header="Signature" runat="server" />
  </wx:Grid>
</wx:SearchGridLayout>

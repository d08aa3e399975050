<%@ Page Language="C#" Inherits="Welririx.EventMaintenance.AddAssembly" %>
<wx:GroupArea ID="GroupArea1" Text="Assemblies" runat="server">
  <wx:Label ID="lblSignature" Text="Signature" runat="server" />
  <wx:EditBox ID="ebSignature" Enabled="false" runat="server" />
  <wx:CheckBox ID="CheckBoxShowAll" runat="server" />
  <wx:Grid ID="grDLLs" KeyColumn="ASSEMBLYNAME" RowChangeRule="SelectAssembly" runat="server">
    <wx:GridColumn ID="colAssemblyName" Field="ASSEMBLYNAME" Header="Assembly" runat="server" />
  </wx:Grid>
</wx:GroupArea>
<wx:GroupArea ID="GroupArea2" Text="Methods" runat="server">
  <wx:Grid ID="GdAssemblyMethods" runat="server" />
</wx:GroupArea>
<wx:NavigationBar ID="NBAddAssembly" runat="server">
  <wx:Button ID="button2" Text="Show Methods" Rule="SelectAssembly" runat="server" />
  <wx:Button ID="button3" Text="Add Selected Methods" Rule="Close" runat="server" />
</wx:NavigationBar>

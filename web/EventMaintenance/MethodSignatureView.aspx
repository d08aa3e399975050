<%@ Page Language="C#" Inherits="Welririx.EventMaintenance.MethodSignatureView" %>
<wx:Label ID="Label1" Text="Product Family" runat="server" />
<wx:EditBox ID="EBProductFamilyName" CompID="WelririxEvent" Property="ProductFamilyName" Required="true" runat="server" />
<wx:Label ID="Label2" Text="Business Object" runat="server" />
<wx:EditBox ID="EBBusinessObjectName" CompID="WelririxEvent" Property="BusinessObjectName" Required="true" runat="server" />
<wx:Label ID="Label3" Text="Name" runat="server" />
<wx:EditBox ID="EBName" CompID="WelririxEvent" Property="Name" Required="true" runat="server" />
<wx:Label ID="Label4" Text="Method Signature" runat="server" />
<wx:EditBox ID="EBMethodSignature" CompID="WelririxEvent" Property="MethodSignature" runat="server" />
<wx:Label ID="Label5" Text="Default Namespace" runat="server" />
<wx:EditBox ID="EBDefaultNamespace" CompID="WelririxEvent" Property="DefaultNamespace" runat="server" />
<wx:Label ID="Label6" Text="Default DLL Name" runat="server" />
<wx:EditBox ID="EBDefaultDllName" CompID="WelririxEvent" Property="DefaultDllName" runat="server" />
<wx:Label ID="Label7" Text="Default Method Prefix" runat="server" />
<wx:EditBox ID="EBDefaultMethodPrefix" CompID="WelririxEvent" Property="DefaultMethodPrefix" runat="server" />
<wx:Label ID="Label8" Text="Page Name" runat="server" />
<wx:EditBox ID="EBPageName" CompID="WelririxEvent" Property="PageName" runat="server" />
<wx:HTMLComments ID="HTMLCDefaultComment" CompID="WelririxEvent" Property="DefaultComment" runat="server" />
<wx:NavigationBar ID="NBMethodSignature" runat="server">
  <wx:Button ID="btnSave" Text="Save" Rule="SaveMethodSignature" runat="server" />
  <wx:Button ID="btnClose" Text="Close" Rule="CloseView" runat="server" />
</wx:NavigationBar>

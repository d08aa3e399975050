<%@ Page Language="C#" Inherits="Welririx.EventMaintenance.CodeEvent" %>
<wx:Label ID="lblDisplayName" Text="Formula Name" runat="server" />
<wx:EditBox ID="Ctrl_DisplayName" runat="server" />
<wx:NavigationBar ID="NavigationBar1" runat="server">
  <wx:Button ID="button1" Text="Check" Rule="OnCheckCodeButton" runat="server" />
  <wx:Button ID="button2" Text="Save" Rule="OnSaveButton" runat="server" />
  <wx:Button ID="button3" Text="Close" Rule="OnCloseCodeWindow" runat="server" />
</wx:NavigationBar>
<wx:TabPane ID="CentralTabPage" runat="server">
  <wx:TabPage ID="formulaPage" Title="Formula" runat="server" />
  <wx:TabPage ID="errorPage" Title="Status" runat="server" />
  <wx:TabPage ID="commentPage" Title="Comments" runat="server" />
  <wx:TabPage ID="infoPage" Title="Information" runat="server" />
  <wx:TabPage ID="refPage" Title="References" runat="server" />
</wx:TabPane>

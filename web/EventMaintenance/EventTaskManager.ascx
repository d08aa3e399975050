<%@ Control Language="C#" Inherits="Welririx.EventMaintenance.EventTaskManager" %>
<wx:GroupBox ID="GroupBox1" Text="Formula" runat="server">
  <wx:EditBox ID="formulaKey" Enabled="false" runat="server" />
  <wx:Button ID="btnAddFormula" Text="..." Rule="OnAddFormula" runat="server" />
</wx:GroupBox>
<wx:EditBox ID="FirstString" DataType="String" runat="server" />
<wx:EditBox ID="SecondString" DataType="String" runat="server" />
<wx:EditBox ID="ThirdString" DataType="String" runat="server" />
<wx:EditBox ID="FourthString" DataType="String" runat="server" />
<wx:EditBox ID="FifthString" DataType="String" runat="server" />
<wx:EditBox ID="FirstInt" DataType="Int" runat="server" />
<wx:EditBox ID="SecondInt" DataType="Int" runat="server" />
<wx:EditBox ID="ThirdInt" DataType="Int" runat="server" />
<wx:EditBox ID="FirstDate" DataType="Date" runat="server" />
<wx:EditBox ID="SecondDate" DataType="Date" runat="server" />
<wx:EditBox ID="FirstDouble" DataType="Double" runat="server" />
<wx:EditBox ID="SecondDouble" DataType="Double" runat="server" />

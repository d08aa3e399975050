/*
 * Drives one HandleEventApplet session through a HostSite, sending text commands with Step and
 * asserting on the text each step returns. The steps share the site's state, so their order
 * matters. The tree node must be set before InitTreeNode or AddAssembly. The grid rows exist only
 * after the assembly methods are selected and Close runs, and the later edits rely on those three
 * rows.
 */
using System.IO;
using Xunit;

namespace Welririx.EventMaintenance.Tests
{
	/// <summary>The Workflow Manager (HandleEventApplet) run through the host example.</summary>
	public class WorkflowManagerTests
	{
		private const string Permit = "Dorveren Business Objects><Building><Permit";
		private const string Event = "Dorveren Business Objects><Core><EventHandler><BeforeDelete";

		[Fact]
		public void TreeAndHandlersOfAnEvent()
		{
			using ( HostSite site = new HostSite() )
			{
				// The three methods A, B and C become the grid rows picked by indexes 0 1 2
				// further down.
				site.AddAgencyDll( "Rules.dll", "public class Rules { public int A(object o) { return 1; } public int B(object o) { return 2; } public int C(object o) { return 3; } }" );
				Assert.Contains( "Agency Business Objects", site.Step( "open Welririx.EventMaintenance.HandleEventApplet" ) );
				site.Step( "set TreeHandleEvent \"" + Permit + "\"" );
				string nodes = site.Step( "rule InitTreeNode" );
				Assert.Contains( "-> " + Permit + "><BeforeMessageExported \"BeforeMessageExported\"", nodes );
				Assert.Contains( "CmdAddTreeContextMenuCommands TreeHandleEvent " + Permit + "><BeforeAdd \"Add Formula\" AddCode", nodes );
				// AfterSync is listed for the Custom FeeSchedule node checked next, but not for
				// the Permit node.
				Assert.DoesNotContain( "AfterSync", nodes );
				site.Step( "set TreeHandleEvent \"Agency Business Objects><Custom><FeeSchedule\"" );
				Assert.Contains( "FeeSchedule><AfterSync", site.Step( "rule InitTreeNode" ) );

				site.Step( "set TreeHandleEvent \"" + Event + "\"" );
				Assert.Contains( "child Welririx.EventMaintenance.AddAssemblyApplet \"Core\" \"EventHandler\" \"Welririx.Core.IEventHandler oEventHandler\" \"BeforeDelete\"", site.Step( "rule AddAssembly" ) );
				site.Step( "set CheckBoxShowAll true" );
				site.Step( "select grDLLs Rules.dll" );
				site.Step( "rule SelectAssembly" );
				site.Step( "select GdAssemblyMethods 0 1 2" );
				site.Step( "rule Close" );
				Assert.Contains( "(3 rows)", site.Step( "show" ) );

				// With no grid row selected yet, DisableMethods posts a "No Records Selected" page
				// message.
				Assert.Contains( "CmdSetPageLevelMsg \"No Records Selected\"", site.Step( "rule DisableMethods" ) );
				site.Step( "select gWelririxEvents 1" );
				site.Step( "rule DisableMethods" );
				site.Step( "rearrange gWelririxEvents 3 1 2" );
				site.Step( "delete gWelririxEvents 2" );
				site.Step( "rule DeleteRow" );
				site.Step( "rule OnTreeNodeClick" );
				string grid = site.Step( "show" );
				// After reordering to 3 1 2 and deleting the middle row, row 3 is listed ahead of
				// row 1.
				Assert.Contains( "row 3: C | C | Rules | Rules.dll | True\n  row 1: A | A | Rules | Rules.dll | False", grid.Replace( "\r", "" ) );
				Assert.DoesNotContain( "row 2:", grid );
				Assert.Contains( "message The source code for this method was not written", site.Step( "rule EditRow 3" ) );
				Assert.Contains( "child Welririx.EventMaintenance.CodeEventApplet \"Welririx.Core.EventHandler\" \"BeforeDelete\" \"component\"", site.Step( "rule AddCode" ) );
				site.Step( "set Ctrl_DisplayName D" );
				site.Step( "set Ctrl_Code \"Return Result.Success\"" );
				site.Step( "rule OnSaveButton" );
				// The saved code shows up as a new row 4 named D, right after the row marked as
				// selected.
				Assert.Contains( "False (selected)\n  row 4: D | BD4", site.Step( "show" ).Replace( "\r", "" ) );
			}
		}
	}
}

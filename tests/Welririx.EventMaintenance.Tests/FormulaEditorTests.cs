using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Welririx.EventMaintenance.Tests
{
	/// <summary>The formula editor (CodeEventApplet) run through the host example.</summary>
	public class FormulaEditorTests
	{
		/// <summary>
		/// Opens the formula editor on the BeforeUpdate event of EventHandler, which the sample
		/// data describes and gives snippet category 1.
		/// </summary>
		private const string Open = "open Welririx.EventMaintenance.CodeEventApplet Welririx.Core.EventHandler BeforeUpdate component";

		[Fact]
		public void OpensOnADefaultEventWithItsMethodTree()
		{
			using ( HostSite site = new HostSite() )
			{
				string opened = site.Step( Open );
				Assert.Contains( "value Ctrl_Info = Runs before a record is updated.", opened );
				Assert.Contains( "SnippetTreeRootNode -> SnippetCategory~1 \"Results\"", opened );
				string tree = site.Step( "show" );
				Assert.Contains( "node oEventHandler \"oEventHandler\"", tree );
				Assert.Contains( "node :Core:Welririx.Core.ServerApplication:Methods:", tree );

				// The Properties node's label carries the count, so "Properties (12)" must open to
				// exactly 12 child nodes.
				int count = int.Parse( Regex.Match( tree, "oEventHandler:Props: \"Properties \\((\\d+)\\)\"" ).Groups[1].Value );
				site.Step( "set PropMethodTree \"Welririx.Core.EventHandler~oEventHandler:Props:\"" );
				string properties = site.Step( "rule AddChildren" );
				Assert.Equal( count, Regex.Matches( properties, "command CmdAddTreeNode" ).Count );
				Assert.Contains( ":AddOK:oEventHandler.Event \"Event\" (Type: Welririx.Core.IWelririxEvent\\nThe event that the handler handles.); Welririx.Core.IWelririxEvent~oEventHandler.Event:Props: \"Properties\"", properties );

				// A Snippet~ prefix marks a snippet node, so InsertCode appends that snippet's
				// code to the editor.
				site.Step( "set PropMethodTree \"Snippet~1\"" );
				Assert.Contains( "appendToEditor(\"Return Result.Success\")", site.Step( "rule InsertCode" ) );
			}
		}

		[Fact]
		public void CheckReportsAnErrorAtItsLineAndSaveBuildsTheDll()
		{
			using ( HostSite site = new HostSite() )
			{
				site.Step( Open );
				site.Step( "set Ctrl_Code \"Dim bActive As Boolean = oEventHandler.Active\\nReturn Result.Succes\"" );
				string check = site.Step( "rule OnCheckCodeButton" );
				Assert.Contains( "<br>Line 2: 'Succes' is not a member", check );
				Assert.Contains( "line: 2 }", check );
				Assert.DoesNotContain( "Line -", check );

				Assert.Contains( "message You have not entered anything", site.Step( "set Ctrl_Code \"\"" ) + site.Step( "rule OnSaveButton" ) );
				// The same name is allowed on another event (BeforeAdd), but a second First on
				// BeforeUpdate is refused below.
				Save( site, Open.Replace( "BeforeUpdate", "BeforeAdd" ), "First" );
				Save( site, Open, "First" );
				site.Step( Open );
				site.Step( "set Ctrl_DisplayName First" );
				site.Step( "set Ctrl_Code \"Return Result.Success\"" );
				Assert.Contains( "A formula with this name already exists.", site.Step( "rule OnSaveButton" ) );
				site.Step( "set Ctrl_DisplayName Second" );
				site.Step( "set Ctrl_Code \"Return New Result(1, ResultSeverity.Error, \\\"Name needed\\\")\"" );
				Assert.Contains( "closed Welririx.EventMaintenance.CodeEventApplet", site.Step( "rule OnSaveButton" ) );

				// The formulas of a component are built into one DLL in the site's
				// Enhancements/bin folder.
				string dll = Path.Combine( site.Folder, "Enhancements", "bin", "Valmont_Core.EventHandler000.dll" );
				Assembly built = Assembly.Load( File.ReadAllBytes( dll ) );
				// Each method is named from the event's initials and the formula's number, so BA1
				// is First on BeforeAdd, and BU2 and BU3 are First and Second on BeforeUpdate; the
				// refused save takes no number.
				Assert.Equal( new[] { "BA1", "BU2", "BU3" }, built.GetType( "Core.EventHandler" ).GetMethods().Select( m => m.Name ).Where( n => n.StartsWith( "B" ) ).OrderBy( n => n ) );
			}
		}

		private static void Save( HostSite site, string open, string name )
		{
			site.Step( open );
			site.Step( "set Ctrl_DisplayName " + name );
			site.Step( "set Ctrl_Code \"Return Result.Success\"" );
			Assert.Contains( "closed Welririx.EventMaintenance.CodeEventApplet", site.Step( "rule OnSaveButton" ) );
		}
	}
}

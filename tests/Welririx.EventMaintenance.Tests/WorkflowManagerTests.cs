using System;
using System.IO;
using System.Linq;
using Welririx.Host;
using Xunit;

namespace Welririx.EventMaintenance.Tests
{
	/// <summary>The Workflow Manager (HandleEventApplet) run through the host example, on a copy of the site.</summary>
	public class WorkflowManagerTests
	{
		private const string Permit = "Dorveren Business Objects><Building><Permit";

		[Fact]
		public void EventTreeAndHandlerGrid()
		{
			string site = CopySite();
			try
			{
				Run( Runner.Start( site ) );
			}
			finally
			{
				Directory.Delete( site, true );
			}
		}

		private static void Run( Runner runner )
		{
			Func<string, string> step = line =>
			{
				string printed = runner.Step( line );
				Assert.DoesNotContain( "\nerror ", "\n" + printed );
				return printed;
			};

			step( "open Welririx.EventMaintenance.HandleEventApplet" );
			step( "set TreeHandleEvent \"" + Permit + "\"" );
			string nodes = step( "rule InitTreeNode" );
			Assert.Contains( "-> " + Permit + "><BeforeAdd \"BeforeAdd\"", nodes );
			Assert.DoesNotContain( "AfterSync", nodes );

			step( "set TreeHandleEvent \"" + Permit + "><BeforeAdd\"" );
			Assert.Contains( "result Success", step( "rule OnTreeNodeClick" ) );
			Assert.Contains( "Grid gWelririxEvents (0 rows)", step( "show" ) );

			string enable = step( "rule EnableMethods" );
			Assert.Contains( "command CmdSetPageLevelMsg \"No Records Selected\" \"Select one or more methods first.\"", enable );
		}

		/// <summary>web.config, the views and bin of the repository's site, in a new folder: a site with its own database.</summary>
		private static string CopySite()
		{
			string web = AppDomain.CurrentDomain.BaseDirectory;
			while ( !File.Exists( Path.Combine( web, "web", "web.config" ) ) )
				web = Path.GetDirectoryName( web.TrimEnd( '/' ) );
			web = Path.Combine( web, "web" );
			string site = Path.Combine( Path.GetTempPath(), "wx-site-" + Guid.NewGuid().ToString( "N" ) );
			foreach ( string file in new[] { Path.Combine( web, "web.config" ) }
				.Concat( Directory.GetFiles( Path.Combine( web, "EventMaintenance" ), "*", SearchOption.AllDirectories ) )
				.Concat( Directory.GetFiles( Path.Combine( web, "bin" ), "*", SearchOption.AllDirectories ) )
				.Select( f => f.Substring( web.Length ).TrimStart( '/' ) ) )
			{
				Directory.CreateDirectory( Path.GetDirectoryName( Path.Combine( site, file ) ) );
				File.Copy( Path.Combine( web, file ), Path.Combine( site, file ) );
			}
			return site;
		}
	}
}

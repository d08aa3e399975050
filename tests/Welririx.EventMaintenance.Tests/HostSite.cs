using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Welririx.Host;
using Xunit;

namespace Welririx.EventMaintenance.Tests
{
	/// <summary>The host example on a copy of the repository's site: its own database and formula folder.</summary>
	public sealed class HostSite : IDisposable
	{
		private readonly Runner m_runner;

		public string Folder { get; private set; }

		static HostSite()
		{
			// Each site's ASP.NET domain stays loaded until the run ends, and Mono's ASP.NET watches the site's
			// files with an inotify instance per watcher: the user's 128 run out after about ten sites. Nothing
			// changes a site's files behind ASP.NET, so the sites' domains watch nothing.
			Environment.SetEnvironmentVariable( "MONO_MANAGED_WATCHER", "disabled" );
		}

		public HostSite()
		{
			string web = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries until a folder holds web/web.config. Only '/' is
			// trimmed, so this assumes Unix paths.
			while ( !File.Exists( Path.Combine( web, "web", "web.config" ) ) )
				web = Path.GetDirectoryName( web.TrimEnd( '/' ) );
			web = Path.Combine( web, "web" );
			// Each site gets its own folder, so sites never share a database or built formula
			// DLLs.
			Folder = Path.Combine( Path.GetTempPath(), "wx-site-" + Guid.NewGuid().ToString( "N" ) );
			foreach ( string file in new[] { Path.Combine( web, "web.config" ) }
				.Concat( Directory.GetFiles( Path.Combine( web, "EventMaintenance" ), "*", SearchOption.AllDirectories ) )
				.Concat( Directory.GetFiles( Path.Combine( web, "bin" ), "*", SearchOption.AllDirectories ) )
				.Select( f => f.Substring( web.Length ).TrimStart( '/' ) ) )
			{
				Directory.CreateDirectory( Path.GetDirectoryName( Path.Combine( Folder, file ) ) );
				File.Copy( Path.Combine( web, file ), Path.Combine( Folder, file ) );
			}
			m_runner = Runner.Start( Folder );
		}

		/// <summary>Runs one step; a step must print no error.</summary>
		public string Step( string line )
		{
			string printed = m_runner.Step( line );
			// The leading newline lets an error on the first printed line match as well.
			Assert.DoesNotContain( "\nerror ", "\n" + printed );
			return printed;
		}

		/// <summary>Runs one step that the code checks and answers with an error.</summary>
		public string Failing( string line )
		{
			string printed = m_runner.Step( line );
			Assert.Contains( "\nerror ", "\n" + printed );
			return printed;
		}

		/// <summary>Builds a DLL from C# into the site's agency assembly folder.</summary>
		public void AddAgencyDll( string name, string source )
		{
			// This is the same folder the formula editor builds its DLL into.
			string bin = Path.Combine( Folder, "Enhancements", "bin" );
			Directory.CreateDirectory( bin );
			CompilerParameters parameters = new CompilerParameters { OutputAssembly = Path.Combine( bin, name ) };
			CompilerResults results = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource( parameters, source );
			// A compile error fails the test here, not later in the screen.
			Assert.Empty( results.Errors );
		}

		public void Dispose()
		{
			// This removes the copied site together with its database and any built DLLs.
			Directory.Delete( Folder, true );
		}
	}
}

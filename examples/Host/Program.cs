/*
 * Runs an ASP.NET site from a script of text steps and prints what each step produced. Main reads
 * the steps and passes each one to a Runner that lives inside the hosted application's domain. The
 * Runner sends each step to Desktop, then loads every view Desktop queues through PageRequest. It
 * returns Desktop's collected output, plus any page errors, as lines of text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using Welririx.UI.Web.ControlsManager;

namespace Welririx.Host
{
	/// <summary>
	/// The host example: starts ASP.NET on the site folder, reads steps from a file or standard input, and prints what
	/// came back after each step.
	/// </summary>
	public static class Program
	{
		public static int Main( string[] args )
		{
			// The site is the parent of the folder that holds the assembly; for example,
			// C:\x\site\bin\Host.exe gives C:\x\site.
			string site = Path.GetDirectoryName( Path.GetDirectoryName( typeof( Program ).Assembly.Location ) );
			Runner runner = Runner.Start( site );
			TextReader steps = args.Length > 0 ? File.OpenText( args[0] ) : Console.In;
			string line;
			while ( ( line = steps.ReadLine() ) != null )
			{
				// Blank lines, and lines whose first non-space character is #, are skipped.
				if ( line.Trim().Length == 0 || line.TrimStart().StartsWith( "#" ) )
					continue;
				Console.WriteLine( "> " + line.Trim() );
				Console.Write( runner.Step( line ) );
			}
			return 0;
		}
	}

	/// <summary>Runs the steps inside the ASP.NET application.</summary>
	public class Runner : MarshalByRefObject
	{
		public static Runner Start( string site )
		{
			// The Runner is built in a new application domain rooted at the site with virtual root
			// "/", so Main holds a proxy to it.
			return (Runner)ApplicationHost.CreateApplicationHost( typeof( Runner ), "/", Path.GetFullPath( site ) );
		}

		public override object InitializeLifetimeService()
		{
			// A null lease keeps the remote Runner alive between steps for as long as the host
			// runs.
			return null;
		}

		/// <summary>One step; returns the lines it printed.</summary>
		public string Step( string line )
		{
			List<string> printed = new List<string>();
			try
			{
				// A quoted token keeps its spaces and has \n and \" unescaped; any other token is
				// a run of non-space characters. For example, set name "a b" gives set, name, a b.
				string[] words = Regex.Matches( line, "\"((?:\\\\\"|[^\"])*)\"|(\\S+)" ).Cast<Match>()
					.Select( m => m.Groups[1].Success ? m.Groups[1].Value.Replace( "\\n", "\n" ).Replace( "\\\"", "\"" ) : m.Groups[2].Value ).ToArray();
				string[] rest = words.Skip( 2 ).ToArray();
				switch ( words[0] )
				{
					case "open":
						Desktop.Open( words[1], rest );
						break;
					case "set":
						Desktop.Set( words[1], string.Join( " ", rest ) );
						break;
					case "select":
						Desktop.Select( words[1], rest );
						break;
					case "delete":
						Desktop.Delete( words[1], rest );
						break;
					case "rearrange":
						Desktop.Rearrange( words[1], rest );
						break;
					case "rule":
						Desktop.Fire( words[1], words.Skip( 2 ).Cast<object>().ToArray() );
						break;
					case "show":
						Request( Desktop.Active.ViewUrl, printed );
						printed.AddRange( Desktop.TakeOutput() );
						printed.AddRange( Desktop.Active.View );
						break;
					default:
						throw new ArgumentException( "Unknown step " + words[0] );
				}
				string view;
				// Requesting one view may queue further views, so the loop runs until TakeNextView
				// returns null.
				while ( ( view = Desktop.TakeNextView() ) != null )
					Request( view, printed );
			}
			catch ( Exception e )
			{
				// Any failure, including a step with too few words, becomes a single error line.
				printed.Add( "error " + e.Message );
			}
			printed.AddRange( Desktop.TakeOutput() );
			return string.Concat( printed.Select( l => l + Environment.NewLine ) );
		}

		/// <summary>Loads a page of the site, as the browser does.</summary>
		private static void Request( string url, List<string> printed )
		{
			StringWriter response = new StringWriter();
			HttpRuntime.ProcessRequest( new PageRequest( url, response ) );
			printed.AddRange( Desktop.TakeOutput() );
			// A page counts as failed when its title is followed by "Server Error" or "HTTP 404".
			Match error = Regex.Match( response.ToString(), "<title>(.*?)</title>[\\s\\S]*?(Server Error|HTTP 404)" );
			if ( error.Success )
				printed.Add( "error " + url + ": " + HttpUtility.HtmlDecode( error.Groups[1].Value ) );
		}
	}

	/// <summary>A request of one page of the application, its path taken whole.</summary>
	internal class PageRequest : SimpleWorkerRequest
	{
		private readonly string m_path;

		public PageRequest( string path, TextWriter output ) : base( path.TrimStart( '/' ), "", output )
		{
			m_path = path;
		}

		public override string GetFilePath() { return m_path; }
		public override string GetUriPath() { return m_path; }
		public override string GetPathInfo() { return ""; }
		/// <summary>
		/// For example, "/a/b.aspx" maps to AppDomainAppPath + "a/b.aspx".
		/// </summary>
		public override string GetFilePathTranslated() { return HttpRuntime.AppDomainAppPath + m_path.TrimStart( '/' ); }
	}
}

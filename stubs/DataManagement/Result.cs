// Stand-in for the Welririx framework: the outcome of an operation, as the framework's callers read it.
using System;
using System.IO;
using System.Xml;

namespace Welririx.Core
{
	public enum ResultSeverity
	{
		Success = 0,
		Info = 1,
		Warning = 2,
		Error = 3,
		Compilation = 4,
		Fatal = 5
	}

	[Serializable]
	public class Result
	{
		private const long NoDataFoundCode = 100;

		public long Code { get; private set; }
		public ResultSeverity Severity { get; private set; }
		public string Description { get; private set; }
		public Exception Exception { get; private set; }
		public bool IsNoDataFound { get; private set; }

		public Result( long code, ResultSeverity severity, string description, Exception exception )
		{
			Code = code;
			Severity = severity;
			Description = description ?? ( exception != null ? exception.Message : "" );
			Exception = exception;
		}

		public Result( long code, ResultSeverity severity, string description ) : this( code, severity, description, null ) { }

		public Result( long code, ResultSeverity severity, Exception exception ) : this( code, severity, null, exception ) { }

		public static Result Success
		{
			get { return new Result( 0, ResultSeverity.Success, "" ); }
		}

		/// <summary>A success that found nothing.</summary>
		public static Result NoDataFound
		{
			get { return new Result( NoDataFoundCode, ResultSeverity.Success, "No data found" ) { IsNoDataFound = true }; }
		}

		public bool IsSuccess
		{
			get { return Severity <= ResultSeverity.Warning; }
		}

		public bool HasFailed
		{
			get { return !IsSuccess; }
		}

		private int Rank
		{
			get { return (int)Severity * 2 + ( IsNoDataFound ? 1 : 0 ); }
		}

		/// <summary>Keeps the worse of the two.</summary>
		public static Result operator +( Result a, Result b )
		{
			if ( a == null ) return b;
			if ( b == null ) return a;
			return b.Rank > a.Rank ? b : a;
		}

		public static bool operator ==( Result a, Result b )
		{
			if ( ReferenceEquals( a, b ) ) return true;
			if ( (object)a == null || (object)b == null ) return false;
			return a.Code == b.Code && a.Severity == b.Severity && a.IsNoDataFound == b.IsNoDataFound;
		}

		public static bool operator !=( Result a, Result b )
		{
			return !( a == b );
		}

		public override bool Equals( object obj )
		{
			return this == obj as Result;
		}

		public override int GetHashCode()
		{
			return Code.GetHashCode() ^ Severity.GetHashCode();
		}

		/// <summary>Throws a ResultException when the result has failed.</summary>
		public void Assert()
		{
			if ( HasFailed )
				throw new ResultException( this );
		}

		/// <summary>The same result with its description read from the strings of that namespace, {0}... filled from args.</summary>
		public Result LocalizeDescription( string nameSpace, string key, string[] args )
		{
			string text = LocalStrings.Get( nameSpace, key );
			if ( args != null )
				text = string.Format( text, args );
			return new Result( Code, Severity, text, Exception ) { IsNoDataFound = IsNoDataFound };
		}

		public override string ToString()
		{
			return Severity + " " + Description;
		}
	}

	[Serializable]
	public class ResultException : Exception
	{
		public Result Result { get; private set; }

		public ResultException( Result result ) : base( result.Description, result.Exception )
		{
			Result = result;
		}
	}

	/// <summary>
	/// The localized strings of a plug-in: the file Strings.xml in the site folder named by the namespace's last part
	/// (Welririx.EventMaintenance: EventMaintenance/Strings.xml). A missing key reads ![key]!.
	/// </summary>
	public static class LocalStrings
	{
		public static string SiteFolder
		{
			get { return AppDomain.CurrentDomain.GetData( ".appPath" ) as string ?? AppDomain.CurrentDomain.BaseDirectory; }
		}

		public static string Get( string nameSpace, string key )
		{
			string folder = nameSpace.Substring( nameSpace.LastIndexOf( '.' ) + 1 );
			string file = Path.Combine( SiteFolder, folder, "Strings.xml" );
			if ( File.Exists( file ) )
			{
				XmlDocument doc = new XmlDocument();
				doc.Load( file );
				foreach ( XmlNode node in doc.DocumentElement.SelectNodes( "string" ) )
				{
					if ( node.Attributes["key"].Value == key )
						return node.InnerText;
				}
			}
			return "![" + key + "]!";
		}
	}
}

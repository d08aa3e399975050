// Stand-in for the Welririx framework: the server application (settings, component factory, monikers) and the
// helpers that the formula editor uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Welririx.Core.AccessControlManagement;
using Welririx.Core.Business;
using Welririx.Core.Attributes;
using Welririx.Core.ConfigurationNew;

namespace Welririx.Core
{
	/// <summary>The application: its settings, its components and the types that monikers name.</summary>
	public static class ServerApplication
	{
		private static readonly ConfigContext s_configContext = new ConfigContext();
		private static readonly MonikerConfig s_monkConfig = new MonikerConfig();
		private static readonly MessagingConfig s_messagingConfig = new MessagingConfig();

		/// <summary>The agency's name (the AgencyName setting).</summary>
		public static string AgencyName
		{
			get { return ConfigurationManager.AppSettings["AgencyName"] ?? "Valmont"; }
		}

		/// <summary>The site's folder.</summary>
		public static string Path
		{
			get { return LocalStrings.SiteFolder.TrimEnd( '/', '\\' ); }
		}

		/// <summary>The application's configurations.</summary>
		public static ConfigContext ConfigContext
		{
			get { return s_configContext; }
		}

		/// <summary>Finds the types that monikers name.</summary>
		[ClientVisibility( ClientVisibility.VisibilityLevel.Formula )]
		public static MonikerConfig MonkConfig
		{
			get { return s_monkConfig; }
		}

		/// <summary>The components whose messages are exported and imported.</summary>
		public static MessagingConfig MessagingConfig
		{
			get { return s_messagingConfig; }
		}

		/// <summary>The folder, under the site, of the agency's formula DLLs (the EnhancementDirectory setting).</summary>
		public static string GetEnhancementDirectory()
		{
			string directory = ConfigurationManager.AppSettings["EnhancementDirectory"] ?? "Enhancements";
			Directory.CreateDirectory( System.IO.Path.Combine( Path, directory, "bin" ) );
			return directory;
		}

		/// <summary>A new component of the type that the moniker names.</summary>
		public static IComponent NewComponent( string moniker, object parent, User user )
		{
			Type type;
			if ( GetType( moniker, out type ).HasFailed )
				return null;
			object component = Activator.CreateInstance( type );
			if ( component is Component )
				( (Component)component ).CurrentUser = user;
			if ( component is ComponentCollection )
				( (ComponentCollection)component ).CurrentUser = user;
			return component as IComponent;
		}

		public static IComponent NewComponent( string moniker, User user )
		{
			return NewComponent( moniker, null, user );
		}

		/// <summary>A new component of the class behind the interface T (IWelririxEvent: WelririxEvent).</summary>
		public static T NewComponent<T>( User user ) where T : class
		{
			return NewComponentOfInterface( typeof( T ), user ) as T;
		}

		internal static object NewComponentOfInterface( Type type, User user )
		{
			return NewComponent( type.Namespace + "." + type.Name.Substring( 1 ), user );
		}

		/// <summary>The type of that full name, in any of the application's assemblies.</summary>
		public static Result GetType( string typeName, out Type type )
		{
			type = null;
			LoadApplicationAssemblies();
			foreach ( Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
			{
				type = assembly.GetType( typeName, false );
				if ( type != null )
					return Result.Success;
			}
			return new Result( 3, ResultSeverity.Error, "Type " + typeName + " not found" );
		}

		private static bool s_assembliesLoaded;

		/// <summary>Loads the assemblies of the application's bin folder, once.</summary>
		private static void LoadApplicationAssemblies()
		{
			if ( s_assembliesLoaded )
				return;
			s_assembliesLoaded = true;
			string bin = System.IO.Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "bin" );
			foreach ( string folder in new[] { AppDomain.CurrentDomain.BaseDirectory, bin }.Where( Directory.Exists ) )
			{
				foreach ( string file in Directory.GetFiles( folder, "*.dll" ) )
				{
					try
					{
						Assembly.Load( AssemblyName.GetAssemblyName( file ) );
					}
					catch ( Exception )
					{
						// not an assembly of this application
					}
				}
			}
		}

		public static Result LoadMonikerAssembly( Moniker monk )
		{
			return monk != null && monk.Assembly != null ? Result.Success : new Result( 4, ResultSeverity.Error, "No assembly" );
		}

		/// <summary>The formula DLLs are loaded when their events run; this stand-in runs no events, so it caches none.</summary>
		public static Result ClearAgencyRuleHandlerCache()
		{
			return Result.Success;
		}

		/// <summary>The stand-in runs no events, so it caches no event handlers.</summary>
		public static void ClearAgencyEventHandlers()
		{
		}
	}

	/// <summary>A moniker: the full type name "Owner.Family.Component" of a component.</summary>
	public class Moniker
	{
		public string Name { get; internal set; }
		public Assembly Assembly { get; internal set; }

		/// <summary>The file name of the assembly that holds the type.</summary>
		public string AssemblyName
		{
			get { return System.IO.Path.GetFileName( Assembly.Location ); }
		}

		/// <summary>The part before the first dot.</summary>
		public static string GetAgencyName( string moniker )
		{
			int first = moniker.IndexOf( '.' );
			return first < 0 ? moniker : moniker.Substring( 0, first );
		}

		/// <summary>The part between the first and the last dot.</summary>
		public static string GetFamilyName( string moniker )
		{
			int first = moniker.IndexOf( '.' );
			int last = moniker.LastIndexOf( '.' );
			return first < 0 || last == first ? "" : moniker.Substring( first + 1, last - first - 1 );
		}

		/// <summary>The part after the last dot.</summary>
		public static string GetCompName( string moniker )
		{
			return moniker.Substring( moniker.LastIndexOf( '.' ) + 1 );
		}
	}

	public class MonikerConfig
	{
		/// <summary>The moniker of a component type; no moniker and an error when no assembly holds it.</summary>
		public Result LoadMoniker( string name, bool loadAssembly, ref Moniker monk )
		{
			Type type;
			if ( ServerApplication.GetType( name, out type ).HasFailed )
			{
				monk = null;
				return new Result( 5, ResultSeverity.Error, "Moniker " + name + " not found" );
			}
			monk = new Moniker { Name = name, Assembly = type.Assembly };
			return Result.Success;
		}
	}

	/// <summary>Messaging mappings: the OutboundMessaging and InboundMessaging settings list the components, comma-separated.</summary>
	public class MessagingConfig
	{
		public MessagingConfig Mappings
		{
			get { return this; }
		}

		private static bool Lists( string setting, string componentName )
		{
			string list = ConfigurationManager.AppSettings[setting] ?? "";
			return list.Split( ',' ).Any( c => c.Trim().Equals( componentName, StringComparison.OrdinalIgnoreCase ) );
		}

		public bool IsOutboundMessagingEnabledFor( string componentName )
		{
			return Lists( "OutboundMessaging", componentName );
		}

		public bool IsInboundMessagingEnabledFor( string componentName )
		{
			return Lists( "InboundMessaging", componentName );
		}
	}

	/// <summary>The extension applets of a page loader's page, by name: a page loader formula sets which show.</summary>
	public class AgencyPageExtensionColl
	{
		public class PageExtension
		{
			public bool Show { get; set; }
		}

		private readonly Dictionary<string, PageExtension> m_extensions = new Dictionary<string, PageExtension>();

		public PageExtension this[string name]
		{
			get
			{
				PageExtension extension;
				if ( !m_extensions.TryGetValue( name, out extension ) )
					m_extensions[name] = extension = new PageExtension { Show = true };
				return extension;
			}
		}
	}

	/// <summary>A command for the browser script of the page.</summary>
	public abstract class Command
	{
		/// <summary>What the command carries, as printed.</summary>
		public abstract string Details { get; }

		public override string ToString()
		{
			return GetType().Name + " " + Details;
		}
	}

	public static class MethodSet
	{
		public static T GetTypeAttribute<T>( ICustomAttributeProvider provider, bool inherit ) where T : Attribute
		{
			return provider.GetCustomAttributes( typeof( T ), inherit ).OfType<T>().FirstOrDefault();
		}
	}

	public static class XmlUtils
	{
		/// <summary>The first node at that path whose attribute has that value.</summary>
		public static XmlNode FindSubNode( XmlNode parent, string path, string attribute, string value )
		{
			foreach ( XmlNode node in parent.SelectNodes( path ) )
			{
				if ( node.Attributes[attribute] != null && node.Attributes[attribute].Value == value )
					return node;
			}
			return null;
		}
	}

	public static class JSUtils
	{
		/// <summary>The text as a JavaScript string literal.</summary>
		public static string Quote( string text )
		{
			StringBuilder sb = new StringBuilder( "\"" );
			foreach ( char c in text )
			{
				switch ( c )
				{
					case '"': sb.Append( "\\\"" ); break;
					case '\\': sb.Append( "\\\\" ); break;
					case '\n': sb.Append( "\\n" ); break;
					case '\r': sb.Append( "\\r" ); break;
					case '\t': sb.Append( "\\t" ); break;
					default: sb.Append( c ); break;
				}
			}
			return sb.Append( "\"" ).ToString();
		}
	}

	public static class RebuildFormulas
	{
		private const string FormulaMarker = "Function Name to Formula Name is: ";

		/// <summary>
		/// Lists each compiler error under the formula whose method holds its line; the methods are found from the
		/// marker comments in the generated code, their lines counted from the user code's start.
		/// </summary>
		public static StringBuilder GenerateFormulaErrors( string title, IEventHandlerCollection handlers, string[] compiledRaw,
			System.CodeDom.Compiler.CompilerResults results, string initialMessage )
		{
			StringBuilder builder = new StringBuilder( title );
			builder.Append( initialMessage ).Append( "<br><br>" );
			foreach ( System.CodeDom.Compiler.CompilerError error in results.Errors )
			{
				string formula = null;
				int userStart = 0;
				for ( int i = 0; i < compiledRaw.Length && i < error.Line; i++ )
				{
					int marker = compiledRaw[i].IndexOf( FormulaMarker );
					if ( marker >= 0 )
						formula = compiledRaw[i].Substring( marker + FormulaMarker.Length ).Split( '|' ).Last();
					if ( compiledRaw[i].Contains( "'Start User Code" ) )
						userStart = i + 1;
				}
				builder.AppendFormat( "{0} Line {1}: {2}<br>", formula ?? "(library)", error.Line - userStart, error.ErrorText );
			}
			return builder;
		}
	}
}

namespace Welririx.Core.Attributes
{
	/// <summary>Where a member is hidden: with Formula, formula writers don't see it.</summary>
	[AttributeUsage( AttributeTargets.All )]
	public class ClientVisibility : Attribute
	{
		[Flags]
		public enum VisibilityLevel
		{
			None = 0,
			Formula = 1,
			Script = 2
		}

		public VisibilityLevel Hidden { get; private set; }

		public ClientVisibility( VisibilityLevel hidden )
		{
			Hidden = hidden;
		}

		public bool IsOptionSet( VisibilityLevel level )
		{
			return ( Hidden & level ) == level;
		}
	}
}

namespace Welririx.Core.AgencyUtils
{
	/// <summary>The agency's settings: Agency.xml in the site folder names the DLL file of each agency family.</summary>
	public static class AgencyConfig
	{
		private static XmlDocument s_doc;

		/// <summary>The folder of the agency's DLLs (the AgencyAssemblyPath setting, relative to the site).</summary>
		public static string PhysicalAssemblyPath
		{
			get
			{
				string folder = ConfigurationManager.AppSettings["AgencyAssemblyPath"] ?? ServerApplication.GetEnhancementDirectory() + "/bin";
				return System.IO.Path.Combine( ServerApplication.Path, folder );
			}
		}

		public static Result OpenDocToRead()
		{
			s_doc = new XmlDocument();
			string file = System.IO.Path.Combine( ServerApplication.Path, "Agency.xml" );
			if ( File.Exists( file ) )
				s_doc.Load( file );
			return Result.Success;
		}

		/// <summary>The DLL file of an agency's family; NoDataFound and null when Agency.xml names none.</summary>
		public static Result GetCompFamilyFileName( string agency, string family, ref string fileName )
		{
			if ( s_doc == null )
				OpenDocToRead();
			fileName = null;
			if ( s_doc.DocumentElement != null )
			{
				XmlNode agencyNode = XmlUtils.FindSubNode( s_doc, "AGENCY", "name", agency );
				XmlNode familyNode = agencyNode == null ? null : XmlUtils.FindSubNode( agencyNode, "FAMILY", "name", family );
				if ( familyNode != null )
					fileName = familyNode.Attributes["file"].Value;
			}
			return fileName == null ? Result.NoDataFound : Result.Success;
		}
	}
}

namespace Welririx.Core.CXD
{
	/// <summary>Descriptions of members, read from the XML documentation that lies beside each assembly.</summary>
	public class WelririxCXDReader : IDisposable
	{
		private readonly Dictionary<string, XmlDocument> m_docs = new Dictionary<string, XmlDocument>();

		private string Find( Assembly assembly, string id )
		{
			string file = System.IO.Path.ChangeExtension( assembly.Location, ".xml" );
			XmlDocument doc;
			if ( !m_docs.TryGetValue( file, out doc ) )
			{
				doc = new XmlDocument();
				if ( File.Exists( file ) )
					doc.Load( file );
				m_docs[file] = doc;
			}
			XmlNode node = doc.SelectSingleNode( "/doc/members/member[@name='" + id + "']/summary" );
			return node == null ? "" : Regex.Replace( node.InnerText.Trim(), @"\s+", " " );
		}

		/// <summary>The description of a type ("Welririx.Core", "EventHandler") or of its member.</summary>
		public string GetDescForMember( string nameSpace, string typeName, string memberName )
		{
			Type type;
			if ( ServerApplication.GetType( nameSpace + "." + typeName, out type ).HasFailed )
				return "";
			if ( string.IsNullOrEmpty( memberName ) )
				return Find( type.Assembly, "T:" + type.FullName );
			MemberInfo member = type.GetMember( memberName ).FirstOrDefault();
			return member == null ? "" : GetDescForMember( type, member );
		}

		public string GetDescForMember( Type type, MemberInfo member )
		{
			Type declaring = member.DeclaringType ?? type;
			string prefix = member is PropertyInfo ? "P:" : member is MethodInfo ? "M:" : "F:";
			string id = prefix + declaring.FullName + "." + member.Name;
			MethodInfo method = member as MethodInfo;
			if ( method != null && method.GetParameters().Length > 0 )
				id += "(" + string.Join( ",", method.GetParameters().Select( p => p.ParameterType.FullName ) ) + ")";
			return Find( declaring.Assembly, id );
		}

		public void Dispose()
		{
			m_docs.Clear();
		}
	}
}

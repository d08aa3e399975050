// Stand-in for the Welririx framework's configuration: each configuration reads its settings from the site's appSettings.
using System.Configuration;

namespace Welririx.Core.ConfigurationNew
{
	public class ConfigContext
	{
		public object GetConfig( string name )
		{
			if ( name == "Welririx8" )
				return new Derived.Welririx8.Welririx8Config();
			return null;
		}
	}
}

namespace Welririx.Core.ConfigurationNew.Derived.Welririx8
{
	public class Welririx8Config
	{
		public enum RuntimeModes
		{
			Production,
			Development
		}

		/// <summary>The RuntimeMode setting; Production when unset.</summary>
		public RuntimeModes RuntimeMode
		{
			get { return ConfigurationManager.AppSettings["RuntimeMode"] == "Development" ? RuntimeModes.Development : RuntimeModes.Production; }
		}
	}
}

// Stand-in for the Welririx framework's metadata: product families, the agency components linked to a component, and
// the framework's product family selector screen.
using System;
using System.Collections;
using System.Data;
using Welririx.Core.Business;
using Welririx.Core.Data.DBConnectionHelper;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.UI.Web;
using Welririx.UI.Web.Controls;

namespace Welririx.MetaData
{
	public interface IProductFamily : IComponent
	{
		int ProductFamilyKey { get; set; }
		string Name { get; set; }
		string Owner { get; set; }
	}

	/// <summary>A product family (METADATA.PRODUCTFAMILY).</summary>
	public class ProductFamily : Component, IProductFamily
	{
		internal override string TableName { get { return "METADATA.PRODUCTFAMILY"; } }
		internal override string KeyColumn { get { return "PRODFAMILYKEY"; } }
		internal override string[] IDColumns { get { return new[] { "NAME" }; } }

		/// <summary>The family's key.</summary>
		[Column( "PRODFAMILYKEY" )]
		public int ProductFamilyKey { get { return GetInt( "PRODFAMILYKEY" ); } set { SetValue( "PRODFAMILYKEY", value ); } }

		/// <summary>The family's name, e.g. CDR.Building.</summary>
		[Column( "NAME" )]
		public string Name { get { return GetString( "NAME" ); } set { SetValue( "NAME", value ); } }

		/// <summary>Who made the family: WELRIRIX or the agency.</summary>
		[Column( "OWNER" )]
		public string Owner { get { return GetString( "OWNER" ); } set { SetValue( "OWNER", value ); } }
	}

	public static class MDStaticHelp
	{
		/// <summary>The monikers linked to a family's component (METADATA.LINKEDCOMPONENT); with agencyOnly, the agency's only.</summary>
		public static Result FindLinkedObjects( DataProvider provider, string family, string component, bool agencyOnly, ref ArrayList linked )
		{
			IDataReader reader;
			Result result = DataServices.ExecSQL( provider, "SELECT LINKEDMONIKER FROM METADATA.LINKEDCOMPONENT WHERE UPPER(FAMILYNAME) = UPPER(@family) AND UPPER(COMPNAME) = UPPER(@comp) ORDER BY LINKEDMONIKER",
				new Hashtable { { "@family", family }, { "@comp", component } }, out reader );
			if ( result.HasFailed )
				return result;
			linked = new ArrayList();
			using ( reader )
			{
				while ( reader.Read() )
				{
					string moniker = reader.GetString( 0 );
					if ( !agencyOnly || moniker.StartsWith( ServerApplication.AgencyName + ".", StringComparison.OrdinalIgnoreCase ) )
						linked.Add( moniker );
				}
			}
			return linked.Count == 0 ? Result.NoDataFound : Result.Success;
		}
	}

	/// <summary>The framework's screen that lists the product families; Select closes it with the chosen family's key.</summary>
	public class ProductFamilySelectorApplet : ChildVisualApplet
	{
		public Result InitView( bool modal )
		{
			return OpenModalWindow( "/Framework/ProductFamilySelector.aspx", 400, 400, "Select a Product Family" );
		}

		protected override Result InitialLoad()
		{
			DataTable table = new DataTable();
			table.Columns.Add( "PRODFAMILYKEY", typeof( int ) );
			table.Columns.Add( "NAME", typeof( string ) );
			table.Columns.Add( "OWNER", typeof( string ) );
			IDataReader reader;
			Result result = DataServices.ExecSQL( CurrentUser.UsersDefaultProvider, "SELECT PRODFAMILYKEY, NAME, OWNER FROM METADATA.PRODUCTFAMILY ORDER BY NAME", null, out reader );
			if ( result.HasFailed )
				return result;
			using ( reader )
			{
				while ( reader.Read() )
					table.Rows.Add( Convert.ToInt32( reader.GetValue( 0 ) ), reader.GetString( 1 ), reader.GetString( 2 ) );
			}
			FindControl<Grid>( "gdProductFamilies" ).AddData( table, false );
			return Result.Success;
		}

		public Result Select()
		{
			GridState state = (GridState)GetControlValue( "gdProductFamilies" );
			if ( state.SelectedKey == null )
				return new Result( 0, ResultSeverity.Info, "No product family was selected" );
			return CloseModalView( state.SelectedKey );
		}

		public Result Cancel()
		{
			return CloseModalView();
		}
	}
}

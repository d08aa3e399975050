// Stand-in for the Welririx framework's search applets and the framework's own pages: the search page around a search
// view, the scheduler's page that holds a contained applet's view, and the product family selector's page.
using System;
using System.Linq;
using System.Web.UI;
using Welririx.Core.Business;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.UI.Web;
using Welririx.UI.Web.Controls;

namespace Welririx.Search
{
	/// <summary>An applet that searches a component's table with the fields of its view and lists the rows in Grid1.</summary>
	public class SearchApplet : VisualApplet
	{
		public string DefaultTitle { get; set; }

		public Result InitView( bool modal, string view )
		{
			Entry.ContentUrl = view;
			return OpenModalWindow( "/Framework/Search.aspx", 800, 600, DefaultTitle );
		}

		public Result InitView( bool modal )
		{
			return InitView();
		}

		/// <summary>The search button's rule: searches with the view's fields.</summary>
		public virtual Result PerformSearch()
		{
			return PerformSearch( null, false );
		}

		/// <summary>Lists in Grid1 the components that the conditions select: the view's fields and the given ones, or with substitute only the given ones.</summary>
		protected virtual Result PerformSearch( DBOperativeCollection wheres, bool substitute )
		{
			Grid grid = FindControl<Grid>( "Grid1" );
			Type type;
			Result result = ServerApplication.GetType( grid.Component, out type );
			if ( result.HasFailed )
				return result;

			DBOperativeCollection conditions = new DBOperativeCollection();
			if ( !substitute )
			{
				foreach ( EditBox box in All( Page ).OfType<EditBox>().Where( b => b.Property != null && b.CompID == null && b.Text.Length > 0 ) )
					conditions.Add( new IDOperativeByCommonID( "Core", type.Name + "." + box.Property, ComparisonOperator.Like, "%" + box.Text + "%" ) );
				foreach ( Welririx.UI.Web.Controls.CheckBox box in All( Page ).OfType<Welririx.UI.Web.Controls.CheckBox>().Where( b => b.Property != null && GetControlValue( b.ID ) != null ) )
					conditions.Add( new IDOperativeByCommonID( "Core", type.Name + "." + box.Property, ComparisonOperator.Equal, GetControlValue( box.ID ) ) );
			}
			if ( wheres != null )
			{
				foreach ( IDOperative where in wheres )
					conditions.Add( where );
			}

			ComponentCollection found = new ComponentCollection( type ) { CurrentUser = CurrentUser };
			result = found.Load( conditions );
			grid.State.DataSource = found;
			grid.State.SelectedKeys.Clear();
			result += grid.State.Refresh( false );
			return result;
		}
	}

	/// <summary>The framework's search page: its navigation bar, then the applet's search view.</summary>
	public class SearchPage : Welririx.UI.Web.Controls.Page
	{
		protected override void OnInit( EventArgs e )
		{
			base.OnInit( e );
			NavigationBar bar = new NavigationBar { ID = "SearchDefaultNavBar" };
			bar.Controls.Add( new Button { ID = "newButton", Text = "New", Rule = "New" } );
			bar.Controls.Add( new Button { ID = "searchButton", Text = "Search", Rule = "PerformSearch" } );
			bar.Controls.Add( new Button { ID = "closeButton", Text = "Close", Rule = "CloseView" } );
			Controls.AddAt( 0, bar );
			HeaderTitle = Entry.Title;
		}
	}
}

namespace Welririx.UI.Web
{
	/// <summary>The batch scheduler's page that holds a task applet's view.</summary>
	public class ContainedPage : Welririx.UI.Web.Controls.Page
	{
		protected override void OnInit( EventArgs e )
		{
			base.OnInit( e );
			HeaderTitle = "Task Configuration";
		}
	}

	/// <summary>The product family selector's page.</summary>
	public class ProductFamilySelectorPage : Welririx.UI.Web.Controls.Page
	{
		protected override void OnInit( EventArgs e )
		{
			base.OnInit( e );
			Grid grid = new Grid { ID = "gdProductFamilies", KeyColumn = "PRODFAMILYKEY" };
			grid.Controls.Add( new GridColumn( "PRODFAMILYKEY", "Key" ) { HideAlways = true } );
			grid.Controls.Add( new GridColumn( "NAME", "Product Family" ) );
			grid.Controls.Add( new GridColumn( "OWNER", "Owner" ) );
			Controls.Add( grid );
			Controls.Add( new Button { ID = "selectButton", Text = "Select", Rule = "Select" } );
			Controls.Add( new Button { ID = "cancelButton", Text = "Cancel", Rule = "Cancel" } );
			HeaderTitle = Entry.Title;
		}
	}
}

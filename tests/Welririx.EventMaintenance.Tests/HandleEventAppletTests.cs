using System.IO;
using Welririx.Core;
using Welririx.Core.Data;
using Xunit;

namespace Welririx.EventMaintenance.Tests
{
	/// <summary>Starts the test assembly on a fresh database: the stand-in makes it anew from its schema and sample data.</summary>
	public class FreshDatabase
	{
		public FreshDatabase()
		{
			if ( Directory.Exists( DataServices.DataFolder ) )
				Directory.Delete( DataServices.DataFolder, true );
		}
	}

	/// <summary>
	/// Only test classes marked with this collection name share the fixture, and xUnit runs them
	/// one after another, not in parallel.
	/// </summary>
	[CollectionDefinition( "Database" )]
	public class DatabaseCollection : ICollectionFixture<FreshDatabase>
	{
	}

	[Collection( "Database" )]
	public class HandleEventAppletTests
	{
		private readonly HandleEventApplet m_applet = new HandleEventApplet();

		[Fact]
		public void ParseActionNode_SplitsNodeIdKeepingSeparators()
		{
			// The separators come back as elements of their own, so three names give five
			// elements.
			Assert.Equal( new[] { "A", "><", "B", "><", "C" }, m_applet.ParseActionNode( "A><B><C" ) );
		}

		[Fact]
		public void BubbleSortList_SortsAndDropsDuplicates()
		{
			// Five items with two repeated come back as three, so duplicates are dropped as well
			// as sorted.
			Assert.Equal( new[] { "a", "b", "c" }, m_applet.BubbleSortList( new[] { "c", "a", "b", "a", "c" } ) );
		}

		[Theory]
		[InlineData( "BeforeAdd", true )]
		[InlineData( "CheckFormula", false )]
		public void IsDefaultEvent_KnowsTheFrameworkEvents( string name, bool isDefault )
		{
			Assert.Equal( isDefault, m_applet.IsDefaultEvent( name ) );
		}

		[Fact]
		public void GetEventsForBusObj_ListsThatComponentsEventsSorted()
		{
			AddEvent( "Permit", "CheckFee" );
			AddEvent( "Contractor", "CheckLicense" );
			AddEvent( "Permit", "AuditPermit" );

			// The Contractor event must be left out and AuditPermit, added last, must come first,
			// so the result is filtered by component and sorted by name. The test expects exactly
			// two names, so it needs no other Building Permit events in the database.
			Assert.Equal( new[] { "AuditPermit", "CheckFee" }, m_applet.GetEventsForBusObj( "Building", "Permit" ) );
		}

		[Fact]
		public void GetComponents_ListsTheFamilysTablesInOrder()
		{
			// The expected names are in alphabetical order and must be exactly the components the
			// fresh database holds for Building.
			Assert.Equal( new[] { "Application", "Contractor", "Permit" }, m_applet.GetComponents( "Building" ) );
		}

		private void AddEvent( string component, string name )
		{
			// Assert on the Add result throws a ResultException when the insert fails, so a failed
			// setup stops the test here rather than at a later comparison.
			IWelririxEvent e = ServerApplication.NewComponent<IWelririxEvent>( m_applet.CurrentUser );
			e.ProductFamilyName = "Building";
			e.BusinessObjectName = component;
			e.Name = name;
			e.Add().Assert();
		}
	}
}

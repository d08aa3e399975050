/*
 * Backs a page for maintaining event handlers on business objects. It shows a tree that expands on
 * demand: two owner roots, then product families and dotted sub-families, then components, then
 * events, all read from metadata tables and filtered by the user's licenses. Each node ID joins
 * its path parts with "><", and that ID is split again to tell which level a node sits at and
 * which family, component and event it names. The family lists are built in InitView and kept in
 * applet state between calls. The selected event is loaded into one shared component whose
 * handlers fill the grid, and the grid commands and child applets add, edit, enable, disable or
 * delete those handlers.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.CXD;
using Welririx.Core.Data;
using Welririx.UI.Web;
using Welririx.UI.Web.Controls;
using Welririx.UI.Web.Events;

namespace Welririx.EventMaintenance
{
	public class HandleEventApplet : VisualApplet
	{
		/// <summary>
		/// Placeholders are owner, family, type name and component, so owner "Welririx", family
		/// "Water" and type "IMeter" with component "Meter" give "Welririx.Water.IMeter oMeter".
		/// </summary>
		private const string MethodSignatureTemplate = "{0}.{1}.{2} o{3}";
		private const string ObjectNameTemplate = "{0}.{1}.{2}";
		/// <summary>
		/// Saved and restored with the other two lists, but not filled by any method here.
		/// </summary>
		private string[] m_prodfamilies;
		/// <summary>
		/// Families owned by "WELRIRIX" that the user holds a license for. GetProdFamiliesNode and
		/// GetSubProdFamiliesNode read this array directly, so InitView or RetrieveStateSettings
		/// must have filled it first.
		/// </summary>
		private string[] m_allprodfamilies;
		private string[] m_agencyprodfamilies;
		/// <summary>
		/// Cache for GetSelectedFamilyInfo. It is not among the saved state values, so it lasts
		/// only as long as this applet instance.
		/// </summary>
		private SelectedItemInfo _selectedItemInfo;

		protected override string PageUrl
		{
			get { return PagePath + "/HandleEvent.aspx"; }
		}
		protected override Result InitialLoad()
		{
			// Each root node's ID equals its text. GetTreeChildrenNodes compares against these
			// exact strings, and the rest of the code tests the "Dorveren" and "Agency" prefixes,
			// so the IDs must not change alone.
			Page.AddCommand( new CmdAddTreeNode( "TreeHandleEvent", "Root", "Dorveren Business Objects", "Dorveren Business Objects", "none" ) );
			Page.AddCommand( new CmdAddTreeNode( "TreeHandleEvent", "Root", "Agency Business Objects", "Agency Business Objects", "none" ) );

			return SwapView( "uccDetails", this.PagePath + "/WelririxEventList.ascx" );
		}

		/// <summary>
		/// The capturing group keeps each separator in the output, so "A&gt;&lt;B&gt;&lt;C" gives
		/// ["A", "&gt;&lt;", "B", "&gt;&lt;", "C"]. Path parts sit at even indices and the length
		/// is always odd.
		/// </summary>
		public string[] ParseActionNode( string NodeID )
		{
			Regex sep = new Regex( @"(><)" );
			string[] NodeList = sep.Split( NodeID );
			return NodeList;
		}

		public override Result InitView()
		{
			var result = SetViewPage( PagePath + "/HandleEvent.aspx" );

			// Must run before any tree expansion, because the family node builders index these
			// arrays without a null check.
			SetWelririxProductFamilies();
			SetAgencyProductFamilies();
			return result;
		}

		public string[] GetComponents( string prodFamilyName )
		{
			IList<string> componentsList = new List<string>();
			IDataReader rdr;

			// The family name is upper-cased and its single quotes doubled before it goes into the
			// literal, so "AB'C" becomes 'AB''C'. Rows with a null or empty COMMONID are dropped.
			string sSQL = string.Format( @"
SELECT TBL.COMMONID FROM METADATA.PRODUCTFAMILY PF
INNER JOIN METADATA.DBTABLE TBL ON TBL.PRODFAMILYKEY = PF.PRODFAMILYKEY
AND UPPER(PF.NAME) = '{0}'
ORDER BY TBL.COMMONID",
				prodFamilyName.ToUpper().Replace( "'", "''" ) );

			DataServices.ExecSQL( CurrentUser.UsersDefaultProvider, sSQL, null, out rdr ).Assert();

			using ( rdr )
			{
				while ( rdr.Read() )
				{
					var name = Converter.CastToString( rdr["COMMONID"] );

					if ( string.IsNullOrEmpty( name ) == false )
					{
						componentsList.Add( name );
					}
				}
			}

			return componentsList.ToArray();
		}

		public IEnumerable<string> GetProductFamilies( string owner )
		{
			//app name, purchased license names
			var extraApps = new string[,] { { "MeterManagement", "Water Meter Management" } };

			var prodFamilies = new List<string>();

			string aSQL = @"
SELECT DISTINCT NAME, SYSTEMLICENSENAME 
FROM METADATA.PRODUCTFAMILY 
WHERE UPPER(OWNER) = '{0}' ORDER BY NAME";

			string mySQL = string.Format( aSQL, owner.ToUpper().Replace( "'", "''" ) );
			DataServices.ExecSQL( CurrentUser.UsersDefaultProvider, mySQL, null, out IDataReader rdr ).Assert();

			using ( rdr )
			{
				while ( rdr.Read() )
				{
					var name = Converter.CastToString( rdr["NAME"] );
					var license = Converter.CastToString( rdr["SYSTEMLICENSENAME"] );

					// A family is listed only if its SYSTEMLICENSENAME is licensed to the current
					// user. The DISTINCT query can still return a name twice when it has two
					// license names.
					if ( !name.IsNullOrWhitespace() && CurrentUser.HasLicense( license ) )
					{
						prodFamilies.Add( name );
					}
				}


				for ( int i = 0; i < extraApps.GetLength( 0 ); i++ )
				{
					if ( CurrentUser.HasPurchasedServerLicense( extraApps[i, 1] ) )
					{
						prodFamilies.Add( extraApps[i, 0] );
					}
				}
				// Sorting after the extra apps are appended puts entries such as "MeterManagement"
				// in alphabetical order among the database families.
				prodFamilies.Sort();
			}
			return prodFamilies;
		}

		public void SetWelririxProductFamilies()
		{
			m_allprodfamilies = GetProductFamilies( "WELRIRIX" ).ToArray();
		}
		public void SetAgencyProductFamilies()
		{
			// Agency families are selected by the agency name in upper case, matching the
			// UPPER(OWNER) comparison in the query.
			m_agencyprodfamilies = GetProductFamilies( ServerApplication.AgencyName.ToUpper() ).ToArray();
		}

		protected override Result RetrieveStateSettings()
		{
			// Restores the arrays written by SaveStateSettings under the same keys. All three
			// methods must keep the key names in step.
			Result retVal = base.RetrieveStateSettings();

			m_prodfamilies = (string[])GetStateValue( "m_prodfamilies" );
			m_allprodfamilies = (string[])GetStateValue( "m_allprodfamilies" );
			m_agencyprodfamilies = (string[])GetStateValue( "m_agencyprodfamilies" );

			return retVal;
		}

		protected override void SaveStateSettings( bool final )
		{
			base.SaveStateSettings( final );

			SaveStateValue( "m_prodfamilies", m_prodfamilies );
			SaveStateValue( "m_allprodfamilies", m_allprodfamilies );
			SaveStateValue( "m_agencyprodfamilies", m_agencyprodfamilies );

		}

		protected override void CleanUpStateSettings()
		{
			base.CleanUpStateSettings();

			ClearStateValue( "m_prodfamilies" );
			ClearStateValue( "m_allprodfamilies" );
			ClearStateValue( "m_agencyprodfamilies" );
		}

		public void Close()
		{
			CloseView();
		}

		/// <summary>
		/// Returns the trimmed, non-blank event names stored for one family and business object,
		/// both matched without regard to case.
		/// </summary>
		public string[] GetEventsForBusObj( string ProdFamilyName, string CompName )
		{

			IList<string> eventsList = new List<string>();
			IDataReader rdr;

			string sSQL = string.Format( @"
SELECT NAME FROM CORE.HANSENEVENT
WHERE UPPER(PRODFAMILYNAME) = '{0}'
AND UPPER(BUSOBJNAME) = '{1}'
ORDER BY NAME",
				ProdFamilyName.ToUpper().Replace( "'", "''" ), CompName.ToUpper().Replace( "'", "''" ) );

			DataServices.ExecSQL( CurrentUser.UsersDefaultProvider, sSQL, null, out rdr ).Assert();
			using ( rdr )
			{
				while ( rdr.Read() )
				{
					var name = Converter.CastToString( rdr["NAME"] );

					if ( string.IsNullOrWhiteSpace( name ) == false )
					{
						eventsList.Add( name.Trim() );
					}
				}
			}

			return eventsList.ToArray();
		}
		/// <summary>
		/// Builds the event leaves under a component node. It also returns every leaf ID through
		/// NoMoreTreeNodesID so that InitTreeNode can mark them as having no children and attach
		/// their context menus.
		/// </summary>
		public CmdAddTreeNode[] GetEventNodes( string TreeID, string ParentNodeID, string owner, string FamilyName, string ComponentName, ref string[] NoMoreTreeNodesID )
		{
			IList<CmdAddTreeNode> TreeNodes = new List<CmdAddTreeNode>();
			IList<string> TreeNodesID = new List<string>();

			// Agency components get an extra AfterSync event. The test is a substring search on
			// the parent ID, which begins with the root node text.
			var isAgency = ParentNodeID.IndexOf( "Agency Business Object" ) > -1;

			if ( FamilyName != "" )
			{
				// Qualified name such as "Welririx.Water.Meter". The messaging configuration is
				// asked about this name to decide whether message events are offered.
				var componentName = $"{owner}.{FamilyName}.{ComponentName}";
				IList<string> eventList = new List<string>();

				string[] arrEvents = GetEventsForBusObj( FamilyName, ComponentName );

				foreach ( string strEvent in arrEvents )
				{
					// Stored events with a standard name are skipped here because the standard
					// names are added below in every case.
					if ( !IsDefaultEvent( strEvent ) )
						eventList.Add( strEvent );
				}

				eventList.Add( "BeforeAdd" );
				eventList.Add( "AfterAdd" );
				eventList.Add( "BeforeUpdate" );
				eventList.Add( "AfterUpdate" );
				eventList.Add( "BeforeDelete" );
				eventList.Add( "AfterLoad" );
				eventList.Add( "AfterAddCommitted" );
				eventList.Add( "AfterUpdateCommitted" );
				eventList.Add( "BeforeMap" );
				eventList.Add( "AfterMap" );

				if ( isAgency )
				{
					eventList.Add( "AfterSync" );
				}

				if ( ServerApplication.MessagingConfig.Mappings.IsOutboundMessagingEnabledFor( componentName ) )
				{
					eventList.Add( "BeforeMessageExported" );
					eventList.Add( "AfterMessageExported" );
				}

				if ( ServerApplication.MessagingConfig.Mappings.IsInboundMessagingEnabledFor( componentName ) )
				{
					eventList.Add( "AfterMessageImported" );
				}

				// Sorting and Distinct give an alphabetical list in which each name appears once,
				// even if stored rows repeat a name.
				eventList = new List<string>( eventList.OrderBy( e => e ).Distinct() );

				foreach ( var evt in eventList )
				{
					TreeNodesID.Add( ParentNodeID + "><" + evt );
					TreeNodes.Add( new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><" + evt, evt, "none" ) );
				}
			}

			// Reached only when FamilyName is empty, since a non-empty family always adds at least
			// the ten standard events. This path uses a fixed order without sorting and never adds
			// message or map events.
			if ( TreeNodes.Count == 0 )
			{
				TreeNodes.Add( new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><BeforeAdd", "BeforeAdd", "none" ) );
				TreeNodesID.Add( ParentNodeID + "><BeforeAdd" );
				TreeNodes.Add( new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><AfterAdd", "AfterAdd", "none" ) );
				TreeNodesID.Add( ParentNodeID + "><AfterAdd" );
				TreeNodes.Add( new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><AfterAddCommitted", "AfterAddCommitted", "none" ) );
				TreeNodesID.Add( ParentNodeID + "><AfterAddCommitted" );
				TreeNodes.Add( new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><BeforeUpdate", "BeforeUpdate", "none" ) );
				TreeNodesID.Add( ParentNodeID + "><BeforeUpdate" );
				TreeNodes.Add( new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><AfterUpdate", "AfterUpdate", "none" ) );
				TreeNodesID.Add( ParentNodeID + "><AfterUpdate" );
				TreeNodes.Add( new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><AfterUpdateCommitted", "AfterUpdateCommitted", "none" ) );
				TreeNodesID.Add( ParentNodeID + "><AfterUpdateCommitted" );
				TreeNodes.Add( new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><BeforeDelete", "BeforeDelete", "none" ) );
				TreeNodesID.Add( ParentNodeID + "><BeforeDelete" );
				TreeNodes.Add( new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><AfterLoad", "AfterLoad", "none" ) );
				TreeNodesID.Add( ParentNodeID + "><AfterLoad" );
				if ( isAgency )
				{
					TreeNodes.Add( new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><AfterSync", "AfterSync", "none" ) );
					TreeNodesID.Add( ParentNodeID + "><AfterSync" );
				}
			}

			NoMoreTreeNodesID = TreeNodesID.ToArray();
			return TreeNodes.ToArray();
		}
		/// <summary>
		/// Sorts in place with culture-sensitive string comparison and removes duplicates. When two
		/// neighbours compare equal, the earlier one is blanked to "" and newsize shrinks. Blanks
		/// then bubble to the front and are dropped when the array is compacted. For example
		/// ["b","a","b"] becomes ["a","b"].
		/// </summary>
		public string[] BubbleSortList( string[] pagelist )
		{
			int newsize = pagelist.Length;
			for ( int i = 0; i < pagelist.Length; i++ )
			{
				for ( int j = 0; j < pagelist.Length - 1 - i; j++ )
				{
					if ( string.Compare( pagelist[j], pagelist[j + 1] ) > 0 )
					{
						string procname = pagelist[j + 1];
						pagelist[j + 1] = pagelist[j];
						pagelist[j] = procname;
					}
					if ( pagelist[j] != "" && string.Compare( pagelist[j], pagelist[j + 1] ) == 0 )
					{
						pagelist[j] = "";
						newsize--;
					}
				}
			}

			// A new array is made only if a duplicate was removed. Otherwise the sorted input
			// array itself is returned.
			string[] newpagelist = null;
			if ( newsize != pagelist.Length )
			{
				newpagelist = new string[newsize];
				for ( int i = 0, k = 0; k < pagelist.Length && i < newsize; k++ )
				{
					if ( pagelist[k] != "" )
						newpagelist[i++] = pagelist[k];
				}
				pagelist = newpagelist;
			}
			return pagelist;
		}

		/// <summary>
		/// Applies only to a family node (three split parts). It lists families named
		/// "&lt;family&gt;.&lt;sub&gt;" with exactly one more dotted part, compared without regard
		/// to case.
		/// </summary>
		public CmdAddTreeNode[] GetSubProdFamiliesNode( string TreeID, string ParentNodeID )
		{
			CmdAddTreeNode[] TreeNodes = null;
			var subfamilyList = new string[m_allprodfamilies.Length];
			string[] NodeList = ParseActionNode( ParentNodeID );
			if ( NodeList.Length == 3 )
			{
				string prodfam = NodeList[2].ToLower();
				int subfamCounter = 0;

				foreach ( string familyName in m_allprodfamilies )
				{
					if ( familyName.IndexOf( "." ) >= 0 )
					{

						var patternSubFamilyMatch = "^" + Regex.Escape( prodfam ) + "\\.[^\\.]+$";
						var match = Regex.IsMatch( familyName, patternSubFamilyMatch, RegexOptions.IgnoreCase | RegexOptions.Compiled );
						if ( match )
						{
							// Cutting off the parent name leaves the text from the dot onward, so
							// "Water.Meter" under "water" gives ".Meter". That splits into ["",
							// "Meter"], and index 1 is the sub-family name.
							string[] famnamearr = familyName.Substring( prodfam.Length ).Split( '.' );
							string subfamName = famnamearr[1];
							subfamilyList[subfamCounter++] = subfamName;
						}
					}
				}

				// Sized to the match count. The child ID appends ".<sub>" to the parent ID, so a
				// sub-family node again splits into three parts with the dotted family in part 2.
				TreeNodes = new CmdAddTreeNode[subfamCounter];
				for ( int index = 0; index < subfamCounter; index++ )
				{
					if ( subfamilyList[index] != null && subfamilyList[index] != "" )
						TreeNodes[index] = new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "." + subfamilyList[index], subfamilyList[index], "folder" );
				}
			}
			return TreeNodes;
		}
		/// <summary>
		/// Lists only top-level families, those without a dot. The array is sized to all families,
		/// so the slots left unfilled stay null, and InitTreeNode skips null entries.
		/// </summary>
		public CmdAddTreeNode[] GetProdFamiliesNode( string TreeID, string ParentNodeID )
		{
			CmdAddTreeNode[] TreeNodes = new CmdAddTreeNode[m_allprodfamilies.Length];
			int iNodesCount = 0;
			foreach ( string strProdFamily in m_allprodfamilies )
			{
				if ( strProdFamily != null && strProdFamily.Trim() != "" && strProdFamily.Trim() != "null" && strProdFamily.IndexOf( "." ) < 0 )
				{
					TreeNodes[iNodesCount++] = new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><" + strProdFamily, strProdFamily, "folder" );
				}
			}
			return TreeNodes;
		}

		/// <summary>
		/// Unlike the Dorveren list, dotted agency family names are not filtered out here.
		/// </summary>
		public CmdAddTreeNode[] GetAgencyFamiliesNode( string TreeID, string ParentNodeID )
		{
			CmdAddTreeNode[] TreeNodes = new CmdAddTreeNode[m_agencyprodfamilies.Length];
			int iNodesCount = 0;
			foreach ( string strProdFamily in m_agencyprodfamilies )
			{
				if ( strProdFamily != null && strProdFamily.Trim() != "" && strProdFamily.Trim() != "null" )
				{
					TreeNodes[iNodesCount++] = new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><" + strProdFamily, strProdFamily, "folder" );
				}
			}
			return TreeNodes;
		}

		/// <summary>
		/// Matches case-sensitively against the names GetEventNodes can add on its own. AddAssembly
		/// uses it to decide whether to build a signature or read one from the stored event.
		/// </summary>
		public bool IsDefaultEvent( string @event )
		{
			bool retval = false;
			if ( @event == "BeforeAdd" || @event == "AfterAdd" || @event == "BeforeUpdate" || @event == "AfterUpdate" ||
				 @event == "BeforeDelete" || @event == "AfterLoad" || @event == "AfterAddCommitted" ||
				 @event == "AfterUpdateCommitted" || @event == "AfterSync" || @event == "BeforeMessageExported" ||
				 @event == "AfterMessageExported" || @event == "AfterMessageImported" || @event == "BeforeMap" || @event == "AfterMap" )
			{
				retval = true;
			}
			return retval;
		}

		public SelectedItemInfo GetSelectedFamilyInfo()
		{
			// Reads the node the tree last acted on from the tree control's state. A missing
			// control or state of another type would fail on the null here.
			var tss = GetControlValue( "TreeHandleEvent" ) as TreeSelectionState;
			return GetSelectedFamilyInfo( tss.ActionNodeId );
		}

		/// <summary>
		/// Fills the fields by even split index: 0 root, 2 family, 4 component, 6 event. Because
		/// the split length is always odd, a test such as Length &gt;= 2 means at least 3, so each
		/// index read is in range.
		/// </summary>
		private static SelectedItemInfo CreateFamilyInfoFromNode( string nodeId )
		{
			Regex sep = new Regex( @"(><)" );
			string[] NodeList = sep.Split( nodeId );

			SelectedItemInfo info = new SelectedItemInfo();
			if ( NodeList.Length >= 0 ) info.SelectedTreeRoot = NodeList[0];
			if ( NodeList.Length >= 2 ) info.SelectedFamily = NodeList[2];
			if ( NodeList.Length >= 4 ) info.SelectedComponent = NodeList[4];
			if ( NodeList.Length >= 6 ) info.SelectedEvent = NodeList[6];
			info.SelectedNodeID = nodeId;
			return info;
		}

		private SelectedItemInfo GetSelectedFamilyInfo( string activeNodeId )
		{
			// Parsing is skipped when the same node ID is requested again.
			if ( _selectedItemInfo != null && activeNodeId == _selectedItemInfo.SelectedNodeID )
				return _selectedItemInfo;

			var info = CreateFamilyInfoFromNode( activeNodeId );
			_selectedItemInfo = info;
			return _selectedItemInfo;
		}

		private static bool IsEventNode( SelectedItemInfo info )
		{
			// A node is an event node only if its ID has seven split parts, as in
			// root><family><component><event.
			return ( info.SelectedEvent != null );
		}

		/// <summary>
		/// Chooses the children by the parent's depth: a root gives families, three parts give
		/// sub-families plus components, and five parts give events. For event nodes and anything
		/// else, null is returned, and the caller shows that as no children.
		/// </summary>
		public CmdAddTreeNode[] GetTreeChildrenNodes( string TreeID, string ParentNodeID, ref string[] NoMoreTreeNodesID )
		{
			CmdAddTreeNode[] returnTreeNodes = null;
			if ( ParentNodeID == "Dorveren Business Objects" )
			{
				returnTreeNodes = GetProdFamiliesNode( TreeID, ParentNodeID );
			}
			else if ( ParentNodeID == "Agency Business Objects" )
			{
				returnTreeNodes = GetAgencyFamiliesNode( TreeID, ParentNodeID );
			}
			else
			{
				Regex sep = new Regex( @"(><)" );
				string[] NodeList = sep.Split( ParentNodeID );
				string prefix = "HANSENEVENTS";

				string owner = "";
				string familyName = "";
				string childapproute = "";
				string patapproute = "";
				int index = 0;
				if ( NodeList.Length > 0 )
				{
					string rootNode = NodeList[index];
					// Only IDs under one of the two roots get an owner and the component level.
					// Without that, no components or events are produced.
					if ( rootNode.EndsWith( "Business Objects" ) )
					{
						childapproute = "/COMPONENT";
						if ( rootNode.StartsWith( "Dorveren" ) )
							owner = "Welririx";
						else
							owner = ServerApplication.AgencyName;
					}
				}
				if ( NodeList.Length > 1 )
				{
					// Part 2 is the family name, possibly dotted for a sub-family.
					patapproute = "/FAMILY[@name = '" + NodeList[2] + "']";
					prefix = prefix + "/" + patapproute + childapproute;
					familyName = NodeList[2];
				}

				if ( NodeList.Length > 1 && NodeList.Length <= 3 )
				{
					string[] nodenames = null;
					CmdAddTreeNode[] TreeNodes_Com = null;
					CmdAddTreeNode[] TreeNodes_SubFamilies = null;
					if ( childapproute == "/COMPONENT" )
					{
						TreeNodes_Com = GetComponentNodes( TreeID, ParentNodeID, familyName, prefix, ref NoMoreTreeNodesID, ref nodenames );
					}

					TreeNodes_SubFamilies = GetSubProdFamiliesNode( TreeID, ParentNodeID );

					// Sub-family folders are placed ahead of components in the combined result.
					int noderscount = 0;
					if ( TreeNodes_SubFamilies != null )
						noderscount = noderscount + TreeNodes_SubFamilies.Length;
					if ( TreeNodes_Com != null )
						noderscount = noderscount + TreeNodes_Com.Length;

					if ( noderscount > 0 )
					{
						returnTreeNodes = new CmdAddTreeNode[noderscount];
						int index1 = 0;
						if ( TreeNodes_SubFamilies != null )
						{
							TreeNodes_SubFamilies.CopyTo( returnTreeNodes, index1 );
							index1 = index1 + TreeNodes_SubFamilies.Length;
						}
						if ( TreeNodes_Com != null )
							TreeNodes_Com.CopyTo( returnTreeNodes, index1 );

					}
				}

				string componentName = "";
				if ( NodeList.Length > 3 )
				{
					// With a split length of 5, index 4 is the component name.
					componentName = NodeList[index + 4];
				}

				if ( NodeList.Length > 3 && NodeList.Length <= 5 && childapproute == "/COMPONENT" )
				{
					returnTreeNodes = GetEventNodes( TreeID, ParentNodeID, owner, familyName, componentName, ref NoMoreTreeNodesID );
				}
			}
			return returnTreeNodes;
		}

		/// <summary>
		/// Turns the component names of one family into tree leaves with the "page" icon.
		/// </summary>
		public CmdAddTreeNode[] GetComponentNodes( string TreeID, string ParentNodeID, string FamilyName, string PatternPath, ref string[] NoMoreTreeNodesID, ref string[] nodenames )
		{
			string[] DatasList = null;
			string[] DataArray = null;

			DataArray = GetComponents( FamilyName );

			int datacount = 0;
			if ( DataArray != null )
				datacount = datacount + DataArray.Length;

			DatasList = new string[datacount];
			int index = 0;
			if ( DataArray != null )
			{
				DataArray.CopyTo( DatasList, index );
			}

			// The query already orders by COMMONID. This pass also removes repeated names and
			// re-sorts with the culture-sensitive comparer.
			DatasList = BubbleSortList( DatasList );

			int TreeCounter = 0;
			var TreeNodes = new CmdAddTreeNode[DatasList.Length];

			using ( WelririxCXDReader CXDReader = new WelririxCXDReader() )
			{
				foreach ( var data in DatasList )
				{
					TreeNodes[TreeCounter] = new CmdAddTreeNode( TreeID, ParentNodeID, ParentNodeID + "><" + data, data, "page" );
					// Tooltips come from the component description for "Welririx.<family>" and are
					// set only under the Dorveren root.
					if ( ParentNodeID.StartsWith( "Dorveren Business Objects" ) )
					{
						TreeNodes[TreeCounter].ToolTip = CXDReader.GetDescForMember( "Welririx." + FamilyName, data, string.Empty );
					}
					TreeCounter++;
				}
			}

			return TreeNodes;
		}

		/// <summary>
		/// Callback for the child applets. It clears the cached agency rule handlers so that their
		/// changes are read again, then reloads the selected event's grid.
		/// </summary>
		public Result RefreshPageNode( params object[] temps )
		{
			ServerApplication.ClearAgencyRuleHandlerCache();

			OnTreeNodeClick();
			return Result.Success;
		}

		public void InitTreeNode()
		{
			var familyInfo = GetSelectedFamilyInfo();
			// The hidden "Root" node needs no children, since InitialLoad adds the two roots
			// directly.
			if ( familyInfo.SelectedNodeID.ToLower() != "root" )
			{
				string[] NoMoreTreeNodesID = null;
				CmdAddTreeNode[] TreeNodes = GetTreeChildrenNodes( "TreeHandleEvent", familyInfo.SelectedNodeID, ref NoMoreTreeNodesID );
				if ( TreeNodes != null )
				{
					int commandIndex = 0;

					foreach ( CmdAddTreeNode TreeNode in TreeNodes )
					{
						if ( TreeNode != null )
						{
							Page.AddCommand( TreeNode );
							commandIndex++;
						}
					}

					// If every returned slot is null, for example from unused slots in the family
					// array, the node is still marked as having no children.
					if ( TreeNodes.Length == 0 || commandIndex == 0 )
					{
						Page.AddCommand( new CmdNoMoreTreeNodes( "TreeHandleEvent", familyInfo.SelectedNodeID ) );
					}
				}
				else
				{
					Page.AddCommand( new CmdNoMoreTreeNodes( "TreeHandleEvent", familyInfo.SelectedNodeID ) );
				}

				if ( NoMoreTreeNodesID != null )
				{
					string AddFormulaLink = LoadLocalString( "AddFormulaLink" );
					string AddExternalReferenceLink = LoadLocalString( "AddExternalReferenceLink" );
					// Each listed ID is a leaf. Event nodes among them also get the "AddCode" and
					// "AddAssembly" menu commands, whose names match the public methods of this
					// applet.
					foreach ( string strNodeID in NoMoreTreeNodesID )
					{
						if ( !string.IsNullOrEmpty( strNodeID ) )
						{
							Page.AddCommand( new CmdNoMoreTreeNodes( "TreeHandleEvent", strNodeID ) );

							CmdAddTreeContextMenuCommands nodeCommand;
							var info = CreateFamilyInfoFromNode( strNodeID );

							if ( IsEventNode( info ) )
							{
								nodeCommand = new CmdAddTreeContextMenuCommands( "TreeHandleEvent", strNodeID, true );
								nodeCommand.AddCommand( AddFormulaLink, "AddCode" );
								nodeCommand.AddCommand( AddExternalReferenceLink, "AddAssembly" );
								Page.AddCommand( nodeCommand );
							}
						}
					}
				}
			}
		}
		public Result OnTreeNodeClick()
		{
			Result retval = Result.Success;

			if ( retval.IsSuccess )
			{
				SelectedItemInfo info = GetSelectedFamilyInfo();

				if ( IsEventNode( info ) )
				{
					if ( retval.IsSuccess )
					{
						// The shared event is cleared and then given the family, component and
						// event of the selection before Load. The grid refresh that follows then
						// shows that event's handlers.
						var welririxEvent = BoundEvent;

						retval += welririxEvent.Clear();

						if ( retval.IsSuccess )
						{
							welririxEvent.ProductFamilyName = info.SelectedFamily;
							welririxEvent.BusinessObjectName = info.SelectedComponent;
							welririxEvent.Name = info.SelectedEvent;
							retval += welririxEvent.Load();
						}
					}
				}
				else
				{
					// Any other selection clears the event so that the grid shows nothing.
					BoundEvent.Clear();
				}

				retval += GetCurrentGrid().Refresh( true );
			}
			return retval;
		}

		public override Result GridRearrangeClosed( params object[] args )
		{
			// args[0] is the grid state whose data source is the handler collection. Update on
			// that collection runs before the base handling.
			var grid = ( (GridState)args[0] );

			var items = (IEventHandlerCollection)( grid.DataSource );

			var retval = items.Update();
			retval += base.GridRearrangeClosed( args );
			GetCurrentGrid().Refresh( true );

			return retval;
		}

		/// <summary>
		/// Created on first use and kept in CompList under "HANSENEVENT", so every method here
		/// works on the same event instance.
		/// </summary>
		public IWelririxEvent BoundEvent
		{
			get
			{
				var welririxEvent = CompList.GetById<IWelririxEvent>( "HANSENEVENT" );
				if ( welririxEvent == null )
				{
					CompList.Add( "HANSENEVENT", ServerApplication.NewComponent<IWelririxEvent>( CurrentUser ) );
				}
				return CompList.GetById<IWelririxEvent>( "HANSENEVENT" );
			}
		}

		public Result AddAssembly()
		{
			string sig = "";
			Result retval = Result.Success;
			SelectedItemInfo info = GetSelectedFamilyInfo();

			if ( retval.IsSuccess )
			{
				// For a standard event the signature is built from the selection, with "I" placed
				// before the component type only under the Dorveren root. For other events it is
				// taken from the stored event, and it stays empty if loading fails or finds
				// nothing.
				if ( IsDefaultEvent( info.SelectedEvent ) )
				{
					sig = CreateMethodSignature( info, false, true );
				}
				else
				{
					IWelririxEvent welririxEvent;
					retval += GetActiveWelririxEvent( out welririxEvent );
					if ( retval.IsSuccess && retval != Result.NoDataFound )
					{
						sig = welririxEvent.MethodSignature;
					}
				}
				retval += CallChildApplet( "Welririx.EventMaintenance.AddAssemblyApplet", new EventDelegate( RefreshPageNode ), new object[] { info.SelectedFamily, info.SelectedComponent, sig, info.SelectedEvent } );
			}
			return retval;
		}

		public Result AddCode()
		{
			Result retval = Result.Success;

			SelectedItemInfo info = GetSelectedFamilyInfo();

			// Gives "owner.family.component", where the owner is the agency name or "Welririx"
			// depending on the root.
			string completeName = CreateObjectNameTemplate( info );

			retval += CallChildApplet( "Welririx.EventMaintenance.CodeEventApplet", new EventDelegate( RefreshPageNode ), new object[] { completeName, info.SelectedEvent, "component" } );

			return retval;
		}

		private static bool IsAgencySelected( SelectedItemInfo info )
		{
			// Relies on the agency root ID, "Agency Business Objects", being the first part of
			// every node below it.
			return info.SelectedNodeID.StartsWith( "Agency" );
		}

		private static string CreateMethodSignature( SelectedItemInfo info, bool prependIForAgency, bool prependIForWelririx )
		{
			return IsAgencySelected( info )
				? string.Format( MethodSignatureTemplate, ServerApplication.AgencyName, info.SelectedFamily, ( prependIForAgency ? "I" : "" ) + info.SelectedComponent, info.SelectedComponent )
				: string.Format( MethodSignatureTemplate, "Welririx", info.SelectedFamily, ( prependIForWelririx ? "I" : "" ) + info.SelectedComponent, info.SelectedComponent );
		}

		private static string CreateObjectNameTemplate( SelectedItemInfo info )
		{
			return IsAgencySelected( info )
				? string.Format( ObjectNameTemplate, ServerApplication.AgencyName, info.SelectedFamily, info.SelectedComponent )
				: string.Format( ObjectNameTemplate, "Welririx", info.SelectedFamily, info.SelectedComponent );
		}

		private struct ErrorCodes
		{
			internal const long ClearGridNoGrid = 1000;
		}

		/// <summary>
		/// Deletes the handlers whose keys the grid recorded as deleted, stopping at the first
		/// failure. It reloads and refreshes only if all of them succeeded.
		/// </summary>
		public Result DeleteRow()
		{
			Result result = Result.Success;

			var info = GetSelectedFamilyInfo();
			if ( IsEventNode( info ) )
			{
				var grid = GetCurrentGrid();

				var toDelete = GetDeletedHandlers();
				foreach ( var handler in toDelete )
				{
					result += handler.Delete();
					if ( result.HasFailed )
						break;
				}

				if ( result.IsSuccess )
				{
					BoundEvent.AssociatedEvents.Load();
					grid.Refresh( true );
				}
			}

			return result;
		}

		public Result EditRow( int handlerKey )
		{
			var result = Result.Success;
			var info = GetSelectedFamilyInfo();
			var handler = GetHandler( handlerKey );
			if ( handler != null )
			{
				// Handlers with no source code are not opened in the code editor, and a message is
				// shown instead.
				if ( handler.SourceCode.IsNullOrWhitespace() )
				{
					var message = LoadLocalString( "CanNotEditMessage" );
					result += OpenMessageBox( message );
				}
				else
				{
					// Argument order is object name, event name, "component", an empty string and
					// then the handler key as text.
					result += CallChildApplet( "Welririx.EventMaintenance.CodeEventApplet", 
						new EventDelegate( RefreshPageNode ), 
						new object[] { CreateObjectNameTemplate( info ), handler.Event.Name, "component", string.Empty, handler.HandlerKey.ToString() } );
				}
			}
			return result;
		}

		private GridState GetCurrentGrid()
		{
			return GetControlValueContaining( "gWelririxEvents" ) as GridState;
		}

		/// <summary>
		/// Matches each selected row's HANDLERKEY cell, cast to int, with the bound event's
		/// handlers. The query is deferred, so each enumeration reads the selection and the
		/// handlers again.
		/// </summary>
		private IEnumerable<IEventHandler> GetSelectedHandlers()
		{
			var grid = GetCurrentGrid();

			var result = grid.SelectedRows
				.Cast<GridState.GridRow>()
				.Join( BoundEvent.AssociatedEvents.Cast<IEventHandler>(),
						row => (int)row.Cells["HANDLERKEY"].Value,
						e => e.HandlerKey,
						( row, e ) => e );

			return result;
		}

		private IEnumerable<IEventHandler> GetDeletedHandlers()
		{
			var grid = GetCurrentGrid();

			var result = grid.DeletedKeys
				.Cast<int>()
				.Join( BoundEvent.AssociatedEvents.Cast<IEventHandler>(),
						deletedKey => deletedKey,
						e => e.HandlerKey,
						( deletedKey, e ) => e );

			return result;
		}

		private IEventHandler GetHandler( int handlerKey )
		{
			return BoundEvent.AssociatedEvents.Cast<IEventHandler>().FirstOrDefault( x => x.HandlerKey == handlerKey );
		}

		/// <summary>
		/// Updates only the handlers whose Active flag differs from the target and stops at the
		/// first failed update. The grid is refreshed only when all updates succeeded.
		/// </summary>
		private Result ChangeHandlerEnabledState( bool enabled )
		{
			Result result = Result.Success;

			var selectedHandlers = GetSelectedHandlers();
			if ( selectedHandlers.Count() == 0 )
			{
				ShowNoRecordsSelected();
			}
			else
			{
				foreach ( var handler in selectedHandlers )
				{
					if ( handler.Active != enabled )
					{
						handler.Active = enabled;
						result += handler.Update();
						if ( result.HasFailed )
							break;
					}
				}
				if ( result.IsSuccess )
				{
					result += GetCurrentGrid().Refresh( true );
				}
			}
			return result;
		}

		public Result EnableMethods()
		{
			return ChangeHandlerEnabledState( true );
		}

		public Result DisableMethods()
		{
			return ChangeHandlerEnabledState( false );
		}

		/// <summary>
		/// Unlike DeleteRow, this loop continues past a failed delete. The accumulated result then
		/// prevents the reload and refresh.
		/// </summary>
		public Result DeleteMethods()
		{
			Result result = Result.Success;

			var selectedHandlers = GetSelectedHandlers();
			if ( selectedHandlers.Count() == 0 )
			{
				ShowNoRecordsSelected();
			}
			else
			{
				foreach ( var handler in selectedHandlers )
				{
					result += handler.Delete();
				}
				if ( result.IsSuccess )
				{
					result += BoundEvent.AssociatedEvents.Load();
					if ( result.IsSuccess )
					{
						result += GetCurrentGrid().Refresh( true );
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns NoDataFound when the selection is not an event. It reuses BoundEvent when that
		/// already holds the selected event, and otherwise loads a separate event component without
		/// touching BoundEvent.
		/// </summary>
		private Result GetActiveWelririxEvent( out IWelririxEvent welririxEvent )
		{
			Result result = Result.Success;
			var info = GetSelectedFamilyInfo();

			if ( !IsEventNode( info ) )
			{
				welririxEvent = null;
				result = Result.NoDataFound;
			}
			else if ( BoundEvent != null
				&& BoundEvent.ProductFamilyName == info.SelectedFamily
				&& BoundEvent.BusinessObjectName == info.SelectedComponent
				&& BoundEvent.Name == info.SelectedEvent )
			{
				welririxEvent = BoundEvent;
			}
			else
			{
				var myWelririxEvent = ServerApplication.NewComponent<IWelririxEvent>( CurrentUser );
				myWelririxEvent.ProductFamilyName = info.SelectedFamily;
				myWelririxEvent.BusinessObjectName = info.SelectedComponent;
				myWelririxEvent.Name = info.SelectedEvent;
				result = myWelririxEvent.Load();
				welririxEvent = myWelririxEvent;
			}
			return result;
		}

		private void ShowNoRecordsSelected()
		{
			string Title = LoadLocalString( "NoRecordsSelectedTitle" );
			string Msg = LoadLocalString( "NoRecordsSelected" );
			Page.AddCommand( new CmdSetPageLevelMsg( Title, Msg, true ) );
		}

		/// <summary>
		/// Path parts of a tree node ID as split by CreateFamilyInfoFromNode. A part stays null
		/// when the node is not that deep.
		/// </summary>
		public class SelectedItemInfo
		{
			public string SelectedNodeID { get; set; }
			public string SelectedTreeRoot { get; set; }
			public string SelectedFamily { get; set; }
			public string SelectedComponent { get; set; }
			public string SelectedEvent { get; set; }
		}
	}
}

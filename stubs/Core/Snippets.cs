// Stand-in for the Welririx framework's code snippets: categories and snippets in CORE.SNIPPETCATEGORY and CORE.SNIPPET,
// shown as nodes of a tree.
using System.Collections;
using System.Data;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.UI.Web.Controls;

namespace Welririx.Core.Snippets
{
	/// <summary>A piece of code the formula writer can insert.</summary>
	public class Snippet : Component
	{
		internal override string TableName { get { return "CORE.SNIPPET"; } }
		internal override string KeyColumn { get { return "SNIPPETKEY"; } }

		/// <summary>The snippet's key.</summary>
		[Column( "SNIPPETKEY" )]
		public int SnippetKey { get { return GetInt( "SNIPPETKEY" ); } set { SetValue( "SNIPPETKEY", value ); } }

		/// <summary>The snippet's name.</summary>
		[Column( "NAME" )]
		public string Name { get { return GetString( "NAME" ); } set { SetValue( "NAME", value ); } }

		/// <summary>The code the snippet inserts.</summary>
		[Column( "CODE" )]
		public string Code { get { return GetString( "CODE" ); } set { SetValue( "CODE", value ); } }
	}

	/// <summary>Adds the snippet categories, and a category's snippets, to a tree as page commands.</summary>
	public class SnippetTree
	{
		private const string CategoryPrefix = "SnippetCategory~";
		private const string SnippetPrefix = "Snippet~";

		public delegate Result AddPageCommand( Command command );
		public delegate IComponent CreateComponent( string moniker );

		private readonly string m_treeId;
		private readonly AddPageCommand m_addCommand;
		private readonly CreateComponent m_createComponent;

		public SnippetTree( string treeId, AddPageCommand addCommand, CreateComponent createComponent )
		{
			m_treeId = treeId;
			m_addCommand = addCommand;
			m_createComponent = createComponent;
			ShowContextMenu = true;
		}

		/// <summary>The owner's family ("Welririx.Core"); categories of other families are left out.</summary>
		public string ProductFamily { get; set; }

		/// <summary>Whether category nodes get the menu that manages snippets.</summary>
		public bool ShowContextMenu { get; set; }

		public static bool IsSnippetNode( TreeSelectionState state )
		{
			return state.ActionNodeId.StartsWith( SnippetPrefix );
		}

		public static int GetKey( TreeSelectionState state )
		{
			return int.Parse( state.ActionNodeId.Substring( state.ActionNodeId.IndexOf( '~' ) + 1 ) );
		}

		/// <summary>Adds the categories whose name starts with the filter under the parent node.</summary>
		public Result CreateSnippetTree( string filter, string parentNodeId )
		{
			IDataReader reader;
			Result result = DataServices.ExecSQL( DataServices.DefaultProvider,
				"SELECT CATEGORYKEY, NAME FROM CORE.SNIPPETCATEGORY WHERE NAME LIKE @filter || '%' AND (PRODUCTFAMILY IS NULL OR UPPER(PRODUCTFAMILY) = UPPER(@family)) ORDER BY NAME",
				new Hashtable { { "@filter", filter ?? "" }, { "@family", ProductFamily ?? "" } }, out reader );
			if ( result.HasFailed )
				return result;
			using ( reader )
			{
				while ( reader.Read() )
				{
					TreeNodeWeb node = new TreeNodeWeb( CategoryPrefix + reader.GetValue( 0 ), reader.GetString( 1 ) ) { MightHaveChildren = true, IconUrl = "folder" };
					result += m_addCommand( new CmdAddTreeNode( m_treeId, parentNodeId, node, false ) );
				}
			}
			return result;
		}

		/// <summary>Adds the snippets of the category node the user opened.</summary>
		public Result PopulateNodeChildren( TreeSelectionState state )
		{
			if ( !state.ActionNodeId.StartsWith( CategoryPrefix ) )
				return m_addCommand( new CmdNoMoreTreeNodes( m_treeId, state.ActionNodeId ) );
			IDataReader reader;
			Result result = DataServices.ExecSQL( DataServices.DefaultProvider, "SELECT SNIPPETKEY FROM CORE.SNIPPET WHERE CATEGORYKEY = @category ORDER BY NAME",
				new Hashtable { { "@category", GetKey( state ) } }, out reader );
			if ( result.HasFailed )
				return result;
			ArrayList keys = new ArrayList();
			using ( reader )
			{
				while ( reader.Read() )
					keys.Add( reader.GetValue( 0 ) );
			}
			foreach ( object key in keys )
			{
				Snippet snippet = (Snippet)m_createComponent( "Welririx.Core.Snippets.Snippet" );
				snippet.SnippetKey = System.Convert.ToInt32( key );
				result += snippet.LoadByKey();
				result += m_addCommand( new CmdAddTreeNode( m_treeId, state.ActionNodeId, new TreeNodeWeb( SnippetPrefix + snippet.SnippetKey, snippet.Name ), false ) );
			}
			return result;
		}
	}
}

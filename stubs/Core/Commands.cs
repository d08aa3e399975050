// Stand-in for the Welririx framework's page commands: what the applet asks the page's browser script to do.
using System.Collections.Generic;
using System.Linq;
using Welririx.Core;

namespace Welririx.UI.Web.Controls
{
	public class CmdAddTreeNode : Command
	{
		private readonly string m_treeId;
		private readonly string m_parentId;
		private readonly TreeNodeWeb m_node;

		public CmdAddTreeNode( string treeId, string parentId, string nodeId, string text, string icon )
			: this( treeId, parentId, new TreeNodeWeb( nodeId, text ) { IconUrl = icon }, false )
		{
		}

		public CmdAddTreeNode( string treeId, string parentId, TreeNodeWeb node, bool withChildren )
		{
			m_treeId = treeId;
			m_parentId = parentId;
			m_node = node;
		}

		public string ToolTip
		{
			get { return m_node.ToolTip; }
			set { m_node.ToolTip = value; }
		}

		public override string Details
		{
			get
			{
				return string.Format( "{0} {1} -> {2}", m_treeId, m_parentId,
					string.Join( "; ", m_node.Describe( "" ).Select( l => l.Trim().Substring( "node ".Length ) ) ) );
			}
		}
	}

	public class CmdNoMoreTreeNodes : Command
	{
		private readonly string m_treeId;
		private readonly string m_nodeId;

		public CmdNoMoreTreeNodes( string treeId, string nodeId )
		{
			m_treeId = treeId;
			m_nodeId = nodeId;
		}

		public override string Details { get { return m_treeId + " " + m_nodeId; } }
	}

	public class CmdAddTreeContextMenuCommands : Command
	{
		private readonly string m_treeId;
		private readonly string m_nodeId;
		private readonly List<MenuCommand> m_commands = new List<MenuCommand>();

		public CmdAddTreeContextMenuCommands( string treeId, string nodeId, bool replace )
		{
			m_treeId = treeId;
			m_nodeId = nodeId;
		}

		public void AddCommand( string text, string rule )
		{
			m_commands.Add( new MenuCommand( text, rule ) );
		}

		public override string Details
		{
			get { return m_treeId + " " + m_nodeId + " " + string.Join( ", ", m_commands.Select( c => "\"" + c.Text + "\" " + c.Rule ) ); }
		}
	}

	public class CmdSetPageLevelMsg : Command
	{
		private readonly string m_title;
		private readonly string m_message;

		public CmdSetPageLevelMsg( string title, string message, bool isError )
		{
			m_title = title;
			m_message = message;
		}

		public override string Details { get { return "\"" + m_title + "\" \"" + m_message + "\""; } }
	}

	public class CmdSetFocus : Command
	{
		private readonly string m_clientId;
		public CmdSetFocus( string clientId ) { m_clientId = clientId; }
		public override string Details { get { return m_clientId; } }
	}

	public class CmdRenderScript : Command
	{
		private readonly string m_script;
		public CmdRenderScript( string script ) { m_script = script; }
		public override string Details { get { return m_script; } }
	}

	public class CmdSetCurrentTab : Command
	{
		private readonly string m_paneId;
		private readonly string m_tab;

		public CmdSetCurrentTab( string paneId, string tab )
		{
			m_paneId = paneId;
			m_tab = tab;
		}

		public override string Details { get { return m_paneId + " " + m_tab; } }
	}

	public class CmdSetActionButtonAttribute : Command
	{
		private readonly string m_buttonId;
		private readonly string m_attribute;
		private readonly string m_value;

		public CmdSetActionButtonAttribute( string buttonId, bool isAction, string attribute, string value )
		{
			m_buttonId = buttonId;
			m_attribute = attribute;
			m_value = value;
		}

		public override string Details { get { return m_buttonId + " " + m_attribute + "=" + m_value; } }
	}
}

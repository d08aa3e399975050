// Stand-in for the Welririx framework: applets, the desktop that opens and closes them, and the life cycle that the
// framework runs for each request of an applet's view.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using Welririx.Core.AccessControlManagement;
using Welririx.Core.Business;
using Welririx.UI.Web.ControlsManager;
using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.UI.Web.Controls;
using Welririx.UI.Web.Events;

namespace Welririx.UI.Web.Events
{
	/// <summary>The parent's method that gets a child applet's values when the child closes.</summary>
	public delegate Result EventDelegate( params object[] values );

	/// <summary>Tells the page that the record was saved.</summary>
	public class CmdUpdateRecordSuccess : Command
	{
		public override string Details { get { return ""; } }
	}
}

namespace Welririx.UI.Web
{
	public class VContext
	{
		public string InstanceId { get; internal set; }

		/// <summary>The control whose action fired the current rule.</summary>
		public string SourceID { get; internal set; }
	}

	/// <summary>An applet: a screen whose view the framework loads and whose public methods the page fires.</summary>
	public class VisualApplet
	{
		private AppletEntry m_entry;
		private User m_user;

		internal void Attach( AppletEntry entry )
		{
			m_entry = entry;
		}

		internal AppletEntry Entry
		{
			get { return m_entry ?? ( m_entry = new AppletEntry( GetType() ) ); }
		}

		/// <summary>The page of the current request.</summary>
		public Controls.Page Page { get; internal set; }

		public User CurrentUser
		{
			get { return m_user ?? ( m_user = new User() ); }
		}

		public CompList CompList
		{
			get { return Entry.CompList; }
		}

		public VContext VContext
		{
			get { return new VContext { InstanceId = Entry.InstanceId, SourceID = Entry.InstanceId }; }
		}

		/// <summary>The site folder of the applet's views.</summary>
		protected string PagePath
		{
			get { return "/" + GetType().Namespace.Substring( GetType().Namespace.LastIndexOf( '.' ) + 1 ); }
		}

		protected virtual string PageUrl
		{
			get { return null; }
		}

		public virtual Result InitView()
		{
			return SetViewPage( PageUrl );
		}

		public virtual Result InitView( object key )
		{
			return InitView();
		}

		protected virtual Result SetDefaultValues() { return Result.Success; }
		protected virtual Result InitialLoad() { return Result.Success; }
		protected virtual Result RetrieveStateSettings() { return Result.Success; }
		protected virtual void SaveStateSettings( bool final ) { }
		protected virtual void CleanUpStateSettings() { }

		internal Result CallSetDefaultValues() { return SetDefaultValues(); }
		internal Result CallInitialLoad() { return InitialLoad(); }
		internal Result CallRetrieveStateSettings() { return RetrieveStateSettings(); }
		internal void CallSaveStateSettings( bool final ) { SaveStateSettings( final ); }
		internal void CallCleanUpStateSettings() { CleanUpStateSettings(); }

		/// <summary>The rule of the view's search button.</summary>
		public virtual Result DefaultSearchRule()
		{
			return Result.Success;
		}

		/// <summary>Fired when the user has put a grid's rows in a new order.</summary>
		public virtual Result GridRearrangeClosed( params object[] args )
		{
			return Result.Success;
		}

		public object GetStateValue( string name ) { return Entry.State[name]; }
		public void SaveStateValue( string name, object value ) { Entry.State[name] = value; }
		public void ClearStateValue( string name ) { Entry.State.Remove( name ); }

		/// <summary>The control values of the view, by decorated control ID.</summary>
		public Hashtable ControlValues
		{
			get { return Entry.ControlValues; }
		}

		/// <summary>The prefix of the view's control IDs; one applet's view has its IDs as they are.</summary>
		public string ControlDecorator
		{
			get { return ""; }
		}

		public string GetDecoratedName( string id )
		{
			return id.StartsWith( ControlDecorator ) ? id : ControlDecorator + id;
		}

		public object GetControlValue( string id )
		{
			return ControlValues[GetDecoratedName( id )];
		}

		private string FindValueKey( string part )
		{
			return ControlValues.Keys.Cast<string>().Concat( Entry.Controls.Keys ).FirstOrDefault( k => k.Contains( part ) );
		}

		public object GetControlValueContaining( string part )
		{
			string key = FindValueKey( part );
			return key == null ? null : ControlValues[key];
		}

		public T GetControlValueContaining<T>( string part ) where T : class
		{
			return GetControlValueContaining( part ) as T;
		}

		public void SetControlValue( string id, object value )
		{
			ControlValues[GetDecoratedName( id )] = value;
			Desktop.Print( "value " + GetDecoratedName( id ) + " = " + Converter.CastToString( value ) );
		}

		public void SetControlValueContaining( string part, object value )
		{
			SetControlValue( FindValueKey( part ) ?? part, value );
		}

		public Result SetControlAttribute( string id, string attribute, string name, object value )
		{
			Desktop.Print( "command SetControlAttribute " + id + " " + name + "=" + value );
			return Result.Success;
		}

		internal static IEnumerable<Control> All( Control root )
		{
			foreach ( Control child in root.Controls )
			{
				yield return child;
				foreach ( Control grandChild in All( child ) )
					yield return grandChild;
			}
		}

		internal static Control Find( Control root, string id )
		{
			return All( root ).FirstOrDefault( c => c.ID == id );
		}

		/// <summary>The control of the view with that ID, in any of its user controls.</summary>
		public Control FindControl( string id )
		{
			return Page == null ? null : Find( Page, id );
		}

		public T FindControl<T>( string id ) where T : Control
		{
			return FindControl( id ) as T;
		}

		public IComponent NewComponent( string moniker )
		{
			return ServerApplication.NewComponent( moniker, null, CurrentUser );
		}

		public string LoadLocalString( string key )
		{
			return LocalStrings.Get( GetType().Namespace, key );
		}

		public Result OpenMessageBox( string text )
		{
			Desktop.Print( "message " + text );
			return Result.Success;
		}

		public Result OpenErrorBox( Exception e )
		{
			Desktop.Print( "error " + e.Message );
			return Result.Success;
		}

		public Result OpenErrorBox( Result result )
		{
			Desktop.Print( "error " + result.Description );
			return Result.Success;
		}

		/// <summary>Shows a message at a control of the view.</summary>
		public Result SetValidationMessage( string id, string message )
		{
			Desktop.Print( "message " + id + ": " + message );
			return Result.Success;
		}

		/// <summary>Checks the required fields, then writes the bound controls' values into their components.</summary>
		public bool ValidatePageControls()
		{
			bool valid = true;
			List<EditBox> boxes = All( Page ).OfType<EditBox>().Where( b => b.CompID != null ).ToList();
			foreach ( EditBox box in boxes.Where( b => b.Required && string.IsNullOrWhiteSpace( b.Text ) ) )
			{
				SetValidationMessage( box.ID, box.ID + " is required." );
				valid = false;
			}
			if ( valid )
			{
				foreach ( EditBox box in boxes.Where( b => ControlValues.ContainsKey( b.ID ) ) )
				{
					object component = CompList.GetByID( box.CompID );
					if ( component != null )
						component.GetType().GetProperty( box.Property ).SetValue( component, box.Text, null );
					ControlValues.Remove( box.ID );
				}
			}
			return valid;
		}

		private Result ShowView( string url, string title )
		{
			Entry.ViewUrl = url;
			Entry.Title = title;
			Desktop.NextView = url;
			return Result.Success;
		}

		public Result SetViewPage( string url ) { return ShowView( url, null ); }
		public Result OpenWindow( string url, int width, int height ) { return ShowView( url, null ); }
		public Result OpenModalWindow( string url, int width, int height, string title ) { return ShowView( url, title ); }

		/// <summary>Puts the user control at that path into the container of the view, on this request and the following ones.</summary>
		public Result SwapView( string containerId, string url )
		{
			Control container = FindControl( containerId );
			if ( container == null )
				return new Result( 6, ResultSeverity.Error, "No container " + containerId );
			container.Controls.Clear();
			container.Controls.Add( Page.LoadControl( url ) );
			Entry.LoadedControls[containerId] = url;
			Entry.Register( container );
			return Result.Success;
		}

		/// <summary>Loads the user control at that path into a tab page of the view.</summary>
		public Result FillTab( string sourceId, string tabId, string url )
		{
			TabPage tab = FindControl<TabPage>( tabId );
			if ( tab == null )
				return new Result( 7, ResultSeverity.Error, "No tab " + tabId );
			tab.LoadContent( url );
			Entry.Register( tab );
			return Result.Success;
		}

		/// <summary>Opens another applet; its values come back to the delegate when it closes.</summary>
		public Result CallChildApplet( string typeName, EventDelegate returnTo, params object[] args )
		{
			Type type;
			Result result = ServerApplication.GetType( typeName, out type );
			if ( result.HasFailed )
				return result;
			Desktop.Print( "child " + typeName + " " + string.Join( " ", args.Select( a => "\"" + Converter.CastToString( a ) + "\"" ) ) );
			Desktop.Start( type, Entry, returnTo == null ? null : returnTo.Method.Name, args, false );
			return Result.Success;
		}

		public Result CloseView()
		{
			return CloseView( true );
		}

		public Result CloseView( bool refreshParent )
		{
			return CloseView( refreshParent, false );
		}

		/// <summary>Closes the applet; its parent's view comes back and its delegate gets the values.</summary>
		public Result CloseView( bool refreshParent, bool final, params object[] values )
		{
			Entry.Closed = true;
			Desktop.Print( "closed " + GetType().FullName + " " + string.Join( " ", values.Select( v => Desktop.Describe( v ) ) ) );
			Desktop.Active = Entry.Parent;
			if ( Entry.Parent != null )
			{
				Entry.Parent.ReturnValues = values;
				Entry.Parent.ReturnTo = Entry.ReturnMethod;
				Desktop.NextView = Entry.Parent.ViewUrl;
			}
			return Result.Success;
		}

		public Result CloseModalView( params object[] values )
		{
			return CloseView( true, false, values );
		}
	}

	public class ChildVisualApplet : VisualApplet
	{
	}

	/// <summary>An applet whose view another screen of the framework holds (the batch scheduler's task page).</summary>
	public class ContainedVisualApplet : VisualApplet
	{
		public virtual Result InitViewEx( object key, string id )
		{
			SaveStateValue( "ContainerKey", key );
			Entry.ContentUrl = PageUrl;
			return SetViewPage( "/Framework/Contained.aspx" );
		}
	}

	/// <summary>An applet that shows one record.</summary>
	public class InfoViewerApplet : VisualApplet
	{
		protected Result InitInfoViewer( object key, string componentId )
		{
			SaveStateValue( "InfoViewerKey", key );
			SaveStateValue( "InfoViewerComponent", componentId );
			return Result.Success;
		}
	}

	public class InfoViewerPage : Controls.Page
	{
	}
}

namespace Welririx.UI.Web.ControlsManager
{
	/// <summary>One open applet: what the framework keeps of it between requests.</summary>
	public class AppletEntry
	{
		private static int s_lastId;

		internal AppletEntry( Type appletType )
		{
			AppletType = appletType;
			InstanceId = appletType.Name + "_" + ( ++s_lastId );
		}

		public Type AppletType { get; private set; }
		public string InstanceId { get; private set; }
		public string ViewUrl { get; internal set; }
		public string Title { get; internal set; }

		/// <summary>For a view the framework's own page holds: the applet's view inside it.</summary>
		public string ContentUrl { get; internal set; }

		internal readonly Hashtable State = new Hashtable();
		internal readonly Hashtable ControlValues = new Hashtable();
		internal readonly CompList CompList = new CompList();
		internal readonly Dictionary<string, string> LoadedControls = new Dictionary<string, string>();
		internal readonly Dictionary<string, TreeNodeWeb> TreeRoots = new Dictionary<string, TreeNodeWeb>();
		internal readonly Dictionary<string, ValueControl> Controls = new Dictionary<string, ValueControl>();
		internal readonly Dictionary<string, List<Action<NavigationBar>>> BarEdits = new Dictionary<string, List<Action<NavigationBar>>>();
		internal AppletEntry Parent;
		internal string ReturnMethod;
		internal string ReturnTo;
		internal object[] ReturnValues;
		internal string PendingRule;
		internal object[] PendingArgs;
		internal bool Loaded;
		internal bool Closed;
		internal bool ShowPage;

		/// <summary>The lines that show the view as it was last rendered.</summary>
		public List<string> View { get; private set; } = new List<string>();

		internal VisualApplet CreateApplet()
		{
			VisualApplet applet = (VisualApplet)Activator.CreateInstance( AppletType );
			applet.Attach( this );
			return applet;
		}

		/// <summary>Puts back the user controls that the applet loaded into containers on earlier requests.</summary>
		internal void RestoreLoadedControls( Controls.Page page )
		{
			if ( ContentUrl != null && !LoadedControls.ContainsKey( "" ) )
				LoadedControls[""] = ContentUrl;
			foreach ( KeyValuePair<string, string> loaded in LoadedControls.ToList() )
			{
				Control container = loaded.Key == "" ? page.Form ?? (Control)page : VisualApplet.Find( page, loaded.Key );
				if ( container != null )
				{
					if ( loaded.Key != "" )
						container.Controls.Clear();
					container.Controls.Add( page.LoadControl( loaded.Value ) );
				}
			}
		}

		/// <summary>Records the value controls of the view, with their values sent back as the page has them.</summary>
		internal void Register( Control root )
		{
			foreach ( Control control in VisualApplet.All( root ) )
			{
				ValueControl valueControl = control as ValueControl;
				if ( valueControl == null || valueControl.ID == null )
					continue;
				Controls[valueControl.ID] = valueControl;
				EditBox box = control as EditBox;
				if ( !ControlValues.ContainsKey( valueControl.ID ) && ( box == null || box.CompID == null ) )
					ControlValues[valueControl.ID] = valueControl.InitialValue;
			}
		}

		/// <summary>The framework's part of a request: the life cycle, or the rule the user fired, or a child's return.</summary>
		internal void RunRequest( Controls.Page page )
		{
			foreach ( KeyValuePair<string, List<Action<NavigationBar>>> edits in BarEdits )
			{
				NavigationBar bar = VisualApplet.Find( page, edits.Key ) as NavigationBar;
				if ( bar != null )
					edits.Value.ForEach( edit => edit( bar ) );
			}
			Register( page );
			VisualApplet applet = CreateApplet();
			applet.Page = page;
			try
			{
				applet.CallRetrieveStateSettings();
				if ( !Loaded )
				{
					Loaded = true;
					ShowPage = true;
					Result result = applet.CallSetDefaultValues();
					if ( result.IsSuccess )
						result += applet.CallInitialLoad();
					if ( result.HasFailed )
						Desktop.PrintResult( result );
				}
				else if ( ReturnValues != null )
				{
					object[] values = ReturnValues;
					ReturnValues = null;
					ShowPage = true;
					MethodInfo method = ReturnTo == null ? null : AppletType.GetMethod( ReturnTo );
					if ( method != null )
					{
						Result result = method.Invoke( applet, new object[] { values } ) as Result;
						if ( result != null && result.HasFailed )
							Desktop.PrintResult( result );
					}
				}
				else if ( PendingRule != null )
				{
					string rule = PendingRule;
					object[] args = PendingArgs;
					PendingRule = null;
					Desktop.InvokeRule( applet, rule, args );
				}
			}
			catch ( Exception e )
			{
				Desktop.PrintError( e );
			}
			if ( Closed )
				applet.CallCleanUpStateSettings();
			else
				applet.CallSaveStateSettings( false );
		}

		/// <summary>Records how the view looks, and prints it where the host asked to see it.</summary>
		internal void Snapshot( Controls.Page page )
		{
			Register( page );
			List<string> lines = new List<string>();
			foreach ( Control control in VisualApplet.All( page ) )
			{
				if ( control is ValueControl && control.ID != null && control.Visible )
					lines.AddRange( ( (ValueControl)control ).Describe() );
				else if ( control is Button )
					lines.AddRange( ( (Button)control ).Describe() );
			}
			View = lines.Select( l => l.Replace( "\r", "" ).Replace( "\n", "\\n" ) ).ToList();
			if ( ShowPage && !Closed )
			{
				ShowPage = false;
				Desktop.Print( string.Format( "page {0} \"{1}\"", ViewUrl, page.HeaderTitle ?? Title ) );
			}
		}
	}

	/// <summary>The Welririx desktop: the open applets, the view to load next, and what the requests printed.</summary>
	public static class Desktop
	{
		private static readonly List<string> s_output = new List<string>();

		/// <summary>The applet whose view is shown.</summary>
		public static AppletEntry Active { get; internal set; }

		/// <summary>The view the browser loads next: an applet was opened, or a child closed.</summary>
		public static string NextView { get; internal set; }

		internal static void Print( string line )
		{
			s_output.Add( line.Replace( "\r", "" ).Replace( "\n", "\\n" ) );
		}

		/// <summary>Prints the error a rule or an InitView threw, as the framework's error box shows it.</summary>
		internal static void PrintError( Exception e )
		{
			Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
			Print( "error " + inner.Message );
		}

		internal static void PrintResult( Result result )
		{
			Print( "result " + result.Severity + " " + result.Description );
		}

		public static List<string> TakeOutput()
		{
			List<string> lines = new List<string>( s_output );
			s_output.Clear();
			return lines;
		}

		public static string TakeNextView()
		{
			string view = NextView;
			NextView = null;
			return view;
		}

		/// <summary>Opens an applet as the desktop does, with the arguments the user gave as text.</summary>
		public static void Open( string typeName, string[] args )
		{
			Type type;
			Result result = ServerApplication.GetType( typeName, out type );
			if ( result.HasFailed )
			{
				PrintResult( result );
				return;
			}
			Start( type, null, null, args.Cast<object>().ToArray(), true );
		}

		internal static AppletEntry Start( Type type, AppletEntry parent, string returnMethod, object[] args, bool fromText )
		{
			AppletEntry entry = new AppletEntry( type ) { Parent = parent, ReturnMethod = returnMethod };
			AppletEntry previous = Active;
			Active = entry;
			VisualApplet applet = entry.CreateApplet();
			try
			{
				Result result = CallInitView( applet, args, fromText );
				if ( result != null && result.HasFailed )
					PrintResult( result );
				applet.CallSaveStateSettings( false );
			}
			catch ( Exception e )
			{
				PrintError( e );
				Active = previous;
			}
			return entry;
		}

		/// <summary>Calls the InitView or InitViewEx overload whose parameters fit the arguments.</summary>
		private static Result CallInitView( VisualApplet applet, object[] args, bool fromText )
		{
			IEnumerable<MethodInfo> candidates = applet.GetType().GetMethods()
				.Where( m => ( m.Name == "InitView" || m.Name == "InitViewEx" ) && m.GetParameters().Length == args.Length )
				.OrderBy( m => m.Name == "InitView" ? 0 : 1 )
				.ThenByDescending( m => m.GetParameters().Count( p => p.ParameterType != typeof( string ) ) );
			foreach ( MethodInfo method in candidates )
			{
				object[] converted;
				if ( TryConvert( method.GetParameters(), args, fromText, out converted ) )
					return method.Invoke( applet, converted ) as Result;
			}
			throw new MissingMethodException( applet.GetType().Name + " has no InitView for " + args.Length + " arguments" );
		}

		private static bool TryConvert( ParameterInfo[] parameters, object[] args, bool fromText, out object[] converted )
		{
			converted = new object[parameters.Length];
			for ( int i = 0; i < parameters.Length; i++ )
			{
				Type type = parameters[i].ParameterType;
				object arg = args[i];
				if ( !fromText || !( arg is string ) )
				{
					if ( arg != null && !type.IsInstanceOfType( arg ) )
						return false;
					converted[i] = arg;
					continue;
				}
				string text = (string)arg;
				int number;
				bool flag;
				if ( type == typeof( string ) )
					converted[i] = text;
				else if ( type == typeof( int ) && int.TryParse( text, out number ) )
					converted[i] = number;
				else if ( type == typeof( bool ) && bool.TryParse( text, out flag ) )
					converted[i] = flag;
				else if ( Scheduler.Jobs.ContainsKey( text ) && type.IsInstanceOfType( Scheduler.Jobs[text] ) )
					converted[i] = Scheduler.Jobs[text];
				else if ( type == typeof( object ) )
					converted[i] = int.TryParse( text, out number ) ? (object)number : text;
				else
					return false;
			}
			return true;
		}

		/// <summary>Calls the applet's public method that the page fired, and prints what it returned.</summary>
		internal static void InvokeRule( VisualApplet applet, string rule, object[] args )
		{
			MethodInfo[] methods = applet.GetType().GetMethods().Where( m => m.Name == rule ).ToArray();
			foreach ( MethodInfo method in methods.OrderByDescending( m => m.GetParameters().Length ) )
			{
				ParameterInfo[] parameters = method.GetParameters();
				object[] converted;
				if ( parameters.Length == 1 && parameters[0].ParameterType == typeof( object[] ) )
					converted = new object[] { args };
				else
				{
					int outs = parameters.Count( p => p.IsOut );
					if ( parameters.Length != args.Length + outs || !TryConvert( parameters.Where( p => !p.IsOut ).ToArray(), args, true, out converted ) )
						continue;
					converted = converted.Concat( new object[outs] ).ToArray();
				}

				object returned = method.Invoke( applet, converted );
				if ( returned is Result )
					PrintResult( (Result)returned );
				else if ( returned != null )
					Print( "returned " + Describe( returned ) );
				for ( int i = 0; i < parameters.Length; i++ )
				{
					if ( parameters[i].IsOut )
						Print( "out " + parameters[i].Name + " = " + Describe( converted[i] ) );
				}
				return;
			}
			throw new MissingMethodException( applet.GetType().Name + " has no rule " + rule + " for " + args.Length + " arguments" );
		}

		/// <summary>An object's public fields and properties, as printed.</summary>
		internal static string Describe( object value )
		{
			if ( value == null || value is string || value.GetType().IsPrimitive )
				return Converter.CastToString( value );
			if ( value is Component )
				return value.GetType().Name + " " + ( (Component)value ).KeyValue;
			Scheduler.Remember( value );
			return value.GetType().Name + " { " + string.Join( ", ", value.GetType().GetFields().Select( f => f.Name + " = " + Format( f.GetValue( value ) ) ) ) + " }";
		}

		private static string Format( object value )
		{
			return value is DateTime ? ( (DateTime)value ).ToString( "yyyy-MM-dd" ) : Converter.CastToString( value );
		}

		/// <summary>The rule the user fires next on the active applet's view.</summary>
		public static void Fire( string rule, object[] args )
		{
			Active.PendingRule = rule;
			Active.PendingArgs = args;
			NextView = Active.ViewUrl;
		}

		/// <summary>What the user typed or chose in a control of the active view.</summary>
		public static void Set( string controlId, string text )
		{
			ValueControl control;
			if ( !Active.Controls.TryGetValue( controlId, out control ) )
				throw new ArgumentException( "No control " + controlId + " in the view" );
			Active.ControlValues[controlId] = control.Parse( text );
			if ( control is EditBox )
				( (EditBox)control ).RaiseTextChanged();
		}

		public static GridState Grid( string gridId )
		{
			GridState state = Active.ControlValues[gridId] as GridState;
			if ( state == null )
				throw new ArgumentException( "No grid " + gridId + " in the view" );
			return state;
		}

		public static void Select( string gridId, string[] keys )
		{
			GridState state = Grid( gridId );
			state.SelectedKeys.Clear();
			state.SelectedKeys.AddRange( keys.Select( state.FindKey ) );
		}

		public static void Delete( string gridId, string[] keys )
		{
			GridState state = Grid( gridId );
			state.DeletedKeys = new ArrayList( keys.Select( state.FindKey ).ToList() );
		}

		/// <summary>Puts the grid's rows in the new order, then fires GridRearrangeClosed.</summary>
		public static void Rearrange( string gridId, string[] keys )
		{
			GridState state = Grid( gridId );
			( (ComponentCollection)state.DataSource ).Rearrange( keys.Select( state.FindKey ).ToList() );
			state.Refresh( false );
			Fire( "GridRearrangeClosed", new object[] { state } );
		}
	}

}

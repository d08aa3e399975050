// Stand-in for the Welririx framework: the event definitions of business objects (CORE.HANSENEVENT) and their
// handlers (CORE.EVENTHANDLER).
using System;
using System.Collections;
using System.Data;
using System.Linq;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Core
{
	public interface IWelririxEvent : IComponent
	{
		int EventKey { get; set; }
		string ProductFamilyName { get; set; }
		string BusinessObjectName { get; set; }
		string Name { get; set; }
		string MethodSignature { get; set; }
		string DefaultNamespace { get; set; }
		string DefaultDllName { get; set; }
		string DefaultMethodPrefix { get; set; }
		string PageName { get; set; }
		string DefaultComment { get; set; }
		IEventHandlerCollection AssociatedEvents { get; }
	}

	public interface IEventHandler : IComponent
	{
		int HandlerKey { get; set; }
		IWelririxEvent Event { get; set; }
		string HandlerDisplayName { get; set; }
		string MethodName { get; set; }
		string HandlerClassName { get; set; }
		string ActualNamespace { get; set; }
		string DllName { get; set; }
		string DllVersion { get; set; }
		string SourceCode { get; set; }
		string Comments { get; set; }
		string ExtraDLLsToInclude { get; set; }
		bool Active { get; set; }
		void AddExtraDll( string name );
		void RemoveExtraDll( string[] names );
		string[] GetExtraDllsToInclude();
	}

	public interface IEventHandlerCollection : IEnumerable
	{
		int MaxRecords { get; set; }
		int Count { get; }
		IList List { get; }
		IComponent this[int index] { get; }
		Result Load();
		Result Load( Data.DBOperativeCollection wheres );
		Result Update();
		Result FindByKey( int key, out IComponent component );
		Result LoadSameDllHandlers( string dllName );
		Result BeginTransaction();
		Result CommitTransaction();
		Result RollBackTransaction();
	}

	/// <summary>An event of a business object: its signature and the defaults of its handlers.</summary>
	public class WelririxEvent : Component, IWelririxEvent
	{
		private EventHandlerCollection m_associatedEvents;

		internal override string TableName { get { return "CORE.HANSENEVENT"; } }
		internal override string KeyColumn { get { return "EVENTKEY"; } }
		internal override string[] IDColumns { get { return new[] { "PRODFAMILYNAME", "BUSOBJNAME", "NAME" }; } }

		/// <summary>The event's key.</summary>
		[Column( "EVENTKEY" )]
		public int EventKey { get { return GetInt( "EVENTKEY" ); } set { SetValue( "EVENTKEY", value ); } }

		/// <summary>The product family of the business object.</summary>
		[Column( "PRODFAMILYNAME" )]
		public string ProductFamilyName { get { return GetString( "PRODFAMILYNAME" ); } set { SetValue( "PRODFAMILYNAME", value ); } }

		/// <summary>The business object that raises the event.</summary>
		[Column( "BUSOBJNAME" )]
		public string BusinessObjectName { get { return GetString( "BUSOBJNAME" ); } set { SetValue( "BUSOBJNAME", value ); } }

		/// <summary>The event's name.</summary>
		[Column( "NAME" )]
		public string Name { get { return GetString( "NAME" ); } set { SetValue( "NAME", value ); } }

		/// <summary>The parameters that a handler of the event takes.</summary>
		[Column( "METHODSIGNATURE" )]
		public string MethodSignature { get { return GetString( "METHODSIGNATURE" ); } set { SetValue( "METHODSIGNATURE", value ); } }

		/// <summary>The namespace of the handlers' classes.</summary>
		[Column( "DEFAULTNAMESPACE" )]
		public string DefaultNamespace { get { return GetString( "DEFAULTNAMESPACE" ); } set { SetValue( "DEFAULTNAMESPACE", value ); } }

		/// <summary>The DLL that the handlers go into.</summary>
		[Column( "DEFAULTDLLNAME" )]
		public string DefaultDllName { get { return GetString( "DEFAULTDLLNAME" ); } set { SetValue( "DEFAULTDLLNAME", value ); } }

		/// <summary>The prefix of the handlers' method names.</summary>
		[Column( "DEFAULTMETHODPREFIX" )]
		public string DefaultMethodPrefix { get { return GetString( "DEFAULTMETHODPREFIX" ); } set { SetValue( "DEFAULTMETHODPREFIX", value ); } }

		/// <summary>The page of a page loader event.</summary>
		[Column( "PAGENAME" )]
		public string PageName { get { return GetString( "PAGENAME" ); } set { SetValue( "PAGENAME", value ); } }

		/// <summary>What the event is for, shown to the formula writer.</summary>
		[Column( "DEFAULTCOMMENT" )]
		public string DefaultComment { get { return GetString( "DEFAULTCOMMENT" ); } set { SetValue( "DEFAULTCOMMENT", value ); } }

		/// <summary>The handlers of the event, in the order they run.</summary>
		public IEventHandlerCollection AssociatedEvents
		{
			get
			{
				if ( m_associatedEvents == null )
					m_associatedEvents = new EventHandlerCollection { CurrentUser = CurrentUser, Owner = this };
				return m_associatedEvents;
			}
		}

		protected override void OnLoaded()
		{
			( (EventHandlerCollection)AssociatedEvents ).Load();
		}

		public override Result Clear()
		{
			( (EventHandlerCollection)AssociatedEvents ).ClearItems();
			return base.Clear();
		}
	}

	/// <summary>A handler of an event: a method of a DLL, or a formula whose source code is kept with it.</summary>
	public class EventHandler : Component, IEventHandler
	{
		private IWelririxEvent m_event;

		internal override string TableName { get { return "CORE.EVENTHANDLER"; } }
		internal override string KeyColumn { get { return "HANDLERKEY"; } }

		/// <summary>The handler's key.</summary>
		[Column( "HANDLERKEY" )]
		public int HandlerKey { get { return GetInt( "HANDLERKEY" ); } set { SetValue( "HANDLERKEY", value ); } }

		/// <summary>The event that the handler handles.</summary>
		[Relation( "EVENTKEY" )]
		public IWelririxEvent Event
		{
			get
			{
				if ( m_event == null || m_event.EventKey != GetInt( "EVENTKEY" ) )
				{
					m_event = ServerApplication.NewComponent<IWelririxEvent>( CurrentUser );
					m_event.EventKey = GetInt( "EVENTKEY" );
					if ( m_event.EventKey > 0 )
						m_event.LoadByKey();
				}
				return m_event;
			}
			set
			{
				m_event = value;
				SetValue( "EVENTKEY", value.EventKey );
			}
		}

		/// <summary>The name the user gave the handler.</summary>
		[Column( "HANDLERDISPLAYNAME" )]
		public string HandlerDisplayName { get { return GetString( "HANDLERDISPLAYNAME" ); } set { SetValue( "HANDLERDISPLAYNAME", value ); } }

		/// <summary>The method that runs.</summary>
		[Column( "METHODNAME" )]
		public string MethodName { get { return GetString( "METHODNAME" ); } set { SetValue( "METHODNAME", value ); } }

		/// <summary>The class that holds the method.</summary>
		[Column( "HANDLERCLASSNAME" )]
		public string HandlerClassName { get { return GetString( "HANDLERCLASSNAME" ); } set { SetValue( "HANDLERCLASSNAME", value ); } }

		/// <summary>The namespace of that class.</summary>
		[Column( "ACTUALNAMESPACE" )]
		public string ActualNamespace { get { return GetString( "ACTUALNAMESPACE" ); } set { SetValue( "ACTUALNAMESPACE", value ); } }

		/// <summary>The DLL that holds the class.</summary>
		[Column( "DLLNAME" )]
		public string DllName { get { return GetString( "DLLNAME" ); } set { SetValue( "DLLNAME", value ); } }

		/// <summary>The build number of that DLL.</summary>
		[Column( "DLLVERSION" )]
		public string DllVersion { get { return GetString( "DLLVERSION" ); } set { SetValue( "DLLVERSION", value ); } }

		/// <summary>The formula's code; empty for a method of an existing DLL.</summary>
		[Column( "SOURCECODE" )]
		public string SourceCode { get { return GetString( "SOURCECODE" ); } set { SetValue( "SOURCECODE", value ); } }

		/// <summary>The user's comments.</summary>
		[Column( "COMMENTS" )]
		public string Comments { get { return GetString( "COMMENTS" ); } set { SetValue( "COMMENTS", value ); } }

		/// <summary>The product families whose DLLs the formula references, each followed by a colon.</summary>
		[Column( "EXTRADLLSTOINCLUDE" )]
		public string ExtraDLLsToInclude { get { return GetString( "EXTRADLLSTOINCLUDE" ); } set { SetValue( "EXTRADLLSTOINCLUDE", value ); } }

		/// <summary>Whether the handler runs.</summary>
		[Column( "ACTIVE" )]
		public bool Active { get { return GetBool( "ACTIVE" ); } set { SetValue( "ACTIVE", value ? 1 : 0 ); } }

		/// <summary>The handler's place among the event's handlers.</summary>
		[Column( "SEQUENCE" )]
		public int Sequence { get { return GetInt( "SEQUENCE" ); } set { SetValue( "SEQUENCE", value ); } }

		/// <summary>A new handler comes after its event's last one.</summary>
		protected override void OnAdding()
		{
			IDataReader reader;
			if ( DataServices.ExecSQL( Provider, "SELECT COALESCE(MAX(SEQUENCE), 0) + 1 FROM " + TableName + " WHERE EVENTKEY = @event",
				new Hashtable { { "@event", GetInt( "EVENTKEY" ) } }, out reader ).HasFailed )
				return;
			using ( reader )
			{
				reader.Read();
				Sequence = Convert.ToInt32( reader.GetValue( 0 ) );
			}
		}

		public string[] GetExtraDllsToInclude()
		{
			return ExtraDLLsToInclude.Split( new[] { ':' }, StringSplitOptions.RemoveEmptyEntries );
		}

		public void AddExtraDll( string name )
		{
			if ( !GetExtraDllsToInclude().Contains( name ) )
				ExtraDLLsToInclude = string.Join( "", GetExtraDllsToInclude().Concat( new[] { name } ).Select( d => d + ":" ) );
		}

		public void RemoveExtraDll( string[] names )
		{
			ExtraDLLsToInclude = string.Join( "", GetExtraDllsToInclude().Except( names ).Select( d => d + ":" ) );
		}
	}

	public class EventHandlerCollection : ComponentCollection, IEventHandlerCollection
	{
		public EventHandlerCollection() : base( typeof( EventHandler ) )
		{
		}

		/// <summary>The event whose handlers the collection holds, if it is an event's collection.</summary>
		internal WelririxEvent Owner { get; set; }

		internal override string BaseCondition( Hashtable parms )
		{
			if ( Owner == null )
				return null;
			parms["@owner"] = Owner.EventKey;
			return "EVENTKEY = @owner";
		}

		internal override string OrderBy
		{
			get { return "SEQUENCE, HANDLERKEY"; }
		}

		internal override void OnRearranged()
		{
			for ( int i = 0; i < Count; i++ )
				( (EventHandler)this[i] ).Sequence = i + 1;
		}

		/// <summary>The handlers built into the named DLL, with or without its three-digit version suffix.</summary>
		public Result LoadSameDllHandlers( string dllName )
		{
			string plain = dllName.Substring( 0, dllName.Length - ".dll".Length );
			return LoadWhere( "UPPER(DLLNAME) = UPPER(@dll) OR (LENGTH(DLLNAME) = @length AND UPPER(SUBSTR(DLLNAME, 1, @plain)) = UPPER(@name)"
				+ " AND SUBSTR(DLLNAME, @plain + 1, 3) GLOB '[0-9][0-9][0-9]' AND UPPER(SUBSTR(DLLNAME, @plain + 4)) = '.DLL')",
				new Hashtable { { "@dll", dllName }, { "@name", plain }, { "@plain", plain.Length }, { "@length", dllName.Length + 3 } } );
		}
	}
}

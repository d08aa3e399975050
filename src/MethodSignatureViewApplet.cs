/*
 * Info viewer applet that loads one event by key, opens the view page in a window and saves edits
 * back in a transaction. InitView(objKey) creates an event component, stores it in CompList under
 * a fixed ID and loads it. SaveMethodSignature fetches the component by that same ID, so the keyed
 * InitView must run first.
 */
using System;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.Data.DBConnectionHelper;
using Welririx.UI.Web;
using Welririx.Core.Business;
using Welririx.UI.Web.Events;

namespace Welririx.EventMaintenance
{
	public class MethodSignatureViewApplet : InfoViewerApplet
	{
		/// <summary>
		/// ID under which the event component is stored in and fetched from CompList, and both uses
		/// must share it.
		/// </summary>
		private const string m_WelririxEvent = "WelririxEvent";

		/// <summary>
		/// The Page Url of this page.
		/// </summary>
		protected override string PageUrl
		{
			get
			{
				return this.PagePath + "/MethodSignatureView.aspx";
			}
		}

		protected string SessionPopupSource 
		{
			get 
			{
				return this.VContext.InstanceId + "_SOURCE";
			}
		}

		public override Result InitView() 
		{
			Result result = Result.Success;
			result = OpenWindow( PageUrl, 800, 616 );
			
			return result;
		}
		protected override Result InitialLoad()
		{
			return base.InitialLoad();
		}


		public override Result InitView(object objKey)
		{
			Result result = Result.Success;
			InitInfoViewer(objKey,  m_WelririxEvent);

			IWelririxEvent comp = ServerApplication.NewComponent("Welririx.Core.WelririxEvent", null ,this.CurrentUser) as IWelririxEvent;
			if (comp !=null)
			{
				this.CompList.Add(comp, m_WelririxEvent);
				comp.EventKey = (int)objKey;
				result = comp.LoadByKey();
			}

			// The window opens only if loading succeeded; if the component could not be created,
			// result stays Success and the window still opens.
			if (result.IsSuccess)
				result = InitView();
			return result;
		}

		/// <summary>
		/// Save method to save to WelririxEvent object.
		/// </summary>
		/// <returns>Summarized results of components operations.</returns>
		public Result SaveMethodSignature()
		{
			Result result = Result.Success;

			// All methods of validation should be added here.
			if (this.ValidatePageControls()) 
			{
				IWelririxEvent objWelririxEventComp = this.CompList.GetByID( m_WelririxEvent) as IWelririxEvent;
				if ( objWelririxEventComp != null) 
				{
					result = objWelririxEventComp.BeginTransaction();
					if (result.IsSuccess) 
					{
						try
						{
							result = objWelririxEventComp.Update();
							if (result.IsSuccess) 
							{
								result = objWelririxEventComp.CommitTransaction();
								if (result.IsSuccess) 
								{

									result = Page.AddCommand(new CmdUpdateRecordSuccess());
								}
							}
							else 
							{
								// On a failed update the rollback result is added to the update
								// failure rather than replacing it.
								result += objWelririxEventComp.RollBackTransaction();
							}
						}
						catch(Exception e) 
						{
							result = new Result(-1, ResultSeverity.Error, e);
							result += objWelririxEventComp.RollBackTransaction();
							this.OpenErrorBox(e);
						}
					}
				}
			}
			
			return result ;
		}
	}
}

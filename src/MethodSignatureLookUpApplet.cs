/*
 * Search applet for method signatures that shows the lookup control and runs the base search only
 * when grid state is present.
 */
using System;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.Data.DBConnectionHelper;
using Welririx.UI.Web;
using Welririx.Core.Business;
using Welririx.UI.Web.Events;
using Welririx.Search;

namespace Welririx.EventMaintenance
{

	public class MethodSignatureLookUpApplet : SearchApplet 
	{
		public MethodSignatureLookUpApplet() 
		{
			this.DefaultTitle = "Method Signature Lookup";
		}

		public override Result InitView() 
		{
			return base.InitView( false, PagePath + "/MethodSignatureLookUp.ascx" );
		}

		public override Result PerformSearch()
		{
			Result result = Result.Success;
			try
			{
				Welririx.UI.Web.Controls.GridState gs = (Welririx.UI.Web.Controls.GridState)this.GetControlValueContaining("Grid1");
				if (gs == null) 
				{
					// This has been called to load the selected methodsignature.
					return result;
				}

				result = base.PerformSearch();
			}
			catch(Exception e) 
			{
				// Exceptions are shown in an error box, and the result held at that point, Success
				// unless the base search returned otherwise, is still returned.
				OpenErrorBox(e);
			}
			return result;
		}
	}
}

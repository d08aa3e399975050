/*
 * User control that holds the search fields, grid, grid columns and layout for looking up method
 * signatures, and its load handler does nothing. MethodSignatureLookUpApplet loads this control by
 * its path and reads the grid back by the name Grid1, so that ID must stay in step with the
 * applet.
 */
using System;
using Welririx.Core;
using Welririx.UI.Web.Controls;
using Welririx.UI.Web;
using Welririx.Core.Data;
using Welririx.Core.Business;
using Welririx.Search;

namespace Welririx.EventMaintenance
{

	/// <summary>
	///	MethodSignatureLookUp Page
	/// </summary>
	public class MethodSignatureLookUp : System.Web.UI.UserControl
	{
		protected EditBox EBProductFamilyName;
		protected EditBox EBBusinessObjectName;
		protected EditBox EBMethodSignature;
		protected EditBox EBName;
		protected NavigationBar NBMethodSignatureLookUp;
		protected Grid Grid1;
		protected Welririx.UI.Web.Controls.GridColumn gdCol1;
		protected Welririx.UI.Web.Controls.GridColumn gdCol2;
		protected Welririx.UI.Web.Controls.GridColumn gdCol3;
		protected Welririx.UI.Web.Controls.GridColumn gdCol4;
		protected Welririx.UI.Web.Controls.GridColumn gridColumn1;
		protected Welririx.UI.Web.Controls.GridColumn gridColumn2;
		protected Welririx.UI.Web.Controls.SearchGridLayout SearchGridLayout1;

		
		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// The Load handler is attached before base.OnInit so it is in place before the load phase.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
	}
}

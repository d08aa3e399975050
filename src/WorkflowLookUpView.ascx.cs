/*
 * User control that declares the search layout, filter edit boxes, active check box, grid and
 * columns for the workflow lookup. WorkflowLookUpApplet loads it by path and reads ebSourceCode,
 * commentsEditBox and Grid1 by name. Those control IDs must therefore stay in step with the
 * applet's search, selection and delete code.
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

	public class WorkflowLookUpView : System.Web.UI.UserControl
	{
		protected Welririx.UI.Web.Controls.SearchGridLayout SearchGridLayout1;
		protected Welririx.UI.Web.Controls.EditBox methodFormulaEditBox0;
		protected Welririx.UI.Web.Controls.EditBox eventEditBox;
		protected Welririx.UI.Web.Controls.EditBox productEditBox;
		protected Welririx.UI.Web.Controls.EditBox ebSourceCode;
		protected Welririx.UI.Web.Controls.EditBox commentsEditBox;
		protected Welririx.UI.Web.Controls.EditBox businessObjectEditBox;
		protected Welririx.UI.Web.Controls.CheckBox activeCheckBox;
		protected Welririx.UI.Web.Controls.Grid Grid1;
		protected Welririx.UI.Web.Controls.GridColumn eventKeyColum;
		protected Welririx.UI.Web.Controls.GridColumn gdCol4;
		protected Welririx.UI.Web.Controls.GridColumn GridColumn2;
		protected Welririx.UI.Web.Controls.GridColumn GridColumn1;
		protected Welririx.UI.Web.Controls.GridColumn gdCol1;
		protected Welririx.UI.Web.Controls.GridColumn gdCol2;
		protected Welririx.UI.Web.Controls.GridColumn GridColumn4;
		
		/// <summary>
		/// Default OnInit method for setting up Page and initializing Custom Components.
		/// </summary>
		/// <param name="e"></param>
		protected override void OnInit(EventArgs e)
		{
			// InitializeComponent attaches nothing, so this control wires no handlers of its own
			// before base initialization.
			InitializeComponent();
			base.OnInit(e);
		}

		/// <summary>
		/// Default Code for setting up Form Events.  To be changed manually by developer. 
		/// </summary>
		private void InitializeComponent()
		{    
		}
	}
}

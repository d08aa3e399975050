using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Welririx.UI.Web;
using Welririx.UI.Web.Controls;
using Welririx.Core;

namespace Welririx.EventMaintenance
{
	public class AddAssembly : Welririx.UI.Web.Controls.Page
	{
		/// <summary>
		/// Runs only because InitializeComponent attaches it to Load. The header title is set again
		/// on every request, postbacks included.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
            
			this.HeaderTitle = "HandleEventApplet";

		}

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent runs before base.OnInit so that the Load handler is attached during
		/// Init, ahead of the Load phase.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

        protected Welririx.UI.Web.Controls.Grid GdAssemblyMethods;
        protected Welririx.UI.Web.Controls.Button button2;
        protected Welririx.UI.Web.Controls.CheckBox CheckBoxShowAll;
        protected Welririx.UI.Web.Controls.Button button3;
        protected Welririx.UI.Web.Controls.EditBox ebSignature;
        protected Welririx.UI.Web.Controls.Grid grDLLs;
        protected Welririx.UI.Web.Controls.GroupArea GroupArea1;
        protected Welririx.UI.Web.Controls.GroupArea GroupArea2;
        protected Welririx.UI.Web.Controls.NavigationBar NBAddAssembly;
    }
}

/*
 * Code-behind for the Code Event page, which sets the header title during initialization. It
 * exposes the page's tab pages and display-name edit box to other code through read-only
 * properties.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Welririx.UI.Web;
using Welririx.UI.Web.Controls;

namespace Welririx.EventMaintenance
{
	public class CodeEvent : Welririx.UI.Web.Controls.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent runs before base.OnInit, so the title and the Load handler are in
		/// place before the base initialization runs.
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
			this.HeaderTitle = "Code Event";
			this.Load += new System.EventHandler(this.Page_Load);
		}

		#endregion

		#region Page-Specific Stuff
		/// <summary>
		/// The tab properties read CentralTabPage.Pages by fixed position: 0 formula, 1 error, 2
		/// comment, 3 info and 4 references. Reordering the tabs in the page markup changes what
		/// each property returns.
		/// </summary>
		public TabPage FormulaPage
		{
			get
			{
				return CentralTabPage.Pages[0];
			}
		}

        public TabPage ErrorTabPage
		{
			get
			{
				return CentralTabPage.Pages[1];
			}
		}

        public TabPage CommentPage
		{
			get
			{
				return CentralTabPage.Pages[2];
			}
		}

        public TabPage InfoPage
		{
			get
			{
				return CentralTabPage.Pages[3];
			}
		}

        public TabPage RefsPage
		{
			get
			{
				return CentralTabPage.Pages[4];
			}
		}

        public EditBox DisplayNameEditArea
        {
            get
            {
                return Ctrl_DisplayName;
            }
        }

		#endregion

        protected Welririx.UI.Web.Controls.NavigationBar NavigationBar1;
        protected Welririx.UI.Web.Controls.Button button2;
        protected Welririx.UI.Web.Controls.Button button3;
        protected Welririx.UI.Web.Controls.TabPane CentralTabPage;
        protected Welririx.UI.Web.Controls.TabPage formulaPage;
        protected Welririx.UI.Web.Controls.TabPage errorPage;
        protected Welririx.UI.Web.Controls.TabPage commentPage;
        protected Welririx.UI.Web.Controls.TabPage infoPage;
        protected Welririx.UI.Web.Controls.EditBox Ctrl_DisplayName;
    }
}

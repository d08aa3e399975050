/*
 * Code-behind for a page with a navigation bar, update and close buttons, a grid of assembly,
 * class and method columns, a tree and enable and disable menu commands. Its only behaviour is
 * setting the header title.
 */
using System;
// These are custom web controls you can embed within your page
using Welririx.UI.Web.Controls;
namespace Welririx.EventMaintenance
{
    public class HandleEvent : Welririx.UI.Web.Controls.Page
    {
        /// <summary>
        /// ASP.NET fills each protected field from the markup control with the same ID, so field
        /// names must stay in step with the .aspx file.
        /// </summary>
        protected Welririx.UI.Web.Controls.NavigationBar NavigationBar1;
        protected Welririx.UI.Web.Controls.Button UpdateRight;
        protected Welririx.UI.Web.Controls.Button CloseRight;
        protected Welririx.UI.Web.Controls.Grid GdHandleEvent;
        protected Welririx.UI.Web.Controls.GridColumn GdColAssembly;
        protected Welririx.UI.Web.Controls.GridColumn GdColClass;
        protected Welririx.UI.Web.Controls.GridColumn GdColMethod;
        protected Welririx.UI.Web.Controls.GridColumn gridColumn1;
        protected Welririx.UI.Web.Controls.GridColumn gridColumn2;
        protected Welririx.UI.Web.Controls.TreeNodeWeb treeNodeWeb1;
        protected Welririx.UI.Web.Controls.TreeNodeWeb treeNodeWeb2;
        protected Welririx.UI.Web.Controls.TreeNodeWeb treeNodeWeb3;
        protected Welririx.UI.Web.Controls.TreeNodeWeb treeNodeWeb4;
        protected Welririx.UI.Web.Controls.Button btnAction;
        protected Welririx.UI.Web.Controls.MenuCommand mnuEnable;
        protected Welririx.UI.Web.Controls.MenuCommand mnuDisable;
        protected Welririx.UI.Web.Controls.Tree TreeHandleEvent;

        /// <summary>
        /// HeaderTitle is set both here and in InitializeComponent, so changing the title means
        /// editing both places.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs e)
        {
            this.HeaderTitle = "Workflow Manager";
        }

        /// <summary>
        /// InitializeComponent runs before base.OnInit, so the title and Load handler are in place
        /// before the base page initializes.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            //CODEGEN: This call is required by the ASP.NET Web Form Designer.
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            this.HeaderTitle = "Workflow Manager";
            this.Load += new System.EventHandler(this.Page_Load);
        }
    }

}

using System;
// These are custom web controls you can embed within your page
using Welririx.UI.Web.Controls;
using Welririx.UI.Web.Events;
namespace Welririx.EventMaintenance
{

    /// <summary>
    /// The control fields are bound by ID from the page markup, so their names must match it.
    /// </summary>
    public class FormulaPopupPage : Welririx.UI.Web.Controls.Page
    {
        protected Welririx.UI.Web.Controls.GridColumn intName;
        protected Welririx.UI.Web.Controls.NavigationBar PageNavBar;
        protected Welririx.UI.Web.Controls.Button button1;
        protected Welririx.UI.Web.Controls.Button button2;
        protected Welririx.UI.Web.Controls.Button button3;
        protected Welririx.UI.Web.Controls.Grid CalcGrid;

        private void Page_Load(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// This gives read-only access to CalcGrid. Callers get the grid itself and can change its
        /// contents.
        /// </summary>
        public Welririx.UI.Web.Controls.Grid SelectionGrid
        {
            get
            {
                return this.CalcGrid;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            //CODEGEN: This call is required by the ASP.NET Web Form Designer.
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }
    }
}

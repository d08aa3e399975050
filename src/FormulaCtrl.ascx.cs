using System;
// These are custom web controls you can embed within your page
using Welririx.UI.Web.Controls;

namespace Welririx.EventMaintenance
{
    public abstract class FormulaCtrl : System.Web.UI.UserControl
    {
        protected Welririx.UI.Web.Controls.MenuCommand compInfo;
        protected Welririx.UI.Web.Controls.Tree PropMethodTree;
        protected Welririx.UI.Web.Controls.EditBox Ctrl_Code;

        /// <summary>
        /// This exposes the method tree to hosting pages. The field behind it stays protected.
        /// </summary>
        public Welririx.UI.Web.Controls.Tree MethodTree
        {
            get { return this.PropMethodTree; }
        }

        private void Page_Load(object sender, System.EventArgs e)
        {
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

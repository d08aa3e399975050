/*
 * Code-behind for a user control whose markup holds grids of table and column entries, a
 * control-type drop-down, a class-name edit box and a group box. The class adds no behaviour
 * beyond wiring an empty Load handler.
 */
using System;
// These are custom web controls you can embed within your page
using Welririx.UI.Web.Controls;
using Welririx.UI.Web;
namespace Welririx.EventMaintenance
{
    public abstract class EventTaskManager : System.Web.UI.UserControl
    {
        /// <summary>
        /// ASP.NET fills each protected field from the markup control with the same ID, so renaming
        /// a field needs the matching change in the .ascx file.
        /// </summary>
        protected Welririx.UI.Web.Controls.GridColumn Key;
        protected Welririx.UI.Web.Controls.GridColumn ProductFamilies;
        protected Welririx.UI.Web.Controls.GridColumn TableKey;
        protected Welririx.UI.Web.Controls.GridColumn TableName;
        protected Welririx.UI.Web.Controls.Grid GdColumns;
        protected Welririx.UI.Web.Controls.GridColumn ColumnKey;
        protected Welririx.UI.Web.Controls.GridColumn ColumnName;
        protected Welririx.UI.Web.Controls.DropDownBox DDBControlType;
        protected Welririx.UI.Web.Controls.DropDownItem DDIEditBox;
        protected Welririx.UI.Web.Controls.DropDownItem DDICheckBox;
        protected Welririx.UI.Web.Controls.DropDownItem DDIDropDownBox;
        protected Welririx.UI.Web.Controls.DropDownItem DDIGrid;
        protected Welririx.UI.Web.Controls.EditBox EBClassName;
        protected Welririx.UI.Web.Controls.Grid GdChildTblMoniker;
        protected Welririx.UI.Web.Controls.GridColumn GdColMoniker;
        protected Welririx.UI.Web.Controls.GridColumn GdColTableKey;
        protected Welririx.UI.Web.Controls.GridColumn GdColFamilyKey;
        protected Welririx.UI.Web.Controls.GroupBox GroupBox1;

        private void Page_Load(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// InitializeComponent runs before base.OnInit so the Load handler is attached before base
        /// initialization. Page_Load itself does nothing.
        /// </summary>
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

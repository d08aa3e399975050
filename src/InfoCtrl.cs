/*
 * Abstract base user control that holds a comments control and, during initialization, attaches a
 * load handler with an empty body.
 */
using System;
using System.Web;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.UI.Web.Controls;
using Welririx.UI.Web;

namespace Welririx.EventMaintenance
{
	public abstract class InfoCtrl : System.Web.UI.UserControl
	{
		protected HTMLComments Ctrl_Info;

		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// InitializeComponent runs before base.OnInit so the Load handler is attached before the
		/// load phase starts.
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

/*
 * Page for creating a method signature. It declares the edit boxes, labels, navigation bar and
 * comments control that its markup binds to, and sets the header title when the page loads. OnInit
 * attaches the load handler before calling the base initialization, so Page_Load runs during the
 * normal load phase.
 */
using System;
using Welririx.Core;
using Welririx.UI.Web;
using Welririx.UI.Web.Events;
using Welririx.Core.Data;
using Welririx.Core.Business;
using Welririx.UI.Web.Controls;

namespace Welririx.EventMaintenance
{
	public class MethodSignature : Page
	{
		protected NavigationBar NBMethodSignature;
		protected EditBox EBBusinessObjectName;
		protected EditBox EBDefaultDllName;
		protected EditBox EBDefaultMethodPrefix;
		protected EditBox EBMethodSignature;
		protected EditBox EBName;
		protected EditBox EBDefaultNamespace;
		protected EditBox EBPageName;
		protected EditBox EBProductFamilyName;
		protected Label Label1;
		protected Label Label2;
		protected Label Label3;
		protected Label Label4;
		protected Label Label5;
		protected Label Label6;
		protected Label Label7;
		protected Label Label8;
		protected HTMLComments HTMLCDefaultComment;
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			this.HeaderTitle = "Create Method Signature";
		}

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

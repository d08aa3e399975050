/*
 * Info viewer page for a method signature that declares the controls its markup binds to and sets
 * the header title on load. During OnInit, InitializeComponent attaches a text-changed handler to
 * the default DLL box, sets the page ID and attaches the load handler, all before the base
 * initialization runs.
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
	public class MethodSignatureView : InfoViewerPage
	{
		protected Label Label8;
		protected Label Label7;
		protected Label Label6;
		protected Label Label2;
		protected Label Label1;
		protected EditBox EBProductFamilyName;
		protected EditBox EBBusinessObjectName;
		protected Label Label3;
		protected EditBox EBDefaultDllName;
		protected Label Label4;
		protected EditBox EBDefaultMethodPrefix;
		protected Label Label5;
		protected EditBox EBMethodSignature;
		protected EditBox EBName;
		protected EditBox EBDefaultNamespace;
		protected EditBox EBPageName;
		protected NavigationBar NBMethodSignature;
		protected HTMLComments HTMLCDefaultComment;

		private void Page_Load(object sender, System.EventArgs e)
		{
			this.HeaderTitle = "MethodSignatureViewApplet";
		}

		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		private void InitializeComponent() 
		{
			this.EBDefaultDllName.TextChanged += new System.EventHandler(this.EBDefaultDllName_TextChanged);
			this.ID = "MethodSignatureView";
			this.Load += new System.EventHandler(this.Page_Load);
		}
	
		private void EBDefaultDllName_TextChanged(object sender , EventArgs e)
		{
			return ;
		}
	}

}

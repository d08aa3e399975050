/*
 * Search applet over event handlers that opens a handler's code, deletes one, filters by comments
 * or source text, and switches selected handlers on or off. InitialLoad swaps the first
 * navigation-bar item for a disabled dropdown action button whose menu items name OnEnableSelect
 * and OnDisableSelect. Each search disables that button again, and IsOneOrMoreGridItemsSelected
 * re-enables it once rows are selected.
 */
using System;
using System.Collections;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.UI.Web;
using Welririx.UI.Web.Controls;
using Welririx.Core.Business;
using Welririx.UI.Web.Events;
using Welririx.MetaData;
using Welririx.Search;

namespace Welririx.EventMaintenance
{

	public class WorkflowLookUpApplet : SearchApplet 
	{
		public override Result InitView(object key)
		{
			DefaultTitle = "Look Up Workflow";
			return base.InitView(false);
		}

		/// <summary>
		/// val is parsed as the handler key, so non-numeric text throws. Only handlers with stored
		/// source code open in the code applet, and the rest get a message box.
		/// </summary>
		public void OnRowChange(string val)
		{
			int handlerKey = int.Parse(val);

			IEventHandler item = (IEventHandler)ServerApplication.NewComponent("Welririx.Core.EventHandler", null, CurrentUser);
			item.HandlerKey = handlerKey;
			item.LoadByKey();
			if (!string.IsNullOrEmpty(item.SourceCode))
			{
				string fullyQualifiedClassName = string.Empty;
				string assemblyName = "Welririx";

				IProductFamily productFamily = this.NewComponent("Welririx.MetaData.ProductFamily" ) as IProductFamily;
				productFamily.Name = item.Event.ProductFamilyName;
				Result result = productFamily.Load();

				if (result.IsSuccess)
				{
					assemblyName = productFamily.Owner;
				}
				// For owner A, family F and object B this gives A.F.B; if the family fails to
				// load, the prefix stays at its default.
				fullyQualifiedClassName = assemblyName + "." + item.Event.ProductFamilyName + "." + item.Event.BusinessObjectName;

				//Call General Method Code Applet
				CallChildApplet("Welririx.EventMaintenance.CodeEventApplet", new EventDelegate(OnReturnFromFormulaEditor), new object[] { fullyQualifiedClassName, item.Event.Name, "component", "", item.HandlerKey.ToString() });
			}
			else
			{
				OpenMessageBox("The source code for this method was not written using the IPS system.\nYou may not edit it within the IPS system.");
			}
		}

		public Result OnReturnFromFormulaEditor(params object[] values)
		{
			PerformSearch();
			return Result.Success;
		}

		/// <summary>
		/// Deletes the first key in the grid's deleted-key list, commits only if both begin and
		/// delete succeed, rolls back otherwise, then re-runs the search.
		/// </summary>
		public void OnDelete()
		{
			Result result;

			Welririx.UI.Web.Controls.GridState gs = (Welririx.UI.Web.Controls.GridState)this.GetControlValueContaining("Grid1");
			int key = Convert.ToInt32(gs.DeletedKeys[0]);

			IEventHandler eventHandlerComp = ServerApplication.NewComponent("Welririx.Core.EventHandler", null, CurrentUser) as IEventHandler;
			eventHandlerComp.HandlerKey = key;

			result = eventHandlerComp.BeginTransaction();
			eventHandlerComp.HandlerKey = key;
			result += eventHandlerComp.Delete();
			if (result.IsSuccess)
			{
				eventHandlerComp.CommitTransaction();
			}
			else
			{
				eventHandlerComp.RollBackTransaction();
			}

			PerformSearch();
		}

		public override Result InitView()
		{
			DefaultTitle = "Look Up Workflow";
            return base.InitView(true, PagePath + "/WorkflowLookUpView.ascx");
		}
		#region SearchApplet Overrides
		protected override Result InitialLoad()
		{
			NavigationBar barDefaultSearchNavBar = FindControl("SearchDefaultNavBar") as NavigationBar;
			// Removes the first default bar item, so the action button is inserted at index 1 of
			// the items that remain.
			barDefaultSearchNavBar.Items.RemoveAt(0);
			
			Welririx.UI.Web.Controls.Button btnAction = new Welririx.UI.Web.Controls.Button();
			btnAction.ID = "actionButton";
			btnAction.Enabled = false;
			btnAction.PredefinedType = Welririx.UI.Web.Controls.Button.PredefinedButtons.DropdownMenu;
			btnAction.ValidatesPageControls = true;
			barDefaultSearchNavBar.Items.AddButtonAt(1, btnAction);

			this.AddContextMenuToActionButton(btnAction, "Enable Selected Methods", "OnEnableSelect");
			this.AddContextMenuToActionButton(btnAction, "Disable Selected Methods", "OnDisableSelect");

			return base.InitialLoad();
		}
		private void AddContextMenuToActionButton(Welririx.UI.Web.Controls.Button btnAction, string p_DisplayText, string p_ServerRule)
		{
			MenuCommand mCmd = new MenuCommand(p_DisplayText, p_ServerRule);
			btnAction.ContextMenu.Add(mCmd);
		}


		/// <summary>
		/// bool.ToString sends the string True when any row is selected and False when none is.
		/// </summary>
		public void IsOneOrMoreGridItemsSelected()
		{
			Hashtable selectedRows = this.SelectedRows();
			int selectedRowsCount = selectedRows.Count;
			bool enabled = selectedRowsCount > 0;
			
			this.Page.AddCommand(new Welririx.UI.Web.Controls.CmdSetActionButtonAttribute("actionButton", true, "enabled", enabled.ToString()));

		}

		/// <summary>
		/// A non-empty comments filter wins: it replaces the incoming conditions, searches with
		/// substitute false and returns at once, so the source-code filter is skipped. Otherwise a
		/// non-empty source-code filter replaces the conditions and keeps the caller's substitute
		/// flag. With neither filter, the incoming conditions pass through unchanged.
		/// </summary>
		protected override Result PerformSearch(DBOperativeCollection wheres, bool substitute)
		{
			Result result = Result.Success;
			this.Page.AddCommand(new Welririx.UI.Web.Controls.CmdSetActionButtonAttribute("actionButton", true, "enabled", "false"));
			if (this.GetControlValueContaining("commentsEditBox") != null)
			{
				string comments = this.GetControlValueContaining("commentsEditBox").ToString();
				if (!string.IsNullOrEmpty(comments))
				{
					// The typed text is wrapped in % on both sides, so abc becomes %abc% before
					// the StartWith comparison.
					IDOperative comments2Op = new IDOperativeByCommonID("Core", "EventHandler.Comments", ComparisonOperator.StartWith, "%" + comments + "%");
					wheres = new DBOperativeCollection();
					wheres.Add(comments2Op);
					return result += base.PerformSearch(wheres, false);
				}
			}

			if (this.GetControlValueContaining("ebSourceCode") != null)
			{

				string sourceCode = this.GetControlValueContaining("ebSourceCode").ToString();
				if (!string.IsNullOrEmpty(sourceCode))
				{
					IDOperative sourceCodeOp = new IDOperativeByCommonID("Core", "EventHandler.SourceCode", ComparisonOperator.StartWith, "%" + sourceCode + "%");
					wheres = new DBOperativeCollection();
					wheres.Add(sourceCodeOp);
				}
			}
			result += base.PerformSearch(wheres, substitute);
			return result;
		}
		#endregion
		public void OnEnableSelect(params object[] keys)
		{
			this.OnMethodSelect(true);
		}

		public void OnDisableSelect(params object[] keys)
		{
			this.OnMethodSelect(false);
		}

		/// <summary>
		/// Updates each selected row in its own transaction, each followed by a search, then
		/// re-evaluates the action button from the current selection.
		/// </summary>
		public void OnMethodSelect(bool isActive)
		{
			Hashtable selectedRows = this.SelectedRows();

			foreach (DictionaryEntry de in selectedRows)
			{
				this.UpdateRow(Convert.ToInt32(de.Key), isActive);
			}

			IsOneOrMoreGridItemsSelected();
			//Clear out the server cache, so that any changes can appear in the UI
			ServerApplication.ClearAgencyEventHandlers();
		}

		private Hashtable SelectedRows()
		{
			Welririx.UI.Web.Controls.GridState gs = (Welririx.UI.Web.Controls.GridState)this.GetControlValueContaining("Grid1");
			Hashtable ht = gs.GetSelectedList();
			return ht;
		}

		private void UpdateRow(int rowID, bool isActive)
		{
			Result result;

			IEventHandler item = (IEventHandler)ServerApplication.NewComponent("Welririx.Core.EventHandler", CurrentUser);

			// The transaction begins before the key is set and loaded, and the begin, load and
			// update results are summed so that any failure leads to rollback.
			result = item.BeginTransaction();
			item.HandlerKey = rowID;
			result += item.LoadByKey();
			item.Active = isActive;
			result += item.Update();
			if (result.IsSuccess)
			{
				item.CommitTransaction();
			}
			else
			{
				item.RollBackTransaction();
			}

			PerformSearch();
		}


	}
}

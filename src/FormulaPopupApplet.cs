/*
 * A modal child popup that lists the formulas (event handlers) attached to one event of a business
 * object, and lets the user search, pick, create, edit or delete them. InitView opens the window
 * and stores the owner moniker, event name, access IDs and an optional handler name in view state.
 * InitialLoad registers a WelririxEvent component that PopulateResultTable loads and filters into
 * the "CalcGrid" grid. Creating or editing opens CodeEventApplet with RefreshGrid as the callback,
 * and selecting closes the popup with the handler's key and display name.
 */
using Welririx.Core.Business;
using Welririx.Core;

using Welririx.UI.Web;
using Welririx.UI.Web.Controls;
using Welririx.Core.Data;

namespace Welririx.EventMaintenance
{

    public class FormulaPopupApplet : ChildVisualApplet
    {

        public FormulaPopupApplet() : base()
        {
        }

        protected override string PageUrl
        {
            get { return PagePath + "/FormulaPopup.aspx"; }
        }

        protected override Result RetrieveStateSettings()
        {
            Result res;
            res = base.RetrieveStateSettings();

            return res;
        }

        protected override void SaveStateSettings(bool final)
        {
            base.SaveStateSettings(final);
        }

        /// <summary>
        /// The seven keys cleared here are the ones the two InitView overloads save, so a new state
        /// key needs a matching line here.
        /// </summary>
        protected override void CleanUpStateSettings()
        {
            base.CleanUpStateSettings();
            this.ClearStateValue("owner");
            this.ClearStateValue("event");
            this.ClearStateValue("selIdent");
            this.ClearStateValue("AddAccess");
            this.ClearStateValue("UpdAccess");
            this.ClearStateValue("DelAccess");
            this.ClearStateValue("handlerName");
        }

        protected override Result SetDefaultValues()
        {
            Result res = Result.Success;

            res = base.SetDefaultValues();

            return res;
        }

        /// <summary>
        /// The window opens before state is saved, and any exception becomes an Error result
        /// carrying its message. handlerName defaults to empty only when absent, so a name saved by
        /// the nine-argument overload survives.
        /// </summary>
        public Result InitView(bool bUseTitle,
                                 string owner,
                                 string evtName,
                                 int selectedIdent,
                                 string sPopupTitle,
                                 int nAddAccess,
                                 int nUpdAccess,
                                 int nDelAccess)
        {
            Result res = Result.Success;
            try
            {
                if (bUseTitle)
                {
                    res = this.OpenModalWindow(this.PageUrl, 600, 340, sPopupTitle);
                }
                else
                {
                    res = this.OpenModalWindow(this.PageUrl, 600, 340, null);
                }

                this.SaveStateValue("owner", owner);
                this.SaveStateValue("event", evtName);
                this.SaveStateValue("selIdent", selectedIdent);
                this.SaveStateValue("AddAccess", nAddAccess);
                this.SaveStateValue("UpdAccess", nUpdAccess);
                this.SaveStateValue("DelAccess", nDelAccess);
                if (this.GetStateValue("handlerName") == null)
                {
                    this.SaveStateValue("handlerName", string.Empty);
                }
            }
            catch (System.Exception e)
            {
                return new Result(0L, ResultSeverity.Error, e.Message, e);
            }

            return res;
        }

        /// <summary>
        /// Turns handlerKey into its display name before delegating. A failed lookup does not stop
        /// the popup from opening; its error result is merged with the result of the eight-argument
        /// InitView.
        /// </summary>
        public Result InitView(bool bUseTitle,
                                 string owner,
                                 string evtName,
                                 int handlerKey,
                                 int selectedIdent,
                                 string sPopupTitle,
                                 int nAddAccess,
                                 int nUpdAccess,
                                 int nDelAccess)
        {
            Result res;
            IEventHandler eventHandler = NewComponent("Welririx.Core.EventHandler") as IEventHandler;
            eventHandler.HandlerKey = handlerKey;
            res = eventHandler.LoadByKey();
            if (res.IsSuccess)
            {
                this.SaveStateValue("handlerName", eventHandler.HandlerDisplayName);
            }
            res += InitView(bUseTitle, owner, evtName, selectedIdent, sPopupTitle, nAddAccess, nUpdAccess, nDelAccess);
            return res;
        }

        /// <summary>
        /// The component must be registered under "WelririxEvent" before PopulateResultTable
        /// fetches it by that ID. The (int) casts on state assume InitView ran first; a missing
        /// value would make the unboxing cast throw.
        /// </summary>
        protected override Result InitialLoad()
        {

            IWelririxEvent _WelririxEvent = (IWelririxEvent)ServerApplication.NewComponent(
                "Welririx.Core.WelririxEvent", null, this.CurrentUser);
            CompList.Add(_WelririxEvent, "WelririxEvent");

            int selectedIdent = (int)this.GetStateValue("selIdent");

            // Fills the search box with the handler name saved by the nine-argument InitView, if
            // there is one.
            if (!string.IsNullOrEmpty(this.GetStateValue("handlerName") as string))
            {
                EditBox tbSearch = this.FindControl(this.GetDecoratedName("ebName")) as EditBox;

                if (tbSearch != null)
                {
                    tbSearch.Text = this.GetStateValue("handlerName") as string;
                }
            }

            Result res = PopulateResultTable();

            if (res.IsSuccess)
            {
                Grid grid = (Grid)this.FindControl("CalcGrid");
                grid.AddAccessID = (int)this.GetStateValue("AddAccess");
                grid.EditAccessID = (int)this.GetStateValue("UpdAccess");
                grid.DeleteAccessID = (int)this.GetStateValue("DelAccess");
            }

            return res;
        }

        /// <summary>
        /// LoadWelririxEvent both loads the event and fills wheres with its filters. Only a
        /// non-empty search text uses those filters, adding a Like match on the display name.
        /// Without search text, AssociatedEvents is loaded with no filter collection.
        /// </summary>
        private Result PopulateResultTable()
        {
            Result res = Result.Success;
            IWelririxEvent _WelririxEvent = (IWelririxEvent)CompList.GetByID("WelririxEvent");

            DBOperativeCollection wheres = new DBOperativeCollection();
            res += LoadWelririxEvent(ref _WelririxEvent, ref wheres);

            if (res.IsSuccess)
            {
                string tbSearch = (string)this.GetControlValue("ebName");

                if (!string.IsNullOrEmpty(tbSearch))
                {
                    wheres.Add(new IDOperativeByCommonID("Core", "EventHandler.HandlerDisplayName", ComparisonOperator.Like, tbSearch));
                    res = (_WelririxEvent.AssociatedEvents).Load(wheres);

                }
                else
                {
                    res = (_WelririxEvent.AssociatedEvents).Load();
                }
            }

            return res;
        }

        /// <summary>
        /// The default search just reloads the grid with the current search text.
        /// </summary>
        public override Result DefaultSearchRule()
        {
            return RefreshGrid();
        }

        /// <summary>
        /// RefreshGrid is the callback, so the grid reloads when the code editor returns.
        /// methodName is passed on to it.
        /// </summary>
        public Result OnEditCalculation(string methodName)
        {

            string owner = (string)this.GetStateValue("owner");
            string evtName = (string)this.GetStateValue("event");
            GridState gdState = (GridState)this.GetControlValue("CalcGrid");

            this.CallChildApplet("Welririx.EventMaintenance.CodeEventApplet", new UI.Web.Events.EventDelegate(this.RefreshGrid), owner, evtName, "component", "", methodName);

            return Result.Success;
        }

        public Result OnNewCalculation()
        {

            string owner = (string)this.GetStateValue("owner");
            string evtName = (string)this.GetStateValue("event");
            this.CallChildApplet("Welririx.EventMaintenance.CodeEventApplet", new UI.Web.Events.EventDelegate(this.RefreshGrid), owner, evtName, "component");

            return Result.Success;
        }

        /// <summary>
        /// CloseModalView returns two values, key then display name, which
        /// OnFormulaPopupAppletClose in EventTaskManagerApplet checks for. The selected key must
        /// parse as an int. With no selection, an Info result comes back and the popup stays open.
        /// </summary>
        public Result OnNavSelect()
        {

            GridState gdState = (GridState)this.GetControlValue("CalcGrid");
            if (gdState.SelectedKey != null)
            {
                int handlerKey = int.Parse(gdState.SelectedKey.ToString());

                string handlerDisplayName = gdState.SelectedRows[0].Cells["dispName"].Value.ToString();

                return this.CloseModalView(handlerKey, handlerDisplayName);
            }
            else
            {
                return new Result(0L, ResultSeverity.Info, "No formula was selected");

            }
        }

        /// <summary>
        /// Only the first deleted key is used. The handler is loaded first, and only if that works
        /// is the delete wrapped in a transaction. It is committed when both BeginTransaction and
        /// Delete succeed and rolled back otherwise.
        /// </summary>
        public Result OnDeleteCalculation()
        {

            GridState gdState = (GridState)this.GetControlValue("CalcGrid");
            int removedKey = int.Parse(gdState.DeletedKeys[0].ToString());
            IEventHandler evtHandler = (IEventHandler)
                ServerApplication.NewComponent("Welririx.Core.EventHandler", null, this.CurrentUser);
            evtHandler.HandlerKey = removedKey;
            Result res = evtHandler.Load();
            if (res.IsSuccess)
            {
                res += evtHandler.BeginTransaction();
                res += evtHandler.Delete();
                if (res.IsSuccess)
                {
                    evtHandler.CommitTransaction();
                }
                else
                {
                    evtHandler.RollBackTransaction();
                }
            }

            return res;

        }

        /// <summary>
        /// The family and business object names come from the owner moniker through Moniker. The
        /// EventKey filter is added after iHEvent.Load because the key is known only once the event
        /// is loaded, and it is added even if that load failed.
        /// </summary>
        private Result LoadWelririxEvent(ref IWelririxEvent iHEvent,
                                        ref DBOperativeCollection wheres)
        {
            Result res;

            string owner = (string)this.GetStateValue("owner");
            string evtName = (string)this.GetStateValue("event");

            wheres.Add(new IDOperativeByCommonID("Core", "EventHandler.Event.ProductFamilyName",
                             ComparisonOperator.Equal, Moniker.GetFamilyName(owner)));
            iHEvent.ProductFamilyName = Moniker.GetFamilyName(owner);
            wheres.Add(new IDOperativeByCommonID("Core", "EventHandler.Event.BusinessObjectName",
                             ComparisonOperator.Equal, Moniker.GetCompName(owner)));
            iHEvent.BusinessObjectName = Moniker.GetCompName(owner);
            wheres.Add(new IDOperativeByCommonID("Core", "EventHandler.Event.Name",
                             ComparisonOperator.Equal, evtName));
            iHEvent.Name = evtName;

            res = iHEvent.Load();
            wheres.Add(new IDOperativeByCommonID("Core", "EventHandler.Event.EventKey",
                            ComparisonOperator.Equal, iHEvent.EventKey));
            return res;
        }

        /// <summary>
        /// Takes params object[] to fit the EventDelegate callback given to CodeEventApplet. The
        /// grid state is refreshed only when repopulating succeeded.
        /// </summary>
        public Result RefreshGrid(params object[] parms)
        {
            Result res = PopulateResultTable();

            if (res.IsSuccess)
            {
                GridState gdState = (GridState)this.GetControlValue("CalcGrid");
                gdState.Refresh(true);

            }

            return res;

        }

        public void OnSavePopupSelectionToState(GridState oGridState)
        {

            string handlerKey = "";
            string handlerName = "";
            if (oGridState != null && oGridState.SelectedKey != null)
            {
                if (!handlerKey.Equals(null))
                {
                    handlerKey = int.Parse(oGridState.SelectedKey.ToString()).ToString();
                    handlerName = oGridState.SelectedRows[0].Cells["dispName"].Value.ToString();

                }
            }
        }
    }
}

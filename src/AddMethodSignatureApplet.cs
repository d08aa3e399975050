/*
 * Hosts MethodSignature.aspx and saves a new event definition from it. SetDefaultValues registers
 * one WelririxEvent component in CompList under the WelririxEvent key. OnMethodSignatureSave takes
 * that component, checks that no event with the same family, business object and name exists, adds
 * it and closes the view.
 */
using System;

using Welririx.Core;
using Welririx.Core.Business;
using Welririx.UI.Web;

namespace Welririx.EventMaintenance
{
    public class AddMethodSignatureApplet : VisualApplet
    {
        /// <summary>
        /// This key is shared by SetDefaultValues and OnMethodSignatureSave to store and find the
        /// event component in CompList.
        /// </summary>
        private const string m_WelririxEvent = "WelririxEvent";

        public AddMethodSignatureApplet()
        {

        }

        protected override string PageUrl
        {
            get
            {
                return this.PagePath + "/MethodSignature.aspx";
            }
        }

        protected override void CleanUpStateSettings()
        {
            base.CleanUpStateSettings();
        }

        /// <summary>
        /// Sets the default values for all the components
        /// associated with this applet, and is part of
        /// the applet load process.
        /// </summary>
        /// <returns>The result of the operation.</returns>
        protected override Result SetDefaultValues()
        {
            Result result = Result.Success;

            result = base.SetDefaultValues();

            // The component is created only when the base defaults succeed and none is registered
            // yet, so later calls keep the existing one.
            if (result.IsSuccess && this.CompList.GetByID(m_WelririxEvent) == null)
            {
                IWelririxEvent welririxEvent;
                welririxEvent = (IWelririxEvent)NewComponent("Welririx.Core.WelririxEvent");

                if (welririxEvent != null)
                {
                    this.CompList.Add(welririxEvent, m_WelririxEvent);

                }
            }

            return result;
        }

        public override Result InitView()
        {
            Result result = Result.Success;
            result = SetViewPage(this.PageUrl);
            
            return result;
        }

        /// <summary>
        /// Returns Success without saving anything when ValidatePageControls fails.
        /// </summary>
        public Result OnMethodSignatureSave()
        {
            Result result = Result.Success;

            IWelririxEvent welririxEvent = CompList.GetByID(m_WelririxEvent) as IWelririxEvent;

            // Data has validated, now store in database
            if (ValidatePageControls())
            {
                String action = (string)this.GetStateValue("CurrentAction");

                IWelririxEvent existingEvent = (IWelririxEvent)NewComponent("Welririx.Core.WelririxEvent");
                if (existingEvent != null)
                {
                    existingEvent.ProductFamilyName = welririxEvent.ProductFamilyName;
                    existingEvent.BusinessObjectName = welririxEvent.BusinessObjectName;
                    existingEvent.Name = welririxEvent.Name;

                    // Looks up an event with the new event's three key values. Any outcome other
                    // than no-data-found, a load error included, is treated as a duplicate: the
                    // DuplicateSignature message is shown and the method returns.
                    result = existingEvent.LoadByID();
                    if (!result.IsNoDataFound)
                    {
                        result = this.OpenMessageBox(this.LoadLocalString("DuplicateSignature"));
                        return result;
                    }
                }

                // Error checking done start adding items to collection
                if (result.IsSuccess)
                {
                    if  (result.IsSuccess)
                    {
                        try
                        {
                            // The view closes only after a successful Add. An exception is shown
                            // in an error box and the view stays open.
                            result = welririxEvent.Add();
                            if (result.IsSuccess)
                            {
                                result = this.CloseView(true);
                            }
                        }
                        catch ( Exception Ex )
                        {
                            this.OpenErrorBox(Ex);
                        }
                    }
                }
            }
            return result;
        }
    }
}

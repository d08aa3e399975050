/*
 * Configures a formula-driven task: the user picks an event handler through the FormulaPopupApplet
 * popup and fills typed parameter edit boxes, and the result becomes a FormulaTaskCondition. The
 * form shows the handler's display name in the decorated "formulaKey" control, while the task
 * configuration string is the handler's integer key. HandlerKey and HandlerDisplayName convert
 * between the two with a lookup each time. A job passed to the five-argument InitViewEx is kept in
 * view state and unpacked into the controls on InitialLoad. GetCondition reads the controls back
 * into a new condition.
 */
using System;

using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.UI.Web;
using Welririx.UI.Web.Controls;


namespace Welririx.EventMaintenance
{
    
    public class EventTaskManagerApplet : ContainedVisualApplet, ICalendarBasedTaskApplet, ITaskApplet
    {
        private string ascxPage = "EventTaskManager.ascx";
        private IJob _job;
        /// <summary>
        /// Each index pairs a control ID with a FormulaTaskCondition field: 0 to 4 strings, 5 to 7
        /// ints, 8 and 9 dates, 10 and 11 doubles. InitialLoad and GetCondition both rely on this
        /// order.
        /// </summary>
        private string[] jobIds = new string[] { "FirstString", "SecondString", "ThirdString", "FourthString", "FifthString", 
                                      "FirstInt", "SecondInt", "ThirdInt", "FirstDate", "SecondDate", "FirstDouble", "SecondDouble" };
        /// <summary>
        /// Example: for a handler with key 42 shown as "Fee", getting TaskConfig looks up "Fee" and
        /// returns "42". Setting it to "42" looks up the key and shows "Fee". Setting an empty
        /// value leaves the control unchanged, and a non-numeric value makes int.Parse throw.
        /// </summary>
        public string TaskConfig
        {
            get
            {
                string cfg = string.Empty;
                if(!String.IsNullOrEmpty(ControlValues[ControlDecorator + "formulaKey"] as string))
                {
                    cfg = HandlerKey(ControlValues[ControlDecorator + "formulaKey"].ToString()).ToString();
                }
                return cfg;
            }
            set
            {
                if(!string.IsNullOrEmpty(value))
                {
                    SetControlValue(ControlDecorator + "formulaKey", HandlerDisplayName(int.Parse(value)));
                }
            }
        }

        public string TaskConfigPageName { get { return ascxPage; } }

        protected override string PageUrl
        {
            get
            {
                return PagePath + "/" + ascxPage;
            }
        }

        /// <summary>
        /// Base initialization runs first, and the configuration is applied only if that succeeded
        /// and a config string was given.
        /// </summary>
        public Result InitViewEx(object p_Key, string p_Id, string p_sConfig)
        {
            Result res = Result.Success;
            if(res.IsSuccess)
            {
                res += base.InitViewEx(p_Key, p_Id);
            }
            if(res.IsSuccess && p_sConfig != null)
            {
                this.TaskConfig = p_sConfig;
            }
            return res;
        }

        public Result InitViewEx(object p_Key, string p_Id, string p_sConfig, int taskKey)
        {
            return InitViewEx(p_Key, p_Id, p_sConfig);
        }

        /// <summary>
        /// Unlike the three-argument form, this applies the configuration before base.InitViewEx
        /// and regardless of its outcome. The job is stored under "job" for InitialLoad to pick up.
        /// </summary>
        public Result InitViewEx(object p_Key, string p_Id, string p_sConfig, int taskKey, object oJob)
        {
            Result res = Result.Success;
            if(p_sConfig != null)
            {
                this.TaskConfig = Converter.CastToString(p_sConfig);
            }
            if(oJob != null)
            {
                this.SaveStateValue("job", oJob);
            }
            if(res.IsSuccess)
            {
                res += base.InitViewEx(p_Key, p_Id);
            }
            return res;
        }

        /// <summary>
        /// The condition's EventKey becomes a display name again, and each field goes into the edit
        /// box named at the same jobIds index. The state entry is then cleared, so the job is
        /// unpacked only on the first load.
        /// </summary>
        protected override Result InitialLoad()
        {
            IJob job = this.GetStateValue("job") as IJob;

            if(job != null)
            {
                ObjectConditionBuilder<FormulaTaskCondition> builder = new ObjectConditionBuilder<FormulaTaskCondition>();
                FormulaTaskCondition fnCond = job.Conditions.GetCondition<FormulaTaskCondition>(builder);
                SetControlValue(ControlDecorator + "formulaKey", HandlerDisplayName(fnCond.EventKey));
                SetAgencyValueForControl(jobIds[0], fnCond.FirstString);
                SetAgencyValueForControl(jobIds[1], fnCond.SecondString);
                SetAgencyValueForControl(jobIds[2], fnCond.ThirdString);
                SetAgencyValueForControl(jobIds[3], fnCond.FourthString);
                SetAgencyValueForControl(jobIds[4], fnCond.FifthString);
                SetAgencyValueForControl(jobIds[5], fnCond.FirstInt);
                SetAgencyValueForControl(jobIds[6], fnCond.SecondInt);
                SetAgencyValueForControl(jobIds[7], fnCond.ThirdInt);
                SetAgencyValueForControl(jobIds[8], fnCond.FirstDate);
                SetAgencyValueForControl(jobIds[9], fnCond.SecondDate);
                SetAgencyValueForControl(jobIds[10], fnCond.FirstDouble);
                SetAgencyValueForControl(jobIds[11], fnCond.SecondDouble);
                this.ClearStateValue("job");
            }
            return base.InitialLoad();
        }

        /// <summary>
        /// A missing edit box is skipped silently, and a found one is made visible before it gets
        /// its value.
        /// </summary>
        private void SetAgencyValueForControl(string id, object value)
        {
            EditBox EBValue = this.FindControl<EditBox>(id);

            if(EBValue != null)
            {
                EBValue.Visible = true;
                EBValue.Value = value;
            }
        }

        /// <summary>
        /// When a formula is already chosen, its key is passed as an extra argument. That matches
        /// the nine-argument FormulaPopupApplet.InitView, which preloads the handler's name;
        /// otherwise the eight-argument order is used.
        /// </summary>
        public Result OnAddFormula()
        {
            Welririx.UI.Web.Events.EventDelegate ebd = new Welririx.UI.Web.Events.EventDelegate(OnFormulaPopupAppletClose);
            Result res = Result.Success;
            int hkey = 0;
            if(!String.IsNullOrEmpty((string)ControlValues[ControlDecorator + "formulaKey"]))
            {
                hkey = HandlerKey((string)ControlValues[ControlDecorator + "formulaKey"]);
            }
            if(hkey != 0)
            {
                res = CallChildApplet("Welririx.EventMaintenance.FormulaPopupApplet",
                                                    ebd,
                                                    true,
                                                    "Welririx.Core.BatchProcessing.Task",
                                                    "CustomTask",
                                                    hkey,
                                                    0,
                                                    "Select a formula",
                                                    0,
                                                    0,
                                                    0);
            }
            else
            {
                res = CallChildApplet("Welririx.EventMaintenance.FormulaPopupApplet",
                                     ebd,
                                     true,
                                     "Welririx.Core.BatchProcessing.Task",
                                     "CustomTask",
                                     0,
                                     "Select a formula",
                                     0,
                                     0,
                                     0);
            }
            return res;
        }

        /// <summary>
        /// The popup closes with the handler key and display name, so two values mean a selection
        /// and vals[0] must be a boxed int. Any other count leaves the chosen formula as it was.
        /// </summary>
        public Result OnFormulaPopupAppletClose(params object[] vals)
        {
            Result res = Result.Success;
            if(vals.Length == 2)
            {
                SetControlValue(ControlDecorator + "formulaKey", HandlerDisplayName((int)vals[0]));
            }
            return res;
        }

        /// <summary>
        /// If loading the handler by key fails, this throws ResultException rather than returning
        /// an empty name.
        /// </summary>
        private string HandlerDisplayName(int handlerKey)
        {
            string name = string.Empty;
            IEventHandler eventHandler = NewComponent("Welririx.Core.EventHandler") as IEventHandler;
            eventHandler.HandlerKey = handlerKey;
            Result res = eventHandler.LoadByKey();
            if(res.IsSuccess)
            {
                name = eventHandler.HandlerDisplayName;
            }
            else
            {
                throw new ResultException(res);
            }
            return name;
        }

        /// <summary>
        /// Display names are matched exactly, and the first loaded handler wins when several share
        /// a name. A failed load or no match throws ResultException.
        /// </summary>
        private int HandlerKey(string displayName)
        {
            int key = 0;
            IEventHandlerCollection eventHandlers = NewComponent("Welririx.Core.EventHandlerCollection") as IEventHandlerCollection;
            Welririx.Core.Data.DBOperativeCollection wheres = new Welririx.Core.Data.DBOperativeCollection();
            wheres.Add(new Welririx.Core.Data.IDOperativeByCommonID("Core", "EventHandler.HandlerDisplayName", Welririx.Core.Data.ComparisonOperator.Equal, displayName));

            Result res = eventHandlers.Load(wheres);
            if(res.IsSuccess && eventHandlers.List.Count > 0)
            {
                key = ((IEventHandler)eventHandlers[0]).HandlerKey;
            }
            else
            {
                throw new ResultException(res);
            }
            return key;
        }



        /// <summary>
        /// Fields whose control has no value keep the defaults of a new FormulaTaskCondition, and
        /// EventKey is left unset when no formula is chosen.
        /// </summary>
        public Result GetCondition(int scheduleKey, out object condition)
        {
            FormulaTaskCondition cond = new FormulaTaskCondition();

            if(!String.IsNullOrEmpty(ControlValues[ControlDecorator + "formulaKey"] as string))
            {
                cond.EventKey = HandlerKey(ControlValues[ControlDecorator + "formulaKey"].ToString());
            }
            SetCondition<string>(ref cond.FirstString, jobIds[0]);
            SetCondition<string>(ref cond.SecondString, jobIds[1]);
            SetCondition<string>(ref cond.ThirdString, jobIds[2]);
            SetCondition<string>(ref cond.FourthString, jobIds[3]);
            SetCondition<string>(ref cond.FifthString, jobIds[4]);
            SetCondition<int>(ref cond.FirstInt, jobIds[5]);
            SetCondition<int>(ref cond.SecondInt, jobIds[6]);
            SetCondition<int>(ref cond.ThirdInt, jobIds[7]);
            SetCondition<DateTime>(ref cond.FirstDate, jobIds[8]);
            SetCondition<DateTime>(ref cond.SecondDate, jobIds[9]);
            SetCondition<double>(ref cond.FirstDouble, jobIds[10]);
            SetCondition<double>(ref cond.SecondDouble, jobIds[11]);
            condition = cond;

            return Result.Success;
        }

        /// <summary>
        /// The cast is an unboxing or reference cast, not a conversion, so the control value must
        /// already be of type T. For example, the string "5" for an int field throws
        /// InvalidCastException.
        /// </summary>
        private void SetCondition<T>(ref T condition, string id)
        {
            object value = ControlValues[ControlDecorator + id];
            if(value != null)
            {
                condition = (T)value;
            }
        }
    }
}

/*
 * Runs a modal formula editor in which users write VB formula code for business-object events or
 * page loaders, check it by compiling it in memory, and save it into event-handler metadata and a
 * rebuilt agency assembly. An InitView overload stores the owner moniker, event name, target kind,
 * handler key and formula name in applet state, and InitialLoad, the compile buttons and tree
 * expansion read them back through GetSavedValues before acting. The method tree is built from the
 * parsed event signature. Its Properties and Methods nodes carry ids that encode a type and a
 * variable name, so AddChildren can expand them on demand and InsertCode can paste ':AddOK:' text
 * into the editor. Saving runs InMemoryCompileCode first, which also prepares the CodeDOM
 * generator and compiler that BuildEntireDll later reuses. SaveUserMethodAndRebuildDLL then writes
 * the handler in a transaction, compiles every handler sharing the same DLL into a new numbered
 * file, and raises their versions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.VisualBasic;

using Welririx.Core;
using Welririx.Core.Attributes;
using Welririx.Core.Business;
using Welririx.Core.CXD;
using Welririx.Core.Data;
using Welririx.MetaData;
using Welririx.UI.Web;
using Welririx.UI.Web.Controls;
using Welririx.UI.Web.Events;
using Welririx.Core.ConfigurationNew.Derived.Welririx8;
using Welririx.Core.Snippets;
using AgencyUtils = Welririx.Core.AgencyUtils;

namespace Welririx.EventMaintenance
{
    public class CodeEventApplet : ChildVisualApplet
    {
        /// <summary>
        /// Both the generator and the compiler come from the VBCodeProvider that PrepareCodeDom
        /// creates. BuildEntireDll uses them without preparing them itself, so InMemoryCompileCode,
        /// which calls PrepareCodeDom, must run earlier in the same request; OnSaveButton calls
        /// them in that order.
        /// </summary>
        private ICodeGenerator					m_codeGen;
        private ICodeCompiler					m_codeCompiler;
        /// <summary>
        /// Namespace and class that InMemoryCompileCode rebuilds on every call to hold its single
        /// test method. BuildEntireDll does not use them; it builds its own compile unit through
        /// AddToCodeDom.
        /// </summary>
        private CodeNamespace					m_codeNS;
        private CodeTypeDeclaration				m_codeType;
        /// <summary>
        /// Formatting options for the generated VB source: tab indents and C bracing.
        /// PrepareCodeDom creates them once per applet instance, and both the test compile and the
        /// full build reuse them.
        /// </summary>
        private CodeGeneratorOptions			m_oCodeGenOptions;
        /// <summary>
        /// Method-name prefix, set only as a side effect of GetCSEventSignature. For default events
        /// it holds the two-letter DefaultPrefix code; otherwise it holds the event record's
        /// DefaultMethodPrefix, which may be null or empty. It is not kept in state, so it is valid
        /// only after GetCSEventSignature has run in the current request.
        /// </summary>
        private string                          m_methodPrefix;

        /// <summary>
        /// Owner moniker of the business object. Moniker.GetFamilyName and GetCompName split it to
        /// find event records, to name the generated namespace and to build the assembly file name.
        /// </summary>
        private string							m_owner;
        /// <summary>
        /// Event name the formula handles. For page loaders, the page file name is derived from it
        /// by dropping its last seven characters and appending .aspx.
        /// </summary>
        private string							m_event;

        //This is a critical variable that helps us know what the initial modals were
        //that loaded this applet. MdBusinessObjectParameters and UICaseEnforcement
        //have very different inital load parameters and need to be handled differently.
        private CodeTarget                      m_codeTarget;

        /// <summary>
        /// True when a new handler is being written and false when InitView was given an existing
        /// handler key. It is saved to state and restored from it along with the other settings.
        /// </summary>
        private bool							m_doIncrement;

        /// <summary>
        /// Business-object class name. For page loaders, the signature and the help text build the
        /// interface name and the variable name from its last dotted segment.
        /// </summary>
        private string							m_busObjClass;
        /// <summary>
        /// Key of the handler being edited, or zero for a new formula. It also becomes the numeric
        /// suffix of the generated method name, e.g. prefix BA with key 57 gives BA57.
        /// </summary>
        private int								m_existHandlerKey;
        /// <summary>
        /// Colon-separated list of product family names whose assemblies the formula references,
        /// e.g. "FamA:FamB:". Before compiling, each non-empty entry is turned into an assembly
        /// file name through AgencyConfig.
        /// </summary>
        private string							m_extraDLLs;
        /// <summary>
        /// Formula name used to prefill Ctrl_DisplayName. An empty value leaves the field as
        /// loaded.
        /// </summary>
        private string							m_formulaName = "";
        /// <summary>
        /// When false, InitialLoad disables the display-name field so the formula name cannot be
        /// edited.
        /// </summary>
        private bool							m_formulaNameEnabled = true;                

        public CodeEventApplet() 
        {
        }

        /// <summary>
        /// Page hosted in the modal window that the InitView overloads open.
        /// </summary>
        protected override string PageUrl { get { return PagePath + "/CodeEvent.aspx"; } }

        /// <summary>
        /// Removes the state entries listed below, which the InitView overloads write, so that the
        /// next opening of the editor starts without the previous formula's values.
        /// </summary>
        protected override void CleanUpStateSettings()
        {
            base.CleanUpStateSettings();

            ClearStateValue("formulaName");
            ClearStateValue("formulaNameEnabled");
            ClearStateValue("owner");
            ClearStateValue("event");
            ClearStateValue("doIncrement");
            ClearStateValue("codeTarget");
            ClearStateValue("existId");
            ClearStateValue("boClass");
            ClearStateValue("extraDLLs");
            ClearStateValue("displayName");
            ClearStateValue("existingCode");
            ClearStateValue("existingComment");
       }

        /// <summary>
        /// Opens the editor window but records no owner, event or target. InitialLoad reads those
        /// from state, and only the overloads below write them.
        /// </summary>
        public override Result InitView()
        {
            Result result = Result.Success;

            //added to make the applet load as a Modal Window
            OpenModalWindow(PageUrl, 930, 636, "Formula Editor");

            return result;
        }

        /// <summary>
        /// Opens the editor for a new formula with a preset name. The name and the enabled flag are
        /// saved after calling the three-argument overload, because that overload resets both to
        /// blank and true.
        /// </summary>
        public Result InitView(string caller, string eventToHandle, string target, string formulaName, bool formulaNameEnabled)
        {
            Result result = Result.Success;

            result = InitView(caller, eventToHandle, target);
            SaveStateValue("formulaName", formulaName);
            SaveStateValue("formulaNameEnabled", formulaNameEnabled);

            return result;
        }

        /// <summary>
        /// Edit form that also decides whether the name field is editable. The flag is saved after
        /// the five-argument overload returns, because the three-argument overload it chains to
        /// writes true.
        /// </summary>
        public Result InitView(string caller, string eventToHandle, string target, string busObjClass,
            string existingHandlerId, bool formulaNameEnabled)
        {
            Result result = Result.Success;

            //the class name string (and it might be blank, which is fine)
            //you must send in the busObjClass and existing HandlerID in final for a pop up to work.
            result = InitView(caller,eventToHandle,target,busObjClass,existingHandlerId);
            SaveStateValue("formulaNameEnabled", formulaNameEnabled);

            return result;
        }

        /// <summary>
        /// Base overload that every other InitView form calls first. It opens the modal window,
        /// classifies the target, and writes a full set of default state values so that
        /// GetSavedValues finds each key even when no existing formula is being edited.
        /// </summary>
        public Result InitView(string caller, string eventToHandle, string target)
        {
            Result result = Result.Success;

            //added to make the applet load as a Modal Window
            OpenModalWindow(PageUrl, 930, 636, "Formula Editor");

            m_owner = caller;
            m_event = eventToHandle;
            m_doIncrement = true;

            // The target is matched case-insensitively. "PageLoader" and "Component" select those
            // modes; anything else, including an empty string, means Applet. A null target throws
            // on ToLower.
            switch(target.ToLower())
            {
                case "pageloader":
                    m_codeTarget = CodeTarget.PageLoader;
                    break;
				case "component":
					m_codeTarget = CodeTarget.Component;
					break;
                default:
                    m_codeTarget = CodeTarget.Applet;
                    break;
            }

            // The fields are copied into state because later requests, such as InitialLoad and the
            // button events, restore them through GetSavedValues.
            SaveStateValue("owner",			m_owner);
            SaveStateValue("event",			m_event);
            SaveStateValue("doIncrement",	m_doIncrement);
            SaveStateValue("codeTarget",	m_codeTarget);

            //This needs to be initialized no-matter what otherwise a bad formula save can STILL result in caching the bad value!
            SaveStateValue("existId", 0);

            //These just need to be defined to be blank all the time, we just don't mess with them for MdBusOParameters (original)
            SaveStateValue("boClass", "");
            // Blank defaults make every key present for GetSavedValues. The edit-form overload
            // later overwrites boClass, and extraDLLs is overwritten when an existing handler is
            // loaded.
            SaveStateValue("extraDLLs", "");
            SaveStateValue("formulaName", "");
            SaveStateValue("formulaNameEnabled", true);

            return result;
        }

        /// <summary>
        /// Edit form: opens the editor on an existing handler. An empty busObjClass is accepted.
        /// existingHandlerId must parse as an integer, and "0" means that no handler is loaded for
        /// component and applet targets.
        /// </summary>
        public Result InitView(string caller, string eventToHandle, string target, string busObjClass, string existingHandlerId)
        {
            Result result = InitView(caller, eventToHandle, target);
            if (result.IsSuccess)
            {
                // int.Parse throws on text that is not an integer, such as an empty string, so
                // callers pass "0" for a new formula.
                m_existHandlerKey = int.Parse(existingHandlerId);
                SaveStateValue("existId", m_existHandlerKey);

                m_busObjClass = busObjClass;
                SaveStateValue("boClass", m_busObjClass);

                // An existing handler is being edited, so the increment flag that the base
                // overload set to true is turned off and saved again.
                m_doIncrement = false;
                SaveStateValue("doIncrement", m_doIncrement);

                // Page-loader events are found by family, component, the fixed event name
                // PageLoader and the page file name. Their handler is then loaded by key without
                // checking the key for zero.
                if (m_codeTarget == CodeTarget.PageLoader)
                {
                    if (result.IsSuccess)
                    {
                        IWelririxEvent targetEvt = (IWelririxEvent)ServerApplication.NewComponent("Welririx.Core.WelririxEvent", null, this.CurrentUser);
                        targetEvt.ProductFamilyName = Moniker.GetFamilyName(m_owner);
                        targetEvt.BusinessObjectName = Moniker.GetCompName(m_owner);
                        targetEvt.Name = "PageLoader";
                        // The page file name is the event name without its last seven characters,
                        // plus .aspx. An event name shorter than seven characters makes Substring
                        // throw.
                        targetEvt.PageName = m_event.Substring(0, m_event.Length - 7) + ".aspx";

                        result = targetEvt.Load();

                        // Continues only when the event row exists. A successful load that found
                        // nothing leaves the editor without existing code.
                        if (result.IsSuccess && result != Result.NoDataFound)
                        {
                            IEventHandler targetHandler = (IEventHandler)ServerApplication.NewComponent("Welririx.Core.EventHandler", null, this.CurrentUser);
                            targetHandler.HandlerKey = m_existHandlerKey;

                            // += folds the handler load into the event result, so a failed handler
                            // load makes the result fail and the state updates below are skipped.
                            result += targetHandler.Load();

                            if (result.IsSuccess)
                            {
                                // Each newline-then-carriage-return pair in the stored code is
                                // collapsed to a single carriage return before the code is put in
                                // state for InitialLoad.
                                string existingCode = targetHandler.SourceCode.Replace("\n\r", "\r");

                                // InitialLoad consumes these three values and copies them into the
                                // display-name, code and comment controls.
                                SaveStateValue("displayName", targetHandler.HandlerDisplayName);
                                SaveStateValue("existingCode", existingCode);
                                SaveStateValue("existingComment", targetHandler.Comments);

                                // The EventHandler setter caches the loaded handler in state under
                                // eventHandler, where the References tab reads and edits its extra
                                // DLL list.
                                this.EventHandler = targetHandler;
                            }
                        }
                    }
                }
                else
                {
                    // For component and applet targets a zero key means a new formula. Nothing is
                    // loaded, and the blank defaults from the base overload stay in place.
                    if (m_existHandlerKey != 0)
                    {
                        IEventHandler targetHandler = (IEventHandler)ServerApplication.NewComponent("Welririx.Core.EventHandler", null, this.CurrentUser);
                        targetHandler.HandlerKey = m_existHandlerKey;

                        result += targetHandler.Load();

                        if (result.IsSuccess && result != Result.NoDataFound)
                        {
                            string existingCode = targetHandler.SourceCode.Replace("\n\r", "\r");

                            SaveStateValue("displayName", targetHandler.HandlerDisplayName);
                            SaveStateValue("existingCode", existingCode);
                            SaveStateValue("existingComment", targetHandler.Comments);
                            // This branch also restores the handler's extra DLL list, so compiling
                            // an existing formula references the same families it was saved with.
                            SaveStateValue("extraDLLs", targetHandler.ExtraDLLsToInclude);
                            SaveStateValue("eventHandler", targetHandler);

                            EventHandler = targetHandler;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Exact, case-sensitive match against fourteen built-in business-object event names, e.g.
        /// "BeforeAdd" is true and "beforeadd" is false. A default event gets a signature built
        /// from the owner name and a two-letter method prefix. InMemoryCompileCode also uses this
        /// test to choose the formulas class name for agency owners.
        /// </summary>
        public bool IsDefaultEvent(string @event)
        {

            bool retVal = false;
            if (@event == "BeforeAdd" || @event == "AfterAdd" || @event == "BeforeUpdate" ||
                     @event == "AfterUpdate" || @event == "BeforeDelete" || @event == "AfterLoad" ||
                     @event == "AfterAddCommitted"  || @event == "AfterUpdateCommitted" ||                    
                     @event == "AfterSync" ||
                     @event == "BeforeMessageExported" || @event == "AfterMessageExported" || @event == "AfterMessageImported" ||
                     @event == "BeforeMap" || @event == "AfterMap"
                     )
                    retVal = true;
            return retVal;
        }

        /// <summary>
        /// Handler being edited, cached in state across requests. When the cache is empty, the
        /// getter creates a handler with m_existHandlerKey, loads it, asserts the load result and
        /// caches it. It therefore depends on InitView or GetSavedValues having set the key in the
        /// current request.
        /// </summary>
        private IEventHandler EventHandler
        {
            get
            {
                IEventHandler eventHandler = this.GetStateValue("eventHandler") as IEventHandler;
                if (eventHandler == null)
                {
                    eventHandler = ServerApplication.NewComponent<IEventHandler>(this.CurrentUser);
                    eventHandler.HandlerKey = m_existHandlerKey;
                    eventHandler.Load().Assert();
                    SaveStateValue("eventHandler", eventHandler);
                }
                return eventHandler;
            }
            set
            {
               SaveStateValue("eventHandler", value);
            }
        }

        /// <summary>
        /// Two-letter method-name prefix for each of the fourteen default events, e.g.
        /// AfterUpdateCommitted gives UC, so handler 57 becomes UC57. Any other name, or a default
        /// name in another case, returns an empty string.
        /// </summary>
        public string DefaultPrefix(string evtName)
        {
            string prefix = "";

            switch (evtName)
            {
                case "BeforeAdd":
                    prefix = "BA";
                    break;
                case "BeforeUpdate":
                    prefix = "BU";
                    break;
                case "AfterAdd":
                    prefix = "AA";
                    break;
                case "AfterUpdate":
                    prefix = "AU";
                    break;
                case "BeforeDelete":
                    prefix = "BD";
                    break;
                case "AfterLoad":
                    prefix = "AL";
                    break;
                case "AfterSync":
                    prefix = "AS";
                    break;
                case "AfterAddCommitted":
                    prefix = "AC";
                    break;
                case "AfterUpdateCommitted":
                    prefix = "UC";
                    break;
                case "BeforeMessageExported":
                    prefix = "BE";
                    break;
                case "AfterMessageExported":
                    prefix = "AE";
                    break;
                case "AfterMessageImported":
                    prefix = "AI";
                    break;
                case "BeforeMap":
                    prefix = "BM";
                    break;
                case "AfterMap":
                    prefix = "AM";
                    break;
                default:
                    break;
            }
            return prefix;
        }

        /// <summary>
        /// Button handler that closes the modal editor without saving anything.
        /// </summary>
        public Result OnCloseCodeWindow()
        {
            return CloseModalView();
        }

        /// <summary>
        /// Runs the base defaults, empties CompList, then runs the base defaults a second time.
        /// Each later step runs only while the result is still successful.
        /// </summary>
        protected override Result SetDefaultValues()
        {
            Result result = Result.Success;

            result = base.SetDefaultValues();
            if (result.IsSuccess)
                CompList.Clear();

            if (result.IsSuccess)
                result = base.SetDefaultValues();
            return result;
        }

        /// <summary>
        /// Only the base settings are restored here. This applet's own values are read on demand
        /// through GetSavedValues.
        /// </summary>
        protected override Result RetrieveStateSettings()
        {
            Result result = base.RetrieveStateSettings();


            return result;
        }

        //move to grab the state values
        private void GetSavedValues()
        {
            // The casts unbox directly, so every key must already be in state. The three-argument
            // InitView writes each of them, including the formula name and its enabled flag.
            m_existHandlerKey	= (int)			GetStateValue("existId");
            m_busObjClass		= (string)		GetStateValue("boClass");
            m_owner				= (string)		GetStateValue("owner");
            m_event				= (string)		GetStateValue("event");
            m_doIncrement		= (bool)		GetStateValue("doIncrement");
            m_codeTarget        = (CodeTarget)  GetStateValue("codeTarget");
            m_extraDLLs			= (string)		GetStateValue("extraDLLs");

            m_formulaName       = (string)GetStateValue("formulaName");
            m_formulaNameEnabled = (bool)GetStateValue("formulaNameEnabled");
        }

        protected override void SaveStateSettings(bool final)
        {
            base.SaveStateSettings(final);
        }

        /// <summary>
        /// Builds the editor on first display. It restores state, prepares the CodeDOM tools, loads
        /// the four tab controls, and fills the code, comment, display-name and help fields. It
        /// then builds the method and snippet trees and applies the preset formula name and its
        /// enabled flag.
        /// </summary>
        protected override Result InitialLoad()
        {
            GetSavedValues();

            PrepareCodingAreas();

            CodeEvent page = this.Page as CodeEvent;
            // Page-loader formulas hide the display-name area.
            if (m_codeTarget == CodeTarget.PageLoader)
                page.DisplayNameEditArea.Visible = false;            
            // The formula tab must be loaded before PrepareMethodTree and AddCodeSnippetNodes run,
            // because both cast its content to FormulaCtrl to reach the method tree.
            page.FormulaPage.LoadContent(this.PagePath + "/FormulaCtrl.ascx");
            page.ErrorTabPage.LoadContent(this.PagePath + "/ErrorCtrl.ascx");
            page.CommentPage.LoadContent(this.PagePath + "/CommentCtrl.ascx");
            page.InfoPage.LoadContent(this.PagePath + "/InfoCtrl.ascx");

            string displayName = (string)GetStateValue("displayName");
            // displayName and existingCode come from the edit form of InitView. They are cleared
            // once applied, so they fill the controls only the first time.
            if (displayName != null)
            {
                ClearStateValue("displayName");
                SetControlValue("Ctrl_DisplayName", displayName);
            }

            string existingCode = (string)GetStateValue("existingCode");
            if (existingCode != null)
            {
                string existingComment = (string)GetStateValue("existingComment");

                ClearStateValue("existingCode");
                SetControlValue("Ctrl_Code", existingCode);
                SetControlValue("Ctrl_Comments", existingComment);
            }

            // Help text for the Info tab. GetWelririxComment builds it from the target kind and
            // the event record.
            SetControlValue("Ctrl_Info", GetWelririxComment());
            // Errors from the method tree are combined with the snippet-tree result and returned,
            // but the remaining UI setup still runs after a failure.
            Result result = PrepareMethodTree();
            result += AddCodeSnippetNodes();

			// Asks the page to focus the display-name area when it renders.
			page.AddCommand(new CmdSetFocus(page.DisplayNameEditArea.ClientID));
            // When the edit box is found as a control it is changed in place. Otherwise the
            // SetControl helpers change it by its control id.
            EditBox ctrl_DisplayName = (EditBox)FindControl("Ctrl_DisplayName");
            if (m_formulaName.Length > 0)
            {
                if (ctrl_DisplayName != null)
                {
                    ctrl_DisplayName.Text = m_formulaName;
                }
                else
                {
                    SetControlValueContaining("Ctrl_DisplayName", m_formulaName);
                }
            }
            if (!m_formulaNameEnabled)
            {
                if (ctrl_DisplayName != null)
                {
                    ctrl_DisplayName.Enabled = m_formulaNameEnabled;
                }
                else
                {
                    SetControlAttribute("Ctrl_DisplayName", "Enabled", "enabled", m_formulaNameEnabled);
                }
            }

            FindControl<EditBox>("Ctrl_Code");

            return result;
        }

        /// <summary>
        /// Adds a ServerApplication node whose Properties and Methods children are expanded on
        /// demand. Their labels show counts taken by reflecting over Core.dll. The child ids start
        /// with ":Core:" and name Welririx.Core.ServerApplication, which sends AddChildren into its
        /// ServerApplication branch when they are opened.
        /// </summary>
        private Result AddServerApplicationNode()
        {
            Result result = Result.Success;

            CodeEvent page = this.Page as CodeEvent;
            TabPage tabPage = page.FormulaPage;
            FormulaCtrl content = tabPage.Content as FormulaCtrl;
            TreeNodeWeb root = content.MethodTree.RootNode;
            Hashtable methodNamesHashtable = new Hashtable();

            TreeNodeWeb serverAppNode = new TreeNodeWeb("Welririx.Core.ServerApplication", "ServerApplication");
            serverAppNode.IconUrl = "none";
            serverAppNode.IsInitiallyExpanded = false;
            root.Children.Add(serverAppNode);

            // The type is taken from Core.dll, loaded by path from the server's bin folder.
            Assembly asm = Assembly.LoadFrom(ServerApplication.Path + "/bin/Core.dll");
            Type type = asm.GetType("Welririx.Core.ServerApplication");

            PropertyInfo[] prps = type.GetProperties();

            if (prps.Length > 0)
            {
                int propCount = 0;

                // A property counts when it is not hidden and at least one of its public accessors
                // is visible and static. A static property with a hidden setter still counts
                // through its getter.
                foreach (PropertyInfo pi in prps)
                {
                    if (HasFormulaInvisible(pi))
                        continue;

                    bool ok = false;
                    MethodInfo[] accessors = pi.GetAccessors(false);
                    foreach (MethodInfo accessor in accessors)
                    {
                        if (HasFormulaInvisible(accessor))
                            continue;

                        if (accessor.IsStatic == true)
                            ok = true;
                    }
                    if (ok)
                        propCount++;
                }

                TreeNodeWeb propNode = new TreeNodeWeb(":Core:Welririx.Core.ServerApplication:Props:", "Properties (" + propCount + ")");
                propNode.IsInitiallyExpanded = false;
                propNode.IsSortedByText = true;
                propNode.MightHaveChildren = true;
                serverAppNode.Children.Add(propNode);
            }

            MethodInfo[] mis = type.GetMethods();
            if (mis.Length > 0)
            {
                int methCount = 0;

                // Counts public static methods by distinct name and skips property accessors with
                // get_ or set_ prefixes. The hashtable stops overloads from being counted twice,
                // so three overloads of one name count once.
                foreach (MethodInfo mi in mis)
                {
                    if (HasFormulaInvisible(mi))
                        continue;

                    if (mi.IsPublic && mi.IsStatic && mi.Name.ToLower().StartsWith("get_") == false &&
                        mi.Name.ToLower().StartsWith("set_") == false && methodNamesHashtable.Contains(mi.Name) == false)
                    {
                        methodNamesHashtable.Add(mi.Name, mi);
                        methCount++;
                    }
                }
                TreeNodeWeb methodNode = new TreeNodeWeb(":Core:Welririx.Core.ServerApplication:Methods:", "Methods (" + methCount + ")");
                methodNode.IsInitiallyExpanded = false;
                methodNode.IsSortedByText = true;
                methodNode.MightHaveChildren = true;
                serverAppNode.Children.Add(methodNode);
                methodNamesHashtable.Clear();
            }

            return result;
        }

        /// <summary>
        /// Adds the Snippets root and lets SnippetTree fill it. When the owner contains a dot, the
        /// tree is limited to the owner's product family, e.g. owner "Welririx.Fam.Widget" gives
        /// family "Welririx.Fam".
        /// </summary>
        private Result AddCodeSnippetNodes()
        {
            Result result = Result.Success;

            CodeEvent page = this.Page as CodeEvent;
            TabPage tabPage = page.FormulaPage;
            FormulaCtrl content = tabPage.Content as FormulaCtrl;
            TreeNodeWeb root = content.MethodTree.RootNode;
            
            // SnippetTree posts page commands and creates components through delegates bound to
            // this applet's AddCommand and CreateComponent.
            SnippetTree tree = new SnippetTree(content.MethodTree.ID, new SnippetTree.AddPageCommand(AddCommand), new SnippetTree.CreateComponent(CreateComponent));
            TreeNodeWeb snippetNode = new TreeNodeWeb("SnippetTreeRootNode", "Snippets");
            snippetNode.IsInitiallyExpanded = false;
            snippetNode.IsSortedByText = true;
            snippetNode.MightHaveChildren = true;
            snippetNode.IconUrl = "none";
            root.Children.Add(snippetNode);
            if (m_owner == null)
                m_owner = (string)GetStateValue("owner");
            if (m_owner != null && m_owner.Contains("."))
                tree.ProductFamily = m_owner.Substring(0, m_owner.LastIndexOf("."));

            result = tree.CreateSnippetTree("", snippetNode.NodeId);            
            return result;
        }

        /// <summary>
        /// Delegate target that lets SnippetTree create components by moniker in this applet's
        /// context.
        /// </summary>
        public IComponent CreateComponent(string moniker)
        {
            return NewComponent(moniker);
        }
        /// <summary>
        /// Delegate target that lets SnippetTree queue commands on this applet's page.
        /// </summary>
        public Result AddCommand(Command command)
        {
            return this.Page.AddCommand(command);
        }

        /// <summary>
        /// Decides whether a property is shown for a type, using the interface named "I" plus the
        /// type name. If the type has no such interface, every property passes. If the interface
        /// declares the property, it passes. Otherwise it passes only when one of the interface's
        /// base interfaces declares it. Example: for Widget with IWidget, a property declared only
        /// on the class is rejected.
        /// </summary>
        private bool PartOfInterface(PropertyInfo prop, Type type)
        {
            bool retVal = false;
            string interfaceName = string.Format("I{0}", type.Name);
            Type interfaceType = type.GetInterface(interfaceName);
            if ((interfaceType != null) && (false == PartOfInterface(prop.Name, interfaceType)))
            {
                Type[] interfaces = interfaceType.GetInterfaces();
                if (interfaces != null)
                {
                    foreach (Type @interface in interfaces)
                    {
                        if (PartOfInterface(prop.Name, @interface))
                        {
                            retVal = true;
                            break;
                        }
                    }
                }
            }
            else
                retVal = true;

            return retVal;
        }

        /// <summary>
        /// True when the interface itself declares a property with this name. Reflection on an
        /// interface type does not search its base interfaces, which is why the other overload
        /// walks them.
        /// </summary>
        private bool PartOfInterface(string name, Type @interface)
        {
            bool retVal = false;
            if (@interface.GetProperty(name) != null)
                retVal = true;

            return retVal;
        }

        /// <summary>
        /// Builds the top of the method tree from the event signature. Each Welririx or agency
        /// parameter gets a node, IComponent types get counted Properties and Methods children, and
        /// linked agency classes go under an Agency Components node. The ServerApplication node
        /// follows, then page extensions for page loaders. A failed moniker or assembly load, or a
        /// type missing from its assembly, returns an error at once and stops building.
        /// </summary>
        private Result PrepareMethodTree()
        {
            Result result = Result.Success;

            CodeEvent page = this.Page as CodeEvent;
            TabPage tabPage = page.FormulaPage;
            FormulaCtrl content = tabPage.Content as FormulaCtrl;
            TreeNodeWeb root = content.MethodTree.RootNode;
            TreeNodeWeb agencyComponentsRoot = null;

            ArrayList addedAgencyComponents = new ArrayList(0);

            Hashtable methodNamesHashtable = new Hashtable();

            //Make Tree Nodes for Welririx Types
            string sig = this.GetCSEventSignature();
            // Signature parse: pieces are cut at each comma. For example, "Welririx.Fam.IWidget
            // oWidget, out System.Int32 count" gives "Welririx.Fam.IWidget oWidget" and then "out
            // System.Int32 count". When IndexOf finds no further comma, endIndex becomes -1, the
            // rest of the string is taken and the loop ends.
            if ((sig != null) && (sig.Length > 0))
            {
                int startIndex = 0;
                int endIndex = 0;
                while (endIndex > -1)
                {
                    startIndex = endIndex;
                    endIndex = sig.IndexOf(',', endIndex);
                    string theOne;
                    if (endIndex > 0)
                    {
                        theOne = sig.Substring(startIndex, endIndex - startIndex);
                        endIndex++;
                    }
                    else
                    {
                        theOne = sig.Substring(startIndex);
                    }
                    theOne = theOne.Trim();
                    if ((theOne != null) && (theOne.Length > 0))
                    {
                        //Strip off the "out" for reference parms.
                        string typeString = theOne.Substring(0, theOne.IndexOf(' '));
                        if (typeString.ToLower() == "out")
                            theOne = theOne.Substring(4).Trim();
                        // The type is the text before the first space and the name is the rest. A
                        // piece without a space makes IndexOf return -1 and Substring throw.
                        typeString = theOne.Substring(0, theOne.IndexOf(' '));
                        string parmName = theOne.Substring(theOne.IndexOf(' ')).Trim();

                        // Only Welririx and agency types get nodes; a System.Int32 parameter, for
                        // example, does not appear in the tree.
                        if (typeString.StartsWith("Welririx.") || typeString.StartsWith(ServerApplication.AgencyName))
                        {
                            TreeNodeWeb parmItem = new TreeNodeWeb(parmName, parmName);
                            if (typeString.ToLower().EndsWith("collection"))
                                parmItem.IconUrl = "none";
                            else
                                parmItem.IconUrl = "none";
                            parmItem.IsInitiallyExpanded = false;
                            root.Children.Add(parmItem);

                            Assembly typeAssembly;

                            string assemblyString = typeString;

                            int lastIndex = assemblyString.LastIndexOf('.');

                            // Agency types used by default events are resolved through their
                            // moniker configuration, and the moniker's assembly is loaded before
                            // the type is read from it.
                            if (assemblyString.StartsWith(ServerApplication.AgencyName) && IsDefaultEvent(m_event))
                            {

                                Moniker monk = null;
                                result += ServerApplication.MonkConfig.LoadMoniker(assemblyString, false, ref monk);
                                result += ServerApplication.LoadMonikerAssembly(monk);
                                typeAssembly = monk.Assembly;
                            }
                            else
                                if (assemblyString[lastIndex + 1] == 'I')
                                {
                                    assemblyString = assemblyString.Substring(0, lastIndex + 1) + assemblyString.Substring(lastIndex + 2);

                                    Moniker monk = null;
                                    result += ServerApplication.MonkConfig.LoadMoniker(assemblyString, false, ref monk);
                                    if (result.HasFailed)
                                        return new Result(220, ResultSeverity.Error,
                                            "Moniker: " + assemblyString + " could not be found in the configuration file.");

                                    result += ServerApplication.LoadMonikerAssembly(monk);
                                    if (result.HasFailed)
                                        return new Result(221, ResultSeverity.Error,
                                            "Assembly: " + monk.AssemblyName + " could not be loaded.");

                                    typeAssembly = monk.Assembly;
                                }
                                else
                                {
                                    // Other Welririx types are read from Core.dll. The variable
                                    // part of the child node ids becomes ":Core:" plus the type
                                    // name, while the parameter node keeps the plain name.
                                    typeAssembly = Assembly.LoadFrom(ServerApplication.Path + "/bin/Core.dll");
                                    parmName = ":Core:" + typeString;
                                }

                            // The lookup uses the adjusted name, so for interface parameters it is
                            // the class, not the interface, that is reflected.
                            Type type = typeAssembly.GetType(assemblyString);
                            if (type == null)
                                return new Result(222, ResultSeverity.Error,
                                    "Type: " + assemblyString + " could not be loaded from assembly " + typeAssembly.FullName);

                            // Only IComponent types get Properties and Methods children. Other
                            // types become leaves that cannot be expanded.
                            if (typeof(IComponent).IsAssignableFrom(type))
                            {
                                //Properties
                                PropertyInfo[] properties = type.GetProperties();
                                // A property counts when it is visible, belongs to the type's
                                // matching interface (see PartOfInterface), and has at least one
                                // public accessor that is not hidden.
                                if (properties.Length > 0)
                                {
                                    int propCount = 0;
                                    foreach (PropertyInfo pi in properties)
                                    {
                                        if (HasFormulaInvisible(pi) || PartOfInterface(pi, type) == false)
                                            continue;

                                        bool ok = false;
                                        MethodInfo[] accessors = pi.GetAccessors(false);
                                        foreach (MethodInfo accessor in accessors)
                                        {
                                            if (accessor.IsPublic == true && HasFormulaInvisible(accessor) == false)
                                                ok = true;
                                        }
                                        if (ok)
                                            propCount++;
                                    }
                                    string ifaceString;
                                    if (assemblyString.Substring(assemblyString.LastIndexOf(".") + 1).ToUpper().StartsWith("I"))
                                        ifaceString = assemblyString.Substring(0, assemblyString.LastIndexOf(".") + 1) + "I" + assemblyString.Substring(assemblyString.LastIndexOf(".") + 1);
                                    else
                                        ifaceString = assemblyString;

                                    // AddChildren parses the id format "<type>~<variable>:Props:"
                                    // back, splitting at the tilde to find the type to reflect and
                                    // the variable prefix for inserted text.
                                    TreeNodeWeb propNode = new TreeNodeWeb(ifaceString + "~" + parmName + ":Props:", "Properties (" + propCount + ")");
                                    propNode.IsInitiallyExpanded = false;
                                    propNode.IsSortedByText = true;
                                    propNode.MightHaveChildren = true;
                                    parmItem.Children.Add(propNode);
                                }

                                //Methods
                                MethodInfo[] methods = type.GetMethods();
                                // Public non-accessor methods are counted once per name. Unlike
                                // the ServerApplication count, instance methods are included.
                                if (methods.Length > 0)
                                {
                                    int methCount = 0;
                                    foreach (MethodInfo mi in methods)
                                    {
                                        if (HasFormulaInvisible(mi))
                                            continue;

                                        if (mi.IsPublic && mi.Name.ToLower().StartsWith("get_") == false &&
                                            mi.Name.ToLower().StartsWith("set_") == false && methodNamesHashtable.Contains(mi.Name) == false)
                                        {
                                            methodNamesHashtable.Add(mi.Name, mi);
                                            methCount++;
                                        }

                                    }
                                    string ifaceString;
                                    if (assemblyString.Substring(assemblyString.LastIndexOf(".") + 1).ToUpper().StartsWith("I"))
                                        ifaceString = assemblyString.Substring(0, assemblyString.LastIndexOf(".") + 1) + "I" + assemblyString.Substring(assemblyString.LastIndexOf(".") + 1);
                                    else
                                        ifaceString = assemblyString;

                                    TreeNodeWeb methodNode = new TreeNodeWeb(ifaceString + "~" + parmName + ":Methods:", "Methods (" + methCount + ")");
                                    methodNode.IsInitiallyExpanded = false;
                                    methodNode.IsSortedByText = true;
                                    methodNode.MightHaveChildren = true;
                                    parmItem.Children.Add(methodNode);
                                    // The name set is shared across parameters and cleared after
                                    // each count, so one parameter's method names do not suppress
                                    // another's.
                                    methodNamesHashtable.Clear();
                                }
                            }
                            else
                                parmItem.MightHaveChildren = false; //Can't do children for non-Components.

                            //*** Now try to load Welririx Type's "Agency" Extensions ***
                            ArrayList linkedObjList = null;
                            // Linked agency classes for the parameter's type are listed under an
                            // Agency Components node. That node is created once per tree build,
                            // under the first parameter that has links, and later parameters add
                            // their classes to it.
                            result += MDStaticHelp.FindLinkedObjects(this.CurrentUser.GetProvider(), Moniker.GetFamilyName(assemblyString), Moniker.GetCompName(assemblyString), true, ref linkedObjList);
                            if ((linkedObjList != null) && (linkedObjList.Count > 0))
                            {
                                if (agencyComponentsRoot == null)
                                {
                                    agencyComponentsRoot = new TreeNodeWeb("AgencyComponentsRootNode", "Agency Components");
                                    agencyComponentsRoot.IconUrl = "typecollection";
                                    agencyComponentsRoot.IsInitiallyExpanded = false;
                                    parmItem.Children.Add(agencyComponentsRoot);
                                }
                                foreach (string agencyClass in linkedObjList)
                                {
                                    string agencyComponentName = Moniker.GetCompName(agencyClass);
                                    string agencyObjName = "o" + agencyComponentName;
                                    // The node id is VB code ready to insert. For example, class
                                    // "Agency.Fam.Widget" and parameter oCase give "Dim oWidget as
                                    // Agency.Fam.Widget", a newline, then "oWidget =
                                    // Agency.Fam.Widget.GetInstanceFromParent (oCase, res)".
                                    TreeNodeWeb agencyGrandItem = new TreeNodeWeb(":AddOK:Dim " + agencyObjName + " as " + agencyClass + "\n" + agencyObjName + " = "
                                        + agencyClass + ".GetInstanceFromParent (" + parmName + ", res)", agencyObjName);
                                    agencyGrandItem.IconUrl = "typecollection";
                                    agencyGrandItem.IsInitiallyExpanded = false;
                                    agencyComponentsRoot.Children.Add(agencyGrandItem);

                                    // The child ids use the agency class and the new variable
                                    // name, so expanding them reflects that class and prefixes
                                    // inserted members with oWidget.
                                    TreeNodeWeb agencyGreatGrandPropItem = new TreeNodeWeb(agencyClass + "~" + agencyObjName + ":Props:", "Properties");
                                    agencyGreatGrandPropItem.IsInitiallyExpanded = false;
                                    agencyGreatGrandPropItem.IsSortedByText = true;
                                    agencyGreatGrandPropItem.MightHaveChildren = true;
                                    agencyGrandItem.Children.Add(agencyGreatGrandPropItem);

                                    TreeNodeWeb agencyGreatGrandMethItem = new TreeNodeWeb(agencyClass + "~" + agencyObjName + ":Methods:", "Methods");
                                    agencyGreatGrandMethItem.IsInitiallyExpanded = false;
                                    agencyGreatGrandMethItem.IsSortedByText = true;
                                    agencyGreatGrandMethItem.MightHaveChildren = true;
                                    agencyGrandItem.Children.Add(agencyGreatGrandMethItem);

                                    addedAgencyComponents.Add(agencyClass);
                                }
                            }
                        }
                    }
                }
            }

            // The ServerApplication result is combined after the parameter nodes, and page
            // extensions are added last for page loaders only.
            result += AddServerApplicationNode();
            if (m_codeTarget == CodeTarget.PageLoader)
                AddExtAppletsToMethodTree(root);

            return result;
        }


        /// <summary>
        /// Adds the page extension classes registered in the agency events file for the current page loader.
        /// </summary>
        private void AddExtAppletsToMethodTree(TreeNodeWeb root)
        {
            // Clearing the resolver stops the XML loader from resolving external resources while
            // the events file is read.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            // Any failure, such as a missing events file, is caught and leaves the tree without
            // further extension nodes.
            try
            {
                string family = Moniker.GetFamilyName(m_owner);
                // The file is the server path plus "/<agency>_<family>.events". It is walked down
                // EVENTHANDLERS/FAMILIES/FAMILY for the family, APPLET for the component and PAGE
                // for the page file name.
                doc.Load(ServerApplication.Path + "/" + ServerApplication.AgencyName + "_" + family + ".events");
                XmlNode fam = XmlUtils.FindSubNode(doc, "EVENTHANDLERS/FAMILIES/FAMILY", "name", family);
                if (fam != null)
                {
                    XmlNode ext = XmlUtils.FindSubNode(fam, "APPLET", "name", Moniker.GetCompName(m_owner));
                    if (ext != null)
                    {
                        string pageName = m_event.Substring(0, m_event.Length - 7) + ".aspx";
                        XmlNode page = XmlUtils.FindSubNode(ext, "PAGE", "name", pageName);
                        if (page != null)
                        {
                            // Each EXT child becomes an insertable leaf whose id carries its class
                            // attribute. An EXT without that attribute throws on .Value, which
                            // ends the loop through the catch and keeps the nodes already added.
                            XmlNodeList eventHandlerNodes = page.SelectNodes("EXT");
                            if (eventHandlerNodes.Count > 0)
                            {
                                TreeNodeWeb extItem = new TreeNodeWeb("extItems", "Page Extensions");
                                extItem.IsInitiallyExpanded = false;
                                extItem.IsSortedByText = true;
                                extItem.MightHaveChildren = false;
                                root.Children.Add(extItem);
                                foreach (XmlNode node in eventHandlerNodes)
                                {
                                    string className = node.Attributes.GetNamedItem("class").Value;
                                    TreeNodeWeb extGrandItem = new TreeNodeWeb(":AddOK:" + className, className);
                                    extGrandItem.IsInitiallyExpanded = false;
                                    extGrandItem.IsSortedByText = true;
                                    extGrandItem.MightHaveChildren = false;
                                    extItem.Children.Add(extGrandItem);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The options are created once per applet instance, while a fresh VB provider, generator
        /// and compiler replace the previous ones on every call.
        /// </summary>
        private void PrepareCodeDom()
        {
            if (m_oCodeGenOptions == null)
            {
                m_oCodeGenOptions = new CodeGeneratorOptions();
                m_oCodeGenOptions.IndentString = "\t";
                m_oCodeGenOptions.BracingStyle = "C";
            }

            VBCodeProvider codeProvider = new VBCodeProvider();
            m_codeGen = codeProvider.CreateGenerator();
            m_codeCompiler = codeProvider.CreateCompiler();
        }

        public ArrayList GetFileNamesForAgencyExtensions(string welririxMoniker)
        {
            Result result = Result.Success;
            ArrayList linkedObjList = new ArrayList(0);
            ArrayList returnList = new ArrayList(0);
            
            int lastIndex = welririxMoniker.LastIndexOf('.');
            if (welririxMoniker[lastIndex + 1] == 'I')
                welririxMoniker = welririxMoniker.Substring(0, lastIndex + 1) + welririxMoniker.Substring(lastIndex + 2);

            if (welririxMoniker.ToLower().EndsWith("collection"))
                welririxMoniker = welririxMoniker.Substring(0, welririxMoniker.Length - 10);

            result = MDStaticHelp.FindLinkedObjects(this.CurrentUser.GetProvider(), Moniker.GetFamilyName(welririxMoniker), Moniker.GetCompName(welririxMoniker), true, ref linkedObjList);

            if (linkedObjList != null)
            {
                foreach (string linkedObj in linkedObjList)
                {
                    string family = null;

                    // Each linked class's agency and family select a file name through
                    // AgencyConfig. NoDataFound or a null name adds nothing, and a name already in
                    // the list is not added twice.
                    result = AgencyUtils.AgencyConfig.GetCompFamilyFileName(Moniker.GetAgencyName(linkedObj), Moniker.GetFamilyName(linkedObj), ref family);

                    if (result != Result.NoDataFound)
                    {
                        bool doesItContain = false;
                        if (family != null)
                        {
                            for (int i = 0; i < returnList.Count && doesItContain == false; i++)
                            {
                                if ((string)returnList[i] == family)
                                    doesItContain = true;
                            }

                            if (doesItContain == false)
                            {
                                returnList.Add(family);                                
                            }
                        }
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// Collects the agency assembly file names needed to compile code that uses a Welririx
        /// type. It finds the type's linked objects, passing false where the extension lookup
        /// passes true, and adds the normalised type itself. For each Welririx-prefixed entry it
        /// then merges in the file names from GetFileNamesForAgencyExtensions without duplicates.
        /// </summary>
        private ArrayList GetWelririxAndAgencyLinkedComponents(string welririxMoniker)
        {
            Result result = Result.Success;
            ArrayList linkedObjList = new ArrayList(0);
            ArrayList returnList = new ArrayList(0);

            //Trim the Interface indicator off (if there)
            int lastIndex = welririxMoniker.LastIndexOf('.');
            if (welririxMoniker[lastIndex + 1] == 'I')
                welririxMoniker = welririxMoniker.Substring(0, lastIndex + 1) + welririxMoniker.Substring(lastIndex + 2);

            //Trim the 'Collection' indicator off (if there)
            if (welririxMoniker.ToLower().EndsWith("collection"))
                welririxMoniker = welririxMoniker.Substring(0, welririxMoniker.Length - 10);

            result = MDStaticHelp.FindLinkedObjects(this.CurrentUser.GetProvider(), Moniker.GetFamilyName(welririxMoniker), Moniker.GetCompName(welririxMoniker), false, ref linkedObjList);

            //Original up-most component will need to be added at the end even if no agency extensions have been defined!
            if (linkedObjList == null)
                linkedObjList = new ArrayList(0);
            if (linkedObjList.Contains(welririxMoniker) == false)
                linkedObjList.Add(welririxMoniker);

            if (linkedObjList != null)
            {
                foreach (string linkedObj in linkedObjList)
                {
                    // The prefix test is case-insensitive. Entries that do not start with WELRIRIX
                    // contribute no file names.
                    if (linkedObj.ToUpper().StartsWith("WELRIRIX"))
                    {
                        ArrayList linkedObjList2 = GetFileNamesForAgencyExtensions(linkedObj);
                        foreach (string linkedObj2 in linkedObjList2)
                        {

                            if (returnList.Contains(linkedObj2) == false)
                            {
                                returnList.Add(linkedObj2);
                            }
                        }
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// Persists the formula and rebuilds the owner's enhancement assembly. It works out the
        /// method name, finds or creates the event record and the handler, and writes the handler
        /// in a transaction. It then picks a free numbered DLL file, compiles every handler sharing
        /// that DLL into it, and raises the DLL version on all of them. It expects
        /// InMemoryCompileCode to have set m_methodPrefix and m_extraDLLs in the same request.
        /// </summary>
        public Result SaveUserMethodAndRebuildDLL()
        {
            string eventMethodName;
            string enhancementDirectoryName = ServerApplication.GetEnhancementDirectory();
            // The assembly name is "<agency>_<family>.<component>.dll". The file actually built
            // adds a three-digit number before .dll, and the unsuffixed name identifies the group
            // of handlers that share it.
            string assemblyName = ServerApplication.AgencyName + "_" + Moniker.GetFamilyName(m_owner) + "." + Moniker.GetCompName(m_owner) + ".dll";
            string assemblyOut = ServerApplication.Path + "/" + enhancementDirectoryName + "/bin/" + assemblyName;
            string assemblyNameWithSuffix = null;
            string activeBackupAssemblyName = null;
            string activeBackupAssemblyOut = null;

            IWelririxEvent welririxEvent = null;
            IEventHandler handler = null;

            // Method name: page loaders use the event name. An existing handler uses the prefix
            // plus its key, e.g. BA and 57 give BA57; a null prefix contributes nothing. A new
            // handler starts with just the prefix, or On plus the event name when there is none,
            // and gets its key appended after it is added.
            if (m_codeTarget == CodeTarget.PageLoader)
            {
                eventMethodName = m_event;
            }
            else
            {
                if (m_existHandlerKey != 0)
                    eventMethodName = m_methodPrefix + m_existHandlerKey.ToString();
                else if (m_methodPrefix != null && m_methodPrefix.Length > 0)
                    eventMethodName = m_methodPrefix;
                else
                    eventMethodName = "On" + m_event;
            }

            // The status text is set to success in advance. A compile failure in BuildEntireDll
            // replaces it with the error report.
            this.SetControlValueContaining("Ctrl_Errors", "Compile was successful");
            Result result = Result.Success;

            bool existsInTable = false;

            // save the code into metadata
            if (result.IsSuccess)
            {
                // Page-loader events are keyed by the fixed name PageLoader and the page file. The
                // record is added when missing, and its handlers are then searched for one whose
                // method name equals the event name.
                if (m_codeTarget == CodeTarget.PageLoader)
                {
                    welririxEvent = (IWelririxEvent)ServerApplication.NewComponent("Welririx.Core.WelririxEvent", null, this.CurrentUser);
                    welririxEvent.Name = "PageLoader";
                    welririxEvent.ProductFamilyName = Moniker.GetFamilyName(m_owner);
                    welririxEvent.BusinessObjectName = Moniker.GetCompName(m_owner);
                    welririxEvent.PageName = m_event.Substring(0, m_event.Length - 7) + ".aspx";
                    welririxEvent.MethodSignature = this.GetCSEventSignature();

                    result = welririxEvent.Load();
                    if (result.IsSuccess && result.IsNoDataFound)
                    {
                        welririxEvent.DefaultNamespace = Moniker.GetFamilyName(m_owner);
                        result += welririxEvent.Add();
                    }

                    welririxEvent.AssociatedEvents.MaxRecords = 0;
                    welririxEvent.AssociatedEvents.Load();

                    IEventHandlerCollection handlers = welririxEvent.AssociatedEvents;

                    foreach (IEventHandler seekHandler in handlers)
                    {
                        if (seekHandler.MethodName == m_event)
                        {
                            existsInTable = true;
                            handler = seekHandler;
                        }
                    }
                }
                else
                {
                    // A default event's record is created on first use, with the family as
                    // namespace, the family with its dots removed as DLL name (e.g. "A.B" gives
                    // "AB"), and the two-letter prefix. The existing handler is then matched by
                    // that prefix plus the key.
                    if (IsDefaultEvent(m_event))
                    {
                        welririxEvent = (IWelririxEvent)ServerApplication.NewComponent("Welririx.Core.WelririxEvent", null, this.CurrentUser);
                        welririxEvent.Name = m_event;
                        welririxEvent.ProductFamilyName = Moniker.GetFamilyName(m_owner);
                        welririxEvent.DefaultNamespace = Moniker.GetFamilyName(m_owner);
                        welririxEvent.BusinessObjectName = Moniker.GetCompName(m_owner);
                        welririxEvent.MethodSignature = GetCSEventSignature();

                        result = welririxEvent.Load();
                        if (result.IsSuccess && result.IsNoDataFound)
                        {
                            welririxEvent.DefaultNamespace = Moniker.GetFamilyName(m_owner);
                            welririxEvent.DefaultDllName = welririxEvent.ProductFamilyName.Replace(".", "");
                            welririxEvent.DefaultMethodPrefix = DefaultPrefix(m_event);

                            result += welririxEvent.Add();
                        }

                        welririxEvent.AssociatedEvents.MaxRecords = 0;
                        welririxEvent.AssociatedEvents.Load();

                        IEventHandlerCollection handlers = welririxEvent.AssociatedEvents;

                        foreach (IEventHandler seekHandler in handlers)
                        {
                            //include the existing key so that overloaded default events do not overlap
                            if (seekHandler.MethodName == DefaultPrefix(m_event) + m_existHandlerKey)
                            {
                                existsInTable = true;
                                handler = seekHandler;
                            }
                        }
                    }
                    else
                    {
                        // Other events must already exist: their record is only loaded, never
                        // added. The handler is matched by the event's DefaultMethodPrefix, or On
                        // plus the event name, followed by the key.
                        welririxEvent = (IWelririxEvent)ServerApplication.NewComponent("Welririx.Core.WelririxEvent", null, this.CurrentUser);

                        welririxEvent.ProductFamilyName = Moniker.GetFamilyName(m_owner);
                        welririxEvent.BusinessObjectName = Moniker.GetCompName(m_owner);
                        welririxEvent.Name = m_event;

                        result += welririxEvent.Load();	// find it in DB using familyName, compName and m_event
                        if (result.IsSuccess)
                        {
                            welririxEvent.AssociatedEvents.MaxRecords = 0;
                            welririxEvent.AssociatedEvents.Load();

                            IEventHandlerCollection handlers = welririxEvent.AssociatedEvents;

                            // The loop stops at the first handler whose method name matches.
                            for (int i = 0; i < handlers.Count && (handler == null); i++)
                            {
                                IEventHandler currentHandler = (IEventHandler)handlers[i];
                                String prefix = welririxEvent.DefaultMethodPrefix;
                                if (prefix == null || prefix.Length == 0)
                                    prefix = "On" + m_event;

                                if (currentHandler.MethodName == prefix + m_existHandlerKey)
                                {
                                    handler = currentHandler;
                                    existsInTable = true;
                                }
                            }
                        }
                    }
                }

                // No match means a new handler bound to this event record, carrying the
                // provisional method name worked out above.
                if (handler == null)
                {
                    handler = (IEventHandler)ServerApplication.NewComponent("Welririx.Core.EventHandler", null, this.CurrentUser);
                    handler.Event = welririxEvent;
                    handler.MethodName = eventMethodName;
                }

                // The editor fields and the extra DLL list overwrite the handler's values whether
                // it is new or existing. DllName starts as the unnumbered name and is replaced by
                // the numbered one after the file number is chosen.
                handler.Comments = (string)GetControlValueContaining("Ctrl_Comments");
                handler.DllName = assemblyName;
                handler.HandlerDisplayName = (string)GetControlValueContaining("Ctrl_DisplayName");
                handler.SourceCode = (string)this.GetControlValueContaining("Ctrl_Code");
                handler.ExtraDLLsToInclude = m_extraDLLs;

                // The insert or update and the method-name change share one named transaction. It
                // is committed only when every step so far succeeded; an exception rolls it back
                // and is folded into the result.
                result += handler.BeginTransaction("CodeEventAppletEvtHnd");
                try
                {
                    if (existsInTable)
                        result += handler .Update();
                    else
                    {
                        // New handlers are made active and added. For non-page-loader targets, the
                        // key that Add assigned is appended to the method name and saved again,
                        // e.g. BA becomes BA57, so later edits find the handler by prefix plus
                        // key. Page-loader handlers keep the bare event name.
                        handler.Active = true;
                        result += handler.Add();

                        if (m_codeTarget != CodeTarget.PageLoader)
                        {
                            eventMethodName = handler.MethodName = handler.MethodName + handler.HandlerKey;
                            result += handler.Update();
                        }
                    }

                    if (result.IsSuccess)
                        result += handler.CommitTransaction("CodeEventAppletEvtHnd");
                    else
                        result += handler.RollBackTransaction("CodeEventAppletEvtHnd");
                }
                catch (Exception e)
                {
                    result += new Result(-1, ResultSeverity.Error, e);
                    handler.RollBackTransaction("CodeEventAppletEvtHnd");
                }
            }

            // bump the dll version

            bool tryAnotherDLLName = true;
            // The numbered file search starts at q = 0 with the D3 format: <name>000.dll,
            // <name>001.dll and so on. An existing file is deleted. If the delete fails, for
            // example because the file is locked, q goes up by one and the next number is tried.
            // The loop stops at the first number whose file is absent or was deleted, and that
            // number names the new build.
            int q = 0;
            while (tryAnotherDLLName == true)            // try to delete old versions, and if can't then move to newer integer version i.e. ChangeTask001.dll to ChangeTask002.dll
            {
                if (File.Exists(assemblyOut.Replace(".dll", q.ToString("D3") + ".dll")))     // if a version of the DLL with this number exists, attempt to delete it.
                {
                    if (activeBackupAssemblyName == null || activeBackupAssemblyName.Length == 0 ||
                        activeBackupAssemblyName.ToUpper().CompareTo(assemblyName.Replace(".dll", q.ToString("D3") + ".dll")) != 0)  // Only destroy if it != existing active assembly.
                    {
                        try
                        {
                            File.Delete(assemblyOut.Replace(".dll", q.ToString("D3") + ".dll"));
                        }
                        catch
                        {
                            q++;
                            continue;
                        }
                        break;
                    }
                }
                else
                    break;
            }
            // Example: with assemblyName X.dll and q = 2, the handler points at X002.dll and the
            // compiler writes that file.
            assemblyNameWithSuffix = assemblyName.Replace(".dll", q.ToString("D3") + ".dll");
            activeBackupAssemblyOut = assemblyOut.Replace(".dll", q.ToString("D3") + ".dll");

            // The numbered name is saved on this handler before compiling, outside the earlier
            // transaction.
            handler.DllName = assemblyNameWithSuffix;
            result += handler.Update();
            // Compiles every handler that shares the unnumbered assembly name into the numbered
            // file. Compile errors come back with Compilation severity and end this method, with
            // the handler already saved.
            result += BuildEntireDll(assemblyName, assemblyNameWithSuffix);

            if (result.IsSuccess)
            {
                try
                {
                    IEventHandlerCollection handlers = null;
                    result += LoadSameDllHandlersCollection(assemblyName, out handlers);
                    if (result.IsSuccess)
                    {
                        int version = 0;
                        for (int i = 0; i < handlers.Count; i++)
                        {
                            IEventHandler  currHandler = (IEventHandler) handlers[i];
                            if (currHandler.DllVersion.Length > 0)
                            {
                                try
                                {
                                    version = Math.Max(version, int.Parse(currHandler.DllVersion));
                                }
                                catch
                                {
                                }
                            }
                        }
                        version++;

                        for (int i = 0; i < handlers.Count; i++)
                        {
                            IEventHandler currHandler = (IEventHandler)handlers[i];
                            currHandler.DllName = assemblyNameWithSuffix;
                            currHandler.DllVersion = version.ToString();
                        }
                        result += handlers.Update();
                    }
                }
                catch (Exception e)
                {
                    // Any exception here replaces the result instead of adding to it.
                    result = new Result(21, ResultSeverity.Error, e.Message);
                }
            }
            else if (result.Severity == ResultSeverity.Compilation)
            {
                // compile errors should be handled somewhere on the upper level
                // and the user should get the window back without being redirected anywhere else
                return result;
            }

            // The agency rule-handler cache is cleared only when every earlier step succeeded.
            if (result.IsSuccess)
            {
                result += ServerApplication.ClearAgencyRuleHandlerCache();
            }
            return result;
        }

        /// <summary>
        /// Loads the handlers that the collection's LoadSameDllHandlers associates with the given
        /// unnumbered assembly name. Both the rebuild and the version increase use this set.
        /// </summary>
        private Result LoadSameDllHandlersCollection(string sAssemblyOut, out IEventHandlerCollection handlers)
        {
            handlers = (IEventHandlerCollection) ServerApplication.NewComponent("Welririx.Core.EventHandlerCollection", null, this.CurrentUser);
            Result result = handlers.LoadSameDllHandlers(sAssemblyOut);

            return result;
        }

        /// <summary>
        /// Save button. It rejects blank code, checks that no other handler of the same event has
        /// the display name, compiles in memory, then saves and rebuilds. Compilation failures
        /// return success so the editor stays open on the Status tab, where InMemoryCompileCode or
        /// BuildEntireDll has written the errors.
        /// </summary>
        public Result OnSaveButton()
        {
            string text = (string)GetControlValueContaining("Ctrl_Code");
            // Whitespace-only code counts as empty and only shows a message box.
            if (string.IsNullOrEmpty(text.Trim()))
            {
                return OpenMessageBox("You have not entered anything for your formula. You must enter a formula before saving.");
            }

            Result result = Result.Success;

            // Owner, event, key and extra DLLs are restored from state before any of them is used
            // below.
            this.GetSavedValues();

            bool doSaving = true;

            IWelririxEvent hEvent = (IWelririxEvent)NewComponent("Welririx.Core.WelririxEvent");
            hEvent.ProductFamilyName = Moniker.GetFamilyName(m_owner);
            hEvent.BusinessObjectName = Moniker.GetCompName(m_owner);
            hEvent.Name = m_event;
            result += hEvent.Load();            

            if (result.IsSuccess)
            {
                string displayName = (string)this.GetControlValueContaining("Ctrl_DisplayName");
                int lastKey = hEvent.EventKey;


                // Name check: handlers under this event key with the same display name are loaded,
                // and any match blocks the save unless the handler being edited is among them.
                // Editing key 57 named "Tax" still saves, while a new formula named "Tax" gets the
                // validation message. Event keys of 1 or less, or a failed event load, skip the
                // check.
                if (lastKey > 1)
                {
                    IEventHandlerCollection handleColl = (IEventHandlerCollection)NewComponent("Welririx.Core.EventHandlerCollection");
                    handleColl.MaxRecords = 0;
                    DBOperativeCollection dbCollNamSch = new DBOperativeCollection();
                    dbCollNamSch.Add(new IDOperativeByCommonID("Core", "EventHandler.HandlerDisplayName",
                                ComparisonOperator.Equal, displayName));

                    dbCollNamSch.Add(new IDOperativeByCommonID( "Core", "EventHandler.Event.EventKey",
                                ComparisonOperator.Equal, lastKey));

                    result = handleColl.Load(dbCollNamSch);
                    if (result.IsSuccess && (result.IsNoDataFound == false))
                    {

                        if (m_existHandlerKey > 0)
                        {
                            IComponent hndlr;
                            result += handleColl.FindByKey(m_existHandlerKey, out hndlr);
                            if (result.IsSuccess == false || hndlr == null)
                            {
                                doSaving = false;
                            }
                        }
                        else
                        {
                            doSaving = false;
                        }
                    }
                }
            }

            if (doSaving)
            {
                // The code is compiled on its own first, and only a clean compile reaches the
                // save, which writes the metadata and rebuilds the shared DLL.
                result = InMemoryCompileCode();
                if (result.IsSuccess)
                {
                    //this is the meat of the save routine definately.
                    result = SaveUserMethodAndRebuildDLL();
                    // A successful save closes the editor. Compile-severity failures return
                    // success so the page stays open with the error list; other failures are
                    // returned to the caller.
                    if (result.IsSuccess)
                        CloseModalView();
                    else if (result.Severity == ResultSeverity.Compilation)
                        return Result.Success;
                }
                else if (result.Severity == ResultSeverity.Compilation)
                    return Result.Success;
            }
            else
            {
                // Duplicate name: the field is flagged and nothing is compiled or saved.
                result += SetValidationMessage(this.GetDecoratedName("Ctrl_DisplayName"), "A formula with this name already exists.");
            }

            return result;
        }

        /// <summary>
        /// Check button: compiles without saving and switches to the Status tab on success.
        /// InMemoryCompileCode has already displayed any compile errors, so they are reported as
        /// success to keep the editor open.
        /// </summary>
        public Result OnCheckCodeButton()
        {
            GetSavedValues();
            Result result = InMemoryCompileCode();
            if (result.IsSuccess)
            {
                SetControlValueContaining("Ctrl_Errors", "Check was successful");
                CmdSetCurrentTab cmdTab = new CmdSetCurrentTab("CentralTabPage", "Status");
                this.Page.AddCommand(cmdTab);
            }
            else if (result.Severity == ResultSeverity.Compilation)
            {
                return Result.Success;
            }
            return result;
        }
        /// <summary>
        /// Test-compiles the current editor code as one method in a throwaway assembly, with the
        /// same imports, parameters and wrapper code the real build uses. Compile errors are shown
        /// with line numbers relative to the user code and sent to the editor as hints; success
        /// clears the hints and deletes the test DLL. It also refreshes m_methodPrefix through
        /// GetCSEventSignature and adds family names to m_extraDLLs for the save that may follow.
        /// </summary>
        private Result InMemoryCompileCode()
        {
			ArrayList allAgencyAssemblies = new ArrayList(0);

            GetSavedValues();
            PrepareCodeDom();

            // The namespace is "<agency>.<family>". The class is the component name, with formulas
            // appended when the owner starts with the agency name (any case) and the event is a
            // default event.
            m_codeNS = new CodeNamespace(ServerApplication.AgencyName + "." + Moniker.GetFamilyName(m_owner));
            string ownerCompName = Moniker.GetCompName(m_owner);
            if (m_owner.ToLower().StartsWith(ServerApplication.AgencyName.ToLower()) && IsDefaultEvent(m_event))
                m_codeType = new CodeTypeDeclaration(ownerCompName + "formulas");
            else
                m_codeType = new CodeTypeDeclaration(ownerCompName);

            m_codeType.Attributes		= MemberAttributes.Public;
            m_codeType.IsClass			= true;
            AddCodeNamespaceImports(m_codeNS);
            m_codeNS.Types.Add(m_codeType);

            CodeMemberMethod method = new CodeMemberMethod();
            method.Attributes = MemberAttributes.Public;
            string signature = this.GetCSEventSignature();
            // A fixed method name used only for this check; the real build names each method from
            // its handler.
            method.Name = "CompileInMemoryMethodName";
            method.ReturnType = new CodeTypeReference("Result");

            // Each non-empty entry of the colon-separated list is mapped to an assembly file name
            // through AgencyConfig. "FamA:FamB:" splits into FamA, FamB and an empty last entry
            // that is skipped.
            string[] extraDLLs = m_extraDLLs.Split(':');
			//Agency.xml dll configuration preparation
			AgencyUtils.AgencyConfig.OpenDocToRead();
            string fileName = null;
            foreach (string extraDLL in extraDLLs)
            {
                if (extraDLL.Length > 0)
                {
                    AgencyUtils.AgencyConfig.GetCompFamilyFileName(ServerApplication.AgencyName, extraDLL, ref fileName);
                    if (fileName != null)
                    {
                        allAgencyAssemblies.Add(fileName);
                    }
                }
            }

            Moniker monk = null;
            if (signature != null && signature.Length > 0)
            {
                int startIndex = 0;
                int endIndex = 0;
                bool isOut = false;
                while (endIndex > -1)
                {
                    CodeParameterDeclarationExpression cpde = null;

                    startIndex = endIndex;
                    isOut = false;
                    endIndex = signature.IndexOf(',', endIndex);
                    string theOne;
                    if (endIndex > 0)
                    {
                        theOne = signature.Substring(startIndex, endIndex - startIndex);
                        endIndex++;
                    }
                    else
                    {
                        theOne = signature.Substring(startIndex);
                    }
                    theOne = theOne.Trim();
                    if ((theOne != null) && (theOne.Length > 0))
                    {
                        //Strip off the "out" for reference parms.
                        string typeString = theOne.Substring(0, theOne.IndexOf(' '));
                        if (typeString.ToLower() == "out")
                        {
                            theOne = theOne.Substring(4).Trim();
                            isOut = true;
                        }
                        typeString = theOne.Substring(0, theOne.IndexOf(' '));
                        string parmName = theOne.Substring(theOne.IndexOf(' ')).Trim();

                        CodeTypeReference codeTypeRef;
                        Type type = Type.GetType(typeString);
                        if (type != null)
                            codeTypeRef = new CodeTypeReference(type);
                        else
                            codeTypeRef = new CodeTypeReference(typeString);

                        // Welririx parameter types pull in the agency assemblies linked to them,
                        // and agency parameter types add their moniker's assembly. Both prefix
                        // tests ignore case, and names already collected are not added again.
                        if (typeString.ToLower().StartsWith("welririx."))
                        {
                            ArrayList linkedObjList = GetWelririxAndAgencyLinkedComponents(typeString);
							
                            foreach (string linkedObj in linkedObjList)
                            {
                                bool doesItContain = true;
                                for (int i = 0; i < allAgencyAssemblies.Count && doesItContain != false; i++)
                                {
                                    if ((string)allAgencyAssemblies[i] == linkedObj)
                                        doesItContain = false;
                                }

                                if (doesItContain)
                                {
                                    allAgencyAssemblies.Add(linkedObj);
                                }
                            }
                        }
                        else
                            if (typeString.ToLower().StartsWith(ServerApplication.AgencyName.ToLower()))
                            {
                                // An agency moniker that fails to load adds no assembly.
                                Result result = ServerApplication.MonkConfig.LoadMoniker(typeString, false, ref monk);
                                if (result.IsSuccess)
                                {
                                    bool doesItContain = true;
                                    for (int i = 0; i < allAgencyAssemblies.Count && doesItContain != false; i++)
                                    {
                                        if ((string)allAgencyAssemblies[i] == monk.AssemblyName)
                                            doesItContain = false;
                                    }

                                    if (doesItContain)
                                    {
                                        allAgencyAssemblies.Add(monk.AssemblyName);
                                    }
                                }
                            }
                        cpde = new CodeParameterDeclarationExpression(codeTypeRef, parmName);
                        // Pieces marked out become out-direction parameters; all others are passed
                        // in.
                        cpde.Direction = isOut ? FieldDirection.Out : FieldDirection.In;
                        method.Parameters.Add(cpde);
                    }
                }
            }

            string topLevelTag, bottomLevelTag;
            // EventCode supplies the VB code that surrounds the user code. The Start User Code
            // comment also marks where getBaseLIneNumber finds the user block in the generated
            // source.
            EventCode.GenerateTopAndBottomCode(Languages.VB, Moniker.GetFamilyName(m_owner), m_codeType.Name, m_event,
                                                        out topLevelTag, out bottomLevelTag);

            method.Statements.Add(new CodeSnippetStatement(topLevelTag));
            method.Statements.Add(new CodeCommentStatement("Start User Code"));

            string userCode = (string)GetControlValueContaining("Ctrl_Code");
            method.Statements.Add(new CodeSnippetStatement(userCode));
            method.Statements.Add(new CodeCommentStatement("End User Code"));
            // The method is added to the class before the bottom code is appended. The statement
            // list belongs to the same method object, so the bottom code still ends up in the
            // method.
            m_codeType.Members.Add(method);

            method.Statements.Add(new CodeSnippetStatement(bottomLevelTag));


            // The namespace is rendered to VB text only to find the user code's first line, which
            // is then used to offset error line numbers.
            StringWriter compileSW = new StringWriter();
            m_codeGen.GenerateCodeFromNamespace(m_codeNS, compileSW, m_oCodeGenOptions);
            int baseLIneNumber = getBaseLIneNumber(compileSW.ToString());
            CompilerParameters compileParms = new CompilerParameters();
            string enhancementDirectoryName = ServerApplication.GetEnhancementDirectory();
            // The test assembly is "<agency>_<family>.<component>_test.dll" in the enhancement bin
            // folder. An old copy is deleted first so that the existence check after compiling
            // reflects this build only.
            compileParms.OutputAssembly = ServerApplication.Path + "/" + enhancementDirectoryName + "/bin/" +
                                           ServerApplication.AgencyName + "_" + Moniker.GetFamilyName(m_owner) + "." + Moniker.GetCompName(m_owner) + "_test.dll";
            if (File.Exists(compileParms.OutputAssembly))
                File.Delete(compileParms.OutputAssembly);

            CodeCompileUnit compileUnit = new CodeCompileUnit();
            ReferenceCommonAssemblies(compileUnit);

            // Owners under Welririx.HITS also reference HITSBase.dll from the server bin folder.
            if (m_owner.StartsWith("Welririx.HITS."))
                    compileUnit.ReferencedAssemblies.Add(ServerApplication.Path + "/bin/HITSBase.dll");

            // Each collected agency DLL is referenced from the enhancement bin folder. Its name,
            // without the extension and the three characters before it, is appended to m_extraDLLs
            // when missing, e.g. "Fam001.dll" gives "Fam:". SaveUserMethodAndRebuildDLL later
            // stores that list on the handler.
            foreach (string alreadyAgencyDLL in allAgencyAssemblies)
            {
                compileUnit.ReferencedAssemblies.Add(ServerApplication.Path + "/" + enhancementDirectoryName + "/bin/" + alreadyAgencyDLL);

                //make sure the dll reference is in the extra dll's to include
                string nameOfDllWithNoDotDLL = alreadyAgencyDLL.Substring(0, alreadyAgencyDLL.LastIndexOf(".") - 3);
                if (m_extraDLLs.IndexOf(nameOfDllWithNoDotDLL + ":") == -1)
                {
                    if (m_extraDLLs.Length > 0 && !m_extraDLLs.EndsWith(":"))
                        m_extraDLLs += ":";
                    m_extraDLLs += nameOfDllWithNoDotDLL + ":";
                }
            }

            compileUnit.Namespaces.Add(m_codeNS);

            if (!Directory.Exists(ServerApplication.Path + "/" + enhancementDirectoryName + "/temp"))
                Directory.CreateDirectory(ServerApplication.Path + "/" + enhancementDirectoryName + "/temp");

            // Compiler temp files go to the enhancement temp folder, which is created if missing,
            // and the false flag means they are not kept.
            TempFileCollection tempFiles = new TempFileCollection(ServerApplication.Path + "/" + enhancementDirectoryName + "/temp", false);
            compileParms.TempFiles = tempFiles;

            CompilerResults results = m_codeCompiler.CompileAssemblyFromDom(compileParms, compileUnit);
            // Check for errors
            if (results.Errors.Count > 0 || File.Exists(compileParms.OutputAssembly) == false)
            {
                // Compiler errors get Compilation severity, which the callers treat as a handled,
                // visible error. A missing output file without compiler errors is a plain Error
                // instead.
                if (results.Errors.Count > 0)
                {
                    string returnInfo = "Failure occurred building the formula. The errors are listed below:<br><br>";
                    List<string> errorHints = new List<string>();
                    foreach (CompilerError oneErr in results.Errors)
                    {
                        returnInfo += "Line " + (oneErr.Line - baseLIneNumber) + ": " + oneErr.ErrorText + "<br>";
                        errorHints.Add(string.Format("{{reason: {0}, line: {1} }}", JSUtils.Quote(oneErr.ErrorText), (oneErr.Line - baseLIneNumber)));
                    }
                    
                    SetControlValueContaining("Ctrl_Errors", "<span style=font-size:11px;>" + returnInfo);

                    CmdRenderScript cmdScr = new CmdRenderScript("GetCurrentView().updateHints([" + string.Join(",", errorHints.ToArray()) + "]);");
                    this.Page.AddCommand(cmdScr);
                    CmdSetCurrentTab cmdTab = new CmdSetCurrentTab("CentralTabPage", "Status");
                    this.Page.AddCommand(cmdTab);
                    return new Result(218, ResultSeverity.Compilation, "Code building failed. Correct the compiler errors.");
                }
                else
                {
                    // Without compiler errors, only output lines containing "could not find
                    // library" are kept in the message, which is returned with Error severity.
                    string errorMessage = "Rule building failed, unable to load all required assemblies.\n\n";
                    foreach (string error in results.Output)
                    {
                        if (error.IndexOf("could not find library") != -1)      // if it's a file referencing error then show it otherwise lead on to assert popup
                            errorMessage += error + "\n";
                    }
                    return new Result(219, ResultSeverity.Error, errorMessage);
                }
            }

            // A successful check clears any earlier hints in the editor and removes the test DLL.
            this.Page.AddCommand(new CmdRenderScript("GetCurrentView().updateHints([]);"));
            // Delete the temporary dll
            File.Delete(compileParms.OutputAssembly);
           
           
           
            return Result.Success;
        }
        //Determines the base line number we need to pass to the javascript engine.
        private int getBaseLIneNumber(string code)
        {
            
            // Returns the zero-based index of the first line that contains the VB comment 'Start
            // User Code, plus 14, or -1 when the code is empty or has no such line. A marker at
            // index 20 gives 34.
            int code_start_marker = -1;
            int lineCount = 0;
           
            if (!string.IsNullOrEmpty(code))
            {
                
                string[] lines = code.Split('\n');

                foreach (String line in lines)
                {

                    if (!string.IsNullOrEmpty(line) && line.Contains("'Start User Code"))
                    {

                        code_start_marker = lineCount+14;
                        break;
                    }
                    lineCount += 1;
                }
            }

            return code_start_marker;
        }

        /// <summary>
        /// True when a member must be left out of the formula tree. That is the case when its
        /// ClientVisibility attribute has the Formula option, when its name is on a fixed
        /// lower-case list (e.g. property PrettyName or method GetHashCode), or when it is the Item
        /// property of LinkComponentCollection.
        /// </summary>
        private bool HasFormulaInvisible(ICustomAttributeProvider provider)
        {
            bool hasIt = false;
            ClientVisibility attr = MethodSet.GetTypeAttribute<ClientVisibility>(provider, true);

            if ((attr != null) && (attr.IsOptionSet(ClientVisibility.VisibilityLevel.Formula)))
                hasIt = true;

            if (provider is PropertyInfo)
            {
                PropertyInfo field = provider as PropertyInfo;
                if (field != null)
                {
                    // Names are wrapped in bars before matching, so only whole names hit and
                    // "|name|" does not match inside "|prettyname|".
                    string scripted = "|underlyingdatastore|iseffective|prettyname|assemblyname|";
                    if (scripted.Contains("|" + field.Name.ToLower() + "|"))
                        hasIt = true;
                }

                if (field.Name == "Item" && field.DeclaringType.Name == "LinkComponentCollection") return true;

            }
            else if (provider is MethodInfo)
            {
                string scripted = "|gettype|gethashcode|linktoparent|add_propertychanged|remove_propertychanged|";

                MethodInfo mInfo = provider as MethodInfo;
                if (scripted.Contains("|" + mInfo.Name.ToLower() + "|"))
                    return true;
            }
            return hasIt ;
        }

        /// <summary>
        /// Returns the type part of each signature piece, in signature order and without any out
        /// keyword. A null or empty signature gives an empty list, and a piece without a space
        /// throws as in the other parsers.
        /// </summary>
        private ArrayList GetTypeStrings(string sig)
        {
            ArrayList retVal = new ArrayList(0);

            if ((sig != null) && (sig.Length > 0))
            {
                int startIndex = 0;
                int endIndex = 0;
                while (endIndex > -1)
                {
                    startIndex = endIndex;
                    endIndex = sig.IndexOf(',', endIndex);
                    string theOne;
                    if (endIndex > 0)
                    {
                        theOne = sig.Substring(startIndex, endIndex - startIndex);
                        endIndex++;
                    }
                    else
                    {
                        theOne = sig.Substring(startIndex);
                    }
                    theOne = theOne.Trim();
                    if ((theOne != null) && (theOne.Length > 0))
                    {
                        //Strip off the "out" for reference parms.
                        string typeString = theOne.Substring(0, theOne.IndexOf(' '));
                        if (typeString.ToLower() == "out")
                            theOne = theOne.Substring(4).Trim();
                        typeString = theOne.Substring(0, theOne.IndexOf(' '));
                        retVal.Add(typeString);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Compiles every handler sharing the unnumbered assembly name into the numbered output
        /// file. It merges their extra DLLs and signature-derived agency assemblies into one
        /// reference list, adds one method per handler through AddToCodeDom, and stamps the
        /// assembly version as one above the highest stored handler version.
        /// </summary>
        private Result BuildEntireDll(string assemblyName, string assemblyNameWithSuffix)
        {
            // Development runtime mode turns on debug information and keeps the compiler's temp
            // files.
            bool isDebug = false;
            Welririx8Config config = ServerApplication.ConfigContext.GetConfig("Welririx8") as Welririx8Config;
            if ((config != null) && (config.RuntimeMode == Welririx8Config.RuntimeModes.Development))
                isDebug = true;


            ArrayList usedTypeStrings = new ArrayList(0);
            ArrayList allAgencyAssemblies = new ArrayList(0);

            int version = 0;
            CodeCompileUnit dllDom = new CodeCompileUnit();
            ReferenceCommonAssemblies(dllDom);

            // Add path to HITSBase file
            if (m_owner.StartsWith("Welririx.HITS."))
                    dllDom.ReferencedAssemblies.Add(ServerApplication.Path + "/bin/HITSBase.dll");

            IEventHandlerCollection handlers = null;
            // Every handler in the set is compiled together, so saving one formula rebuilds all of
            // them.
            Result result = LoadSameDllHandlersCollection(assemblyName, out handlers);

            string fileName = null;
            Moniker monk = null;
            if (result.IsSuccess)
            {
                for (int i = 0; i < handlers.Count; i++)
                {
                    IEventHandler handler = handlers[i] as IEventHandler;
                    IWelririxEvent hEvent = handler.Event;

                    // Each handler's event record is loaded if needed, because its signature, name
                    // and namespace drive the generated method.
                    if (hEvent.IsLoaded == false)
                        hEvent.Load();

                    // The highest parsable DllVersion is tracked. Empty or non-numeric versions
                    // throw inside the try and are skipped.
                    try
                    {
                        version = Math.Max(version, int.Parse(handler.DllVersion));
                    }
                    catch
                    { }
                    
                    // The extra DLL lists of all handlers are merged, and each family's file name
                    // is added once.
                    string[] extraDLLs = handler.ExtraDLLsToInclude.Split(':');
                    //Agency.xml dll configuration preparation
                    AgencyUtils.AgencyConfig.OpenDocToRead();
                    foreach (string extraDLL in extraDLLs)                   
                    {
                        if (extraDLL.Length > 0)
                        {
                            result += AgencyUtils.AgencyConfig.GetCompFamilyFileName(ServerApplication.AgencyName, extraDLL, ref fileName);
                            if (fileName != null)
                            {
                                bool doesItContain = true;
                                for (int j = 0; j < allAgencyAssemblies.Count && doesItContain != false; j++)
                                {
                                    if ((string)allAgencyAssemblies[j] == fileName)
                                        doesItContain = false;
                                }

                                if (doesItContain)
                                {
                                    allAgencyAssemblies.Add(fileName);
                                }
                            }
                        }
                    }

                    // analyze the code for types used
                    ArrayList types = GetTypeStrings(hEvent.MethodSignature);
                    // Welririx parameter types are collected by name for the linked-assembly
                    // lookup after the loop, while agency types add their moniker's assembly
                    // straight away.
                    foreach (string type in types)
                    {
                        if (type.ToLower().StartsWith("welririx."))
                        {
                            bool doesItContain = true;
                            for (int j = 0; j < usedTypeStrings.Count && doesItContain != false; j++)
                            {
                                if ((string)usedTypeStrings[j] == type)
                                    doesItContain = false;
                            }

                            if (doesItContain)
                            {
                                usedTypeStrings.Add(type);
                            }
                        }
                        else
                            if (type.ToLower().StartsWith(ServerApplication.AgencyName.ToLower()))
                            {
                                result = ServerApplication.MonkConfig.LoadMoniker(type, false, ref monk);
                                if (result.IsSuccess)
                                {
                                    bool doesItContain = true;
                                    for (int j = 0; j < allAgencyAssemblies.Count && doesItContain != false; j++)
                                    {
                                        if ((string)allAgencyAssemblies[j] == type)
                                            doesItContain = false;
                                    }

                                    if (doesItContain)
                                    {
                                        allAgencyAssemblies.Add(monk.AssemblyName);
                                    }
                                }
                            }
                    }

                    // The handler's method is appended to the shared compile unit. A duplicate
                    // method name makes AddToCodeDom throw.
                    AddToCodeDom(hEvent, handler, handler.SourceCode, dllDom);
                }
            }
            // The new assembly version is one above the highest stored version, e.g. 5 gives
            // 1.0.6.0. SaveUserMethodAndRebuildDLL then stores the same number on the handlers.
            version++;
            
            // Linked agency file names for each Welririx type are merged in, skipping any already
            // present.
            foreach (string useType in usedTypeStrings)
            {
                ArrayList linkedObjList = GetWelririxAndAgencyLinkedComponents(useType);

                foreach (string linkedObj in linkedObjList)
                {
                    bool doesItContain = true;
                    for (int i = 0; i < allAgencyAssemblies.Count && doesItContain != false; i++)
                    {
                        if ((string)allAgencyAssemblies[i] == linkedObj)
                            doesItContain = false;
                    }

                    if (doesItContain)
                    {
                        allAgencyAssemblies.Add(linkedObj);
                    }
                }

            }

            string enhancementDirectoryName = ServerApplication.GetEnhancementDirectory();
            foreach (string alreadyAgencyDLL in allAgencyAssemblies)
            {
                dllDom.ReferencedAssemblies.Add(ServerApplication.Path + "/" + enhancementDirectoryName + "/bin/" + alreadyAgencyDLL);
            }

            // Assembly attributes on the compile unit; only AssemblyVersion changes from one build
            // to the next.
            dllDom.AssemblyCustomAttributes.Add(new CodeAttributeDeclaration("System.Reflection.AssemblyVersion",
                                                                         new CodeAttributeArgument(new CodePrimitiveExpression("1.0." + version + ".0"))));
            dllDom.AssemblyCustomAttributes.Add(new CodeAttributeDeclaration("System.Reflection.AssemblyCompany",
                                                                         new CodeAttributeArgument(new CodePrimitiveExpression("Welririx Information Technologies"))));
            dllDom.AssemblyCustomAttributes.Add(new CodeAttributeDeclaration("System.Reflection.AssemblyProduct",
                                                                         new CodeAttributeArgument(new CodePrimitiveExpression("Welririx Product"))));
            dllDom.AssemblyCustomAttributes.Add(new CodeAttributeDeclaration("System.Reflection.AssemblyCopyright",
                                                                         new CodeAttributeArgument(new CodePrimitiveExpression("Welririx Information Technologies, 2003"))));

            CompilerParameters compileParms = new CompilerParameters();


            // The output is the numbered file chosen by SaveUserMethodAndRebuildDLL, and it is
            // written to disk rather than kept in memory.
            compileParms.OutputAssembly = ServerApplication.Path + "/" + enhancementDirectoryName + "/bin/" + assemblyNameWithSuffix;
            compileParms.GenerateInMemory = false;
            if (isDebug)
                compileParms.IncludeDebugInformation = true;

            if (!Directory.Exists(ServerApplication.Path + "/" + enhancementDirectoryName + "/temp"))
                Directory.CreateDirectory(ServerApplication.Path + "/" + enhancementDirectoryName + "/temp");

            TempFileCollection tempFiles = new TempFileCollection(ServerApplication.Path + "/" + enhancementDirectoryName + "/temp", isDebug);
            compileParms.TempFiles = tempFiles;

            // The unit is also rendered to VB text and split into lines without carriage returns.
            // Those lines are passed with the handlers and compiler results to
            // RebuildFormulas.GenerateFormulaErrors to build the error report.
            StringWriter compileSW = new StringWriter();
            m_codeGen.GenerateCodeFromCompileUnit(dllDom, compileSW, m_oCodeGenOptions);
            string[] compiledRaw = compileSW.ToString().Replace("\r", "").Split('\n');

            CompilerResults results = m_codeCompiler.CompileAssemblyFromDom(compileParms, dllDom);
            // Check for errors
            if (results.Errors.Count > 0 || File.Exists(compileParms.OutputAssembly) == false)
            {
                // Compile errors leave the handler saved but the library unbuilt. The report goes
                // to the Status tab, and Compilation severity makes callers keep the editor open.
                if (results.Errors.Count > 0)
                {
                    string initialMessage = "This formula has been saved. However, the system failed to build the formula library due to problems with the following formulas:";
                    StringBuilder builder = RebuildFormulas.GenerateFormulaErrors(string.Empty, handlers, compiledRaw, results, initialMessage);
                    SetControlValueContaining("Ctrl_Errors", builder.ToString());
                    CmdSetCurrentTab cmdTab = new CmdSetCurrentTab("CentralTabPage", "Status");
                    this.Page.AddCommand(cmdTab);
                    return new Result(218, ResultSeverity.Compilation, "Code building failed. Correct the compiler errors.");
                }
                else
                {
                    string errorMessage = "Rule building failed, unable to load all required assemblies.\n\n";
                    foreach (string error in results.Output)
                    {
                        if (error.IndexOf("could not find library") != -1)      // if it's a file referencing error then show it otherwise lead on to assert popup
                            errorMessage += error + "\n";
                    }
                    return new Result(219, ResultSeverity.Error, errorMessage);
                }
            }
            return Result.Success;
        }

        /// <summary>
        /// Adds one handler's method to the compile unit, reusing or creating the namespace named
        /// by the event's DefaultNamespace and a class named after the component. The class name
        /// gets the formulas suffix when the editor's owner starts with the agency name and a dot.
        /// A method name already present in that class throws a ResultException instead of
        /// producing a duplicate.
        /// </summary>
        private void AddToCodeDom(IWelririxEvent welririxEvent, IEventHandler handler, string userCode, CodeCompileUnit dllDom)
        {
            string signature = welririxEvent.MethodSignature;
            string dbEventName = welririxEvent.Name;
            string currMethodName = handler.MethodName;
            string defaultNamespace = welririxEvent.DefaultNamespace;
            string ownerCompName = welririxEvent.BusinessObjectName;

            CodeNamespace cns = null;
            for (int i = 0; cns == null && i < dllDom.Namespaces.Count; i++)
            {
                CodeNamespace curr = dllDom.Namespaces[i];
                if (curr.Name == defaultNamespace)
                    cns = curr;
            }

            if (cns == null)
            {
                cns = new CodeNamespace(defaultNamespace);
                dllDom.Namespaces.Add(cns);
                AddCodeNamespaceImports(cns);
            }

            CodeTypeDeclaration codeType = null;
            string typeName = ownerCompName;

            if (m_owner.ToLower().StartsWith(ServerApplication.AgencyName.ToLower() + "."))
                typeName += "formulas";

            for (int i = 0; codeType == null && i < cns.Types.Count; i++)
            {
                CodeTypeDeclaration curr = cns.Types[i];
                if (curr.Name == typeName)
                    codeType = curr;
            }

            if (codeType == null)
            {
                codeType = new CodeTypeDeclaration(typeName);
                codeType.Attributes = MemberAttributes.Public;
                codeType.IsClass = true;
                cns.Types.Add(codeType);
            }

            CodeMemberMethod method = null;
            for (int i = 0; method == null && i < codeType.Members.Count; i++)
            {
                CodeMemberMethod currMethod = codeType.Members[i] as CodeMemberMethod;
                if (currMethod != null && currMethod.Name == currMethodName)
                    throw new ResultException(new Result(21, ResultSeverity.Error,
                        "Duplicate Method name found in XML: " + currMethodName));
            }

            method = new CodeMemberMethod();

            method.Attributes = MemberAttributes.Public;
            method.Name = currMethodName;
            method.ReturnType = new CodeTypeReference("Result");
            // Uses the same comma-split signature parsing as InMemoryCompileCode. Type.GetType
            // resolves framework names such as System.Int32, and other names are kept as text type
            // references.
            if (signature != null && signature.Length > 0)
            {
                int startIndex = 0;
                int endIndex = 0;
                bool isOut = false;
                while (endIndex > -1)
                {
                    CodeParameterDeclarationExpression cpde = null;

                    startIndex = endIndex;
                    isOut = false;
                    endIndex = signature.IndexOf(',', endIndex);
                    string theOne;
                    if (endIndex > 0)
                    {
                        theOne = signature.Substring(startIndex, endIndex - startIndex);
                        endIndex++;
                    }
                    else
                    {
                        theOne = signature.Substring(startIndex);
                    }
                    theOne = theOne.Trim();
                    if ((theOne != null) && (theOne.Length > 0))
                    {
                        //Strip off the "out" for reference parms.
                        string typeString = theOne.Substring(0, theOne.IndexOf(' '));
                        if (typeString.ToLower() == "out")
                        {
                            theOne = theOne.Substring(4).Trim();
                            isOut = true;
                        }
                        typeString = theOne.Substring(0, theOne.IndexOf(' '));
                        string parmName = theOne.Substring(theOne.IndexOf(' ')).Trim();

                        CodeTypeReference codeTypeRef;
                        Type type = Type.GetType(typeString);
                        if (type != null)
                            codeTypeRef = new CodeTypeReference(type);
                        else
                            codeTypeRef = new CodeTypeReference(typeString);

                        cpde = new CodeParameterDeclarationExpression(codeTypeRef, parmName);
                        cpde.Direction = isOut ? FieldDirection.Out : FieldDirection.In;
                        method.Parameters.Add(cpde);
                    }
                }
            }

            string topLevelTag, bottomLevelTag;
            // The wrapper code uses the editor owner's family together with the event's component
            // and name.
            EventCode.GenerateTopAndBottomCode(Languages.VB, Moniker.GetFamilyName(m_owner), ownerCompName, dbEventName,
                                                        out topLevelTag, out bottomLevelTag);

            // The first statement records the method name and display name, e.g. "BA57|Tax check".
            method.Statements.Add(new CodeCommentStatement("Function Name to Formula Name is: " + handler.MethodName + "|" + handler.HandlerDisplayName));
            method.Statements.Add(new CodeSnippetStatement(topLevelTag));
            method.Statements.Add(new CodeCommentStatement("Start User Code"));
            // Newline-then-carriage-return pairs in the stored code become plain newlines before
            // the code is inserted.
            method.Statements.Add(new CodeSnippetStatement(userCode.Replace("\n\r", "\n")));
            method.Statements.Add(new CodeCommentStatement("End User Code"));
            method.Statements.Add(new CodeSnippetStatement(bottomLevelTag));
            codeType.Members.Add(method);
        }

        /// <summary>
        /// Clears the code and display-name fields and marks the editor as writing a new formula.
        /// State values such as the handler key are left unchanged.
        /// </summary>
        public void ReinitializeApplet()
        {
            m_doIncrement = true;
            SetControlValue("Ctrl_Code", "");
            SetControlValue("Ctrl_DisplayName", "");
        }

        /// <summary>
        /// Only prepares the CodeDOM generator and compiler, and always reports success.
        /// </summary>
        public Result PrepareCodingAreas()
        {
            this.PrepareCodeDom();
            return Result.Success;
        }

        /// <summary>
        /// Help text for the Info tab. Page loaders get fixed HTML naming the business-object
        /// interface and variable. Other events use the event record's DefaultComment, or a
        /// localized string keyed by the event name when that is blank. A failed record load gives
        /// an empty string.
        /// </summary>
        public string GetWelririxComment()
        {
            if (m_codeTarget == CodeTarget.PageLoader)
            {
                // Class "Agency.Fam.Widget" yields "Agency.Fam.IWidget" and "oWidget". With no
                // dot, LastIndexOf returns -1, so "Widget" gives "IWidget" and "oWidget".
                // m_busObjClass must not be null here.
                string agencyBOI = m_busObjClass.Substring(0, m_busObjClass.LastIndexOf(".") + 1) + "I" + m_busObjClass.Substring(m_busObjClass.LastIndexOf(".") + 1);
                string welririxBONoun = "o" + m_busObjClass.Substring(m_busObjClass.LastIndexOf(".") + 1);
                return "Determines which pages to show, based on a " + agencyBOI +
                       " object named " + welririxBONoun +
                       " and an AgencyPageExtensionColl named coll"+
                       "<br><br>Example:<br><span style='font-size:10.0pt;font-family:\"Courier New\"'><span style='color:green'>'Show this page</span><br>" +
                       "coll( <span style='color:purple'>&quot;MyShowMeApplet&quot;</span> ).Show = <span style='color:blue'>True</span><br>"+
                       "<span style='color:green'>'Don't show this page</span><br>"+
                       "coll( <span style='color:purple'>&quot;MyDontShowMeApplet&quot;</span> ).Show = <span style='color:blue'>False</span>";
                
            }

            string family = Moniker.GetFamilyName(m_owner);
            string comp = Moniker.GetCompName(m_owner);

            string defaultComment = "";

            IWelririxEvent welririxEvent = (IWelririxEvent)ServerApplication.NewComponent("Welririx.Core.WelririxEvent", null, this.CurrentUser);
            welririxEvent.ProductFamilyName = family;
            welririxEvent.BusinessObjectName = comp;
            welririxEvent.Name = m_event;
            Result result = welririxEvent.Load();

            if (result.IsSuccess)
            {
                defaultComment = welririxEvent.DefaultComment;
                // A localized result of the form ![event]! is treated as no text and becomes
                // empty.
                if (defaultComment.Trim().Length == 0)
                {
                    defaultComment = LoadLocalString(m_event);
                    defaultComment = (defaultComment != ("![" + m_event + "]!")) ? defaultComment : "";
                }
            }
            return defaultComment;
        }

        /// <summary>
        /// Converts the C#-style signature into a VB parameter list, e.g. "Welririx.Fam.IWidget
        /// oWidget, out System.Int32 count" becomes "ByVal oWidget As Welririx.Fam.IWidget, ByRef
        /// count As Integer". Only System.Int32 and System.String are mapped to VB names; other
        /// types are copied as written.
        /// </summary>
        public string GetVBEventSignature()
        {
            string signature = GetCSEventSignature();
            string retVal = "";

            if (signature != null && signature.Length > 0)
            {
                int startIndex = 0;
                int endIndex = 0;
                bool isOut = false;
                while (endIndex > -1)
                {
                    bool lastOne = false;
                    startIndex = endIndex;
                    isOut = false;
                    endIndex = signature.IndexOf(',', endIndex);
                    string theOne;
                    if (endIndex > 0)
                    {
                        theOne = signature.Substring(startIndex, endIndex - startIndex);
                        endIndex++;
                    }
                    else
                    {
                        theOne = signature.Substring(startIndex);
                        lastOne = true;
                    }
                    theOne = theOne.Trim();
                    if ((theOne != null) && (theOne.Length > 0))
                    {
                        //Strip off the "out" for reference parms.
                        string typeString = theOne.Substring(0, theOne.IndexOf(' '));
                        if (typeString.ToLower() == "out")
                        {
                            theOne = theOne.Substring(4).Trim();
                            isOut = true;
                        }
                        typeString = theOne.Substring(0, theOne.IndexOf(' '));
                        string parmName = theOne.Substring(theOne.IndexOf(' ')).Trim();
                        retVal += (isOut ? "ByRef " : "ByVal ") + parmName + " As ";
                        switch (typeString)
                        {
                            case "System.Int32":
                                retVal += "Integer";
                                break;
                            case "System.String":
                                retVal += "String";
                                break;
                            default:
                                retVal += typeString;
                                break;
                        }
                        if (!lastOne)
                            retVal += ", ";
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Produces the "Type name, out Type name" parameter text that the tree and both compilers
        /// parse. Page loaders get a fixed two-parameter signature, and default events get one
        /// parameter typed by the owner's interface. Other events use the stored MethodSignature.
        /// For default and other events it also sets m_methodPrefix as a side effect.
        /// </summary>
        public string GetCSEventSignature()
        {
            string family = Moniker.GetFamilyName(m_owner);
            string comp = Moniker.GetCompName(m_owner);

            string signature = "";
            if (m_codeTarget == CodeTarget.PageLoader)
            {
                string agencyBOI = m_busObjClass.Substring(0, m_busObjClass.LastIndexOf(".") + 1) + "I" + m_busObjClass.Substring(m_busObjClass.LastIndexOf(".") + 1);
                string welririxBONoun = "o" + m_busObjClass.Substring(m_busObjClass.LastIndexOf(".") + 1);
                // Example: class "Agency.Fam.Widget" gives "Agency.Fam.IWidget oWidget,
                // Welririx.Core.AgencyPageExtensionColl coll".
                return agencyBOI + " " + welririxBONoun + ", Welririx.Core.AgencyPageExtensionColl coll";
            }
            else
            {
                if (IsDefaultEvent(m_event))
                {
                    m_methodPrefix = DefaultPrefix(m_event);
                    string ifaceString;
                    if (m_owner.StartsWith(ServerApplication.AgencyName + "."))
                        ifaceString = m_owner.Substring(0, m_owner.LastIndexOf(".") + 1) + m_owner.Substring(m_owner.LastIndexOf(".") + 1);
                    else
                        ifaceString = m_owner.Substring(0, m_owner.LastIndexOf(".") + 1) + "I" + m_owner.Substring(m_owner.LastIndexOf(".") + 1);

                    string welririxBONoun = "o" + m_owner.Substring(m_owner.LastIndexOf(".") + 1);
                    return ifaceString + " " + welririxBONoun;


                }

                IWelririxEvent welririxEvent = (IWelririxEvent)ServerApplication.NewComponent("Welririx.Core.WelririxEvent", null, this.CurrentUser);
                welririxEvent.ProductFamilyName = family;
                welririxEvent.BusinessObjectName = comp;
                welririxEvent.Name = m_event;
                Result result = welririxEvent.Load();

                // A failed load leaves the signature empty, so callers build no parameters and no
                // parameter nodes.
                if (result.IsSuccess)
                {
                    signature = welririxEvent.MethodSignature;
                    m_methodPrefix = welririxEvent.DefaultMethodPrefix;
                }
            }
            // Literal backslash-n and backslash-r text in the stored signature becomes spaces,
            // which the parsers' Trim then removes from each piece.
            signature = signature.Replace("\\n", " ");
            signature = signature.Replace("\\r", " ");

            return signature;

        }

        //helper that picks the tree icon for a property or method by its type
        private string GetAppropriateIconPath(MemberInfo member)
        {
            // Unlisted types keep the typemethod icon. A type name ending in collection, in any
            // case, overrides the switch, so Welririx.Fam.WidgetCollection gives typecollection.
            // The member must be a PropertyInfo or a MethodInfo, or the cast fails.
            string typeStr = "";

            string returnIcon = "typemethod";

            if (member is PropertyInfo)
                typeStr = ((PropertyInfo)member).PropertyType.ToString();
            else
                typeStr = ((MethodInfo)member).ReturnType.ToString();

            switch (typeStr)
            {
                case "System.Boolean":
                    returnIcon = "typebool"; break;
                case "System.Decimal":
                case "System.Integer":
                case "System.Float":
                case "System.Double":
                case "System.Int16":
                case "System.Int32":
                    returnIcon = "typenumber"; break;
                case "System.String":
                    returnIcon = "typestring"; break;
                case "System.DateTime":
                    returnIcon = "typedate"; break;
            }

            if (typeStr.ToLower().EndsWith("collection"))
                returnIcon = "typecollection";

            return returnIcon;
        }

        /// <summary>
        /// Expands a tree node on demand. Ids ending in :Props: or :Methods: are split into a type
        /// and a variable prefix. Non-Core ids are resolved through monikers and add property,
        /// enumeration, collection-item and agency nodes, while :Core: ids are reflected from
        /// Core.dll; any other node goes to SnippetTree. New nodes reach the browser as
        /// CmdAddTreeNode commands, and the method always returns success.
        /// </summary>
        public Result AddChildren()
        {
            Result result = Result.Success;
            ArrayList linkedAgencyAssemblies = null;

            //Cheap way to separate the two features, this allows to differentiate between methods/linked objects and snippet nodes.
            //Only use doubt would be in the case that someone puts a colon in their nodename and a reserved key matched.
            using (WelririxCXDReader cxdReader = new WelririxCXDReader())
            {

                TreeSelectionState selState = (TreeSelectionState)GetControlValueContaining("PropMethodTree");

                if (selState.ActionNodeId.EndsWith(":Props:") || selState.ActionNodeId.EndsWith(":Methods:"))
                {
                    bool reqProp = false;
                    if (selState.ActionNodeId.EndsWith(":Props:"))
                        reqProp = true;

                    // The id before the suffix, e.g. "Welririx.Fam.IWidget~oCase.Widget:Props:"
                    // gives "Welririx.Fam.IWidget~oCase.Widget".
                    string monkNameA = selState.ActionNodeId.Substring(0, selState.ActionNodeId.IndexOf(reqProp ? ":Props:" : ":Methods:"));

                    // get the saved values to access the contents of m_extraDLLs and use it in method tree creation (continuing the session done in InitialLoad)
                    GetSavedValues();
                    if (!selState.ActionNodeId.StartsWith(":Core:"))
                    {

                        // The text before the tilde is the type to reflect, and the text after it
                        // is the variable path used in inserted code. An id without a tilde makes
                        // monksN[1] throw.
                        string[] monksN = monkNameA.Split('~');
                        string monkN = monksN[0];
                        string onePart = monksN[1];

                        int lastIX3 = monkN.LastIndexOf('.');
                        Type placeHolder = null;
                        result += ServerApplication.GetType(monkN, out placeHolder);

                        if (placeHolder == null && monkN[lastIX3 + 1] == 'I')
                            monkN = monkN.Substring(0, lastIX3 + 1) + monkN.Substring(lastIX3 + 2);

                        Moniker monk2 = null;
                        result += ServerApplication.MonkConfig.LoadMoniker(monkN, false, ref monk2);
                        // An unknown moniker adds a single Not Available leaf under the expanded
                        // node.
                        if (monk2 == null)
                        {
                            TreeNodeWeb typeItemNA = new TreeNodeWeb(":NotAvailable:" + onePart, "<Not Available>");
                            typeItemNA.MightHaveChildren = false;
                            typeItemNA.IsInitiallyExpanded = false;

                            CmdAddTreeNode cmdA = new CmdAddTreeNode(GetDecoratedName("PropMethodTree"), selState.ActionNodeId,
                                typeItemNA, true);

                            this.Page.AddCommand(cmdA);
                        }
                        else
                        {
                            result += ServerApplication.LoadMonikerAssembly(monk2);

                            Type typ2 = null;
                            // For this one moniker the type is taken from a new component instance
                            // instead of the moniker's assembly.
                            if (monkN.ToLower() == "welririx.property.address")  // ASAUDIT-61092
                            {
                                IComponent oPrp = NewComponent("Welririx.Property.Address");
                                if ( oPrp != null) { typ2 = oPrp.GetType();  }
                            }
                            else typ2 = monk2.Assembly.GetType(monkN);
                            if (typ2 == null)
                            {
                                // Fallback: a case-insensitive lookup in the assembly that defines
                                // ServerApplication. Finding the type there resets the result to
                                // success.
                                typ2 = typeof(ServerApplication).Assembly.GetType(monkN, false, true);
                                if (typ2 != null)
                                    result = Result.Success;
                            }

                            if (reqProp)
                            {
                                //Props
                                PropertyInfo[] props = typ2.GetProperties().OrderBy(x => x.Name).ToArray();
                                // Properties are listed in name order. Hidden ones, and those
                                // outside the matching interface, are skipped.
                                foreach (PropertyInfo pi in props)

                                {
                                    if (HasFormulaInvisible(pi) || PartOfInterface(pi, typ2) == false)
                                        continue;
                                    // Welririx- or agency-typed properties become expandable
                                    // nodes; other properties fall through to a plain leaf further
                                    // down.
                                    if (pi.PropertyType.ToString().ToLower().StartsWith("welririx.") ||
                                    pi.PropertyType.ToString().ToLower().StartsWith(ServerApplication.AgencyName.ToLower() + "."))
                                    {
                                        bool isCollection = false;
                                        string typeString = pi.PropertyType.ToString();

                                        if (pi.PropertyType.ToString().ToLower().EndsWith("collection"))
                                            isCollection = true;

                                        // The id inserts "<variable>.<property>", e.g.
                                        // oCase.Widget. The tooltip shows the full type name and
                                        // the member description from the CXD reader.
                                        TreeNodeWeb typeItem = new TreeNodeWeb(":AddOK:" + onePart + "." + pi.Name, pi.Name);
                                        typeItem.IconUrl = "typemethod";
                                        typeItem.MightHaveChildren = false;
                                        typeItem.IsInitiallyExpanded = false;
                                        typeItem.IsSortedByText = false;
                                        typeItem.ToolTip = String.Format("Type: {0}{1}{2}", pi.PropertyType.FullName, Environment.NewLine, cxdReader.GetDescForMember(typ2, pi));

                                        // Types that have a moniker get Properties and Methods
                                        // children keyed by the property's type and the extended
                                        // variable path. Other types are checked for being an
                                        // enumeration.
                                        if (HasProperties(typeString))
                                        {
                                            TreeNodeWeb propItem = new TreeNodeWeb(typeString + "~" + onePart + "." + pi.Name + ":Props:", "Properties");
                                            propItem.IsInitiallyExpanded = false;
                                            propItem.IsSortedByText = true;
                                            propItem.MightHaveChildren = true;
                                            typeItem.Children.Add(propItem);
                                            TreeNodeWeb methodItem = new TreeNodeWeb(typeString + "~" + onePart + "." + pi.Name + ":Methods:", "Methods");
                                            methodItem.IsInitiallyExpanded = false;
                                            methodItem.IsSortedByText = true;
                                            methodItem.MightHaveChildren = true;
                                            typeItem.Children.Add(methodItem);
                                        }

                                        else
                                        {
                                            Type enumType;
                                            if (IsEnumeration(typeString, out enumType))
                                            {
                                                typeItem.DisplayText += " (Enumeration)";
                                                typeItem.IsSortedByText = true;

                                                // Enum values are listed in name order. Only literal
                                                // fields are used, which leaves out the enum's
                                                // instance value__ field.
                                                var enumValues = enumType.GetFields().OrderBy(x => x.Name).ToArray();

                                                foreach (FieldInfo eVal in enumValues)
                                                {
                                                    if (eVal.IsLiteral) //only not enum value pointers (will not move with object)
                                                    {
                                                        // An enum value id carries the property path and
                                                        // "Type.Value". InsertCode inserts only the text
                                                        // after the last tilde.
                                                        TreeNodeWeb enumValNode = new TreeNodeWeb(":AddOK:" + onePart + "." + pi.Name + "~" +
                                                            typeString + "." + eVal.Name + ":EnumValue:", eVal.Name);
                                                        enumValNode.IconUrl = "typemethod";
                                                        enumValNode.IsInitiallyExpanded = false;
                                                        enumValNode.IsSortedByText = true;
                                                        enumValNode.MightHaveChildren = false;
                                                        typeItem.Children.Add(enumValNode);
                                                    }
                                                }
                                            }
                                        }

                                        //No agency components when the property type or the owner is an agency type
                                        TreeNodeWeb agencyCompsRoot = null;
                                        if (!pi.PropertyType.ToString().ToLower().StartsWith(ServerApplication.AgencyName.ToLower() + ".") &&
                                            !typ2.ToString().ToLower().StartsWith(ServerApplication.AgencyName.ToLower() + "."))
                                        {
                                            string monkC2 = typeString;
                                            int lastIX2 = monkC2.LastIndexOf('.');
                                            if (monkC2[lastIX2 + 1] == 'I')
                                                monkC2 = monkC2.Substring(0, lastIX2 + 1) + monkC2.Substring(lastIX2 + 2);
                                            if (monkC2.ToLower().EndsWith("collection"))
                                                monkC2 = monkC2.Substring(0, monkC2.Length - 10);

                                            ArrayList linkedObjList = new ArrayList(0);
                                            result = MDStaticHelp.FindLinkedObjects(this.CurrentUser.GetProvider(), Moniker.GetFamilyName(monkC2), Moniker.GetCompName(monkC2), true, ref linkedObjList);
                                            if (linkedObjList != null && linkedObjList.Count > 0)
                                            {
                                                // The same lookup is repeated into
                                                // linkedAgencyAssemblies. Every linked family not
                                                // yet in m_extraDLLs is appended with a colon and
                                                // saved to state, so later compiles reference those
                                                // assemblies.
                                                result = MDStaticHelp.FindLinkedObjects(this.CurrentUser.GetProvider(), Moniker.GetFamilyName(monkC2), Moniker.GetCompName(monkC2), true, ref linkedAgencyAssemblies);


                                                foreach (string allAgencyAssembly in linkedAgencyAssemblies)
                                                {
                                                    string family = Moniker.GetFamilyName(allAgencyAssembly);
                                                    if (m_extraDLLs.IndexOf(family + ":") == -1) //if the extraDLL:String doesn't already contain the family, then add
                                                        m_extraDLLs += family + ":";
                                                }

                                                // save the extra DLLs back
                                                SaveStateValue("extraDLLs", m_extraDLLs);

                                                agencyCompsRoot = new TreeNodeWeb(onePart + "." + pi.Name + "AgencyComponents", "Agency Components");
                                                agencyCompsRoot.IconUrl = "typecollection";
                                                agencyCompsRoot.IsInitiallyExpanded = false;

                                                linkedObjList.Sort();
                                                foreach (string agencyClass in linkedObjList)
                                                {
                                                    string agencyComponentName = Moniker.GetCompName(agencyClass);
                                                    string agencyObjName = "o" + agencyComponentName;

                                                    // For collection properties the inserted call passes
                                                    // the element expression with (index), e.g.
                                                    // oCase.Widgets(index).
                                                    TreeNodeWeb agencyItem = new TreeNodeWeb(":AddOK:Dim " + agencyObjName + " as " + agencyClass + "\n" + agencyObjName + " = "
                                                        + agencyClass + ".GetInstanceFromParent (" + onePart + "." + pi.Name + (isCollection ? "(index)" : "") + ", res)", agencyObjName);
                                                    agencyItem.IconUrl = "typecollection";
                                                    agencyItem.IsInitiallyExpanded = false;
                                                    agencyCompsRoot.Children.Add(agencyItem);

                                                    TreeNodeWeb agencyPropItem = new TreeNodeWeb(agencyClass + "~" + agencyObjName + ":Props:", "Properties");
                                                    agencyPropItem.IsInitiallyExpanded = false;
                                                    agencyPropItem.IsSortedByText = true;
                                                    agencyPropItem.MightHaveChildren = true;
                                                    agencyItem.Children.Add(agencyPropItem);
                                                    TreeNodeWeb agencyMethodItem = new TreeNodeWeb(agencyClass + "~" + agencyObjName + ":Methods:", "Methods");
                                                    agencyMethodItem.IsInitiallyExpanded = false;
                                                    agencyMethodItem.IsSortedByText = true;
                                                    agencyMethodItem.MightHaveChildren = true;
                                                    agencyItem.Children.Add(agencyMethodItem);
                                                }
                                            }
                                        }

                                        // Non-collection properties take the Agency Components
                                        // node directly. Collection properties instead get a
                                        // Collection Item child that carries it.
                                        if (isCollection == false)
                                        {
                                            if (agencyCompsRoot != null)
                                                typeItem.Children.Add(agencyCompsRoot);
                                        }
                                        else
                                        {
                                            typeItem.IconUrl = "typecollection";
                                            // The element type is the property type without its
                                            // 10-character Collection suffix, and this id inserts
                                            // that type name.
                                            TreeNodeWeb typeItem2 = new TreeNodeWeb(":AddOK:" + typeString.Substring(0, typeString.Length - 10) + "~" + onePart + "." + pi.Name + "(index):CollItem:", "Collection Item");
                                            typeItem2.IconUrl = "typemethod";
                                            typeItem2.MightHaveChildren = false;
                                            typeItem2.IsInitiallyExpanded = false;
                                            typeItem2.IsSortedByText = false;

                                            TreeNodeWeb propItem2 = new TreeNodeWeb(typeString.Substring(0, typeString.Length - 10) + "~" + onePart + "." + pi.Name + "(index):Props:", "Properties");
                                            typeItem2.Children.Add(propItem2);

                                            propItem2.IsInitiallyExpanded = false;
                                            propItem2.IsSortedByText = true;
                                            propItem2.MightHaveChildren = true;

                                            TreeNodeWeb methodItem2 = new TreeNodeWeb(typeString.Substring(0, typeString.Length - 10) + "~" + onePart + "." + pi.Name + "(index):Methods:", "Methods");
                                            
                                            methodItem2.IsInitiallyExpanded = false;
                                            methodItem2.IsSortedByText = true;
                                            methodItem2.MightHaveChildren = true;

                                            typeItem2.Children.Add(methodItem2);

                                            if (agencyCompsRoot != null)
                                                typeItem2.Children.Add(agencyCompsRoot);
                                            typeItem.Children.Add(typeItem2);

                                            //add agency child nodes if this isn't an agency function.

                                            ArrayList linkedObjList2 = null;

                                            // A second agency lookup for the element type is
                                            // placed directly under the collection node. Its
                                            // inserted call passes the variable path without the
                                            // property name.
                                            if (!pi.PropertyType.ToString().ToLower().StartsWith(ServerApplication.AgencyName.ToLower() + ".") &&
                                            !typ2.ToString().ToLower().StartsWith(ServerApplication.AgencyName.ToLower() + "."))
                                            {

                                                result = MDStaticHelp.FindLinkedObjects(this.CurrentUser.GetProvider(), Moniker.GetFamilyName(typeString.Substring(0, typeString.Length - 10)),
                                                                                            Moniker.GetCompName(typeString.Substring(0, typeString.Length - 10)), true, ref linkedObjList2);
                                                if (linkedObjList2 != null && linkedObjList2.Count > 0)
                                                {

                                                    TreeNodeWeb agencyCompsRoot2 = new TreeNodeWeb(onePart + "." + pi.Name + "ItemAgencyComponents", "Agency Components");
                                                    agencyCompsRoot2.IconUrl = "typecollection";
                                                    agencyCompsRoot2.IsInitiallyExpanded = false;

                                                    typeItem.Children.Add(agencyCompsRoot2);

                                                    linkedObjList2.Sort();
                                                    foreach (string agencyClass in linkedObjList2)
                                                    {
                                                        string agencyComponentName = Moniker.GetCompName(agencyClass);
                                                        string agencyObjName = "o" + agencyComponentName;

                                                        TreeNodeWeb agencyItem = new TreeNodeWeb(":AddOK:Dim " + agencyObjName + " as " + agencyClass + "\n" + agencyObjName + " = "
                                                            + agencyClass + ".GetInstanceFromParent (" + onePart + ", res)", agencyObjName);
                                                        agencyItem.IconUrl = "typecollection";
                                                        agencyItem.IsInitiallyExpanded = false;
                                                        agencyCompsRoot2.Children.Add(agencyItem);

                                                        TreeNodeWeb agencyPropItem = new TreeNodeWeb(agencyClass + "~" + agencyObjName + ":Props:", "Properties");
                                                        agencyPropItem.IsInitiallyExpanded = false;
                                                        agencyPropItem.IsSortedByText = true;
                                                        agencyPropItem.MightHaveChildren = true;
                                                        agencyItem.Children.Add(agencyPropItem);
                                                        TreeNodeWeb agencyMethodItem = new TreeNodeWeb(agencyClass + "~" + agencyObjName + ":Methods:", "Methods");
                                                        agencyMethodItem.IsInitiallyExpanded = false;
                                                        agencyMethodItem.IsSortedByText = true;
                                                        agencyMethodItem.MightHaveChildren = true;
                                                        agencyItem.Children.Add(agencyMethodItem);
                                                    }
                                                }
                                            }
                                        }

                                        // The finished node is sent to the browser as a child of
                                        // the expanded node.
                                        CmdAddTreeNode cmd = new CmdAddTreeNode(GetDecoratedName("PropMethodTree"), selState.ActionNodeId,
                                            typeItem, true);

                                        this.Page.AddCommand(cmd);
                                    }
                                    else
                                    {
                                        // Non-Welririx properties become leaves whose icon follows
                                        // the property type.
                                        TreeNodeWeb typeItem = new TreeNodeWeb(":AddOK:" + onePart + "." + pi.Name, pi.Name);
                                        typeItem.MightHaveChildren = false;
                                        typeItem.IconUrl = GetAppropriateIconPath(pi);
                                        typeItem.ToolTip = String.Format("Type: {0}{1}{2}", pi.PropertyType.FullName, Environment.NewLine, cxdReader.GetDescForMember(typ2, pi));

                                        CmdAddTreeNode cmd = new CmdAddTreeNode(GetDecoratedName("PropMethodTree"), selState.ActionNodeId,
                                                                                    typeItem, true);

                                        this.Page.AddCommand(cmd);
                                    }
                                }
                            }
                            else
                            {
                                //Methods
                                MethodInfo[] meths = typ2.GetMethods().OrderBy(x => x.Name).ToArray();

                                // Methods are listed in name order, one node per overload, without
                                // hidden ones or property accessors. The label and the inserted
                                // text are the name followed by parameter types and names, e.g.
                                // "oCase.Save (System.Int32 mode)".
                                List<MethodInfo> methods = new List<MethodInfo>();

                                foreach (MethodInfo mi in meths)
                                if (HasFormulaInvisible(mi) == false && mi.IsPublic && mi.Name.ToLower().StartsWith("get_") == false &&
                                        mi.Name.ToLower().StartsWith("set_") == false)
                                        methods.Add(mi);

                                foreach (MethodInfo mi in methods)
                                {
                                    string methName = mi.Name + " (";
                                    ParameterInfo[] prms = mi.GetParameters();
                                    for (int i = 0; i < prms.Length; i++)
                                    {
                                        ParameterInfo pi = prms[i];
                                        methName += pi.ParameterType.ToString() + " " + pi.Name;
                                        if (i != (prms.Length - 1))
                                            methName += ", ";
                                    }
                                    methName += ")";
                                    string methId = ":AddOK:" + onePart + "." + methName;
                                    TreeNodeWeb typeItem = new TreeNodeWeb(methId, methName);
                                    typeItem.MightHaveChildren = false;
                                    typeItem.IconUrl = GetAppropriateIconPath(mi);
                                    typeItem.ToolTip = cxdReader.GetDescForMember(typ2, mi);

                                    CmdAddTreeNode cmd = new CmdAddTreeNode(GetDecoratedName("PropMethodTree"), selState.ActionNodeId,
                                        typeItem, true);

                                    this.Page.AddCommand(cmd);
                                }
                            }
                        }
                    }
                    else
                    {
                        //Get the full type name by removing the ":Core:" prefix and the ":Props:"/":Methods:" suffix.
                        Assembly coreDllAsm = Assembly.LoadFrom(ServerApplication.Path + "/bin/Core.dll");
                        // ":Core:Welririx.Core.ServerApplication:Props:" loses its six-character
                        // prefix and its seven-character suffix (nine for :Methods:), leaving
                        // "Welririx.Core.ServerApplication".
                        string fullTypeName = selState.ActionNodeId.Substring(6);
                        fullTypeName = fullTypeName.Substring(0, fullTypeName.Length - (reqProp ? 7 : 9));

                        Type acquiredType = coreDllAsm.GetType(fullTypeName);
                        if (fullTypeName == "Welririx.Core.ServerApplication")
                        {
                            // ServerApplication properties appear only when one of their accessors
                            // is static, and they insert ServerApplication.<name>.
                            if (reqProp)
                            {
                                //Props
                                PropertyInfo[] props = acquiredType.GetProperties().OrderBy(x => x.Name).ToArray();
                                foreach (PropertyInfo pi in props)
                                {
                                    if (HasFormulaInvisible(pi) == false)
                                    {
                                        MethodInfo[] accessors = pi.GetAccessors(false);
                                        bool ok = false;
                                        foreach (MethodInfo accessor in accessors)
                                        {
                                            if (accessor.IsStatic == true)
                                                ok = true;
                                        }
                                        if (ok)
                                        {
                                            TreeNodeWeb typeItem = new TreeNodeWeb(":AddOK:" + "ServerApplication" + "." + pi.Name, pi.Name);
                                            typeItem.MightHaveChildren = false;
                                            typeItem.IconUrl = GetAppropriateIconPath(pi);
                                            typeItem.ToolTip = String.Format("Type: {0}{1}{2}", pi.PropertyType.FullName, Environment.NewLine, cxdReader.GetDescForMember(acquiredType, pi));
                                            CmdAddTreeNode cmd = new CmdAddTreeNode(GetDecoratedName("PropMethodTree"), selState.ActionNodeId,
                                                                                        typeItem, true);

                                            this.Page.AddCommand(cmd);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                //Methods
                                MethodInfo[] meths = acquiredType.GetMethods().OrderBy(x => x.Name).ToArray();

                                // The list compares MethodInfo objects, so each distinct overload
                                // gets its own node.
                                List<MethodInfo> methods = new List<MethodInfo>();

                                foreach (MethodInfo mi in meths)
                                {
                                    if (HasFormulaInvisible(mi) == false
                                        && mi.IsPublic && mi.Name.ToLower().StartsWith("get_") == false && mi.Name.ToLower().StartsWith("set_") == false)
                                    {
                                        if (!(methods.Contains(mi)))
                                        {
                                            methods.Add(mi);
                                        }
                                        else if (mi.DeclaringType.ToString().IndexOf("Collection") > 0)
                                        {
                                            methods.Remove(mi);
                                            methods.Add(mi);
                                        }
                                    }
                                }

                                foreach (MethodInfo mi in methods)
                                {
                                    string methName = mi.Name + " (";
                                    ParameterInfo[] prms = mi.GetParameters();
                                    for (int i = 0; i < prms.Length; i++)
                                    {
                                        ParameterInfo pi = prms[i];
                                        methName += pi.ParameterType.ToString() + " " + pi.Name;
                                        if (i != (prms.Length - 1))
                                            methName += ", ";
                                    }
                                    methName += ")";
                                    string methId = ":AddOK:ServerApplication." + methName;
                                    TreeNodeWeb typeItem = new TreeNodeWeb(methId, methName);
                                    typeItem.MightHaveChildren = false;
                                    typeItem.IconUrl = GetAppropriateIconPath(mi);
                                    typeItem.ToolTip = cxdReader.GetDescForMember(acquiredType, mi);
                                    CmdAddTreeNode cmd = new CmdAddTreeNode(GetDecoratedName("PropMethodTree"), selState.ActionNodeId,
                                        typeItem, true);

                                    this.Page.AddCommand(cmd);
                                }
                            }
                        }
                        else
                        {
                            // Other Core.dll types are listed with the fixed variable name coll,
                            // which is the name the page-loader signature gives the extension
                            // collection.
                            if (reqProp)
                            {
                                //Props
                                PropertyInfo[] props = acquiredType.GetProperties().OrderBy(x => x.Name).ToArray();
                                foreach (PropertyInfo pi in props)
                                {
                                    if (HasFormulaInvisible(pi))
                                        continue;

                                    TreeNodeWeb typeItem = new TreeNodeWeb(":AddOK:" + "coll" + "." + pi.Name, pi.Name);
                                    typeItem.MightHaveChildren = false;
                                    typeItem.IconUrl = GetAppropriateIconPath(pi); 
                                    typeItem.ToolTip = String.Format("Type: {0}{1}{2}", pi.PropertyType.FullName, Environment.NewLine, cxdReader.GetDescForMember(acquiredType, pi));
                                    CmdAddTreeNode cmd = new CmdAddTreeNode(GetDecoratedName("PropMethodTree"), selState.ActionNodeId,
                                                                                typeItem, true);

                                    this.Page.AddCommand(cmd);
                                }
                            }
                            else
                            {
                                //Methods
                                MethodInfo[] meths = acquiredType.GetMethods().OrderBy(x => x.Name).ToArray();
                                // Methods here are keyed by name, so only one overload per name is
                                // shown. A later overload whose declaring type name contains
                                // Collection after its first character replaces the earlier one.
                                // Hashtable enumeration does not keep the name order applied
                                // above.
                                Hashtable methods = new Hashtable(0);
                                foreach (MethodInfo mi in meths)
                                {
                                    if (HasFormulaInvisible(mi) == false && mi.IsPublic && mi.Name.ToLower().StartsWith("get_") == false &&
                                        mi.Name.ToLower().StartsWith("set_") == false)
                                    {
                                        if (!methods.Contains(mi.Name))
                                            methods.Add(mi.Name, mi);
                                        else if (mi.DeclaringType.ToString().IndexOf("Collection") > 0)
                                        {
                                            methods.Remove(mi.Name);
                                            methods.Add(mi.Name, mi);
                                        }
                                    }
                                }

                                foreach (DictionaryEntry de in methods)
                                {
                                    string methName = de.Key.ToString() + " (";
                                    ParameterInfo[] prms = ((MethodInfo)de.Value).GetParameters();
                                    for (int i = 0; i < prms.Length; i++)
                                    {
                                        ParameterInfo pi = prms[i];
                                        methName += pi.ParameterType.ToString() + " " + pi.Name;
                                        if (i != (prms.Length - 1))
                                            methName += ", ";
                                    }
                                    methName += ")";
                                    string methId = ":AddOK:coll." + methName; 
                                    TreeNodeWeb typeItem = new TreeNodeWeb(methId, methName);
                                    typeItem.MightHaveChildren = false;
                                    typeItem.IconUrl = GetAppropriateIconPath((MethodInfo) de.Value);
                                    typeItem.ToolTip = cxdReader.GetDescForMember(acquiredType, (MethodInfo)de.Value);

                                    CmdAddTreeNode cmd = new CmdAddTreeNode(GetDecoratedName("PropMethodTree"), selState.ActionNodeId,
                                        typeItem, true);

                                    this.Page.AddCommand(cmd);
                                }
                            }
                        }
                    }
                }
                else
                {
                    //Snippet category nodes
                    SnippetTree tree = new SnippetTree(GetDecoratedName("PropMethodTree"), new SnippetTree.AddPageCommand(AddCommand), new SnippetTree.CreateComponent(CreateComponent));
                    // Snippet children get no context menu here, and the family filter matches the
                    // one in AddCodeSnippetNodes.
                    tree.ShowContextMenu = false;
                    if (m_owner == null)
                        m_owner = (string)GetStateValue("owner");
                    if (m_owner != null && m_owner.Contains("."))
                        tree.ProductFamily = m_owner.Substring(0, m_owner.LastIndexOf("."));

                    tree.PopulateNodeChildren(selState);
                }
            }
            return Result.Success;

        }

        private bool HasProperties(string lookupMoniker)
        {
            Result result = Result.Success;
            bool returnVal = true;
            Moniker monk = null;
            int lastIX2 = lookupMoniker.LastIndexOf('.');
            if (lookupMoniker[lastIX2 + 1] == 'I')
                lookupMoniker = lookupMoniker.Substring(0, lastIX2 + 1) + lookupMoniker.Substring(lastIX2 + 2);
            result = ServerApplication.MonkConfig.LoadMoniker(lookupMoniker, false, ref monk);
            if (monk == null)
                returnVal = false;
            return returnVal;

        }

        /// <summary>
        /// Resolves the type through ServerApplication.GetType. When that fails, it tries a
        /// case-insensitive lookup in the assembly that defines Result. If neither lookup finds the
        /// type, enumType is null and the answer is false.
        /// </summary>
        private bool IsEnumeration(string typeString, out Type enumType)
        {
            Result result = Result.Success;
            bool returnVal = false;

            result = ServerApplication.GetType(typeString, out enumType);
            if (result.IsSuccess)
            {
                returnVal = enumType.IsEnum;
            }
            else
            {
                //Load Custom Types in Special cases as well - like collection classes, eg. RowFilters
                Assembly cachedAssy = result.GetType().Assembly;
                enumType = cachedAssy.GetType(typeString, false, true);
                if (enumType != null)
                    returnVal = enumType.IsEnum;
            }

            return returnVal;
        }

        /// <summary>
        /// Inserts the text for the chosen tree node into the client-side editor. The text comes
        /// either from an ':AddOK:' id or from a stored snippet.
        /// </summary>
        public Result InsertCode()
        {
            Result result = Result.Success;

            TreeSelectionState selState = (TreeSelectionState)GetControlValueContaining("PropMethodTree");

            string monkName = selState.ActionNodeId;

            if (monkName.StartsWith(":AddOK:"))
            {
                // After the prefix is removed, :CollItem: ids keep only the element type before
                // the tilde, and :EnumValue: ids keep the "Type.Value" part after the last tilde.
                // Other ':AddOK:' ids insert their remaining text as it stands.
                monkName = monkName.Substring(7);
                if (monkName.EndsWith(":CollItem:"))
                    monkName = monkName.Substring(0, monkName.IndexOf('~'));
                else if (monkName.EndsWith(":EnumValue:"))
                {
                    monkName = monkName.Replace(":EnumValue:", "");
                    monkName = monkName.Substring(monkName.LastIndexOf('~') + 1);
                }
            }
            else
            {
                // Snippet nodes insert the stored snippet's code. Any other node inserts its id
                // unchanged, so a parameter node inserts its parameter name.
                if (SnippetTree.IsSnippetNode(selState))
                {
                    Snippet snippet = NewComponent("Welririx.Core.Snippets.Snippet") as Snippet;
                    snippet.SnippetKey = SnippetTree.GetKey(selState);
                    result = snippet.LoadByKey();
                    if (result.IsSuccess)
                        monkName = snippet.Code;
                }
            }

            if (!string.IsNullOrEmpty(monkName))
            {

                // The text is quoted for JavaScript and appended to the editor in the browser.
                CmdRenderScript cmdScript = new CmdRenderScript("GetCurrentView().appendToEditor(" + JSUtils.Quote(monkName) + ");");

                this.Page.AddCommand(cmdScript);
            }


            return result;
        }

        /// <summary>
        /// Imports placed in every generated namespace, for both the in-memory check and the full
        /// build, so formula code can name types from these namespaces without qualification.
        /// </summary>
        private void AddCodeNamespaceImports(CodeNamespace ns)
        {
            ns.Imports.Add(new CodeNamespaceImport("System"));
            ns.Imports.Add(new CodeNamespaceImport("System.Web"));
            ns.Imports.Add(new CodeNamespaceImport("System.Collections"));
            ns.Imports.Add(new CodeNamespaceImport("System.Data"));
            ns.Imports.Add(new CodeNamespaceImport("System.Collections.Generic"));
            ns.Imports.Add(new CodeNamespaceImport("System.Linq"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.Core"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.Core.Business"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.Core.Data"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.Core.AccessControl"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Building"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Electric"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Fleet"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.FleetMgmt"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.IndWaste"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Park"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Plant"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Railway"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Reservoir"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Roadway"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Sewer"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Storm"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Street"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.UsageArea"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.AssetManagement.Water"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.Billing"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.Cashiering"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.CDR"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.CDR.Building"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.CDR.BusinessLicense"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.CDR.CodeEnforcement"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.CDR.Planning"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.CDR.Project"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.CDR.TradeLicense"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.CDR.Use"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.CRM"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.Inventory"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.Property"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.Resources"));
            ns.Imports.Add(new CodeNamespaceImport("Welririx.WorkManagement"));
        }

        /// <summary>
        /// Assemblies referenced by both compiles: three from the server bin folder plus the
        /// framework System, System.Web, System.Xml, System.Data, System.Core and System.Xml.Linq
        /// libraries.
        /// </summary>
        private void ReferenceCommonAssemblies(System.CodeDom.CodeCompileUnit unit)
        {
            unit.ReferencedAssemblies.Add(Path.Combine(Welririx.Core.ServerApplication.Path, @"bin/Core.dll"));
            unit.ReferencedAssemblies.Add(Path.Combine(Welririx.Core.ServerApplication.Path, @"bin/Configuration.dll"));
            unit.ReferencedAssemblies.Add(Path.Combine(Welririx.Core.ServerApplication.Path, @"bin/Welririx.Core.DataManagement.dll"));
            unit.ReferencedAssemblies.Add("System.dll");
            unit.ReferencedAssemblies.Add("System.Web.dll");
            unit.ReferencedAssemblies.Add("System.Xml.dll");
            unit.ReferencedAssemblies.Add("System.Data.dll");
            unit.ReferencedAssemblies.Add("System.Core.dll");
            unit.ReferencedAssemblies.Add("System.Xml.Linq.dll");
        }

        /// <summary>
        /// Scans code that contains Dim for space-separated words that begin with the agency name,
        /// and collects the file name for each word's family, taken from its second dotted part.
        /// For example, "Dim o As Agency.Fam.Widget" looks up family Fam.
        /// </summary>
        private void GetAgencyReferenceAssemblies(string sourcecode, out ArrayList allAgencyAssemblies)
        {
            allAgencyAssemblies = new ArrayList();            
            string fileName = null;

            if (allAgencyAssemblies != null)
            {

                if (sourcecode != null && sourcecode.Length > 0 && sourcecode.IndexOf(@"Dim") > -1)
                {
                    string[] litList = sourcecode.Split(' ');
                    if (litList.Length > 0)
                    {
                        foreach (string lit in litList)
                        {
                            if (lit.StartsWith(ServerApplication.AgencyName))
                            {
                                string[] litParts = lit.Split('.');
                                if (litParts.Length > 0 && litParts[0].ToUpper().CompareTo(ServerApplication.AgencyName.ToUpper()) == 0)
                                {
                                    AgencyUtils.AgencyConfig.GetCompFamilyFileName(ServerApplication.AgencyName, litParts[1], ref fileName);
                                    if ((fileName != null) && (!allAgencyAssemblies.Contains(fileName)))
                                    {
                                        allAgencyAssemblies.Add(fileName);
                                    }
                                }
                            }
                        }
                    }

                }
                
            }
        }

        /// <summary>
        /// Opens the product family selector as a child applet. ProductFamilyReferenceAdded is
        /// called back with the chosen family.
        /// </summary>
        public Result AddReference()
        {
            Result result = Result.Success;
            result += CallChildApplet("Welririx.MetaData.ProductFamilySelectorApplet", new EventDelegate(ProductFamilyReferenceAdded), true);
            return result;
        }

        /// <summary>
        /// Removes the grid's deleted keys from the cached handler's extra DLL list and redraws the
        /// grid. When nothing was deleted, nothing changes.
        /// </summary>
        public Result DeleteReference()
        {
            Result result = Result.Success;
            String[] deleted = ReferencesGridState.DeletedKeys.Cast<String>().ToArray();
            if (deleted.Length > 0)
            {
                EventHandler.RemoveExtraDll(deleted);
                RefreshReferencesTable();
            }
            return result;
        }

        /// <summary>
        /// Callback from the selector: parameters[0] is the chosen ProductFamilyKey as an int. The
        /// family's name is added to the cached handler's extra DLLs and the grid is refreshed; a
        /// missing family adds nothing.
        /// </summary>
        public Result ProductFamilyReferenceAdded(params object[] parameters)
        {
            Result result = Result.Success;
            if (parameters.Length > 0)
            {
                IProductFamily productFamily = ServerApplication.NewComponent<IProductFamily>(this.CurrentUser);
                productFamily.ProductFamilyKey = (int)parameters[0];
                result += productFamily.LoadByKey();
                if (result.IsSuccess && !result.IsNoDataFound)
                {
                    String name = productFamily.Name;
                    EventHandler.AddExtraDll(name);
                    RefreshReferencesTable();
                }
            }
            return result;
        }

        /// <summary>
        /// Loads the References tab control, then fills its grid from the cached handler.
        /// </summary>
        public Result ReferencesTabSelected()
        {
            Result result = this.FillTab(VContext.SourceID, "refPage", PagePath + "/ReferencesCtrl.ascx");            
            RefreshReferencesTable();
            return result;
        }

        /// <summary>
        /// A single-column table; RefreshReferencesTable writes each family name into column 0.
        /// </summary>
        private static DataTable CreateReferencesTable()
        {
            DataTable table = new DataTable()
            {
                Columns =
                {
                   new DataColumn("ProductFamilyName", typeof(String))
                }
            };
            return table;
        }

        /// <summary>
        /// Reuses and clears the grid's existing table when there is one, otherwise builds a new
        /// one. It also copies the handler's extra DLL text into state, so GetSavedValues, and
        /// through it the next compile or save, sees the edited list.
        /// </summary>
        private void RefreshReferencesTable()
        {
            DataTable table;
            DataView dataView = ReferencesGridState.DataSource as DataView;
            if (dataView != null)
            {
                table = dataView.Table;
                table.Rows.Clear();
            }
            else
            {
                table = CreateReferencesTable();
            }
            String[] referenced = EventHandler.GetExtraDllsToInclude();
            SaveStateValue("extraDLLs", EventHandler.ExtraDLLsToInclude);
            for (int i = 0; i < referenced.Length; ++i)
            {
                String extraDll = referenced[i];
                DataRow row = table.NewRow();
                row[0] = extraDll;
                table.Rows.Add(row);
            }

            ReferencesGridState.AddData(table);
        }

        /// <summary>
        /// Grid state from the live grid control when it exists, otherwise from the posted control
        /// value. When neither is found, an Error result is asserted.
        /// </summary>
        private GridState ReferencesGridState
        {
            get
            {
                GridState gridState;
                Grid grid = FindControl("referencesGrid") as Grid;
                if (grid == null)
                {
                    gridState = GetControlValueContaining("referencesGrid") as GridState;
                }
                else
                {
                    gridState = grid.State;
                }
                if (gridState == null)
                {
                    new Result(0, ResultSeverity.Error, string.Format("Unable to find grid with id '{0}'", "referencesGrid")).Assert();
                }
                return gridState;
            }
        }
    }
}

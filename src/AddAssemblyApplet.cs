/*
 * Lets a user pick a DLL from the configured assembly folder, list the public methods whose
 * parameters match a stored signature, and save the chosen methods as handlers of an event.
 * InitView records the family, business object, event name and signature, then opens
 * AddAssembly.aspx. The four fields survive each round trip through SaveStateSettings and
 * RetrieveStateSettings, while the signature passes once through the "Signature" state value into
 * the ebSignature box. InitialLoad fills grDLLs with file names, and SelectAssembly turns the
 * selected name into a path for GetMethodsFromAssembly. That method reflects over the assembly and
 * fills GdAssemblyMethods, filtering with ConvertBuiltInType and CheckSignature unless
 * CheckBoxShowAll is ticked. Close creates the event if it does not exist yet, adds one handler
 * per selected method row and passes the handlers to CloseView.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.IO;
using System.Reflection;
using System.Web.UI.WebControls;

using Welririx.Core;
using Welririx.Core.AgencyUtils;
using Welririx.Core.Business;
using Welririx.Core.AccessControlManagement;

using Welririx.UI.Web;
using Welririx.UI.Web.Controls;
using Welririx.UI.Web.ControlsManager;

namespace Welririx.EventMaintenance
{
    public class AddAssemblyApplet : ChildVisualApplet
    {
        /// <summary>
        /// These hold the four values passed to InitView. Close uses the family, business object
        /// and event name to find or create the event, and the signature is both the method filter
        /// in GetMethodsFromAssembly and, for a new event, its MethodSignature.
        /// </summary>
        private string m_signature = null;
        private string m_busObj = null;
        private string m_eventname = null;
        private string m_family = null;

        protected override string PageUrl
        {
            get
            {
                return this.PagePath + "/AddAssembly.aspx";
            }
        }

        public Result InitView(string family, string busObj, string signature, string eventname)
        {
            Result result = Result.Success;

            // The signature is also saved under its own key because InitialLoad reads it once into
            // ebSignature and then clears it, apart from the field round trip done by
            // SaveStateSettings.
            this.SaveStateValue("Signature", signature);
            m_signature = signature;
            m_busObj = busObj;
            m_eventname = eventname;
            m_family = family;

            this.OpenWindow(PageUrl, 800, 516);

            return Result.Success;
        }

        /// <summary>
        /// Clears the one-shot Signature key and the four m_ keys written by SaveStateSettings, so
        /// none of this applet's values stay in state after cleanup.
        /// </summary>
        protected override void CleanUpStateSettings()
        {
            base.CleanUpStateSettings();
            this.ClearStateValue("Signature");
            this.ClearStateValue("m_signature");
            this.ClearStateValue("m_busObj");
            this.ClearStateValue("m_eventname");
            this.ClearStateValue("m_family");

        }

        protected override Result InitialLoad()
        {
            base.InitialLoad();
            // The cast accepts a string or null, and the key is cleared straight after, so a later
            // InitialLoad finds no saved signature unless InitView stored one again.
            this.SetControlValue("ebSignature", (string)this.GetStateValue("Signature"));
            this.ClearStateValue("Signature");

            LoadAssemblyGrid();

            return Result.Success;
        }

        /// <summary>
        /// Builds a one-column table (ASSEMBLYNAME) of the file names, not paths, of the *.dll
        /// files in AgencyConfig.PhysicalAssemblyPath and hands it to grDLLs, and SelectAssembly
        /// later joins a selected name back onto that folder. If the folder does not exist the grid
        /// still gets an empty table, and if grDLLs is not found nothing happens.
        /// </summary>
        private void LoadAssemblyGrid()
        {
            Grid gridAssemblyList = (Grid)this.FindControl("grDLLs");
            if (gridAssemblyList != null)
            {
                DataTable tableTemp = new DataTable();
                DataColumn[] columnsTemp = new DataColumn[1];
                columnsTemp[0] = new DataColumn("ASSEMBLYNAME");
                tableTemp.Columns.AddRange(columnsTemp);

                DirectoryInfo dirInfo = new DirectoryInfo(AgencyConfig.PhysicalAssemblyPath);
                if (dirInfo.Exists)
                {
                    // GetFiles with only a pattern searches the top level of the folder, so DLLs
                    // in subfolders are not listed.
                    FileInfo[] afiles = dirInfo.GetFiles("*.dll");
                    foreach (FileInfo fiTemp in afiles)
                    {
                        tableTemp.Rows.Add(new object[] { fiTemp.Name });
                    }
                }

                gridAssemblyList.AddData(tableTemp, false);
            }
        }

        /// <summary>
        /// Restores the four fields that SaveStateSettings wrote, so Close and the signature filter
        /// see the values InitView set on an earlier request.
        /// </summary>
        protected override Result RetrieveStateSettings()
        {
            Result result = base.RetrieveStateSettings();

            m_signature = (string)this.GetStateValue("m_signature");
            m_busObj = (string)this.GetStateValue("m_busObj");
            m_eventname = (string)this.GetStateValue("m_eventname");
            m_family = (string)this.GetStateValue("m_family");

            return result;
        }

        /// <summary>
        /// Writes the fields under the same m_ keys that RetrieveStateSettings reads and
        /// CleanUpStateSettings clears, so the key names must match in all three places.
        /// </summary>
        protected override void SaveStateSettings(bool final)
        {
            base.SaveStateSettings(final);

            this.SaveStateValue("m_signature", m_signature);
            this.SaveStateValue("m_busObj", m_busObj);
            this.SaveStateValue("m_eventname", m_eventname);
            this.SaveStateValue("m_family", m_family);

        }

        /// <summary>
        /// Normalizes a type name so that reflected names and typed signatures compare alike. The
        /// name is lower-cased, trimmed and stripped of a leading 'system.', and then int32, single
        /// and boolean, with any number of [] pairs, become int, float and bool. For example,
        /// 'System.Int32[]' becomes 'system.int32[]', then 'int32[]', then 'int[]', while
        /// 'System.String' becomes 'string' and 'Int64' stays 'int64'. A null argument throws at
        /// ToLower.
        /// </summary>
        public string ConvertBuiltInType(string datatype)
        {
            string retString = "";

            // Convert datatype to lower case
            datatype = datatype.ToLower();
            datatype = datatype.Trim();

            // For reference datatypes, remove the "system." (EX:  system.int32[] becomes int32[])
            Regex regex1 = new Regex("^system\\.");
            // Only a leading prefix is removed, so 'System.Collections.ArrayList' becomes
            // 'collections.arraylist' and keeps its inner namespace.
            datatype = regex1.Replace(datatype, "");

            // ---------------------------------------------------
            // Convert Simple Datatypes
            // Handles int,float, boolean, and "[]" arrays suffixes
            // ---------------------------------------------------
            Regex regex2 = new Regex("^int32([\\[][\\]])*$");
            // The anchors make the mapping exact: 'int32[][]' matches, while 'int32[][' and
            // 'int32x' fail and are returned with only the earlier steps applied.
            if (regex2.IsMatch(datatype))
                datatype = datatype.Replace("int32", "int");

            Regex regex3 = new Regex("^single([\\[][\\]])*$");
            if (regex3.IsMatch(datatype))
                datatype = datatype.Replace("single", "float");

            Regex regex4 = new Regex("^boolean([\\[][\\]])*$");
            if (regex4.IsMatch(datatype))
                datatype = datatype.Replace("boolean", "bool");

            // Return the converted datatype
            retString = datatype;

            return retString;
        }

        /// <summary>
        /// Compares two parameter lists written as comma-separated 'type name' pieces, with or
        /// without parentheses. It returns true when both lists are empty, or when they have the
        /// same number of pieces and each pair has the same token count, the same normalized type
        /// and the same leading tokens, ignoring case. For example, '(int a, string b)' matches
        /// 'System.Int32 x, System.String y'. Both arguments must be non-null, because Replace is
        /// called on them first.
        /// </summary>
        public bool CheckSignature(string sig1, string sig2)
        {
            bool returnValue = true;

            // Remove opening and closing parentheses...
            sig1 = sig1.Replace("(", "");
            sig1 = sig1.Replace(")", "");
            sig2 = sig2.Replace("(", "");
            sig2 = sig2.Replace(")", "");

            // Split the signature into pieces...
            string[] pieces1 = sig1.Split(new char[] { ',' });
            // Splitting an empty string yields one empty piece. An empty signature against 'int a'
            // therefore gives one piece each and fails later on the token count, while against
            // 'int a, int b' it fails on the piece count.
            string[] pieces2 = sig2.Split(new char[] { ',' });

            // If both sigs are blank then they are equal...
            if (string.IsNullOrEmpty(sig1) && string.IsNullOrEmpty(sig2))
            {
                return true;
            }

            // Make sure the pieces of the signature have corresponding pieces of the comparison signature...
            if (pieces1 != null && pieces1.Length > 0 && pieces1.Length == pieces2.Length)
            {
                // Force this method to load the mappings
                ConvertBuiltInType("System.Int32");
                ConvertBuiltInType("Int32");
                ConvertBuiltInType("System.Int32[]");
                ConvertBuiltInType("System.Int32[][");
                ConvertBuiltInType("System.Int32[][]");

                // Walk the pieces of the signatures...
                for (int x = 0; x < pieces1.Length; x++)
                {
                    // Get the pieces...
                    string piece1 = pieces1[x];
                    string piece2 = pieces2[x];

                    // Trim the pieces, if necessary...
                    piece1 = piece1.Trim();
                    piece2 = piece2.Trim();

                    // Find the name and type of this piece...
                    string[] piece1Args = piece1.Split(new char[] { ' ' });
                    // Tokens are split on single spaces, so 'int  a' with two spaces gives three
                    // tokens and does not match 'int a'. Each piece needs at least a type and a
                    // name, because the type is read from the second-to-last token.
                    string[] piece2Args = piece2.Split(new char[] { ' ' });

                    // If both pieces have tokens and both tokens have the same number of pieces...
                    if (piece1Args != null && piece1Args.Length > 0 && piece1Args.Length == piece2Args.Length)
                    {
                        // Capitalize the names...
                        string sName1 = piece1Args[piece1Args.Length - 1].ToUpper();
                        string sName2 = piece2Args[piece2Args.Length - 1].ToUpper();

                        // Capitalize and convert the types...
                        string sType1 = ConvertBuiltInType(piece1Args[piece1Args.Length - 2]).ToUpper();
                        string sType2 = ConvertBuiltInType(piece2Args[piece2Args.Length - 2]).ToUpper();

                        // Check the types, if they are not equal, return false or we can't match...
                        if (sType1 != sType2)
                        {
                            returnValue = false;
                            break;
                        }

                        // For all other tokens of the signature...
                        for (int y = 0; y < piece1Args.Length - 2; y++)
                        {
                            // Check the type, if its not equal, return false or we can't match...
                            if (piece1Args[y].ToUpper() != piece2Args[y].ToUpper())
                            {
                                returnValue = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        returnValue = false;
                        break;
                    }
                }
            }
            else
            {
                // Reached when the piece counts differ, for example 'int a' against 'int a, int
                // b'.
                returnValue = false;
            }

            // Return the value...
            return returnValue;


        }

        /// <summary>
        /// Handles the choice of a DLL: when the selected key of grDLLs is a string, it is appended
        /// as a file name to the assembly folder and the methods of that file are listed. With no
        /// selection nothing changes, and load errors are reported inside GetMethodsFromAssembly
        /// rather than through this result.
        /// </summary>
        public Result SelectAssembly(object[] parms)
        {
            Result result = Result.Success;

            GridState gridState = (GridState)this.GetControlValueContaining("grDLLs");
            if (gridState != null && gridState.SelectedKey != null && gridState.SelectedKey is string)
            {
                string assemblyPath = AgencyConfig.PhysicalAssemblyPath + @"/" + (string)gridState.SelectedKey;
                GetMethodsFromAssembly(assemblyPath);
            }

            return result;
        }

        /// <summary>
        /// Rebuilds GdAssemblyMethods from scratch by clearing its columns and rows, defining seven
        /// columns, and adding one row per listed method. The column order (key, class, method,
        /// namespace, signature, return, assembly) is what Close relies on when it reads cells 1,
        /// 2, 3 and 6, so changing it here breaks handler creation.
        /// </summary>
        public void GetMethodsFromAssembly(string sAssemblyPath)
        {
            Result result = Result.Success;

            if (sAssemblyPath != null && sAssemblyPath.Length > 0)
            {
                // These hold the assembly, type and method being processed and are declared
                // outside the try, so the catch can name where loading stopped.
                string sAssembly = "";
                string sType = "";
                string sMemberInfo = "";

                try
                {
                    GridState gridState = this.GetControlValueContaining<GridState>("GdAssemblyMethods");

                    gridState.ClearData();
                    gridState.ClearColumns();

                    GridColumn colHandlerKey = new GridColumn("HANDLERKEY", "Handler Key");
                    // The hidden key column holds recordKey, which keeps each row distinct for
                    // grid selection.
                    colHandlerKey.HideAlways = true;
                    GridColumn colHandlerClass = new GridColumn("HANDLERCLASS", "Class");
                    colHandlerClass.Width = Unit.Pixel(100);
                    GridColumn colMethod = new GridColumn("HANDLERMETHOD", "Method");
                    colMethod.Width = Unit.Pixel(250);
                    GridColumn colHandlerNamespace = new GridColumn("HANDLERNAMESPACE", "Namespace");
                    colHandlerNamespace.Width = Unit.Pixel(100);
                    GridColumn colHandlerSignature = new GridColumn("HANDLERSIGNATURE", "Signature");
                    colHandlerSignature.Width = Unit.Pixel(100);
                    GridColumn colHandlerReturn = new GridColumn("HANDLERRETURN", "Return");
                    colHandlerReturn.Width = Unit.Pixel(100);
                    GridColumn colHandlerAssemblyName = new GridColumn("HANDLERASSEMBLY", "Assembly");

                    gridState.AddColumn(colHandlerKey);
                    gridState.SetKeyColumn(colHandlerKey);
                    gridState.AddColumn(colHandlerClass);
                    gridState.AddColumn(colMethod);
                    gridState.AddColumn(colHandlerNamespace);
                    gridState.AddColumn(colHandlerSignature);
                    gridState.AddColumn(colHandlerReturn);
                    gridState.AddColumn(colHandlerAssemblyName);

                    // Create & Define table that will hold the results
                    DataTable table1 = new DataTable();
                    // The table columns are added in the same order as the grid columns above,
                    // because rows are matched to columns by that order.
                    table1.Columns.Add("HANDLERKEY");
                    table1.Columns.Add("HANDLERCLASS");
                    table1.Columns.Add("HANDLERMETHOD");
                    table1.Columns.Add("HANDLERNAMESPACE");
                    table1.Columns.Add("HANDLERSIGNATURE");
                    table1.Columns.Add("HANDLERRETURN");
                    table1.Columns.Add("HANDLERASSEMBLY");

                    // Load the specified business assembly so we can use it...
                    Assembly userAssembly = Assembly.LoadFrom(sAssemblyPath);

                    if (userAssembly != null)
                    {
                        string loc = userAssembly.Location;
                        // The displayed assembly name is the last segment of Location split on
                        // either slash, so a location ending in '\bin\Orders.dll' gives
                        // 'Orders.dll'.
                        string[] pieces = loc.Split(new char[] { '/', '\\' });
                        string sAssemblyName = "";
                        if (pieces.Length > 0)
                        {
                            sAssemblyName = pieces[pieces.Length - 1];
                        }
                        sAssembly = sAssemblyName;

                        // Loop through all types in the assembly.
                        Type[] Types = userAssembly.GetTypes();
                        int recordKey = 0;
                        foreach (Type tType in Types)
                        {
                            string typeName = tType.Name;
                            string typeNamespace = tType.Namespace;
                            sType = String.Format("{0}.{1}", typeNamespace, typeName);

                            // Top-level types report MemberTypes.TypeInfo while nested types
                            // report NestedType, so nested classes are left out.
                            if (tType.MemberType == System.Reflection.MemberTypes.TypeInfo)
                            {
                                // GetMethods with no flags returns public instance and static
                                // methods, including inherited ones and property accessors such as
                                // get_Name. The declaring-type check below drops methods whose
                                // declaring type starts with 'System.', such as ToString and
                                // GetHashCode from System.Object.
                                MemberInfo[] memberInfo = tType.GetMethods();
                                foreach (MemberInfo tMemberInfo in memberInfo)
                                {
                                    // Add each method to the list...
                                    MethodInfo methodInfo = (MethodInfo)tMemberInfo;

                                    sMemberInfo = methodInfo.Name;
                                    string methodDeclaringType = methodInfo.DeclaringType.ToString();
                                    string knownMethods = "System.";

                                    if (!methodDeclaringType.StartsWith(knownMethods))
                                    {
                                        ParameterInfo[] parameters = methodInfo.GetParameters();
                                        string functionParams = "";
                                        string aParamType = "";
                                        string aParamName = "";

                                        string methodName = methodInfo.Name;
                                        // The return type uses the short Name, such as 'Void' or
                                        // 'Int32', while parameters use FullName, such as
                                        // 'System.Int32'. ConvertBuiltInType makes both forms
                                        // compare alike, giving 'void' and 'int'.
                                        string returnParam = methodInfo.ReturnType.Name;

                                        string signature = "";

                                        // Convert to proper return type
                                        returnParam = ConvertBuiltInType(returnParam);

                                        int i = 0;
                                        foreach (ParameterInfo parameter in parameters)
                                        {
                                            aParamName = parameter.Name;
                                            aParamType = ConvertBuiltInType(parameter.ParameterType.FullName);
                                            // Pieces are joined with ', ', so parameters (Int32
                                            // count, String name) give 'int count, string name',
                                            // the same form that CheckSignature splits.
                                            if (i > 0)
                                            {
                                                functionParams += ", ";
                                                signature += ", ";
                                            }
                                            i++;
                                            functionParams = functionParams + aParamType + " " + aParamName;
                                            signature = signature + aParamType + " " + aParamName;
                                        }

                                        // When CheckBoxShowAll is ticked every method is listed;
                                        // otherwise only methods whose signature matches the one
                                        // passed to InitView are listed. The cast requires the
                                        // control value to be a bool.
                                        object showAll = this.GetControlValue("CheckBoxShowAll");
                                        if ((bool)showAll || CheckSignature(m_signature, signature))
                                        {
                                            table1.Rows.Add(new object[]{recordKey,
                                                        typeName,
                                                        methodName,
                                                        typeNamespace,
                                                        functionParams,
                                                        returnParam,
                                                        sAssemblyName});
                                        }
                                        // recordKey advances for every non-System method, listed
                                        // or not, so keys stay unique but skip numbers when the
                                        // filter hides rows.
                                        recordKey++;
                                    }
                                }
                            }
                        }

                        // Add the list of methods to a grid and refresh the ui.
                        gridState.AddData(table1);
                        gridState.Refresh(true);
                    }
                    else
                    {
                        this.OpenMessageBox("Assembly not found");
                    }
                }
                catch (Exception Ex)
                {
                    // New message...
                    result = new Result(-1,
                        ResultSeverity.Error, Ex);
                    result = result.LocalizeDescription("Welririx.EventMaintenance", "HandleEventApplet_LoadMethodError", new string[] { sAssembly, sType, sMemberInfo });
                }
                finally
                {
                    // The result is local and the method returns nothing, so the error box is the
                    // only way a failure reaches the user.
                    if (result.IsSuccess == false)
                    {
                        this.OpenErrorBox(result);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the user's choice and closes the window. The event named by family, business
        /// object and event name is loaded first, and if it does not exist it is created with the
        /// stored signature inside its own transaction. On any failure up to that point the error
        /// is shown and the method returns without closing. Each selected method row then becomes
        /// an active handler of that event, added in a transaction on the handler collection, and
        /// the handlers are passed to CloseView.
        /// </summary>
        public void Close()
        {
            IWelririxEvent welririxEvent = ServerApplication.NewComponent("Welririx.Core.WelririxEvent", null, this.CurrentUser) as IWelririxEvent;
            welririxEvent.ProductFamilyName = m_family;
            welririxEvent.BusinessObjectName = m_busObj;
            welririxEvent.Name = m_eventname;
            Result checkEvent = welririxEvent.Load();
            // Creation happens only when the load succeeds and finds no row. An existing event is
            // reused as is, and its MethodSignature is not overwritten.
            if (checkEvent.IsSuccess && checkEvent.IsNoDataFound)
            {
                welririxEvent.MethodSignature = m_signature;
                // Results are combined with +=, so a failure in BeginTransaction, Add or the
                // commit shows up in checkEvent. The outcome of Add decides between commit and
                // rollback.
                checkEvent += welririxEvent.BeginTransaction();

                try
                {
                    checkEvent += welririxEvent.Add();
                    if (checkEvent.IsSuccess)
                    {
                        checkEvent += welririxEvent.CommitTransaction();
                    }
                    else
                    {
                        checkEvent += welririxEvent.RollBackTransaction();
                    }
                }
                catch (Exception e)
                {
                    // An exception replaces the combined result with an error and rolls the
                    // transaction back, and the result of that rollback is not kept.
                    checkEvent = new Result(-1, ResultSeverity.Error, e);
                    welririxEvent.RollBackTransaction();
                }
            }

            if (checkEvent.IsSuccess == false)
            {
                this.OpenErrorBox(checkEvent);
                return;
            }

            IEventHandlerCollection handlerList = ServerApplication.NewComponent("Welririx.Core.EventHandlerCollection", null, this.CurrentUser) as IEventHandlerCollection;

            GridState state = this.GetControlValue("GdAssemblyMethods") as GridState;

            // The array is sized to the selected row count, or to zero when the grid state or its
            // selection is missing, so CloseView gets a non-null array.
            IEventHandler[] handlers = new IEventHandler[state?.SelectedRows?.Count ?? 0];
            if (state != null && state.SelectedRows != null && state.SelectedRows.Count > 0)
            {
                checkEvent = handlerList.BeginTransaction();

                int i = 0;
                foreach (GridState.GridRow row in state.SelectedRows)
                {
                    IEventHandler handler = ServerApplication.NewComponent("Welririx.Core.EventHandler", null, this.CurrentUser) as IEventHandler;
                    // Cells are read by position from the grid built in GetMethodsFromAssembly: 1
                    // is the class, 2 the method (also used as the display name), 3 the namespace
                    // and 6 the assembly file name.
                    handler.DllName = row.Cells[6].Value.ToString();
                    handler.HandlerDisplayName = row.Cells[2].Value.ToString();
                    handler.Event = welririxEvent;
                    handler.MethodName = row.Cells[2].Value.ToString();
                    handler.HandlerClassName = row.Cells[1].Value.ToString();
                    handler.ActualNamespace = row.Cells[3].Value.ToString();
                    handler.Active = true;

                    // Each Add result is accumulated, so a single failed Add leads to rollback
                    // instead of commit.
                    checkEvent += handler.Add();

                    handlers[i] = handler;

                    i++;
                }

                if (checkEvent.IsSuccess)
                {
                    checkEvent = handlerList.CommitTransaction();
                }
                else
                {
                    checkEvent = handlerList.RollBackTransaction();
                }
            }

            CloseView(false, false, handlers);
        }
    }
}

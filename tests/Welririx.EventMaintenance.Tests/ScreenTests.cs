/*
 * Drives the EventMaintenance screens end to end through HostSite, with each test on its own
 * copied site and database. Every step is a text command: open an applet with arguments, set a
 * control, select or delete grid rows, run a rule, or show the page. The assertions match the
 * printed output. Step itself fails on any printed error line, so expected failures must come as
 * messages, results or Failing steps. Each test chains screens: what one applet saves is then
 * found, shown or picked by another.
 */
using System.IO;
using Xunit;

namespace Welririx.EventMaintenance.Tests
{
	/// <summary>The screens besides the Workflow Manager and the formula editor, run through the host example.</summary>
	public class ScreenTests
	{
		/// <summary>
		/// Uses full framework type names, while the assembly listing prints C# keywords; the two
		/// match because CheckSignature converts built-ins.
		/// </summary>
		private const string Signature = "System.Int32 nFee, System.String sStatus";

		/// <summary>
		/// The signature is quoted since it holds spaces.
		/// </summary>
		private static void AddSignature( HostSite site, string family, string component, string name, string signature )
		{
			site.Step( "open Welririx.EventMaintenance.AddMethodSignatureApplet" );
			site.Step( "set EBProductFamilyName " + family );
			site.Step( "set EBBusinessObjectName " + component );
			site.Step( "set EBName " + name );
			site.Step( "set EBMethodSignature \"" + signature + "\"" );
			// The save rule must close the applet; a missing field or a duplicate leaves it open
			// and fails this assertion.
			Assert.Contains( "closed Welririx.EventMaintenance.AddMethodSignatureApplet", site.Step( "rule OnMethodSignatureSave" ) );
		}

		/// <summary>
		/// Expects a CodeEventApplet to be open already, opened directly or through the popup's
		/// OnNewCalculation rule.
		/// </summary>
		private static void AddFormula( HostSite site, string name, string code, string comments )
		{
			site.Step( "set Ctrl_DisplayName \"" + name + "\"" );
			site.Step( "set Ctrl_Code \"" + code + "\"" );
			site.Step( "set Ctrl_Comments \"" + comments + "\"" );
			Assert.Contains( "closed Welririx.EventMaintenance.CodeEventApplet", site.Step( "rule OnSaveButton" ) );
		}

		[Fact]
		public void AddAssemblyAddsTheChosenMethodsOfADll()
		{
			using ( HostSite site = new HostSite() )
			{
				// CheckLimit names its first parameter nLimit, yet it is listed later, so matching
				// does not need the parameter names to agree; Reset has no parameters and is
				// missing until show-all is set.
				site.AddAgencyDll( "Fees.dll", "namespace Agency.Fees { public class FeeRules { public int CheckFee(int nFee, string sStatus) { return 0; } public void Reset() {} }"
					+ " public class LimitRules { public int CheckLimit(int nLimit, string sStatus) { return 0; } } }" );
				// A text file named as a DLL must make SelectAssembly report an error line rather
				// than end the step.
				File.WriteAllText( Path.Combine( site.Folder, "Enhancements", "bin", "Broken.dll" ), "not an assembly" );
				// The arguments are family, component, the quoted signature and the method name;
				// the applet echoes the signature into ebSignature.
				Assert.Contains( "value ebSignature = " + Signature, site.Step( "open Welririx.EventMaintenance.AddAssemblyApplet Building Permit \"" + Signature + "\" CheckFee" ) );
				site.Step( "select grDLLs Broken.dll" );
				Assert.Contains( "error The methods of assembly", site.Failing( "rule SelectAssembly" ) );
				site.Step( "select grDLLs Fees.dll" );
				site.Step( "rule SelectAssembly" );
				string methods = site.Step( "show" );
				Assert.Contains( "row 0: FeeRules | CheckFee | Agency.Fees | int nFee, string sStatus | int | Fees.dll", methods );
				Assert.Contains( "row 2: LimitRules | CheckLimit |", methods );
				Assert.DoesNotContain( "Reset", methods );
				// Show-all only takes effect once the assembly is selected again, after which
				// Reset appears as well.
				site.Step( "set CheckBoxShowAll true" );
				site.Step( "rule SelectAssembly" );
				Assert.Contains( "row 1: FeeRules | Reset |", site.Step( "show" ) );
				site.Step( "select GdAssemblyMethods 2" );
				// The row chosen before Close is what HandleEventApplet must then list under the
				// Permit CheckFee node.
				site.Step( "rule Close" );

				site.Step( "open Welririx.EventMaintenance.HandleEventApplet" );
				// A tree node id is its path joined by "><", the separator ParseActionNode splits
				// on.
				site.Step( "set TreeHandleEvent \"Dorveren Business Objects><Building><Permit><CheckFee\"" );
				site.Step( "rule OnTreeNodeClick" );
				Assert.Contains( "row 1: CheckLimit | CheckLimit | LimitRules | Fees.dll | True", site.Step( "show" ) );
			}
		}

		[Fact]
		public void MethodSignaturesAreCreatedEditedAndLookedUp()
		{
			using ( HostSite site = new HostSite() )
			{
				site.Step( "open Welririx.EventMaintenance.AddMethodSignatureApplet" );
				site.Step( "set EBProductFamilyName Building" );
				// Saving with the component empty gives a required-field message and keeps the
				// applet open.
				Assert.Contains( "message EBBusinessObjectName: EBBusinessObjectName is required.", site.Step( "rule OnMethodSignatureSave" ) );
				AddSignature( site, "Building", "Permit", "CheckFee", Signature );
				AddSignature( site, "Building", "Contractor", "CheckLicense", "System.String sLicense" );
				site.Step( "open Welririx.EventMaintenance.AddMethodSignatureApplet" );
				site.Step( "set EBProductFamilyName Building" );
				site.Step( "set EBBusinessObjectName Permit" );
				site.Step( "set EBName CheckFee" );
				// Family, component and name together must be unique; repeating them is refused
				// even with no signature entered.
				Assert.Contains( "message A method signature with this product family", site.Step( "rule OnMethodSignatureSave" ) );

				// Key 1 is the first signature saved on this new site, the CheckFee one, as the
				// next assertion confirms.
				site.Step( "open Welririx.EventMaintenance.MethodSignatureViewApplet 1" );
				Assert.Contains( "EditBox EBMethodSignature = \"" + Signature + "\"", site.Step( "show" ) );
				site.Step( "set EBMethodSignature \"System.Int32 nFee\"" );
				// The look-up below shows the shortened signature, so the update was really
				// stored.
				Assert.Contains( "command CmdUpdateRecordSuccess", site.Step( "rule SaveMethodSignature" ) );

				site.Step( "open Welririx.EventMaintenance.MethodSignatureLookUpApplet" );
				site.Step( "set EBProductFamilyName Building" );
				site.Step( "rule PerformSearch" );
				string found = site.Step( "show" );
				Assert.Contains( "row 1: Building | Permit | CheckFee | System.Int32 nFee", found );
				Assert.Contains( "row 2: Building | Contractor | CheckLicense", found );
				// An empty value clears the family filter.
				site.Step( "set EBProductFamilyName \"\"" );
				site.Step( "set EBName License" );
				site.Step( "rule PerformSearch" );
				// License matches CheckLicense inside the name, so the name filter is not limited
				// to the start of the name.
				Assert.Contains( "(1 rows)", site.Step( "show" ) );
				site.Step( "set EBName Nothing" );
				site.Step( "rule PerformSearch" );
				// No match gives zero rows, not an error.
				Assert.Contains( "(0 rows)", site.Step( "show" ) );

				site.Step( "open Welririx.EventMaintenance.HandleEventApplet" );
				site.Step( "set TreeHandleEvent \"Dorveren Business Objects><Building><Contractor\"" );
				// InitTreeNode on a component node adds that component's saved signatures as child
				// nodes.
				Assert.Contains( "Contractor><CheckLicense", site.Step( "rule InitTreeNode" ) );

				// Turns the database file into plain text; opening the view must report an Error
				// result and render no page, and Step still requires that no error line is
				// printed.
				File.WriteAllText( Path.Combine( site.Folder, "App_Data", "core.db" ), "not a database" );
				string failed = site.Step( "open Welririx.EventMaintenance.MethodSignatureViewApplet 1" );
				Assert.Contains( "result Error", failed );
				Assert.DoesNotContain( "page ", failed );
			}
		}

		[Fact]
		public void WorkflowLookUpFindsEnablesDeletesAndEditsHandlers()
		{
			using ( HostSite site = new HostSite() )
			{
				// The arguments name the EventHandler component and its BeforeAdd event; the
				// applet is opened anew for each handler because saving closes it.
				site.Step( "open Welririx.EventMaintenance.CodeEventApplet Welririx.Core.EventHandler BeforeAdd component" );
				AddFormula( site, "Audit", "Return Result.Success", "writes the audit" );
				site.Step( "open Welririx.EventMaintenance.CodeEventApplet Welririx.Core.EventHandler BeforeAdd component" );
				// Guard's code holds oEventHandler.Active, which the source-code search below must
				// find in Guard alone.
				AddFormula( site, "Guard", "If oEventHandler.Active Then Return Result.Success\\nReturn Result.NoDataFound", "stops inactive ones" );

				// The menu entry is searched for in the output of both steps together.
				Assert.Contains( "menu \"Disable Selected Methods\" rule OnDisableSelect", site.Step( "open Welririx.EventMaintenance.WorkflowLookUpApplet" ) + site.Step( "show" ) );
				site.Step( "set productEditBox Core" );
				site.Step( "rule PerformSearch" );
				Assert.Contains( "(2 rows)", site.Step( "show" ) );
				site.Step( "set productEditBox \"\"" );
				site.Step( "set commentsEditBox audit" );
				site.Step( "rule PerformSearch" );
				string byComment = site.Step( "show" );
				Assert.Contains( "row 1: Core | EventHandler | BeforeAdd | Audit", byComment );
				// Guard's comment lacks "audit", so this filter must leave it out.
				Assert.DoesNotContain( "Guard", byComment );
				site.Step( "set commentsEditBox \"\"" );
				site.Step( "set ebSourceCode oEventHandler.Active" );
				site.Step( "rule PerformSearch" );
				Assert.Contains( "(1 rows)", site.Step( "show" ) );
				site.Step( "set ebSourceCode \"\"" );
				// All filters are cleared again so that Grid1 holds both rows for the selection.
				site.Step( "rule PerformSearch" );

				site.Step( "select Grid1 1 2" );
				// Selecting rows must enable the action button.
				Assert.Contains( "actionButton enabled=True", site.Step( "rule IsOneOrMoreGridItemsSelected" ) );
				site.Step( "rule OnDisableSelect" );
				string disabled = site.Step( "show" );
				Assert.Contains( "row 1: Core | EventHandler | BeforeAdd | Audit | writes the audit | False", disabled );
				// Disabling sets the last column to False on both selected rows.
				Assert.Contains( "| Guard | stops inactive ones | False", disabled );
				site.Step( "delete Grid1 2" );
				site.Step( "rule OnDelete" );
				Assert.Contains( "(1 rows)", site.Step( "show" ) );
				// Changing to the remaining row, the Audit handler saved first with key 1, opens
				// CodeEventApplet as a child with the class, event, "component", an empty argument
				// and that key.
				Assert.Contains( "child Welririx.EventMaintenance.CodeEventApplet \"Welririx.Core.EventHandler\" \"BeforeAdd\" \"component\" \"\" \"1\"", site.Step( "rule OnRowChange 1" ) );
			}
		}

		[Fact]
		public void FormulaPopupListsAddsDeletesAndPicksFormulas()
		{
			using ( HostSite site = new HostSite() )
			{
				// The popup lists formulas for a saved method signature, so the test first saves
				// CustomTask for Core.BatchProcessing Task.
				AddSignature( site, "Core.BatchProcessing", "Task", "CustomTask", "System.String sFirst" );
				const string Popup = "open Welririx.EventMaintenance.FormulaPopupApplet true Welririx.Core.BatchProcessing.Task CustomTask ";
				site.Step( Popup + "0 \"Select a formula\" 0 0 0" );
				// OnNavSelect with no row chosen gives an Info result, which Step accepts since it
				// is no error line.
				Assert.Contains( "result Info No formula was selected", site.Step( "rule OnNavSelect" ) );
				site.Step( "rule OnNewCalculation" );
				AddFormula( site, "Nightly", "Return Result.Success", "" );
				site.Step( "rule OnNewCalculation" );
				AddFormula( site, "Weekly", "Return Result.Success", "" );
				Assert.Contains( "(2 rows)", site.Step( "show" ) );
				// A trailing % in the name filter must find Weekly alone.
				site.Step( "set ebName Week%" );
				site.Step( "rule DefaultSearchRule" );
				Assert.Contains( "(1 rows)", site.Step( "show" ) );

				// The extra leading 2 is Weekly's key, as the closing line below shows; with it,
				// the popup opens with Weekly in ebName.
				site.Step( Popup + "2 0 \"Select a formula\" 0 0 0" );
				Assert.Contains( "EditBox ebName = \"Weekly\"", site.Step( "show" ) );
				site.Step( "set ebName \"\"" );
				site.Step( "rule DefaultSearchRule" );
				site.Step( "delete CalcGrid 1" );
				site.Step( "rule OnDeleteCalculation" );
				site.Step( "rule DefaultSearchRule" );
				// The deleted row was Nightly; the new search must no longer show it.
				Assert.DoesNotContain( "Nightly", site.Step( "show" ) );
				site.Step( "select CalcGrid 2" );
				// Picking closes the popup and returns the formula's key and name.
				Assert.Contains( "closed Welririx.EventMaintenance.FormulaPopupApplet 2 Weekly", site.Step( "rule OnNavSelect" ) );
			}
		}

		[Fact]
		public void EventTaskManagerGivesTheFormulaAndItsTypedParameters()
		{
			using ( HostSite site = new HostSite() )
			{
				AddSignature( site, "Core.BatchProcessing", "Task", "CustomTask", "System.String sFirst" );
				site.Step( "open Welririx.EventMaintenance.FormulaPopupApplet true Welririx.Core.BatchProcessing.Task CustomTask 0 \"Select a formula\" 0 0 0" );
				site.Step( "rule OnNewCalculation" );
				// Nightly is the only formula on this site.
				AddFormula( site, "Nightly", "Return Result.Success", "" );

				site.Step( "open Welririx.EventMaintenance.EventTaskManagerApplet 7 task7 \"\"" );
				// Adding a formula opens the formula popup as a child of the task manager.
				Assert.Contains( "child Welririx.EventMaintenance.FormulaPopupApplet", site.Step( "rule OnAddFormula" ) );
				site.Step( "select CalcGrid 1" );
				// Choosing in the popup puts the formula's name into the task manager's
				// formulaKey.
				Assert.Contains( "value formulaKey = Nightly", site.Step( "rule OnNavSelect" ) );
				// The 1 returned here is the EventKey that the condition below carries.
				Assert.Contains( "returned 1", site.Step( "rule get_TaskConfig" ) );
				site.Step( "set FirstString alpha" );
				site.Step( "set SecondInt 42" );
				site.Step( "set FirstDate 2026-12-24" );
				site.Step( "set SecondDouble 2.5" );
				// Fields left unset come back as their type's default: empty strings, zero numbers
				// and 0001-01-01 dates.
				Assert.Contains( "out condition = FormulaTaskCondition { EventKey = 1, FirstString = alpha, SecondString = , ThirdString = , FourthString = , FifthString = , FirstInt = 0, SecondInt = 42, ThirdInt = 0, FirstDate = 2026-12-24, SecondDate = 0001-01-01, FirstDouble = 0, SecondDouble = 2.5 }",
					site.Step( "rule GetCondition 0" ) );
				// Text in an int field must be answered with an error line.
				site.Failing( "set FirstInt many" );

				// Reopened with further arguments, the manager must show the formula and the typed
				// values entered before.
				site.Step( "open Welririx.EventMaintenance.EventTaskManagerApplet 7 task7 \"\" 0 job" );
				string shown = site.Step( "show" );
				Assert.Contains( "EditBox formulaKey = \"Nightly\"", shown );
				Assert.Contains( "EditBox SecondInt = \"42\"", shown );
				Assert.Contains( "EditBox FirstDate = \"2026-12-24\"", shown );
				// A third argument of 1, in place of "", also brings back the formula's name.
				site.Step( "open Welririx.EventMaintenance.EventTaskManagerApplet 7 task7 1" );
				Assert.Contains( "EditBox formulaKey = \"Nightly\"", site.Step( "show" ) );
			}
		}
	}
}

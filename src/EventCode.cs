/*
 * Builds the wrapper code that goes before and after the body of an event handler, turning CodeDom
 * statements into C# or Visual Basic text. Only the listed events of BuildingApplication in the
 * CDR.Building namespace get a wrapper. For any other namespace, class or event, both strings come
 * back empty.
 */
using Welririx.Core.Business;
using Welririx.Core;

namespace Welririx.EventMaintenance
{
    public class EventCode
    {

        /// <summary>
        /// Example: with a C# language value, ns "CDR.Building", cls "BuildingApplication" and evt
        /// "CalcValue", topString holds the declaration of res set to Welririx.Core.Result.Success
        /// and botString holds return res.
        /// </summary>
        public static void GenerateTopAndBottomCode(Languages lang, string ns, string cls, string evt, out string topString, out string botString)
        {
            topString = "";
            botString = "";

            System.CodeDom.Compiler.CodeGeneratorOptions _options = new System.CodeDom.Compiler.CodeGeneratorOptions();
            System.CodeDom.Compiler.ICodeGenerator _generator;
            System.IO.StringWriter _topStr = new System.IO.StringWriter();
            System.IO.StringWriter _botStr = new System.IO.StringWriter();


            _options.IndentString = "\t";
            _options.BracingStyle = "C";

            // C# is the default, so any Languages value other than VB keeps this generator.
            _generator = (new Microsoft.CSharp.CSharpCodeProvider()).CreateGenerator();
            if (lang == Languages.VB)
            {
                _generator = (new Microsoft.VisualBasic.VBCodeProvider()).CreateGenerator();


            }

            switch (ns)
            {
                case "CDR.Building":
                    switch (cls)
                    {
                        case "BuildingApplication":
                            switch (evt)
                            {
                                case "CheckFormula":
                                case "AddOnCondition":
                                case "NextStateFormula":
                                case "CalcQuantity":
                                case "CalcValue":
                                case "ExpirationDateFormula":
                                    // Result is written as a variable reference named by its full
                                    // type name, so the generator prints that text followed by
                                    // .Success as the starting value of res. The bottom string
                                    // returns that same res.
                                    _generator.GenerateCodeFromStatement(new System.CodeDom.CodeVariableDeclarationStatement(new System.CodeDom.CodeTypeReference("Welririx.Core.Result"), "res", new System.CodeDom.CodePropertyReferenceExpression(new System.CodeDom.CodeVariableReferenceExpression("Welririx.Core.Result"), "Success")), _topStr, _options);
                                    _generator.GenerateCodeFromStatement(new System.CodeDom.CodeMethodReturnStatement(new System.CodeDom.CodeVariableReferenceExpression("res")), _botStr, _options);

                                    break;

                            }

                            break;

                    }

                    break;

            }

            // Text is copied out of the writers only here, so an input that matches no case leaves
            // both strings empty.
            topString = _topStr.ToString();
            botString = _botStr.ToString();

        }

    }

}

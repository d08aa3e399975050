/*
 * Enumerations naming the source languages and the kinds of code target.
 */
namespace Welririx.EventMaintenance
	{
	public enum Languages
		
	{
		CSharp,
		VB
	}
	public enum CodeTarget
	{
		Applet = 0,
		Component,
		PageLoader,
	}
}

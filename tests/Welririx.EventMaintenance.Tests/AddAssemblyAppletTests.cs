/*
 * Checks that AddAssemblyApplet.CheckSignature treats a full framework type name and its C#
 * keyword as the same type, and rejects signatures that differ in a parameter's type or count.
 */
using Welririx.EventMaintenance;
using Xunit;

namespace Welririx.EventMaintenance.Tests
{
	public class AddAssemblyAppletTests
	{
		[Theory]
		[InlineData( "(System.Int32 nKey, System.Boolean bFlag)", "(int nKey, bool bFlag)", true )]
		[InlineData( "(int nKey)", "(string nKey)", false )]
		[InlineData( "(int nKey)", "(int nKey, int nOther)", false )]
		[InlineData( "()", "()", true )]
		public void CheckSignature_ComparesTypesAfterConvertingBuiltIns( string a, string b, bool same )
		{
			Assert.Equal( same, new AddAssemblyApplet().CheckSignature( a, b ) );
		}
	}
}

/*
 * Holds one form code as a const string, which compiles into every caller.
 */
namespace LibEdi.Service.Models.ETtn
{
	public static class ETtnForm
	{
		#region CONST

		/// <summary>Код форма ТТН.</summary>
		public const string CharCode = "T0100102";

		#endregion
	}
}

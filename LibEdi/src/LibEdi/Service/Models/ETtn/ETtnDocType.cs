/*
 * Two document type codes held as int constants, so nothing restricts other values.
 */
namespace LibEdi.Service.Models.ETtn
{
	public static class ETtnDocType
	{
		#region CONST

		/// <summary>ТТН.</summary>
		public const int Ttn = 1;

		/// <summary>Приложение.</summary>
		public const int Appendix = 2;

		#endregion
	}
}

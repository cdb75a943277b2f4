/*
 * Classifies form char codes by exact, case-sensitive match against fixed lists. IsPNForm accepts
 * J1201002 and both J and F forms of versions 03 to 08. IsD2Form accepts the matching 12012xx
 * codes. Any other string, null included, gives false.
 */
namespace Edi.Models
{
	internal static class NaklFunction
	{
		/// <summary>
		/// дод. зобов'язання П.
		/// </summary>
		/// <param name="charCode"></param>
		/// <returns></returns>
		public static bool IsPNForm (string charCode)
		{
			switch (charCode)
			{
				case "J1201002":
				case "J1201003":
				case "F1201003":
				case "J1201004":
				case "F1201004":
				case "J1201005":
				case "F1201005":
				case "J1201006":
				case "F1201006":
				case "J1201007":
				case "F1201007":
				case "J1201008":
				case "F1201008":
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// дод. зобов'язання П (що використовують декл. Д2)
		/// </summary>
		/// <param name="charCode"></param>
		/// <returns></returns>
		public static bool IsD2Form (string charCode)
		{
			switch (charCode)
			{
				case "J1201202":
				case "J1201203":
				case "F1201203":
				case "J1201204":
				case "F1201204":
				case "J1201205":
				case "F1201205":
				case "J1201206":
				case "F1201206":
				case "J1201207":
				case "F1201207":
				case "J1201208":
				case "F1201208":
				{
					return true;
				}
			}

			return false;

		}
	}
}

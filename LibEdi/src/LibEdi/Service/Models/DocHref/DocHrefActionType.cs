/*
 * Document link action codes start at 1, so the default zero matches no member.
 */
namespace LibEdi.Service.Models.DocHref
{
	public enum DocHrefActionType
	{
		Approve = 1,

		Sign = 2,

		Reply = 3,

		Send = 4
	}
}

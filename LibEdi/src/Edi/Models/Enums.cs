namespace Edi.Models
{
	/// <summary>Role of a signature on a document; the number is the certificate type it needs.</summary>
	public enum DocSignState
	{
		SignAnybody = 0,
		SignNPack = 1,
		SignStamp = 2,
		KupSign = 3,
		SignAnybodyNotStamp = 4,
	}

	/// <summary>Status stamps drawn on a printed document.</summary>
	public enum DocStatusImageKind
	{
		Unknown = 0,
		ERANReg,
		GovAccepted,
		GovReturned,
		PtnDelivered,
		PtnAccepted,
		PtnReturned,
		Canceled,
		Blocked,
	}

	/// <summary>Kind of an item in a document-exchange message.</summary>
	public enum EdiMsgItemType
	{
		GOV_XML,
		MEDOC_XML,
		EDI_XML,
		MIVENO_XML,
		DOC_IMAGE,
		DOC_SIGN_IMAGE,
		DOC_ATTACHMENT,
		GOV_KVT,
		MEDOC_KVT,
		EDI_KVT,
		OTHER_DOC,
		OTHER_KVT,
		DOC_PACKAGE,
		TEMPLATE,
		ACTIONS,
	}
}

namespace Edi.Models
{
	/// <summary>Whose signature comes first on a document sent to a partner.</summary>
	public enum EdiSideSign
	{
		Ours = 1,
		Theirs = 2,
	}

	/// <summary>Whether a message to a partner is encrypted.</summary>
	public enum PtnSEncrypt
	{
		No = 0,
		Yes = 1,
	}
}

namespace MeL.ClassWrappers
{
}

namespace MeL.ClassWrap
{
}

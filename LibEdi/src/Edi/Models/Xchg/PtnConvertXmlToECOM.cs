using System;

namespace Edi.Models.Xchg
{
	/// <summary>Запрос конвертации XML файла в ЕКОМ</summary>
	public class PtnConvertXmlToECOMReq : ModelBase
    {
		/// <summary>Тип документа</summary>
		public string DocType { get; set; }

		/// <summary>Конвертируемый XML документ</summary>
		public byte[] Body { get; set; }

		/// <summary>Валидация</summary>
		public override bool Validate(out string errStr)
		{
			// Only a null Body is rejected; an empty array and a null or empty DocType pass
			// validation.
			if (this.Body == null)
				errStr = LibEdi.Msg.MsgNoBody;
			else
				errStr = null;
			// Valid only when no message was set, so each failed check must assign a non-empty
			// message.
			return String.IsNullOrEmpty(errStr);
		}
	}

	/// <summary>Ответ на запрос конвертации XML файла в ЕКОМ</summary>
	public class PtnConvertXmlToECOMResp : ResponseBase
    {
		/// <summary>ЕДРПОУ отправителя</summary>
		public string Edrpou { get; set; }

		/// <summary>Код подразделения отправителя</summary>
		public string Dept { get; set; }

		/// <summary>Наименование отправителя</summary>
		public string Name { get; set; }

		/// <summary>Имя документа</summary>
		public string DocName { get; set; }

		/// <summary>Код кодирования конвертированного файла</summary>
		public string CharCode { get; set; }

		/// <summary>Владелец формата докумета</summary>
		public string TmplOwnerCode { get; set; }

		/// <summary>Версия формата документа</summary>
		public string TmplVersion { get; set; }

		/// <summary>Тип конвертируемого документа</summary>
		public int? SDocType { get; set; }

		/// <summary>Конвертированный документ</summary>
		public byte[] Body { get; set; }
	}
}

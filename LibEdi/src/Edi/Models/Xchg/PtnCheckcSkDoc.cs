using System;
using System.Collections.Generic;
using LibEdi;

namespace Edi.Models.Xchg
{
	/// <summary>Запрос проверки подписей ТТН в АБОРАТОРИИ ЦЗИ</summary>
	public class PtnCheckcSkDocReq : ModelBase
    {
		/// <summary>файл с данными</summary>
		public byte[] MedocBody { get; set; }

		/// <summary>файл с образом</summary>
		public PtnDocFile ImageBody { get;set; }

		/// <summary>список вложений</summary>
		public List<byte[]> Attachments { get;set; }

		/// <summary>Признак дополнительной проверки на наличие ПДВ</summary>
		public bool? GetExtenInfo { get; set; }

		/// <summary>ctor</summary>
		public PtnCheckcSkDocReq() { 
			// A new instance always has a null GetExtenInfo, so this sets it to false;
			// deserialization can still overwrite it with null or true afterwards.
			if(!this.GetExtenInfo.HasValue)
				this.GetExtenInfo = false; 
		}

		/// <summary>
		/// Runs after deserialization and does nothing, so a GetExtenInfo that the payload sends as
		/// null stays null.
		/// </summary>
		[System.Runtime.Serialization.OnDeserialized]
		internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context) { }

		/// <summary>валидация</summary>
		public override bool Validate(out string errStr)
		{
			// No field is checked, so every request passes validation, including one with a null
			// MedocBody.
			errStr = null;
			return String.IsNullOrEmpty(errStr);
		}
	}

	/// <summary>Ответ проверки подписей ТТН в АБОРАТОРИИ ЦЗИ</summary>
	public class PtnCheckcSkDocResp : ResponseBase
    {
		/// <summary>Результат проверки подписей файла с данными</summary>
		public int? IsBodyValid { get; set; }

		/// <summary>Результат проверки подписей файла с образом</summary>
		public int? IsImageBodyValid { get; set; }

		/// <summary>Результат проверки подписей файлов с вложениями</summary>
		public int?[] IsAttachmentsValid { get; set; }

		/// <summary>Сертификаты с ошибочной проверкой (не прошли POCSP)</summary>
		public List<UACertInfoShort> LstInvalidCertInfo { get; set; }

		/// <summary>конвертация в короткий формат</summary>
		public static List<UACertInfoShort> UACertInfoToShort(List<UAExtCertInfo> lstCi)
        {
			// Builds a list of certificates with no repeated serial numbers, keeping the first
			// entry for each serial in input order. A null lstCi throws; an empty one returns an
			// empty list.
			List<UACertInfoShort> lstCis = new List<UACertInfoShort>();
			foreach (var ci in lstCi)
            {
				bool bFind = false;
				// Linear search for each input gives quadratic cost, which is acceptable for the
				// few signers on a document.
				foreach (var it in lstCis)
					if (it.Serial == ci.serialNumber)
					{
						bFind = true;
						break;
					}
				
				// Duplicates are compared by exact, case-sensitive string equality, so serials
				// that differ only in case or formatting are both kept.
				if(!bFind)
					lstCis.Add(new UACertInfoShort(ci));
            }

			return lstCis;
        }

		/// <summary>короткий вариант информации о сертификате</summary>
		[Serializable]
		public class UACertInfoShort
        {
			/// <summary>Серийный номер сертификата</summary>
			public string Serial { get; set; }

			/// <summary>ЕДРПОУ сертификата ключа</summary>
			public string EDRPOU { get; set; }

			/// <summary>РНОКПП сертификата ключа</summary>
			public string DRFO { get; set; }

			/// <summary>ФИО сертификата ключа</summary>
			public string Name { get; set; }

			/// <summary>Адрес электронноой почты сертификата ключа</summary>
			public string Email { get; set; }

			/// <summary>Должность сертификата ключа</summary>
			public string Title { get; set; }

			/// <summary>Почтовый индекс сертификата ключа</summary>
			public string PostalCode { get; set; }

			/// <summary>Область органа сертификата ключа</summary>
			public string Obl { get; set; }

			/// <summary>Район органа сертификата ключа</summary>
			public string Rayon { get; set; }

			/// <summary>Адрес органа сертификата ключа</summary>
			public string Adres { get; set; }

			/// <summary>Телефон органа сертификата ключа</summary>
			public string Tel { get; set; }

			/// <summary>Издатель сертификата ключа</summary>
			public string Issuer { get; set; }

			/// <summary>ID сертификата центра сертификации для проверки статуса отзыва сертификата</summary>
			public string SerialVALREREL { get; set; }

			/// <summary>зашифрованный SerialNumber и имя издателя сертификата ключа</summary>
			public string IssuerSN { get; set; }

			/// <summary>ctor</summary>
			public UACertInfoShort() { }

			/// <summary>создание на основе полной версии</summary>
			public UACertInfoShort(UAExtCertInfo ci)
				: this()
			{
				this.Serial = ci.serialNumber;
				this.EDRPOU = ci.EDRPOU;
				this.DRFO = ci.DRFO;
				this.Name = ci.Name;
				this.Email = ci.Email;
				this.Title = ci.Title;
				this.PostalCode = ci.PostalCode;
				this.Obl = ci.Obl;
				this.Rayon = ci.Rayon;
				this.Adres = ci.Adres;
				this.Tel = ci.Tel;
				this.Issuer = ci.issuer;
				// SerialVALREREL takes the subject key identifier, not a serial number, despite its
				// name.
				this.SerialVALREREL = ci.subjectKeyIdentifier;
				this.IssuerSN = ci.issuerID;
			}
		}
	}
}

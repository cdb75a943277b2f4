using System;

namespace LibEdi
{
  [Serializable]
  public enum ACSKType
  {
    /// <summary>
    /// This is serialized, so the values must not be renumbered, and gaps such as 3 and 4 are not
    /// defined.
    /// </summary>
    cskNone 					  = -1, // сертификат неизвестного типа
    cskVALREREL              = 0x00, // УСС хранятся в файле без доп. пароля, в т.ч. eToken, Rohde&Schwarz
    cskIVK              = 0x01, // ИВК
    cskUSS              = 0x02, // УСС хрянятся в файле с доп. паролем
    cskUNIS 				    = 0x05, // УНЭП, выпущенный ведомственным удостоверяющим центром
    cskMASTERKEY 		    = 0x06, // мастер-ключ для доверенного центра
		cskPrivatBank		    = 0x07, // сертификат ПриватБанка
    cskUZC              = 0x08, // УЗС
    cskQLB              = 0x09, // сертификат структуры eQlb
    cskDPS              = 0x0E, // Держаная податкова служба (ДПС)
    /// <summary>
    /// The trailing decimal numbers in these comments give the values of the hex codes.
    /// </summary>
    cskGovInfomUst      = 0x1E, // 30, Минюст
    cskOrgsUst          = 0x1F, // 31, Организации
    cskKeySystems       = 0x20,
    cskNacBank          = 0x21,
    cskUkrSibBank       = 0x22
  }
}

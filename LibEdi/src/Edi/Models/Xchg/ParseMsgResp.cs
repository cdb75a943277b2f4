using System;
using System.Collections.Generic;

namespace Edi.Models.Xchg
{ //LibEDI.Core

  /// <summary>
  /// Информация о подписчике в ответе <see cref="ParseMsgResp"/>
  /// </summary>
  public class SignIfoItem
  {
    /// <summary>
    /// Defaults are TSP status 1 and OCSP status 2, so an entry never checked by OCSP still reports
    /// that status.
    /// </summary>
    public SignIfoItem() { TSPStatus = 1; OCSPStatus = 2; }
    /// <summary>
    ///   Информация о ЕЦП распарсенная по  DSTU 
    /// </summary>
    public LibEdi.UAExtCertInfo? CertInfo { get; set; }
    /// <summary>
    ///   сертификат открытого ключа 
    /// </summary>
    public byte[] Cert { get; set; }
    /// <summary>
    ///   Сертификат идентификатора результата TSP </summary>
    public int TSPStatus { get; set; }
    /// <summary>
    ///   Время НСРЧ TSP </summary>
    public DateTime TSPTime { get; set; }

    /// <summary>
    ///   Результат OCSP
    ///   0 - не в стоп-списку
    ///   1 - в стон списку
    ///   2 - не проверялось
    /// </summary>
    public int OCSPStatus { get; set; }
    /// <summary>
    /// если `<see cref="OCSPStatus"/>` - `1` тогда время отзыва
    /// </summary>
    public DateTime OCSPRevokeTime { get; set; }
    /// <summary>
    ///   время добавления электронной подписи </summary>
    public DateTime SigningTime { get; set; }

  }
  /// <summary>
  /// Ответ на запрос разбора ЭД с сервера  
  /// </summary>
  public class ParseMsgResp : ResponseBase
  {

    /// <summary>
    /// Дата документа если распарсено квитанцию, налоговое, таблицу кодов
    /// на момент разбора квитанций дата может содержать пустое значение даты
    /// разбор квитанций устарел 
    /// </summary>
    public DateTime? MsgDate { get; set; }
    /// <summary>
    /// Если файл содержит ЭД тогда тут будет распарсенный ТЕКСТ документа
    /// если файл - КВИТАНЦИЯ - тогда будет инфо о КВИТАНЦИИ
    /// </summary>
    public byte[] Text { get; set; }
    /// <summary>
    /// Список підписавших 
    /// </summary>
    public List<SignIfoItem> Signers { get; set; }
    /// <summary>
    /// Название файла на сервере
    /// </summary>
    public string FileName { get; set; }
    /// <summary>
    /// код ЕДРПОУ отправителя
    /// </summary>
    public string Edrpou { get; set; }
    /// <summary>
    /// Происхождение документа
    /// </summary>
    public string Dept { get; set; }
    /// <summary>
    /// код ЕДРПОУ получателя
    /// </summary>
    public string RcvEdrpou { get; set; }
    /// <summary>
    /// Назначение документа
    /// </summary>
    public string RcvDept { get; set; }

    /// <summary>
    ///   результат розгляду документа
    /// <value>
    /// `0` - повідомлення зараховано до системи з реєстраційним номером `<see cref="GovRcvRKItem.DocRegNum"/>`
    /// `-1` - повідомлення відкинуто з причини `<see cref="GovRcvRKItem.Message"/>`
    /// `-2` - `d_file.DocFile` - перетворений файл уф формату офіції
    /// </value>
    /// </summary>
    public int Result { get; set; }
    /// <summary>
    /// Порядковый номер КВТ
    /// </summary>
    public int KvtNum { get; set; }
    /// <summary>
    /// Признак последней КВТ
    /// </summary>
    public bool FinKvt { get; set; }
    /// <summary>
    /// <para> - Содержит ли файл ЭД транспортний заголовок</para>
    /// <para> - перетворення проводилося з вже транспортного конверту</para>
    /// <para> - файл ЭД пересылается не в транспортному конверті</para>
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool HasTransHeader { get; set; }

    /// <summary>
    ///   тип повідомлення, що повертається для повідомлень з репозиторію РС - 
    /// <para>
    /// `2`- відповідь `ELFileTransferStructure/Info/XBatch CS='1'` - відповідь на запит ` Info = GOV_RK_SEND XBatch = 1`;
    /// `5`- відповідь `ELFileTransferStructure/Info/XBatch CS='0'` - відповідь на запит ` Info = GOV_RK_SEND XBatch Відсутній`;
    /// `6`- відповідь на повідомлення з відмовою взагалі без транспортного завантаження, з прив'язкою до повідомлення `ERR_MSG`;
    /// `7`- відповідь на повідомлення з відмовою взагалі без транспортного завантаження, з прив'язкою до повідомлення `ERR_DSK`;
    /// `4`- відправлення файлу ЕД в репозиторій РС вищої системи;
    /// `3`- відправлення файлу КВТ в репозиторій РС вищої системи;
    /// </para>
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public int StType { get; set; }

    /// <summary>
    /// Реєстраційний номер документу, що повертається для повідомлень з репозиторію РС - `ELFileTransferStructure/Info/DocRegNum`
    /// </summary>
    public string DocRegNum { get; set; }
    /// <summary>
    /// Час реєстрації документу, що повертається для повідомлень з репозиторію РС  - `ELFileTransferStructure/Info/DocRegDateTime`
    /// </summary>
    public DateTime? DocRegDateTime { get; set; }

    
    /// <summary>
    /// For GovRKSendResp.FileName parssing
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public byte[] SignedBuf { get; set; }
    /// <summary>
    /// For GovRKSendResp.FileName parssing
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IsZipContent { get; set; }

  }

}

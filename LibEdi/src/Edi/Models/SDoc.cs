namespace Edi.Models
{
  // Перечисление заголовков эл. док. из СЭД
  public enum SDoc
  {
    // Неизвестно
    Unknown = -1,
    // Общий документ 
    Common = 0,
    /// <summary>
    /// These numeric codes are matched as stored values, so they must never be renumbered.
    /// </summary>
    Bill = 10103,
    Act = 10104,
    RTFNakl = 10105,
    Other = 10106,
    NN = 10100,
    NNDod2 = 10101,
    BankSt = 10107,
    Procuration = 10108,
    Agreement = 10109,
    // Примечание: Тип 10110 (Акт разногласий) добавлен в описание отдельно
    // Дополнительные типы документов, включенные после описания 
    ExciseInvoice = 10050, // Акцизная накладная
    ExciseUpdate = 10051,  // Акцизная накладная Дополнительное соглашение (Уточнение)
    InventoryAct = 10052,
    RefillRequest = 10053,
    Waybill1 = 10070,
    Waybill2 = 10071,
    GnauRiskDocs = 10090,
    WholesaleTradeRightStatement = 10030,
    WholesaleTradeRightStatementAddition = 10031,
    ProductionRightStatement = 10032,
    RetailTradeRightStatement = 10033,
    ExtWholesaleTradeRightStatement = 10034,
    ExtWholesaleTradeRightStatementAddition = 10035,
    ExtProductionRightStatement = 10036,
    ExtRetailTradeRightStatement = 10037,
    ExtDrawbackStatement = 10038,
    ExtCopyDirective = 10039,
    ExtDirectiveStatement = 10040,
    BillLading = 10072,
    ActDisagreement = 10110,
    DocWithAttachment = 10111,
    AdditionalAgreement = 10112,
    Specification = 10113,
    /// <summary>
    /// These codes are not contiguous with 10113.
    /// </summary>
    ActReconciliation = 10136,    // Акт сверки взаиморасчетов
    PromotionalOffer = 10137      // Акция - специальное предложение
  }
}

/*
 * Maps each supported appendix kind to the name string used for it, returning null for any kind
 * without a mapping.
 */
using LibEdi.Service.Models.Xchg;

namespace LibEdi.Service.Models.ETtn
{
    public static class ETtpAppendixName
    {
        public static string GetName(ETtpAppendixKind kind)
        {
            // The returned text matches the enum member names. A kind that is added to the enum
            // without a case here yields null, so callers must handle null.
            switch (kind)
            {
                case ETtpAppendixKind.adjustmentAct: // Акт про відхилення
                    return "adjustmentAct";
                case ETtpAppendixKind.certificate: // Сертифікати
                    return "certificate";
                case ETtpAppendixKind.qualityCertificate: // Якість продукції
                    return "qualityCertificate";
                case ETtpAppendixKind.sanitaryCertificate: // Витяг з санітарно-епідеміологічного експертного висновку
                    return "sanitaryCertificate";
                case ETtpAppendixKind.ecologyCertificate: // Витяг з державної екологічної експертизи
                    return "ecologyCertificate";
                default:
                    return null;
            }
        }
    }
}

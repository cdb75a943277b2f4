/*
 * Declares a COM-visible licence interface with a fixed IID and IUnknown binding, holding fields
 * plus Reset/Add pairs for modules, corporate keys and prices.
 */
using MELVILIA.Config;
using System;
using System.Runtime.InteropServices;

namespace TelleTor
{
    /// <summary>
    /// COM clients bind by this IID, so changing it breaks existing callers.
    /// </summary>
    [Guid("FE2CCC60-7AAA-43AD-B320-0BC3A24FF8FB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ILicInfo
    {
        string EDRPOU { get; set; }
        string Dept { get; set; }
        bool DeptPresent { get; set; }
        bool ValidateDept { get; set; }
        DateTime EndDate { get; }
        bool IsNet { get; set; }
        int Cmpl { get; set; }

        bool IsEKey { get; set; }
        uint EKeyID { get; set; }

        void ResetModules();
        /// <summary>
        /// Dates arrive as separate day, month and year parts.
        /// </summary>
        void AddModule(uint m, byte endDay, byte endMonth, short endYear);

        void ResetCorpKeys();
        void AddCorpKey(uint id, string edrpou, string name);

        void ResetPrices();
        void AddPrice(uint price, byte endDay, byte endMonth, short endYear);
    }
}

/*
 * Keeps two in-memory lists of licensed organisations, one per licensed module, and rebuilds them
 * from the key files in Cfg.License.Dir on a background thread. Start creates both MeLicImpl views
 * and the thread. ThProc reads every file, passes its text to the native GetLicenseParamsVp, which
 * reports the licence back through the ILicInfo callbacks on a LicInfo, and ParseLic turns that
 * into at most one LicDictionaryKey per module. Each pass swaps complete sorted lists into the two
 * views, which answer licence checks by binary search on EDRPOU and Dept. SaveLicense and
 * ForceScan cut the one-minute wait short so a new key is seen almost at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using LibEdi;

namespace Edi
{
    #region MeLicServer
    /// <summary>
    /// Owns the scanning thread and the two MeLicImpl views handed out through LicAPI and Lic1C;
    /// Start must run before those properties return anything but null.
    /// </summary>
    internal class MeLicServer
    {
        [ComVisible(true)]
        [Guid("08739C9F-A024-410D-83C3-DB98201FBCBD")]
        [ClassInterface(ClassInterfaceType.AutoDispatch)]
        public class EnabledRunModule
        {
            /// <summary>
            /// Accepts a subsystem number and does nothing with it.
            /// </summary>
            public void AddEnabledModule(int subSystem)
            {
            }
        }

        /// <summary>
        /// Passed to native code, which calls these members to report the licence; as an
        /// IUnknown-based interface its vtable follows declaration order, so reordering or
        /// inserting members changes which slot the native side calls.
        /// </summary>
        [ComVisible (true)]
        [Guid ("FE2CCC60-7AAA-43AD-B320-0BC3A24FF8FB")]
        [InterfaceType (ComInterfaceType.InterfaceIsIUnknown)]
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
            /// Reports one module id with its end date split into day, month and year.
            /// </summary>
            void AddModule(uint m, byte endDay, byte endMonth, short endYear);

            void ResetCorpKeys();
            void AddCorpKey(uint id, string edrpou, string name);

            void ResetPrices();
            void AddPrice(uint price, byte endDay, byte endMonth, short endYear);
        }

        /// <summary>
        /// Exposed to COM as an automation class with no members.
        /// </summary>
        [ComVisible(true)]
        [Guid("1D63CFBB-C297-43b9-8F2C-91B2115C8671")]
        [ClassInterface(ClassInterfaceType.AutoDispatch)]
        public class ChkProxy
        {
        }

        #region private

        #region const
        /// <summary>
        /// Module ids looked up in LicInfo.Modules by ParseLic; a key yields an entry for LicAPI
        /// only if it carries this id.
        /// </summary>
        const uint PTAX_API_MODULE = 147713; //общие функц-ти API.ПТАХ
        /// <summary>
        /// A key yields an entry for Lic1C only if it carries this id.
        /// </summary>
        const uint PTAX_1C_MODULE = 147714;  //общие функц-ти для 1C-системы

        /// <summary>
        /// When present, its end date becomes ETtnDateEnd on whichever of the two entries the key
        /// produces.
        /// </summary>
        const uint ETTN_MODULE = 196608;     //модуль ЕТТН

        /// <summary>
        /// Milliseconds; ThProc sleeps in 8 ms steps, so 60000 / 8 = 7500 steps, roughly a minute,
        /// letting a stop or forced scan end the wait early.
        /// </summary>
        const int SCAN_INTERVAL = 60000; //пауза между сканированиями ключей
        #endregion

        #region Vars
        /// <summary>
        /// Set by Stop and polled by ThProc between files' passes and during every 8 ms of the
        /// wait.
        /// </summary>
        private bool _Stop;
        /// <summary>
        /// Set by ForceScan; ends the current wait and is cleared by ThProc once the wait ends.
        /// </summary>
        private bool _ForceScan;
        private Thread _Th;

        /// <summary>
        /// Each holds its own sorted list, replaced whole by ThProc after every scan.
        /// </summary>
        private MeLicImpl _MeLicImplAPI;
        private MeLicImpl _Me1cLicImpl;
        #endregion

        #region parseLic
        /// <summary>
        /// Returns 0 on success, which is the only value ParseLic treats as success; licInfo
        /// receives the licence content through its ILicInfo callbacks during the call.
        /// </summary>
        [DllImport("MELVILIA.Nativep.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        internal static extern int GetLicenseParamsVp(string key, int originalPrices, [MarshalAs(UnmanagedType.Interface)] ILicInfo licInfo);
        #endregion


        #endregion

        #region public
        /// <summary>
        /// Null until Start has run.
        /// </summary>
        public LibEdi.IMeLic LicAPI { get { return _MeLicImplAPI; } }
        public LibEdi.IMeLic Lic1C { get { return _Me1cLicImpl; } }

        /// <summary>
        /// The views are built before the thread starts because ThProc calls SetFirms on them; the
        /// directory is created first so Directory.GetFiles does not throw on the first pass.
        /// </summary>
        public void Start()
        {
            _Stop = false;

            try
            {
                _MeLicImplAPI = new MeLicImpl(this, false);
                _Me1cLicImpl = new MeLicImpl(this, true);

                if (!Directory.Exists(Cfg.License.Dir))
                {
                    Directory.CreateDirectory(Cfg.License.Dir);
                }

                _Th = new Thread(ThProc);
                _Th.Start();
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown, so a failed Start leaves the thread unstarted
                // and the views possibly null or empty.
                EdiLogger.LogException("MeLicServer.Start", ex);
            }
        }

        /// <summary>
        /// Waits up to 10 seconds for ThProc; the wait loop notices _Stop within about 8 ms, but a
        /// scan already running finishes first, and if it takes longer the thread is aborted.
        /// </summary>
        public void Stop()
        {
            _Stop = true;

            try
            {
                if (_Th != null)
                {
                    try
                    {
                        if (!_Th.Join(10000))
                        {
                            _Th.Abort();
                        }
                    }
                    catch
                    {
                    }

                    _Th = null;
                }
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("MeLicServer.Stop", ex);
            }
        }
        #endregion

        /// <summary>
        /// If set during a scan, the next wait is skipped entirely and a new pass starts straight
        /// away.
        /// </summary>
        internal void ForceScan()
        {
            _ForceScan = true;
        }

        /// <summary>
        /// Returns the native result code; both outputs stay null on failure, and each stays null
        /// when the key lacks that module, so a valid key may yield none, one or both entries.
        /// </summary>
        internal int ParseLic(string key, out LicDictionaryKey keyApi, out LicDictionaryKey key1C)
        {
            keyApi = null;
            key1C = null;

            // AddModule drops modules whose end date has passed, so an expired module makes
            // ContainsModule false and its entry is never produced.
            LicInfo info = new LicInfo();
            int res = GetLicenseParamsVp(key, 0, info); 

            if (res != 0)
            {
                // The file-name slot of the message is left empty; ThProc logs a second message
                // that names the file.
                EdiLogger.LogError("MeLicServer.ParseLic", String.Format(LibEdi.Msg.EParseLic, String.Empty, res));
            }
            else
            {
                DateTime? eTtnEnd = null;

                if (info.ContainsModule(ETTN_MODULE))
                {
                    // Safe to index because AddModule adds to Modules and ModuleDateEnd together.
                    eTtnEnd = info.ModuleDateEnd[ETTN_MODULE];
                }

                if (info.ContainsModule(PTAX_API_MODULE))
                {
                    // Dept is kept only when the licence says a department is present; otherwise
                    // it is null, which LicDictionaryKey treats like an empty department.
                    keyApi = new LicDictionaryKey
                             {
                                 EDRPOU = info.EDRPOU,
                                 Dept = info.DeptPresent ? info.Dept : null,
                                 DateEnd = info.ModuleDateEnd[PTAX_API_MODULE],
                                 ETtnDateEnd = eTtnEnd,
                                 Key = key
                             };
                }

                if (info.ContainsModule(PTAX_1C_MODULE))
                {
                    key1C = new LicDictionaryKey
                    {
                        EDRPOU = info.EDRPOU,
                        Dept = info.DeptPresent ? info.Dept : null,
                        DateEnd = info.ModuleDateEnd[PTAX_1C_MODULE],
                        ETtnDateEnd = eTtnEnd,
                        Key = key
                    };
                }
            }

            return res;
        }

        /// <summary>
        /// Stores a raw key as a new file; exceptions from writing reach the caller.
        /// </summary>
        internal void SaveLicense(string key)
        {
            string fileName;

            // Draws fresh GUID names until one is not already taken, so an existing key file is
            // never overwritten.
            do
            {
                fileName = Path.Combine(Cfg.License.Dir, Guid.NewGuid().ToString("N") + ".txt");
            }
            while (File.Exists(fileName));

            File.WriteAllText(fileName, key);

            // Makes the key take effect within the current 8 ms sleep step instead of after the
            // rest of the minute.
            ForceScan();
        }

        /// <summary>
        /// Each pass builds fresh lists from the files present now, so deleting a file removes its
        /// licence on the next pass.
        /// </summary>
        private void ThProc()
        {
            while (!_Stop)
            {
                try
                {
                    string[] fileNames = Directory.GetFiles(Cfg.License.Dir);

                    List<LicDictionaryKey> apiFirms = new List<LicDictionaryKey>();
                    List<LicDictionaryKey> c1cFirms = new List<LicDictionaryKey>();

                    if (fileNames != null)
                    {
                        foreach (string fileName in fileNames)
                        {
                            string key;
                            try
                            {
                                // A file that cannot be read is logged and skipped; the rest of
                                // the pass continues.
                                key = File.ReadAllText (fileName);
                            }
                            catch (Exception exc)
                            {
                                EdiLogger.LogError ("MeLicServer.ThProc", String.Format (Msg.EReadLicFile, Path.GetFileName (fileName), exc.Message));
                                continue;
                            }

                            LicDictionaryKey apiKey;
                            LicDictionaryKey c1cKey;

                            int err = ParseLic (key, out apiKey, out c1cKey);

                            if (err != 0)
                            {
                                EdiLogger.LogError("MeLicServer.ThProc", String.Format(Msg.EParseLic, Path.GetFileName(fileName), err));
                            }
                            else
                            {
                                bool matched = false;

                                int ind;

                                if (apiKey != null)
                                {
                                    // BinarySearch needs the list sorted, which Add followed by
                                    // Sort keeps true; the search matches on EDRPOU and Dept only.
                                    ind = apiFirms.BinarySearch(apiKey);
                                    // When several files license the same EDRPOU and Dept, the
                                    // entry with the latest DateEnd wins whatever the file order,
                                    // and its ETtnDateEnd comes with it without merging.
                                    if (ind < 0)
                                    {
                                        apiFirms.Add(apiKey);
                                        apiFirms.Sort();
                                    }
                                    else if (apiFirms[ind].DateEnd < apiKey.DateEnd)
                                    {
                                        apiFirms[ind] = apiKey;
                                    }

                                    matched = true;
                                }

                                if (c1cKey != null)
                                {
                                    ind = c1cFirms.BinarySearch(c1cKey);
                                    if (ind < 0)
                                    {
                                        c1cFirms.Add(c1cKey);
                                        c1cFirms.Sort();
                                    }
                                    else if (c1cFirms[ind].DateEnd < c1cKey.DateEnd)
                                    {
                                        c1cFirms[ind] = c1cKey;
                                    }

                                    matched = true;
                                }

                                // The key parsed but carried neither module the server uses.
                                if (! matched)
                                {
                                    EdiLogger.Write(EdiLogLevel.INFO, Properties.Messages.MsgNoPtah, fileName);
                                }
                            }
                        }
                    }

                    // Swapped only after the whole directory is read, so readers never see a
                    // half-built list; an exception earlier in the pass leaves the previous lists
                    // in place.
                    _MeLicImplAPI.SetFirms(apiFirms);
                    _Me1cLicImpl.SetFirms(c1cFirms);

                    EdiLogger.Write(EdiLogLevel.INFO, Properties.Messages.MsgCurrentLic);

                    if (apiFirms.Count == 0 && c1cFirms.Count == 0)
                    {
                        EdiLogger.Write(EdiLogLevel.INFO, Properties.Messages.MsgAbsent);
                    }
                    else
                    {
                        foreach (LicDictionaryKey dict in apiFirms)
                        {
                            EdiLogger.Write(EdiLogLevel.INFO, "\t'API.ПТАХ: {0}' '{1}'", dict.EDRPOU, dict.Dept);
                        }

                        foreach (LicDictionaryKey dict in c1cFirms)
                        {
                            EdiLogger.Write(EdiLogLevel.INFO, "\t'LannoTec: {0}' '{1}'", dict.EDRPOU, dict.Dept);
                        }
                    }
                }
                catch (Exception exc)
                {
                    EdiLogger.LogException("MeLicServer.ThProc", exc);
                }

                // Ends as soon as Stop or ForceScan sets its flag, checked every 8 ms.
                for (int i = 0; !_Stop && !_ForceScan && i < SCAN_INTERVAL / 8; ++i)
                {
                    Thread.Sleep(8);
                }
                _ForceScan = false;
            }
        }

        #region LicInfo
        /// <summary>
        /// Filled by GetLicenseParamsVp through ILicInfo; only modules and the licence identity are
        /// kept, and the corporate-key and price callbacks are ignored.
        /// </summary>
        public class LicInfo : ILicInfo
        {
            private DateTime _EndDate;
            private DateTime _CurDate;

            public string EDRPOU { get; set; }
            public string Dept { get; set; }
            public bool DeptPresent { get; set; }
            public bool ValidateDept { get; set; }
            public DateTime EndDate
            {
                get { return _EndDate; }
            }
            public bool IsNet { get; set; }
            public int Cmpl { get; set; }
            public bool IsEKey { get; set; }
            public UInt32 EKeyID { get; set; }

            /// <summary>
            /// Kept sorted so ContainsModule and AddModule can use BinarySearch; ModuleDateEnd
            /// holds the end date for every id in this list.
            /// </summary>
            public List<UInt32> Modules { get; private set; }
            public Dictionary<UInt32, DateTime> ModuleDateEnd { get; private set; }

            public LicInfo()
            {
                _EndDate = DateTime.MinValue;

                Modules = new List<UInt32>();
                ModuleDateEnd = new Dictionary<uint, DateTime>();

                // Reference date for dropping expired modules; ResetModules moves it to midnight
                // today, so a module ending today is still kept after a reset.
                _CurDate = DateTime.Now;
            }

            public void ResetModules()
            {
                _CurDate = DateTime.Today;

                Modules.Clear();
                ModuleDateEnd.Clear();
            }
            /// <summary>
            /// An impossible date such as day 31 of month 2 makes the DateTime constructor throw;
            /// the catch drops that module. For a repeated id the first date reported is kept.
            /// </summary>
            public void AddModule(uint m, byte endDay, byte endMonth, short endYear)
            {
                try
                {
                    DateTime dtEnd = new DateTime(endYear, endMonth, endDay);
                    if (dtEnd >= _CurDate)
                    {
                        if (Modules.BinarySearch(m) < 0)
                        {
                            Modules.Add(m);
                            Modules.Sort();

                            ModuleDateEnd.Add(m, dtEnd);
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// The corporate-key and price callbacks accept their data and store nothing.
            /// </summary>
            public void ResetCorpKeys()
            {
            }
            public void AddCorpKey(uint id, string edrpou, string name)
            {
            }

            public void ResetPrices()
            {
            }
            public void AddPrice(uint price, byte endDay, byte endMonth, short endYear)
            {
            }

            /// <summary>
            /// Depends on Modules being sorted, which AddModule maintains.
            /// </summary>
            public bool ContainsModule (uint m)
            {
                return Modules.BinarySearch (m) >= 0;
            }

            /// <summary>
            /// Writes the EDRPOU and each module id in hex with its end date to the log.
            /// </summary>
            public void Dump()
            {
                EdiLogger.Write(EdiLogLevel.INFO, "License");
                EdiLogger.Write(EdiLogLevel.INFO, "{0}:", EDRPOU);
                EdiLogger.Write(EdiLogLevel.INFO, "Modules:");

                if (ModuleDateEnd != null)
                {
                    foreach (var item in ModuleDateEnd)
                    {
                        EdiLogger.Write(EdiLogLevel.INFO, "{0:X}\t{1}", item.Key, item.Value);
                    }
                }
            }
        }
        #endregion

        #region LicDictionaryKey
        /// <summary>
        /// Identity is EDRPOU plus Dept only; DateEnd, ETtnDateEnd and Key play no part in
        /// equality, hashing or ordering, so a newer entry can replace an older one at the same
        /// list index.
        /// </summary>
        internal class LicDictionaryKey : IEquatable<LicDictionaryKey>, IComparable<LicDictionaryKey>, IComparable
        {
            public string EDRPOU;
            public string Dept;
            public DateTime DateEnd;
            public DateTime? ETtnDateEnd;

            public string Key;

            /// <summary>
            /// Null and empty give the same hash, matching Equals: (13*7 + hash(EDRPOU)) * 7 +
            /// hash(Dept).
            /// </summary>
            public override int GetHashCode()
            {
                return ((13*7) + (EDRPOU ?? String.Empty).GetHashCode())*7 +
                       ((Dept ?? String.Empty).GetHashCode());
            }

            public bool Equals(LicDictionaryKey other)
            {
                if (!(EDRPOU ?? String.Empty).Equals(other.EDRPOU ?? String.Empty))
                {
                    return false;
                }

                return (Dept ?? String.Empty).Equals(other.Dept ?? String.Empty);
            }

            /// <summary>
            /// Null or empty sorts before any non-empty value, and both count as equal. Example:
            /// ("123", null) against ("123", "5") finds EDRPOU equal and returns -1, so the
            /// department-less entry sorts first.
            /// </summary>
            public int CompareTo(LicDictionaryKey other)
            {
                if (other == null)
                {
                    return 1;
                }

                int res;
                if (String.IsNullOrEmpty(EDRPOU))
                {
                    res = String.IsNullOrEmpty(other.EDRPOU) ? 0 : -1;
                }
                else
                {
                    // String.CompareTo is culture-sensitive; Sort and BinarySearch both use this
                    // same method, so lookups still agree with the stored order.
                    res = EDRPOU.CompareTo(other.EDRPOU);
                }

                if (res == 0)
                {
                    if (String.IsNullOrEmpty(Dept))
                    {
                        res = String.IsNullOrEmpty(other.Dept) ? 0 : -1;
                    }
                    else
                    {
                        res = Dept.CompareTo(other.Dept);
                    }
                }

                return res;
            }

            public int CompareTo(object obj)
            {
                return CompareTo(obj as LicDictionaryKey);
            }
        }
        #endregion

        #region MeLicImpl
        /// <summary>
        /// One instance serves each module list; _Is1CLics only chooses which of ParseLic's two
        /// results ParseLicense returns.
        /// </summary>
        private class MeLicImpl : LibEdi.IMeLic
        {
            private MeLicServer _Server;
            /// <summary>
            /// Sorted by LicDictionaryKey order; replaced whole by SetFirms, but AddLicense changes
            /// it in place.
            /// </summary>
            private List<LicDictionaryKey> _Firms; //список ОРГН по которым разрешена работа
            private bool _Is1CLics;

            public MeLicImpl (MeLicServer server, bool is1CLics)
                : base()
            {
                _Server = server;
                _Is1CLics = is1CLics;

                _Firms = new List<LicDictionaryKey>();
            }

            /// <summary>
            /// Sorts first so BinarySearch holds, then publishes the reference atomically; readers
            /// that read _Firms see either the old list or the new one.
            /// </summary>
            public void SetFirms(List<LicDictionaryKey> firms)
            {
                firms.Sort();
                Interlocked.Exchange(ref _Firms, firms);
            }

            #region IMeLic implementation

            /// <summary>
            /// Needs an exact EDRPOU and Dept match, null and empty counting as equal, with no
            /// fallback from a department to the whole organisation. A licence ending today still
            /// passes, because only dates are compared. Any exception yields false.
            /// </summary>
            public bool CanProc(string edrpou, string dept)
            {
                try
                {
                    LicDictionaryKey key = new LicDictionaryKey { EDRPOU = edrpou, Dept = dept };

                    int ind = _Firms.BinarySearch(key);

                    if (ind < 0)
                    {
                        EdiLogger.Write(EdiLogLevel.WARNING, Properties.Messages.MsgLicMissing, edrpou, dept);
                        return false;
                    }

                    key = _Firms[ind];

                    if (key.DateEnd.Date < DateTime.Today)
                    {
                        EdiLogger.Write(EdiLogLevel.WARNING, Properties.Messages.MsgLicExpired, edrpou, dept, key.DateEnd.Date);
                        return false;
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Uses the same lookup as CanProc but tests only the ETTN end date, not DateEnd; an
            /// entry without an ETTN module fails.
            /// </summary>
            public bool CanProcEttn(string edrpou, string dept)
            {
                try
                {
                    LicDictionaryKey key = new LicDictionaryKey {EDRPOU = edrpou, Dept = dept};

                    int ind = _Firms.BinarySearch(key);

                    if (ind < 0)
                    {
                        EdiLogger.Write(EdiLogLevel.WARNING, Properties.Messages.MsgLicMissing, edrpou, dept);
                        return false;
                    }

                    key = _Firms[ind];

                    if (key.ETtnDateEnd == null)
                    {
                        EdiLogger.Write(EdiLogLevel.WARNING, Properties.Messages.MsgEttnLicMissing, edrpou, dept);
                        return false;
                    }

                    if (key.ETtnDateEnd.Value.Date < DateTime.Today)
                    {
                        EdiLogger.Write(EdiLogLevel.WARNING, Properties.Messages.MsgEttnLicExpired, edrpou, dept, key.ETtnDateEnd.Value.Date);
                        return false;
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Lists only entries whose base licence has not yet expired, read from whichever list
            /// is current at the call.
            /// </summary>
            public List<SvcLicenseItem> GetLicenses()
            {
                List<SvcLicenseItem> res = new List<SvcLicenseItem>();

                foreach (LicDictionaryKey key in _Firms)
                {
                    if (key.DateEnd.Date >= DateTime.Today)
                    {
                        res.Add(new SvcLicenseItem
                        {
                            EDRPOU = key.EDRPOU,
                            Dept = key.Dept,
                            DateEnd = key.DateEnd,
                            Key = key.Key,

                            ETtn = key.ETtnDateEnd != null,
                            ETtnDateEnd = key.ETtnDateEnd,
                        });
                    }
                }

                return res;
            }

            /// <summary>
            /// Parses a key without storing it; returns null when parsing fails or the key lacks
            /// this instance's module.
            /// </summary>
            public SvcLicenseItem ParseLicense(string key)
            {
                LicDictionaryKey apiKey;
                LicDictionaryKey c1cKey;
                int rc = _Server.ParseLic(key, out apiKey, out c1cKey);
                if (rc == 0)
                {
                    LicDictionaryKey targetKey = _Is1CLics ? c1cKey : apiKey;
                    if (targetKey != null)
                    {
                        return new SvcLicenseItem
                               {
                                   EDRPOU = targetKey.EDRPOU,
                                   Dept = targetKey.Dept,
                                   DateEnd = targetKey.DateEnd,
                                   Key = key,

                                   ETtn = targetKey.ETtnDateEnd != null,
                                   ETtnDateEnd = targetKey.ETtnDateEnd,
                               };
                    }

                }

                return null;
            }

            /// <summary>
            /// Changes the current list in place, so the entry lasts only until ThProc's next
            /// SetFirms unless its key is also saved; Key is left unset. Returns true when it adds
            /// or replaces an entry.
            /// </summary>
            public bool AddLicense(SvcLicenseItem li)
            {
                LicDictionaryKey targetKey = new LicDictionaryKey
                                             {
                                                 EDRPOU = li.EDRPOU,
                                                 Dept = li.Dept,
                                                 DateEnd = li.DateEnd,
                                                 ETtnDateEnd = li.ETtnDateEnd,
                                             };

                int i = _Firms.BinarySearch(targetKey);

                if (i < 0)
                {
                    _Firms.Add(targetKey);
                    _Firms.Sort();
                    return true;
                }
                else
                {
                    // Replaces when the base licence runs later, or when the new item adds or
                    // extends ETTN. Example: an existing entry with a later DateEnd but no ETTN is
                    // still replaced by an item that has an ETTN date.
                    if (_Firms[i].DateEnd < li.DateEnd || (li.ETtnDateEnd != null && (_Firms[i].ETtnDateEnd == null || _Firms[i].ETtnDateEnd < li.ETtnDateEnd)))
                    {
                        _Firms[i] = targetKey;
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Both views write to the same directory, so a key saved through either one is picked
            /// up by both lists on the next scan.
            /// </summary>
            public void SaveLicense(string key)
            {
                _Server.SaveLicense(key);
            }

            /// <summary>
            /// Fills both lists from the server's two views, whichever view this call is made on.
            /// </summary>
            public void GetAllLicenses(List<SvcLicenseItem> apiLic, List<SvcLicenseItem> c1Lic)
            {
                if (_Server.LicAPI != null)
                {
                    apiLic.AddRange(_Server.LicAPI.GetLicenses());
                }

                if (_Server.Lic1C != null)
                {
                    c1Lic.AddRange(_Server.Lic1C.GetLicenses());
                }
            }
            #endregion
        }
        #endregion
    }

    #endregion
}

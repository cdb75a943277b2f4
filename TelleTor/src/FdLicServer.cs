using System;
using System.Runtime.InteropServices;
using System.Threading;
using LibEdi;
using LibEdi.Service.Models.Xchg;

namespace TelleTor
{
    /// <summary>
    /// Background licence poller: refreshes the API and 1C licence sets from the server on its own
    /// thread until Stop is called.
    /// </summary>
    internal class FdLicServer
    {
        /// <summary>
        /// Интервал запроса к серверу
        /// </summary>
        private const int _Intreval = 60;

        /// <summary>
        /// Остановиться
        /// </summary>
        private bool _Stop;

        /// <summary>
        /// Потоковая функция
        /// </summary>
        private Thread _Thread;

        // Модули для проверки лицензий

        /// <summary>
        /// Лицензия только на API
        /// </summary>
        private const uint PTAX_API_MODULE = 0x00024101;

        /// <summary>
        /// Лицензия только на 1С
        /// </summary>
        private const uint PTAX_1C_MODULE = 0x00024102;

        /// <summary>
        /// Модуль ETTN
        /// </summary>
        private const uint ETTN_MODULE = 0x00030000;

        #region Низкоуровневая функция для получения параметров лицензии

        /// <summary>
        /// Возвращает параметры лицензии
        /// </summary>
        /// <param name="key">Ключ (строка)</param>
        /// <param name="originalPrices">Оригинальный прайс-лист?</param>
        /// <param name="licInfo">Объект LicInfo для заполнения</param>
        /// <returns>0 - успешное завершение,
        ///   1 - пустой ключ,
        ///   3 - длинная контрольная последовательность,
        ///   4 - неправильный код прайс-листа,
        ///   7 - ошибка заполнения результата,
        ///   другое число - биты ошибки контрольной суммы по модулю 256,
        ///   -1 - неопознанная ошибка</returns>
        [DllImport("MELVILIA.Nativep.dll", EntryPoint = "GetLicenseParamsVp", CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetLicenseParamsVp(
            string key, int originalPrices, [MarshalAs(UnmanagedType.Interface)] ILicInfo licInfo);

        #endregion

        /// <summary>
        /// Лицензии API
        /// </summary>
        private IMeLic _MeLicImplAPI = new FdLicImpl(false);

        /// <summary>
        /// Лицензии 1С
        /// </summary>
        private IMeLic _MeLicImpl1C = new FdLicImpl(true);

        /// <summary>
        /// Лицензии  API
        /// </summary>
        public IMeLic LicAPI { get { return _MeLicImplAPI; } }

        /// <summary>
        /// Лицензии  1С
        /// </summary>
        public IMeLic Lic1C { get { return _MeLicImpl1C; } }

        #region Запуск и остановка процесса

        /// <summary>
        /// Запустить процесс
        /// </summary>
        public void Start()
        {
            // Cleared before the thread starts so a Start after Stop runs the loop again.
            _Stop = false;
            _Thread = new Thread(ThProc);
            _Thread.Start();
        }

        /// <summary>
        /// Остановить процесс
        /// </summary>
        public void Stop()
        {
            // The worker checks this flag between steps and during its wait, so Join returns
            // within about one 60 ms slice after the current server call ends.
            _Stop = true;
            if (_Thread != null)
            {
                _Thread.Join();
            }
            _Thread = null;
        } 
        #endregion

        #region Потоковая функция 
        /// <summary>
        /// Потоковая функция
        /// </summary>
        private void ThProc()
        {
            // One pass per cycle: fetch, rebuild both sets, then wait about 60 seconds (1000
            // slices of 60 ms).
            while (!_Stop)
            {
                try
                {
                    var lic = FdMainApi.GetAllLicenses(null);
                    // Built in a fresh object and swapped in whole, so readers of LicAPI never see
                    // a half-filled list.
                    FdLicImpl api = new FdLicImpl(false);
                    if (lic.LicensesApi != null)
                    {
                        foreach (var item in lic.LicensesApi)
                        {
                            SvcLicenseItem item1, item2;
                            // Keys that are empty or that the native decoder rejects are skipped;
                            // only the API part of an API key is used here.
                            if (!String.IsNullOrEmpty(item.Key) && ParseLic(item.Key, out item1, out item2) == 0)
                            {
                                if (item1 != null)
                                {
                                    api.AddLicense(item1);
                                }
                            }
                        }
                    }
                    // Replaced even when no API keys came back, which leaves an empty set and
                    // makes every CanProc check fail.
                    _MeLicImplAPI = api;

                    api = new FdLicImpl(true);
                    if (lic.LicensesFly != null)
                    {
                        foreach (var item in lic.LicensesFly)
                        {
                            SvcLicenseItem item1, item2;
                            // From the 1C list only the 1C part of each key is kept.
                            if (!String.IsNullOrEmpty(item.Key) && ParseLic(item.Key, out item1, out item2) == 0)
                            {
                                if (item2 != null)
                                {
                                    api.AddLicense(item2);
                                }
                            }
                        }
                    }
                    _MeLicImpl1C = api;
                }
                catch (Exception ex)
                {
                    // On failure neither set is replaced from this pass, so the last good sets
                    // stay in force until the next cycle.
                    EdiLogger.LogException("LicServer", ex);
                }

                // Sleeping in short slices lets Stop end the wait quickly instead of blocking for
                // the whole minute.
                for (int i = 0; (i < 1000) && !_Stop; i++)
                {
                    Thread.Sleep(_Intreval);
                }
            }
        }

        #endregion

        #region Разбор ключа лицензии
        /// <summary>
        /// Разбор ключа лицензии
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="keyApi">Лицензия для API</param>
        /// <param name="key1C">Лицензия для 1С</param>
        /// <returns></returns>
        internal int ParseLic(string key, out SvcLicenseItem keyApi, out SvcLicenseItem key1C)
        {
            // Decodes one key; returns 0 on success, otherwise the native error code with both
            // outputs left null.
            int error;
            LicInfo info = new LicInfo();
            keyApi = null;
            key1C = null;

            // The native call fills info through the COM interface; modules already past their end
            // date are dropped by LicInfo.AddModule.
            error = FdLicServer.GetLicenseParamsVp(key, 0, info);
            if (error != 0)
            {
                EdiLogger.LogError("MeLicServer.ParseLic", String.Format(Msg.EParseLic, String.Empty, error));
                return error;
            }

            DateTime? ettnDate;
            // ЕТТН у нас сейчас не зависит от лицензии на API и 1С - только от прав на его использование
            if (info.ContainsModule(ETTN_MODULE))
            {
                // The ETTN date is copied into both items, so ETTN rights follow the key, not the
                // API or 1C module.
                ettnDate = info.ModuleDateEnd[ETTN_MODULE];
            }
            else
            {
                ettnDate = null;
            }
            // An output stays null when its module is missing from the key, and callers check for
            // that.
            if (info.ContainsModule(PTAX_API_MODULE))
            {
                keyApi = new SvcLicenseItem()
                {
                    EDRPOU = info.EDRPOU,
                    Dept = info.DeptPresent ? info.Dept : null,
                    DateEnd = info.ModuleDateEnd[PTAX_API_MODULE],
                    ETtnDateEnd = ettnDate,
                    ETtn = ettnDate.HasValue,
                };
            }
            if (info.ContainsModule(PTAX_1C_MODULE))
            {
                key1C = new SvcLicenseItem()
                {
                    EDRPOU = info.EDRPOU,
                    Dept = info.DeptPresent ? info.Dept : null,
                    DateEnd = info.ModuleDateEnd[PTAX_1C_MODULE],
                    ETtnDateEnd = ettnDate,
                    ETtn = ettnDate.HasValue,
                };
            }
            // Zero even when neither module is present; callers must check both outputs for null.
            return 0;
        } 
        #endregion
    }
}

using System;
using System.Collections.Generic;
using LibEdi;
using Msg = TelleTor.Properties.Msg;
using Edi.Models.Xchg;

namespace TelleTor
{
    /// <summary>
    /// Licence set for one product, keyed by EDRPOU plus department and sorted by that key.
    /// </summary>
    internal class FdLicImpl : IMeLic
    {
        /// <summary>
        /// Список лицензий
        /// </summary>
        private List<SvcLicenseItem> _Firms;
        /// <summary>
        /// Признак - лицензии для 1С
        /// </summary>
        private bool _Is1CLics;

        /// <summary>
        /// Конструктор класса
        /// </summary>
        public FdLicImpl(bool is1C)
        {
            _Firms = new List<SvcLicenseItem>();
            _Is1CLics = is1C;
        }

        #region Добавить лицензию
        /// <summary>
        /// Добавить лицензию
        /// </summary>
        /// <param name="li">Лицензия</param>
        /// <returns>Лицензия добавлена</returns>
        public bool AddLicense(SvcLicenseItem li)
        {
            // At most one entry per company and department; a later end date wins, e.g. a 2025 end
            // replaces a 2024 end, never the reverse.
            int i = _Firms.FindIndex(x => CompareItems(li, x) == 0);

            if (i >= 0)
            {
                // On an equal or earlier end date the new item is dropped, yet true is still
                // returned.
                if (_Firms[i].DateEnd < li.DateEnd)
                {
                    _Firms[i] = li;
                }
            }
            else
            {
                _Firms.Add(li);
                // Re-sorting keeps the list ordered by CompareItems after each insert; FindIndex
                // itself is a linear scan.
                _Firms.Sort(CompareItems);
            }
            return true;
        }
        #endregion

        #region Проверка наличия лицензии
        /// <summary>
        /// Проверить наличие лицензии
        /// </summary>
        /// <param name="edrpou">Код ЕДРПОУ</param>
        /// <param name="dept">Дополнительный код юрлица (УНС)</param>
        /// <returns>Можно формировать</returns>
        public bool CanProc(string edrpou, string dept)
        {
            SvcLicenseItem li;
            try
            {
                // Probe item used only for the key; a null dept matches an entry stored with an
                // empty department.
                li = new SvcLicenseItem() { EDRPOU = edrpou, Dept = dept };
                int i = _Firms.FindIndex(x => CompareItems(li, x) == 0);
                if (i < 0)
                {
                    EdiLogger.Write(EdiLogLevel.WARNING, Msg.MsgLicMissing,
                        edrpou, dept);
                    return false; // Отсутствует лицензия
                }
                li = _Firms[i];
                // Compared by date only, so a licence ending today is still valid for the whole
                // day.
                if (li.DateEnd.Date < DateTime.Today)
                {
                    EdiLogger.Write(EdiLogLevel.WARNING, Msg.MsgLicExpired,
                        edrpou, dept, li.DateEnd.Date);
                    return false; // Срок лицензии истек
                }

                return true;
            }
            catch
            {
                // Any exception, such as a null edrpou in CompareItems, is reported as no licence.
                return false;
            }
        }

        /// <summary>
        /// Проверить наличие лицензии для отосргавки ЕТТН
        /// </summary>
        /// <param name="edrpou">Код ЕДРПОУ</param>
        /// <returns>Можно работать с ЕТТН</returns>
        public bool CanProcEttn(string edrpou, string dept)
        {
            SvcLicenseItem li;
            try
            {
                li = new SvcLicenseItem() { EDRPOU = edrpou, Dept = dept };
                int i = _Firms.FindIndex(x => CompareItems(li, x) == 0);
                if (i < 0)
                {
                    EdiLogger.Write(EdiLogLevel.WARNING, Msg.MsgLicMissing,
                        edrpou, dept);
                    return false; // Отсутствует лицензия
                }
                li = _Firms[i];
                // No ETTN date means the key carried no ETTN module, even though the API or 1C
                // licence itself exists.
                if (li.ETtnDateEnd == null)
                {
                    EdiLogger.Write(EdiLogLevel.WARNING, Msg.MsgEttnLicMissing,
                        edrpou, dept);
                    return false; // Отсутствует лицензия для ЕТТН
                }
                if (li.ETtnDateEnd.Value.Date < DateTime.Today)
                {
                    EdiLogger.Write(EdiLogLevel.WARNING, Msg.MsgEttnLicExpired,
                        edrpou, dept, li.ETtnDateEnd.Value.Date);
                    return false; // Срок лицензии для ЕТТН истек
                }

                return true;
            }
            catch
            {
                return false;
            }
        } 
        #endregion

        #region Перечислить лицензии
        /// <summary>
        /// Перечислить лицензии
        /// </summary>
        /// <param name="apiLic">Список лицензий на API</param>
        /// <param name="c1Lic">Список лицензий на 1С</param>
        public void GetAllLicenses(List<SvcLicenseItem> apiLic, List<SvcLicenseItem> c1Lic)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Перечислить лицензии
        /// </summary>
        /// <returns>Список лицензий</returns>
        public List<SvcLicenseItem> GetLicenses()
        {
            // Returns the live list; changes made by the caller alter this set.
            return _Firms;
        }
        #endregion

        #region Разбор ключа лицензии
        /// <summary>
        /// Разбор ключа лицензии
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <returns>Параметры лицензии</returns>
        public SvcLicenseItem ParseLicense(string key)
        {
            // Parsing here is done by the server, not the native library used in FdLicServer.
            var res = FdMainApi.ParceLicense(null, new Edi.Models.Xchg.SvcParseLicReq() { Key = key });
            if (res.Code != Edi.Models.Errors.NoError)
            {
                return null;
            }
            return res.License;
        }
        #endregion

        #region Сохранить лицензию в на севрере
        /// <summary>
        /// Сохранить лицензию в на севрере
        /// </summary>
        /// <param name="key">Ключ</param>
        public void SaveLicense(string key)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Сравнить элементы
        /// <summary>
        /// Сравнить элементы
        /// </summary>
        /// <param name="x">Первый элемент</param>
        /// <param name="y">Второй элемент</param>
        /// <returns>Результат сравнения</returns>
        private int CompareItems(SvcLicenseItem x, SvcLicenseItem y)
        {
            // Throws on a null EDRPOU in x; null and empty departments compare as equal.
            int res = x.EDRPOU.CompareTo(y.EDRPOU);
            if (res == 0)
            {
                res = String.Compare(x.Dept ?? string.Empty, y.Dept ?? string.Empty);
            }

            return res;
        } 
        #endregion
    }
}

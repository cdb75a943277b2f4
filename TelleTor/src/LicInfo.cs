using System;
using System.Collections.Generic;
using LibEdi;

namespace TelleTor
{
    /// <summary>
    /// COM объект EnabledRunModule реализация
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("08739C9F-A024-410D-83C3-DB98201FBCBD")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    public class EnabledRunModule
    {
        /// <summary>
        /// Добавить модуль
        /// </summary>
        /// <param name="subSystem"></param>
        public void AddEnabledModule(int subSystem)
        {
        }
    }

    /// <summary>
    /// COM объект ChkProxy
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("1D63CFBB-C297-43b9-8F2C-91B2115C8671")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    public class ChkProxy
    {
    }

    /// <summary>
    /// Информация по ключу
    /// </summary>
    public class LicInfo : ILicInfo
    {
        /// <summary>
        /// Код ЕДРПОУ
        /// </summary>
        public string EDRPOU { get; set; }

        /// <summary>
        /// Подразделение
        /// </summary>
        public string Dept { get; set; }

        /// <summary>
        /// Подразделение указано?
        /// </summary>
        public bool DeptPresent { get; set; }

        /// <summary>
        /// Контролировать подразделение
        /// </summary>
        public bool ValidateDept { get; set; }

        /// <summary>
        /// Дата окончания действия лицензии
        /// </summary>
        private DateTime _EndDate;
        /// <summary>
        /// Stays at DateTime.MinValue because nothing shown assigns _EndDate; per-module dates are
        /// in ModuleDateEnd.
        /// </summary>
        public DateTime EndDate { get { return _EndDate; } }

        /// <summary>
        /// Текущая дата
        /// </summary>
        private DateTime _CurDate;

        /// <summary>
        /// Лицензия неограниченная
        /// </summary>
        public bool IsNet { get; set; }

        /// <summary>
        /// Выбранный пункт меню 3-мес, 6-мес, 12-месл неограниченная
        /// </summary>
        public int Cmpl { get; set; }

        /// <summary>
        /// Ключ - электронный ключ?
        /// </summary>
        public bool IsEKey { get; set; }

        /// <summary>
        /// Идентификатор электронного ключа
        /// </summary>
        public uint EKeyID { get; set; }

        /// <summary>
        /// Список контрольных модулей
        /// </summary>
        public List<uint> Modules { get; private set; }

        /// <summary>
        /// Даты действия модулей
        /// </summary>
        public Dictionary<uint, DateTime> ModuleDateEnd { get; private set; }

        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public LicInfo()
        {
            // _CurDate holds the time of day here, so a module ending today is rejected until
            // ResetModules sets it to midnight.
            _EndDate = DateTime.MinValue;
            _CurDate = DateTime.Now;
            Modules = new List<uint>();
            ModuleDateEnd = new Dictionary<uint, DateTime>();
        }

        /// <summary>
        /// Очистить информацию о модулях
        /// </summary>
        public void ResetModules()
        {
            // Today at midnight: a module whose end date is today still counts as valid.
            _CurDate = DateTime.Today;
            Modules.Clear();
            ModuleDateEnd.Clear();
        }

        /// <summary>
        /// Добавить модуль
        /// </summary>
        /// <param name="m">Контрольный модуль</param>
        /// <param name="endDay">День окончания</param>
        /// <param name="endMonth">месяц окончания</param>
        /// <param name="endYear">Год окончания</param>
        public void AddModule(uint m, byte endDay, byte endMonth, short endYear)
        {
            // Called from native code during decoding; a module is kept only if it has not expired
            // and is not already present.
            DateTime endDate;
            try
            {
                // Invalid day, month or year throws and the module is silently skipped, as is a
                // duplicate key in the dictionary.
                endDate = new DateTime(endYear, endMonth, endDay);

                // BinarySearch needs Modules sorted, which the Sort after every Add keeps true.
                if (endDate >= _CurDate &&
                    Modules.BinarySearch(m) < 0)
                {
                    Modules.Add(m);
                    // Sorting after each insert keeps ContainsModule and the duplicate check
                    // correct.
                    Modules.Sort();
                    ModuleDateEnd.Add(m, endDate);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Очистить список ключей
        /// </summary>
        public void ResetCorpKeys()
        {
        }

        /// <summary>
        /// Очистить оригинальные цены
        /// </summary>
        public void ResetPrices()
        {
        }

        /// <summary>
        /// Добавить к списку цены с соответствующей датой окончания действия актуальности цен
        /// </summary>
        /// <param name="price">Цена</param>
        /// <param name="endDay">День окончания действия цены</param>
        /// <param name="endMonth">Месяц окончания действия цены</param>
        /// <param name="endYear">Год окончания действия цены</param>
        public void AddPrice(UInt32 price, byte endDay, byte endMonth, short endYear)
        {
        }

        /// <summary>
        /// Добавить общую корпоративную лицензию
        /// </summary>
        /// <param name="id">Код в файле</param>
        /// <param name="edrpou">ЕДРПОУ</param>
        /// <param name="name">подразделение</param>
        public void AddCorpKey(uint id, string edrpou, string name)
        {
        }

        /// <summary>
        /// Проверить наличие контрольного модуля
        /// </summary>
        /// <param name="m">Модуль</param>
        /// <returns>Есть модуль</returns>
        public bool ContainsModule(uint m)
        {
            // Valid only while Modules stays sorted, as AddModule keeps it.
            return Modules.BinarySearch(m) >= 0;
        }

        /// <summary>
        /// Распечатать информацию в лог
        /// </summary>
        public void Dump()
        {
            EdiLogger.Write(EdiLogLevel.DEBUG, "License");
            EdiLogger.Write(EdiLogLevel.DEBUG, "{0}:", EDRPOU);
            EdiLogger.Write(EdiLogLevel.DEBUG, "Modules:");
            if (ModuleDateEnd != null)
            {
                foreach (var item in ModuleDateEnd)
                {
                    // Module codes are logged in hex to match the constants in FdLicServer.
                    EdiLogger.Write(EdiLogLevel.DEBUG, "{0:X}\t{1}", item.Key, item.Value);
                }
            }
        }
    }
}

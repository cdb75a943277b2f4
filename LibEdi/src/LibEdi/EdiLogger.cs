/*
 * Static facade that forwards every logging call and setting to a single, lazily created
 * EdiLoggerImpl. The first access to any member creates that instance. Messages are only queued
 * until Start launches the writer thread; Flush and Stop then act on that same thread.
 */
using System;
using System.Net;

namespace LibEdi
{
    /// <summary>
    /// Лог.
    /// </summary>
    public static class EdiLogger
    {
        /// <summary>
        /// Синхронизация первого обращения к экземпляру синглетона.
        /// </summary>
        private static readonly object _Lock = new object();

        /// <summary>
        /// Экземпляр синглетона.
        /// </summary>
        private static IEdiLogger _Instance;

        /// <summary>
        /// Экземпляр синглетона.
        /// </summary>
        public static IEdiLogger Instance
        {
            // Double-checked locking: the outer check skips the lock once the instance exists, and
            // the inner check stops two racing threads from both creating one.
            get
            {
                if (_Instance == null)
                {
                    lock (_Lock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new EdiLoggerImpl();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Уровень лога.
        /// </summary>
        public static EdiLogLevel LogLevel
        {
            // Each property goes through Instance, so reading or setting any of them also creates
            // the logger.
            get { return Instance.LogLevel; }
            set { Instance.LogLevel = value; }
        }

        /// <summary>
        /// Каталог на диске, куда будет сохраняться лог.
        /// </summary>
        public static string LogDir
        {
            get { return Instance.LogDir; }
            set { Instance.LogDir = value; }
        }

        /// <summary>
        /// Префикс имени файла.
        /// </summary>
        public static string LogPrefix
        {
            get { return Instance.LogPrefix; }
            set { Instance.LogPrefix = value; }
        }

        /// <summary>
        /// Максимальное количество файлов для хранения логов
        /// </summary>
        public static int? MaxFiles
        {
            get { return Instance.MaxFiles; }
            set { Instance.MaxFiles = value; }
        }

        /// <summary>
        /// Запретить писать расшифровку
        /// </summary>
        public static bool DecryptDisable
        {
            get { return Instance.DecryptDisable; }
            set { Instance.DecryptDisable = value; }
        }

        #region EdiLogger members

        /// <summary>
        /// Level filtering and formatting happen in the implementation; this only forwards.
        /// </summary>
        public static void Write(EdiLogLevel level, string msg, params object[] args)
        {
            Instance.Write(level, msg, args);
        }

        public static void LogEnter(string method)
        {
            Instance.LogEnter(method);
        }

        public static void LogLeave(string method)
        {
            Instance.LogLeave(method);
        }

        public static T LogLeave<T>(string method, T ret)
        {
            return Instance.LogLeave(method, ret);
        }

        public static void LogException(string method, Exception e)
        {
            Instance.LogException(method, e);
        }

        public static void LogWebException(string method, WebException e)
        {
            Instance.LogWebException(method, e);
        }

        public static void LogError(string method, string s)
        {
            Instance.LogError(method, s);
        }

        public static void LogError(string s)
        {
            Instance.LogError(s);
        }

        public static void LogTrace(string method, string s)
        {
            Instance.LogTrace(method, s);
        }

        /// <summary>
        /// Тип трассировки сообщений
        /// </summary>
        /// <param name="method">Метод</param>
        /// <param name="s">Строка</param>
        /// <param name="args">Необходимые параметры</param>
        public static void LogTrace(string method, string s, params object[] args)
        {
            Instance.LogTrace(method, s, args);
        }

        public static void Flush()
        {
            Instance.Flush();
        }

        /// <summary>
        /// The single instance owns one Thread object, and a Thread can be started only once, so a
        /// second Start throws.
        /// </summary>
        public static void Start()
        {
            Instance.Start();
        }

        /// <summary>
        /// Stop ends the writer thread and closes the file; later Write calls still queue messages,
        /// but they are no longer written.
        /// </summary>
        public static void Stop()
        {
            Instance.Stop();
        }

        #endregion EdiLogger members
    }
}

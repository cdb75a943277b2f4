using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace LibEdi
{
    public class LocalSetting
    {
        /// <summary>
        /// Stored next to the entry executable, not AppData. Assembly.GetEntryAssembly() is null
        /// when hosted from unmanaged code, and then the file sits next to this library.
        /// </summary>
        private static string _FileName =
            Path.Combine(Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(LocalSetting).Assembly).Location), "CertKeysSettings.json");

        public string CertDir { get; set; }

        public string KeyDir { get; set; }
        public string TokenID { get; set; }

        public bool IsCloudKey { get; set; }

        public static LocalSetting GetSettings()
        {
            var retVal = new LocalSetting();

            var txt = "";
            // Any read failure, including a missing file, leaves an empty settings object with
            // default values.
            try
            {
                txt = File.ReadAllText(_FileName);
            }
            catch (System.Exception)
            {
                ;
            }

            if (!string.IsNullOrEmpty(txt))
            {
                // A file that holds just "null" makes this return null.
                retVal = JsonConvert.DeserializeObject<LocalSetting>(txt);
            }

            return retVal;
        }

        public static void SaveSettings(LocalSetting par)
        {
            var txt = JsonConvert.SerializeObject(par);
            File.WriteAllText(_FileName, txt);
        }
    }
}

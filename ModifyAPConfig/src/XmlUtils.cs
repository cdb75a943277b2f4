/*
 * Builds a user settings file from the application's edi.exe.config, then replaces that config
 * with an embedded copy while keeping a numbered backup. CreateUserSetingsFile must run first,
 * because ModifyEdiExeConfig overwrites the sections it reads. Both share _usrFileName, and a
 * failure in either deletes that file and rethrows. ModifyEdiExeConfig also restores the config
 * from its backup first. FileDelete and WriteError log cleanup problems to the same
 * ModifyAPConfig.log that Program writes.
 */
using System;
using System.IO;
using System.Xml;

namespace ModifyAPConfig
{
    public class XmlUtils
    {
        /// <summary>
        /// Full path of UserSettings.cfg in the config subfolder of the base directory, fixed when
        /// the type is initialized.
        /// </summary>
        static string _usrFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "UserSettings.cfg");

        public static void CreateUserSetingsFile(string cfgFileName)
        {
            try
            {
                if (!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config")))
                {
                    Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config"));
                }

                // An existing user settings file is left untouched and the config is not read, so
                // a rerun keeps settings that were already moved.
                if (File.Exists(_usrFileName))
                {
                    return;
                }

                XmlDocument doc;

                using (var fs = File.OpenRead(cfgFileName))
                {
                    doc = new XmlDocument();
                    doc.Load(fs);
                }
                // get a reference to the root
                XmlElement xeRoot = doc.DocumentElement;

                XmlDocument docUser = new XmlDocument();
                XmlNode newRoot = docUser.CreateElement("configuration");
                docUser.AppendChild(newRoot);

                XmlDeclaration xmldecl;
                // The declaration is inserted before the root that was appended first, so it
                // becomes the first node of the saved file.
                xmldecl = docUser.CreateXmlDeclaration("1.0","UTF-8",null);
                docUser.InsertBefore(xmldecl, newRoot);

                // An XML comment at the top of the root describes, in Ukrainian, the attributes
                // each section takes.
                XmlComment xc = docUser.CreateComment(
					"<sdo\r\n  - edrpou=\"ЕДРПОУ ПТАХ\"\r\n  - addr=\"Повний шлях до веб служби ПТАХ\"\r\n  - certificate=\"Шлях до сертифікату обміну ПТАХ\"\r\n  - key=\"Шлях до секретного ключа обміну ПТАХ\"\r\n  - password=\"Пароль секретного ключа\"\r\n  />\r\n<certsCache\r\n  - dir=\"шлях до папки кеша\"\r\n  - refreshInterval=\"інтервал оновлення кешу в хвилинах\"\r\n  />\r\n<license\r\n  - dir=\"шлях до папки файлів ліцензій\"\r\n  />\r\n<webProxy\r\n  - useDefault=\"false\"\r\n  - host=\"\r\n  - port=\"80\"\r\n  - user=\"\"\r\n  - password=\"\"\r\n  - cmp=\"\"\r\n  />\r\n<server\r\n  - host=\"Мережеве ім'я, на якому приймаються вхідні підключення, * - всі доступні імена машини\"\r\n  - port=\"Порт для вхідних з'єднань, 9080 - за замовчуванням\"\r\n  - certificate=\"Шлях до файлу SSL сертифіката, не заповнено або не вказано - SSL відключений\"\r\n  />\r\n\r\n<log\r\n  - dir=\"шлях до папки протокола\"\r\n  - level=\"рівень протокола: OFF, ERROR, TRACE, WARNING\"\r\n  - prefix=\"Префікс назви файлу протокола\"\r\n  />"
					);
                newRoot.AppendChild(xc);

                // Save stuff from edi.exe.config file
                XmlNode node = xeRoot.SelectSingleNode("sdo");
                // Each named section is looked up as a direct child of the root and copied with
                // its subtree. ImportNode is needed because a node from one XmlDocument cannot be
                // appended to another. Missing sections are skipped, so a config with only sdo and
                // log yields just those two.
                if (node != null)
                {
                    XmlNode _node = docUser.ImportNode(node, true);
                    newRoot.AppendChild(_node);
                }
                node = xeRoot.SelectSingleNode("certsCache");
                if (node != null)
                {
                    XmlNode _node = docUser.ImportNode(node, true);
                    newRoot.AppendChild(_node);
                }
                node = xeRoot.SelectSingleNode("license");
                if (node != null)
                {
                    XmlNode _node = docUser.ImportNode(node, true);
                    newRoot.AppendChild(_node);
                }
                node = xeRoot.SelectSingleNode("externalApi");
                if (node != null)
                {
                    XmlNode _node = docUser.ImportNode(node, true);
                    newRoot.AppendChild(_node);
                }
                node = xeRoot.SelectSingleNode("webProxy");
                if (node != null)
                {
                    XmlNode _node = docUser.ImportNode(node, true);
                    newRoot.AppendChild(_node);
                }
                node = xeRoot.SelectSingleNode("server");
                if (node != null)
                {
                    XmlNode _node = docUser.ImportNode(node, true);
                    newRoot.AppendChild(_node);
                }
                node = xeRoot.SelectSingleNode("log");
                if (node != null)
                {
                    XmlNode _node = docUser.ImportNode(node, true);
                    newRoot.AppendChild(_node);
                }

                docUser.Save(_usrFileName);
            }
            catch(Exception ex)
            {
                // A partly written settings file is removed before the error goes back to Program,
                // so the next run starts over instead of taking the early return above.
                FileDelete(_usrFileName);
                throw ex;
            }
        }

        public static void ModifyEdiExeConfig(string cfgFileName)
        {
            string backupFilename = string.Empty;
            try
            {
                backupFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "edi.exe.config.bak");
                // Picks the first free backup name: edi.exe.config.bak, then
                // edi.exe.config(1).bak, (2) and so on. With .bak and (1).bak already present,
                // (2).bak is used, so File.Copy below never meets an existing target.
                int i = 1;
                while (File.Exists(backupFilename))
                {
                    backupFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.Format("edi.exe.config({0}).bak", i++));
                }
                File.Copy(cfgFileName, backupFilename);

                // Replaces the whole config with the text of the edi_exe resource string.
                File.WriteAllText(cfgFileName, Properties.Resources.edi_exe);
            }
            catch (Exception ex)
            {
                // On failure, the backup, if it was written, is copied back over the config and
                // then deleted. The user settings file is removed as well before the error is
                // rethrown.
                if (!string.IsNullOrEmpty(backupFilename) && File.Exists(backupFilename))
                {
                    File.Copy(backupFilename, cfgFileName, true);
                    FileDelete(backupFilename);
                }
                FileDelete(_usrFileName);
                throw ex;
            }
        }

            /// <summary>
            /// Deletes a file if the path is non-empty and the file exists. Each failure is logged
            /// by its kind and none is rethrown, so cleanup inside a catch never hides the error
            /// being handled.
            /// </summary>
            private static void FileDelete(string fullFileName)
            {
                if (!string.IsNullOrEmpty(fullFileName) && File.Exists(fullFileName))
                {
                    try
                {
                    File.Delete(fullFileName);
                }
                    catch (IOException)
                {
                    WriteError(string.Format("Error deleting: File {0} is in use", fullFileName));
                    }
                catch (UnauthorizedAccessException)
                {
                    WriteError(string.Format("Error deleting: The file {0} does not have the required permission", fullFileName));
                }
                catch (Exception ex)
                {
                    WriteError(fullFileName + ": " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Appends a timestamped line to the same log file as Program.WriteError.
        /// </summary>
        private static void WriteError(string message)
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ModifyAPConfig.log"), true))
            {
                sw.WriteLine(DateTime.Now.ToString() + ": " + message);
            }
        }
    }
}

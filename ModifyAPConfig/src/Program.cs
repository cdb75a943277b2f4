/*
 * Runs two maintenance steps in the application directory through _Main. First it moves settings
 * from edi.exe.config into a user settings file and replaces the config. Then it deletes a fixed
 * list of files if they are present. Failures are logged to ModifyAPConfig.log and end the process
 * with -1. An access-denied error relaunches ModifyAPConfig.exe elevated with -s, which
 * ParseArguments records so the elevated copy does not relaunch again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ModifyAPConfig
{
    class Program
    {
        static Dictionary<string, string> Arguments = new Dictionary<string, string>();

        private const string DeleteFiles = @"x64\GrdAPI64.DLL,x64\tx23_css.dll,x64\tx23_doc.dll,x64\tx23_dox.dll,x64\tx23_htm.dll,x64\tx23_pdf.dll,x64\tx23_rtf.dll,x64\tx23_xml.dll,x64\TXDrawing.dll,x64\txic.dll,x64\txkernel.dll,x64\txpdf.dll,x64\txtools.dll,x86\GrdAPI32.DLL,x86\txtools.dll,x86\tx23_css.dll,x86\tx23_doc.dll,x86\tx23_dox.dll,x86\tx23_htm.dll,x86\tx23_pdf.dll,x86\tx23_rtf.dll,x86\tx23_xml.dll,x86\TXDrawing.dll,x86\txic.dll,x86\txkernel.dll,x86\txpdf.dll,BarcodeLib.dll,DevExpress.Charts.v21.1.Core.dll,DevExpress.CodeParser.v21.1.dll,DevExpress.Data.Desktop.v21.1.dll,DevExpress.Data.v21.1.dll,DevExpress.DataAccess.v21.1.dll,DevExpress.DataAccess.v21.1.UI.dll,DevExpress.DataVisualization.v21.1.Core.dll,DevExpress.Diagram.v21.1.Core.dll,DevExpress.Docs.v21.1.dll,DevExpress.Images.v21.1.dll,DevExpress.Office.v21.1.Core.dll,DevExpress.Pdf.v21.1.Core.dll,DevExpress.Pdf.v21.1.Drawing.dll,DevExpress.Printing.v21.1.Core.dll,DevExpress.RichEdit.v21.1.Core.dll,DevExpress.Snap.v21.1.Core.dll,DevExpress.Sparkline.v21.1.Core.dll,DevExpress.Spreadsheet.v21.1.Core.dll,DevExpress.TreeMap.v21.1.Core.dll,DevExpress.Utils.v21.1.dll,DevExpress.Utils.v21.1.UI.dll,DevExpress.Xpo.v21.1.dll,DevExpress.XtraBars.v21.1.dll,DevExpress.XtraCharts.v21.1.dll,DevExpress.XtraDiagram.v21.1.dll,DevExpress.XtraEditors.v21.1.dll,DevExpress.XtraGrid.v21.1.dll,DevExpress.XtraLayout.v21.1.dll,DevExpress.XtraNavBar.v21.1.dll,DevExpress.XtraPdfViewer.v21.1.dll,DevExpress.XtraPrinting.v21.1.dll,DevExpress.XtraRichEdit.v21.1.dll,DevExpress.XtraSpreadsheet.v21.1.dll,DevExpress.XtraTreeList.v21.1.dll,DevExpress.XtraTreeMap.v21.1.dll,DevExpress.XtraVerticalGrid.v21.1.dll,NPOI.dll,TXTextControl.dll,TXTextControl.Server.dll,TXTextControl.Windows.Forms.dll";

        /// <summary>
        /// The two steps share one process, so an Environment.Exit during the config step also
        /// skips the file deletion.
        /// </summary>
        static void Main(string[] args)
        {
            ParseArguments(args);
            _Main(new[] { "edi.exe.config", "updateEdi" });
            _Main(new[] { DeleteFiles, "deleteFiles" });
        }

        /// <summary>
        /// args[0] is a file name or list and args[1] is a command word. The word is lowered before
        /// matching, so updateEdi matches updateedi, and an unknown word falls to default and does
        /// nothing.
        /// </summary>
        static void _Main(string[] args)
        {
            string cfgFileName;
            string[] files;
            
            try
            {
                switch (args[1].ToLower())
                {
                    case "updateedi":
                        cfgFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[0]);
                        if (!File.Exists(cfgFileName))
                        {
                            WriteError("Відсутній файл з системними налаштуваннями " + cfgFileName);
                            Environment.Exit(-1);
                        }
                        // The user settings file is built before ModifyEdiExeConfig runs, because
                        // that call overwrites the config whose sections are copied.
                        XmlUtils.CreateUserSetingsFile(cfgFileName);
                        XmlUtils.ModifyEdiExeConfig(cfgFileName);
                        break;
                        
                    case "deletefiles":
                        files = DeleteFiles.Split(',');
                        if (files == null || files.Length == 0)
                        {
                            return;
                        }
                        foreach (var file in files)
                        {
                            var full_file_name = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file.Replace(",", ""));
                            if (File.Exists(full_file_name))
                            {
                                // Every delete failure, access denied included, is swallowed here.
                                // A locked file is skipped and the rest are still tried, and such
                                // failures never reach the elevation handler below.
                                try
                                {
                                    File.Delete(full_file_name);
                                }
                                catch
                                {
                                    // ignored
                                }
                            }
                        }
                        break;

                    default:
                        break;
                }
            }
            catch (UnauthorizedAccessException ex1)
            {
                WriteError(ex1.ToString());
                try
                {
                    // The -s flag marks a process that was already relaunched elevated. It exits
                    // instead of relaunching again, which stops an endless restart loop.
                    if (Arguments.ContainsKey("-s"))
                    {
                        Environment.Exit(-1);
                    }
                    // Restart program and run as admin
                    var exeName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ModifyAPConfig.exe");
                    // UseShellExecute must be true for the runas verb to raise the elevation
                    // prompt. The child gets only -s, so it reruns both steps from the start.
                    var startInfo = new ProcessStartInfo(exeName)
                    {
                        UseShellExecute = true, // важно
                        Verb = "runas", // получение прав администратора
                        Arguments = "-s"
                    };
                    var proc = Process.Start(startInfo);
                    proc.WaitForExit();
                    // The parent waits for the elevated child and logs a nonzero exit code. It
                    // then exits with -1 whatever the child returned.
                    if (proc.ExitCode != 0)
                    {
                        WriteError("Виникла помилка доступу до файлу " + exeName);
                    }
                    Environment.Exit(-1);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    WriteError("Операція відмінена користувачем");
                    Environment.Exit(-1);
                }
            }
            catch (Exception ex1)
            {
                WriteError(ex1.ToString());
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Appends a line stamped with the local time, in the current culture format, to
        /// ModifyAPConfig.log in the base directory. A failure to write is swallowed so logging
        /// cannot replace the original error.
        /// </summary>
        private static void WriteError(string message)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ModifyAPConfig.log"), true))
                {
                    sw.WriteLine(DateTime.Now.ToString() + ": " + message);
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Reads flags of the form key or key value. A token becomes the value only if it follows a
        /// key and does not start with a dash. For -s -a x the result maps -s to empty and -a to x,
        /// and a repeated key keeps its last value.
        /// </summary>
        private static void ParseArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string key = args[i];
                string value = string.Empty;
                if (args.Length != (i + 1) && !args[i + 1].StartsWith("-"))
                {
                    value = args[i + 1];
                    i++;
                }
                Arguments[key] = value;
            }
        }

    }
}

/*
 * Runs a service object either under the service control manager or, when the first argument's key
 * letter is C, as a console process that stays up until Enter is pressed. Before that it forces
 * the interactive flag on, calls ZvitPathEnv.RemoveOldX32Dll, and hooks assembly resolution so
 * failed loads are retried from an x86 or x64 subfolder that matches the process bitness.
 */
using MELVILIA.Config;
using System;
using System.Reflection;

namespace Edi
{
    class Program
    {
        static void Main(string[] args)
        {
            bool useConsole = false;
            SetUserInteractive();
            ZvitPathEnv.RemoveOldX32Dll();

            // Registered before the service object is built, so later loads that fail normal
            // probing go through CurrentDomain_AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            MedocEDISvc srv = new MedocEDISvc();
            if (args.Length > 0)
            {
                char ch = '\0';
                // A one-letter argument is read as is; otherwise the second character is used, so
                // "-c", "/c" or "/console" all give 'C', while "ab" gives 'B' and runs as a
                // service.
                if (args[0].Length == 1)
                {
                    ch = args[0].ToUpper()[0];
                }
                else
                {
                    ch = args[0].ToUpper()[1];
                }
                useConsole = ch == 'C';
            }
            if (useConsole)
            {
                srv.StartSvc();
                ConsoleKeyInfo key;
                // Any key other than Enter just repaints the prompt; only Enter leaves the loop
                // and stops the service.
                do
                {
                    Console.CursorVisible = false;
                    Console.Clear();
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Hit Enter to stop");
                    key = Console.ReadKey();
                } while (key.Key != ConsoleKey.Enter);
                srv.StopSvc();
            }
            else
            {
                System.ServiceProcess.ServiceBase.Run(srv);
            }
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Only the simple name before the first comma is used, so "Foo, Culture=neutral"
            // becomes "Foo".
            string[] al = args.Name.Split(new char[] { ',' });
            string fname;
            string ext = System.IO.Path.GetExtension(al[0]);
            // The suffix is added unless the name already ends in .dll in any case, so "Foo.Bar"
            // becomes "Foo.Bar.dll" while "Foo.DLL" is kept.
            if (string.IsNullOrEmpty(ext) || ext.ToUpper() != ".DLL")
            {
                al[0] += ".dll";
            }

            // A 4-byte pointer means a 32-bit process, which looks in the x86 folder; otherwise
            // x64 is used, giving e.g. BaseDirectory\x64\Foo.dll.
            if (IntPtr.Size == 4)
            {
                fname = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x86");
            }
            else
            {
                fname = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64");
            }
            fname = System.IO.Path.Combine(fname, al[0]);
            if (System.IO.File.Exists(fname))
            {
                return Assembly.LoadFrom(fname);
            }
            // Returning null lets the load fail just as it would without this handler.
            return null;
        }

        /// <summary>
        /// Без цього неможливо було тестувати частину коду через потужність консолі яка постійно скидується.
        /// Для цього викликати перед ініціалізацією Console якоїсь.
        /// Хак заради використання консолі для дебагінгу.
        /// https://stackoverflow.com/questions/32489007/how-to-unset-non-interactive-environment-flag-via-net-runtime
        /// </summary>
        static void SetUserInteractive()
        {
            // Acts only when the runtime reports a non-interactive session; if the private field
            // is not found, nothing is changed.
            if(!Environment.UserInteractive)
            {
                var fieldInfo = typeof(Environment)
                    .GetField("isUserNonInteractive",
                    System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.GetField
                    | System.Reflection.BindingFlags.NonPublic);

                if (fieldInfo != null)
                    fieldInfo.SetValue(null, false);
            }
        }
    }
}

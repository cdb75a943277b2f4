/*
 * Asynchronous file logger: callers format a line and add it to a shared queue, and one background
 * thread writes the queue to a daily file. Write and the worker coordinate through a lock on
 * _Messages and an auto-reset event. CheckWriter runs on each wake-up to roll the file over at
 * midnight and to prune old files. Start must run before anything is written; Stop drains the
 * queue, joins the thread and closes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LibEdi
{
    internal class EdiLoggerImpl : IEdiLogger
    {
        private readonly List<string> _Messages;
        private readonly Thread _Worker;
        private DateTime _CurLogFileDate;
        private string _LogDir;
        private EventWaitHandle _LogEvent;
        private EdiLogLevel _LogLevel;
        private string _LogPrefix;
        private bool _Stop;
        private StreamWriter _Writer;
        private bool _DecryptDisable;

        /// <summary>
        /// The worker thread is only created here; Start runs it.
        /// </summary>
        public EdiLoggerImpl()
        {
            _LogPrefix = string.Empty;
            _CurLogFileDate = DateTime.MinValue;
            _Writer = null;
            _Messages = new List<string>();
            _LogEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            _Stop = false;
            _Worker = new Thread(WorkerProc);
            _DecryptDisable = false;
        }

        public EdiLogLevel LogLevel
        {
            get { return _LogLevel; }
            set { _LogLevel = value; }
        }

        public string LogDir
        {
            get { return _LogDir; }
            set { _LogDir = value; }
        }

        public string LogPrefix
        {
            get { return _LogPrefix; }
            set { _LogPrefix = value; }
        }

        public bool DecryptDisable
        {
            get { return _DecryptDisable; }
            set { _DecryptDisable = value; }
        }

        public int? MaxFiles { get; set; }

        public void Write(EdiLogLevel level, string msg, params object[] args)
        {
            // A message is kept only when the configured level compares at or above the message's
            // level and logging is not OFF.
            if (LogLevel < level || LogLevel == EdiLogLevel.OFF)
                return;
            var s = new StringBuilder();
            // Separators are escaped so the culture cannot change them; the line then gets the
            // thread id as 8 hex digits and the level padded to 8 characters.
            s.Append(DateTime.Now.ToString("dd\\.MM\\.yy HH\\:mm\\:ss\\.fff "));
            s.Append(Thread.CurrentThread.ManagedThreadId.ToString("X8"));
            s.Append(" ");
            s.Append(level.ToString().PadRight(8, ' '));
            if (!string.IsNullOrEmpty(msg))
            {
                if ((args != null)
                    && (args.Length > 0))
                {
                    // string.Format runs only when args are given, so a message containing braces
                    // but no arguments is written as is instead of throwing.
                    s.Append(string.Format(msg, args));
                }
                else
                {
                    s.Append(msg);
                }
            }
            lock (_Messages)
            {
                _Messages.Add(s.ToString());
                // The event is copied to a local because Stop sets _LogEvent to null; once that
                // happens messages are still queued but nothing is signalled.
                var ev = _LogEvent;
                if (ev != null)
                {
                    ev.Set();
                }
            }
        }

        public void LogEnter(string method)
        {
            Write(EdiLogLevel.TRACE, LogMsg.MethodEnter, method);
        }

        public void LogLeave(string method)
        {
            Write(EdiLogLevel.TRACE, LogMsg.MethodLeaveVoid, method);
        }

        public T LogLeave<T>(string method, T ret)
        {
            Write(EdiLogLevel.TRACE, LogMsg.MethodLeave, method, ret);
            return ret;
        }

        public void LogException(string method, Exception e)
        {
            Write(EdiLogLevel.ERROR, LogMsg.Exception, method + " " + e);
        }

        public void LogWebException(string method, WebException e)
        {
            Write(EdiLogLevel.ERROR, LogMsg.WebException, method + " " + e);
        }

        public void LogError(string method, string s)
        {
            Write(EdiLogLevel.ERROR, LogMsg.Exception, method + " " + s);
        }

        public void LogError(string s)
        {
            Write(EdiLogLevel.ERROR, LogMsg.Exception, s);
        }

        public void LogTrace(string method, string s)
        {
            Write(EdiLogLevel.TRACE, LogMsg.MethodTrace, method + " " + s);
        }

        public void LogTrace(string method, string s, params object[] args)
        {
            if (LogLevel >= EdiLogLevel.DEBUG && LogLevel != EdiLogLevel.OFF)
            {
                // For the method named DECRYPT, in any case, with DecryptDisable set, {n}
                // placeholders are removed instead of filled, so argument values never reach the
                // log. This gate requires DEBUG or above, and Write then applies its own TRACE
                // check.
                Regex regex = new Regex(@"\{\d+\}");
                var s1 = method + " " +
                    (DecryptDisable && method.ToUpper().CompareTo("DECRYPT") == 0 ? regex.Replace(s, "") : string.Format(s, args));
                Write(EdiLogLevel.TRACE, LogMsg.MethodTrace, s1);
            }
        }

        /// <summary>
        /// After waking the worker, Flush spins until the queue is empty, which only the running
        /// worker can bring about. The worker removes each message before writing it, so the last
        /// one may still be being written when this returns.
        /// </summary>
        public void Flush()
        {
            lock (_Messages)
            {
                _LogEvent.Set();
            }
            while (true)
            {
                lock (_Messages)
                {
                    if (_Messages.Count == 0)
                    {
                        break;
                    }
                }
            }
        }

        public void Start()
        {
            _Stop = false;
            _Worker.Start();
        }

        /// <summary>
        /// Exceptions from the join and from disposing the writer are swallowed.
        /// </summary>
        public void Stop()
        {
            try
            {
                _Stop = true;
                _LogEvent.Set();
                _Worker.Join();
                _LogEvent = null;
                try
                {
                    if (_Writer != null)
                    {
                        _Writer.Dispose();
                        _Writer = null;
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The lock is held only to take one message, so file writes do not block callers of Write.
        /// A Stop signal still drains the whole queue before _Stop ends the loop. With no open
        /// writer, messages are dequeued and dropped.
        /// </summary>
        private void WorkerProc(object p)
        {
            var needWrite = false;
            string s = string.Empty;
            do
            {
                _LogEvent.WaitOne();
                CheckWriter();
                do
                {
                    lock (_Messages)
                    {
                        needWrite = _Messages.Count > 0;
                        if (needWrite)
                        {
                            s = _Messages[0];
                            _Messages.RemoveAt(0);
                        }
                    }
                    if (_Writer != null && needWrite)
                    {
                        try
                        {
                            _Writer.WriteLine(s);
                        }
                        catch
                        {
                        }
                    }
                } while (needWrite);
                if (_Writer != null)
                {
                    _Writer.Flush();
                }
            } while (!_Stop);
        }

        /// <summary>
        /// The file is reopened when none is open, the date has changed since it was opened, or the
        /// level is OFF. For example, a writer opened yesterday is disposed and a file named prefix
        /// plus today's yyyy-MM-dd.txt is opened.
        /// </summary>
        private void CheckWriter()
        {
            if (_Writer != null && _CurLogFileDate.Date == DateTime.Now.Date && LogLevel != EdiLogLevel.OFF)
            {
                return;
            }
            if (_Writer != null)
            {
                _Writer.Dispose();
            }
            // The last 14 characters are the yyyy-MM-dd.txt part, so the sort puts the oldest
            // first. With MaxFiles 5 and 7 matching files, the 2 oldest are deleted. Any I/O error
            // skips pruning.
            if (MaxFiles.HasValue && MaxFiles != 0)
            {
                try
                {
                    var fl = Directory.GetFiles(LogDir, (LogPrefix ?? string.Empty) + "????-??-??.txt");
                    if (fl != null)
                    {
                        if (fl.Length > MaxFiles)
                        {
                            Array.Sort(fl, (x, y) => string.Compare(x.Substring(x.Length - 14), y.Substring(y.Length - 14)));
                            for (int i = 0; i < fl.Length - MaxFiles; i++)
                            {
                                File.Delete(fl[i]);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            try
            {
                string s = LogPrefix;
                if (s == null) { s = string.Empty; }
                s += DateTime.Now.Date.ToString("yyyy\\-MM\\-dd") + ".txt";
                // The file is opened for append in code page 1251. Any failure, such as a missing
                // LogDir, leaves the writer null, and queued lines are dropped until a later
                // wake-up opens one.
                _Writer = new StreamWriter(Path.Combine(LogDir, s), true, Encoding.GetEncoding(1251));
                _CurLogFileDate = DateTime.Today;
            }
            catch
            {
                _Writer = null;
            }
        }
    }
}

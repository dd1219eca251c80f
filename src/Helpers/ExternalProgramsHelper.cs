/*
 * Runs an executable from the application base directory with no window and with stdout and stderr
 * redirected, and optionally stdin. Execute is the one-shot path: Start with a MemoryStream, then
 * Stop, then decode the captured bytes. If Start gets a stream, a background thread copies raw
 * stdout bytes into it; otherwise stdout lines are logged as info. Stderr lines are logged as
 * warnings in both cases. Stop closes stdin, waits, joins the copy thread, kills a process that is
 * still running and releases it; the finalizer and the copy thread's error handlers also call it.
 */
using NLog;
using System.Diagnostics;
using System.Net;
using System.Text;

namespace Alessandria.Helpers
{
    internal class ExternalProgramsHelper
    {
        readonly Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One start-info object is reused by every Start, so the property setters must run before
        /// Start.
        /// </summary>
        private readonly ProcessStartInfo _startInfo = new ProcessStartInfo();
        private Process _process;
        private Stream _stdOut;
        private Thread _copyFromProcessStdOutThread;
        /// <summary>
        /// Counts the bytes copied to the stream during the current run. Start resets it, and only
        /// the copy thread increases it.
        /// </summary>
        public long StdOutLength { get; private set; }

        public string ProgramName
        {
            get => Path.GetFileName(_startInfo.FileName);
            // Path.Combine keeps an absolute value unchanged, so only a relative name is resolved
            // against the base directory; the getter returns just the file name.
            set => _startInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value);
        }

        public string Arguments
        {
            get => _startInfo.Arguments;
            set => _startInfo.Arguments = value;
        }

        public string WorkingDirectory
        {
            get => _startInfo.WorkingDirectory;
            set => _startInfo.WorkingDirectory = value;
        }

        public bool WaitForExit { get; set; } = true;

        public bool EnableStdInWrite { get => _startInfo.RedirectStandardInput; set => _startInfo.RedirectStandardInput = value; }

        public event EventHandler ProcessExited;

        public ExternalProgramsHelper()
        {
            _startInfo.CreateNoWindow = true;
            _startInfo.UseShellExecute = false;
            _startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Execute decodes the captured bytes with this same encoding.
            _startInfo.StandardOutputEncoding = Encoding.Default;
            _startInfo.RedirectStandardError = true;
            _startInfo.RedirectStandardOutput = true;
        }

        public ExternalProgramsHelper(Process process)
        {
            _process = process;

            // This constructor only wires handlers onto an existing process; it does not begin
            // reading its output or error streams.
            _process.OutputDataReceived += (sender, e) =>
            {
                _log.Info(e.Data);
            };

            _process.ErrorDataReceived += (sender, e) =>
            {
                _log.Warn(e.Data);
            };

            _process.Exited += (sender, e) =>
            {
                ProcessExited?.Invoke(sender, e);
            };
        }

        internal void WriteToStdIn(byte[] buffer, int offset, int length)
        {
            // Each write is flushed at once so the process sees it. With stdin writing off and the
            // process still running, the call does nothing.
            if (EnableStdInWrite && _process.HasExited == false)
            {
                _process.StandardInput.BaseStream.Write(buffer, offset, length);
                _process.StandardInput.BaseStream.Flush();
            }
            else if (_process.HasExited)
            {
                throw new OperationCanceledException("The process is not active anymore.");
            } 
        }

        /// <summary>
        /// Start blocks until the program exits unless waiting was turned off. Stop then joins the
        /// copy thread, up to its timeout, before the bytes are decoded.
        /// </summary>
        internal string Execute()
        {
            string log;
            using (var stdOut = new MemoryStream())
            {
                Start(stdOut);
                Stop();
                log = Encoding.Default.GetString(stdOut.ToArray());
            }
            return log;
        }

        internal void Start(Stream stdOut = null)
        {
            _stdOut = stdOut;
            StdOutLength = 0;

            try
            {
                _process = Process.Start(_startInfo);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }

            // Stdout is read either raw by the thread or line by line through events, never both,
            // because .NET does not allow synchronous and asynchronous reads on the same stream.
            if (_stdOut != null) 
            {
                _copyFromProcessStdOutThread = new Thread(new ThreadStart(CopyFromProcessStdOut));
                _copyFromProcessStdOutThread.Start();
            }
            else
            {
                _process.OutputDataReceived += (sender, e) =>
                {
                    _log.Info(e.Data);
                };
                _process.BeginOutputReadLine();
            }

            _process.ErrorDataReceived += (sender, e) =>
            {
                _log.Warn(e.Data);
            };

            _process.BeginErrorReadLine();

            _process.Exited += (sender, e) =>
            {
                ProcessExited?.Invoke(sender, e);
            };
            // Exited fires only when raising events is enabled, so the handler above depends on
            // this line.
            _process.EnableRaisingEvents = true;

            // Writing to stdin turns waiting off; otherwise Start would block before the caller
            // could write anything.
            if (EnableStdInWrite) WaitForExit = false;

            if (WaitForExit) _process.WaitForExit();
        }

        internal void Stop(int Timeout = 1000)
        {
            // A second Stop returns at once, because a completed Stop clears _process.
            if (_process == null) return;

            try
            {
                // Closing stdin signals end of input, which lets programs that read until EOF
                // finish within the timeout.
                if (EnableStdInWrite) _process.StandardInput.BaseStream.Close();
                _process.WaitForExit(Timeout);
                // The copy thread ends by itself at the end of the output: what the program wrote
                // before exiting is copied before the stop signal.
                _copyFromProcessStdOutThread?.Join(Timeout);
                // Clearing the field also makes the copy loop's condition false, so the thread
                // ends at its next check.
                if (_copyFromProcessStdOutThread != null) _copyFromProcessStdOutThread = null;
                if (_process.HasExited == false)
                {
                    // The process is killed only after both waits have used up their time.
                    _process.Kill();
                }
                _process.Close();
                _process = null;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Reads stdout in 1024-byte chunks, until a zero-byte read (the end of the output) or until
        /// Stop clears the thread field.
        /// </summary>
        private void CopyFromProcessStdOut()
        {
            byte[] buffer = new byte[1024];

            while (_copyFromProcessStdOutThread != null)
            {
                // Stop clears _process from another thread, so the loop checks it before every
                // read.
                if (_process == null) break;
                try
                {
                    // Read blocks until data arrives or stdout closes, and a return of zero ends
                    // the loop. Example: a program that writes 2500 bytes is copied as 1024, 1024
                    // and 452.
                    int bytesRead = _process.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length);
                    if (bytesRead > 0)
                    {
                        _stdOut.Write(buffer, 0, bytesRead);
                        StdOutLength += bytesRead;
                        _stdOut.Flush();
                        _log.Debug($"Wrote {bytesRead} bytes to _stdOut and flushed.");
                    }
                    else break;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (HttpListenerException)
                {
                    _log.Warn("Remote client is not available anymore, stopping.");
                    Stop();
                }
                catch (Exception ex)
                {
                    // The output can no longer be copied, so the program is stopped as well.
                    _log.Error(ex);
                    Stop();
                }
            }
        }

        ~ExternalProgramsHelper()
        {
            // The finalizer stops a process that was left running when the helper was collected.
            Stop();
        }
    }
}

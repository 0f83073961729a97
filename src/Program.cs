/*
 * Starts the program either as a Windows service or, when the first argument is "/debug", as a
 * console process that runs the same service object until Q is pressed. Before either path it
 * hooks a handler that writes unhandled exceptions to the Windows Application event log and to the
 * NLog file log. Each run is marked in the log with Fatal-level banner lines at start and end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using FixSFCDetailsSvc.Properties;

using NLog;

namespace FixSFCDetailsSvc
{
    static class Program
    {
        // file logging
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary> 
        static void Main(string[] args)
        {
            try
            {   
                // Attached first so that exceptions thrown later, on this or any other thread,
                // reach logUnhandledException.
                AppDomain.CurrentDomain.UnhandledException += logUnhandledException;
            }
            catch (Exception exception)
            {
                try
                {
                    // Logging itself may fail this early, so that failure is swallowed as well.
                    Log.FatalException("Failed to attach unhandled exception handler...", exception);
                }
                catch
                {
                    // ignore
                }
            }

            try
            {
                Log.Fatal("=====================================================================");
                Log.Fatal("File Re-opened: Ver :"+Assembly.GetExecutingAssembly().GetName().Version?.ToString());

                // Only the first argument is checked, case-insensitively: "/DEBUG" matches, but
                // "/debug" given as a later argument does not.
                if (args.Length > 0 && "/debug" == args[0].ToLower())
                {
                    Log.Info("into debug");
                    FixSFCDetailsService ss = new FixSFCDetailsService();
                    // The static flag is set after construction but before StartService, so only
                    // code run from StartService onward sees false.
                    FixSFCDetailsService.RunningAsService = false;
                    ss.StartService(args);
                    Console.WriteLine("Press Q to quit");
                    // Reads the console and ends the message loop below on q or Q; at the end of
                    // input it just stops reading.
                    new Thread(() =>
                    {
                        int key;
                        while ((key = Console.Read()) != -1)
                        {
                            if (key == 'q' || key == 'Q')
                            {
                                Application.Exit();
                                return;
                            }
                        }
                    }) { IsBackground = true }.Start();
                    // Blocks on a message loop with no form until the reader thread calls
                    // Application.Exit, and then the service is stopped. If console input ends
                    // first, that thread stops and this call does not return.
                    Application.Run();
                    ss.StopService();
                    Application.Exit();
                }
                else
                {
                    FixSFCDetailsService.RunningAsService = true;
                    ServiceBase[] ServicesToRun = { new FixSFCDetailsService() };
                    
                    Log.Info("start to run");
                    // Blocks until the service control manager has stopped the listed service.
                    ServiceBase.Run(ServicesToRun);
                }
            }
            catch (Exception exp)
            {
                Log.FatalException("Exception has not been caught by the rest of the application!", exp);
                // Rethrown after logging, so the exception also reaches logUnhandledException.
                throw;
            }
            finally
            {
                Log.Fatal("File Closing");
                Log.Fatal("=====================================================================");
            }
        }

	    private static void logUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                string eventSourceName = Assembly.GetExecutingAssembly().GetName().Name;
                
                // write log to event log 
                // Creating a source needs administrative rights; any failure is swallowed by the
                // outer catch.
                if (!EventLog.SourceExists(eventSourceName)) 
                { 
                    EventLog.CreateEventSource(eventSourceName, "Application");  
                }
                // ExceptionObject may be any object, so its ToString text is logged whatever its
                // type.
                EventLog.WriteEntry(eventSourceName, e.ExceptionObject.ToString(), EventLogEntryType.Error);

                // write log to log file
                Log.Fatal(
                    "Unhandled exception.\r\n{0}",
                    e.ExceptionObject);

                Exception ex = e.ExceptionObject as Exception;
                // Only a real Exception gets a detailed log entry and a second event log entry;
                // any other object gets only the generic line.
                if (ex != null)
                {
                    Log.FatalException("Exception details", ex);

                    EventLog.WriteEntry(eventSourceName, ex.ToString(), EventLogEntryType.Error);
                }
                else
                {
                    Log.Fatal("Unexpected exception.");
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}

/*
 * Replaces an application's executables and libraries with the copies beside this updater, then
 * restarts the application. Main takes the application's file path as its only argument. It waits
 * until no matching process runs and until that file can be opened exclusively, then copies each
 * .exe and .dll from the updater's own directory into the application's directory. Progress and
 * failures are appended to UpdateLog.txt. Once the argument passes validation, the application is
 * relaunched after a successful copy or when a directory check fails, but not after an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Updater {
    class Program {

        static void Main(string[] args)
        {
            // Append mode keeps earlier runs' entries, and AutoFlush writes each line to disk at
            // once, so the log holds whatever was written before any crash.
            StreamWriter sw = new StreamWriter("UpdateLog.txt", true);
            sw.AutoFlush = true;
            using(sw)
            {
                sw.WriteLine("\n\n");
                sw.WriteLine("---Update Started---");

                try
                {
                    // Exactly one argument naming an existing file is required; otherwise nothing
                    // is launched, because there is no path to start.
                    if(args == null || args.Length != 1 || string.IsNullOrWhiteSpace(args[0]) || !File.Exists(args[0]))
                    {
                        sw.WriteLine("Bad command args");
                        return;
                    }
                    //wait for process to end
                    while(Process.GetProcesses().Any(p => p.ProcessName.Contains("Dota 2 Tagger")))
                    {
                        Thread.Sleep(250);
                    }

                    // The files to install are taken from the updater's own folder, so they must
                    // sit next to it.
                    string updateDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if(string.IsNullOrWhiteSpace(updateDirectory))
                    {
                        sw.WriteLine("Location of Updater not found");
                        LaunchApplication(args[0]);
                        return;
                    }
                    string mainDirectory = Path.GetDirectoryName(args[0]);
                    if(string.IsNullOrWhiteSpace(mainDirectory))
                    {
                        sw.WriteLine("Application directory not resolved");
                        LaunchApplication(args[0]);
                        return;
                    }
                    if(!Directory.Exists(mainDirectory))
                    {
                        sw.WriteLine("Supplied application directory does not exist");
                        LaunchApplication(args[0]);
                        return;
                    }

                    // Polls every 250 ms until the application file opens with FileShare.None,
                    // meaning no other handle holds it.
                    while(!IsFileReady(args[0]))
                    {
                        Thread.Sleep(250);
                    }

                    // Files with other extensions, names containing "vshost" and the updater
                    // itself are skipped.
                    foreach(string file in Directory.GetFiles(updateDirectory))
                    {
                        switch(Path.GetExtension(file))
                        {
                            case ".exe":
                            case ".dll":
                                if(file.Contains("vshost"))
                                {
                                    continue;
                                }
                                break;
                            default:
                                continue;
                        }
                        if(file.Contains("Updater.exe"))
                        {
                            continue;
                        }

                        // Overwrite is true, so a same-named file in the application directory is
                        // replaced.
                        File.Copy(file, Path.Combine(mainDirectory, Path.GetFileName(file)), true);
                    }

                    LaunchApplication(args[0]);
                }
                catch(Exception e)
                {
                    // An exception stops the copy loop partway, and the application is not
                    // relaunched.
                    sw.WriteLine("EXCEPTION: " + e.Message);
                }
                finally
                {
                    sw.WriteLine("---Update Ended---");
                }

            }
        }

        private static void LaunchApplication(string path)
        {
            Process.Start(path);
        }

        /// <summary>
        /// Returns true only when the file opens for exclusive read and is non-empty; any
        /// exception, such as a sharing violation, returns false, so the caller keeps waiting.
        /// </summary>
        private static bool IsFileReady(string fileName)
        {
            try
            {
                using(FileStream inputStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return inputStream.Length > 0;
                }
            }
            catch(Exception)
            {
                return false;
            }
        }
    }
}

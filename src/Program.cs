/*
 * Runs the updater against the configured UpdateUrl for the executable's own folder and shows
 * progress on one console line that keeps being rewritten. If a new launcher was staged, it
 * restarts into it. It then returns 0 on success and 1 on any failure.
 */
using System;
using System.Configuration;
using System.Diagnostics;

public static class Program
{
    public static int Main()
    {
        Updater.CleanOldLauncher();
        // The leading "\r" sends the cursor back to the line start, and PadRight(79) blanks out
        // any leftover characters from a longer earlier status.
        Updater.Result result = Updater.Run(ConfigurationManager.AppSettings["UpdateUrl"],
            AppDomain.CurrentDomain.BaseDirectory,
            (status, done, total) => Console.Write(("\r" + status + " " + done + "/" + total).PadRight(79)));
        Console.WriteLine();
        if (result.RestartNeeded)
        {
            // On Unix a downloaded file has no exec bit, and Process.Start refuses to run it without one.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("chmod", "+x \"" + Process.GetCurrentProcess().MainModule.FileName + ".new\"").WaitForExit();
            string error = Updater.RestartIntoNewLauncher();
            // A null result means the restart reported no error, so control falls through to the
            // normal success or failure checks below.
            if (error != null)
            {
                Console.WriteLine("No se pudo reiniciar el launcher: " + error);
                return 1;
            }
        }
        if (result.Ok) return 0;
        Console.WriteLine("Error al actualizar: " + result.Error);
        if (result.CanPlayAnyway) Console.WriteLine("Aun puedes jugar con la version instalada.");
        return 1;
    }
}

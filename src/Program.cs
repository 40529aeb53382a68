using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Fix_Corrupted_Icons
{
  class Program
  {
    static void Main(string[] args)
    {
      // A file name ending in "_S.EXE", in any case, skips the warning and the first prompt.
      if (Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase).ToUpper().EndsWith("_S.EXE"))
      {
        if (Del_File()) Restart_Proc();
        else
        {
          Console.Write("Press ENTER to exit. >");
          Block(ConsoleKey.Enter);
        }
      }
      else
      {
        Console.WriteLine("---");
        Console.WriteLine("Attention! This program will close all Windows Explorer windows.");
        Console.WriteLine("This includes File Properties, Folder Options, and others.");
        Console.WriteLine("It will immediately stop all Copy, Delete, and Apply operations.");
        Console.WriteLine("(To auto-skip this message, rename file to iconfix_s.exe)");
        Console.WriteLine("---");
        Console.Write("Press ENTER to proceed. >");
        Block(ConsoleKey.Enter);
        if (Del_File()) Restart_Proc();
        Console.Write("Press ENTER to exit. >");
        Block(ConsoleKey.Enter);
      }
    }

    private static void Restart_Proc()
    {
      Console.Write("> Restarting process... ");
      // Every explorer process is killed, including the desktop shell, so all Explorer windows and
      // running file operations end.
      // Each is waited for; one that has exited or can't be ended is passed over.
      foreach (Process P in Process.GetProcessesByName("explorer"))
        try { P.Kill(); while (!P.HasExited) Thread.Sleep(10); } catch (InvalidOperationException) { } catch (Win32Exception) { }
      Thread.Sleep(100);
      List<Process> Check = new List<Process>(Process.GetProcessesByName("explorer"));
      // Explorer is started again only if none came back within the 100 ms wait, so two shells are
      // not launched.
      if (Check.Count == 0) Process.Start(Path.Combine(Environment.GetEnvironmentVariable("windir"), "explorer.exe"));
      Console.WriteLine("Done.");
    }

    private static bool Del_File()
    {
      Console.Write("> Purging file... ");
      try
      {
        // The cache is in the local AppData folder, which a redirected roaming folder can't give by swapping
        // "\Roaming" for "\Local". Any exception, such as the file being locked, is reported and
        // turns into false, so Explorer is left running.
        File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\IconCache.db");
        Console.WriteLine("Done.");
        return true;
      }
      catch (Exception ex)
      {
        Console.WriteLine("Failed. " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Keys already waiting are discarded first, so a key pressed earlier cannot count as the
    /// confirmation.
    /// </summary>
    private static void Block(ConsoleKey continueKey)
    { ConsoleKeyInfo key; do { while (Console.KeyAvailable) Console.ReadKey(true); key = Console.ReadKey(true); } while (key.Key != continueKey); Console.WriteLine(); }
  }
}

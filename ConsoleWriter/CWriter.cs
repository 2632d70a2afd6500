/*
 * Stamps each log line with the local time and writes it both to the console and to sync.log
 * beside the executing assembly. Every Write call opens the log through openLogFile, writes, then
 * closes it, so no writer is kept between calls.
 */
using System;
using System.IO;
using System.Reflection;

namespace ConsoleWriter
{
  public static class CWriter
  {
    public static void Write(string prefix, string format, params object[] arg)
    {
      StreamWriter outputStream = openLogFile();

      DateTime timeOut = DateTime.Now;
      Console.Write("{0:d/M/yyyy HH:mm:ss} " + prefix + ": ", timeOut);
      outputStream.Write("{0:d/M/yyyy HH:mm:ss} " + prefix + ": ", timeOut);
      Console.WriteLine(format, arg);
      outputStream.WriteLine(format, arg);

      outputStream.Close();
    }

    public static void Write(string prefix, string message)
    {
      StreamWriter outputStream = openLogFile();

      // Braces are doubled because the message becomes part of a format string; a message such as
      // "a{b}" would otherwise throw a FormatException.
      message = message.Replace("{", "{{").Replace("}", "}}");
      Console.WriteLine("{0:d/M/yyyy HH:mm:ss} " + prefix + ": " + message, DateTime.Now);
      outputStream.WriteLine("{0:d/M/yyyy HH:mm:ss} " + prefix + ": " + message, DateTime.Now);

      outputStream.Close();
    }

    public static void Write(string message)
    {
      Write("Main", message);
    }

    public static string ApplicationPath()
    {
      return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    static StreamWriter openLogFile()
    {
      string logFileName = ApplicationPath() + "\\sync.log";
      string backupFileName = ApplicationPath() + "\\sync.000";
      long maxLogSize = 32 * 1024 * 1024;

      if (File.Exists(logFileName) == true)
      {
        FileInfo logFileInfo = new FileInfo(logFileName);
        long logFileSize = logFileInfo.Length;

        // At 33554432 bytes or more, the log is copied to sync.000, replacing any earlier copy,
        // and CreateText restarts sync.log empty.
        if (logFileSize >= maxLogSize)
        {
          File.Delete(backupFileName);
          File.Copy(logFileName, backupFileName);
          return File.CreateText(logFileName);
        }
        else
        {
          return File.AppendText(logFileName);
        }
      }
      else
      {
        return File.AppendText(logFileName);
      }
    }
  }
}

using System;
using System.IO;

public class DataLog
{
    static readonly object fileLock = new object();

    // GeneralLog.txt beside BackEnd.exe (its first place, where test runners copy it elsewhere).
    static readonly string logFile = Path.Combine(Path.GetDirectoryName(new Uri(typeof(DataLog).Assembly.CodeBase).LocalPath), "GeneralLog.txt");

    public void GeneralLog(string message)
    {
        lock (fileLock)
            File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
    }
}

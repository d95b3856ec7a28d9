/*
 * Reads a file's length in bytes, returning -1 and logging a log4net warning instead of throwing
 * when the file can't be measured.
 */
using System;

public class FileHelper
{
    public static long SafeGetSize(string filename)
    {
        long filesize = -1;
        try
        {
            FileInfo file = new FileInfo(filename);
            filesize = file.Length;
        }
        catch (Exception ex)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(typeof(FileHelper));
            log.Warn("Could not measure filesize, error: " + ex.Message);
        }
        return filesize;
    }
}

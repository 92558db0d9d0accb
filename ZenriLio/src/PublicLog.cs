/*
 * The log the user sees (GL/CL commands): one line per failure with time, error number and
 * message. The file is shared by every handler of the service, so each access holds the store
 * mutex. A restricted service (not elevated) keeps its log in the user's folder.
 */
using System;
using System.IO;
using System.Threading;

namespace ZenriLio
{
    public class PublicLog
    {
        private readonly string m_path;
        private readonly Mutex m_lock;

        public PublicLog(string path, Mutex storeLock)
        {
            m_path = path;
            m_lock = storeLock;
        }

        public static string GetFullPath(bool restricted)
        {
            Environment.SpecialFolder folder = restricted ? Environment.SpecialFolder.LocalApplicationData
                                                          : Environment.SpecialFolder.CommonApplicationData;
            return Path.Combine(Environment.GetFolderPath(folder), @"Normenex\License Manager", "PublicLog.txt");
        }

        public void Log(ErrorCode code, string message)
        {
            m_lock.WaitOne();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                File.AppendAllText(m_path, String.Format("{0:yyyy-MM-dd HH:mm:ss} ERROR:{1} {2}{3}",
                    DateTime.Now, (int)code, message, Environment.NewLine));
            }
            catch (Exception ex)
            {
                InternalLog.Log(System.Diagnostics.TraceEventType.Error, "PublicLog: {0}", ex.Message);
            }
            finally
            {
                m_lock.ReleaseMutex();
            }
        }

        public string ReadLog()
        {
            m_lock.WaitOne();
            try
            {
                return File.Exists(m_path) ? File.ReadAllText(m_path) : "";
            }
            finally
            {
                m_lock.ReleaseMutex();
            }
        }

        public void Clear()
        {
            m_lock.WaitOne();
            try
            {
                File.Delete(m_path);
            }
            finally
            {
                m_lock.ReleaseMutex();
            }
        }
    }
}

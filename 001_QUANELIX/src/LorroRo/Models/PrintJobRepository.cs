using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Configuration;
using QUANELIX.LorroRo.Tools;
using QUANELIX.SharedRes.Classes;
using QUANELIX.SharedRes.Models;

namespace QUANELIX.LorroRo.Models
{
    /// <summary>
    /// The print jobs of a user: the files in the job folder that the directory names for that user.
    /// </summary>
    public interface IPrintJobRepository
    {
        IEnumerable<JobInfo> GetAll(string email);

        JobInfo Get(string email, string name);

        void Remove(string email, string name);

        MemoryStream GetPartialDownload(string email, string name, long? start, long? end, ref bool isComplete, ref bool isFinalPart);
    }

    public class PrintJobRepository : IPrintJobRepository
    {
        // largest part that one download request may return
        private const long MaxPartSize = 1024 * 1024;

        // logically deleted jobs (email and file name), shared by all requests
        private readonly HashSet<string> removedJobs = new HashSet<string>();

        public IEnumerable<JobInfo> GetAll(string email)
        {
            return JobFiles(email).Select(ReadJob).ToList();
        }

        /// <returns>null when the user has no such job</returns>
        public JobInfo Get(string email, string name)
        {
            string file = JobFile(email, name);
            return file == null ? null : ReadJob(file);
        }

        /// <summary>
        /// Logical delete: the job is no longer listed, found or served; its file stays.
        /// </summary>
        public void Remove(string email, string name)
        {
            lock (removedJobs)
            {
                removedJobs.Add(RemovedKey(email, name));
            }
        }

        /// <summary>
        /// Returns bytes start..end inclusive as HTTP byte ranges define them; null and null is the
        /// whole file, a missing start is the last end bytes. More than 1 MB throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public MemoryStream GetPartialDownload(string email, string name, long? start, long? end, ref bool isComplete, ref bool isFinalPart)
        {
            string file = JobFile(email, name);
            if (file == null)
            {
                throw new FileNotFoundException("print job not found", name);
            }

            long size = new FileInfo(file).Length;
            long first = start ?? (end.HasValue ? Math.Max(0, size - end.Value) : 0);
            long last = start.HasValue && end.HasValue ? Math.Min(end.Value, size - 1) : size - 1;
            long count = Math.Max(0, last - first + 1);
            if (count > MaxPartSize)
            {
                throw new ArgumentOutOfRangeException("end", count, "requested part is larger than 1MB");
            }

            byte[] data = new byte[count];
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fs.Seek(first, SeekOrigin.Begin);
                int read = 0;
                while (read < count)
                {
                    int n = fs.Read(data, read, (int)count - read);
                    if (n == 0) break;
                    read += n;
                }
            }

            isFinalPart = last == size - 1;
            isComplete = first == 0 && isFinalPart;
            return new MemoryStream(data);
        }

        private IEnumerable<string> JobFiles(string email)
        {
            string jobPath = new AccountManagement(WebConfigurationManager.AppSettings["LDAPUrl"]).GetUserProperties(email).JobPath;
            lock (removedJobs)
            {
                return Directory.GetFiles(jobPath).Where(file => !removedJobs.Contains(RemovedKey(email, Path.GetFileName(file)))).ToList();
            }
        }

        private string JobFile(string email, string name)
        {
            return JobFiles(email).FirstOrDefault(file => Path.GetFileName(file) == name);
        }

        private static string RemovedKey(string email, string name)
        {
            return email.ToLowerInvariant() + "\n" + name;
        }

        private static JobInfo ReadJob(string file)
        {
            FileInfo fi = new FileInfo(file);
            JobInfo job = new JobInfo
            {
                FileName = fi.Name,
                CreationTime = fi.CreationTime,
                LastWriteTime = fi.LastWriteTime,
                FileSize = fi.Length,
                FileAttributes = (int)fi.Attributes
            };

            // the job is listed even when its additional job information cannot be read
            try
            {
                JobInfoHandler handler = new JobInfoHandler();
                if (handler.Read(file))
                {
                    job.DisplayName = handler.displayName;
                    job.DriverName = handler.driverName;
                }
            }
            catch (Exception ex)
            {
                Logging.GetLogger().Warn("No job information for <{0}>: {1}", file, ex.Message);
            }
            return job;
        }
    }
}

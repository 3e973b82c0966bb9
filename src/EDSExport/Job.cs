/*
 * Moves a named container between the native SignFile store and files: ExportContainer writes it
 * to a file under a UTF-16 password, and ImportContainer reads one back. ExportContainerToDevice
 * exports into a temp file, hands it to CopyExportToDevice and always removes the temp file, while
 * DeleteExport removes the copy from the app. Device steps retry up to three times on
 * RetryException. Progress and errors go out only through OnLogLine, so nothing is reported
 * without a subscriber.
 */
using System;
using System.IO;
using System.Text;
using DocumentManager;
using SignFile = DocumentManager2.SignFile;

namespace EDSExport
{
    public class LogLineEventArgs : EventArgs
    {
        public string Line;

        public LogLineEventArgs(string line)
        {
            Line = line;
        }
    }

    public class Job
    {
        public event EventHandler<LogLineEventArgs> OnLogLine;

        public void Init()
        {
        }

        /// <summary>
        /// Raised synchronously on the caller's thread; with no subscriber the line is dropped.
        /// </summary>
        private void LogLine(string line)
        {
            if (OnLogLine != null) OnLogLine(this, new LogLineEventArgs(line));
        }

        public bool ExportContainer(string containerName, string password, string outFilename)
        {
            bool result = false;

            // Encoding.Unicode yields UTF-16LE, two bytes per character, and the byte count is
            // passed, not the character count.
            var passwordBa = Encoding.Unicode.GetBytes(password);

            IntPtr containerData;
            // containerData is saved and freed only when the code is zero; any other code is
            // logged with the native last error in hex and yields false.
            int n = SignFile.export_container(containerName, passwordBa, passwordBa.Length, out containerData);
            if (n == 0)
            {
                // The save result becomes the method result, and the buffer is freed whether or
                // not the save succeeded.
                result = SignFile.save_container_data(outFilename, containerData);
                SignFile.free_container_data(containerData);
            }
            else
            {
                LogLine(String.Format("Ошибка при экспорте {0}, 0x{1:x}", n, SignFile.sign_get_last_error()));
            }

            return result;
        }

        /// <summary>
        /// Returns false, after logging, for a missing file, an unreadable file or a failed import;
        /// the parameter order differs from ImportContainerFromFile.
        /// </summary>
        public bool ImportContainer(string filename, string password, string containerName, string pin)
        {
            if (!File.Exists(filename))
            {
                LogLine("Не найден файл с данными");
                return false;
            }

            IntPtr containerData;
            if (!SignFile.load_container_data(filename, out containerData))
            {
                LogLine("Не удалось загрузить файл с данными");
                return false;
            }

            // The finally frees the loaded buffer on every path past a successful load, including
            // both early false returns.
            try
            {
                var passwordBa = Encoding.Unicode.GetBytes(password);

                int n = SignFile.import_container(containerName, pin, passwordBa, passwordBa.Length, containerData);
                if (n != 0)
                {
                    uint lastError = SignFile.sign_get_last_error();
                    // Code -2 together with last error 0x57 is reported as a wrong password; every
                    // other failure logs both values.
                    if (n == -2 && lastError == 0x57)
                    {
                        LogLine("Неверный пароль для расшифровки ключа");
                        return false;
                    }
                    else
                    {
                        LogLine(String.Format("Не удалось импортировать контейнер {0} {1}", n,
                            lastError));
                        return false;
                    }
                }
            }
            finally
            {
                SignFile.free_container_data(containerData);
            }

            return true;
        }


        public void ExportContainerToDevice(Device device, string appName,
            string containerName, string password)
        {
            // GetTempFileName creates an empty file, so the finally deletes it even if the export
            // fails before writing.
            string exportTempName = Path.GetTempFileName();
            try
            {
                LogLine("Экспортирование контейнера "+containerName);
                if (!ExportContainer(containerName, password, exportTempName))
                    return;
                LogLine("Экспортирование контейнера завершено");
                
                CopyExportToDevice(device, appName, exportTempName);
            }
            finally
            {
                // Cleanup failures are only written to the console, so they cannot hide an
                // exception from the export or copy.
                try
                {
                    if (File.Exists(exportTempName))
                        File.Delete(exportTempName);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        public void ExportContainerToFile(string containerName, string password, string outFilename)
        {
            try
            {
                LogLine("Экспортирование контейнера " + containerName);
                if (!ExportContainer(containerName, password, outFilename))
                    return;
                LogLine("Экспортирование контейнера завершено");
            }
            catch
            {
                // Only an exception removes a partly written output file before rethrowing; a
                // false result returns with the file left as is.
                try
                {
                    if (File.Exists(outFilename))
                        File.Delete(outFilename);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                throw;
            }
        }

        public void ImportContainerFromFile(string containerName, string pin, string password, string inFilename)
        {
            LogLine("Импортирование контейнера " + containerName);
            if (!ImportContainer(inFilename, password, containerName, pin))
                return;
            LogLine("Импортирование контейнера завершено");
        }

        /// <summary>
        /// Prefers a Documents folder when the connected bundle has one, giving
        /// Documents/cspexport, otherwise cspexport at its root.
        /// </summary>
        public string GetExportDestinationPath(Device device)
        {
            return device.Exists("Documents") ? "Documents/cspexport" : "cspexport";
        }

        /// <summary>
        /// Allows up to three attempts, counted only by RetryException: a failed copy retries, a
        /// failed bundle connection logs and returns normally, and any other exception leaves at
        /// once.
        /// </summary>
        public void CopyExportToDevice(Device device, string appName, string filename)
        {
            int n = 3;
            while (true)
            {
                try
                {
                    if (!device.EnsureConnect())
                    {
                        throw new Exception("Не удалось подключиться к приложению");
                    }

                    LogLine("Подключение к приложению " + appName);
                    if (!device.ConnectToBundle(appName))
                    {
                        LogLine("Не удалось подключиться к приложению");
                        break;
                    }

                    string destinationPath = GetExportDestinationPath(device);
                    LogLine("Копирование данных");

                    // Any earlier export at the destination is deleted before copying, and the
                    // result is ignored.
                    device.DeleteFile(destinationPath);

                    if (!device.CopyFromComputerToDevice(filename, destinationPath))
                    {
                        throw new RetryException("Не удалось скопировать файл");
                    }

                    LogLine("Копирование завершено");
                    break;
                }
                catch (RetryException)
                {
                    // The third RetryException is rethrown to the caller with its message.
                    n--;
                    if (n <= 0)
                        throw;
                }
            }
        }

        /// <summary>
        /// Uses the same retry scheme, but bundle connection failures also retry, and a missing
        /// file still counts as success.
        /// </summary>
        public void DeleteExport(Device device, string appName)
        {
            int n = 3;
            while (true)
            {
                try
                {
                    if (!device.EnsureConnect())
                        throw new RetryException("Не удалось подключиться к приложению");

                    LogLine("Подключение к приложению " + appName);
                    if (!device.ConnectToBundle(appName))
                        throw new RetryException("Не удалось подключиться к приложению");

                    string destinationPath = GetExportDestinationPath(device);

                    if (device.Exists(destinationPath))
                    {
                        if (!device.DeleteFile(destinationPath))
                        {
                            throw new RetryException("Не удалось удалить файл");
                        }
                    }

                    LogLine("Данные удалены");

                    break;
                }
                catch (RetryException)
                {
                    n--;
                    if (n <= 0)
                        throw;
                }
            }
        }
    }

    /// <summary>
    /// Marks failures that the retry loops in Job count against their three attempts instead of
    /// propagating at once.
    /// </summary>
    public class RetryException : Exception
    {
        public RetryException(string message) : base(message)
        {
        }
    }
}

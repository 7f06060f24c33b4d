/*
 * Replaces a library in an installed program's directory with the copy that sits in the current
 * working directory, as a console tool. Main finds the installation directory from a value under
 * HKEY_LOCAL_MACHINE through ReadRegistry, or by scanning every drive root with GetIpsDirOnDisk
 * when that value is missing or stale. BlockIPS first copies a lock file into a database subfolder
 * of the installation. The old library is then renamed to a timestamped backup and the new one
 * copied in, and UnblockIPS finally deletes the lock file. Every step reports through
 * WriteMessage, which colours the console and appends to a daily log file.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Text;
using System.Threading;

namespace EtalonDllCpy
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // The first message already creates the logs folder under the current directory,
            // because WriteMessage also writes to the log.
            WriteMessage("Начало работы", false);
            //igl_bd.dll
            string upDllName = "igl_bd.dll";
            // ipsPath stays empty when no installation directory is found, and the finally block
            // prints it either way.
            string ipsPath = string.Empty;
            string workingDir = Environment.CurrentDirectory;
            string blockFileName = "upd.ini";

            WriteMessage("Рабочий каталог " + workingDir, false);
            try
            {
                // The replacement library must be present in the working directory, or nothing
                // else runs.
                if (File.Exists(Path.Combine(workingDir, upDllName)))
                {
                    WriteMessage("Поиск каталога установки в реестре", false);
                    //ReadRegistry
                    ipsPath = ReadRegistry("Software\\VALREVIA\\EKBD", "ExecFileDir");
                    // ReadRegistry returns null both when the subkey is missing and when the value
                    // is missing, so IsNullOrEmpty covers both cases plus an empty value.
                    if (string.IsNullOrEmpty(ipsPath))
                    {
                        WriteMessage("Ключ реестра не найден", true);
                        //GetIpsDirOnDisk
                        ipsPath = GetIpsDirOnDisk();
                    }
                    else
                    {
                        WriteMessage("Найден ключ реестра", false);
                        // The registry value can name a directory that no longer exists, so the
                        // drive scan is used as a fallback.
                        if (!Directory.Exists(ipsPath))
                        {
                            //GetIpsDirOnDisk
                            WriteMessage("Каталог установки ИПС перемешен или удален", true);
                            ipsPath = GetIpsDirOnDisk();
                        }
                    }


                    // Empty here means neither the registry nor the drive scan found the
                    // directory, so the user is asked to copy the file by hand.
                    if (!string.IsNullOrEmpty(ipsPath))
                    {
                        WriteMessage("Каталог размещения ИПС " + ipsPath, false);
                        if (Directory.Exists(ipsPath))
                        {
                            // At most two attempts are made, and a caught file error leads to the
                            // second. On a retry BlockIPS usually returns at once because the lock
                            // file is already in place. If the first attempt renamed the old
                            // library but failed to copy, the second attempt skips the backup and
                            // only copies.
                            for (int i = 0; i < 2; i++)
                            {
                                try
                                {
                                    // Failure to place the lock file is only reported, and the
                                    // replacement still goes ahead.
                                    if (!BlockIPS(ipsPath, workingDir, blockFileName))
                                    {
                                        WriteMessage("ИПС не заблокирована", true);
                                    }


                                    //Makeing backup 
                                    WriteMessage("Осуществляется замена", false);
                                    if (File.Exists(Path.Combine(ipsPath, upDllName)))
                                    {
                                        // Inserts "_yyyy-MM-dd_HH-mm-ss" before ".dll", so
                                        // igl_bd.dll becomes igl_bd_<timestamp>.dll in the same
                                        // directory.
                                        string fileBekName = upDllName.Insert(upDllName.LastIndexOf(".dll"), 
                                            DateTime.Now.ToString("_yyyy-MM-dd_HH-mm-ss"));
                                        // Renaming frees the target name, so the later File.Copy,
                                        // which does not overwrite, does not fail because the file
                                        // already exists. Two runs within the same second would
                                        // produce the same backup name, and File.Move would then
                                        // throw IOException.
                                        File.Move(Path.Combine(ipsPath, upDllName), Path.Combine(ipsPath, fileBekName));
                                    }

                                    //Copy new verion from work dir to ips path
                                    File.Copy(Path.Combine(workingDir, upDllName), Path.Combine(ipsPath, upDllName));
                                    WriteMessage("Файл библиотеки успешно заменен", false);
                                    break;
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    WriteMessage("Доступ запрещен. Приложение не имеет необходимого разрешения", true);
                                }
                                catch (DirectoryNotFoundException)
                                {
                                    WriteMessage("Директория назначения не найдена", true);
                                }
                                catch (IOException)
                                {
                                    WriteMessage("Произошла I/O ошибка", true);
                                }
                            }

                            // Runs after the loop whether or not the replacement succeeded. It
                            // returns false when no lock file was found to delete, and in that
                            // case UnblockIPS itself prints the manual-deletion hint.
                            if (UnblockIPS(ipsPath, blockFileName))
                            {
                                WriteMessage("ИПС разблокирована", false);
                            }

                        }
                        else
                        {
                            WriteMessage("Каталог размещения ИПС не найден", true);
                        }
                    }
                    else
                    {
                        WriteMessage("Просьба скопировать файл библиотеки igl_bd.dll " +
                            "из каталога " + workingDir + " в каталог размещения ИПС Эталон " +
                            "(по умолчанию C:\\VALREVIA\\EKBD)", false);
                    }


                }
                else
                {
                    WriteMessage("Файл библиотеки не найден", true);
                }

            }
            catch (Exception exp)
            {
                // Catches anything the inner handlers do not, for example an exception from the
                // registry read.
                WriteMessage("Произошла неизвестная ошибка! " + exp.Message, true);
            }
            finally
            {
                WriteMessage(ipsPath ?? "", false);
                Console.WriteLine("Для завершения нажмите любую клавишу...");
                // Waits for a key so the console window stays open and the messages can be read.
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Returns true when the lock file is already in the installation's COMMON folder or has
        /// just been copied there, and false otherwise. It returns false when the lock file is
        /// missing from the working directory, or when the copy or a check throws.
        /// </summary>
        private static bool BlockIPS(string ipsPath, string workingDir, string blockFileName)
        {
            

            try
            {
                WriteMessage("Осуществляется блокировка ИПС. Процесс блокировки" +
                    " может занять некоторое время...", false);
                if (!File.Exists(Path.Combine(workingDir, blockFileName)))
                {
                    WriteMessage("Файл блокировки не найден. Необходимо завершить работу ИПС вручную", true);
                    return false;
                }

                //Если уже заблокирована
                if (File.Exists(Path.Combine(ipsPath, "UNITED_BD", "DataBASE", "COMMON", blockFileName)))
                {
                    // The lock is already present, as on the second pass of Main's loop, so the
                    // 41-second pause is skipped.
                    return true;
                }
                else
                {
                    try
                    {
                        File.Copy(Path.Combine(workingDir, blockFileName),
                            Path.Combine(ipsPath, "UNITED_BD", "DataBASE", "COMMON", blockFileName));

                        // After a new lock is placed, the method pauses for 41 seconds before
                        // returning, so the replacement starts only after that delay.
                        Thread.Sleep(TimeSpan.FromSeconds(41));
                        return true;
                    }
                    catch (Exception)
                    {
                        WriteMessage("В процессе блокировки ИПС произошла ошибка. ИПС не заблокирована", true);
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                WriteMessage("В процессе блокировки ИПС произошла ошибка. ИПС не заблокирована", true);
            }


            // Reached only through the outer catch.
            return false;
        }

        /// <summary>
        /// Returns true only when the lock file existed and was deleted. Every other path,
        /// including a lock file that was never there, prints the full path so the user can delete
        /// it by hand.
        /// </summary>
        private static bool UnblockIPS(string ipsPath, string blockFileName)
        {
            WriteMessage("Снятие блокировки ИПС", false);
            try
            {
                if (File.Exists(Path.Combine(ipsPath, "UNITED_BD", "DataBASE", "COMMON", blockFileName)))
                {
                    File.Delete(Path.Combine(ipsPath, "UNITED_BD", "DataBASE", "COMMON", blockFileName));
                    return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                WriteMessage("Доступ запрещен. Приложение не имеет необходимого разрешения", true);
            }
            catch (DirectoryNotFoundException)
            {
                WriteMessage("Директория назначения не найдена", true);
            }
            catch (IOException)
            {
                WriteMessage("Произошла I/O ошибка", true);
            }
            catch (Exception)
            {
                WriteMessage("В процессе снятие блокировки ИПС произошла ошибка", true);
            }

            WriteMessage("Удалите файл в ручную " + 
                Path.Combine(ipsPath, "UNITED_BD", "DataBASE", "COMMON", blockFileName), true);
            return false;
        }

        /// <summary>
        /// Returns the first drive root, in the order GetDrives lists them, that contains the fixed
        /// two-level installation folder. It returns an empty string when no drive matches or when
        /// an I/O or access error is caught.
        /// </summary>
        private static string GetIpsDirOnDisk()
        {
            string resDir = string.Empty;
            try
            {
                WriteMessage("Поиск каталог ИПС на жестком диске", false);
                DriveInfo[] drivers = DriveInfo.GetDrives();
                if (drivers != null)
                {
                    foreach (DriveInfo driver in drivers)
                    {

                        // Drives that are not ready, such as empty optical drives, simply fail the
                        // Directory.Exists test and are skipped.
                        if (Directory.Exists(Path.Combine(driver.Name, "VALREVIA", "EKBD")))
                        {
                            resDir = Path.Combine(driver.Name, "VALREVIA", "EKBD");
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(resDir))
                    {
                        WriteMessage("Каталог ИПС не найден на жестком диске", true);
                    }
                    else
                    {
                        WriteMessage("Каталог ИПС найден", false);
                    }
                }
                else
                {
                    WriteMessage("Не удалось получить доступ к жесткому диску", true);
                }
            }
            catch (IOException)
            {
                WriteMessage("Произошла I/O ошибка", true);
            }
            catch (UnauthorizedAccessException)
            {
                WriteMessage("Доступ запрещен! Приложение не имеет необходимого разрешения", true);
            }

            return resDir;
        }

        /// <summary>
        /// Opens the subkey read-only under HKEY_LOCAL_MACHINE. It returns null when the subkey is
        /// absent, and the value when present, which GetValue yields as null when the named value
        /// is missing.
        /// </summary>
        private static string ReadRegistry(string path, string key)
        {
            RegistryKey reestrKeySubValue = Registry.LocalMachine.OpenSubKey(path);
            if (reestrKeySubValue != null)
            {
                return (string)reestrKeySubValue.GetValue(key);
            }
            return null;
        }

        private static void WriteMessage(string message, bool isError)
        {
            // The current colour is saved so the finally block can restore it after a red error or
            // dark green message.
            ConsoleColor currntColor = Console.ForegroundColor;
            ConsoleColor errorColor = ConsoleColor.Red;
            ConsoleColor mesageColor = ConsoleColor.DarkGreen;
            try
            {
                if (isError)
                {
                    Console.ForegroundColor = errorColor;
                }
                else
                {
                    Console.ForegroundColor = mesageColor;
                }

                Console.WriteLine(message);
                // Any exception from the console or the log is swallowed below, so a logging
                // failure never stops the update.
                WriteToLog(message);
            }
            catch (Exception)
            {
            }
            finally
            {
                Console.ForegroundColor = currntColor;
            }

        }

        /// <summary>
        /// Appends a timestamped line in UTF-8 to logs/&lt;yyyy-MM-dd&gt;.txt under the current
        /// directory, giving one file per day.
        /// </summary>
        private static void WriteToLog(string message)
        {
            string currentDate = DateTime.Now.Date.ToString("yyyy-MM-dd");


                string logPath = Path.Combine(Environment.CurrentDirectory, "logs");
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                // Checked again because CreateDirectory could have failed silently only in theory.
                // If it throws, the exception reaches WriteMessage's catch.
                if (Directory.Exists(logPath))
                {
                    logPath = Path.Combine(logPath, currentDate + ".txt");
                    //Попытка записи, до 10 раз
                    using (StreamWriter logWriter = new StreamWriter(logPath, true, Encoding.UTF8))
                    {
                        // Only the WriteLine call is retried, up to 10 times. A failure to open
                        // the file happens before this loop and is not retried.
                        for (int i = 0; i < 10; i++)
                        {
                            try
                            {
                                logWriter.WriteLine(DateTime.Now.ToString() + "  " + message);
                                break;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            
        }
    }
}

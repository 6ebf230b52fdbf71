/*
 * Replaces an application's files with those from an update folder and then starts the application
 * again. Main waits for the process whose ID is stored in the lock file to end. It then has
 * PerformUpdate clear the target folder, unless update.info is present, and copy the update in
 * through CopyDirectory. The update folder is deleted only when that succeeded, and the given
 * program is launched. Progress goes to the console and to st.txt in the current directory, and
 * the two chmod helpers run bash as separate utilities.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

internal sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // WriteAllText truncates st.txt, so the log holds only the latest run; every later step
        // appends to it.
        File.WriteAllText("st.txt", "Upd start V_0.3" + "\r\n");
        // All four arguments are positional. With fewer than four, Main prints the usage and waits
        // for a key before exiting.
        if (args.Length < 4)
        {
            Console.WriteLine("Usage: updater <targetDir> <updateFilesDir> <launchProg> <lockFile>");
            Console.WriteLine("Нажмите любую клавишу");
            Console.ReadKey();
            return;
        }

        File.AppendAllText("st.txt", "Upd args" + "\r\n");
        foreach (string arg in args)
        {
            File.AppendAllText("st.txt", arg + "\r\n");
        }

        string targetDir = args[0];
        string updateFilesDir = args[1];
        string launchProg = args[2];
        string lockFile = args[3];

        bool updated = false;
        try
        {
            // Polls up to 8 times, 1 second apart, so the longest wait is about 7 seconds of
            // sleep. If the app still runs at the eighth check, Main returns without updating or
            // relaunching.
            int lockChecks = 8;
            int lockCheckDelayMs = 1000;
            for (int i = 0; i < lockChecks; i++)
            {
                if (!CheckIfAppIsRunning(lockFile))
                {
                    break;
                }

                if (i == lockChecks - 1)
                {
                    Console.WriteLine("Приложение уже запущено");
                    File.AppendAllText("st.txt", "Приложение все еще запущено" + "\r\n");
                    return;
                }

                Thread.Sleep(lockCheckDelayMs);
            }

            File.AppendAllText("st.txt", "Programm stopped" + "\r\n");
            // Passing the current directory as the updater folder spares it in both clearing and
            // copying, but only when its path is spelled exactly like the subfolder paths built
            // there.
            updated = PerformUpdate(updateFilesDir, targetDir, Directory.GetCurrentDirectory());
            // After a failed update the console waits for a key, and execution still goes on to
            // delete nothing and relaunch the program.
            if (!updated)
            {
                File.AppendAllText("st.txt", "Обновлено с ошибками" + "\r\n");
                Console.WriteLine("Обновлено с ошибками");
                Console.WriteLine("Нажмите любую клавишу");
                Console.ReadKey();
            }
        }
        catch (Exception ex)
        {
            // Any exception here, including one from writing st.txt, is reported, and the flow
            // continues to the launch below with updated still false.
            File.AppendAllText("st.txt", ex.Message + " Catch" + "\r\n");
            Console.WriteLine($"Fatal error: {ex}");
            Console.WriteLine("Нажмите любую клавишу");
            Console.ReadKey();
        }

        // The temp folder is removed only after a successful update, so a failed one can be
        // retried; this is skipped after the early return above.
        if (updated)
        {
            File.AppendAllText("st.txt", "Удаление временного каталога" + "\r\n");
            Console.WriteLine("Удаление временного каталога");
            Directory.Delete(updateFilesDir, recursive: true);
        }
        Thread.Sleep(2000);
        if (launchProg == null)
        {
            return;
        }

        File.AppendAllText("st.txt", "Запуск приложения" + "\r\n");
        File.AppendAllText("st.txt", launchProg + " " + "\r\n");
        File.AppendAllText("st.txt", targetDir + " " + "\r\n");
        Console.WriteLine("Запуск приложения");
        // The working directory is the launched program's own folder, so relative paths in that
        // program resolve there.
        ProcessStartInfo startInfo = new ProcessStartInfo()
        {
            FileName = launchProg,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Normal,
            WorkingDirectory = Path.GetDirectoryName(launchProg)
        };
        if (Process.Start(startInfo) != null)
        {
            File.AppendAllText("st.txt", "Exit ok " + "\r\n");
            return;
        }
        File.AppendAllText("st.txt", "Process == null" + "\r\n");
    }

    /// <summary>
    /// The lock file is expected to hold a process ID as text. The method returns true only when
    /// that process exists and has not exited. An unreadable file, non-numeric text or an unknown
    /// ID is treated as a stale lock: the file is deleted, ignoring errors, and false is returned.
    /// </summary>
    private static bool CheckIfAppIsRunning(string lockFile)
    {
        if (!File.Exists(lockFile))
        {
            return false;
        }

        try
        {
            string text = File.ReadAllText(lockFile);
            using Process process = Process.GetProcessById(int.Parse(text));
            return !process.HasExited;
        }
        catch
        {
            try
            {
                File.Delete(lockFile);
            }
            catch
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Returns false only when an exception escapes clearing or copying. Per-file delete errors in
    /// the first loop are printed and leave the result true.
    /// </summary>
    private static bool PerformUpdate(string _updateFilesDir, string _targetDir, string _updaterDir)
    {
        bool result = true;
        Console.WriteLine("Подготовка к обновлению");
        File.AppendAllText("st.txt", "Подготовка к обновлению" + "\r\n");
        try
        {
            Console.WriteLine("Начинаем обновление...");
            // When update.info is present in the update folder, nothing in the target is deleted
            // and files are only overwritten.
            if (!File.Exists(Path.Combine(_updateFilesDir, "update.info")))
            {
                foreach (string targetfile in Directory.GetFiles(_targetDir, "*.*", SearchOption.TopDirectoryOnly))
                {
                    // Contains matches a substring of the extension, dot included, so ".cfg",
                    // ".cfgbak" and ".xkey" are all kept. A file named cfg is kept whatever its
                    // extension, and only top-level files are checked.
                    if (!(Path.GetExtension(targetfile).ToLower().Contains("cfg") || 
                        Path.GetExtension(targetfile).ToLower().Contains("slf") || 
                        Path.GetExtension(targetfile).ToLower().Contains("sld") || 
                        Path.GetExtension(targetfile).ToLower().Contains("key") || 
                        Path.GetExtension(targetfile).ToLower().Contains("lc2") || 
                        Path.GetFileNameWithoutExtension(targetfile).ToLower()=="cfg"))
                    {
                        Console.WriteLine(string.Format("Удаление файла {0}", targetfile));
                        try
                        {
                            File.Delete(targetfile);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(string.Format("Ошибка {0}", ex.Message));
                        }
                    }
                    else
                    {
                        Console.WriteLine(string.Format("Пропущен файл {0}", targetfile));
                    }
                }

                foreach (string targetdir in Directory.GetDirectories(_targetDir))
                {
                    // Case-insensitive equality of full path strings decides which folders
                    // survive. A Directory.Delete failure here ends the whole pass, and
                    // PerformUpdate returns false.
                    if (targetdir.ToLower() != _updateFilesDir.ToLower()
                            && targetdir.ToLower() != _updaterDir.ToLower()
                            && targetdir.ToLower() != Path.Combine(_targetDir, "Log").ToLower()
                            && targetdir.ToLower() != Path.Combine(_targetDir, "LostData").ToLower())
                    {
                        Console.WriteLine(string.Format("Удаление каталога {0}", targetdir));
                        Directory.Delete(targetdir, recursive: true);
                    }
                    else
                    {
                        Console.WriteLine(string.Format("Пропущен каталог {0}", targetdir));
                    }
                }
            }
            else
            {
                Console.WriteLine("Удаление пропущено");
            }
            //копирование временного в целевой 
            CopyDirectory(new DirectoryInfo(_updateFilesDir), new DirectoryInfo(_targetDir), _updaterDir);
        }
        catch (Exception ex2)
        {
            Console.WriteLine(string.Format("Ошибка {0}", ex2.Message));
            result = false;
        }

        return result;
    }

    /// <summary>
    /// Copies the tree recursively, overwriting existing files. Files whose extension contains
    /// "cfg" are never copied, so the target's versions stay as they are.
    /// </summary>
    public static void CopyDirectory(DirectoryInfo source, DirectoryInfo target, string skipDir = null)
    {
        if (!Directory.Exists(target.FullName))
        {
            Console.WriteLine(string.Format("Создание каталога {0} ", target.FullName));
            Directory.CreateDirectory(target.FullName);
        }

        foreach (FileInfo file in source.GetFiles())
        {
            if (!Path.GetExtension(file.Name).ToLower().Contains("cfg"))
            {
                string path = Path.Combine(target.FullName, file.Name);
                Console.WriteLine(string.Format("Копирование {0} в {1}", file.Name, path));
                file.CopyTo(path, overwrite: true);
            }
            else
            {
                Console.WriteLine(string.Format("Пропущено {0} ", file.Name));
            }
        }

        foreach (DirectoryInfo directory in source.GetDirectories())
        {
            // The updater's own folder is kept as it is, as in the clearing pass: its running files
            // can't be replaced.
            if (Path.Combine(target.FullName, directory.Name).ToLower() == skipDir?.ToLower())
            {
                Console.WriteLine(string.Format("Пропущен каталог {0}", directory.Name));
                continue;
            }

            // CreateSubdirectory also returns an existing folder. The recursive call passes no
            // skipDir, so only subfolders of the top-level target are compared with it. For
            // example, with skipDir C:\App\Upd, the source subfolder Upd maps to C:\App\Upd and is
            // skipped.
            DirectoryInfo destDir = target.CreateSubdirectory(directory.Name);
            CopyDirectory(directory, destDir);
        }
    }

    /// <summary>
    /// The path is passed as $1 after "bash", which fills $0, so it is never parsed as script text.
    /// The "--" keeps a path starting with "-" from being read as an option. A non-zero exit throws
    /// with the stderr text.
    /// </summary>
    public static void SetFileExecutable(string filePath)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = "/bin/bash",
            ArgumentList = { "-c", "chmod +x -- \"$1\"", "bash", filePath },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = startInfo };
        process.Start();

        // Standard output is read to its end before standard error, and only then does the method
        // wait for exit.
        string output = process.StandardOutput.ReadToEnd();
        string error = process.StandardError.ReadToEnd();

        process.WaitForExit();

        if (process.ExitCode != 0)
        {
            throw new Exception($"Ошибка chmod: {error}");
        }
    }
    /// <summary>
    /// Uses the same bash pattern as SetFileExecutable, giving read, write and execute rights to
    /// everyone on the folder and everything inside it.
    /// </summary>
    public static void SetDirectoryPermissions(string directoryPath)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = "/bin/bash",
            ArgumentList = { "-c", "chmod -R 777 -- \"$1\"", "bash", directoryPath },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = startInfo };
        process.Start();

        string output = process.StandardOutput.ReadToEnd();
        string error = process.StandardError.ReadToEnd();

        process.WaitForExit();

        if (process.ExitCode != 0)
        {
            throw new Exception($"Ошибка chmod: {error}");
        }
    }
}

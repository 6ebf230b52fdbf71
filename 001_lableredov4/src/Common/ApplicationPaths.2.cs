using System;

namespace Common
{
    /// <summary>
    /// Paths built here do not depend on the working directory the process was started from.
    /// </summary>
    public static class ApplicationPaths
    {
        /// <summary>
        /// Базовая папка приложения.
        ///
        /// Все внешние файлы должны строиться относительно этой папки, чтобы
        /// приложение не зависело от текущей папки запуска и от конкретного
        /// компьютера/пользователя.
        /// </summary>
        public static string BaseDirectory => AppContext.BaseDirectory;

    }
}

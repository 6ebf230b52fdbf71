/*
 * Exposes the runtime's base directory, from which application files and folders are resolved.
 */
using System;

namespace Common
{
    public static class ApplicationPaths
    {
        public static string BaseDirectory => AppContext.BaseDirectory;
    }
}

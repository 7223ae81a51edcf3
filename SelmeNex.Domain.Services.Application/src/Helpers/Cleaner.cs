/*
 * Deletes a set of directories recursively, logging each failure and going on with the rest. It
 * returns true when anything could not be deleted, not on success.
 */
using System;
using System.IO;
using System.Linq;
using SelmeNex.Common.Analyser;

namespace SelmeNex.Domain.Services.Application.Helpers
{
    public static class Cleaner
    {
        public static bool CleanDirectory(params string[] dirs)
        {
            bool error  = false;
            // Paths that do not exist are skipped without a log entry; each existing one is
            // removed with its whole tree.
            foreach (var dir in dirs.Where(Directory.Exists))
            {
                try
                {
                    Logger.LogInfo("Deleting", dir);
                    Directory.Delete(dir, true);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Cant delete " + dir, ex);
                    error = true;
                }
            }
            // Only directories that still exist after the first pass, those whose recursive delete
            // failed, are walked again, so each file is tried on its own and whatever is not
            // locked still goes.
            foreach (var file in dirs.Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.*", SearchOption.AllDirectories)))
            {
                try
                {
                    Logger.LogInfo("Deleting", file);
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Cant delete " + file, ex);
                    error = true;
                }
            }
            return error;
        }
    }
}

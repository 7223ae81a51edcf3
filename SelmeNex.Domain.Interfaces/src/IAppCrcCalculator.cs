/*
 * Computes a CRC string for the app; both the target path and the progress callback are optional
 * and default to null.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface IAppCrcCalculator
    {
        string CalculateCrc(string targetPath = null, Action<string> onProgress = null);
    }
}

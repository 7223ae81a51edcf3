/*
 * Extends a config provider with in-place modification through a callback, plus the config file
 * location and whether its folder and file exist.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface IAppConfigManager<T, TGet> : IAppConfigProvider<TGet>
    {
        void Modify(Action<T> modifier);

        bool FolderExists { get; }
        bool FileExists { get; }
        string ConfigFileFolder { get; }
        string ConfigFileName { get; }
        string ConfigFilePath { get; }
    }
}

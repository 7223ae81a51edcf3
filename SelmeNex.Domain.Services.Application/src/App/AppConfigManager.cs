/*
 * Loads and saves a JSON configuration object at a path built from a relative file path and a base
 * folder, and caches the loaded object. Get reads the file on its first call and keeps the result
 * in a field shared by all callers. Modify takes that cached object, runs the caller's changes on
 * it, writes it back and stores it again. When the file is absent, loading creates a default
 * instance and writes it to disk, so the first Get can create both folder and file. Read, parse
 * and write failures are rewrapped with the path or the raw JSON, and load failures are also
 * logged.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using SelmeNex.Common.Analyser;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    /// <summary>
    /// TConfig must be usable as TGetConfig and have a parameterless constructor, so the loader can
    /// build a default and Modify can cast the cached value back to TConfig.
    /// </summary>
    public class AppConfigManager<TConfig, TGetConfig> : IAppConfigManager<TConfig, TGetConfig> where TConfig : TGetConfig, new()
    {
        readonly string _configFilePath;

        /// <summary>
        /// Null until the first Get; after that it holds the last object loaded or saved, so later
        /// edits to the file on disk are not picked up.
        /// </summary>
        TGetConfig _config;
        readonly object _syncObj = new object();


        public AppConfigManager(string configFilePath = @"SelmeNex\config.json", string pathOverride = null)
        {
            if (configFilePath == null) throw new ArgumentNullException("configFilePath");
            // With the defaults the file is CommonApplicationData\SelmeNex\config.json; a non-null
            // pathOverride replaces only the base folder, and a rooted configFilePath makes
            // Path.Combine ignore the base altogether.
            _configFilePath = Path.Combine(pathOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), configFilePath);
        }


		public bool FolderExists {
			get {
				if (_configFilePath == null) {
					throw new ArgumentNullException("_configFilePath");
				}
				return Directory.Exists(Path.GetDirectoryName(_configFilePath));
			}
		}
		public bool FileExists {
			get {
				if (_configFilePath == null) {
					throw new ArgumentNullException("_configFilePath");
				}
				return File.Exists (_configFilePath);
			}
		}
		public string ConfigFileFolder {
			get {
				if (_configFilePath == null) {
					throw new ArgumentNullException("_configFilePath");
				}
				return Path.GetDirectoryName(_configFilePath);
			}
		}
		public string ConfigFileName  {
			get {
				if (_configFilePath == null) {
					throw new ArgumentNullException("_configFilePath");
				}
				return Path.GetFileName(_configFilePath);
			}
		}
		public string ConfigFilePath {
			get {
				if (_configFilePath == null) {
					throw new ArgumentNullException("_configFilePath");
				}
				return _configFilePath;
			}
		}	
		

		public TGetConfig Get()
		{
			// Locked, so concurrent first calls read the file once and a Modify is not overwritten.
			lock (_syncObj)
			{
				if (_config == null)
				{
					_config = LoadConfig<TConfig>(_configFilePath);
				}
				return _config;
			}
		}

		public void Modify(Action<TConfig> modifier)
		{
			// The cast holds because the cached value was built as TConfig by LoadConfig<TConfig>;
			// modifier then edits that same cached instance before it is saved.
			var nxConfig = (TConfig)Get();
			modifier(nxConfig);
			lock (_syncObj)
			{
				// Save writes the file first and returns its argument, so the cache is replaced
				// only after the write succeeds; a failed write leaves the edited instance in
				// place as the cache.
				_config = Save(nxConfig, _configFilePath);
			}
		}


		public T Save<T>(T config, string path)
		{
			SaveConfig(path, config);
			return config;
		}
		/// <summary>
		/// A missing file is not an error: a new T is written out and returned, so the caller
		/// always gets an object unless reading or parsing fails.
		/// </summary>
		public T Get<T>(string filename) where T : new()
		{
			if (!File.Exists(filename))
			{
				var config = new T();
				Save(config, filename);
				return config;
			}
			string json;
			try
			{
				json = File.ReadAllText(filename);
			}
			catch (Exception ex)
			{
				throw new Exception("Unable to open read config from '" + filename + "'", ex);
			}
			try
			{
				return JsonConvert.DeserializeObject<T>(json);
			}
			catch (Exception ex)
			{
				// The raw JSON text goes into the message, which makes a malformed file visible in
				// the logged error.
				throw new Exception("Unable to deserialize config JSON:" + Environment.NewLine + json, ex);
			}
		}



		T LoadConfig<T>(string path) where T : new()
		{
			try
			{
				return Get<T>(path);
			}
			catch (Exception ex)
			{
				Logger.LogError("While loading config", ex);
				throw new Exception("Unable to load app config from " + path + ".", ex);
			}
		}

		void SaveConfig<T>(string path, T config)
		{
			try
			{
				// The folder created comes from the manager's own configuration path, while path
				// is only where the text is written.
				if (!FolderExists)
				{
					var dir = Path.GetDirectoryName(_configFilePath);
					if (!dir.IsNullOrWhiteSpace() && !Directory.CreateDirectory(dir).Exists)
						throw new Exception(string.Format("There was a problem trying to create DIR({0})", dir));
				}
				// The whole file is replaced with indented JSON on every save.
				File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
			}
			catch (Exception ex)
			{
				throw new Exception("Unable to save app config to " + path + ". Error: " + ex.Message, ex);
			}
		}
	}
}

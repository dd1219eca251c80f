/*
 * Keeps the application's settings in a JSON file. On construction it reads that file, or builds a
 * new configuration with a cache folder under the data path, and writes it straight back, so the
 * file is on disk after every successful Load. Save serializes Configuration with
 * PersistSerializationContractResolver, and Load then makes sure the cache folder exists.
 */
using Alessandria.ContractResolvers;
using Alessandria.Models.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using NLog;
using System.IO;
using System.Xml;

namespace Alessandria.Services;
public class ConfigurationService
{
	public Models.Configuration.Configuration? Configuration { get; private set; }
    /// <summary>
    /// This is built once per instance. Because the file is optional, a missing appsettings.json
    /// gives an empty configuration instead of an error.
    /// </summary>
    public IConfiguration? Appsettings { get; private set; } = new ConfigurationBuilder()
                                                                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                                                                .Build();

	private readonly Logger _log = LogManager.GetCurrentClassLogger();

	public ConfigurationService()
	{
		Load();
    }

	public void Load()
    {
		_log.Info("Loading configuration");
		if (!File.Exists(Program.ConfigFilePhysicalFileName))
		{
			_log.Info("Configuration file does not exist, creating a new one");
			Configuration = new()
			{
                Paths = new PathsConfig()
                {
                    CacheFolderPath = Path.Combine(Program.DataPath, "Cache")
                }
            };
			Save();
			_log.Info("Created a new, empty configuration");
		}
		else
		{
			_log.Info("Found an existing configuration file, reading it");
			Configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.Configuration.Configuration>(File.ReadAllText(Program.ConfigFilePhysicalFileName));
			// The file is rewritten right after reading, so what stays on disk is always in the
			// shape Save produces.
			Save();
        }
        _log.Info("We have a working configuration, ensuring metadata and cache folders");

        // This runs on both branches, so CacheFolderPath must be set in the file that was read, or
        // in the new default.
        if (!Directory.Exists(Configuration.Paths.CacheFolderPath))
		{
			Directory.CreateDirectory(Configuration.Paths.CacheFolderPath);
			_log.Info("Created cache folder");
        }
		_log.Info("Configuration read soccesfully");
    }

	public void Save()
    {
		File.WriteAllText(Program.ConfigFilePhysicalFileName, Newtonsoft.Json.JsonConvert.SerializeObject(Configuration, Newtonsoft.Json.Formatting.Indented, new Newtonsoft.Json.JsonSerializerSettings()
		{
			ContractResolver = new PersistSerializationContractResolver()
		}));
		_log.Info("saved configuration");
    }
}

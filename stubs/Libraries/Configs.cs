// Replacement of the outside library Lleap.Common.Configs: the folders shared by the maker's programs.
using System;
using System.IO;

namespace Lleap.Common.Configs
{
    public class SharedConfigurations
    {
        public interface IBaseFolders
        {
            string LogFolder { get; }
        }
    }

    public class ConfigStore
    {
        private const string CompanyFolder = "Northwind Devices";
        private readonly string _baseFolder;

        /// <summary>
        /// baseFolder is where the shared folders lie; null means the common application data folder.
        /// </summary>
        public ConfigStore(string baseFolder)
        {
            _baseFolder = baseFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        public T Build<T>() where T : class
        {
            if (typeof(T) == typeof(SharedConfigurations.IBaseFolders))
            {
                return (T)(object)new BaseFolders(Path.Combine(_baseFolder, CompanyFolder, "Logs"));
            }
            throw new NotSupportedException("No configuration of type " + typeof(T));
        }

        private class BaseFolders : SharedConfigurations.IBaseFolders
        {
            public BaseFolders(string logFolder)
            {
                LogFolder = logFolder;
            }

            public string LogFolder { get; }
        }
    }
}

using System;
using System.IO;
using System.Threading.Tasks;

using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    public class ZENDATRALogger
    {
        private readonly INopFileProvider _fileProvider;
        private readonly bool _showDebugInfo;
        private string _pluginName;
        private string _logFilePath;

        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
            _pluginName = PluginLog.SystemName;
            
            _pluginName = _pluginName.Replace("MelveVo.Plugin.Payments.", "");
            if (_pluginName.Length == 0)
            {
                _pluginName = "PayPal";
            }
            
            _fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            
            // Set the log file path
            _logFilePath = _fileProvider.MapPath("~/Plugins/" + _pluginName + "/Data/Debug_Log.log");
        }

        public async Task LogMessageAsync(string message)
        {
            try
            {
                if (!_showDebugInfo)
                {
                    return;
                }

                message = $"{DateTime.Now.ToString("MM/dd/yyyy - hh: mm: ss tt")} : {Environment.NewLine} {message}";

                // Check if file exists and its size to do simple log rotation
                try
                {
                    if (_fileProvider.FileExists(_logFilePath) && _fileProvider.FileLength(_logFilePath) > 10 * 1024 * 1024) // 10MB
                    {
                        _fileProvider.DeleteFile(_logFilePath);
                    }
                }
                catch
                {
                    // If deletion fails, just continue - might be locked by another process
                }

                using FileStream fs = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                using StreamWriter sw = new StreamWriter(fs);
                await sw.WriteLineAsync(message);
            }
            catch
            {
                // Silently ignore logging errors to prevent interfering with the main application flow
            }
        }

        /// <summary>
        /// Clears the debug log file
        /// </summary>
        public void ClearLogFile()
        {
            try
            {
                if (_fileProvider.FileExists(_logFilePath))
                {
                    _fileProvider.DeleteFile(_logFilePath);
                }
            }
            catch
            {
                // Silently ignore errors
            }
        }

        /// <summary>
        /// Gets the path to the log file
        /// </summary>
        /// <returns>Path to the log file</returns>
        public string GetLogFilePath()
        {
            return _logFilePath;
        }

        /// <summary>
        /// Reads the entire log file and returns it as a byte array
        /// </summary>
        /// <returns>Log file content as byte array, or null if file doesn't exist or can't be read</returns>
        public async Task<byte[]> ReadAllBytesAsync()
        {
            if (!_fileProvider.FileExists(_logFilePath))
            {
                return null;
            }

            try
            {
                return await _fileProvider.ReadAllBytesAsync(_logFilePath);
            }
            catch
            {
                return null;
            }
        }
    }
}
